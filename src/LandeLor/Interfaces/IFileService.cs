namespace LandeLor.Interfaces
{
    /// <summary>
    /// Both CreateFilePath overloads return a two-element array: index 0 is the read path, index 1
    /// the write path.
    /// </summary>
    public interface IFileService
    {
        /// <summary>
        /// Exposed as a read-only property, so callers cannot change it through this contract.
        /// </summary>
        string AuthorityUrl { get; }
        bool IsOnExternalPremises { get; }
        /// <summary>
        /// Pass the write path, the second element returned by CreateFilePath, not the read path.
        /// </summary>
        void WriteFile(byte[] byteArray, string fileURL);
        /// <summary>
        /// Returns nothing, so the result can only surface through a side effect or an exception.
        /// </summary>
        void CheckIfPathExists(string fileURL);
        
        /// <summary>
        /// Creates the file path for storing a document in the repository.
        /// </summary>
        /// <param name="folders">An array of folder names in the repository path.</param>
        /// <param name="fileName">The name of the file, excluding its extension.</param>
        /// <param name="addTicks">Whether to add ticks to the file path to avoid naming conflicts.</param>
        /// <param name="contentRootPath">The root directory where the file is stored.</param>
        /// <returns>
        /// An array where the first element is the file path for reading and the second is for writing.
        /// </returns>
        /// <exception cref="ApplicationException">If the resource backup path does not exist.</exception>
        string[] CreateFilePath(string[] folders, string fileName, bool addTicks, string contentRootPath);

        /// <summary>
        /// Creates repository paths using the unit's repository directory format.
        /// </summary>
        /// <remarks>
        /// Generates paths that respect the unit's configured repository organization,
        /// typically including year and month subfolders. The method calculates the
        /// repository ID internally and constructs the physical paths on the filesystem
        /// for reading and writing files.
        /// </remarks>
        /// <param name="unitFiscalCode">Fiscal code of the unit that owns the files.</param>
        /// <param name="documentTypeName">Name of the file type. If not specified, those associated with the Unit will be used.</param>
        /// <param name="date">Date that will determine the year and month used in the path.</param>
        /// <param name="fileName">File name, without a file extension.</param>
        /// <param name="addTicks">Specifies whether to add ticks to the file path to avoid naming issues when working with camera files and associated documents.</param>
        /// <returns>An array containing two elements where the first is the read path for the file and the second is the write path for the file.</returns>
        /// <exception cref="ApplicationException">Raised when the unit's repository path does not exist.</exception>
        string[] CreateFilePath(
            string unitFiscalCode,
            string documentTypeName,
            DateTime date,
            string fileName,
            bool addTicks,
            string contentRootPath
        );
    }
}
