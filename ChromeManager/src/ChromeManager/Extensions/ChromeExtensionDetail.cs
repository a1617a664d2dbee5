using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace QuavoZo.Extensions
{
    /// <summary>
    /// Reads one extension's folder: Extensions\&lt;id&gt;\&lt;version&gt;\ with manifest.json and _locales\&lt;locale&gt;\
    /// </summary>
    public class ChromeExtensionDetail : IExtensionDetails
    {
        private readonly IFileSystem _fileSystem;

        public ChromeExtensionDetail(IFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        /// <summary>
        /// The locales of all the extension's versions
        /// </summary>
        public List<string> GetInstalledExtensionLocales(string extensionId)
        {
            return GetInstalledExtensionVerions(extensionId)
                .Select(version => string.Format("{0}\\{1}\\_locales", extensionId, version))
                .Where(localesFolder => _fileSystem.Directory.Exists(localesFolder))
                .SelectMany(localesFolder => _fileSystem.Directory.GetDirectories(localesFolder))
                .Select(localeFolder => _fileSystem.Path.GetFileName(localeFolder))
                .Distinct().ToList();
        }

        /// <summary>
        /// The name in the newest version's manifest; a __MSG_key__ name is read from its default locale's messages
        /// </summary>
        public string GetInstalledExtensionName(string extensionId)
        {
            string versionFolder = string.Format("{0}\\{1}", extensionId, GetInstalledExtensionVerions(extensionId).LastOrDefault());
            string manifestFile = string.Format("{0}\\manifest.json", versionFolder);
            if (!_fileSystem.File.Exists(manifestFile))
            {
                return _fileSystem.Path.GetFileName(extensionId);
            }

            JObject manifest = JObject.Parse(_fileSystem.File.ReadAllText(manifestFile));
            string name = (string)manifest["name"] ?? "";
            if (name.StartsWith("__MSG_") && name.EndsWith("__"))
            {
                string messagesFile = string.Format("{0}\\_locales\\{1}\\messages.json", versionFolder, manifest["default_locale"]);
                if (_fileSystem.File.Exists(messagesFile))
                {
                    JToken message = JObject.Parse(_fileSystem.File.ReadAllText(messagesFile))
                        .GetValue(name.Substring(6, name.Length - 8), StringComparison.OrdinalIgnoreCase);
                    name = (string)message?["message"] ?? name;
                }
            }
            return name;
        }

        public List<string> GetInstalledExtensionVerions(string extensionId)
        {
            return _fileSystem.Directory.GetDirectories(extensionId)
                .Select(versionFolder => _fileSystem.Path.GetFileName(versionFolder))
                .OrderBy(version => string.Concat(version.Split('.', '_').Select(part => part.PadLeft(10, '0'))), StringComparer.Ordinal).ToList();
        }
    }
}
