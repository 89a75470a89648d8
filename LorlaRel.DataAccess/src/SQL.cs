using LorlaRel.Common;
using LorlaRel.DataEntities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

namespace LorlaRel.DataAccess
{
    /// <summary>
    /// SQL data access methods
    /// </summary>
    public static class SQL
    {
        /// <summary>
        /// Cached across calls on each thread; each call runs it on the connection it is handed.
        /// </summary>
        [ThreadStatic]
        private static SqlCommand insertIndexedFolderData;

        /// <summary>
        /// Creates a connection to the SQL Server hosting the LorlaRel database
        /// according to the connection string in the AppSettings files
        /// </summary>
        /// <returns>A SqlConnection instance pointing to the database</returns>
        public static SqlConnection CreateConnection()
        {
            // Get the connection string from the application settings
            string connectionString = Config.GetConfigValue("SqlServerConnectionString");

            Diagnostics.Trace("CreateConnection", "SQL connection string retrieved");

            // Create and open a connection to the database
            return CreateConnection(connectionString);
        }

        public static void CreateLorlaRelDatabase(string connectionString, string databaseName, string databaseScript)
        {
            // Create master db connection
            using (SqlConnection connection = CreateConnection(connectionString))
            {
                Diagnostics.Trace("DA.CreateLorlaRelDatabase", "Opened master db connection");

                // Create the database
                SqlCommand createCommand = new SqlCommand(string.Format("CREATE DATABASE [{0}]", (databaseName ?? "").Replace("]", "]]")), connection);
                createCommand.ExecuteNonQuery();

                Diagnostics.Trace("DA.CreateLorlaRelDatabase", "Database created");

                // Change the database context
                connection.ChangeDatabase(databaseName);

                Diagnostics.Trace("DA.CreateLorlaRelDatabase", "Database context changed");

                // Split the initialization script into commands
                string[] commands = Regex.Split(databaseScript, @"^\s*GO\s*$", RegexOptions.Multiline);

                Diagnostics.Trace("DA.CreateLorlaRelDatabase", "Command split succeeded");

                // Execute each command in sequence on this SqlConnection
                foreach (string commandText in commands)
                {
                    Diagnostics.Trace("DA.CreateLorlaRelDatabase", "Excuting command " + commandText);

                    SqlCommand command = new SqlCommand(commandText, connection);
                    command.CommandType = CommandType.Text;
                    command.ExecuteNonQuery();

                    Diagnostics.Trace("DA.CreateLorlaRelDatabase", "Command executed succesfully");

                }
            }
        }

