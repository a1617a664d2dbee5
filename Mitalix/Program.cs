using System;
using System.IO;
using System.Linq;
using CynoTec;
using LorlaTro;
using MitalixLogging;
using QuavoZo;

namespace Mitalix
{
    /// <summary>
    /// The start: reads the configuration, cleans (or with /audit only counts) the user's Chrome and Firefox profiles, and prints the totals
    /// </summary>
    public static class Program
    {
        public const string AuditSwitch = "/audit";
        public const string ConfigurationFileName = "CommonConfiguration.json";

        public static int Main(string[] args)
        {
            bool auditOnly = args.Contains(AuditSwitch, StringComparer.OrdinalIgnoreCase);
            string configurationFile = args.FirstOrDefault(arg => !string.Equals(arg, AuditSwitch, StringComparison.OrdinalIgnoreCase))
                ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationFileName);

            if (!File.Exists(configurationFile) || !MitalixConfigurationSettings.Load(configurationFile))
            {
                Console.Error.WriteLine("Configuration file {0} is missing or not valid", configurationFile);
                return 1;
            }

            string logFileName = (string)Setting(ConfgItem.LoggingFileName, ConfigKeyType.STRING);
            if (logFileName.Length > 0)
            {
                Directory.CreateDirectory(MitalixConfigurationSettings.WorkingFolder);
                logFileName = string.Format("{0}\\{1}", MitalixConfigurationSettings.WorkingFolder, logFileName);
            }
            MitalixLogger.Configure(logFileName.Length > 0 ? logFileName : null,
                (bool)Setting(ConfgItem.VerboseLogging, ConfigKeyType.BOOL), (bool)Setting(ConfgItem.DebugLogging, ConfigKeyType.BOOL));

            MitalixProcessingOptions options = GetProcessingOptions(auditOnly);
            DataCounters.overallDataCounters = new DataCounters();
            ChromeHandler chromeHandler = new ChromeHandler();
            FirefoxHandler firefoxHandler = new FirefoxHandler();

            if (auditOnly)
            {
                string[] chromeEntries = chromeHandler.ResolveChromeEntries();
                chromeHandler.AnalyseChrome(chromeEntries[0], chromeEntries[0], chromeEntries[1], options);
                foreach (string[] profile in firefoxHandler.GetProfileFolders(FirefoxHandler.FIREFOX_PRIMARY_FOLDER, FirefoxHandler.FIREFOX_SECONDARY_FOLDER).Values)
                {
                    firefoxHandler.AnalyseFirefox(profile[0], profile[1], profile[0], profile[1], options);
                }
            }
            else
            {
                chromeHandler.ProcessChrome(options);
                firefoxHandler.ProcessFireFox(options);
            }

            Console.WriteLine(auditOnly ? "Mitalix audit: what a clean down would remove" : "Mitalix clean down: what was removed");
            Console.Write(DataCounters.overallDataCounters.GetReport());
            return 0;
        }

        private static object Setting(ConfgItem item, ConfigKeyType keyType)
        {
            return MitalixConfigurationSettings.GetValue(item, keyType);
        }

