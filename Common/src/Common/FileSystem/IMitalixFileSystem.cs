namespace LorlaTro
{
    /// <remarks>
    ///  File System Wrapper
    /// </remarks>
    public interface IMitalixFileSystem
    {
        /// <summary>
        /// Delete Directory and all files
        /// </summary>
        bool DeleteDirectory(string directory, bool recursive);

        /// <summary>
        /// Delete files that satisfy criteria in this dir only or recursively
        /// </summary>
        bool DeleteFiles(string directory, string searchPattern, bool recursive);

        /// <summary>
        /// Copy Filter
        /// </summary>
        bool CopyFilesMatchSearchPattern(string source, string destination, string searchPattern, bool recursive);
    }
}
