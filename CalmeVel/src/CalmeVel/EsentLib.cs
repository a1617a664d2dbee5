/*
 * Reads and edits an ESENT web cache database file through the ManagedEsent interop library.
 * OpenDB sets process-wide ESENT parameters, creates an instance and a main session, and attaches
 * and opens the file; CloseDB and Dispose undo this in reverse order, and OpenDB must succeed
 * before anything else is called. Most readers are lazy iterators that each open their own Session
 * on the shared instance, open the attached file again, look up column ids by name and walk rows
 * from the start, turning FILETIME integers and UTF-16 or ASCII bytes into row objects. Row update
 * and delete methods walk tables the same way, and the delete loops commit in batches of
 * TransactionLimit rows. GetContainerTables, RemoveTable and CatalogueGeneralContainers use the
 * main session and its database handle instead, and CompactDB closes and detaches that handle
 * before writing a compacted copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Isam.Esent.Interop;
using MitalixLogging;
using System.IO;

namespace CalmeVel
{
    /// <summary>
    /// Holds one ESENT instance, one main session and one open database handle for a single file;
    /// the expected sequence is construct, OpenDB, use, then Dispose. No method checks that OpenDB
    /// succeeded: methods that make their own sessions need _instance set, and the main-session
    /// methods need _dbId valid.
    /// </summary>
    public class WebCacheDB : IDisposable
    {
        /// <summary>
        /// Created by OpenDB and shared by every per-call Session; null before OpenDB and after
        /// CloseDB.
        /// </summary>
        private Instance _instance = null;
        /// <summary>
        /// Main session that owns _dbId; OpenDB, CloseDB, CompactDB and the methods that read
        /// through _dbId use it.
        /// </summary>
        private Session _sessionMain = null;

        /// <summary>
        /// Passed as the global DatabasePageSize before the instance starts, so it has to match the
        /// page size the file was created with or the attach fails.
        /// </summary>
        public const int PAGE_SIZE = 32768;
        /// <summary>
        /// Column names looked up in each table's column dictionary. Several constants share one
        /// value, such as the two PartitionId and the three Url names, because different tables use
        /// the same column names. A name missing from a table makes the dictionary lookup throw
        /// KeyNotFoundException.
        /// </summary>
        public const string PARTITION_ID_STRING_COLUMN = "PartitionId";
        public const string TABLE_ID_COLUMN = "TableId";
        public const string PARTITION_TYPE_COLUMN = "PartitionType";
        public const string PARTITION_DIRECTORY_COLUMN = "Directory";
        public const string PARTITION_ID_COLUMN = "PartitionId";
        public const string MASTER_CONTAINER_ID = "ContainerId";
        public const string SECURE_DIRECTORIES_COLUMN = "SecureDirectories";
        public const string NAME_COLUMN = "Name";
        public const string DIRECTORY_COLUMN = "Directory";
        public const string ENTRY_ID_COLUMN = "EntryId";
        public const string MODIFIED_TIME_COLUMN = "ModifiedTime";
        public const string ACCESSED_TIME_COLUMN = "AccessedTime";
        public const string EXPIRY_TIME_COLUMN = "ExpiryTime";
        public const string CREATION_TIME_COLUMN = "CreationTime";
        public const string FILE_NAME_COLUMN = "Filename";
        public const string FILE_SECURE_NAME_COLUMN = "SecureDirectory";
        public const string URL_NAME_COLUMN = "Url";
        public const string URL_HASH_NAME_COLUMN = "UrlHash";
        public const string FILE_SIZE_COLUMN = "FileSize";
        public const string APP_ENTRY_ID_COLUMN = "AppCacheId";
        public const string APP_URL_NAME_COLUMN = "Url";
        public const string COOKIE_ENTRY_ID_COLUMN = "EntryId";
        public const string COOKIE_URLHASH_NAME_COLUMN = "UrlHash";
        public const string COOKIE_URL_NAME_COLUMN = "Url";
        public const string COOKIE_MODIFIED_NAME_COLUMN = "ModifiedTime";
        public const string COOKIE_DATA_NAME_COLUMN = "Data";
        public const string COOKIE_NAME_NAME_COLUMN = "Name";
        public const string COOKIE_VALUE_NAME_COLUMN = "Value";
        public const string COOKIE_EXPIRES_NAME_COLUMN = "Expires";
        public const string COOKIE_LAST_MODIFIED_NAME_COLUMN = "LastModified";
        public const string COOKIE_RDOMAIN_NAME_COLUMN = "RDomain";
        public const string MASTER_SYS_OBJECTS = "MSysObjects";
        public const string MSYS_OBJECTS_TYPE_COLUMN = "Type";

        /// <summary>
        /// Full path of the database; used for attach, detach and open, and to pick the working
        /// directory for ESENT's files.
        /// </summary>
        private string _dbFilename = "";
        /// <summary>
        /// Opened on _sessionMain by OpenDB; Nil means not open, which CloseDB and CompactDB test
        /// before closing it.
        /// </summary>
        private JET_DBID _dbId = JET_DBID.Nil;
        /// <summary>
        /// Maximum number of deletes in one transaction for the row-removal methods; when a batch
        /// reaches this count it is committed and a new transaction starts.
        /// </summary>
        public int TransactionLimit = 100;
        /// <summary>
        /// Message of the most recent failed compaction attempt; a later successful attempt does
        /// not clear it.
        /// </summary>
        public string CompactionError = "";
        /// <summary>
        /// Static, so it applies to every instance opened afterwards; false makes OpenDB suppress
        /// informational events.
        /// </summary>
        public static bool esentEventLogging = false;

        /// <summary>
        /// Only stores the path; ESENT is not touched until OpenDB.
        /// </summary>
        public WebCacheDB(string dbFilename)
        {
            _dbFilename = dbFilename;
        }

        /// <summary>
        /// Same as CloseDB, with its result ignored.
        /// </summary>
        public void Dispose()
        {
            CloseDB();
        }

        /// <summary>
        /// Global parameters are set before the Instance is created and initialised so that its
        /// log, system and temp paths and its page size take effect; a main session then attaches
        /// the file and opens it into _dbId. ESENT errors throw, are caught here and give false,
        /// while non-success warnings are only logged. On failure, any instance or session already
        /// created stays in its field, where CloseDB can release it.
        /// </summary>
        public bool OpenDB()
        {
            bool s = false;
            try
            {
                SetSafeWorkingDirectories();
                _instance = new Instance("WebCacheDb", "Web Cache Database", TermGrbit.Complete);
                _instance.Init();
                // Value 1 suppresses informational events; esentEventLogging set to true sends 0
                // instead.
                SetGlobalJetSystemParameter(JET_param.NoInformationEvent, esentEventLogging ? 0 : 1);
                _sessionMain = new Session(_instance);
                // DeleteCorruptIndexes lets the attach drop indexes ESENT finds invalid instead of
                // failing; background maintenance comes from the Windows 8 grbit set.
                ReportJetFailure(Api.JetAttachDatabase(_sessionMain, _dbFilename, AttachDatabaseGrbit.DeleteCorruptIndexes | Windows8Grbits.EnableAttachDbBackgroundMaintenance), "Attach DB");
                // The handle stored here serves the main-session methods; the per-call sessions
                // open the same attached file again by name.
                ReportJetFailure(Api.JetOpenDatabase(_sessionMain, _dbFilename, null, out _dbId, OpenDatabaseGrbit.None), "Open DB");
                s = true;
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.Error, ex, string.Format("Failed to open DB {0}", _dbFilename));

            }

            return s;
        }

        /// <summary>
        /// Releases resources in the reverse of OpenDB's order: database handle, attachment,
        /// session, instance. Each field is reset after release, so a second call, or a call after
        /// a partly failed OpenDB, only touches what still exists. An exception stops the sequence,
        /// is logged at Trace level and gives false, leaving the later resources in place.
        /// </summary>
        public bool CloseDB()
        {
            bool s = false;
            try
            {
                if (_dbId != JET_DBID.Nil)
                {
                    // The handle is closed first because a database cannot be detached while a
                    // handle to it is still open in the session.
                    Api.JetCloseDatabase(_sessionMain, _dbId, CloseDatabaseGrbit.None);
                    Api.JetDetachDatabase(_sessionMain, _dbFilename);
                    _dbId = JET_DBID.Nil;
                }

                if (_sessionMain != null)
                {
                    _sessionMain.Dispose();
                    _sessionMain = null;
                }

                if (_instance != null)
                {
                    _instance.Dispose();
                    _instance = null;
                }
                s = true;
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.Trace, ex, "Closing DB Failed");
            }
            return s;
        }

        /// <summary>
        /// Points ESENT's transaction log, system and temp files at the database's own folder and
        /// sets page size, circular logging and recovery. The trailing separator is added because
        /// these parameters are directory paths. Example: C:\data\cache.dat gives C:\data\; a bare
        /// file name gives an empty directory, so the parameter is only the separator.
        /// </summary>
        private void SetSafeWorkingDirectories()
        {
            string inputDBDir = Path.GetDirectoryName(_dbFilename);
            string inputDBDirParam = inputDBDir + Path.DirectorySeparatorChar;

            SetGlobalJetSystemParameter(JET_param.LogFilePath, inputDBDirParam);
            SetGlobalJetSystemParameter(JET_param.SystemPath, inputDBDirParam);

            SetGlobalJetSystemParameter(JET_param.TempPath, inputDBDirParam);

            SetGlobalJetSystemParameter(JET_param.DatabasePageSize, PAGE_SIZE);

            // Circular logging lets ESENT reuse log files instead of keeping every generation;
            // Recovery is set as the integer 0.
            SetGlobalJetSystemParameter(JET_param.CircularLog, 1);
            SetGlobalJetSystemParameter(JET_param.Recovery, 0);
        }

        /// <summary>
        /// Passing Nil for both instance and session makes this a process-wide default, which has
        /// to be set before an instance is initialised.
        /// </summary>
        private void SetGlobalJetSystemParameter(JET_param paramid, string strvalue)
        {
            var retVal = Api.JetSetSystemParameter(JET_INSTANCE.Nil, JET_SESID.Nil,
                                                   paramid, 0, strvalue);
            ReportJetFailure(paramid, strvalue, retVal);
        }

        /// <summary>
        /// Integer form: the number goes in the numeric argument and the string argument is empty.
        /// </summary>
        private void SetGlobalJetSystemParameter(JET_param paramid, int parmValue)
        {
            var retVal = Api.JetSetSystemParameter(JET_INSTANCE.Nil, JET_SESID.Nil,
                                                    paramid, parmValue, String.Empty);
            ReportJetFailure(paramid, parmValue.ToString(), retVal);
        }

        /// <summary>
        /// Logs any result other than Success, warnings included, and returns whether the result
        /// was Success; the callers ignore the return value. Actual errors throw from the Api call
        /// and never reach this method.
        /// </summary>
        private static bool ReportJetFailure(JET_param paramid, string intvalue, JET_wrn retVal)
        {
            if (retVal != JET_wrn.Success)
            {
                MitalixLogger.Log(LoggingLevel.Error,
                                  String.Format("Api.JetSetSystemParameter(JET_INSTANCE.Nil, JET_SESID.Nil, {0}, 0, {1})", paramid, intvalue));
            }

            return retVal == JET_wrn.Success;
        }

        /// <summary>
        /// Same check for a general API call, logging the result code together with the given
        /// title.
        /// </summary>
        private static bool ReportJetFailure(JET_wrn retVal, string title)
        {
            if (retVal != JET_wrn.Success)
            {
                MitalixLogger.Log(LoggingLevel.Error,
                                  String.Format("API error {0}, {1}", retVal, title));
            }

            return retVal == JET_wrn.Success;
        }

        /// <summary>
        /// Lazy iterator: the session and database open only when enumeration starts and stay open
        /// until it ends or the enumerator is disposed, when the finally closes the database and
        /// the using disposes the session. Rows from Partitions come first with extype false, then
        /// rows from PartitionsEx with extype true; a table that is absent or empty contributes
        /// nothing.
        /// </summary>
        public IEnumerable<PartitionRowData> GetPartitionEntries()
        {
            using (var session = new Session(_instance))
            {
                JET_DBID dbId = JET_DBID.Nil;
                JET_TABLEID tableId = JET_TABLEID.Nil;

                try
                {
                    // Opens a second handle to the file already attached by OpenDB, private to
                    // this session.
                    Api.OpenDatabase(session, _dbFilename, out dbId, OpenDatabaseGrbit.None);

                    if (Api.TryOpenTable(session, dbId, "Partitions", OpenTableGrbit.ReadOnly | OpenTableGrbit.Sequential, out tableId))
                    {
                        // TryMoveFirst only checks that the table has rows before the column ids
                        // are fetched; MoveBeforeFirst then rewinds, so the first TryMoveNext
                        // lands on the first row instead of skipping it. The other table readers
                        // follow the same pattern.
                        if (Api.TryMoveFirst(session, tableId))
                        {
                            IDictionary<string, JET_COLUMNID> allContainerColumnsMap = Api.GetColumnDictionary(session, tableId);
                            JET_COLUMNID partitionColumnId = allContainerColumnsMap[PARTITION_ID_COLUMN];
                            JET_COLUMNID tableIdColumnId = allContainerColumnsMap[TABLE_ID_COLUMN];
                            JET_COLUMNID partitionTypeColumnId = allContainerColumnsMap[PARTITION_TYPE_COLUMN];
                            JET_COLUMNID directoryColumnId = allContainerColumnsMap[PARTITION_DIRECTORY_COLUMN];

                            Api.MoveBeforeFirst(session, tableId);

                            while (Api.TryMoveNext(session, tableId))
                            {
                                PartitionRowData pData = new PartitionRowData();

                                pData.paritionId = GetUnicodeStringColumn(tableId, session, partitionColumnId);
                                // TableId is read as a 64-bit integer and kept as decimal text; a
                                // null column gives an empty string from the nullable's ToString.
                                pData.tableId = Api.RetrieveColumnAsInt64(session, tableId, tableIdColumnId).ToString();
                                pData.partitionType = Api.RetrieveColumnAsInt32(session, tableId, partitionTypeColumnId);
                                // Lowercased so comparisons against this directory do not depend
                                // on case; a null column gives an empty string.
                                pData.directory = GetUnicodeStringColumn(tableId, session, directoryColumnId).ToLower();
                                pData.extype = false;

                                yield return pData;
                            }
                        }
                    }

                    // The same tableId variable is reused for this second table.
                    if (Api.TryOpenTable(session, dbId, "PartitionsEx", OpenTableGrbit.ReadOnly | OpenTableGrbit.Sequential, out tableId))
                    {
                        if (Api.TryMoveFirst(session, tableId))
                        {
                            IDictionary<string, JET_COLUMNID> allContainerColumnsMap = Api.GetColumnDictionary(session, tableId);
                            JET_COLUMNID partitionColumnId = allContainerColumnsMap[PARTITION_ID_COLUMN];
                            JET_COLUMNID tableIdColumnId = allContainerColumnsMap[TABLE_ID_COLUMN];
                            JET_COLUMNID partitionTypeColumnId = allContainerColumnsMap[PARTITION_TYPE_COLUMN];
                            JET_COLUMNID directoryColumnId = allContainerColumnsMap[PARTITION_DIRECTORY_COLUMN];

                            Api.MoveBeforeFirst(session, tableId);

                            while (Api.TryMoveNext(session, tableId))
                            {
                                PartitionRowData pData = new PartitionRowData();

                                pData.paritionId = GetUnicodeStringColumn(tableId, session, partitionColumnId);
                                pData.tableId = Api.RetrieveColumnAsInt64(session, tableId, tableIdColumnId).ToString();
                                pData.partitionType = Api.RetrieveColumnAsInt32(session, tableId, partitionTypeColumnId);
                                pData.directory = GetUnicodeStringColumn(tableId, session, directoryColumnId).ToLower();
                                pData.extype = true;

                                yield return pData;
                            }
                        }
                    }

                }
                finally
                {
                    if (dbId != JET_DBID.Nil)
                    {
                        Api.JetCloseDatabase(session, dbId, CloseDatabaseGrbit.None);
                    }
                }
            }
        }




        /// <summary>
        /// Reads the Containers table through the main session and _dbId, so it only works after
        /// OpenDB has succeeded and before CloseDB or CompactDB runs. Lazy: the Table object is
        /// disposed when enumeration ends or when the enumerator is disposed.
        /// </summary>
        public IEnumerable<ContainerRowData> GetContainerTables()
        {
            using (var tableId = new Table(_sessionMain, _dbId, "Containers", OpenTableGrbit.ReadOnly | OpenTableGrbit.Sequential))
            {
                if (Api.TryMoveFirst(_sessionMain, tableId))
                {
                    IDictionary<string, JET_COLUMNID> allContainerColumnsMap = Api.GetColumnDictionary(_sessionMain, tableId);
                    JET_COLUMNID partitionColumnId = allContainerColumnsMap[PARTITION_ID_COLUMN];
                    JET_COLUMNID containerIdColumnId = allContainerColumnsMap[MASTER_CONTAINER_ID];
                    JET_COLUMNID secureDirColumnId = allContainerColumnsMap[SECURE_DIRECTORIES_COLUMN];
                    JET_COLUMNID nameColumnId = allContainerColumnsMap[NAME_COLUMN];
                    JET_COLUMNID directoryColumnId = allContainerColumnsMap[DIRECTORY_COLUMN];

                    Api.MoveBeforeFirst(_sessionMain, tableId);

                    while (Api.TryMoveNext(_sessionMain, tableId))
                    {
                        ContainerRowData partInfo = new ContainerRowData();

                        partInfo.partitionId = GetUnicodeStringColumn(tableId, _sessionMain, partitionColumnId);
                        // Kept as decimal text like the partition TableId; a null column gives an
                        // empty string.
                        partInfo.containerId = Api.RetrieveColumnAsInt64(_sessionMain, tableId, containerIdColumnId).ToString();
                        partInfo.secureDirs = GetUnicodeStringColumn(tableId, _sessionMain, secureDirColumnId);
                        // Name goes through the reader that picks UTF-16 or ASCII from the bytes;
                        // the other string columns here are always decoded as UTF-16.
                        partInfo.name = GetTextStringColumn(tableId, _sessionMain, nameColumnId);
                        partInfo.directory = GetUnicodeStringColumn(tableId, _sessionMain, directoryColumnId);

                        yield return partInfo;
                    }
                }
            }
        }

        /// <summary>
        /// Lazily yields every row of the named container table with its id, four timestamps, file
        /// name, URL, URL hash and secure directory value; an absent table yields nothing. The time
        /// columns use .Value, so a null time throws InvalidOperationException and ends the
        /// enumeration, while null integer columns become 0.
        /// </summary>
        public IEnumerable<SubContainerRowData> GetTableRows(string containerName)
        {
            using (var session = new Session(_instance))
            {
                JET_DBID dbId = JET_DBID.Nil;
                JET_TABLEID tableId = JET_TABLEID.Nil;

                try
                {
                    Api.OpenDatabase(session, _dbFilename, out dbId, OpenDatabaseGrbit.None);

                    if (Api.TryOpenTable(session, dbId, containerName, OpenTableGrbit.ReadOnly | OpenTableGrbit.Sequential, out tableId))
                    {
                        if (Api.TryMoveFirst(session, tableId))
                        {
                            IDictionary<string, JET_COLUMNID> allContainerColumnsMap = Api.GetColumnDictionary(session, tableId);
                            JET_COLUMNID entryColumnId = allContainerColumnsMap[ENTRY_ID_COLUMN];
                            JET_COLUMNID modifiedTimeColumnId = allContainerColumnsMap[MODIFIED_TIME_COLUMN];
                            JET_COLUMNID accessTimeColumnId = allContainerColumnsMap[ACCESSED_TIME_COLUMN];
                            JET_COLUMNID expiryTimeColumnId = allContainerColumnsMap[EXPIRY_TIME_COLUMN];
                            JET_COLUMNID creationTimeColumnId = allContainerColumnsMap[CREATION_TIME_COLUMN];
                            JET_COLUMNID NameColumnId = allContainerColumnsMap[FILE_NAME_COLUMN];
                            JET_COLUMNID secureNameColumnId = allContainerColumnsMap[FILE_SECURE_NAME_COLUMN];
                            JET_COLUMNID urlColumnId = allContainerColumnsMap[URL_NAME_COLUMN];
                            JET_COLUMNID urlHashColumnId = allContainerColumnsMap[URL_HASH_NAME_COLUMN];

                            Api.MoveBeforeFirst(session, tableId);

                            while (Api.TryMoveNext(session, tableId))
                            {
                                SubContainerRowData partInfo = new SubContainerRowData();

                                partInfo.entryId = (Api.RetrieveColumnAsInt64(session, tableId, entryColumnId) ?? 0);
                                // Times are FILETIME tick counts converted as UTC by
                                // ConvertDateTime; values out of range become its fallback date.
                                partInfo.modifiedTime = ConvertDateTime(Api.RetrieveColumnAsInt64(session, tableId, modifiedTimeColumnId).Value);
                                partInfo.accessTime = ConvertDateTime(Api.RetrieveColumnAsInt64(session, tableId, accessTimeColumnId).Value);
                                partInfo.expiryTime = ConvertDateTime(Api.RetrieveColumnAsInt64(session, tableId, expiryTimeColumnId).Value);
                                partInfo.creationTime = ConvertDateTime(Api.RetrieveColumnAsInt64(session, tableId, creationTimeColumnId).Value);
                                partInfo.Name = GetUnicodeStringColumn(tableId, session, NameColumnId);
                                partInfo.url = GetUnicodeStringColumn(tableId, session, urlColumnId);
                                partInfo.urlHash = (Api.RetrieveColumnAsInt64(session, tableId, urlHashColumnId) ?? 0);
                                // SecureDirectory is read as a 32-bit integer here, and 0 when
                                // null.
                                partInfo.secureNameId = (Api.RetrieveColumnAsInt32(session, tableId, secureNameColumnId) ?? 0);

                                yield return partInfo;
                            }
                        }
                    }
                }
                finally
                {
                    if (dbId != JET_DBID.Nil)
                    {
                        Api.JetCloseDatabase(session, dbId, CloseDatabaseGrbit.None);
                    }
                }
            }
        }

        /// <summary>
        /// For each row whose EntryId is a key in entrySizes, replaces FileSize with that value's 8
        /// bytes from BitConverter, in the machine's byte order. Example: 4096 becomes 00 10 00 00
        /// 00 00 00 00 on a little-endian machine. A null EntryId is read as 0, so a key of 0 would
        /// also match rows that have no id. Rows not in the dictionary are left alone, and ESENT
        /// errors propagate after the finally closes the database.
        /// </summary>
        public void UpdateFileSizes(string containerName, Dictionary<long, long> entrySizes)
        {
            using (var session = new Session(_instance))
            {
                JET_DBID dbId = JET_DBID.Nil;
                JET_TABLEID tableId = JET_TABLEID.Nil;

                try
                {
                    Api.OpenDatabase(session, _dbFilename, out dbId, OpenDatabaseGrbit.None);

                    // Opened Updatable so JetPrepareUpdate can replace columns on the current row.
                    if (Api.TryOpenTable(session, dbId, containerName, OpenTableGrbit.Updatable | OpenTableGrbit.Sequential, out tableId))
                    {
                        if (Api.TryMoveFirst(session, tableId))
                        {
                            IDictionary<string, JET_COLUMNID> allContainerColumnsMap = Api.GetColumnDictionary(session, tableId);
                            JET_COLUMNID entryColumnId = allContainerColumnsMap[ENTRY_ID_COLUMN];
                            JET_COLUMNID fileSizeColumnId = allContainerColumnsMap[FILE_SIZE_COLUMN];



                            Api.MoveBeforeFirst(session, tableId);

                            while (Api.TryMoveNext(session, tableId))
                            {
                                long entryId = (Api.RetrieveColumnAsInt64(session, tableId, entryColumnId) ?? 0);

                                if (entrySizes.ContainsKey(entryId))
                                {
                                    byte[] fileSizeRetrieved = BitConverter.GetBytes(entrySizes[entryId]);

                                    if (fileSizeRetrieved != null)
                                    {
                                        // Each matching row gets its own transaction, committed at
                                        // once. Replace acts on the row the scan is on, and begin,
                                        // prepare, set, update and commit have to stay in this
                                        // order.
                                        Api.JetBeginTransaction(session);
                                        Api.JetPrepareUpdate(session, tableId, JET_prep.Replace);
                                        Api.JetSetColumn(session, tableId, fileSizeColumnId, fileSizeRetrieved, fileSizeRetrieved.Count(), SetColumnGrbit.None, null);
                                        Api.JetUpdate(session, tableId);
                                        Api.JetCommitTransaction(session, CommitTransactionGrbit.None);
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    if (dbId != JET_DBID.Nil)
                    {
                        Api.JetCloseDatabase(session, dbId, CloseDatabaseGrbit.None);
                    }
                }
            }
        }

        /// <summary>
        /// Lazily yields AppCacheId and Url from an app-entry table into SubContainerRowData,
        /// leaving the other fields at their defaults. Unlike the partition and container-row
        /// readers, its finally also closes the table cursor.
        /// </summary>
        public IEnumerable<SubContainerRowData> GetAppEntryTableRows(string appEntryTableName)
        {
            using (var session = new Session(_instance))
            {
                JET_DBID dbId = JET_DBID.Nil;
                JET_TABLEID tableId = JET_TABLEID.Nil;

                try
                {
                    Api.OpenDatabase(session, _dbFilename, out dbId, OpenDatabaseGrbit.None);

                    if (Api.TryOpenTable(session, dbId, appEntryTableName, OpenTableGrbit.ReadOnly | OpenTableGrbit.Sequential, out tableId))
                    {
                        if (Api.TryMoveFirst(session, tableId))
                        {
                            IDictionary<string, JET_COLUMNID> allContainerColumnsMap = Api.GetColumnDictionary(session, tableId);
                            JET_COLUMNID entryColumnId = allContainerColumnsMap[APP_ENTRY_ID_COLUMN];
                            JET_COLUMNID urlColumnId = allContainerColumnsMap[APP_URL_NAME_COLUMN];

                            Api.MoveBeforeFirst(session, tableId);

                            while (Api.TryMoveNext(session, tableId))
                            {
                                SubContainerRowData partInfo = new SubContainerRowData();

                                partInfo.entryId = (Api.RetrieveColumnAsInt64(session, tableId, entryColumnId) ?? 0);
                                partInfo.url = GetUnicodeStringColumn(tableId, session, urlColumnId);

                                yield return partInfo;
                            }
                        }
                    }
                }
                finally
                {

                    if (tableId != JET_TABLEID.Nil && !tableId.IsInvalid)
                    {
                        Api.JetCloseTable(session, tableId);
                    }
                    if (dbId != JET_DBID.Nil)
                    {
                        Api.JetCloseDatabase(session, dbId, CloseDatabaseGrbit.None);
                    }
                }
            }
        }

        // parseCookieData - If true will attempt to identify and parse the expiry data of the individual cookies
        // within each data blob. This blob housed in SubContainerRowData.data object.
        public IEnumerable<SubContainerRowData> GetCookieTableRows(string cookieTableName, bool parseCookieData = false)
        {
            // Lazily yields entry id, URL hash, modified time, URL and the raw Data blob for each
            // row. With parseCookieData set, the blob is decoded as UTF-8 and split into cookie
            // records; each record of at least seven lines has its expiry read from two decimal
            // lines, parsed cookies go into cookieInfo, and partInfo.expiryTime is raised to the
            // latest of them. A cookie whose numbers fail to parse or convert is logged and left
            // out, and enumeration carries on.
            using (var session = new Session(_instance))
            {
                JET_DBID dbId = JET_DBID.Nil;
                JET_TABLEID tableId = JET_TABLEID.Nil;

                try
                {
                    Api.OpenDatabase(session, _dbFilename, out dbId, OpenDatabaseGrbit.None);

                    if (Api.TryOpenTable(session, dbId, cookieTableName, OpenTableGrbit.ReadOnly | OpenTableGrbit.Sequential, out tableId))
                    {
                        if (Api.TryMoveFirst(session, tableId))
                        {
                            IDictionary<string, JET_COLUMNID> allContainerColumnsMap = Api.GetColumnDictionary(session, tableId);
                            JET_COLUMNID entryColumnId = allContainerColumnsMap[COOKIE_ENTRY_ID_COLUMN];
                            JET_COLUMNID urlHashColumnId = allContainerColumnsMap[COOKIE_URLHASH_NAME_COLUMN];
                            JET_COLUMNID urlColumnId = allContainerColumnsMap[COOKIE_URL_NAME_COLUMN];
                            JET_COLUMNID modifiedTimeColumnId = allContainerColumnsMap[COOKIE_MODIFIED_NAME_COLUMN];
                            JET_COLUMNID dataColumnId = allContainerColumnsMap[COOKIE_DATA_NAME_COLUMN];

                            Api.MoveBeforeFirst(session, tableId);

                            while (Api.TryMoveNext(session, tableId))
                            {
                                SubContainerRowData partInfo = new SubContainerRowData();

                                partInfo.entryId = (Api.RetrieveColumnAsInt64(session, tableId, entryColumnId) ?? 0);
                                partInfo.urlHash = (Api.RetrieveColumnAsInt64(session, tableId, urlHashColumnId) ?? 0);
                                partInfo.modifiedTime = ConvertDateTime(Api.RetrieveColumnAsInt64(session, tableId, modifiedTimeColumnId).Value);
                                partInfo.url = GetUnicodeStringColumn(tableId, session, urlColumnId);
                                partInfo.data = Api.RetrieveColumn(session, tableId, dataColumnId);

                                // With parsing off, cookieInfo is not set and expiryTime keeps the
                                // row object's default.
                                if (parseCookieData)
                                {
                                    partInfo.cookieInfo = new List<CookieDateData>();

                                    // Break data into individual cookies.
                                    foreach (string cookieData in Encoding.UTF8.GetString(partInfo.data).Split(new[] { "\n*\n" }, StringSplitOptions.RemoveEmptyEntries))
                                    {
                                        // Records are separated by a line holding only an
                                        // asterisk; RemoveEmptyEntries drops empty pieces, such as
                                        // the one after a trailing separator. A null Data column
                                        // makes the UTF-8 decode throw when parsing is on.
                                        const int secondExpiryFileTimeLineOffset = 3;

                                        // Parse cookie entries into individual lines of data. 
                                        string[] dataElements = cookieData.Split('\n');

                                        // Records of six lines or fewer are skipped without
                                        // logging.
                                        if (dataElements.Count() > 6)
                                        {
                                            CookieDateData cookieInfo = new CookieDateData();
                                            cookieInfo.data = cookieData;
                                            cookieInfo.cookieName = dataElements[0];

                                            // There are either 7 or 8 lines per cookie (as it is stored in IE Cookies).
                                            // 7 lines excludes the line contining the name of the domain used by the cookie.
                                            // The second expiry date is on line 3 (0 indexed),
                                            // offset by an extra row if there are 8 lines.
                                            int expiryDateRowIndex = secondExpiryFileTimeLineOffset + ((dataElements.Count() > 7) ? 1 : 0);

                                            long expiryTime = 0;

                                            try
                                            {
                                                expiryTime = ((long)uint.Parse(dataElements[expiryDateRowIndex + 1]) << 32) | uint.Parse(dataElements[expiryDateRowIndex]);

                                                try
                                                {
                                                    // FromFileTime gives local time, unlike
                                                    // ConvertDateTime, which gives UTC; values outside
                                                    // DateTime's range, including ones that turned
                                                    // negative as a long, throw
                                                    // ArgumentOutOfRangeException, which is caught just
                                                    // below.
                                                    cookieInfo.expiryDate = DateTime.FromFileTime(expiryTime);

                                                    // Only ever moves expiryTime later, so after all
                                                    // records the row holds its latest cookie expiry.
                                                    if (cookieInfo.expiryDate > partInfo.expiryTime)
                                                    {
                                                        partInfo.expiryTime = cookieInfo.expiryDate;
                                                    }
                                                    partInfo.cookieInfo.Add(cookieInfo);
                                                }
                                                catch (ArgumentOutOfRangeException aoor)
                                                {
                                                    MitalixLogger.Log(LoggingLevel.Verbose, string.Format("Expiry date AOOR - failed: {0}", expiryTime.ToString()));
                                                    MitalixLogger.Log(LoggingLevel.Verbose, string.Format("Message: {0}", aoor.Message));
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                // Handles uint.Parse failures such as
                                                // FormatException or OverflowException; expiryTime
                                                // is still 0 at that point, so the log shows 0.
                                                MitalixLogger.Log(LoggingLevel.Error, ex, string.Format("Failed to parse expiry date: {0}", expiryTime));
                                            }
                                        }
                                    }
                                }

                                yield return partInfo;
                            }
                        }
                    }
                }
                finally
                {
                    if (tableId != JET_TABLEID.Nil && !tableId.IsInvalid)
                    {
                        Api.JetCloseTable(session, tableId);
                    }
                    if (dbId != JET_DBID.Nil)
                    {
                        Api.JetCloseDatabase(session, dbId, CloseDatabaseGrbit.None);
                    }
                }
            }
        }

        /// <summary>
        /// Lazily reads a cookie table with separate columns into CookieDataExData: id, name and
        /// value, expiry and last-modified times, and a host name rebuilt from the RDomain column.
        /// An absent table yields nothing.
        /// </summary>
        public IEnumerable<CookieDataExData> GetCookieExTableRows(string cookieTableName, bool parseCookieData = false)
        {
            using (var session = new Session(_instance))
            {
                JET_DBID dbId = JET_DBID.Nil;
                JET_TABLEID tableId = JET_TABLEID.Nil;

                try
                {
                    Api.OpenDatabase(session, _dbFilename, out dbId, OpenDatabaseGrbit.None);

                    if (Api.TryOpenTable(session, dbId, cookieTableName, OpenTableGrbit.ReadOnly | OpenTableGrbit.Sequential, out tableId))
                    {
                        if (Api.TryMoveFirst(session, tableId))
                        {
                            IDictionary<string, JET_COLUMNID> allContainerColumnsMap = Api.GetColumnDictionary(session, tableId);
                            // Written as literals; they have the same values as ENTRY_ID_COLUMN
                            // and NAME_COLUMN.
                            JET_COLUMNID entryColumnId = allContainerColumnsMap["EntryId"];
                            JET_COLUMNID nameColumnId = allContainerColumnsMap["Name"];
                            JET_COLUMNID valueColumnId = allContainerColumnsMap[COOKIE_VALUE_NAME_COLUMN];
                            JET_COLUMNID expiresColumnId = allContainerColumnsMap[COOKIE_EXPIRES_NAME_COLUMN];
                            JET_COLUMNID modifiedColumnId = allContainerColumnsMap[COOKIE_LAST_MODIFIED_NAME_COLUMN];
                            JET_COLUMNID rdomainColumnId = allContainerColumnsMap[COOKIE_RDOMAIN_NAME_COLUMN];

                            Api.MoveBeforeFirst(session, tableId);

                            while (Api.TryMoveNext(session, tableId))
                            {
                                CookieDataExData partInfo = new CookieDataExData();

                                partInfo.entryId = (Api.RetrieveColumnAsInt64(session, tableId, entryColumnId) ?? 0);
                                partInfo.Name = GetTextStringColumn(tableId, session, nameColumnId);
                                partInfo.Value = GetTextStringColumn(tableId, session, valueColumnId);
                                // A null Expires or LastModified makes .Value throw and ends the
                                // enumeration.
                                partInfo.expiryTime = ConvertDateTime(Api.RetrieveColumnAsInt64(session, tableId, expiresColumnId).Value);
                                partInfo.modifiedTime = ConvertDateTime(Api.RetrieveColumnAsInt64(session, tableId, modifiedColumnId).Value);
                                // The labels are reversed to rebuild a forward host after
                                // lowercasing and removing every ".www" occurrence. Example:
                                // "com.Example.www" becomes "com.example", then [com, example],
                                // then "example.com".
                                string[] tempUrl = GetUnicodeStringColumn(tableId, session, rdomainColumnId).ToLower().Replace(".www", "").Split('.');
                                List<string> tempUrlList = new List<string>();
                                tempUrlList.AddRange(tempUrl);
                                tempUrlList.Reverse();
                                partInfo.URL = String.Join(".", tempUrlList.ToArray());

                                yield return partInfo;
                            }
                        }
                    }
                }
                finally
                {
                    if (tableId != JET_TABLEID.Nil && !tableId.IsInvalid)
                    {
                        Api.JetCloseTable(session, tableId);
                    }
                    if (dbId != JET_DBID.Nil)
                    {
                        Api.JetCloseDatabase(session, dbId, CloseDatabaseGrbit.None);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the first row whose EntryId, compared using its first four bytes as an unsigned
        /// integer, equals tableRowItem, and replaces that row's Data with replacementData in one
        /// transaction. Returns true only when such a row is found and replacementData is not null;
        /// with null data the row is still prepared and committed unchanged, and false is returned.
        /// An absent or empty table also gives false, and exceptions reach the caller after
        /// cleanup.
        /// </summary>
        public bool UpdateCookieEntryContents(string cookieTableName, long tableRowItem, byte[] replacementData)
        {
            bool s = false;
            using (var session = new Session(_instance))
            {
                JET_DBID dbId = JET_DBID.Nil;
                JET_TABLEID tableId = JET_TABLEID.Nil;

                try
                {

                    Api.OpenDatabase(session, _dbFilename, out dbId, OpenDatabaseGrbit.None);

                    // Opened Updatable so the Data column can be replaced.
                    if (Api.TryOpenTable(session, dbId, cookieTableName, OpenTableGrbit.Updatable | OpenTableGrbit.Sequential, out tableId))
                    {
                        if (Api.TryMoveFirst(session, tableId))
                        {
                            IDictionary<string, JET_COLUMNID> allContainerColumnsMap = Api.GetColumnDictionary(session, tableId);
                            JET_COLUMNID dataColumnId = allContainerColumnsMap[COOKIE_DATA_NAME_COLUMN];
                            JET_COLUMNID entryColumnId = allContainerColumnsMap[COOKIE_ENTRY_ID_COLUMN];

                            Api.MoveBeforeFirst(session, tableId);

                            while (Api.TryMoveNext(session, tableId))
                            {
                                // Extract the Entry ID, make sure it is the one with the data we need
                                byte[] idRetrieved = Api.RetrieveColumn(session, tableId, entryColumnId);
                                // Only the first four bytes take part in the comparison; example:
                                // tableRowItem 7 matches a column starting 07 00 00 00 on a
                                // little-endian machine. A null or shorter column makes
                                // BitConverter throw.
                                uint entryIdRetrieved = BitConverter.ToUInt32(idRetrieved, 0);

                                if (entryIdRetrieved == tableRowItem)
                                {
                                    Api.JetBeginTransaction(session);
                                    Api.JetPrepareUpdate(session, tableId, JET_prep.Replace);

                                    if (replacementData != null)
                                    {
                                        Api.JetSetColumn(session, tableId, dataColumnId, replacementData, replacementData.Count(), SetColumnGrbit.None, null);
                                        s = true;
                                    }

                                    Api.JetUpdate(session, tableId);
                                    Api.JetCommitTransaction(session, CommitTransactionGrbit.None);

                                    // Stops after the first match, so later rows with the same id
                                    // are not changed.
                                    break;
                                }
                            }

                        }

                        // Set to Nil after closing so the finally block does not close it a second
                        // time.
                        Api.JetCloseTable(session, tableId);
                        tableId = JET_TABLEID.Nil;
                    }
                }
                finally
                {
                    if (tableId != JET_TABLEID.Nil && !tableId.IsInvalid)
                    {
                        Api.JetCloseTable(session, tableId);
                    }
                    if (dbId != JET_DBID.Nil)
                    {
                        Api.JetCloseDatabase(session, dbId, CloseDatabaseGrbit.None);
                    }
                }
            }
            return s;
        }

        /// <summary>
        /// Deletes rows whose EntryId matches recordsToRemove, walking the table once and the list
        /// once in step: each row is compared only with the current list item, and the list index
        /// moves on only after a match. The list therefore has to be in the order the table is
        /// scanned. Returns true when every item was matched; any exception is logged at Trace
        /// level and gives false.
        /// </summary>
        public bool RemoveTableEntries(string tableName, List<long> recordsToRemove)
        {
            // Counts matched list items and doubles as the index of the next id sought.
            int m = 0;

            using (var session = new Session(_instance))
            {
                JET_DBID dbId = JET_DBID.Nil;
                JET_TABLEID tableId = JET_TABLEID.Nil;

                try
                {

                    Api.OpenDatabase(session, _dbFilename, out dbId, OpenDatabaseGrbit.None);

                    // Sequential without ReadOnly, so the cursor can delete rows.
                    if (Api.TryOpenTable(session, dbId, tableName, OpenTableGrbit.Sequential, out tableId))
                    {
                        var tableColumns = Api.GetColumnDictionary(session, tableId);

                        JET_COLUMNID entryId = tableColumns["EntryId"];

                        if (Api.TryMoveFirst(session, tableId))
                        {
                            // Example with TransactionLimit 100 and 250 matches: commits follow
                            // the 100th and 200th deletes, and the last 50 are committed after the
                            // loop.
                            Transaction t = new Transaction(session);
                            int c = 0;

                            do
                            {
                                long? retrievedEntryId = Api.RetrieveColumnAsInt64(session, tableId, entryId);
                                // An empty list makes this index throw once the table has a row,
                                // so the catch returns false; a table with no rows returns true
                                // instead.
                                long findValue = recordsToRemove[m];

                                // Example: list [5, 9] over rows 3, 5, 7, 9: row 5 matches (m=1),
                                // row 9 matches (m=2), the loop stops and true is returned. With
                                // [9, 5], row 9 matches, no later row holds 5, and false is
                                // returned. A null id never equals a list value.
                                if (retrievedEntryId == findValue)
                                {
                                    Api.JetDelete(session, tableId);
                                    m++;
                                    c++;
                                    if (c >= TransactionLimit)
                                    {
                                        t.Commit(CommitTransactionGrbit.None);
                                        t = new Transaction(session);
                                        c = 0;
                                    }
                                }
                            }
                            while (Api.TryMoveNext(session, tableId) && (m < recordsToRemove.Count));

                            // Commits the deletes made since the last batch commit.
                            if (c > 0)
                            {
                                t.Commit(CommitTransactionGrbit.None);
                            }
                        }

                    }

                    // Also reached when the table is absent: m is then 0, so only an empty list
                    // gives true.
                    return (m >= recordsToRemove.Count);
                }
                catch (Exception e)
                {
                    MitalixLogger.Log(LoggingLevel.Trace, e, string.Format("Remove table entries failed {0}", tableName));
                    return false;
                }
                finally
                {
                    if (tableId != JET_TABLEID.Nil && !tableId.IsInvalid)
                    {
                        Api.JetCloseTable(session, tableId);
                    }
                    if (dbId != JET_DBID.Nil)
                    {
                        Api.JetCloseDatabase(session, dbId, CloseDatabaseGrbit.None);
                    }
                }
            }
        }

        /// <summary>
        /// Same in-step matching as RemoveTableEntries, on ContainerId in the Containers table, so
        /// the list has to follow the table's scan order. Here the catch only logs, and control
        /// falls through to the final return, which gives true only if every item had been matched
        /// before the exception.
        /// </summary>
        public bool RemoveContainerTableEntries(List<long> recordsToRemove)
        {
            int m = 0;

            using (var session = new Session(_instance))
            {
                JET_DBID dbId = JET_DBID.Nil;
                JET_TABLEID tableId = JET_TABLEID.Nil;

                try
                {

                    Api.OpenDatabase(session, _dbFilename, out dbId, OpenDatabaseGrbit.None);

                    if (
                    Api.TryOpenTable(session, dbId, "Containers", OpenTableGrbit.None,
                    out tableId))
                    {
                        var tableColumns = Api.GetColumnDictionary(session, tableId);

                        JET_COLUMNID entryId = tableColumns["ContainerId"];

                        if (Api.TryMoveFirst(session, tableId))
                        {
                            Transaction t = new Transaction(session);
                            int c = 0;

                            do
                            {
                                long? retrievedEntryId = Api.RetrieveColumnAsInt64(session, tableId, entryId);
                                long findValue = recordsToRemove[m];

                                if (retrievedEntryId == findValue)
                                {
                                    Api.JetDelete(session, tableId);
                                    m++;
                                    c++;
                                    if (c >= TransactionLimit)
                                    {
                                        t.Commit(CommitTransactionGrbit.None);
                                        t = new Transaction(session);
                                        c = 0;
                                    }
                                }
                            }
                            while (Api.TryMoveNext(session, tableId) && (m < recordsToRemove.Count));

                            if (c > 0)
                            {
                                t.Commit(CommitTransactionGrbit.None);
                            }
                        }
                    }

                    return (m >= recordsToRemove.Count);
                }
                catch (Exception e)
                {
                    MitalixLogger.Log(LoggingLevel.Trace, e, "Failed to remove container entries");
                }
                finally
                {
                    if (tableId != JET_TABLEID.Nil && !tableId.IsInvalid)
                    {
                        Api.JetCloseTable(session, tableId);
                    }
                    if (dbId != JET_DBID.Nil)
                    {
                        Api.JetCloseDatabase(session, dbId, CloseDatabaseGrbit.None);
                    }
                }
            }

            // Reached after a logged exception; m holds the matches made before it.
            return (m >= recordsToRemove.Count);
        }


        /// <summary>
        /// Deletes every row whose UrlHash, not its EntryId, appears in recordsToRemove; order does
        /// not matter, and several rows may share one hash. The list is searched with Contains for
        /// each row, so the cost grows with rows times list length. Returns true unless an
        /// exception was logged, even when nothing was deleted.
        /// </summary>
        public bool RemoveCookieTableEntries(string cookieTable, List<long> recordsToRemove)
        {
            bool recordsHaveBeenRemoved = false;

            using (var session = new Session(_instance))
            {
                JET_DBID dbId = JET_DBID.Nil;
                JET_TABLEID tableId = JET_TABLEID.Nil;

                try
                {

                    Api.OpenDatabase(session, _dbFilename, out dbId, OpenDatabaseGrbit.None);

                    // Opened with no flags, not ReadOnly, so rows can be deleted.
                    if (Api.TryOpenTable(session, dbId, cookieTable, OpenTableGrbit.None, out tableId))
                    {
                        var tableColumns = Api.GetColumnDictionary(session, tableId);

                        JET_COLUMNID entryId = tableColumns["UrlHash"];

                        if (Api.TryMoveFirst(session, tableId))
                        {
                            Transaction t = new Transaction(session);
                            int c = 0;

                            do
                            {
                                long? retrievedEntryId = Api.RetrieveColumnAsInt64(session, tableId, entryId);

                                // Rows whose UrlHash is null are never deleted.
                                if (retrievedEntryId != null && recordsToRemove.Contains(retrievedEntryId.Value))
                                {
                                    Api.JetDelete(session, tableId);
                                    c++;
                                    if (c >= TransactionLimit)
                                    {
                                        t.Commit(CommitTransactionGrbit.None);
                                        t = new Transaction(session);
                                        c = 0;
                                    }
                                }
                            }
                            while (Api.TryMoveNext(session, tableId));

                            if (c > 0)
                            {
                                t.Commit(CommitTransactionGrbit.None);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    MitalixLogger.Log(LoggingLevel.Trace, e, "Failed to remove container entries");
                    return false;
                }
                finally
                {
                    if (tableId != JET_TABLEID.Nil && !tableId.IsInvalid)
                    {
                        Api.JetCloseTable(session, tableId);
                    }
                    if (dbId != JET_DBID.Nil)
                    {
                        Api.JetCloseDatabase(session, dbId, CloseDatabaseGrbit.None);
                    }
                }

                // Reached only when the try completed, after the finally has run; the catch has
                // already returned false.
                recordsHaveBeenRemoved = true;
            }

            return recordsHaveBeenRemoved;
        }


        /// <summary>
        /// Inverse selection: deletes every row whose AppCacheId is not in appCacheIdsToRetain, so
        /// an empty list removes every row that has an id. Rows with a null AppCacheId are always
        /// kept. Returns true when no exception occurred and false after logging one.
        /// </summary>
        public bool RemoveAppDataTableEntriesExcept(string tableName, List<long> appCacheIdsToRetain)
        {
            using (var session = new Session(_instance))
            {
                JET_DBID dbId = JET_DBID.Nil;
                JET_TABLEID tableId = JET_TABLEID.Nil;

                try
                {

                    Api.OpenDatabase(session, _dbFilename, out dbId, OpenDatabaseGrbit.None);

                    if (
                    Api.TryOpenTable(session, dbId, tableName, OpenTableGrbit.None,
                    out tableId))
                    {
                        var tableColumns = Api.GetColumnDictionary(session, tableId);

                        JET_COLUMNID entryId = tableColumns[APP_ENTRY_ID_COLUMN];

                        if (Api.TryMoveFirst(session, tableId))
                        {
                            Transaction t = new Transaction(session);
                            int c = 0;

                            do
                            {
                                long? retrievedEntryId = Api.RetrieveColumnAsInt64(session, tableId, entryId);

                                if (retrievedEntryId != null && !appCacheIdsToRetain.Contains(retrievedEntryId.Value))
                                {
                                    Api.JetDelete(session, tableId);
                                    c++;
                                    if (c >= TransactionLimit)
                                    {
                                        t.Commit(CommitTransactionGrbit.None);
                                        t = new Transaction(session);
                                        c = 0;
                                    }
                                }
                            }
                            while (Api.TryMoveNext(session, tableId));

                            if (c > 0)
                            {
                                t.Commit(CommitTransactionGrbit.None);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    MitalixLogger.Log(LoggingLevel.Trace, e, "Failed to remove container entries");
                    return false;
                }
                finally
                {
                    if (tableId != JET_TABLEID.Nil && !tableId.IsInvalid)
                    {
                        Api.JetCloseTable(session, tableId);
                    }
                    if (dbId != JET_DBID.Nil)
                    {
                        Api.JetCloseDatabase(session, dbId, CloseDatabaseGrbit.None);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Deletes the named table through the main session when it exists. The read-only open is
        /// only an existence test, and its cursor is closed before JetDeleteTable because a table
        /// still open in the session cannot be deleted. If the delete throws, the transaction is
        /// disposed uncommitted, which rolls it back, and false is returned; a missing table also
        /// gives false.
        /// </summary>
        public bool RemoveTable(string tableName)
        {
            bool success = false;
            JET_TABLEID DelTableId = JET_TABLEID.Nil;

            if (Api.TryOpenTable(_sessionMain, _dbId, tableName, OpenTableGrbit.ReadOnly | OpenTableGrbit.Sequential, out DelTableId))
            {
                Api.JetCloseTable(_sessionMain, DelTableId);

                using (var tx = new Transaction(_sessionMain))
                {
                    try
                    {
                        Api.JetDeleteTable(_sessionMain, _dbId, tableName);
                        tx.Commit(CommitTransactionGrbit.None);
                        success = true;
                    }
                    catch (Exception ex)
                    {
                        MitalixLogger.Log(LoggingLevel.Verbose, ex, string.Format("removing table {0}", tableName));
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Returns the lowercased names of MSysObjects catalog rows of Type 1, the rows ESENT uses
        /// for tables, that start with containNameStart regardless of case. Example: prefix
        /// "Container_" matches "Container_7" and adds "container_7". Uses the main session and
        /// _dbId, so OpenDB must have succeeded.
        /// </summary>
        public List<string> CatalogueGeneralContainers(string containNameStart)
        {
            List<string> names = new List<string>();

            using (var tableId = new Table(_sessionMain, _dbId, MASTER_SYS_OBJECTS, OpenTableGrbit.ReadOnly | OpenTableGrbit.Sequential))
            {
                IDictionary<string, JET_COLUMNID> allContainerColumnsMap = Api.GetColumnDictionary(_sessionMain, tableId);
                JET_COLUMNID typeColumnId = allContainerColumnsMap[MSYS_OBJECTS_TYPE_COLUMN];
                JET_COLUMNID nameColumnId = allContainerColumnsMap[NAME_COLUMN];

                if (Api.TryMoveFirst(_sessionMain, tableId))
                {
                    Api.MoveBeforeFirst(_sessionMain, tableId);

                    while (Api.TryMoveNext(_sessionMain, tableId))
                    {
                        // A null Type does not equal 1, so such rows are skipped.
                        if (Api.RetrieveColumnAsInt16(_sessionMain, tableId, typeColumnId) == 1)
                        {
                            string nam = GetTextStringColumn(tableId, _sessionMain, nameColumnId).ToLower();

                            if (nam.StartsWith(containNameStart.ToLower()))
                            {
                                names.Add(nam);
                            }
                        }
                    }
                }
            }

            return names;
        }

        /// <summary>
        /// Converts a FILETIME tick count, 100-nanosecond units since the FILETIME epoch, into a
        /// UTC DateTime. Negative values, and values past DateTime's maximum, throw in
        /// FromFileTimeUtc and are replaced by the fixed fallback date built on the first line.
        /// Example: 0 gives the FILETIME epoch itself, while -1 gives the fallback.
        /// </summary>
        protected DateTime ConvertDateTime(long dateTimeToConvert)
        {
            DateTime converteDateTime = new DateTime(2000, 1, 1);

            try
            {
                converteDateTime = DateTime.FromFileTimeUtc(dateTimeToConvert);
            }
            catch
            {
                converteDateTime = new DateTime(2000, 1, 1);
            }

            return converteDateTime;
        }

        /// <summary>
        /// Decodes the column bytes as UTF-16 little-endian and drops trailing NUL characters so a
        /// stored terminator does not end up in the string. A null column gives an empty string.
        /// Example: bytes 61 00 62 00 00 00 give "ab".
        /// </summary>
        private string GetUnicodeStringColumn(JET_TABLEID table, Session sessionId, JET_COLUMNID columnId)
        {
            string returnString = "";
            byte[] retrievedVar = Api.RetrieveColumn(sessionId, table, columnId);

            if (retrievedVar != null)
                returnString = Encoding.Unicode.GetString(retrievedVar).TrimEnd('\0');

            return returnString;
        }

        /// <summary>
        /// Picks the decoding from the second byte: a zero there matches the high byte of a UTF-16
        /// character in the ASCII range, so the bytes are decoded as UTF-16, and otherwise as
        /// ASCII, where bytes above 127 become '?'. Example: 61 00 62 00 gives "ab" as UTF-16, 61
        /// 62 gives "ab" as ASCII, and a single byte always goes to ASCII. Trailing NULs are
        /// trimmed either way.
        /// </summary>
        private string GetTextStringColumn(JET_TABLEID table, Session sessionId, JET_COLUMNID columnId)
        {
            string returnString = "";
            byte[] retrievedVar = Api.RetrieveColumn(sessionId, table, columnId);

            if (retrievedVar != null)
            {
                if (retrievedVar.Length > 1 && retrievedVar[1] == '\0')
                {
                    returnString = Encoding.Unicode.GetString(retrievedVar).TrimEnd('\0');
                }
                else
                {
                    returnString = Encoding.ASCII.GetString(retrievedVar).TrimEnd('\0');
                }
            }

            return returnString;
        }


        /// <summary>
        /// Writes a compacted copy of the database to outputFile. The main handle is closed and the
        /// file detached first. Up to five attempts follow, each attaching, compacting and
        /// detaching, with a one-second pause after any failure, whose message goes into
        /// CompactionError. Afterwards the file is detached and _dbId is Nil, so the main-session
        /// methods have no handle, and the result is true only if one attempt finished.
        /// </summary>
        public bool CompactDB(string outputFile)
        {
            bool success = false;

            if (_dbId != JET_DBID.Nil)
            {
                Api.JetCloseDatabase(_sessionMain, _dbId, CloseDatabaseGrbit.None);
                _dbId = JET_DBID.Nil;
            }

            try
            {
                // A failure here is only logged at Verbose level, and the compaction attempts
                // still go ahead.
                Api.JetDetachDatabase(_sessionMain, _dbFilename);
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.Verbose, ex, "Compaction issue to be ignored");
            }

            for (int retryCount = 0; retryCount < 5; retryCount++)
            {
                try
                {
                    Api.JetAttachDatabase(_sessionMain, _dbFilename, AttachDatabaseGrbit.DeleteCorruptIndexes);
                    Api.JetCompact(_sessionMain, _dbFilename, outputFile, null, null, CompactGrbit.None);
                    Api.JetDetachDatabase(_sessionMain, _dbFilename);

                    success = true;
                }
                catch (Exception ex)
                {
                    CompactionError = ex.Message;
                    System.Threading.Thread.Sleep(1000);
                    continue;
                }
                // Reached only after an attempt succeeds, which ends the retries; a failed attempt
                // goes through continue to the next one instead.
                break;
            }

            return success;
        }

    }
}
