using System;

namespace CalmeVel
{
    /// <summary>
    /// One cookie of a cookie row's data, with its expiry
    /// </summary>
    public class CookieDateData
    {
        public string data;
        public string cookieName;
        public DateTime expiryDate;
    }
}
