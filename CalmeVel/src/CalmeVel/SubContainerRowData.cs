using System;
using System.Collections.Generic;

namespace CalmeVel
{
    /// <summary>
    /// A row of a container, app-cache or cookie table
    /// </summary>
    public class SubContainerRowData
    {
        public long entryId;
        public long urlHash;
        public int secureNameId;
        public DateTime modifiedTime;
        public DateTime accessTime;
        public DateTime expiryTime;
        public DateTime creationTime;
        public string Name;
        public string url;
        public byte[] data;
        public List<CookieDateData> cookieInfo;
    }
}
