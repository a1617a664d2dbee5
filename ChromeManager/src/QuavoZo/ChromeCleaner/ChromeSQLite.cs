using System;
using LorlaTro;

namespace QuavoZo
{
    /// <summary>
    /// A Chrome SQLite DB: timestamps are microseconds since 1601-01-01
    /// </summary>
    public abstract class ChromeSQLite : MitalixSQLite
    {
        public static readonly DateTime ChromeEpoch = new DateTime(1601, 1, 1);

        protected ChromeSQLite(string chromeDataLocation, string dbFileName) : base(chromeDataLocation, dbFileName, ChromeEpoch)
        {
        }
    }
}
