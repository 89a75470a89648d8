using System;
using System.Collections.Generic;
using System.Text;
using ADODB;
using System.Web;
using LorlaRel.Common;
using LorlaRel.DataEntities;
using System.Reflection;

namespace LorlaRel.DataAccess
{
    /// <summary>
    /// Exchange interop methods
    /// </summary>
    public static class Exchange
    {
        /// <summary>
        /// Gets the total number of folders under a specific public 
        /// folder subtree evaluated recursively
        /// </summary>
        /// <param name="connection">A live ADO connection onto the store on which we want to run the query</param>
        /// <param name="publicFolderUrl">URL of the public folder (can be a subfolder) to count the subfolders of</param>
        /// <returns>The total number of subfolders under the designated public folder</returns>
        public static int GetNumberOfPublicFolders(Connection connection, string publicFolderUrl)
        {
            // A null connection gives a count of 0 instead of throwing.
            if (connection == null)
            {
                Diagnostics.Trace("Connection is null");
                return 0;
            }

            // ADO Recordset construction
            object records = Type.Missing;
            // The URL is put into the query text unescaped, so a double quote or apostrophe in it
            // changes the query. Each subfolder counts once, plus the folders below it.
            Recordset recordset = connection.Execute(
                    "SELECT \"DAV:href\" FROM SCOPE('SHALLOW TRAVERSAL OF \"" + publicFolderUrl + "\"') WHERE \"DAV:isfolder\" = True",
                    out records, 0);

            int retval = 0;

            // Advance from record to record
            while (!recordset.EOF)
            {
                retval += 1 + GetNumberOfPublicFolders(connection, (string)recordset.Fields["DAV:href"].Value);
                recordset.MoveNext();
            }
            recordset.Close();

            return retval;
        }

        /// <summary>
        /// Creates an ADO connection for an URL
        /// </summary>
        /// <param name="folderUrl">The URL to the public folder (or store?)</param>
        /// <param name="userName">The username to use for authentication</param>
        /// <param name="password">The password to use for authentication</param>
        /// <returns>An ADODB.Connection instance pointing either to a 
        /// public folder or an OWA mailbox, depending on the contents of the URL
        /// </returns>
        public static Connection CreateConnection(string folderUrl, string userName, string password)
        {
            // Create the ADO connection object
            Connection retval = new ADODB.ConnectionClass();

            // Specify the OLE DB provider to use
            retval.Provider = "msdaipp.dso";

            // Open the connection
            if (!String.IsNullOrEmpty(userName))
            {
                retval.Open(folderUrl, userName, password, 0);
            }
            else
            {
                retval.Open(folderUrl, String.Empty, String.Empty, 0);
            }

            return retval;
        }

        /// <summary>
        /// Gets the subfolders of a specified Exchange store folder
        /// </summary>
        /// <param name="connection">The ADO connection object to get the subfolders through</param>
        /// <param name="folderUrl">The URL of thefolder (can also be the store or the subfolder tree) whose subfolder we need</param>
        /// <returns>A list of folder objects</returns>
        public static List<Folder> GetSubfolders(Connection connection, string folderUrl)
        {
            // Encode the URL path for the query
            string encodedFolderUrl = HttpUtility.UrlPathEncode(folderUrl);

            Diagnostics.Trace("GetSubfolders", "Decoded Url: " + encodedFolderUrl);
                        
            // Create the list of folders returned
            List<Folder> returnValue = new List<Folder>();

            // Create the ADO recordset instance to use for the query
            Recordset recordset;
            object recordsAffected;

            try
            {
                // Construct the ADO SQL query to run
                recordsAffected = Type.Missing;
                recordset = connection.Execute(
                    "SELECT \"DAV:href\", \"DAV:displayname\", \"DAV:visiblecount\" FROM SCOPE('SHALLOW TRAVERSAL OF \"" + encodedFolderUrl + "\"') WHERE \"DAV:isfolder\" = True",
                    out recordsAffected, 0);
    
                Diagnostics.Trace("GetSubfolders", "ADO query completed");
            }
            catch (Exception exc)
            {
                Diagnostics.Trace("GetSubfolders", "Error during the ADO query: " + exc.ToString());
                return returnValue;
            }

            // Get the results into a list structure
            string href;
            while (!recordset.EOF)
            {
                // Hrefs hold percent-encoded UTF-8 and are decoded before being stored as folder keys.
                href = HttpUtility.UrlDecode(
                    (string)recordset.Fields["DAV:href"].Value, Encoding.UTF8);

                // Add the folder
                returnValue.Add(new Folder(
                    0,
                    (string)recordset.Fields["DAV:displayname"].Value,
                    href,
                    false,
                    (int)recordset.Fields["DAV:visiblecount"].Value,
                    DateTime.MinValue,
                    "",
                    "",
                    ActionPlan.Unspecified,
                    "",
                    ""
                ));

                recordset.MoveNext();
            }
            recordset.Close();

            Diagnostics.Trace("GetSubfolders", "Folders copied to structure");

            // Return the list of results
            return returnValue;
        }

