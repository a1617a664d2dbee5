/*
 * Reports on and deletes rows of the browser's cookies SQLite database through the _sqlDB
 * connection inherited from ChromeSQLite. Each deletion rule is a SQL WHERE fragment: a retention
 * cutoff, expiry, a blacklist, hosts not found in the attached history database, or cookie names.
 * Each fragment is first passed to OutputReportInformation, which counts the matching rows and can
 * log them, and then to RemoveData, which deletes them. AnalyseDetails runs most of the same
 * fragments through the report step only, so it deletes no rows. ClearCookies wraps
 * ClearCookiesInternal with optional data loggers, and CompressDB vacuums the file and records how
 * its size changed.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using MitalixLogging;
using LorlaTro;

namespace QuavoZo
{
    /// <summary>
    /// Provide methods for analysing and clearing the Chrome cookie database
    /// </summary>
    public class ChromeCookieCleaner : ChromeSQLite, IDisposable
    {
        /// <summary>
        /// Query returning the cookie details
        /// </summary>
        private const string CookieDetailsSql = "\r\n                    SELECT \r\n                                host_key, \r\n\t\t\t                    name, \r\n\t\t\t                    creation_utc, \r\n\t\t\t                    expires_utc, \r\n\t\t\t                    last_access_utc\r\n                    FROM \r\n\t\t\t                    cookies\r\n                    ";

        /// <summary>
        /// Query returning the days on which cookies were accessed, newest first
        /// </summary>
        private const string ActiveCookieAnalysisSql = "\r\n                                        SELECT \r\n\t                                        count(*), date(last_access_utc / 1000000 + (strftime('%s', '1601-01-01')), 'unixepoch') dayItem\r\n                                        FROM \r\n\t                                        cookies \r\n                                        GROUP BY \r\n\t                                        date(last_access_utc / 1000000 + (strftime('%s', '1601-01-01')), 'unixepoch')\r\n                                        ORDER BY \r\n\t                                        date(last_access_utc / 1000000 + (strftime('%s', '1601-01-01')), 'unixepoch') DESC;\r\n                                    ";

        /// <summary>
        /// Criteria selecting cookies whose host was never visited according to the attached history
        /// </summary>
        private const string ThirdPartyCookieSql =
            " host_key NOT IN " +
            "( " +
            " SELECT host_key FROM " +
            " ( " +
            "   SELECT 'www.' || host_key AS matchKey, host_key FROM cookies " +
            "   WHERE " +
            "     matchKey IN " +
            "    ( " +
            "       SELECT substr(URLEntry, 1, instr(URLEntry, '/') - 1) AS URLTrimmed FROM (SELECT replace(replace(URL, 'http://', ''), 'https://', '') || '/' as URLEntry FROM urls) " +
            "    ) " +
            "     UNION " +
            "   SELECT 'www' || host_key AS matchKey, host_key FROM cookies " +
            "   WHERE " +
            "     matchKey IN " +
            "    ( " +
            "       SELECT substr(URLEntry, 1, instr(URLEntry, '/') - 1) AS URLTrimmed FROM (SELECT replace(replace(URL, 'http://', ''), 'https://', '') || '/' as URLEntry FROM urls) " +
            "    ) " +
            "     UNION " +
            "   SELECT host_key AS matchKey, host_key FROM cookies " +
            "   WHERE " +
            "     ltrim(matchKey, '.') IN " +
            "    ( " +
            "       SELECT substr(URLEntry, 1, instr(URLEntry, '/') - 1) AS URLTrimmed FROM (SELECT replace(replace(URL, 'http://', ''), 'https://', '') || '/' as URLEntry FROM urls) " +
            "    ) " +
            " ) " +
            ") ";

        /// <summary>
        /// Initializes a new instance of the <see cref="ChromeCookieCleaner"/> class.
        /// </summary>
        /// <param name="chromeDataLocation">The chrome data location.</param>
        public ChromeCookieCleaner(string chromeDataLocation) : base(chromeDataLocation, "cookies")
        {
        }

        /// <summary>
        /// Gets the cookie details.
        /// </summary>
        /// <returns></returns>
        public IEnumerable<CookieDetails> GetCookieDetails()
        {
            // The iterator body runs lazily: the command and reader are created only when a caller
            // starts enumerating, and they stay open on _sqlDB for as long as the enumeration is
            // in progress.
            using(SQLiteCommand cmd = _sqlDB.CreateCommand())
            {
                cmd.CommandText = CookieDetailsSql;
                using(SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while(reader.Read())
                    {
                        // One object is yielded per cookie row. The three timestamps are read as
                        // text and parsed with long.Parse before ConvertFromUTC, so a NULL or
                        // non-numeric column throws out of the enumeration.
                        yield return new CookieDetails()
                        {
                            cookieURL = reader["host_key"].ToString(),
                            cookieName = reader["name"].ToString(),
                            creationTime = ConvertFromUTC(long.Parse(reader["creation_utc"].ToString())),
                            expiredTime = ConvertFromUTC(long.Parse(reader["expires_utc"].ToString())),
                            lastAccessedTime = ConvertFromUTC(long.Parse(reader["last_access_utc"].ToString()))
                        };
                    }

                    // This line is reached only after the last row has been yielded; if a caller
                    // stops early, the using blocks release the reader instead.
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// Analyses the details.
        /// </summary>
        /// <param name="today">The today.</param>
        /// <param name="retentionCount">The retention count.</param>
        /// <param name="removeExpired">if set to <c>true</c> [remove expired].</param>
        /// <param name="removeThirdParty">if set to <c>true</c> [remove third party].</param>
        /// <param name="removeThirdPartyType">if set to <c>true</c> [remove third party type].</param>
        /// <param name="thirdPartyCookieNames">The third party cookie names.</param>
        /// <returns></returns>
        public bool AnalyseDetails(DateTime today, int retentionCount, bool removeExpired, bool removeThirdParty, bool removeThirdPartyType, List<string> thirdPartyCookieNames)
        {
            // This is the report-only counterpart of ClearCookiesInternal. Every criterion goes to
            // OutputReportInformation with no loggers, so only the shared counters change and no
            // row is deleted. Any exception is logged and makes the result false.
            bool success = false;

            try
            {
                string thirdPartyCookieList = "";
                if (thirdPartyCookieNames != null)
                {
                    // The name criterion is built here but used only when removeThirdPartyType is
                    // set.
                    thirdPartyCookieList = ProcessCookieListSite(thirdPartyCookieNames.ToArray(), "name");
                }

                StringBuilder baseSQL = new StringBuilder();
                // retentionCount is used as plain calendar days here, with no active-day
                // adjustment. For example, 30 reports cookies last accessed more than 30 days
                // before today.
                baseSQL.Append(string.Format(" last_access_utc < {0} ", ConvertToUTC(today.AddDays(-retentionCount))));
                OutputReportInformation(baseSQL.ToString(), null, null, DataEntryUpdateType.TotalDelete);

                // Expired cookies
                if (removeExpired)
                {
                    string expiredSql = string.Format(" expires_utc < {0} ", ConvertToUTC(today));
                    OutputReportInformation(expiredSql, null, null, DataEntryUpdateType.ExpiryDelete);
                }

                // Remove third party cookies
                if (removeThirdParty || removeThirdPartyType)
                {
                    // Attach the history database to check the URLs against
                    using(SQLiteCommand cmdAttach = _sqlDB.CreateCommand())
                    {
                        // Attach the database
                        cmdAttach.CommandText = "attach @dbLocation as historyDB;";
                        // The history database path is bound as a parameter, not spliced into the
                        // ATTACH text. The attach must come before the third-party criterion runs,
                        // because that criterion reads the urls table by an unqualified name and
                        // the attached historyDB is what supplies it.
                        cmdAttach.Parameters.AddWithValue("@dbLocation", GenerateDBLocation("history"));
                        MitalixLogger.Log(LoggingLevel.Trace, string.Format("SQL: Attach history DB:{0}", cmdAttach.CommandText));
                        cmdAttach.ExecuteNonQuery();
                        MitalixLogger.Log(LoggingLevel.Trace, "Attached history DB");
                    }
                }

                if (removeThirdParty)
                {
                    // baseSQL is reused, so Clear drops the retention text and the third-party
                    // criterion stands alone.
                    baseSQL.Clear();
                    baseSQL.Append(ThirdPartyCookieSql);
                    OutputReportInformation(baseSQL.ToString(), null, null, DataEntryUpdateType.ThirdPartyBaseDomainDelete);
                }

                // Remove third party cookies based on a name
                if (removeThirdPartyType)
                {
                    baseSQL.Clear();
                    // An empty name list gives no criterion, and the step is skipped rather than
                    // running an unfiltered report in this category.
                    if (!string.IsNullOrEmpty(thirdPartyCookieList))
                    {
                        baseSQL.Append(" (( ");
                        baseSQL.Append(thirdPartyCookieList);
                        baseSQL.Append(" )) ");

                        OutputReportInformation(baseSQL.ToString(), null, null, DataEntryUpdateType.ThirdPartyDelete);
                    }
                }

                // An empty criterion means no WHERE clause, so this last pass counts every cookie
                // in the table under the Unknown category.
                OutputReportInformation("", null, null, DataEntryUpdateType.Unknown);

                success = true;
            }
            catch(Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.Error, ex, "Clearing Chrome Cookies");
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Gets the cookie retention period.
        /// </summary>
        /// <param name="retentionCount">The retention count.</param>
        /// <param name="countActiveDays">if set to <c>true</c> [count active days].</param>
        /// <param name="today">The today.</param>
        /// <returns></returns>
        public int GetCookieRetentionPeriod(int retentionCount, bool countActiveDays, DateTime today)
        {
            // Without countActiveDays, the count is returned unchanged. With it, the count means a
            // number of days on which cookies were accessed, and it is turned into calendar days.
            int analysisDays = retentionCount;

            // Work out whether this is active days counted or not
            if (countActiveDays)
            {
                using (SQLiteCommand cmdCount = _sqlDB.CreateCommand())
                {
                    cmdCount.CommandText = ActiveCookieAnalysisSql;
                    analysisDays = 0;

                    using(SQLiteDataReader readerCount = cmdCount.ExecuteReader())
                    {
                        // Starting from today means an empty cookie table, or a retentionCount of
                        // 0, yields 0 days.
                        DateTime lastRetentionDay = today;
                        // Rows arrive newest first, one per distinct UTC day of last_access_utc.
                        // The loop stops after retentionCount rows or when rows run out, keeping
                        // the date of the last row read. Example: today is day 10 at noon, the
                        // active days are 9, 5, 2 and 1, and retentionCount is 3. Days 9, 5 and 2
                        // are read, and 8.5 days truncates to 8.
                        while (readerCount.Read() && analysisDays < retentionCount)
                        {
                            analysisDays++;
                            // dayItem is a yyyy-MM-dd string built by SQLite, so DateTime.Parse
                            // gives midnight of that day.
                            lastRetentionDay = DateTime.Parse(readerCount["dayItem"].ToString());
                        }

                        // Set the analysis days from the count
                        analysisDays = today.Subtract(lastRetentionDay).Days;
                        readerCount.Close();
                    }
                }
            }

            return analysisDays;
        }

        /// <summary>
        /// Clears the cookies.
        /// </summary>
        /// <param name="retentionCount">The retention count.</param>
        /// <param name="includeActiveDays">if set to <c>true</c> [include active days].</param>
        /// <param name="removeExpired">if set to <c>true</c> [remove expired].</param>
        /// <param name="removeThirdParty">if set to <c>true</c> [remove third party].</param>
        /// <param name="removeThirdPartyType">if set to <c>true</c> [remove third party type].</param>
        /// <param name="today">The today.</param>
        /// <param name="keySites">The key sites.</param>
        /// <param name="blackListList">The black list list.</param>
        /// <param name="thirdPartyCookieNames">The third party cookie names.</param>
        /// <param name="dataCollectionRequired">if set to <c>true</c> [data collection required].</param>
        /// <param name="encrypted">if set to <c>true</c> [encrypted].</param>
        /// <param name="dataCollectionPath">The data collection path.</param>
        /// <param name="dataCollectionAnon">if set to <c>true</c> [data collection anon].</param>
        /// <param name="azureDataCollection">if set to <c>true</c> [azure data collection].</param>
        /// <param name="logonTime">The logon time.</param>
        /// <param name="sessionGuid">The session unique identifier.</param>
        /// <returns></returns>
        public bool ClearCookies(int retentionCount, bool includeActiveDays, bool removeExpired, bool removeThirdParty, bool removeThirdPartyType, DateTime today, string[] keySites, string[] blackListList, List<string> thirdPartyCookieNames, bool dataCollectionRequired, bool encrypted, string dataCollectionPath, bool dataCollectionAnon, bool azureDataCollection, string logonTime, string sessionGuid)
        {
            // Loggers are created only for the collection targets requested, and a null logger
            // means that target receives no entries.
            MitalixDataLogger dataLogger = null;

            // Set the data entry logger
            if (dataCollectionRequired)
            {
                dataLogger = new MitalixDataLogger(BrowserType.chrome, DataCollectionType.DeletedData, dataCollectionPath, "ChromeCookies", encrypted, logonTime, 1,dataCollectionAnon, sessionGuid, true);
            }

            // Set the azure data entry logger
            MitalixDataLogger azureDataLogger = null;
            if (azureDataCollection)
            {
                // This second logger writes to the folder taken from MitalixConfigurationSettings.
                // Where the local logger gets dataCollectionAnon and true, it gets false and
                // false.
                azureDataLogger = new MitalixDataLogger(BrowserType.chrome, DataCollectionType.DeletedData, MitalixConfigurationSettings.GetAzureExportFolder(), "ChromeCookies", encrypted, logonTime, 1, false, sessionGuid, false);
            }

            // ClearCookiesInternal traps its own exceptions and returns false, so a failed clean
            // still reaches the dispose calls below.
            bool deleteSuccess = ClearCookiesInternal(retentionCount, includeActiveDays, removeExpired, removeThirdParty, removeThirdPartyType, today, keySites, blackListList, thirdPartyCookieNames, dataLogger, azureDataLogger);

            if (dataLogger != null)
            {
                dataLogger.Dispose();
            }

            if (azureDataLogger != null)
            {
                azureDataLogger.Dispose();
            }

            return deleteSuccess;
        }

        /// <summary>
        /// Clears the cookies internal.
        /// </summary>
        /// <param name="retentionCount">The retention count.</param>
        /// <param name="includeActiveDays">if set to <c>true</c> [include active days].</param>
        /// <param name="removeExpired">if set to <c>true</c> [remove expired].</param>
        /// <param name="removeThirdParty">if set to <c>true</c> [remove third party].</param>
        /// <param name="removeThirdPartyType">if set to <c>true</c> [remove third party type].</param>
        /// <param name="today">The today.</param>
        /// <param name="keySites">The key sites.</param>
        /// <param name="blackListList">The black list list.</param>
        /// <param name="thirdPartyCookieNames">The third party cookie names.</param>
        /// <param name="dataLogger">The data logger.</param>
        /// <param name="azureDataLogger">The azure data logger.</param>
        /// <returns></returns>
        protected bool ClearCookiesInternal(int retentionCount, bool includeActiveDays, bool removeExpired, bool removeThirdParty, bool removeThirdPartyType, DateTime today, string[] keySites, string[] blackListList, List<string> thirdPartyCookieNames, MitalixDataLogger dataLogger, MitalixDataLogger azureDataLogger)
        {
            bool success = false;
            
            try
            {
                // This block repeats the active-day calculation of GetCookieRetentionPeriod,
                // turning a count of active days into calendar days before the cutoff is built.
                int analysisDays = retentionCount;
                // Work out whether this is active days counted or not
                if (includeActiveDays)
                {
                    using(SQLiteCommand cmdCount = _sqlDB.CreateCommand())
                    {
                        cmdCount.CommandText = ActiveCookieAnalysisSql;
                        analysisDays = 0;

                        using (SQLiteDataReader readerCount = cmdCount.ExecuteReader())
                        {
                            DateTime lastRetentionDay = today;
                            while (readerCount.Read() && analysisDays < retentionCount)
                            {
                                analysisDays++;
                                lastRetentionDay = DateTime.Parse(readerCount["dayItem"].ToString());
                            }

                            // Set the analysis days from the count
                            analysisDays = today.Subtract(lastRetentionDay).Days;
                            readerCount.Close();
                        }
                    }
                }

                // When keySiteList is non-empty, it is ANDed onto the retention and third-party
                // criteria, so those steps delete only rows that also satisfy it. The expiry and
                // blacklist steps ignore it.
                string keySiteList = ProcessKeySite(keySites, "host_key");
                string thirdPartyCookieList = "";
                if (thirdPartyCookieNames != null)
                {
                    thirdPartyCookieList = ProcessCookieListSite(thirdPartyCookieNames.ToArray(), "name");
                }

                StringBuilder baseSQL = new StringBuilder();
                // Cookies last accessed before today minus analysisDays are selected; the stored
                // value and the converted cutoff are compared as raw numbers in SQL.
                baseSQL.Append(string.Format(" last_access_utc < {0} ", ConvertToUTC(today.AddDays(-analysisDays))));

                if (!string.IsNullOrEmpty(keySiteList))
                {
                    baseSQL.Append(" AND ");
                    baseSQL.Append(keySiteList);
                }

                // Each report runs before the delete that uses the same criterion, because
                // swapping them would report no rows. Rows removed by an earlier step are not seen
                // or counted by later steps.
                OutputReportInformation(baseSQL.ToString(), dataLogger, azureDataLogger, DataEntryUpdateType.TotalDelete);
                // The default is to remove in terms of retention period
                RemoveData(baseSQL.ToString());

                // Expired cookies
                if (removeExpired)
                {
                    // Expiry is judged against today itself, separately from the retention window
                    // and from keySiteList.
                    string expiredSql = string.Format(" expires_utc < {0} ", ConvertToUTC(today));
                    OutputReportInformation(expiredSql, dataLogger, azureDataLogger, DataEntryUpdateType.ExpiryDelete);

                    RemoveData(expiredSql);
                }

                // Look to delete any blacklisted URLs from external sources
                string blackListedSites = ProcessBlackListSite(blackListList, "host_key");

                // Remove the cookies if any
                if (!string.IsNullOrEmpty(blackListedSites))
                {
                    // Only a non-empty blacklist criterion leads to a report and a delete, and
                    // these rows are counted under TotalDelete, like the retention step.
                    OutputReportInformation(blackListedSites, dataLogger, azureDataLogger, DataEntryUpdateType.TotalDelete);

                    RemoveData(blackListedSites);
                }

                // Remove third party cookies
                if (removeThirdParty || removeThirdPartyType)
                {
                    // Attach the history database to check the URLs against
                    using (SQLiteCommand cmdAttach = _sqlDB.CreateCommand())
                    {
                        // Attach the database
                        cmdAttach.CommandText = "attach @dbLocation as historyDB;";
                        // The history database is attached to this connection as historyDB. The
                        // third-party criterion below reads its urls table by the unqualified
                        // name, so this step has to come first.
                        cmdAttach.Parameters.AddWithValue("@dbLocation", GenerateDBLocation("history"));
                        MitalixLogger.Log(LoggingLevel.Trace, string.Format("SQL: Attach history DB:{0}", cmdAttach.CommandText));
                        cmdAttach.ExecuteNonQuery();
                        MitalixLogger.Log(LoggingLevel.Trace, "Attached history DB");
                    }
                }

                if (removeThirdParty)
                {
                    baseSQL.Clear();
                    baseSQL.Append(ThirdPartyCookieSql);
                    if (!string.IsNullOrEmpty(keySiteList))
                    {
                        baseSQL.Append(" AND ");
                        baseSQL.Append(keySiteList);
                    }

                    OutputReportInformation(baseSQL.ToString(), dataLogger, azureDataLogger, DataEntryUpdateType.ThirdPartyBaseDomainDelete);

                    RemoveData(baseSQL.ToString());
                }

                // Remove third party cookies based on a name
                if (removeThirdPartyType)
                {
                    baseSQL.Clear();
                    // An empty name list skips this step entirely.
                    if (!string.IsNullOrEmpty(thirdPartyCookieList))
                    {
                        // The parentheses keep each fragment's own operators grouped, giving ((
                        // names) AND (key sites )) when both exist, or (( names )) alone.
                        baseSQL.Append(" (( ");
                        baseSQL.Append(thirdPartyCookieList);
                        if (!string.IsNullOrEmpty(keySiteList))
                        {
                            baseSQL.Append(") AND (");
                            baseSQL.Append(keySiteList);
                        }
                        baseSQL.Append(" )) ");

                        OutputReportInformation(baseSQL.ToString(), dataLogger, azureDataLogger, DataEntryUpdateType.ThirdPartyDelete);

                        RemoveData(baseSQL.ToString());
                    }
                }

                // The closing pass has no WHERE clause, so it counts and logs every cookie left
                // after all the deletions, under the Unknown category.
                OutputReportInformation("", dataLogger, azureDataLogger, DataEntryUpdateType.Unknown);

                success = true;
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.Error, ex, "Clearing Chrome Cookies");
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Selects the rows matching searchString, or every row when it is empty, with the three
        /// timestamps turned into yyyy-MM-dd strings. Each row goes to whichever loggers are
        /// non-null, and the row count is added to the shared Cookie counters for dataType. Both
        /// loggers may be null, in which case only the counter changes.
        /// </summary>
        protected void OutputReportInformation(string searchString, MitalixDataLogger dataLogger, MitalixDataLogger azureDataLogger, DataEntryUpdateType dataType)
        {
            int count = 0;

            StringBuilder baseSQL = new StringBuilder();
            baseSQL.Append("SELECT ");
            baseSQL.Append("    host_key,");
            baseSQL.Append("    name,");
            // Stored times are microseconds from the epoch named in strftime. Dividing by 1000000
            // gives seconds, and adding that epoch's Unix time, which is negative, shifts them to
            // Unix seconds for date(). A stored 0 therefore shows as the epoch's own date.
            baseSQL.Append("    date(creation_utc / 1000000 + (strftime('%s', '1601-01-01')), 'unixepoch') as creation,");
            baseSQL.Append("    date(expires_utc / 1000000 + (strftime('%s', '1601-01-01')), 'unixepoch') as expires,");
            baseSQL.Append("    date(last_access_utc / 1000000 + (strftime('%s', '1601-01-01')), 'unixepoch') as last_access ");
            baseSQL.Append("FROM ");
            baseSQL.Append("    Cookies ");

            using (SQLiteCommand cmd = _sqlDB.CreateCommand())
            {
                StringBuilder sqlString = new StringBuilder();
                sqlString.Append(baseSQL);
                if (!string.IsNullOrEmpty(searchString))
                {
                    sqlString.Append("WHERE ");
                    sqlString.Append(searchString);
                }
                cmd.CommandText = sqlString.ToString();
                MitalixLogger.Log(LoggingLevel.Trace, string.Format("Cookie report SQL: {0}", cmd.CommandText));
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // count includes every matching row, whether or not a logger is set.
                        count++;
                        // An expiry that cannot be parsed, such as a NULL column read as empty
                        // text, falls back to today instead of failing the row.
                        DateTime expiryDate = DateTime.Today;
                        try
                        {
                            expiryDate = DateTime.Parse(reader["expires"].ToString());
                        }
                        catch
                        {

                        }
                        if (dataLogger != null)
                        {
                            // Creation and last-access dates are parsed without a fallback, so a
                            // bad value throws and ends the whole clean or analysis through the
                            // caller's catch.
                            dataLogger.LogData(dataType, reader["host_key"].ToString(), DateTime.Parse(reader["creation"].ToString()), DateTime.Parse(reader["last_access"].ToString()), expiryDate, reader["name"].ToString());
                        }

                        if (azureDataLogger != null)
                        {
                            azureDataLogger.LogData(dataType, reader["host_key"].ToString(), DateTime.Parse(reader["creation"].ToString()), DateTime.Parse(reader["last_access"].ToString()), expiryDate, reader["name"].ToString());
                        }
                    }
                    reader.Close();
                }
                MitalixLogger.Log(LoggingLevel.Trace, "Cookie report SQL completed");

                // Update the data counters
                DataCounters.overallDataCounters.UpdateCounterTotals(DataEntry.Cookie, dataType, count);
            }
        }

        /// <summary>
        /// Deletes every cookie row matching searchString. The criterion must be non-empty, because
        /// an empty one leaves a bare WHERE and the statement fails; each call in
        /// ClearCookiesInternal passes a non-empty one.
        /// </summary>
        protected void RemoveData(string searchString)
        {
            using (SQLiteCommand cmd = _sqlDB.CreateCommand())
            {
                StringBuilder baseSQL = new StringBuilder();
                baseSQL.Append("DELETE ");
                baseSQL.Append("FROM ");
                baseSQL.Append("    cookies ");
                baseSQL.Append("WHERE ");
                baseSQL.Append(searchString);
                cmd.CommandText = baseSQL.ToString();
                MitalixLogger.Log(LoggingLevel.Trace, string.Format("cookies:{0}", cmd.CommandText));
                int rowCount = cmd.ExecuteNonQuery();
                MitalixLogger.Log(LoggingLevel.Verbose, string.Format("Removed {0} cookie entries", rowCount));
            }
        }

        /// <summary>
        /// Compresses the database.
        /// </summary>
        /// <param name="auditModeOnly">if set to <c>true</c> [only check, in audit mode].</param>
        /// <returns></returns>
        public override bool CompressDB(bool auditModeOnly)
        {
            // The file size is read before and after. In audit mode no VACUUM runs and only the
            // sizes are recorded. Otherwise VACUUM rebuilds the file, and the connection is closed
            // before the second reading.
            bool success = false;

            try
            {
                long mainDBSizeStart = FileManager.GetFileSize(_dbLocation);

                if (!auditModeOnly)
                {
                    using (SQLiteCommand cmd = _sqlDB.CreateCommand())
                    {
                        StringBuilder baseSQL = new StringBuilder();
                        baseSQL.Append(" VACUUM;");

                        cmd.CommandText = baseSQL.ToString();
                        MitalixLogger.Log(LoggingLevel.Trace, string.Format("compress cookie:{0}", baseSQL.ToString()));
                        int rowCount = cmd.ExecuteNonQuery();
                        MitalixLogger.Log(LoggingLevel.Verbose, string.Format("Compress cookie {0} entries", rowCount));
                        success = true;
                    }

                    if (_sqlDB != null)
                    {
                        // After this, the instance's connection is closed for any later call.
                        _sqlDB.Close();
                    }
                }

                long mainDBSizeEnd = FileManager.GetFileSize(_dbLocation);

                // The start and end sizes are filed under DbType.cookies whether or not VACUUM
                // ran.
                DataCounters.overallDataCounters.UpdateCompressionStats(DbType.cookies, mainDBSizeStart, mainDBSizeEnd);
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.Error, ex, "Compressing Chrome Cookies");
                success = false;
            }

            return success;
        }
    }
}
