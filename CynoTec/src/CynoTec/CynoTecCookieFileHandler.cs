/*
 * Reads, reports on and deletes rows of a Firefox cookies SQLite database through the connection
 * and helpers inherited from FirefoxSQLite. ClearCookies creates optional data loggers, then
 * ClearCookiesInternal runs a series of filters (age, expiry, black list, third-party base domain,
 * third-party cookie name). For each filter it first lists the matching rows through
 * OutputReportInformation and then deletes them with RemoveData using the same WHERE clause.
 * AnalyseDetails runs only the reporting side, with no loggers. Times are in microseconds except
 * expiry, which is in seconds, and the queries convert accordingly. CompressDB vacuums and closes
 * the connection.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using MitalixLogging;
using LorlaTro;

namespace CynoTec
{
    /// <summary>
    /// One row of moz_cookies as GetCookieDetails returns it; all three times have been through
    /// ConvertFromUTC, with expiry first scaled from seconds to the unit of the other two columns.
    /// </summary>
    public class CookieDetails
    {
        public string cookieURL;
        public string cookieName;
        public DateTime creationTime;
        public DateTime expiredTime;
        public DateTime lastAccessedTime;
    }

    /// <summary>
    /// Every query runs on the _sqlDB connection inherited from FirefoxSQLite, whose constructor
    /// receives the profile folder and the file name cookies.sqlite.
    /// </summary>
    public class FirefoxCookieCleaner : FirefoxSQLite, IDisposable
    {
        public FirefoxCookieCleaner(string firefoxDataLocation)
            :
            base(firefoxDataLocation, "cookies.sqlite")
        {

        }

        /// <summary>
        /// Lazy iterator: the command and reader stay open until the caller finishes or disposes
        /// the enumeration, and each row is parsed only when it is requested. long.Parse throws on
        /// a NULL or non-numeric time column, which ends the enumeration at that row.
        /// </summary>
        public IEnumerable<CookieDetails> GetCookieDetails()
        {
            using (SQLiteCommand sqlQuery = _sqlDB.CreateCommand())
            {
                sqlQuery.CommandText = @"
                    SELECT 
                                host, 
			                    name, 
			                    creationtime, 
			                    expiry, 
			                    lastaccessed
                    FROM 
			                    moz_cookies
                    ";

                using (SQLiteDataReader sqlData = sqlQuery.ExecuteReader())
                {
                    // Parse each entry in cookies, ready to be processed
                    while (sqlData.Read())
                    {
                        yield return new CookieDetails()
                        {
                            cookieURL = sqlData["host"].ToString(),
                            cookieName = sqlData["name"].ToString(),
                            creationTime = ConvertFromUTC(long.Parse(sqlData["creationtime"].ToString())),
                            expiredTime = ConvertFromUTC(long.Parse(sqlData["expiry"].ToString()) * 1000000),
                            lastAccessedTime = ConvertFromUTC(long.Parse(sqlData["lastaccessed"].ToString()))
                        };
                    }

                    sqlData.Close();
                }
            }
        }

        /// <summary>
        /// Dry run of the clearing steps: every OutputReportInformation call gets null loggers, so
        /// it only adds matching row counts to the shared counters, and nothing is deleted. Unlike
        /// ClearCookiesInternal it uses retentionCount as given, with no active-day adjustment, no
        /// key-site narrowing and no black list. Any exception is logged and gives false; counters
        /// already updated by earlier steps stay updated.
        /// </summary>
        public bool AnalyseDetails(DateTime today, int retentionCount, bool removeExpired, bool removeThirdParty, bool removeThirdPartyType, List<string> thirdPartyCookieNames)
        {
            bool retValue = false;

            try
            {
                string cookieListSite = "";
                if (thirdPartyCookieNames != null)
                {
                    cookieListSite = ProcessCookieListSite(thirdPartyCookieNames.ToArray(), "name");
                }

                StringBuilder retentionSearch = new StringBuilder();
                // The cutoff is today minus retentionCount days, converted to the microsecond unit
                // of lastaccessed; e.g. retentionCount 30 counts rows whose lastaccessed is older
                // than 30 days before today.
                retentionSearch.Append(string.Format(" lastaccessed < {0}", ConvertToUTC(today.AddDays(-retentionCount))));
                OutputReportInformation(retentionSearch.ToString(), null, null, DataEntryUpdateType.TotalDelete);

                if (removeExpired)
                {
                    // ConvertToUTC yields the microsecond unit of lastaccessed, so dividing by
                    // 1000000 brings it to the seconds used by expiry; integer division drops any
                    // fraction.
                    string searchString = string.Format(" expiry < {0} ", ConvertToUTC(today) / 1000000);
                    OutputReportInformation(searchString, null, null, DataEntryUpdateType.ExpiryDelete);
                }

                if (removeThirdParty || removeThirdPartyType)
                {
                    using (SQLiteCommand sqlAttach = _sqlDB.CreateCommand())
                    {
                        // Attaches places.sqlite under the alias historyDB so the third-party
                        // query can read moz_places on the same connection; single quotes in the
                        // path are doubled so the SQL string literal stays intact.
                        sqlAttach.CommandText = string.Format("attach '{0}' as historyDB;", GenerateDBLocation("places.sqlite").Replace("'", "''"));
                        MitalixLogger.Log(LoggingLevel.Trace, string.Format("SQL: Attach history DB:{0}", sqlAttach.CommandText));
                        sqlAttach.ExecuteNonQuery();
                        MitalixLogger.Log(LoggingLevel.Trace, "Attached history DB");
                    }
                }

                if (removeThirdParty)
                {
                    // Third Party removal involves looking at how the base domain matches to our history file

                    retentionSearch.Clear();
                    // The condition is true for every cookie whose host is outside the set built
                    // below, i.e. cookies whose base domain matches no host in the browsing
                    // history. Each cookie's host is tested against the whole set, so one matching
                    // row keeps every cookie with the same host.
                    retentionSearch.Append(" host NOT IN ");
                    retentionSearch.Append("( ");
                    retentionSearch.Append(" SELECT host FROM ");
                    retentionSearch.Append(" ( ");
                    retentionSearch.Append("   SELECT 'www.' || baseDomain AS matchKey, host FROM moz_cookies ");
                    retentionSearch.Append("   WHERE ");
                    retentionSearch.Append("     matchKey IN ");
                    retentionSearch.Append("    ( ");
                    retentionSearch.Append("       SELECT substr(URLEntry, 1, instr(URLEntry, '/') - 1) AS URLTrimmed FROM (SELECT replace(replace(URL, 'http://', ''), 'https://', '') || '/' as URLEntry FROM moz_places) ");
                    retentionSearch.Append("    ) ");
                    retentionSearch.Append("     UNION ");
                    retentionSearch.Append("   SELECT baseDomain AS matchKey, host FROM moz_cookies ");
                    retentionSearch.Append("   WHERE ");
                    // Second match rule: leading dots are stripped from baseDomain first, so
                    // '.example.com' matches a visit to 'example.com' without the www prefix.
                    retentionSearch.Append("     ltrim(matchKey, '.') IN ");
                    retentionSearch.Append("    ( ");
                    retentionSearch.Append("       SELECT substr(URLEntry, 1, instr(URLEntry, '/') - 1) AS URLTrimmed FROM (SELECT replace(replace(URL, 'http://', ''), 'https://', '') || '/' as URLEntry FROM moz_places) ");
                    retentionSearch.Append("    ) ");
                    retentionSearch.Append(" ) ");
                    retentionSearch.Append(") ");

                    OutputReportInformation(retentionSearch.ToString(), null, null, DataEntryUpdateType.ThirdPartyBaseDomainDelete);
                }

                if (removeThirdPartyType)
                {
                    // Third Party Type removal involves looking at the third party name configuration file

                    retentionSearch.Clear();
                    
                    // This step only runs when ProcessCookieListSite produced a clause, so a null
                    // thirdPartyCookieNames skips it.
                    if (!string.IsNullOrEmpty(cookieListSite))
                    {
                        retentionSearch.Append(" (( ");
                        retentionSearch.Append(cookieListSite);
                        retentionSearch.Append(" )) ");

                        OutputReportInformation(retentionSearch.ToString(), null, null, DataEntryUpdateType.ThirdPartyDelete);
                    }
                }

                // An empty search string adds no WHERE, so this last pass counts every row of
                // moz_cookies under the Unknown type; nothing has been deleted here, so that is
                // the whole table.
                OutputReportInformation("", null, null, DataEntryUpdateType.Unknown);

                retValue = true;
            }
            catch (Exception outerError)
            {
                MitalixLogger.Log(LoggingLevel.Error, outerError, "Clearing Firefox Cookies");
                retValue = false;
            }

            return retValue;
        }

        /// <summary>
        /// Calculate how many active days used
        /// </summary>
        public int GetCookieRetentionPeriod(int retentionCount, bool countActiveDays, DateTime today)
        {
            // Turns retentionCount from calendar days into active days. When countActiveDays is
            // set, the result is the number of calendar days back to the retentionCount-th most
            // recent day on which any cookie was last accessed; otherwise retentionCount is
            // returned unchanged.
            int currRetentionPeriod = retentionCount;
            if (countActiveDays)
            {
                using (SQLiteCommand sqlQuery = _sqlDB.CreateCommand())
                {
                    // Groups cookies by the UTC calendar date of lastaccessed, newest first.
                    // lastaccessed is divided down to seconds and strftime('%s', '1970-01-01')
                    // adds zero, leaving a Unix time for date(..., 'unixepoch').
                    sqlQuery.CommandText = @"
                                        SELECT 
	                                        count(*), date(lastaccessed / 1000000 + (strftime('%s', '1970-01-01')), 'unixepoch') dayItem
                                        FROM 
	                                        moz_cookies 
                                        GROUP BY 
	                                        date(lastaccessed / 1000000 + (strftime('%s', '1970-01-01')), 'unixepoch')
                                        ORDER BY 
	                                        date(lastaccessed / 1000000 + (strftime('%s', '1970-01-01')), 'unixepoch') DESC;
                                    ";
                    currRetentionPeriod = 0;

                    using (SQLiteDataReader sqlData = sqlQuery.ExecuteReader())
                    {
                        // Parse all days
                        DateTime lastRetentionDay = today;
                        // Reads at most retentionCount day rows and keeps the date of the last one
                        // read. Example: retentionCount 3 and active dates today, today-2,
                        // today-10 and today-11 stop at today-10, giving 10. With fewer active
                        // days than retentionCount the oldest active day is used; with no rows
                        // lastRetentionDay stays today and the result is 0.
                        while (sqlData.Read() && currRetentionPeriod < retentionCount)
                        {
                            currRetentionPeriod++;
                            lastRetentionDay = DateTime.Parse(sqlData["dayItem"].ToString());
                        }

                        // TimeSpan.Days truncates: a today of 15:00 against a parsed midnight ten
                        // days earlier still gives 10.
                        currRetentionPeriod = today.Subtract(lastRetentionDay).Days;
                        sqlData.Close();
                    }
                }
            }

            return currRetentionPeriod;
        }

        /// <summary>
        /// Public entry point: creates up to two data loggers that receive each row reported before
        /// deletion, runs ClearCookiesInternal with them and disposes both afterwards.
        /// ClearCookiesInternal catches its own exceptions, so the disposal below is also reached
        /// when clearing fails.
        /// </summary>
        public bool ClearCookies(int retentionCount, bool includeActiveDays, bool removeExpired, bool removeThirdParty, 
                                    bool removeThirdPartyType, DateTime today, string[] keySites, string[] blackListList, List<string> thirdPartyCookieNames,
                                    bool dataCollectionRequired, bool encrypted, string dataCollectionPath, bool dataCollectionAnon, bool azureDataCollection, string logonTime, string sessionGuid)
        {
            MitalixDataLogger dataLogger = null;
            if (dataCollectionRequired)
            {
                dataLogger = new MitalixDataLogger(BrowserType.Firefox, DataCollectionType.DeletedOnly, dataCollectionPath, "FirefoxCookies", encrypted, logonTime, 1, dataCollectionAnon, sessionGuid, true);
            }

            MitalixDataLogger azureDataLogger = null;
            // The Azure logger also requires the configuration to report a valid Azure output, and
            // its folder comes from that configuration rather than from dataCollectionPath.
            if (azureDataCollection && LorlaTro.MitalixConfigurationSettings.IsAzureOutputValid)
            {
                azureDataLogger = new MitalixDataLogger(BrowserType.Firefox, DataCollectionType.DeletedOnly, LorlaTro.MitalixConfigurationSettings.GetAzureExportFolder(), "FirefoxCookies", encrypted, logonTime, 1, false, sessionGuid, false);
            }

            bool retValue = ClearCookiesInternal(retentionCount, includeActiveDays, removeExpired, removeThirdParty, removeThirdPartyType, today, keySites, blackListList, thirdPartyCookieNames, dataLogger, azureDataLogger);

            if (dataLogger != null)
            {
                dataLogger.Dispose();
            }

            if (azureDataLogger != null)
            {
                azureDataLogger.Dispose();
            }

            return retValue;
        }

        /// <summary>
        /// Runs the deletion steps in order: age, expiry, black list, third-party base domain,
        /// third-party name. Each step reports the rows matching its clause and then deletes with
        /// the same clause, so a row removed by an earlier step is not reported or counted again by
        /// a later one. An exception stops the remaining steps and gives false after logging;
        /// deletions already made are not undone here.
        /// </summary>
        protected bool ClearCookiesInternal(int retentionCount, bool includeActiveDays, bool removeExpired, bool removeThirdParty,
                                    bool removeThirdPartyType, DateTime today, string[] keySites, string[] blackListList, List<string> thirdPartyCookieNames, MitalixDataLogger dataLogger, MitalixDataLogger azureDataLogger)
        {
            bool retValue = false;

            try
            {
                int currRetentionPeriod = retentionCount;
                if (includeActiveDays)
                {
                    // Same active-day calculation as GetCookieRetentionPeriod, which has a worked
                    // example.
                    using (SQLiteCommand sqlQuery = _sqlDB.CreateCommand())
                    {
                        sqlQuery.CommandText = @"
                                        SELECT 
	                                        count(*), date(lastaccessed / 1000000 + (strftime('%s', '1970-01-01')), 'unixepoch') dayItem
                                        FROM 
	                                        moz_cookies 
                                        GROUP BY 
	                                        date(lastaccessed / 1000000 + (strftime('%s', '1970-01-01')), 'unixepoch')
                                        ORDER BY 
	                                        date(lastaccessed / 1000000 + (strftime('%s', '1970-01-01')), 'unixepoch') DESC;
                                    ";
                        currRetentionPeriod = 0;

                        using (SQLiteDataReader sqlData = sqlQuery.ExecuteReader())
                        {
                            // Parse all days
                            DateTime lastRetentionDay = today;
                            while (sqlData.Read() && currRetentionPeriod < retentionCount)
                            {
                                currRetentionPeriod++;
                                lastRetentionDay = DateTime.Parse(sqlData["dayItem"].ToString());
                            }

                            currRetentionPeriod = today.Subtract(lastRetentionDay).Days;
                            sqlData.Close();
                        }
                    }
                }

                // The key-site clause is ANDed onto the age, third-party base domain and
                // third-party name filters, narrowing the rows they delete; the expiry and
                // black-list filters do not use it.
                string siteSearch = ProcessKeySite(keySites, "host");
                string cookieListSite = "";
                if (thirdPartyCookieNames != null)
                {
                    cookieListSite = ProcessCookieListSite(thirdPartyCookieNames.ToArray(), "name");
                }

                StringBuilder retentionSearch = new StringBuilder();
                // Uses the possibly adjusted currRetentionPeriod; with a key-site clause S the
                // result reads ' lastaccessed < N AND S'.
                retentionSearch.Append(string.Format(" lastaccessed < {0}", ConvertToUTC(today.AddDays(-currRetentionPeriod))));
                if (!string.IsNullOrEmpty(siteSearch))
                {
                    retentionSearch.Append(" AND ");
                    retentionSearch.Append(siteSearch);
                }
                // Reporting runs before RemoveData with the identical clause, so the rows passed
                // to the loggers are the rows about to be deleted.
                OutputReportInformation(retentionSearch.ToString(), dataLogger, azureDataLogger, DataEntryUpdateType.TotalDelete);
                RemoveData(retentionSearch.ToString());

                if (removeExpired)
                {
                    string searchString = string.Format(" expiry < {0} ", ConvertToUTC(today) / 1000000);
                    OutputReportInformation(searchString, dataLogger, azureDataLogger, DataEntryUpdateType.ExpiryDelete);
                    RemoveData(searchString);
                }

                // A black-listed host is deleted regardless of age and is counted as TotalDelete,
                // the same type as the age step.
                string blackSiteSearch = ProcessBlackListSite(blackListList, "host");
                if (!string.IsNullOrEmpty(blackSiteSearch))
                {
                    OutputReportInformation(blackSiteSearch, dataLogger, azureDataLogger, DataEntryUpdateType.TotalDelete);
                    RemoveData(blackSiteSearch);
                }

                if (removeThirdParty || removeThirdPartyType)
                {
                    using (SQLiteCommand sqlAttach = _sqlDB.CreateCommand())
                    {
                        // Same attach as in AnalyseDetails; the unqualified moz_places in the
                        // third-party clause relies on it.
                        sqlAttach.CommandText = string.Format("attach '{0}' as historyDB;", GenerateDBLocation("places.sqlite").Replace("'", "''"));
                        MitalixLogger.Log(LoggingLevel.Trace, string.Format("SQL: Attach history DB:{0}", sqlAttach.CommandText));
                        sqlAttach.ExecuteNonQuery();
                        MitalixLogger.Log(LoggingLevel.Trace, "Attached history DB");
                    }
                }

                if (removeThirdParty)
                {
                    // Third Party removal involves looking at how the base domain matches to our history file
                    
                    retentionSearch.Clear();
                    // Same third-party clause as in AnalyseDetails, where the URL trimming and
                    // both match rules are explained.
                    retentionSearch.Append(" host NOT IN ");
                    retentionSearch.Append("( ");
                    retentionSearch.Append(" SELECT host FROM ");
                    retentionSearch.Append(" ( ");
                    retentionSearch.Append("   SELECT 'www.' || baseDomain AS matchKey, host FROM moz_cookies ");
                    retentionSearch.Append("   WHERE ");
                    retentionSearch.Append("     matchKey IN ");
                    retentionSearch.Append("    ( ");
                    retentionSearch.Append("       SELECT substr(URLEntry, 1, instr(URLEntry, '/') - 1) AS URLTrimmed FROM (SELECT replace(replace(URL, 'http://', ''), 'https://', '') || '/' as URLEntry FROM moz_places) ");
                    retentionSearch.Append("    ) ");
                    retentionSearch.Append("     UNION ");
                    retentionSearch.Append("   SELECT baseDomain AS matchKey, host FROM moz_cookies ");
                    retentionSearch.Append("   WHERE ");
                    retentionSearch.Append("     ltrim(matchKey, '.') IN ");
                    retentionSearch.Append("    ( ");
                    retentionSearch.Append("       SELECT substr(URLEntry, 1, instr(URLEntry, '/') - 1) AS URLTrimmed FROM (SELECT replace(replace(URL, 'http://', ''), 'https://', '') || '/' as URLEntry FROM moz_places) ");
                    retentionSearch.Append("    ) ");
                    retentionSearch.Append(" ) ");
                    retentionSearch.Append(") ");

                    // The key-site clause follows the closing parenthesis of NOT IN, so it limits
                    // the whole host test rather than the history subquery.
                    if (!string.IsNullOrEmpty(siteSearch))
                    {
                        retentionSearch.Append(" AND ");
                        retentionSearch.Append(siteSearch);
                    }

                    OutputReportInformation(retentionSearch.ToString(), dataLogger, azureDataLogger, DataEntryUpdateType.ThirdPartyBaseDomainDelete);
                    RemoveData(retentionSearch.ToString()); 
                }

                if (removeThirdPartyType)
                {
                    // Third Party Type removal involves looking at the third party name configuration file

                    retentionSearch.Clear();

                    if (!string.IsNullOrEmpty(cookieListSite))
                    {
                        // Builds ' (( names ) AND ( sites )) ' when both clauses exist, or ' ((
                        // names )) ' alone, so each helper clause stays grouped even if it
                        // contains OR.
                        retentionSearch.Append(" (( ");
                        retentionSearch.Append(cookieListSite);
                        if (!string.IsNullOrEmpty(siteSearch))
                        {
                            retentionSearch.Append(" ) AND ( ");
                            retentionSearch.Append(siteSearch);
                        }
                        retentionSearch.Append(" )) ");

                        OutputReportInformation(retentionSearch.ToString(), dataLogger, azureDataLogger, DataEntryUpdateType.ThirdPartyDelete);
                        RemoveData(retentionSearch.ToString());
                    }
                }

                // Final pass without a WHERE clause counts the rows left in moz_cookies after all
                // deletions and records them as Unknown; these rows are also passed to the
                // loggers.
                OutputReportInformation("", dataLogger, azureDataLogger, DataEntryUpdateType.Unknown);

                retValue = true;
            }
            catch (Exception outerError)
            {
                MitalixLogger.Log(LoggingLevel.Error, outerError, "Clearing Firefox Cookies");
                retValue = false;
            }

            return retValue;
        }

        /// <summary>
        /// Selects the rows matching searchString, or all rows when it is empty, hands each one to
        /// whichever loggers are non-null, and adds the row count to the shared counters under
        /// dataType even when both loggers are null. creation and last_access divide microseconds
        /// down to seconds; expires is already in seconds and is used directly.
        /// </summary>
        protected void OutputReportInformation(string searchString, MitalixDataLogger dataLogger, MitalixDataLogger azureDataLogger, DataEntryUpdateType dataType)
        {
            int totalRecordsAnalysed = 0;
            StringBuilder sqlDataDisplayCommandSQL = new StringBuilder();
            sqlDataDisplayCommandSQL.Append("SELECT ");
            sqlDataDisplayCommandSQL.Append("    host,");
            sqlDataDisplayCommandSQL.Append("    name,");
            sqlDataDisplayCommandSQL.Append("    date(creationtime / 1000000 + (strftime('%s', '1970-01-01')), 'unixepoch') as creation,");
            sqlDataDisplayCommandSQL.Append("    date(expiry + (strftime('%s', '1970-01-01')), 'unixepoch') as expires,");
            sqlDataDisplayCommandSQL.Append("    date(lastaccessed / 1000000 + (strftime('%s', '1970-01-01')), 'unixepoch') as last_access ");
            sqlDataDisplayCommandSQL.Append("FROM ");
            sqlDataDisplayCommandSQL.Append("    moz_cookies ");

            using (SQLiteCommand sqlQuery = _sqlDB.CreateCommand())
            {
                if (!string.IsNullOrEmpty(searchString))
                {
                    sqlDataDisplayCommandSQL.Append("WHERE ");
                    sqlDataDisplayCommandSQL.Append(searchString);
                }

                sqlQuery.CommandText = sqlDataDisplayCommandSQL.ToString();
                MitalixLogger.Log(LoggingLevel.Trace, string.Format("Cookie delete SQL: {0}", sqlQuery.CommandText));

                using (SQLiteDataReader sqlData = sqlQuery.ExecuteReader())
                {
                    while (sqlData.Read())
                    {
                        totalRecordsAnalysed++;
                        // Expiry falls back to today's date when its text does not parse, e.g. the
                        // empty text of a NULL from date(). creation and last_access have no such
                        // guard, so a bad value there throws to the caller's catch.
                        DateTime expiryDate = DateTime.Today;
                        try
                        {
                            expiryDate = DateTime.Parse(sqlData["expires"].ToString());
                        }
                        catch
                        {
                        }
                        if (dataLogger != null)
                        {
                            dataLogger.LogData(dataType, sqlData["host"].ToString(),
                                DateTime.Parse(sqlData["creation"].ToString()),
                                DateTime.Parse(sqlData["last_access"].ToString()),
                                expiryDate, sqlData["name"].ToString());
                        }

                        if (azureDataLogger != null)
                        {
                            azureDataLogger.LogData(dataType, sqlData["host"].ToString(),
                                DateTime.Parse(sqlData["creation"].ToString()),
                                DateTime.Parse(sqlData["last_access"].ToString()),
                                expiryDate, sqlData["name"].ToString());
                        }
                    }

                    sqlData.Close();
                }

                // The counter is updated once, after all rows are read; if reading throws, no
                // count is added for this step.
                DataCounters.overallDataCounters.UpdateCounterTotals(DataEntry.FirefoxCookies, dataType, totalRecordsAnalysed);
            }
        }

        /// <summary>
        /// Deletes the rows matching searchString, which must be a non-empty condition: it is
        /// appended after WHERE unchanged, and an empty one leaves a bare WHERE that SQLite
        /// rejects. The number of deleted rows is only logged.
        /// </summary>
        protected void RemoveData(string searchString)
        {
            using (SQLiteCommand sqlQuery = _sqlDB.CreateCommand())
            {
                StringBuilder sqlDataDisplayCommandSQL = new StringBuilder();
                sqlDataDisplayCommandSQL.Append("DELETE ");
                sqlDataDisplayCommandSQL.Append("FROM ");
                sqlDataDisplayCommandSQL.Append("    moz_cookies ");
                sqlDataDisplayCommandSQL.Append("WHERE ");
                sqlDataDisplayCommandSQL.Append(searchString);

                sqlQuery.CommandText = sqlDataDisplayCommandSQL.ToString();
                MitalixLogger.Log(LoggingLevel.Trace, string.Format("cookies:{0}", sqlQuery.CommandText));

                int noRemoved = sqlQuery.ExecuteNonQuery();
                MitalixLogger.Log(LoggingLevel.Verbose, string.Format("Removed {0} cookie entries", noRemoved));
            }
        }

        /// <summary>
        /// Measures the file before and after VACUUM and records both sizes in the shared
        /// compression stats. The connection is closed after VACUUM, so this must be the last call
        /// on the cleaner that uses it. In audit mode nothing runs between the two measurements,
        /// the sizes match and the method returns false.
        /// </summary>
        public override bool CompressDB(bool auditModeOnly)
        {
            bool retValue = false;

            try
            {
                long currentDBDataSize = FileManager.GetFileSize(_dbLocation);

                if (!auditModeOnly)
                {
                    using (SQLiteCommand sqlQuery = _sqlDB.CreateCommand())
                    {
                        StringBuilder sqlDataDisplayCommandSQL = new StringBuilder();
                        sqlDataDisplayCommandSQL.Append(" VACUUM;");

                        sqlQuery.CommandText = sqlDataDisplayCommandSQL.ToString();
                        MitalixLogger.Log(LoggingLevel.Trace, string.Format("compress cookie:{0}", sqlDataDisplayCommandSQL.ToString()));

                        int result = sqlQuery.ExecuteNonQuery();
                        MitalixLogger.Log(LoggingLevel.Verbose, string.Format("Compress cookie {0} entries", result));
                        retValue = true;
                    }

                    if (_sqlDB != null)
                    {
                        _sqlDB.Close();
                    }
                }

                long newDBDataSize = FileManager.GetFileSize(_dbLocation);
                MitalixLogger.Log(LoggingLevel.Trace, string.Format("Processing filesize {0} before {1} after {2}", _dbLocation, currentDBDataSize, newDBDataSize));
                DataCounters.overallDataCounters.UpdateCompressionStats(DbType.FirefoxSQLite, currentDBDataSize, newDBDataSize);
            }
            catch (Exception outerException)
            {
                MitalixLogger.Log(LoggingLevel.Error, outerException, "Compressing Firefox Cookies");
                retValue = false;
            }

            return retValue;
        }
    }
}
