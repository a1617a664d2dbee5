using System;
using System.IO.Abstractions;
using System.Linq;
using MitalixLogging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LorlaTro.JSONHelper
{
    /// <summary>
    /// JSON access with Newtonsoft.Json; keys are dotted paths such as extensions.settings
    /// </summary>
    public class JSONHelper : IJSONHelper
    {
        private readonly IFileSystem _fileSystem;

        public JSONHelper(IFileSystem fileSystem)
        {
            _fileSystem = fileSystem;
        }

        /// <summary>
        /// Read the JSON file
        /// </summary>
        public string GetKeyValueFromJSONStringFile(string jsonFile, string keys)
        {
            return GetKeyValueFromRawJSONString(_fileSystem.File.ReadAllText(jsonFile), keys);
        }

        /// <summary>
        /// Read Raw JSON string; null when the key is not there
        /// </summary>
        public string GetKeyValueFromRawJSONString(string jsonString, string key)
        {
            return JObject.Parse(jsonString).SelectToken(key)?.ToString();
        }

        /// <summary>
        /// Delete the Property in the json file; true when it is not there afterwards
        /// </summary>
        public bool DeleteProperty(string jsonFile, string key, string propertyToDelete)
        {
            return Update(jsonFile, key, parent => ((JObject)parent).Remove(propertyToDelete));
        }

        /// <summary>
        /// Delete a Property Value in the json file: remove the value from the property's array
        /// </summary>
        public bool DeletePropertyValue(string jsonFile, string key, string property, string valueToDelete)
        {
            return Update(jsonFile, key, parent =>
            {
                if (parent[property] is JArray values)
                {
                    values.Where(value => value.ToString() == valueToDelete).ToList().ForEach(value => value.Remove());
                }
            });
        }

        /// <summary>
        /// Get the named token from the file.  Can also specify a child token.
        /// </summary>
        public string GetTokenValueFromJSONFile(string jsonFile, string token, string childToken)
        {
            JToken value = JObject.Parse(_fileSystem.File.ReadAllText(jsonFile))[token];
            if (!string.IsNullOrEmpty(childToken))
            {
                value = value?[childToken];
            }
            return value?.ToString();
        }

        private bool Update(string jsonFile, string key, Action<JToken> change)
        {
            try
            {
                JObject root = JObject.Parse(_fileSystem.File.ReadAllText(jsonFile));
                JToken parent = root.SelectToken(key);
                if (parent != null)
                {
                    change(parent);
                    _fileSystem.File.WriteAllText(jsonFile, root.ToString(Formatting.None));
                }
                return true;
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.Error, ex, string.Format("Updating {0} in {1}", key, jsonFile));
                return false;
            }
        }
    }
}
