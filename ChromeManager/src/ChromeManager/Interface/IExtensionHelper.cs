using System.Collections.Generic;

namespace QuavoZo.Extensions
{
    public interface IExtensionHelper
    {
        /// <summary>
        /// Takes the extension's root folder path, not an ID as IExtensionDetails methods do.
        /// </summary>
        ChromeExtension GetExtensionDetails(string extensionRootPath);

        /// <summary>
        /// Description: Returns a list of installed chrome extension IDs.
        /// Arguments: N/A
        /// Return: A list of strings.  Each string is a unique identifier for a chrome extension
        /// </summary>
        List<string> GetInstalledExtensions();
    }
}
