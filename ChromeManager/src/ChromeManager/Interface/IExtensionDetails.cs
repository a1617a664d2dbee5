/*
 * Contract for lookups about one installed extension, keyed by its id string: its locales, its
 * name and its list of versions.
 */
using System.Collections.Generic;

namespace QuavoZo.Extensions
{
    public interface IExtensionDetails
    {
        List<string> GetInstalledExtensionLocales(string extensionId);

        string GetInstalledExtensionName(string extensionId);

        List<string> GetInstalledExtensionVerions(string extensionId);
    }
}
