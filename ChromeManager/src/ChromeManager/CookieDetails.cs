/*
 * Public-field record pairing a cookie's name and URL with its creation, expiry and last-access
 * timestamps, with no logic.
 */
using System;

namespace QuavoZo
{
    public class CookieDetails
    {
        public string cookieName;
        public string cookieURL;
        public DateTime creationTime;
        public DateTime expiredTime;
        public DateTime lastAccessedTime;
    }
}
