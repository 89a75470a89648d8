using System;
using System.Collections;
using System.Collections.Generic;

using System.Data.SqlClient;

using LorlaRel.DataAccess;
using LorlaRel.DataEntities;
using LorlaRel.Common;

namespace LorlaRel.Library
{
    /// <summary>
    /// Contains functions for accessing Index data in database
    /// </summary>
    /// <remarks>Uses internaly the SQL class for doing this task</remarks>
    public static class Statistics
    {
        /// <summary>
        /// Returns a list of folder trees 
        /// </summary>
        /// <returns>Tree top URL with index number bundled inside a FolderTree class</returns>
        public static ArrayList GetFolderTrees()
        {
            // Each call opens its own connection, which is disposed as soon as the query returns,
            // so the returned list must not depend on the connection staying open.
            using (SqlConnection sqlConnection = SQL.CreateConnection())
            {
                return SQL.GetFolderTrees(sqlConnection);
            }
        }

        /// <summary>
        /// Returns a list of statistics inside a FolderTree class
        /// </summary>
        public static ArrayList GetContentStatistics(int folderTreeId)
        {
            using (SqlConnection sqlConnection = SQL.CreateConnection())
            {
                return SQL.GetContentStatistics(folderTreeId, sqlConnection);
            }
        }

        /// <summary>
        /// Gets action plans in database
        /// </summary>
        public static ArrayList GetActionPlans()
        {
            using (SqlConnection sqlConnection = SQL.CreateConnection())
            {
                return SQL.GetActionPlans(sqlConnection);
            }   
        }

        /// <summary>
        /// Gets subfolders in db
        /// </summary>
        public static List<Folder> GetSubfolders(int folderId, int folderTreeId, int contentStatId)
        {
            using (SqlConnection sqlConnection = SQL.CreateConnection())
            {
                return SQL.GetSubfolders(folderId, folderTreeId, contentStatId, sqlConnection);
            }
        }

        /// <summary>
        /// Gets all folders of a folder tree in db
        /// </summary>
        public static List<Folder> GetAllFolders(int folderTreeId)
        {
            using (SqlConnection sqlConnection = SQL.CreateConnection())
            {
                return SQL.GetAllFolders(folderTreeId, sqlConnection);
            }
        }

        /// <summary>
        /// Gets users in db that match criteria
        /// </summary>
        public static ArrayList GetUsers(string filter)
        {
            // This lookup queries the directory through AD, not the SQL database, so no SQL
            // connection is opened.
            return AD.GetAdUsers(filter);
        }

        /// <summary>
        /// Updates folder in database
        /// </summary>
        /// <param name="folder">Folder object to update</param>
        public static void UpdateFolder(Folder folder)
        {
            using (SqlConnection sqlConnection = SQL.CreateConnection())
            {
                // The ActionPlan value is cast to its integer value for storage. A null folder
                // throws NullReferenceException here, after the connection has already been
                // opened. Only owner, action plan and note are written; other folder fields are
                // not updated.
                SQL.UpdateFolder(folder.ID,
                                 folder.OwnerName,
                                 folder.OwnerEmail,
                                 (int)folder.ActionPlan,
                                 folder.Note,
                                 sqlConnection
                                 );
            }
        }
    }
}
