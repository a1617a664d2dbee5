using System;
using System.Collections.Generic;

namespace LorlaTro
{
    /// <summary>
    /// What the browser handlers are to do, filled by the start from the configuration
    /// </summary>
    public class MitalixProcessingOptions
    {
        public DateTime todayDate;
        public string logonTime;
        public string sessionGuid;
        public bool IsAuditOnlyMode;
        public bool compressData;

        public bool keySiteRetentionCookies;
        public bool keySiteRetentionHistory;
        public string[] keySiteRetentionList;
        public bool blackListCookies;
        public bool blackListHistory;
        public string[] blackListSiteList;

        // Chrome
        public bool chromeHistory;
        public int chromeHistoryCount;
        public bool chromeHistoryCountActiveDays;
        public bool chromeCookies;
        public int chromeCookiesCount;
        public bool chromeCookieCountActiveDays;
        public bool chromeCookiesExpired;
        public bool chromeCookiesThirdParty;
        public bool chromeCookiesThirdPartyType;
        public List<string> chromeCookieThirdPartyNames;
        public bool chromeRemoveTempData;
        public bool chromeRemoveTempCachedFiles;
        public bool chromeRemovePepperFlash;
        public bool chromeRemovePNACL;
        public bool chromeRemoveTempAndDumpFiles;
        public bool chromeRemoveDOMData;
        public bool chromeRemoveExtensions;
        public int chromeRemoveExtensionType;
        public List<string> chromeExtensionNames;
        public bool chromeRemoveExtensionLocales;
        public List<string> chromeExtensionLocales;
        public bool chromeDataCollectionRequired;
        public string chromeDataCollectionPath;
        public bool chromeDataCollectionAnon;
        public bool chromeAzureDataCollection;

        // Firefox
        public bool firefoxHistory;
        public int firefoxHistoryCount;
        public bool firefoxHistoryCountActiveDays;
        public bool firefoxCookies;
        public int firefoxCookiesCount;
        public bool firefoxCookieCountActiveDays;
        public bool firefoxCookiesExpired;
        public bool firefoxCookiesThirdParty;
        public bool firefoxCookiesThirdPartyType;
        public List<string> firefoxCookieThirdPartyNames;
        public bool firefoxRemoveTempData;
        public bool firefoxRemoveDOMData;
        public bool firefoxDataCollectionRequired;
        public string firefoxDataCollectionPath;
        public bool firefoxDataCollectionAnon;
        public bool firefoxAzureDataCollection;
    }
}
