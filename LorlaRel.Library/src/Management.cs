using System.Data.SqlClient;
using LorlaRel.Common;
using LorlaRel.DataAccess;
using System.IO;

namespace LorlaRel.Library
{
    /// <summary>
    /// Contains management functions for installing LorlaRel
    /// </summary>
    public static class Management
    {
        /// <summary>
        /// Creates a LorlaRel database using the default connection stirng byt using an initial 
        /// connection to master 
        /// </summary>
        /// <param name="connectionString">Connects to mater database</param>
        /// <param name="databaseName">The database name</param>
        public static void CreateLorlaRelDatabase(string connectionString, string databaseName)
        {
            const string REL_DATABASE_SCRIPT_PATH = @"Database.sql";

            Diagnostics.Trace("LorlaRelLib.CreateLorlaRelDatabase","Going to read database file " 
                + REL_DATABASE_SCRIPT_PATH + " from the execution folder");

            // The path is relative, so it resolves against the process's current directory, not
            // necessarily the assembly folder. The reader is disposed when the call returns.
            using (StreamReader script = new StreamReader(REL_DATABASE_SCRIPT_PATH))
            {
                Diagnostics.Trace("LorlaRelLib.CreateLorlaRelDatabase","Database file red succesfully");

                // The whole script is read into memory and passed as one string together with the
                // target database name.
                SQL.CreateLorlaRelDatabase(connectionString, databaseName, script.ReadToEnd());
            }
        }

        /// <summary>
        /// Test if a database is already exists
        /// </summary>
        /// <param name="connectionString">The connection string holding database name.
        /// Should preferably have integrated security compelled.
        /// </param>
        /// <returns>Whether the database is or isn't exists</returns>
        public static bool IsDatabaseExists(string connectionString)
        {
            try
            {
                // Success is judged only by the connection opening without a SqlException; any
                // other exception type propagates to the caller.
                using (SqlConnection connection = 
                       SQL.CreateConnection(connectionString))
                {
                    // Returning from inside the using block still disposes the connection before
                    // the value reaches the caller.
                    return true;
                }
            }
            catch (SqlException)
            {
                return false;
            }
        }
    }
}
