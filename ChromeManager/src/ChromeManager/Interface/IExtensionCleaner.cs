/*
 * Contract for removing extensions that are on a blacklist, removing those not on a whitelist, or
 * removing all of them, and for trimming locales down to a kept set; each operation returns a
 * Boolean.
 */
using System;
using System.Collections.Generic;


namespace QuavoZo.Extensions
{
    public interface IExtensionCleaner
    {
        Boolean RemoveBlackListedExtension(List<string> blacklistedExtensions);

        Boolean RemoveNonWhiteListedExtension(List<string> whitelistedExtensions);

        Boolean RemoveExtensionLocales(List<string> localesToKeep);

        Boolean RemoveAllExtensions();
    }
}