        /// <summary>
        /// The handlers' options from the configuration items; a *CleanDownType item says whether to clean and whether retention counts days or active days
        /// </summary>
        private static MitalixProcessingOptions GetProcessingOptions(bool auditOnly)
        {
            var chromeCookies = (CleanDownType)Setting(ConfgItem.Chrome_CookieCleanDownType, ConfigKeyType.CLEANDOWN_COOKIE_REMOVE_TYPE);
            var chromeHistory = (CleanDownType)Setting(ConfgItem.Chrome_HistoryCleanDownType, ConfigKeyType.CLEANDOWN_HISTORY_REMOVE_TYPE);
            var firefoxCookies = (CleanDownType)Setting(ConfgItem.Firefox_CookieCleanDownType, ConfigKeyType.CLEANDOWN_COOKIE_REMOVE_TYPE);
            var firefoxHistory = (CleanDownType)Setting(ConfgItem.Firefox_HistoryCleanDownType, ConfigKeyType.CLEANDOWN_HISTORY_REMOVE_TYPE);
            DateTime now = DateTime.Now;

            return new MitalixProcessingOptions
            {
                todayDate = now,
                logonTime = now.ToString("yyyyMMddHHmmss"),
                sessionGuid = Guid.NewGuid().ToString(),
                IsAuditOnlyMode = auditOnly,
                compressData = (bool)Setting(ConfgItem.Compaction, ConfigKeyType.BOOL),

                keySiteRetentionCookies = (bool)Setting(ConfgItem.KeySiteRetentionCookies, ConfigKeyType.BOOL),
                keySiteRetentionHistory = (bool)Setting(ConfgItem.KeySiteRetentionHistory, ConfigKeyType.BOOL),
                keySiteRetentionList = (string[])Setting(ConfgItem.KeySiteRetentionList, ConfigKeyType.MULTISTRING),
                blackListCookies = (bool)Setting(ConfgItem.BlackListCookies, ConfigKeyType.BOOL),
                blackListHistory = (bool)Setting(ConfgItem.BlackListHistory, ConfigKeyType.BOOL),
                blackListSiteList = (string[])Setting(ConfgItem.BlackListList, ConfigKeyType.MULTISTRING),

                chromeCookies = chromeCookies != CleanDownType.None,
                chromeCookieCountActiveDays = chromeCookies == CleanDownType.ActiveDays,
                chromeCookiesCount = (int)Setting(ConfgItem.Chrome_CookieHistoryDays, ConfigKeyType.INT),
                chromeCookiesExpired = (bool)Setting(ConfgItem.Chrome_CookieExpired, ConfigKeyType.BOOL),
                chromeCookiesThirdParty = (bool)Setting(ConfgItem.Chrome_CookieThirdParty, ConfigKeyType.BOOL),
                chromeCookiesThirdPartyType = (bool)Setting(ConfgItem.Chrome_CookieThirdPartyType, ConfigKeyType.BOOL),
                chromeCookieThirdPartyNames = ((string[])Setting(ConfgItem.Chrome_CookieThirdPartyTypeList, ConfigKeyType.MULTISTRING)).ToList(),
                chromeHistory = chromeHistory != CleanDownType.None,
                chromeHistoryCountActiveDays = chromeHistory == CleanDownType.ActiveDays,
                chromeHistoryCount = (int)Setting(ConfgItem.Chrome_HistoryToRetain, ConfigKeyType.INT),
                chromeRemoveTempData = (bool)Setting(ConfgItem.Chrome_TempFileClearDown, ConfigKeyType.BOOL),
                chromeRemoveTempCachedFiles = (bool)Setting(ConfgItem.Chrome_TempFileCaches, ConfigKeyType.BOOL),
                chromeRemovePepperFlash = (bool)Setting(ConfgItem.Chrome_TempFilePepperFlash, ConfigKeyType.BOOL),
                chromeRemovePNACL = (bool)Setting(ConfgItem.Chrome_TempFilePNACL, ConfigKeyType.BOOL),
                chromeRemoveTempAndDumpFiles = (bool)Setting(ConfgItem.Chrome_TempFileTMPAndDMP, ConfigKeyType.BOOL),
                chromeRemoveDOMData = (bool)Setting(ConfgItem.Chrome_DOMDataClearDown, ConfigKeyType.BOOL),
                chromeRemoveExtensions = (bool)Setting(ConfgItem.Chrome_Extension, ConfigKeyType.BOOL),
                chromeRemoveExtensionType = (int)Setting(ConfgItem.Chrome_ExtensionType, ConfigKeyType.INT),
                chromeExtensionNames = ((string[])Setting(ConfgItem.Chrome_ExtensionNameList, ConfigKeyType.MULTISTRING)).ToList(),
                chromeRemoveExtensionLocales = (bool)Setting(ConfgItem.Chrome_ExtensionLocale, ConfigKeyType.BOOL),
                chromeExtensionLocales = ((string[])Setting(ConfgItem.Chrome_ExtensionLocaleNameList, ConfigKeyType.MULTISTRING)).ToList(),
                chromeDataCollectionRequired = (bool)Setting(ConfgItem.Chrome_DataCollection, ConfigKeyType.BOOL),
                chromeDataCollectionPath = (string)Setting(ConfgItem.Chrome_DataCollectionPath, ConfigKeyType.STRING),
                chromeDataCollectionAnon = (bool)Setting(ConfgItem.Chrome_DataCollectionAnon, ConfigKeyType.BOOL),
                chromeAzureDataCollection = MitalixConfigurationSettings.IsAzureOutputValid,

                firefoxCookies = firefoxCookies != CleanDownType.None,
                firefoxCookieCountActiveDays = firefoxCookies == CleanDownType.ActiveDays,
                firefoxCookiesCount = (int)Setting(ConfgItem.Firefox_CookieHistoryDays, ConfigKeyType.INT),
                firefoxCookiesExpired = (bool)Setting(ConfgItem.Firefox_CookieExpired, ConfigKeyType.BOOL),
                firefoxCookiesThirdParty = (bool)Setting(ConfgItem.Firefox_CookieThirdParty, ConfigKeyType.BOOL),
                firefoxCookiesThirdPartyType = (bool)Setting(ConfgItem.Firefox_CookieThirdPartyType, ConfigKeyType.BOOL),
                firefoxCookieThirdPartyNames = ((string[])Setting(ConfgItem.Firefox_CookieThirdPartyTypeList, ConfigKeyType.MULTISTRING)).ToList(),
                firefoxHistory = firefoxHistory != CleanDownType.None,
                firefoxHistoryCountActiveDays = firefoxHistory == CleanDownType.ActiveDays,
                firefoxHistoryCount = (int)Setting(ConfgItem.Firefox_HistoryToRetain, ConfigKeyType.INT),
                firefoxRemoveTempData = (bool)Setting(ConfgItem.Firefox_TempFileClearDown, ConfigKeyType.BOOL),
                firefoxRemoveDOMData = (bool)Setting(ConfgItem.Firefox_DOMDataClearDown, ConfigKeyType.BOOL),
                firefoxDataCollectionRequired = (bool)Setting(ConfgItem.Firefox_DataCollection, ConfigKeyType.BOOL),
                firefoxDataCollectionPath = (string)Setting(ConfgItem.Firefox_DataCollectionPath, ConfigKeyType.STRING),
                firefoxDataCollectionAnon = (bool)Setting(ConfgItem.Firefox_DataCollectionAnon, ConfigKeyType.BOOL),
                firefoxAzureDataCollection = MitalixConfigurationSettings.IsAzureOutputValid,
            };
        }
    }
}
