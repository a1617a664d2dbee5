using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using LorlaTro;
using LorlaTro.JSONHelper;
using MitalixLogging;

namespace QuavoZo.Extensions
{
    /// <summary>
    /// Removes the extensions of one Chrome profile folder: the extension's folder and its entry in the profile's Preferences
    /// </summary>
    public class ChromeExtensionCleaner : IExtensionCleaner
    {
        private readonly IFileSystem _fileSystem;
        private readonly IExtensionHelper _extensionHelper;
        private readonly IJSONHelper _jsonHelper;
        private readonly IMitalixFileSystem _mitalixFileSystem;
        private readonly string _profileFolder;

        public ChromeExtensionCleaner(IFileSystem fileSystem, IExtensionHelper extensionHelper, IJSONHelper jsonHelper, IMitalixFileSystem mitalixFileSystem, string profileFolder)
        {
            _fileSystem = fileSystem;
            _extensionHelper = extensionHelper;
            _jsonHelper = jsonHelper;
            _mitalixFileSystem = mitalixFileSystem;
            _profileFolder = profileFolder;
        }

        public Boolean RemoveBlackListedExtension(List<string> blacklistedExtensions)
        {
            return RemoveExtensions(extension => IsListed(extension, blacklistedExtensions));
        }

        public Boolean RemoveNonWhiteListedExtension(List<string> whitelistedExtensions)
        {
            return RemoveExtensions(extension => !IsListed(extension, whitelistedExtensions));
        }

        public Boolean RemoveAllExtensions()
        {
            return RemoveExtensions(extension => true);
        }

        /// <summary>
        /// In every extension version, delete the _locales folders that are neither kept nor its default_locale
        /// </summary>
        public Boolean RemoveExtensionLocales(List<string> localesToKeep)
        {
            bool success = true;
            foreach (ChromeExtension extension in GetExtensions())
            {
                foreach (string version in extension.ExtensionVersions)
                {
                    string versionFolder = string.Format("{0}\\{1}\\{2}", ExtensionsFolder, extension.ExtensionId, version);
                    string localesFolder = string.Format("{0}\\_locales", versionFolder);
                    string manifestFile = string.Format("{0}\\manifest.json", versionFolder);
                    if (!_fileSystem.Directory.Exists(localesFolder))
                    {
                        continue;
                    }

                    string defaultLocale = _fileSystem.File.Exists(manifestFile) ? _jsonHelper.GetTokenValueFromJSONFile(manifestFile, "default_locale", null) : null;
                    foreach (string localeFolder in _fileSystem.Directory.GetDirectories(localesFolder))
                    {
                        string locale = _fileSystem.Path.GetFileName(localeFolder);
                        if (!string.Equals(locale, defaultLocale, StringComparison.OrdinalIgnoreCase)
                            && !localesToKeep.Contains(locale, StringComparer.OrdinalIgnoreCase))
                        {
                            MitalixLogger.Log(LoggingLevel.Verbose, string.Format("Removing locale {0} of extension {1}", locale, extension.ExtensionId));
                            success &= _mitalixFileSystem.DeleteDirectory(string.Format("{0}\\{1}", localesFolder, locale), true);
                        }
                    }
                }
            }
            return success;
        }

        private string ExtensionsFolder
        {
            get { return string.Format("{0}\\Extensions", _profileFolder); }
        }

        private List<ChromeExtension> GetExtensions()
        {
            if (!_fileSystem.Directory.Exists(ExtensionsFolder))
            {
                return new List<ChromeExtension>();
            }
            return _fileSystem.Directory.GetDirectories(ExtensionsFolder)
                .Select(folder => _extensionHelper.GetExtensionDetails(string.Format("{0}\\{1}", ExtensionsFolder, _fileSystem.Path.GetFileName(folder))))
                .ToList();
        }

        private static bool IsListed(ChromeExtension extension, List<string> names)
        {
            return names.Contains(extension.ExtensionName, StringComparer.OrdinalIgnoreCase)
                || names.Contains(extension.ExtensionId, StringComparer.OrdinalIgnoreCase);
        }

        private bool RemoveExtensions(Func<ChromeExtension, bool> toRemove)
        {
            bool success = true;
            string preferencesFile = string.Format("{0}\\Preferences", _profileFolder);
            foreach (ChromeExtension extension in GetExtensions().Where(toRemove))
            {
                MitalixLogger.Log(LoggingLevel.Verbose, string.Format("Removing extension {0} ({1})", extension.ExtensionName, extension.ExtensionId));
                success &= _mitalixFileSystem.DeleteDirectory(string.Format("{0}\\{1}", ExtensionsFolder, extension.ExtensionId), true);
                if (_fileSystem.File.Exists(preferencesFile))
                {
                    success &= _jsonHelper.DeleteProperty(preferencesFile, "extensions.settings", extension.ExtensionId);
                }
            }
            return success;
        }
    }
}