        /// <summary>
        /// Fills up the properties of a folder related to a content index:
        /// the number of messages in the folder and the date the last message was delivered into it
        /// </summary>
        /// <param name="folder">The folder whose properties we want updated with content stats</param>
        /// <param name="connection">ADO connection object</param>
        /// <returns>True if the folder was accessed successfully, false otherwise</returns>
        public static bool FillUpContentIndexProperties(Folder folder, Connection connection)
        {
            Diagnostics.Trace("FillUpContentIndexProperties", "Querying for items under " + folder.Key);

            // Construct the ADO recordset instance to use for the query
            Recordset recordset;
            try
            {
                object recordsAffected = Type.Missing;
                // Sorting newest first means only the first row has to be read to get the folder's
                // last date.
                recordset = connection.Execute(
                    "SELECT \"DAV:href\", \"urn:schemas:httpmail:date\", \"urn:schemas:mailheader:date\", \"urn:schemas:httpmail:datereceived\" FROM SCOPE('SHALLOW TRAVERSAL OF \"" + folder.Key + "\"') WHERE \"DAV:isfolder\" = False and \"DAV:ishidden\" = False ORDER BY \"urn:schemas:httpmail:date\" DESC",
                    out recordsAffected, 0);

                Diagnostics.Trace("FillUpContentIndexProperties", "ADO query completed");
            }
            catch (Exception exc)
            {
                Diagnostics.Trace("FillUpContentIndexProperties", "ADO query failed: " + exc.ToString());
                folder.LastModified = DateTime.MinValue;
                return false;
            }

            // There may be two reasons we get an error here:
            // - the date field, due to some reason, returns an empty string insteda of a proper date
            // - the folder is empty and therefore no date returned
            if (!recordset.EOF)
            {
                Diagnostics.Trace("FillUpContentIndexProperties", "Folder contents non-empty");

                try
                {
                    // The three date properties are tried in turn because any one of them can fail
                    // to read as a date, or hold an empty string or null that does not cast to one.
                    folder.LastModified = (DateTime)recordset.Fields["urn:schemas:httpmail:date"].Value;
                    Diagnostics.Trace("FillUpContentIndexProperties", "First date field succeeded");
                }
                catch (SystemException)
                {
                    Diagnostics.Trace("FillUpContentIndexProperties", "First date field failed. Trying the second one");
                    try
                    {
                        folder.LastModified = (DateTime)recordset.Fields["urn:schemas:mailheader:date"].Value;
                        Diagnostics.Trace("FillUpContentIndexProperties", "Second date field succeeded.");
                    }
                    catch (SystemException)
                    {
                        Diagnostics.Trace("FillUpContentIndexProperties", "Second date field failed too. Trying the third (last) one");
                        try
                        {
                            folder.LastModified = (DateTime)recordset.Fields["urn:schemas:httpmail:datereceived"].Value;
                            Diagnostics.Trace("FillUpContentIndexProperties", "Third date field succeeded.");
                        }
                        catch (SystemException)
                        {
                            Diagnostics.Trace("FillUpContentIndexProperties", "Third date field failed as well. Marking folder as non-indexed.");
                            folder.LastModified = DateTime.MinValue;
                            folder.Indexed = false;
                        }
                    }
                }
            }
            else
            {
                folder.LastModified = DateTime.MinValue;
            }
            recordset.Close();

            return true;
        }


    }
}
