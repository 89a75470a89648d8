using LorlaRel.DataEntities;
using System.Data.SqlClient;

namespace LorlaRel.Library
{
    /// <summary>
    /// Represents an argument sent to thread pool threads.
    /// Can't send multiple objects as an argument while using thread pool.
    /// That's why we'll use this class to accomplish this issue.
    /// </summary>
    public class InsertIndexedFolderParams
    {
        #region Member variables
        public int ContentIndexId;
        public Folder Folder;
        public SqlConnection Connection; 
        #endregion

        /// <summary>
        /// Initializes an object for the thread pool method
        /// </summary>
        /// <param name="folder">Folder to process</param>
        /// <param name="connection">Database connection</param>
        /// <param name="contentIndexId">Content index id used for inserting folder content into</param>
        public InsertIndexedFolderParams(int contentIndexId, Folder folder, SqlConnection connection)
        {
            ContentIndexId = contentIndexId;
            Folder = folder;
            // The connection must still be open when the consumer uses it, because it is owned by
            // the caller's using block.
            Connection = connection;
        }
    }
}
