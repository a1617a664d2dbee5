using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;

namespace QuavoZo.Extensions
{
    public class ChromeExtensionHelper : IExtensionHelper
    {
        private readonly IFileSystem _fileSystem;
        private readonly IExtensionDetails _extensionDetails;

        public ChromeExtensionHelper(IFileSystem fileSystem, IExtensionDetails extensionDetails)
        {
            _fileSystem = fileSystem;
            _extensionDetails = extensionDetails;
        }

        /// <summary>
        /// The extension whose folder (Extensions\&lt;id&gt;) is given
        /// </summary>
        public ChromeExtension GetExtensionDetails(string extensionRootPath)
        {
            return new ChromeExtension
            {
                ExtensionId = _fileSystem.Path.GetFileName(extensionRootPath),
                ExtensionName = _extensionDetails.GetInstalledExtensionName(extensionRootPath),
                ExtensionVersions = _extensionDetails.GetInstalledExtensionVerions(extensionRootPath),
                Locales = _extensionDetails.GetInstalledExtensionLocales(extensionRootPath)
            };
        }

        /// <summary>
        /// The extension ids of the Chrome profile that ChromeHandler resolves by default
        /// </summary>
        public List<string> GetInstalledExtensions()
        {
            string extensionsFolder = Environment.ExpandEnvironmentVariables(string.Format("{0}\\Default\\Extensions", new ChromeHandler().ResolveChromeEntries()[0]));
            if (!_fileSystem.Directory.Exists(extensionsFolder))
            {
                return new List<string>();
            }
            return _fileSystem.Directory.GetDirectories(extensionsFolder).Select(folder => _fileSystem.Path.GetFileName(folder)).ToList();
        }
    }
}
