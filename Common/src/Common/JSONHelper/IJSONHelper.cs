namespace LorlaTro.JSONHelper
{
    /// <summary>
    /// Wrapper for JSON access
    /// </summary>
    public interface IJSONHelper
    {
        /// <summary>
        /// Read the JSON file
        /// </summary>
        string GetKeyValueFromJSONStringFile(string jsonFile, string keys);

        /// <summary>
        /// Read Raw JSON string
        /// </summary>
        string GetKeyValueFromRawJSONString(string jsonString, string key);

        /// <summary>
        /// Delete the Property in the json file
        /// </summary>
        bool DeleteProperty(string jsonFile, string key, string propertyToDelete);

        /// <summary>
        /// Delete a Property Value in the json file
        /// </summary>
        bool DeletePropertyValue(string jsonFile, string key, string property, string valueToDelete);

        /// <summary>
        /// Get the named token from the file.  Can also specify a child token.
        /// </summary>
        string GetTokenValueFromJSONFile(string jsonFile, string token, string childToken);
    }
}
