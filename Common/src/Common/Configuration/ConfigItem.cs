namespace LorlaTro
{
    /// <summary>
    /// Enumarator containing all config
    /// </summary>
    public enum ConfgItem
    {
        Filename, // File name of config file - e.g. CommonConfiguration.json
        FolderName, // Working folder name - e.g. Mitalix
        FolderNameWorking, // Working folder name per machine - e.g. Mitalix\<machine name>
        WebCachName, // web cache folder name - e.g. webcache
        VerboseLogging, // Verbose logging - TRUE/FALSE
        DebugLogging, // Debug logging - TRUE/FALSE
        LoggingFileName, // Log file name that holds filename / line number
        ConfigTaskScheduler, // Configure task scheduler
        Compaction, // Is compaction enabled?
        Licences, // What licences are enabled?
        LimitDeletions,
        WebCleardownLimit,
        AuditCount,
        AzureEmailAddress,

        // Common
        KeySiteRetentionCookies,
        KeySiteRetentionHistory,
        KeySiteRetentionContent,
        KeySiteRetentionDOMStore,
        KeySiteRetentionList,
        BlackListCookies,
        BlackListHistory,
        BlackListContent,
        BlackListDOMStore,
        BlackListList,

        // Internet Explorer
        IE_CookieCleanDownType,
        IE_CookieHistoryDays,
        IE_CookieTempClearDown,
        IE_CookieExpired,
        IE_CookieThirdParty,
        IE_CookieThirdPartyType,
        IE_CookieThirdPartyUseMitalix,
        IE_CookieThirdPartyTypeList,
        IE_CookiesOrphaned,
        IE_HistoryCleanDownType,
        IE_HistoryToRetain,
        IE_TempFileClearDown,
        IE_TempTableClearDown,
        IE_TempDOMFileClearDown,
        IE_TempDOMTableClearDown,
        IE_RemoveCompatibilityEntries,
        IE_RemoveEnterpriseEntries,
        IE_DataCollection,
        IE_DataCollectionPath,
        IE_DataCollectionAnon,

        // Edge
        Edge_CookieCleanDownType,
        Edge_CookieHistoryDays,
        Edge_CookieTempClearDown,
        Edge_CookieExpired,
        Edge_CookieThirdParty,
        Edge_CookieThirdPartyType,
        Edge_CookieThirdPartyUseMitalix,
        Edge_CookieThirdPartyTypeList,
        Edge_CookiesOrphaned,
        Edge_HistoryCleanDownType,
        Edge_HistoryToRetain,
        Edge_TempFileClearDown,
        Edge_TempTableClearDown,
        Edge_TempDOMFileClearDown,
        Edge_TempDOMTableClearDown,
        Edge_RemoveCompatibilityEntries,
        Edge_RemoveEnterpriseEntries,
        Edge_DataCollection,
        Edge_DataCollectionPath,
        Edge_DataCollectionAnon,

        // Chrome
        Chrome_CookieCleanDownType,
        Chrome_CookieHistoryDays,
        Chrome_CookieExpired,
        Chrome_CookieThirdParty,
        Chrome_CookieThirdPartyType,
        Chrome_CookieThirdPartyUseMitalix,
        Chrome_CookieThirdPartyTypeList,
        Chrome_HistoryCleanDownType,
        Chrome_HistoryToRetain,
        Chrome_TempFileClearDown,
        Chrome_TempFilePNACL,
        Chrome_TempFilePepperFlash,
        Chrome_TempFileTMPAndDMP,
        Chrome_TempFileCaches,
        Chrome_DOMDataClearDown,
        Chrome_DataCollection,
        Chrome_DataCollectionPath,
        Chrome_DataCollectionAnon,
        Chrome_Extension,
        Chrome_ExtensionType,
        Chrome_ExtensionNameList,
        Chrome_ExtensionLocale,
        Chrome_ExtensionLocaleNameList,

        // Firefox
        Firefox_CookieCleanDownType,
        Firefox_CookieHistoryDays,
        Firefox_CookieExpired,
        Firefox_CookieThirdParty,
        Firefox_CookieThirdPartyType,
        Firefox_CookieThirdPartyUseMitalix,
        Firefox_CookieThirdPartyTypeList,
        Firefox_HistoryCleanDownType,
        Firefox_HistoryToRetain,
        Firefox_TempFileClearDown,
        Firefox_DOMDataClearDown,
        Firefox_DataCollection,
        Firefox_DataCollectionPath,
        Firefox_DataCollectionAnon,

        //WinApp
        WinAppCleardown,
        WinApp_Exclusions,

        //Mitalix Stats
        Stats_DataCollection
    };
}
