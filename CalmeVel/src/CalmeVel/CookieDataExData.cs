using System;

namespace CalmeVel
{
    /// <summary>
    /// A row of a CookieEntryEx table
    /// </summary>
    public class CookieDataExData
    {
        public long entryId;
        public string Name;
        public string Value;
        public string URL;
        public DateTime expiryTime;
        public DateTime modifiedTime;
    }
}
