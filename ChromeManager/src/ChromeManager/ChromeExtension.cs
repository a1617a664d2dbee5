/*
 * Plain data holder for one extension, grouping a name and an id with lists of version strings and
 * locale strings, with no behavior.
 */
using System;
using System.Collections.Generic;

namespace QuavoZo.Extensions
{
    public class ChromeExtension
    {
        public String ExtensionName { get; set; }
        public String ExtensionId { get; set; }
        public List<String> ExtensionVersions { get; set; }
        public List<String> Locales { get; set; }
    }
}
