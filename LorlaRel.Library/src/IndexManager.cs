/*
 * Builds database indexes of Exchange public folders. CreatePublicFolderIndex opens an Exchange
 * connection and an SQL connection, creates a new folder index row, then walks the folder tree
 * depth-first and inserts each folder under its parent's row id. CreateContentStatistics takes a
 * given folder list, fills each folder's content properties from Exchange and stores them under a
 * new content index. Both methods report folders through ProgressChanges, report a caught
 * exception through IndexingError, close the Exchange connection in a finally block and then raise
 * IndexingCompleted. _currentItemNumber is the shared counter for the tree walk.
 */
using System;
using System.Collections.Generic;
using LorlaRel.DataAccess;
using System.Data.SqlClient;
using ADODB;
using LorlaRel.DataEntities;
using LorlaRel.Common;


namespace LorlaRel.Library
{
    /// <summary>
    /// Provides methods for handling task that regard to the Indexing process
    /// </summary>
    public class IndexManager
    {
        #region Member variables
        int _numberOfPublicFolders;
        /// <summary>
        /// Reset at the start of each indexing run, so every run numbers its folders from 1.
        /// </summary>
        int _currentItemNumber;
        #endregion

        #region IndexingProgress
        /// <summary>
        /// Notifies observers all time
        /// </summary>
        public event IndexingProgress ProgressChanges;
        #endregion

        #region IndexingCompleted
        /// <summary>
        /// Raised when operation completed with or without error
        /// </summary>
        public event IndexingCompleted IndexingCompleted;
        #endregion

        #region IndexingError
        /// <summary>
        /// Raised with the caught exception, before the Exchange connection is closed and before
        /// IndexingCompleted fires.
        /// </summary>
        public event IndexingError IndexingError;
        #endregion

        #region GetNumberOfPublicFolders
        /// <summary>
        /// Static and stateless: it opens its own SQL connection, and the connection is disposed as
        /// soon as the count is returned.
        /// </summary>
        public static int GetNumberOfPublicFolders(int folderTreeId)
        {
            using (SqlConnection sqlCon = SQL.CreateConnection())
            {
                return SQL.GetNumberOfPublicFolders(folderTreeId, sqlCon);
            }
        }
        #endregion

        #region CreatePublicFolderIndex
        /// <summary>
        /// Creates a folder tree index of the public folders below the given URL
        /// </summary>
        /// <param name="publicFolderUrl"></param>
        /// <param name="username"></param>
        /// <param name="password"></param>
        public void CreatePublicFolderIndex(string publicFolderUrl,
                                            string username, string password, string indexName)
        {
            _currentItemNumber = 0;
            // Declared outside the try so the finally block can reach it; it stays null if
            // CreateConnection throws, which is why the finally block checks for null.
            Connection exchangeConnection = null;
            try
            {
                // The Exchange connection is opened before the SQL work and closed when the run ends.
                exchangeConnection = Exchange.CreateConnection(publicFolderUrl, username, password);
                Diagnostics.Trace("CreatePublicFolderIndex", "Exchange connection opened");

                using (SqlConnection sqlConnection = SQL.CreateConnection())
                {
                    Diagnostics.Trace("CreatePublicFolderIndex", "SQL connection opened");

                    // The returned id tags every folder row inserted during this run.
                    int index = SQL.CreateNewFolderIndex(publicFolderUrl, indexName, sqlConnection);
                    Diagnostics.Trace("CreatePublicFolderIndex", "New tree index created");

                    // A null parentId marks the folders directly below the top URL as roots of the
                    // stored tree.
                    CreatePfIndexRecursive(index, exchangeConnection, sqlConnection, publicFolderUrl, null);
                    Diagnostics.Trace("CreatePublicFolderIndex", "Recursive processing finished");
                }
            }
            catch (System.Threading.ThreadAbortException)
            {

            }
            catch (Exception ex)
            {
                Diagnostics.Trace("CreatePublicFolderIndex", "Error occurred while indexing:" + ex.ToString());
                if (null != IndexingError)
                    IndexingError(ex);
            }
            finally
            {
                if (exchangeConnection != null)
                    exchangeConnection.Close();
            }

            // Placed after the finally block, so it fires both on success and after an error
            // handled by the general catch.
            if (null != IndexingCompleted)
                IndexingCompleted();
        }

