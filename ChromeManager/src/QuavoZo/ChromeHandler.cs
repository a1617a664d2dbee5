/*
 * Finds a Chrome profile, then either measures or cleans its history, cookie, top-sites and
 * favicon databases, caches, plug-in folders, temp and dump files, DOM storage and extensions.
 * Each step is gated by a flag on the processing options. Paths come from registry policy values,
 * checked machine first and then user, with Chrome's ${...} placeholders and environment variables
 * expanded and home shares resolved. AnalyseChrome only adds sizes to the shared
 * DataCounters.overallDataCounters as overall totals. ProcessChrome records the same kinds of
 * sizes as removals and, when removeFiles is set, deletes through FileManager, ChromeCleaner and
 * the database cleaner classes. When third-party cookie cleaning is on, history cleaning reads the
 * cookie retention period first, and ChromeResetSupporting follows every history pass.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.Win32;
using LorlaTro;
using MitalixLogging;
using LorlaTro.JSONHelper;
using QuavoZo.Extensions;

namespace QuavoZo
{
    /// <summary>
    /// Holds no profile state between calls apart from the home-path resolver, so each public
    /// method works out its own paths from the registry or from its arguments.
    /// </summary>
    public class ChromeHandler
    {
        /// <summary>
        /// The explicit numbers matter because ProcessChrome casts the integer setting
        /// chromeRemoveExtensionType straight to this enum. Renumbering a member would change which
        /// removal mode a stored setting selects.
        /// </summary>
        private enum ChromeExtensionRemoveOptions
        {
            RemoveBlacklistedExtensions = 0,
            RemoveNonWhitelistedExtensions = 1,
            RemoveAllExtensions = 2
        }
        
        /// <summary>
        /// Used by every path-building method to turn a home-share form of a path into a usable
        /// location before or after environment expansion. Protected, so derived handlers can
        /// replace it.
        /// </summary>
        protected MitalixHomePath _homePathresolver = new MitalixHomePath();

        /// <summary>
        /// Fallback user data root, used when neither registry hive supplies UserDataDir. It still
        /// holds %userprofile%, which ExpandChomeVars expands later. Virtual, so a derived class
        /// can point at a different default.
        /// </summary>
        public virtual string CHROME_SOURCE_FOLDER
        {
            get
            {
                return @"%userprofile%\AppData\Local\Google\Chrome\User Data";
            }
        }

        /// <summary>
        /// Registry subkey read under both HKEY_LOCAL_MACHINE and HKEY_CURRENT_USER by
        /// GetRegistryValue. Virtual, so a derived class can read policy from another key.
        /// </summary>
        public virtual string PolicyKey
        {
            get
            {
                return @"SOFTWARE\POLICIES\GOOGLE\CHROME";
            }
        }

        /// <summary>
        /// Convenience entry point that resolves the profile from registry policy and runs the full
        /// cleaning pass with removeFiles set to true, so files are really deleted.
        /// </summary>
        public bool ProcessChrome(MitalixProcessingOptions processingInfo)
        {
            // Index 0 is the user data root and index 1 the disk cache root, in the order
            // ResolveChromeEntries builds the array.
            string[] chromePathArray = this.ResolveChromeEntries();

            // The databases live in the Default profile folder, so the DB path gets "\default"
            // while the user data path below does not. The methods that take userDataLocation add
            // "\Default" themselves where they need it.
            string expandedDBPath = Environment.ExpandEnvironmentVariables(chromePathArray[0] + "\\default");
            string expandedUserDataPath = Environment.ExpandEnvironmentVariables(chromePathArray[0]);
            // The disk cache root also gets the profile folder appended, so "Cache" and "Media
            // Cache" are looked up under <disk cache>\default.
            string expandedDiskCachePath = Environment.ExpandEnvironmentVariables(chromePathArray[1] + "\\default");

            return ProcessChrome(expandedDBPath, expandedUserDataPath, expandedDiskCachePath, processingInfo, true);
        }

        /// <summary>
        /// Returns lower-cased, fully expanded paths. For example, a UserDataDir policy of
        /// "${local_app_data}\Chrome" becomes "%LOCALAPPDATA%\chrome" and then the expanded local
        /// app-data folder plus "\chrome", before home-share resolution.
        /// </summary>
        public string[] ResolveChromeEntries()
        {
            string userDataLocationString = GetRegistryValue("UserDataDir", CHROME_SOURCE_FOLDER).ToLower();
            // The disk cache default is the user data string, still unexpanded. Without a
            // DiskCacheDir policy the cache root is the same folder as the user data root.
            string diskCacheLocationString = GetRegistryValue("DiskCacheDir", userDataLocationString).ToLower();

            // Placeholders and environment variables must be expanded before ResolveHomeShare sees
            // the string. Each entry is resolved on its own, so a policy on only one of the two
            // values still works.
            userDataLocationString = _homePathresolver.ResolveHomeShare(ExpandChomeVars(userDataLocationString));
            diskCacheLocationString = _homePathresolver.ResolveHomeShare(ExpandChomeVars(diskCacheLocationString));

            return new[] { userDataLocationString, diskCacheLocationString };
        }

        /// <summary>
        /// Precedence is: a machine policy value if present; otherwise, if the user policy key
        /// exists, its value or the default; otherwise the default. A machine key that exists
        /// without this value falls through to the user hive rather than returning the default.
        /// </summary>
        protected string GetRegistryValue(string name, string defaultString)
        {
            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(this.PolicyKey))
            {
                // GetValue is checked for null first, so an existing machine key without this
                // particular value does not hide a user-level setting.
                if (registryKey != null && registryKey.GetValue(name) != null)
                {
                    return registryKey.GetValue(name, defaultString).ToString();
                }
            }
            // Reached only when the machine hive gave nothing. Here the key existing is enough,
            // and a missing value yields defaultString through GetValue's default argument.
            using (RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(this.PolicyKey))
            {
                if (registryKey != null)
                {
                    return registryKey.GetValue(name, defaultString).ToString();
                }
            }
            // Neither hive has the policy key, so the built-in default is used, for example
            // CHROME_SOURCE_FOLDER for UserDataDir.
            return defaultString;
        }

        /// <summary>
        /// Maps Chrome's ${...} path placeholders onto Windows environment variables and then
        /// expands them in one pass.
        /// </summary>
        public string ExpandChomeVars(string sourceString)
        {
            // The input is lower-cased first, so placeholders match whatever case they were
            // written in, and the whole result, including untouched parts, comes back lower case.
            // ${documents} has no environment variable, so it is replaced directly with the
            // Personal folder path. Unknown placeholders stay as literal text.
            return Environment.ExpandEnvironmentVariables(sourceString.ToLower()
                .Replace("${user_name}", "%USERNAME%")
                .Replace("${machine_name}", "%COMPUTERNAME%")
                .Replace("${local_app_data}", "%LOCALAPPDATA%")
                .Replace("${roaming_app_data}", "%APPDATA%")
                .Replace("${profile}", "%USERPROFILE%")
                .Replace("${global_app_data}", "%PROGRAMDATA%")
                .Replace("${program_files}", "%PROGRAMFILES%")
                .Replace("${client_name}", "%CLIENTNAME%")
                .Replace("${session_name}", "%SESSIONNAME%")
                .Replace("${documents}", Environment.GetFolderPath(Environment.SpecialFolder.Personal)));
        }

        /// <summary>
        /// Dry-run counterpart of ProcessChrome. It only logs and adds sizes to the counters as
        /// OverallTotal entries, never deletes, and returns true whatever it finds.
        /// </summary>
        public bool AnalyseChrome(string dbLocationUnresolved, string userDataLocationUnresolved, string diskCacheLocationUnresolved, MitalixProcessingOptions processingOptions)
        {
            MitalixLogger.Log(LoggingLevel.Auditing, "Analysing Chrome");

            // Unlike the ProcessChrome overload, each argument here is home-share resolved, and
            // "\default" is appended to all three, including the user data path.
            string expandedDBPath = Environment.ExpandEnvironmentVariables(_homePathresolver.ResolveHomeShare(dbLocationUnresolved) + "\\default");
            string expandedUserDataPath = Environment.ExpandEnvironmentVariables(_homePathresolver.ResolveHomeShare(userDataLocationUnresolved) + "\\default");
            string expandedDiskCachePath = Environment.ExpandEnvironmentVariables(_homePathresolver.ResolveHomeShare(diskCacheLocationUnresolved) + "\\default");

            // FileManager is disposable and supplies the instance GetDirectorySize used below.
            // File sizes go through its static GetFileSize.
            using (FileManager fileManager = new FileManager())
            {
                // The time of day is dropped, so date comparisons inside the cleaners work from
                // midnight of the given day.
                var todayDate = new DateTime(processingOptions.todayDate.Year, processingOptions.todayDate.Month,
                    processingOptions.todayDate.Day);

                // History analysis covers three databases: the history DB through
                // ChromeHistoryCleaner, then raw sizes of the history, top sites and favicons
                // files.
                if (processingOptions.chromeHistory)
                {
                    using (
                        ChromeHistoryCleaner historyFileHandler = new ChromeHistoryCleaner(expandedDBPath))
                    {
                        // An inaccessible database, for example one locked or missing, is skipped
                        // silently apart from not logging. The file-size accounting below still
                        // runs for any file that exists.
                        if (historyFileHandler.IsDBAccessible())
                        {
                            MitalixLogger.Log(LoggingLevel.Normal, "Analysing Chrome history DB");
                            historyFileHandler.AnalyseDetails(todayDate,
                                    processingOptions.chromeHistoryCount);
                        }
                    }

                    string historyFileTemp = string.Format("{0}\\history", expandedDBPath);
                    historyFileTemp = Environment.ExpandEnvironmentVariables(historyFileTemp);
                    MitalixLogger.Log(LoggingLevel.Verbose, string.Format("history DB {0}", historyFileTemp));
                    if (File.Exists(historyFileTemp))
                    {
                        var uncompressedSize = FileManager.GetFileSize(historyFileTemp);
                        // The compressed size is passed as 0, so during analysis each file counts
                        // only toward the uncompressed total.
                        DataCounters.overallDataCounters.UpdateCompressionStats(DbType.Chrome, uncompressedSize, 0);
                    }

                    MitalixLogger.Log(LoggingLevel.Normal, "Analysing Chrome Top Sites DB");
                    historyFileTemp = string.Format("{0}\\top sites", expandedDBPath);
                    historyFileTemp = Environment.ExpandEnvironmentVariables(historyFileTemp);
                    MitalixLogger.Log(LoggingLevel.Verbose, string.Format("Top Sites DB {0}", historyFileTemp));
                    if (File.Exists(historyFileTemp))
                    {
                        var uncompressedSize = FileManager.GetFileSize(historyFileTemp);
                        DataCounters.overallDataCounters.UpdateCompressionStats(DbType.Chrome, uncompressedSize, 0);
                    }

                    MitalixLogger.Log(LoggingLevel.Normal, "Analysing Chrome FavIcons DB");
                    historyFileTemp = string.Format("{0}\\favicons", expandedDBPath);
                    historyFileTemp = Environment.ExpandEnvironmentVariables(historyFileTemp);
                    MitalixLogger.Log(LoggingLevel.Verbose, string.Format("FavIcons DB {0}", historyFileTemp));
                    if (File.Exists(historyFileTemp))
                    {
                        var uncompressedSize = FileManager.GetFileSize(historyFileTemp);
                        DataCounters.overallDataCounters.UpdateCompressionStats(DbType.Chrome, uncompressedSize, 0);
                    }
                }

                // Cookie analysis passes the count, expiry and third-party settings to the
                // cleaner, then adds the raw cookies file size to the compression statistics the
                // same way the history files are counted.
                if (processingOptions.chromeCookies)
                {
                    MitalixLogger.Log(LoggingLevel.Auditing, "Analysing Chrome cookies");

                    using (
                        ChromeCookieCleaner cookieFileHandler = new ChromeCookieCleaner(expandedDBPath))
                    {
                        if (cookieFileHandler.IsDBAccessible())
                        {
                            MitalixLogger.Log(LoggingLevel.Normal, "Analysing Chrome cookies DB");
                            cookieFileHandler.AnalyseDetails(todayDate,
                                processingOptions.chromeCookiesCount,
                                processingOptions.chromeCookiesExpired,
                                processingOptions.chromeCookiesThirdParty,
                                processingOptions.chromeCookiesThirdPartyType, 
                                processingOptions.chromeCookieThirdPartyNames
                                );
                        }
                    }

                    string cookiesFile = string.Format("{0}\\cookies", expandedDBPath);
                    cookiesFile = Environment.ExpandEnvironmentVariables(cookiesFile);
                    MitalixLogger.Log(LoggingLevel.Verbose, string.Format("cookies DB {0}", cookiesFile));
                    if (File.Exists(cookiesFile))
                    {
                        var uncompressedSize = FileManager.GetFileSize(cookiesFile);
                        DataCounters.overallDataCounters.UpdateCompressionStats(DbType.Chrome, uncompressedSize, 0);
                    }
                }

                // Both the Cache and Media Cache folders under the disk cache profile path add
                // their total size to the ChromeTemp bucket.
                if (processingOptions.chromeRemoveTempData)
                {
                    MitalixLogger.Log(LoggingLevel.Auditing, "Analysing Chrome temp data");
                    string directory = string.Format("{0}\\Cache", expandedDiskCachePath);
                    directory = Environment.ExpandEnvironmentVariables(directory);
                    MitalixLogger.Log(LoggingLevel.Verbose, string.Format("Temp folder {0}", directory));
                    if (Directory.Exists(directory))
                    {
                        var uncompressedSize = fileManager.GetDirectorySize(directory);
                        DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.ChromeTemp, DataEntryUpdateType.OverallTotal,
                            uncompressedSize);
                    }

                    MitalixLogger.Log(LoggingLevel.Auditing, "Analysing Chrome temp media data");
                    directory = string.Format("{0}\\Media Cache", expandedDiskCachePath);
                    directory = Environment.ExpandEnvironmentVariables(directory);
                    MitalixLogger.Log(LoggingLevel.Verbose, string.Format("Media folder {0}", directory));
                    if (Directory.Exists(directory))
                    {
                        var uncompressedSize = fileManager.GetDirectorySize(directory);
                        DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.ChromeTemp, DataEntryUpdateType.OverallTotal,
                            uncompressedSize);
                    }
                }

                // Only files directly inside Local Storage are counted. EnumerateFiles without a
                // search option does not recurse.
                if (processingOptions.chromeRemoveDOMData)
                {
                    MitalixLogger.Log(LoggingLevel.Auditing, "Analysing Chrome DOM data");
                    string directory = string.Format("{0}\\Local Storage", expandedUserDataPath);
                    directory = Environment.ExpandEnvironmentVariables(directory);
                    MitalixLogger.Log(LoggingLevel.Verbose, string.Format("DOM folder {0}", directory));
                    if (Directory.Exists(directory))
                    {
                        foreach (string file in Directory.EnumerateFiles(directory))
                        {
                            MitalixLogger.Log(LoggingLevel.Normal, string.Format("DOM folder check file {0}", file));
                            // Storage files whose names contain "chrome-extension_" belong to
                            // extensions and are left out of the DOM total. ProcessChrome applies
                            // the same test before deleting.
                            if (!file.ToLower().Contains("chrome-extension_"))
                            {
                                var uncompressedSize = FileManager.GetFileSize(file);
                                DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.ChromeDOM, DataEntryUpdateType.OverallTotal,
                                    uncompressedSize);
                            }
                        }
                    }
                }
                
                // This and the following folder checks use the raw userDataLocationUnresolved with
                // environment expansion only, without home-share resolution or a "\default"
                // suffix, so they look at folders in the user data root.
                if (processingOptions.chromeRemovePepperFlash)
                {
                    MitalixLogger.Log(LoggingLevel.Auditing, "Analysing Chrome PepperFlash data");
                    string directory =
                        Environment.ExpandEnvironmentVariables(string.Format("{0}\\PepperFlash",
                            userDataLocationUnresolved));
                    MitalixLogger.Log(LoggingLevel.Verbose, string.Format("PepperFlash folder {0}", directory));
                    if (Directory.Exists(directory))
                    {
                        var uncompressedSize = fileManager.GetDirectorySize(directory);
                        DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.ChromeTemp, DataEntryUpdateType.OverallTotal,
                            uncompressedSize);
                    }
                }

                if (processingOptions.chromeRemovePNACL)
                {
                    MitalixLogger.Log(LoggingLevel.Auditing, "Analysing Chrome PNACL data");
                    // PNACL is checked under the user data root and counted in the same ChromeTemp
                    // bucket as the caches.
                    string directory = Environment.ExpandEnvironmentVariables(string.Format("{0}\\PNACL", userDataLocationUnresolved));
                    MitalixLogger.Log(LoggingLevel.Verbose, string.Format("PNACL folder {0}", directory));
                    if (Directory.Exists(directory))
                    {
                        var uncompressedSize = fileManager.GetDirectorySize(directory);
                        DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.ChromeTemp, DataEntryUpdateType.OverallTotal,
                            uncompressedSize);
                    }
                }

                // Scans the whole user data tree for .tmp and .dmp files. Each match adds its size
                // to ChromeTemp, one counter update per file.
                if (processingOptions.chromeRemoveTempAndDumpFiles)
                {
                    MitalixLogger.Log(LoggingLevel.Auditing, "Analysing Chrome Temp and Dump data");
                    string directory = Environment.ExpandEnvironmentVariables(userDataLocationUnresolved);
                    MitalixLogger.Log(LoggingLevel.Verbose, string.Format("Root directory folder {0}", directory));
                    if (Directory.Exists(directory))
                    {
                        var fileSystem = new FileSystem();

                        // GetFiles with AllDirectories walks every subfolder. A folder that cannot
                        // be read makes the call throw, and nothing here catches that.
                        fileSystem.Directory.GetFiles(directory, "*.tmp", SearchOption.AllDirectories).ToList()
                            .ForEach(x => 
                            { 
                                var uncompressedSize = FileManager.GetFileSize(x);
                                DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.ChromeTemp, DataEntryUpdateType.OverallTotal, uncompressedSize);
                            });

                        fileSystem.Directory.GetFiles(directory, "*.dmp", SearchOption.AllDirectories).ToList()
                            .ForEach(x =>
                            {
                                var uncompressedSize = FileManager.GetFileSize(x);
                                DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.ChromeTemp, DataEntryUpdateType.OverallTotal, uncompressedSize);
                            });
                    }
                }

                // Extensions are measured as one folder under default\Extensions, whichever
                // removal mode is configured. The blacklist and whitelist filtering that
                // ProcessChrome applies plays no part in the analysis figure.
                if (processingOptions.chromeRemoveExtensions)
                {
                    MitalixLogger.Log(LoggingLevel.Auditing, "Analysing Chrome Extensions");
                    string chromeExtensionsFolder = Environment.ExpandEnvironmentVariables(string.Format("{0}\\default\\Extensions", userDataLocationUnresolved));
                    MitalixLogger.Log(LoggingLevel.Verbose, string.Format("Chrome extension root folder {0}", chromeExtensionsFolder));
                    IFileSystem fileSystem = new FileSystem();
                    if (fileSystem.Directory.Exists(chromeExtensionsFolder))
                    {
                        var uncompressedSize = fileManager.GetDirectorySize(chromeExtensionsFolder);
                        DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.ChromeTemp, DataEntryUpdateType.OverallTotal, uncompressedSize);
                    }
                }
            }

            // The result does not reflect whether any database or folder was found.
            return true;
        }

        /// <summary>
        /// Main cleaning pass. status becomes true when a step finds its database or folder and
        /// false when a deletion reports failure. Later steps can set it back to true, so the value
        /// returned reflects the last step that changed it. With removeFiles false, counters are
        /// still updated as removals but only the database cleaners act.
        /// </summary>
        public bool ProcessChrome(string dbLocation, string userDataLocation, string diskCacheLocation, MitalixProcessingOptions processingDetails, bool removeFiles = false)
        {
            // One file-system abstraction is shared by all the extension helpers built below, so
            // they all see the same file system.
            IFileSystem fileSystem = new FileSystem();
            var mitalixFileSystem = new MitalixFileSystem(fileSystem);
            // Extension helpers are rooted at the Default profile folder under the user data path
            // passed in.
            var chromeExtensionLocation = string.Format("{0}\\Default", userDataLocation);
            
            var chromeExtensionDetail = new ChromeExtensionDetail(fileSystem);
            var chromeExtensionHelper = new ChromeExtensionHelper(fileSystem, chromeExtensionDetail);
            var jsonHelper = new JSONHelper(fileSystem);
            var chromeExtensionCleaner = new ChromeExtensionCleaner(fileSystem, chromeExtensionHelper, jsonHelper, mitalixFileSystem, chromeExtensionLocation);
            // ChromeCleaner is used for every folder and file deletion below and for all extension
            // removal, through the extension cleaner wired in above.
            ChromeCleaner chromeCleaner = new ChromeCleaner(mitalixFileSystem, chromeExtensionCleaner);

            var status = false;

            // Truncated to midnight, as in AnalyseChrome, before it is handed to the history and
            // cookie cleaners.
            var todayDate = new DateTime(processingDetails.todayDate.Year, processingDetails.todayDate.Month,
                        processingDetails.todayDate.Day);

            // Chrome itself
            using (FileManager fileManager = new FileManager())
            {
                // Full history cleaning when history is enabled. Otherwise, if a history blacklist
                // is enabled, a blacklist-only pass runs. Both branches end with
                // ChromeResetSupporting.
                if (processingDetails.chromeHistory)
                {
                    // -1 is passed on when no cookie retention period is read, which happens
                    // unless cookie and third-party cookie cleaning are both on and the cookie DB
                    // opens.
                    int cookieRetentionDays = -1;
                    if (processingDetails.chromeCookies && processingDetails.chromeCookiesThirdParty)
                    {
                        MitalixLogger.Log(LoggingLevel.Auditing, "Getting Chrome Cookie retention length to ensure history retains that minimum");
                        using (ChromeCookieCleaner cookieFileHandler = new ChromeCookieCleaner(dbLocation))
                        {
                            if (cookieFileHandler.IsDBAccessible())
                            {
                                // The cookie DB is opened and closed here only to read this
                                // period, before the history DB is opened below.
                                cookieRetentionDays = cookieFileHandler.GetCookieRetentionPeriod(
                                        processingDetails.chromeCookiesCount,
                                        processingDetails.chromeCookieCountActiveDays,
                                        todayDate);
                            }
                        }
                    }

                    MitalixLogger.Log(LoggingLevel.Auditing, "Processing Chrome history");
                    using (ChromeHistoryCleaner historyFileHandler = new ChromeHistoryCleaner(dbLocation))
                    {
                        if (historyFileHandler.IsDBAccessible())
                        {
                            status = true;
                            MitalixLogger.Log(LoggingLevel.Normal, "Processing Chrome history DB");
                            // Keep and block lists are passed only when their own flags are set;
                            // otherwise the cleaner gets null. The active-days flag is forwarded
                            // only when the history count is zero or more, so a count of -1 always
                            // pairs with false.
                            historyFileHandler.ClearHistory(processingDetails.chromeHistoryCount, cookieRetentionDays,
                                    processingDetails.chromeHistoryCount > -1 ? processingDetails.chromeHistoryCountActiveDays : false,
                                    todayDate,
                                    processingDetails.keySiteRetentionHistory ? processingDetails.keySiteRetentionList : null,
                                    processingDetails.blackListHistory ? processingDetails.blackListSiteList : null,
                                    processingDetails.chromeDataCollectionRequired,
                                    false,
                                    processingDetails.chromeDataCollectionPath,
                                    processingDetails.chromeDataCollectionAnon,
                                    processingDetails.chromeAzureDataCollection,
                                    processingDetails.logonTime,
                                    processingDetails.sessionGuid);
                            // Compression runs after clearing, on the same open handle, and
                            // receives the audit-only flag.
                            if (processingDetails.compressData)
                            {
                                historyFileHandler.CompressDB(processingDetails.IsAuditOnlyMode);
                            }
                        }
                    }
                    // Top sites and favicons are reset after the history handle has been disposed,
                    // whether or not the history DB was accessible.
                    ChromeResetSupporting(dbLocation, processingDetails.compressData, processingDetails.IsAuditOnlyMode);
                }
                else if (processingDetails.blackListHistory)
                {
                    // Blacklist-only history pass. It passes fixed values (999999 as the count, -1
                    // retention, no active-days, no keep list) in place of the configured ones,
                    // with the blacklist as the only site list.
                    MitalixLogger.Log(LoggingLevel.Auditing, "Processing Chrome history black list");
                    using (ChromeHistoryCleaner historyFileHandler = new ChromeHistoryCleaner(dbLocation))
                    {
                        if (historyFileHandler.IsDBAccessible())
                        {
                            status = true;
                            MitalixLogger.Log(LoggingLevel.Normal, "Processing Chrome history DB");
                            // The conditional on blackListHistory always picks the blacklist here,
                            // because this branch runs only when that flag is true.
                            historyFileHandler.ClearHistory(999999, -1, false,
                                    todayDate,
                                    null,
                                    processingDetails.blackListHistory ? processingDetails.blackListSiteList : null,
                                    processingDetails.chromeDataCollectionRequired,
                                    false,
                                    processingDetails.chromeDataCollectionPath,
                                    processingDetails.chromeDataCollectionAnon,
                                    processingDetails.chromeAzureDataCollection,
                                    processingDetails.logonTime,
                                    processingDetails.sessionGuid);
                            if (processingDetails.compressData)
                            {
                                historyFileHandler.CompressDB(processingDetails.IsAuditOnlyMode);
                            }
                        }
                    }
                    // Even the blacklist-only pass clears top sites and favicons, unless in audit
                    // mode.
                    ChromeResetSupporting(dbLocation, processingDetails.compressData, processingDetails.IsAuditOnlyMode);
                }

                // Cookie cleaning has the same two shapes as history: a full pass with all
                // configured limits, or a blacklist-only pass.
                if (processingDetails.chromeCookies)
                {
                    MitalixLogger.Log(LoggingLevel.Auditing, "Processing Chrome cookies");
                    using (ChromeCookieCleaner cookieFileHandler = new ChromeCookieCleaner(dbLocation))
                    {
                        if (cookieFileHandler.IsDBAccessible())
                        {
                            status = true;
                            MitalixLogger.Log(LoggingLevel.Normal, "Processing Chrome cookies DB");
                            // Keep-list and blacklist are gated by the cookie-specific flags, not
                            // the history ones, so the same site lists can apply to one store and
                            // not the other.
                            cookieFileHandler.ClearCookies(processingDetails.chromeCookiesCount,
                                    processingDetails.chromeCookieCountActiveDays,
                                    processingDetails.chromeCookiesExpired,
                                    processingDetails.chromeCookiesThirdParty,
                                    processingDetails.chromeCookiesThirdPartyType,
                                    todayDate,
                                    processingDetails.keySiteRetentionCookies ? 
                                        processingDetails.keySiteRetentionList : null,
                                    processingDetails.blackListCookies ? processingDetails.blackListSiteList : null,
                                    processingDetails.chromeCookieThirdPartyNames,
                                    processingDetails.chromeDataCollectionRequired,
                                    false,
                                    processingDetails.chromeDataCollectionPath,
                                    processingDetails.chromeDataCollectionAnon,
                                    processingDetails.chromeAzureDataCollection,
                                    processingDetails.logonTime,
                                    processingDetails.sessionGuid);
                            if (processingDetails.compressData)
                            {
                                cookieFileHandler.CompressDB(processingDetails.IsAuditOnlyMode);
                            }
                        }
                    }
                }
                else if (processingDetails.blackListCookies)
                {
                    // Blacklist-only cookie pass with a fixed count of 99999 and the active-days
                    // and expired options forced off. The third-party settings are still passed
                    // through as configured.
                    MitalixLogger.Log(LoggingLevel.Auditing, "Processing Chrome cookies black list");
                    using (ChromeCookieCleaner cookieFileHandler = new ChromeCookieCleaner(dbLocation))
                    {
                        if (cookieFileHandler.IsDBAccessible())
                        {
                            status = true;
                            MitalixLogger.Log(LoggingLevel.Normal, "Processing Chrome cookies DB");
                            cookieFileHandler.ClearCookies(99999,
                                    false,
                                    false,
                                    processingDetails.chromeCookiesThirdParty,
                                    processingDetails.chromeCookiesThirdPartyType,
                                    todayDate,
                                    null,
                                    processingDetails.blackListCookies ? processingDetails.blackListSiteList : null,
                                    processingDetails.chromeCookieThirdPartyNames,
                                    processingDetails.chromeDataCollectionRequired,
                                    false,
                                    processingDetails.chromeDataCollectionPath,
                                    processingDetails.chromeDataCollectionAnon,
                                    processingDetails.chromeAzureDataCollection,
                                    processingDetails.logonTime,
                                    processingDetails.sessionGuid);
                            if (processingDetails.compressData)
                            {
                                cookieFileHandler.CompressDB(processingDetails.IsAuditOnlyMode);
                            }
                        }
                    }
                }
                
                // Cache sizes are booked as removals even when removeFiles is false, so the
                // counters show what a real run would free.
                if (processingDetails.chromeRemoveTempData)
                {
                    MitalixLogger.Log(LoggingLevel.Auditing, "Processing Chrome temp data");
                    string directory = string.Format("{0}\\Cache", diskCacheLocation);
                    directory = Environment.ExpandEnvironmentVariables(directory);
                    MitalixLogger.Log(LoggingLevel.Verbose, string.Format("Temp folder {0}", directory));
                    if (Directory.Exists(directory))
                    {
                        status = true;
                        var uncompressedSize = fileManager.GetDirectorySize(directory);
                        // The size is read before any deletion, because after RemoveFolder there
                        // would be nothing left to measure.
                        DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.ChromeTemp, DataEntryUpdateType.ActionRemove,
                            uncompressedSize);
                        if (removeFiles)
                        {
                            fileManager.RemoveFolder(directory, true, true);
                        }
                    }
                }
                
                // Same flag as the block above, so Media Cache is always handled together with
                // Cache.
                if (processingDetails.chromeRemoveTempData)
                {
                    MitalixLogger.Log(LoggingLevel.Auditing, "Processing Chrome temp media data");
                    string directory = string.Format("{0}\\Media Cache", diskCacheLocation);
                    directory = Environment.ExpandEnvironmentVariables(directory);
                    MitalixLogger.Log(LoggingLevel.Verbose, string.Format("Media folder {0}", directory));
                    if (Directory.Exists(directory))
                    {
                        status = true;
                        var uncompressedSize = fileManager.GetDirectorySize(directory);
                        DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.ChromeTemp, DataEntryUpdateType.ActionRemove,
                            uncompressedSize);
                        if (removeFiles)
                        {
                            fileManager.RemoveFolder(directory, true, true);
                        }
                    }
                }

                // Application Cache and Cache are removed through ChromeCleaner. This step runs
                // only when removeFiles is true and books no counter updates.
                if (processingDetails.chromeRemoveTempCachedFiles && removeFiles)
                {
                    MitalixLogger.Log(LoggingLevel.Auditing, "Processing Chrome temporary cache data");

                    string applicationCacheDirectory = Environment.ExpandEnvironmentVariables(string.Format("{0}\\Application Cache", diskCacheLocation));
                    string cacheDirectory = Environment.ExpandEnvironmentVariables(string.Format("{0}\\Cache", diskCacheLocation));

                    MitalixLogger.Log(LoggingLevel.Verbose, string.Format("Deleting folder: {0}", applicationCacheDirectory));
                    MitalixLogger.Log(LoggingLevel.Verbose, string.Format("Deleting folder: {0}", cacheDirectory));
                    // The single | operator makes both deletions run even when the first one
                    // fails. With || the Cache folder would be skipped after an Application Cache
                    // failure.
                    if (!chromeCleaner.DeleteDirectory(applicationCacheDirectory, true)
                        | !chromeCleaner.DeleteDirectory(cacheDirectory, true))
                    {
                        MitalixLogger.Log(LoggingLevel.Error, "Failed cleaning up the temporary cache data");
                        status = false;
                    }
                }

                // PepperFlash is deleted from the user data root with no size accounting. A failed
                // delete sets status to false and logs only the folder name beforehand.
                if (processingDetails.chromeRemovePepperFlash && removeFiles)
                {
                    MitalixLogger.Log(LoggingLevel.Auditing, "Processing Chrome PepperFlash");

                    string directory = Environment.ExpandEnvironmentVariables(
                        string.Format("{0}\\PepperFlash", userDataLocation));

                    MitalixLogger.Log(LoggingLevel.Verbose, string.Format("Deleting folder: {0}", directory));
                    if (!chromeCleaner.DeleteDirectory(directory, true))
                    {
                        status = false;
                    }
                }

                if (processingDetails.chromeRemovePNACL && removeFiles)
                {
                    MitalixLogger.Log(LoggingLevel.Auditing, "Processing Chrome PNACL");

                    // "pnacl" is lower case here while AnalyseChrome checks "PNACL". Windows paths
                    // normally match without regard to case.
                    string directory = Environment.ExpandEnvironmentVariables(string.Format("{0}\\pnacl", userDataLocation));

                    MitalixLogger.Log(LoggingLevel.Verbose, string.Format("Deleting folder: {0}", directory));
                    if (!chromeCleaner.DeleteDirectory(directory, true))
                    {
                        status = false;
                    }
                }

                // Removes .tmp and .dmp files from the user data location. The third argument is
                // true in both calls, as for the directory deletions above.
                if (processingDetails.chromeRemoveTempAndDumpFiles && removeFiles)
                {
                    MitalixLogger.Log(LoggingLevel.Auditing, "Processing temporary and crash dump files");
                    // Non-short-circuit | again, so dump files are still removed when removing
                    // temp files fails.
                    if (!chromeCleaner.DeleteFiles(userDataLocation, "*.tmp", true)
                        | !chromeCleaner.DeleteFiles(userDataLocation, "*.dmp", true))
                    {
                        MitalixLogger.Log(LoggingLevel.Error, "Failed cleaning up the temporary files");
                        status = false;
                    }
                }

                // The DOM path adds "\Default" itself because userDataLocation in this overload is
                // the user data root without a profile folder.
                if (processingDetails.chromeRemoveDOMData)
                {
                    MitalixLogger.Log(LoggingLevel.Auditing, "Processing Chrome DOM data");
                    string directory = string.Format("{0}\\Default\\Local Storage", userDataLocation);
                    directory = Environment.ExpandEnvironmentVariables(directory);
                    MitalixLogger.Log(LoggingLevel.Verbose, string.Format("DOM folder {0}", directory));
                    if (Directory.Exists(directory))
                    {
                        status = true;
                        foreach (string file in Directory.EnumerateFiles(directory))
                        {
                            MitalixLogger.Log(LoggingLevel.Normal, string.Format("DOM folder check file {0}", file));
                            // Extension storage files are neither counted nor deleted. For
                            // example, a file named "chrome-extension_abc_0.localstorage" is
                            // skipped, while "https_site_0.localstorage" is counted and, with
                            // removeFiles, removed.
                            if (!file.ToLower().Contains("chrome-extension_"))
                            {
                                var uncompressedSize = FileManager.GetFileSize(file);
                                DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.ChromeDOM, DataEntryUpdateType.ActionRemove,
                                    uncompressedSize);
                                if (removeFiles)
                                {
                                    fileManager.RemoveFile(file, true);
                                    MitalixLogger.Log(LoggingLevel.Normal, string.Format("DOM folder check file {0} ... removed", file));
                                }
                            }
                        }
                    }
                }

                // Extension removal needs removeFiles. A missing Extensions folder only logs and
                // leaves status as it was.
                if (processingDetails.chromeRemoveExtensions && removeFiles)
                {
                    MitalixLogger.Log(LoggingLevel.Auditing, "Processing Chrome extension data");
                    string directory = Environment.ExpandEnvironmentVariables(string.Format("{0}\\Default\\Extensions", userDataLocation));

                    if (fileSystem.Directory.Exists(directory))
                    {
                        // A stored value outside 0 to 2, for example 3, casts without error and
                        // reaches the default case, which removes nothing.
                        ChromeExtensionRemoveOptions extensionRemoveOption = (ChromeExtensionRemoveOptions)processingDetails.chromeRemoveExtensionType;

                        // Blacklist and whitelist both use chromeExtensionNames. The mode decides
                        // whether the list names extensions to remove or extensions to keep.
                        switch (extensionRemoveOption)
                        {
                            case ChromeExtensionRemoveOptions.RemoveBlacklistedExtensions:
                                MitalixLogger.Log(LoggingLevel.Auditing, "Processing Chrome Blacklisted Extensions. Ready for removal.");

                                chromeCleaner.RemoveBlacklistedExtensions(processingDetails.chromeExtensionNames);
                                break;

                            // Every extension not named in chromeExtensionNames is removed. No
                            // size is booked to the counters for this mode or for the blacklist
                            // mode.
                            case ChromeExtensionRemoveOptions.RemoveNonWhitelistedExtensions:
                                MitalixLogger.Log(LoggingLevel.Auditing, "Processing Chrome Whitelisted Extensions. Ready for removal.");

                                chromeCleaner.RemoveNonWhitelistedExtensions(processingDetails.chromeExtensionNames);
                                break;

                            case ChromeExtensionRemoveOptions.RemoveAllExtensions:
                                MitalixLogger.Log(LoggingLevel.Auditing, "Processing All Chrome Extensions. Ready for removal.");

                                // The folder is measured before removal so the freed size can
                                // still be booked once the folder is gone.
                                var uncompressedSize = fileManager.GetDirectorySize(directory);
                                if (chromeCleaner.RemoveAllExtensions())
                                {
                                    //Update the stats as we know they've worked
                                    DataCounters.overallDataCounters.UpdateDiskTotals(DataEntry.ChromeTemp, DataEntryUpdateType.ActionRemove,
                                    uncompressedSize);
                                }
                                break;
                            // Unknown modes are logged at Auditing level, not Error, and leave
                            // status unchanged.
                            default:
                                MitalixLogger.Log(LoggingLevel.Auditing, "Unknown extensions state. Not removing any chrome extensions");
                                break;
                        }
                    }
                    else
                    {
                        MitalixLogger.Log(LoggingLevel.Auditing, "Extensions folder does not exist, no extensions to remove");
                    }
                }

                // Locale removal runs separately from the extension removal mode, so it can run
                // even when chromeRemoveExtensions is off.
                if (processingDetails.chromeRemoveExtensionLocales && removeFiles)
                {
                    MitalixLogger.Log(LoggingLevel.Auditing, "Processing Chrome extension locales");
                    chromeCleaner.RemoveExtensionLocales(processingDetails.chromeExtensionLocales);
                }
            }
            // False if no step found anything, or if the last step to change status was a failed
            // deletion.
            return status;
        }

        /// <summary>
        /// Clears the top sites and favicons databases next to the history DB. In audit mode
        /// nothing is cleared, but CompressDB is still called and receives the audit flag.
        /// </summary>
        protected static void ChromeResetSupporting(string dbLocation, bool dataCompress, bool auditMode)
        {
            using (ChromeTopSitesCleaner topSitesFileHandler = new ChromeTopSitesCleaner(dbLocation))
            {
                if (topSitesFileHandler.IsDBAccessible())
                {
                    MitalixLogger.Log(LoggingLevel.Normal, "Processing Chrome Top Sites DB");
                    // Clearing is skipped in audit mode, while the compression call below still
                    // runs so that it can react to the same flag.
                    if (!auditMode)
                    {
                        topSitesFileHandler.ClearTopSites();
                    }
                    if (dataCompress)
                    {
                        topSitesFileHandler.CompressDB(auditMode);
                    }
                }
            }

            // Favicons are handled after top sites, each with its own handle that is disposed
            // before the next one opens. An inaccessible database is skipped without logging.
            using (ChromeFavIconsCleaner favIconsFileHandler = new ChromeFavIconsCleaner(dbLocation))
            {
                if (favIconsFileHandler.IsDBAccessible())
                {
                    MitalixLogger.Log(LoggingLevel.Normal, "Processing Chrome FavIcons DB");
                    if (!auditMode)
                    {
                        favIconsFileHandler.ClearFavIcons();
                    }
                    if (dataCompress)
                    {
                        favIconsFileHandler.CompressDB(auditMode);
                    }
                }
            }
        }
    }
}
