/*
 * Loads an INI file once, in the constructor, into a dictionary of sections, each mapping keys to
 * trimmed values. Section and key names are upper-cased, and the GetEntry lookups upper-case their
 * arguments too, so lookups ignore case. A missing or unreadable file is logged rather than
 * thrown, leaving the dictionary empty or partly filled, and lookups that find nothing return
 * their default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MitalixLogging;

namespace CynoTec
{
    public class MitalixINIHandler : IDisposable
    {
        private Dictionary<string, Dictionary<string, string>> INISections = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Set as soon as the file exists and before it is read, so it stays true even if reading
        /// or parsing then fails.
        /// </summary>
        public bool iniFileFound;

        public MitalixINIHandler(string fileName)
        {
            MitalixLogger.Log(LoggingLevel.Verbose, string.Format("INI {0} being processed", fileName));

            try
            {
                if (File.Exists(fileName))
                {
                    iniFileFound = true;

                    string[] fileContent = File.ReadAllLines(fileName);
                    // Lines before the first section header, and lines without '=', are skipped.
                    string currSection = "";
                    foreach (var line in fileContent)
                    {
                        string lineEntry = line.Trim();
                        if (lineEntry.StartsWith("["))
                        {
                            // ' [General] ' becomes 'GENERAL'. A repeated header reopens the
                            // existing section, so its keys merge and a later value for the same
                            // key replaces the earlier one. An empty header '[]' yields '', which
                            // puts the parser back into the skipping state.
                            lineEntry = lineEntry.Trim('[').Trim(']').ToUpper();
                            if (!INISections.ContainsKey(lineEntry))
                            {
                                INISections.Add(lineEntry, new Dictionary<string, string>());
                            }
                            currSection = lineEntry;
                        }
                        else if (currSection != "")
                        {
                            // Splits at the first '=' only, so 'path=a=b' stores key 'PATH' with
                            // value 'a=b'.
                            string[] data = lineEntry.Split(new char[] { '=' }, 2);
                            if (data.Length == 2)
                            {
                                INISections[currSection][data[0].Trim().ToUpper()] = data[1].Trim();
                            }
                        }
                    }
                }
                else
                {
                    MitalixLogger.Log(LoggingLevel.Normal, string.Format("INI file '{0}' not present", fileName));
                }
            }
            catch (Exception error)
            {
                MitalixLogger.Log(LoggingLevel.Error, error, "Processing INI file Failed");
            }
        }

        /// <summary>
        /// The handler holds no open file or other resource after construction, so disposal has
        /// nothing to release.
        /// </summary>
        public void Dispose()
        {
            
        }

        public IEnumerable<string> GetSections()
        {
            foreach (var retValue in INISections.Keys)
            {
                yield return retValue;
            }
        }

        /// <summary>
        /// Only the exact text '1' counts as true; any other stored value, such as 'true' or 'yes',
        /// gives false even when defaultValue is true. The default applies only when the section or
        /// key is absent, and a null section or key throws.
        /// </summary>
        public bool GetEntry(string section, string sectionEntry, bool defaultValue)
        {
            bool retValue = defaultValue;

            if (INISections.ContainsKey(section.ToUpper()))
            {
                if (INISections[section.ToUpper()].ContainsKey(sectionEntry.ToUpper()))
                {
                    retValue = INISections[section.ToUpper()][sectionEntry.ToUpper()] == "1";
                }
            }

            return retValue;
        }

        /// <summary>
        /// Returns the stored text with its case unchanged; a key present with an empty value
        /// returns an empty string rather than defaultValue.
        /// </summary>
        public string GetEntry(string section, string sectionEntry, string defaultValue)
        {
            string retValue = defaultValue;

            if (INISections.ContainsKey(section.ToUpper()))
            {
                if (INISections[section.ToUpper()].ContainsKey(sectionEntry.ToUpper()))
                {
                    retValue = INISections[section.ToUpper()][sectionEntry.ToUpper()];
                }
            }

            return retValue;
        }
    }
}