        //Recursive method that fills up the database with information about Exchange public folder tree
        private void CreatePfIndexRecursive(int indexId, Connection exchangeConnection,
                                            SqlConnection sqlConnection, string parentUrl, int? parentId)
        {
            // An empty subfolder list makes the loop do nothing, which is what ends the recursion
            // at leaf folders.
            List<Folder> folders = LorlaRel.DataAccess.Exchange.GetSubfolders(exchangeConnection, parentUrl);

            foreach (Folder folder in folders)
            {
                // The row is inserted before recursing so its new id can be passed to the children
                // as their parentId.
                int folderId = SQL.InsertFolderToFolderIndex(indexId, folder, parentId, sqlConnection);
                
                // folder.Key serves as the URL for the next level's Exchange lookup.
                CreatePfIndexRecursive(indexId, exchangeConnection, sqlConnection, folder.Key, folderId);

                // Progress is raised only after a folder's whole subtree is finished, so numbering
                // is post-order: for root A with child B, B is reported as 1 and A as 2. The total
                // is passed as -1 because it isn't known during the walk.
                if (null != ProgressChanges)
                    ProgressChanges(folder.Name, folder.Key, ++_currentItemNumber, -1);
            }
        }
        #endregion

        /// <summary>
        /// Passes data to thread method
        /// </summary>
        /// <remarks>The data is passed using a specific class and not as param of parameters     
        /// for it is impossible to pass multiple arguments to thread pool threads</remarks>
        private static void ThreadProc(Object stateInfo)
        {
            // ThreadProc is called directly from CreateContentStatistics, so it runs on the
            // caller's thread and uses the caller's open connection.
            InsertIndexedFolderParams parameters = stateInfo as InsertIndexedFolderParams;

            SQL.InsertIndexedFolderData(parameters.ContentIndexId, 
                                        parameters.Folder, 
                                        parameters.Connection);
        }

        #region CreateContentStatistics
        public void CreateContentStatistics(string contentStatisticsName, 
                                            int folderTreeId, string folderTreeTopUrl, 
                                            string username, string password, 
                                            List<Folder> foldersToIndex)
        {
            Connection exchangeConnection = null;
            try
            { 
                // Taken once up front so every progress report carries the same total.
                int itemCount = foldersToIndex.Count;
              
                exchangeConnection = Exchange.CreateConnection(folderTreeTopUrl, username, password);
                Diagnostics.Trace("CreateContentStatistics", "Exchange connection opened");
               
                using (SqlConnection sqlConnection = SQL.CreateConnection())
                {
                    Diagnostics.Trace("CreateContentStatistics", "SQL connection opened");
                    
                    // The new content index is tied to the existing folder tree id, and every
                    // folder's data is inserted under it.
                    int contentIndexId = SQL.CreateNewContentIndex(folderTreeId, contentStatisticsName, sqlConnection);
                    
                    int currentItem = 0;
                    foreach(Folder folder in foldersToIndex)
                    {
                        // Only folders whose properties were filled get inserted, but progress is
                        // still raised for every folder. With three folders where the second
                        // fails, the reports are 1/3, 2/3 and 3/3, and there are two inserts.
                        if(Exchange.FillUpContentIndexProperties(folder, exchangeConnection))
                        {
                            ThreadProc(new InsertIndexedFolderParams(contentIndexId, folder, sqlConnection));
                        }

                        if (null != ProgressChanges)
                            ProgressChanges(folder.Name, folder.Key, ++currentItem, itemCount);
                    }
                }
            }
            catch (System.Threading.ThreadAbortException)
            {

            }
            catch (Exception ex)
            {
                Diagnostics.Trace("CreateContentStatistics", "Error occurred while indexing contents:" + ex.ToString());
                if (null != IndexingError)
                    IndexingError(ex);
            }
            finally
            {
                if (exchangeConnection != null)
                    exchangeConnection.Close();
            }

            // Fires after the Exchange connection is closed, whether or not IndexingError was
            // raised.
            if (null != IndexingCompleted)
                IndexingCompleted();

        }
        #endregion
    }
}
