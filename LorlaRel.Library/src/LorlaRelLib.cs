using System;

namespace LorlaRel.Library
{
    /// <summary>
    /// Occures each time the indexing threads is started or a folder was indexed
    /// depending on the implementation
    /// </summary>
    /// <param name="currentItemName">Current folder processing</param>
    /// <param name="currentItemUrl">The folder url</param>
    /// <param name="currentItemNumber">The index of the folder</param>
    /// <param name="itemCount">The number of folders, or -1 if unknown</param>
    public delegate void IndexingProgress(string currentItemName, string currentItemUrl, int currentItemNumber, int itemCount);

    /// <summary>
    /// Indicates that the operation has been completed
    /// </summary>
    public delegate void IndexingCompleted();

    /// <summary>
    /// Indicated that an error had occurred while trying to create an index
    /// </summary>
    public delegate void IndexingError(Exception e);
}
