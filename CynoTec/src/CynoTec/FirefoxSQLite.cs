using System;
using LorlaTro;

namespace CynoTec
{
    /// <summary>
    /// A Firefox SQLite DB: timestamps are microseconds since 1970-01-01
    /// </summary>
    public abstract class FirefoxSQLite : MitalixSQLite
    {
        public static readonly DateTime FirefoxEpoch = new DateTime(1970, 1, 1);

        protected FirefoxSQLite(string firefoxDataLocation, string dbFileName) : base(firefoxDataLocation, dbFileName, FirefoxEpoch)
        {
        }
    }
}
