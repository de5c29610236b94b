namespace EvvoMex.Shared
{
    /// <summary>
    /// Each value maps to FileMode through LocalStorage.GetFileMode.
    /// </summary>
    public enum FileStreamMode
    {
        /// <summary>
        /// Specifies that a new file should be created. If the file already exist then it is deleted and a new file is created.
        /// </summary>
        Create,

        /// <summary>
        /// Specifies that an existing file should be opened.
        /// </summary>
        Open,

        /// <summary>
        /// Specifies that an existing file should be opened for appending.
        /// </summary>
        Append
    }
}
