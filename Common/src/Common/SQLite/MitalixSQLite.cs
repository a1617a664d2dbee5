using System;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;
using MitalixLogging;

namespace LorlaTro
{
    /// <summary>
    /// A browser's SQLite database; the browsers differ in the epoch of their microsecond timestamps
    /// </summary>
    public abstract class MitalixSQLite : IDisposable
    {
        protected SQLiteConnection _sqlDB;
        protected string _dbLocation;
        protected readonly DateTime _epoch;
        private readonly string _dataFolder;

        protected MitalixSQLite(string dataFolder, string dbFileName, DateTime epoch)
        {
            _dataFolder = dataFolder;
            _epoch = epoch;
            _dbLocation = string.Format("{0}\\{1}", dataFolder, dbFileName);

            try
            {
                if (File.Exists(_dbLocation))
                {
                    _sqlDB = new SQLiteConnection(string.Format("Data Source={0}", Path.GetFullPath(_dbLocation)));
                    _sqlDB.Open();
                    using (SQLiteCommand cmd = _sqlDB.CreateCommand())
                    {
                        cmd.CommandText = "SELECT count(*) FROM sqlite_master;";
                        cmd.ExecuteScalar();
                    }
                }
                else
                {
                    MitalixLogger.Log(LoggingLevel.Verbose, string.Format("DB {0} not present", _dbLocation));
                }
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.Error, ex, string.Format("Opening DB {0}", _dbLocation));
                Dispose();
            }
        }

        public bool IsDBAccessible()
        {
            return _sqlDB != null;
        }

        /// <summary>
        /// The path of a sibling DB, to ATTACH
        /// </summary>
        public string GenerateDBLocation(string dbFileName)
        {
            return Path.GetFullPath(string.Format("{0}\\{1}", _dataFolder, dbFileName));
        }

        public DateTime ConvertFromUTC(long microseconds)
        {
            return _epoch.AddTicks(microseconds * 10);
        }

        public long ConvertToUTC(DateTime date)
        {
            return (date - _epoch).Ticks / 10;
        }

        /// <summary>
        /// Condition true for rows that match none of the key sites; empty for no sites
        /// </summary>
        public string ProcessKeySite(string[] keySites, string column)
        {
            return JoinConditions(keySites, column, "{0} NOT LIKE '%{1}%'", " AND ");
        }

        /// <summary>
        /// Condition true for rows that match a listed site; empty for no sites
        /// </summary>
        public string ProcessBlackListSite(string[] blackListSites, string column)
        {
            return JoinConditions(blackListSites, column, "{0} LIKE '%{1}%'", " OR ");
        }

        /// <summary>
        /// Condition true for rows whose value is listed; empty for no values
        /// </summary>
        public string ProcessCookieListSite(string[] names, string column)
        {
            return JoinConditions(names, column, "{0} = '{1}'", " OR ");
        }

        public abstract bool CompressDB(bool auditModeOnly);

        /// <summary>
        /// VACUUM the DB unless only auditing, and count its sizes before and after
        /// </summary>
        protected bool Vacuum(bool auditModeOnly, DbType dbType)
        {
            try
            {
                long sizeBefore = FileManager.GetFileSize(_dbLocation);
                if (!auditModeOnly)
                {
                    Execute("VACUUM;");
                    Dispose();
                }
                DataCounters.overallDataCounters.UpdateCompressionStats(dbType, sizeBefore, FileManager.GetFileSize(_dbLocation));
                return !auditModeOnly;
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.Error, ex, string.Format("Compressing {0}", _dbLocation));
                return false;
            }
        }

        /// <summary>
        /// Run a statement; the number of rows it changed
        /// </summary>
        protected int Execute(string sql)
        {
            using (SQLiteCommand cmd = _sqlDB.CreateCommand())
            {
                cmd.CommandText = sql;
                MitalixLogger.Log(LoggingLevel.Trace, string.Format("SQL: {0}", sql));
                int rowCount = cmd.ExecuteNonQuery();
                MitalixLogger.Log(LoggingLevel.Verbose, string.Format("{0} rows changed", rowCount));
                return rowCount;
            }
        }

        public void Dispose()
        {
            if (_sqlDB != null)
            {
                _sqlDB.Dispose();
                _sqlDB = null;
            }
        }

        private static string JoinConditions(string[] values, string column, string format, string separator)
        {
            var conditions = (values ?? new string[0]).Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => string.Format(format, column, value.Trim().Replace("'", "''"))).ToArray();
            return conditions.Length == 0 ? "" : string.Format(" ( {0} ) ", string.Join(separator, conditions));
        }
    }
}
