using System;
using System.IO;
using System.Linq;
using MitalixLogging;
using Newtonsoft.Json.Linq;

namespace LorlaTro
{
    /// <summary>
    /// The configuration file: a JSON object whose keys are ConfgItem names
    /// </summary>
    public static class MitalixConfigurationSettings
    {
        private static JObject _settings = new JObject();

        /// <summary>
        /// Read the configuration file; false when it is missing or not valid JSON
        /// </summary>
        public static bool Load(string fileName)
        {
            try
            {
                _settings = JObject.Parse(File.ReadAllText(fileName));
                return true;
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.Error, ex, string.Format("Reading configuration {0} failed", fileName));
                _settings = new JObject();
                return false;
            }
        }

        /// <summary>
        /// The item's value as the key type says: string, int, bool, string[] or CleanDownType.
        /// A missing item gives the type's empty value.
        /// </summary>
        public static object GetValue(ConfgItem item, ConfigKeyType keyType)
        {
            JToken token = _settings[item.ToString()];
            bool missing = token == null || token.Type == JTokenType.Null;

            switch (keyType)
            {
                case ConfigKeyType.INT:
                    return missing ? 0 : (int)token;
                case ConfigKeyType.BOOL:
                    return !missing && (bool)token;
                case ConfigKeyType.MULTISTRING:
                    return missing ? new string[0] : token.Values<string>().ToArray();
                case ConfigKeyType.STRING:
                    return missing ? "" : token.ToString();
                default:
                    return missing ? CleanDownType.None : (CleanDownType)Enum.Parse(typeof(CleanDownType), token.ToString(), true);
            }
        }

        /// <summary>
        /// The working folder (FolderNameWorking, else FolderName), environment variables expanded
        /// </summary>
        public static string WorkingFolder
        {
            get
            {
                string folder = (string)GetValue(ConfgItem.FolderNameWorking, ConfigKeyType.STRING);
                return Environment.ExpandEnvironmentVariables(folder.Length > 0 ? folder : (string)GetValue(ConfgItem.FolderName, ConfigKeyType.STRING));
            }
        }

        /// <summary>
        /// The second (Azure) copy of the collected data is written here; nothing is sent anywhere
        /// </summary>
        public static string GetAzureExportFolder()
        {
            return string.Format("{0}\\AzureExport", WorkingFolder);
        }

        /// <summary>
        /// The Azure copy is valid when an Azure e-mail address is configured
        /// </summary>
        public static bool IsAzureOutputValid
        {
            get { return ((string)GetValue(ConfgItem.AzureEmailAddress, ConfigKeyType.STRING)).Length > 0; }
        }
    }
}
