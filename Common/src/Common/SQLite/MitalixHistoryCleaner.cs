using System;
using System.Collections.Generic;
using System.Data.SQLite;
using MitalixLogging;

namespace LorlaTro
{
    /// <summary>
    /// A browser's history DB: retention by days or by active days on the places' last visit, never shorter than
    /// the cookie retention when that is given, key sites kept, black-listed sites removed, the visits of removed
    /// places removed, each deleted place recorded when data collection is on
    /// </summary>
    public abstract class MitalixHistoryCleaner : MitalixSQLite
    {
        private readonly string _placesTable;
        private readonly string _lastVisitColumn;
        private readonly string _keepCondition;
        private readonly string _removeVisitsSql;
        private readonly BrowserType _browser;
        private readonly DataEntry _dataEntry;
        private readonly DbType _dbType;

        /// <param name="keepCondition">Condition true for places that may go, false for those that must stay whatever the rules say; empty when all may go</param>
        /// <param name="removeVisitsSql">Removes the visits whose place is gone</param>
        protected MitalixHistoryCleaner(string dataFolder, string dbFileName, DateTime epoch, string placesTable, string lastVisitColumn,
            string keepCondition, string removeVisitsSql, BrowserType browser, DataEntry dataEntry, DbType dbType)
            : base(dataFolder, dbFileName, epoch)
        {
            _placesTable = placesTable;
            _lastVisitColumn = lastVisitColumn;
            _keepCondition = keepCondition;
            _removeVisitsSql = removeVisitsSql;
            _browser = browser;
            _dataEntry = dataEntry;
            _dbType = dbType;
        }

        /// <summary>
        /// Count what the retention would remove, and all places
        /// </summary>
        public bool AnalyseDetails(DateTime today, int retentionCount)
        {
            try
            {
                Report(RemovableOnly(RetentionCondition(today, retentionCount)), null, DataEntryUpdateType.TotalDelete);
                Report("", null, DataEntryUpdateType.Unknown);
                return true;
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.Error, ex, string.Format("Analysing {0} history", _browser));
                return false;
            }
        }

        public bool ClearHistory(int retentionCount, int cookieRetentionDays, bool includeActiveDays, DateTime today, string[] keySites, string[] blackList,
            bool dataCollectionRequired, bool encrypted, string dataCollectionPath, bool dataCollectionAnon, bool azureDataCollection, string logonTime, string sessionGuid)
        {
            string dataName = string.Format("{0}History", _browser == BrowserType.chrome ? "Chrome" : "Firefox");
            List<MitalixDataLogger> dataLoggers = new List<MitalixDataLogger>();
            if (dataCollectionRequired)
            {
                dataLoggers.Add(new MitalixDataLogger(_browser, DataCollectionType.DeletedData, dataCollectionPath, dataName, encrypted, logonTime, 1, dataCollectionAnon, sessionGuid, true));
            }
            if (azureDataCollection && MitalixConfigurationSettings.IsAzureOutputValid)
            {
                dataLoggers.Add(new MitalixDataLogger(_browser, DataCollectionType.DeletedData, MitalixConfigurationSettings.GetAzureExportFolder(), dataName, encrypted, logonTime, 1, false, sessionGuid, false));
            }

            try
            {
                int retentionDays = includeActiveDays ? GetActiveDaysRetention(retentionCount, today) : retentionCount;
                string retention = RetentionCondition(today, Math.Max(retentionDays, cookieRetentionDays));
                string keySiteList = ProcessKeySite(keySites, "url");
                if (!string.IsNullOrEmpty(keySiteList))
                {
                    retention += " AND " + keySiteList;
                }
                Remove(retention, dataLoggers, DataEntryUpdateType.TotalDelete);

                string blackListedSites = ProcessBlackListSite(blackList, "url");
                if (!string.IsNullOrEmpty(blackListedSites))
                {
                    Remove(blackListedSites, dataLoggers, DataEntryUpdateType.TotalDelete);
                }

                Execute(_removeVisitsSql);
                Report("", null, DataEntryUpdateType.Unknown);
                return true;
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.Error, ex, string.Format("Clearing {0} history", _browser));
                return false;
            }
            finally
            {
                dataLoggers.ForEach(dataLogger => dataLogger.Dispose());
            }
        }

        public override bool CompressDB(bool auditModeOnly)
        {
            return Vacuum(auditModeOnly, _dbType);
        }

        /// <summary>
        /// Days back to the retentionCount-th day on which a place was last visited
        /// </summary>
        private int GetActiveDaysRetention(int retentionCount, DateTime today)
        {
            string dayItem = string.Format("date({0} / 1000000 + strftime('%s', '{1:yyyy-MM-dd}'), 'unixepoch')", _lastVisitColumn, _epoch);
            int activeDays = 0;
            DateTime lastRetentionDay = today;

            using (SQLiteCommand cmd = _sqlDB.CreateCommand())
            {
                cmd.CommandText = string.Format("SELECT DISTINCT {0} AS dayItem FROM {1} WHERE {2} > 0 ORDER BY dayItem DESC;", dayItem, _placesTable, _lastVisitColumn);
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (activeDays < retentionCount && reader.Read())
                    {
                        activeDays++;
                        lastRetentionDay = DateTime.Parse(reader["dayItem"].ToString());
                    }
                }
            }

            return today.Subtract(lastRetentionDay).Days;
        }

        private string RetentionCondition(DateTime today, int retentionDays)
        {
            DateTime cutoff = retentionDays < today.Subtract(_epoch).Days ? today.AddDays(-retentionDays) : _epoch;
            return string.Format(" {0} < {1} ", _lastVisitColumn, ConvertToUTC(cutoff));
        }

        /// <summary>
        /// The condition, less the places that must stay
        /// </summary>
        private string RemovableOnly(string condition)
        {
            return string.Format("( {0} ){1}", condition, _keepCondition.Length > 0 ? " AND " + _keepCondition : "");
        }

        private void Remove(string condition, List<MitalixDataLogger> dataLoggers, DataEntryUpdateType dataType)
        {
            condition = RemovableOnly(condition);
            Report(condition, dataLoggers, dataType);
            Execute(string.Format("DELETE FROM {0} WHERE {1}", _placesTable, condition));
        }

        /// <summary>
        /// Count the places that match, recording each one
        /// </summary>
        private void Report(string condition, List<MitalixDataLogger> dataLoggers, DataEntryUpdateType dataType)
        {
            int count = 0;
            using (SQLiteCommand cmd = _sqlDB.CreateCommand())
            {
                cmd.CommandText = string.Format("SELECT url, title, {0} AS lastVisit FROM {1}{2}", _lastVisitColumn, _placesTable,
                    string.IsNullOrEmpty(condition) ? "" : " WHERE " + condition);
                MitalixLogger.Log(LoggingLevel.Trace, string.Format("History report SQL: {0}", cmd.CommandText));
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        count++;
                        DateTime lastVisit = ConvertFromUTC(reader["lastVisit"] is DBNull ? 0 : Convert.ToInt64(reader["lastVisit"]));
                        dataLoggers?.ForEach(dataLogger => dataLogger.LogData(dataType, reader["url"].ToString(), lastVisit, lastVisit, DateTime.MinValue, reader["title"].ToString()));
                    }
                }
            }
            DataCounters.overallDataCounters.UpdateCounterTotals(_dataEntry, dataType, count);
        }
    }
}