        /// <summary>
        /// Inserts a folder in the database and links it to an existing folder index
        /// </summary>
        /// <param name="contentIndexId">The ID of the content index for which to insert the folder</param>
        /// <param name="folder">The folder to insert to the database (no children held)</param>
        /// <param name="connection">Database connection object</param>
        public static void InsertIndexedFolderData(int contentIndexId, Folder folder, SqlConnection connection)
        {
            // Dates before 1900 cannot be stored as SQL Server datetime (range starts at 1753) and
            // are treated as unknown, so they end up as NULL below.
            if(folder.LastModified.Year < 1900)
            {
                folder.LastModified = DateTime.MinValue;
            }

            // Failures are only traced, not rethrown, so one bad folder does not stop the caller's
            // indexing loop.
            try
            {
                // The command and its three parameters are built once; each later call only
                // overwrites the parameter values by position, so the order of Add calls must
                // match the indexes used below.
                if (insertIndexedFolderData == null)
                {
                    insertIndexedFolderData = new SqlCommand("InsertIndexedFolderData", connection);
                    insertIndexedFolderData.CommandType = CommandType.StoredProcedure;
                    insertIndexedFolderData.Parameters.Add(CreateParameter("@folderId", SqlDbType.Int, 0));
                    insertIndexedFolderData.Parameters.Add(CreateParameter("@contentIndexId", SqlDbType.Int, 0));
                    insertIndexedFolderData.Parameters.Add(CreateParameter("@lastItemModification", SqlDbType.DateTime, System.DBNull.Value));

                    Diagnostics.Trace("InsertIndexedFolderData", "SP created and parameterized");
                }
                
                insertIndexedFolderData.Connection = connection;
                insertIndexedFolderData.Parameters[0].Value = folder.ID;
                insertIndexedFolderData.Parameters[1].Value = contentIndexId;
                // DateTime.MinValue means "no date" throughout this layer and is written as NULL
                // rather than as a real date.
                if (folder.LastModified == DateTime.MinValue)
                {
                    insertIndexedFolderData.Parameters[2].Value = System.DBNull.Value;
                }
                else
                {
                    insertIndexedFolderData.Parameters[2].Value = folder.LastModified;
                }

                insertIndexedFolderData.ExecuteNonQuery();

                Diagnostics.Trace("InsertIndexedFolderData", "SP ran successfully");
            }
            catch(Exception ex)
            {
                Diagnostics.Trace("LorlaRelDataEntities.InsertIndexedFolderData", "ERROR: " + ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Gets all folders in a folder tree sorted by name
        /// </summary>
        /// <param name="folderTreeId">The ID of the folder tree</param>
        /// <param name="connection">Database connection object</param>
        /// <returns>A list of Folder objects</returns>
        public static List<Folder> GetAllFolders(int folderTreeId, SqlConnection connection)
        {
            // Create the command
            SqlCommand command = new SqlCommand("GetAllFolders", connection);
            command.CommandType = CommandType.StoredProcedure;

            // Create parameters
            command.Parameters.Add(CreateParameter("@folderTreeId", SqlDbType.Int, folderTreeId));

            Diagnostics.Trace("GetAllFolders", "SP created and parameterized");

            // Execute the command
            IDataReader reader = command.ExecuteReader();

            Diagnostics.Trace("GetAllFolders", "SP ran successfully");

            // Process results
            int iFolderID = reader.GetOrdinal("FolderID");
            int iFolderName = reader.GetOrdinal("FolderName");
            int iFolderKey = reader.GetOrdinal("FolderKey");
            int iOwnerName = reader.GetOrdinal("OwnerName");
            int iOwnerEmail = reader.GetOrdinal("OwnerEmail");
            int iActionPlanID = reader.GetOrdinal("ActionPlanID");
            int iActionPlanName = reader.GetOrdinal("ActionPlanName");
            int iNote = reader.GetOrdinal("Note");
            
            List<Folder> returnValue = new List<Folder>();

            while (reader.Read())
            {
                // Count and date are not part of this result and are set to 0 and MinValue.
                // OwnerName, OwnerEmail, ActionPlanName and Note map NULL to an empty string, while
                // FolderKey must be non-null or GetString throws.
                returnValue.Add(new Folder(
                    reader.GetInt32(iFolderID),
                    reader.GetString(iFolderName),
                    reader.GetString(iFolderKey),
                    false,
                    0,
                    DateTime.MinValue,
                    reader.IsDBNull(iOwnerName) ? "" : reader.GetString(iOwnerName),
                    reader.IsDBNull(iOwnerEmail) ? "" : reader.GetString(iOwnerEmail),
                    (ActionPlan)reader.GetInt32(iActionPlanID),
                    reader.IsDBNull(iActionPlanName) ? "" : reader.GetString(iActionPlanName),
                    reader.IsDBNull(iNote) ? "" : reader.GetString(iNote)));
            }

            
            reader.Close();

            Diagnostics.Trace("GetFolderTrees", "Data transformed");

            // Return
            return returnValue;
        }

        /// <summary>
        /// Gets a list of all folder trees defined in the database
        /// </summary>
        /// <param name="connection">Database connection object</param>
        /// <returns>List of FolderTree objects</returns>
        public static ArrayList GetFolderTrees(SqlConnection connection)
        {
            // Create the return value
            ArrayList returnValue = new ArrayList();

            // Create the command
            SqlCommand command = new SqlCommand("GetFolderTrees", connection);
            command.CommandType = CommandType.StoredProcedure;

            Diagnostics.Trace("GetFolderTrees", "SP created");

            // Execute the command
            IDataReader reader = command.ExecuteReader();

            Diagnostics.Trace("GetFolderTrees", "SP ran successfully");

            // Process results
            while (reader.Read())
            {
                returnValue.Add(new FolderTree(
                    reader.GetInt32(reader.GetOrdinal("FolderTreeID")),
                    reader.GetString(reader.GetOrdinal("FolderTreeName")),
                    reader.GetString(reader.GetOrdinal("FolderTreeUrl"))));
            }

            reader.Close();

            Diagnostics.Trace("GetFolderTrees", "Data transformed");

            // Return
            return returnValue;
        }

        /// <summary>
        /// Gets a list of available action plans
        /// </summary>
        /// <param name="connection">Database connection object</param>
        /// <returns>A list of KeyValuePair objects, with key being the ID and the value being the text</returns>
        public static ArrayList GetActionPlans(SqlConnection connection)
        {
            // Create the return value
            ArrayList returnValue = new ArrayList();

            // Create the command
            SqlCommand command = new SqlCommand("GetActionPlans", connection);
            command.CommandType = CommandType.StoredProcedure;

            Diagnostics.Trace("GetActionPlans", "SP created");

            // Execute the command
            IDataReader reader = command.ExecuteReader();

            Diagnostics.Trace("GetActionPlans", "SP ran successfully");

            // Process results
            while (reader.Read())
            {
                returnValue.Add(
                    new KeyValuePair<int, string>(
                        reader.GetInt32(reader.GetOrdinal("ActionPlanID")),
                        reader.GetString(reader.GetOrdinal("ActionPlanName"))));
            }

            reader.Close();

            Diagnostics.Trace("GetActionPlans", "Data transformed");

            // Return
            return returnValue;
        }

        /// <summary>
        /// Gets a list of available content index statistics for a folder tree
        /// </summary>
        /// <param name="folderTreeId">ID of the folder tree for which to extract content index statistics</param>
        /// <param name="connection">Database connection object</param>
        /// <returns>A list of KeyValuePair objects, with key being the ID and the value being the name of the content index</returns>
        public static ArrayList GetContentStatistics(int folderTreeId, SqlConnection connection)
        {
            // Create the return value
            ArrayList returnValue = new ArrayList();

            // Create the command
            SqlCommand command = new SqlCommand("GetContentStatistics", connection);
            command.CommandType = CommandType.StoredProcedure;

            // Create parameters
            command.Parameters.Add(CreateParameter("@folderTreeId", SqlDbType.Int, folderTreeId));

            Diagnostics.Trace("GetContentStatistics", "SP created");

            // Execute the command
            IDataReader reader = command.ExecuteReader();

            Diagnostics.Trace("GetContentStatistics", "SP ran successfully");

            // Process results
            while (reader.Read())
            {
                returnValue.Add(
                    new KeyValuePair<int, string>(
                        reader.GetInt32(reader.GetOrdinal("ContentIndexID")),
                        reader.GetString(reader.GetOrdinal("ContentIndexName"))));
            }

            reader.Close();

            Diagnostics.Trace("GetContentStatistics", "Data transformed");

            // Return
            return returnValue;
        }

        /// <summary>
        /// Gets the total number of folders under a specific folder tree
        /// </summary>
        /// <param name="folderTreeId">ID of the folder tree for which to extract the number of available subfolders</param>
        /// <param name="connection">Database connection object</param>
        /// <returns>Number of folders</returns>
        public static int GetNumberOfPublicFolders(int folderTreeId, SqlConnection connection)
        {
            // Create the command
            SqlCommand command = new SqlCommand("GetNumberOfPublicFolders", connection);
            command.CommandType = CommandType.StoredProcedure;

            // Create parameters
            command.Parameters.Add(CreateParameter("@folderTreeId", SqlDbType.Int, folderTreeId));
            // The folder count comes from the procedure's RETURN value, not a result set, so it is
            // read from this parameter after execution.
            command.Parameters.Add(CreateReturnParameter("@numberOfPublicFolders", SqlDbType.Int));

            Diagnostics.Trace("GetNumberOfPublicFolders", "SP created and parameterized");

            // Execute the command
            command.ExecuteNonQuery();

            Diagnostics.Trace("GetNumberOfPublicFolders", "SP ran succesfully");

            // Get return value
            int returnValue = (int)command.Parameters[1].Value;

            Diagnostics.Trace("GetNumberOfPublicFolders", "Retval retrieved");

            return returnValue;
        }

        /// <summary>
        /// Inserts a folder and its children to the database index, implicitly "indexing" its contents
        /// </summary>
        /// <param name="folderIndexId">The ID of the folder index to which we'll add the folder</param>
        /// <param name="folder">The folder whose data we'll insert</param>
        /// <param name="parentFolderId">The ID of the folder's parent (which should already be in the db)</param>
        /// <param name="connection">Database connection object</param>
        /// <returns>The ID of the newly created folder entity in the database</returns>
        public static int InsertFolderToFolderIndex(int folderIndexId, Folder folder, int? parentFolderId, SqlConnection connection)
        {
            // Create the command
            SqlCommand command = new SqlCommand("InsertFolderToFolderIndex", connection);
            command.CommandType = CommandType.StoredProcedure;

            // Create parameters
            command.Parameters.Add(CreateParameter("@folderIndexId", SqlDbType.Int, folderIndexId));
            command.Parameters.Add(CreateParameter("@folderName", SqlDbType.NVarChar, folder.Name));
            command.Parameters.Add(CreateParameter("@folderKey", SqlDbType.NVarChar, folder.Key));
            command.Parameters.Add(CreateParameter("@itemCount", SqlDbType.Int, folder.ItemCount));
            // A null parent is sent as DBNull through CreateParameter, which marks a top-level
            // folder.
            command.Parameters.Add(CreateParameter("@parentFolderId", SqlDbType.Int, parentFolderId));
            command.Parameters.Add(CreateReturnParameter("@newFolderId", SqlDbType.Int));

            Diagnostics.Trace("InsertFolderToFolderIndex", "SP created and parameterized");

            // Execute the command
            command.ExecuteNonQuery();

            Diagnostics.Trace("InsertFolderToFolderIndex", "SP ran succesfully");

            // Get return value
            int returnValue = (int)command.Parameters[5].Value;

            Diagnostics.Trace("InsertFolderToFolderIndex", "Retval retrieved");

            return returnValue;
        }

        /// <summary>
        /// Gets all subfolders under a folder tree (when the folderId parameter is negative in valu)
        /// or under a specific folder specified in folderId
        /// </summary>
        /// <param name="folderId">If negative, returns the list of top-level folders in a folder tree
        /// otherwise the list of folders under the specified folder</param>
        /// <param name="contentStatId">ID of the content statistics instance we use</param>
        /// <param name="connection">Database connection object</param>
        /// <returns>A list of folders</returns>
        public static List<Folder> GetSubfolders(int folderId, int folderTreeId, int contentStatId, SqlConnection connection)
        {
            List<Folder> returnValue = new List<Folder>();

            // Create the command
            SqlCommand command = new SqlCommand("GetSubfolders", connection);
            command.CommandType = CommandType.StoredProcedure;

            // Create parameters
            command.Parameters.Add(CreateParameter("@folderId", SqlDbType.Int, folderId));
            command.Parameters.Add(CreateParameter("@folderTreeId", SqlDbType.Int, folderTreeId));
            command.Parameters.Add(CreateParameter("@contentStatId", SqlDbType.Int, contentStatId));

            Diagnostics.Trace("GetSubfolders", "SP created and parameterized");

            // Execute the command
            IDataReader reader = command.ExecuteReader();

            Diagnostics.Trace("GetSubfolders", "SP ran successfully");

            // Process results
            int iFolderID = reader.GetOrdinal("FolderID");
            int iFolderName = reader.GetOrdinal("FolderName");
            int iFolderKey = reader.GetOrdinal("FolderKey");
			int iIndexed = reader.GetOrdinal("Indexed");
			int iNote = reader.GetOrdinal("Note");
            int iItemCount = reader.GetOrdinal("ItemCount");
            int iLastItemModification = reader.GetOrdinal("LastItemModification");
            int iOwnerName = reader.GetOrdinal("OwnerName");
            int iActionPlanName = reader.GetOrdinal("ActionPlanName");
            int iOwnerEmail = reader.GetOrdinal("OwnerEmail");
            int iActionPlanID = reader.GetOrdinal("ActionPlanID");

            while (reader.Read())
            {
                Folder folder = new Folder();

                folder.ID = reader.GetInt32(iFolderID);
                folder.Name = reader.GetString(iFolderName);
                folder.Key = reader.GetString(iFolderKey);
                folder.Indexed = reader.GetBoolean(iIndexed);

				// A NULL count is kept as null rather than 0, so "not counted" stays distinct from
				// "empty".
				folder.ItemCount = reader.IsDBNull(iItemCount) ? (int?) null : reader.GetInt32(iItemCount);
                // NULL maps to DateTime.MinValue, the same "no date" marker
                // InsertIndexedFolderData writes as NULL.
                folder.LastModified = reader.IsDBNull(iLastItemModification) ? DateTime.MinValue : reader.GetDateTime(iLastItemModification);
                folder.OwnerName = reader.IsDBNull(iOwnerName) ? null : reader.GetString(iOwnerName);
                folder.OwnerEmail = reader.IsDBNull(iOwnerEmail) ? null : reader.GetString(iOwnerEmail);
                folder.ActionPlanName = reader.IsDBNull(iActionPlanName) ? null : reader.GetString(iActionPlanName);
                // A NULL plan ID falls back to MigrateToSharePoint.
                folder.ActionPlan = reader.IsDBNull(iActionPlanID) ? ActionPlan.MigrateToSharePoint : (ActionPlan)reader.GetInt32(iActionPlanID);
                folder.Note = reader.IsDBNull(iNote) ? null : reader.GetString(iNote);

                returnValue.Add(folder);
            }
            reader.Close();
            Diagnostics.Trace("GetSubfolders", "Data transformed");

            // Return
            return returnValue;
        }

        /// <summary>
        /// Creates the base of a folder index instance on the database
        /// </summary>
        /// <param name="publicFolderUrl">URL of the public folder where the index should start</param>
        /// <param name="indexName">Human-readable name for the new folder structure</param>
        /// <param name="connection">Database connection object</param>
        /// <returns>The ID of the newly created folder index</returns>
        public static int CreateNewFolderIndex(string publicFolderUrl, string indexName, SqlConnection connection)
        {
            // Create the command
            SqlCommand command = new SqlCommand("CreateNewFolderIndex", connection);
            command.CommandType = CommandType.StoredProcedure;

            // Create parameters
            command.Parameters.Add(CreateParameter("@publicFolderUrl", SqlDbType.NVarChar, publicFolderUrl));
            command.Parameters.Add(CreateParameter("@indexName", SqlDbType.NVarChar, indexName));
            command.Parameters.Add(CreateReturnParameter("@indexId", SqlDbType.Int));

            Diagnostics.Trace("CreateNewFolderIndex", "SP created and parameterized");

            // Run the procedure
            command.ExecuteNonQuery();

            Diagnostics.Trace("CreateNewFolderIndex", "New folder tree created");

            // Get return value
            int returnValue = (int)command.Parameters[2].Value;

            Diagnostics.Trace("CreateNewFolderIndex", "Retval retrieved");

            return returnValue;
        }

        /// <summary>
        /// Creates the base of a content index instance on the database
        /// </summary>
        /// <param name="contentIndexName">Human-readable name for the new content index</param>
        /// <param name="folderTreeId">The folder tree on which this content index will be applied</param>
        /// <param name="connection">Database connection object</param>
        /// <returns>The ID of the newly created content index</returns>
        public static int CreateNewContentIndex(int folderTreeId, string contentIndexName, SqlConnection connection)
        {
            // Create the command
            SqlCommand command = new SqlCommand("CreateNewContentIndex", connection);
            command.CommandType = CommandType.StoredProcedure;

            // Create parameters
            command.Parameters.Add(CreateParameter("@folderTreeId", SqlDbType.Int, folderTreeId));
            command.Parameters.Add(CreateParameter("@contentIndexName", SqlDbType.NVarChar, contentIndexName));
            command.Parameters.Add(CreateReturnParameter("@indexId", SqlDbType.Int));

            Diagnostics.Trace("CreateNewContentIndex", "SP created and parameterized");

            // Run the procedure
            command.ExecuteNonQuery();

            Diagnostics.Trace("CreateNewContentIndex", "New content index created");

            // Get return value
            int returnValue = (int)command.Parameters[2].Value;

            Diagnostics.Trace("CreateNewContentIndex", "Retval retrieved");

            return returnValue;
        }

        /// <summary>
        /// Updates a folder with a new owner, action plan and note
        /// </summary>
        /// <param name="folderId">The ID of the folder we're editing</param>
        /// <param name="folderOwnerName">The name of the new owner</param>
        /// <param name="folderOwnerEmail">The e-mail address of the new owner</param>
        /// <param name="actionPlanId">The ID of the new action plan for the folder</param>
        /// <param name="note">The new note</param>
        /// <param name="connection">Database access connection</param>
        public static void UpdateFolder(int folderId, string folderOwnerName, string folderOwnerEmail, int actionPlanId, string note, SqlConnection connection)
        {
            // Create the command
            SqlCommand command = new SqlCommand("UpdateFolder", connection);
            command.CommandType = CommandType.StoredProcedure;

            // Create parameters
            command.Parameters.Add(CreateParameter("@folderId", SqlDbType.Int, folderId));
            command.Parameters.Add(CreateParameter("@ownerName", SqlDbType.NVarChar, folderOwnerName));
            command.Parameters.Add(CreateParameter("@ownerEmail", SqlDbType.NVarChar, folderOwnerEmail));
            command.Parameters.Add(CreateParameter("@actionPlanId", SqlDbType.Int, actionPlanId));
            command.Parameters.Add(CreateParameter("@note", SqlDbType.NVarChar, note));

            Diagnostics.Trace("UpdateFolder", "SP created and parameterized");

			// Run the command
			command.ExecuteNonQuery();

			Diagnostics.Trace("UpdateFolder", "SP ran successfully");

        }

        /// <summary>
        /// Creates a new SqlParameter
        /// </summary>
        /// <param name="name">Name of the parameter</param>
        /// <param name="type">Type of the parameter</param>
        /// <param name="value">Value of the parameter</param>
        /// <returns>The new SqlParameter instance</returns>
        private static SqlParameter CreateParameter(string name, SqlDbType type, object value)
        {
            SqlParameter param = new SqlParameter(name, type);
            // C# null is not sent as SQL NULL by SqlClient, so it is replaced with DBNull.Value
            // here.
            if (value == null)
            {
                param.Value = System.DBNull.Value;
            }
            else
            {
                param.Value = value;
            }

            return param;
        }

        /// <summary>
        /// Creates a new SqlParameter for a return value from a stored procedure
        /// </summary>
        /// <param name="name">Name of the SqlParameter</param>
        /// <param name="type">Type of the SqlParameter</param>
        /// <returns>The new SqlParameter instance</returns>
        private static SqlParameter CreateReturnParameter(string name, SqlDbType type)
        {
            SqlParameter param = new SqlParameter(name, type);
            // ReturnValue direction receives the integer from the procedure's RETURN statement;
            // the name given does not have to match anything in the procedure.
            param.Direction = ParameterDirection.ReturnValue;
            return param;
        }

        /// <summary>
        /// Creates a connection given the supplied connection string
        /// </summary>
        /// <param name="connectionString">The connection string to use</param>
        /// <returns>An open SqlConnection instance</returns>
        public static SqlConnection CreateConnection(string connectionString)
        {
            // Create and open a connection to the database
            SqlConnection connection = new SqlConnection(connectionString);
            // Returned already open; the caller owns it and must dispose it.
            connection.Open();

            Diagnostics.Trace("CreateConnection", "SQL connection opened");

            return connection;
        }

    }
}
