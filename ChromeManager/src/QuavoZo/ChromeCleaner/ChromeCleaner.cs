using System.Collections.Generic;
using LorlaTro;
using QuavoZo.Extensions;

namespace QuavoZo
{
    /// <summary>
    /// This class provides access to the Chrome Cleaner
    /// </summary>
    public class ChromeCleaner
    {
        /// <summary>
        /// The directory cleaner
        /// </summary>
        private IMitalixFileSystem _directoryCleaner;

        /// <summary>
        /// The extension cleaner
        /// </summary>
        private IExtensionCleaner _extensionCleaner;

        /// <summary>
        /// Initializes a new instance of the <see cref="ChromeCleaner"/> 
        /// </summary>
        /// <param name="directoryCleaner">The directory cleaner.</param>
        /// <param name="extensionCleaner">The extension cleaner.</param>
        public ChromeCleaner(IMitalixFileSystem directoryCleaner, IExtensionCleaner extensionCleaner)
        {
            // Neither argument is checked for null, so a null dependency only fails later, with a
            // NullReferenceException on the first method that uses it.
            _directoryCleaner = directoryCleaner;
            _extensionCleaner = extensionCleaner;
        }

        /// <summary>
        /// Deletes the directory.
        /// </summary>
        /// <param name="directory">The directory.</param>
        /// <param name="recursive">if set to <c>true</c> [recursive].</param>
        /// <returns></returns>
        public bool DeleteDirectory(string directory, bool recursive)
        {
            // The path and flag are passed on unchecked, and the result is returned as is; this
            // class adds no validation or fallback of its own.
            return _directoryCleaner.DeleteDirectory(directory, recursive);
        }

        /// <summary>
        /// Deletes the files.
        /// </summary>
        /// <param name="directory">The directory.</param>
        /// <param name="searchPattern">The search pattern.</param>
        /// <param name="recursive">if set to <c>true</c> [recursive].</param>
        /// <returns></returns>
        public bool DeleteFiles(string directory, string searchPattern, bool recursive)
        {
            return _directoryCleaner.DeleteFiles(directory, searchPattern, recursive);
        }

        /// <summary>
        /// The list is handed on as given, so how null, empty or duplicate entries behave depends
        /// only on the extension cleaner.
        /// </summary>
        public bool RemoveBlacklistedExtensions(List<string> blackListedExtensions)
        {
            return _extensionCleaner.RemoveBlackListedExtension(blackListedExtensions);
        }

        public bool RemoveNonWhitelistedExtensions(List<string> whiteListedExtensions)
        {
            return _extensionCleaner.RemoveNonWhiteListedExtension(whiteListedExtensions);
        }

        public bool RemoveAllExtensions()
        {
            return _extensionCleaner.RemoveAllExtensions();
        }

        public bool RemoveExtensionLocales(List<string> locales)
        {
            return _extensionCleaner.RemoveExtensionLocales(locales);
        }
    }
}
