using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LorlaTro;
using Microsoft.Win32;
using QuavoZo;
using Xunit;

namespace Mitalix.Tests
{
    public class ChromeTests
    {
        public static readonly DateTime Today = DateTime.Today;

        private static long Day(int daysAgo)
        {
            return Db.Micro(ChromeSQLite.ChromeEpoch, Today.AddDays(-daysAgo).AddHours(12));
        }

        public static MitalixProcessingOptions Options()
        {
            return new MitalixProcessingOptions
            {
                todayDate = Today.AddHours(9),
                logonTime = "20261210090000",
                sessionGuid = "session",
                keySiteRetentionList = new[] { "keysite.com" },
                blackListSiteList = new[] { "blocked.com" },
                chromeCookieThirdPartyNames = new List<string> { "_ga" },
                chromeExtensionNames = new List<string>(),
                chromeExtensionLocales = new List<string>(),
            };
        }

        /// <summary>
        /// A Chrome profile with Chrome's table layouts: four sites visited, their top sites, favicons and cookies
        /// </summary>
        public static string MakeProfile(string userData, string profileName = "Default")
        {
            string profile = Path.Combine(userData, profileName);
            string padding = new string('x', 20000);
            Db.Exec(Path.Combine(profile, "history"),
                "CREATE TABLE urls(id INTEGER PRIMARY KEY AUTOINCREMENT, url LONGVARCHAR, title LONGVARCHAR, visit_count INTEGER DEFAULT 0 NOT NULL, typed_count INTEGER DEFAULT 0 NOT NULL, last_visit_time INTEGER NOT NULL, hidden INTEGER DEFAULT 0 NOT NULL)",
                "CREATE TABLE visits(id INTEGER PRIMARY KEY, url INTEGER NOT NULL, visit_time INTEGER NOT NULL, from_visit INTEGER, transition INTEGER DEFAULT 0 NOT NULL, segment_id INTEGER, visit_duration INTEGER DEFAULT 0 NOT NULL)",
                $"INSERT INTO urls(id, url, title, visit_count, last_visit_time) VALUES (1, 'https://www.recent.com/', 'Recent', 1, {Day(2)}), (2, 'https://www.old.com/page', '{padding}', 1, {Day(40)}), " +
                $"(3, 'https://www.keysite.com/', 'Key', 1, {Day(40)}), (4, 'https://www.blocked.com/', '{padding}', 1, {Day(1)})",
                $"INSERT INTO visits(url, visit_time) VALUES (1, {Day(2)}), (2, {Day(40)}), (3, {Day(40)}), (4, {Day(1)})");
            Db.Exec(Path.Combine(profile, "top sites"),
                "CREATE TABLE top_sites(url LONGVARCHAR PRIMARY KEY, url_rank INTEGER, title LONGVARCHAR, redirects LONGVARCHAR)",
                "INSERT INTO top_sites VALUES ('https://www.recent.com/', 0, 'Recent', ''), ('https://www.old.com/page', 1, 'Old', ''), ('https://www.blocked.com/', 2, 'Blocked', '')");
            Db.Exec(Path.Combine(profile, "favicons"),
                "CREATE TABLE favicons(id INTEGER PRIMARY KEY, url LONGVARCHAR NOT NULL, icon_type INTEGER DEFAULT 1)",
                "CREATE TABLE icon_mapping(id INTEGER PRIMARY KEY, page_url LONGVARCHAR NOT NULL, icon_id INTEGER)",
                "CREATE TABLE favicon_bitmaps(id INTEGER PRIMARY KEY, icon_id INTEGER NOT NULL, last_updated INTEGER DEFAULT 0, image_data BLOB, width INTEGER DEFAULT 0, height INTEGER DEFAULT 0)",
                "INSERT INTO favicons(id, url) VALUES (1, 'https://www.recent.com/favicon.ico'), (2, 'https://www.old.com/favicon.ico')",
                "INSERT INTO icon_mapping(page_url, icon_id) VALUES ('https://www.recent.com/', 1), ('https://www.old.com/page', 2)",
                "INSERT INTO favicon_bitmaps(icon_id) VALUES (1), (2)");
            Db.Exec(Path.Combine(profile, "cookies"),
                "CREATE TABLE cookies(creation_utc INTEGER NOT NULL, host_key TEXT NOT NULL, name TEXT NOT NULL, value TEXT NOT NULL, path TEXT NOT NULL, expires_utc INTEGER NOT NULL, is_secure INTEGER NOT NULL, is_httponly INTEGER NOT NULL, last_access_utc INTEGER NOT NULL, has_expires INTEGER NOT NULL DEFAULT 1, is_persistent INTEGER NOT NULL DEFAULT 1, priority INTEGER NOT NULL DEFAULT 1, encrypted_value BLOB DEFAULT '', samesite INTEGER NOT NULL DEFAULT -1, UNIQUE (host_key, name, path))",
                $"INSERT INTO cookies(creation_utc, host_key, name, value, path, expires_utc, is_secure, is_httponly, last_access_utc) VALUES " +
                $"({Day(60)}, '.recent.com', 'SID', '', '/', {Day(-30)}, 0, 0, {Day(1)}), ({Day(60)}, '.old.com', 'OLD', '', '/', {Day(-30)}, 0, 0, {Day(50)}), " +
                $"({Day(60)}, '.keysite.com', 'KEY', '', '/', {Day(-30)}, 0, 0, {Day(50)}), ({Day(60)}, '.recent.com', 'EXP', '', '/', {Day(1)}, 0, 0, {Day(1)}), " +
                $"({Day(60)}, '.blocked.com', 'B', '', '/', {Day(-30)}, 0, 0, {Day(1)}), ({Day(60)}, 'tracker.net', 'T', '', '/', {Day(-30)}, 0, 0, {Day(1)}), " +
                $"({Day(60)}, '.recent.com', '_ga', '', '/', {Day(-30)}, 0, 0, {Day(1)})");
            return profile;
        }

        [Fact]
        public void HistoryKeepsRetainedAndKeySitesAndReconcilesTopSitesAndFavicons()
        {
            using (var temp = new TempFolder())
            {
                string profile = MakeProfile(temp.Path);
                var options = Options();
                options.chromeHistory = true;
                options.chromeHistoryCount = 30;
                options.keySiteRetentionHistory = true;
                options.blackListHistory = true;
                options.compressData = true;

                Assert.True(new ChromeHandler().ProcessChrome(profile, temp.Path, profile, options, true));

                Assert.Equal("1,3", Db.Rows(profile, "history", "SELECT id FROM urls ORDER BY id"));
                Assert.Equal("1,3", Db.Rows(profile, "history", "SELECT url FROM visits ORDER BY url"));
                Assert.Equal("0", Db.Rows(profile, "history", "PRAGMA freelist_count"));
                Assert.Equal("https://www.recent.com/", Db.Rows(profile, "top sites", "SELECT url FROM top_sites"));
                Assert.Equal("https://www.recent.com/", Db.Rows(profile, "favicons", "SELECT page_url FROM icon_mapping"));
                Assert.Equal("1", Db.Rows(profile, "favicons", "SELECT id FROM favicons"));
                Assert.Equal("1", Db.Rows(profile, "favicons", "SELECT icon_id FROM favicon_bitmaps"));
            }
        }

        [Fact]
        public void CookiesRemovedByEveryRuleButKeySites()
        {
            using (var temp = new TempFolder())
            {
                string profile = MakeProfile(temp.Path);
                var options = Options();
                options.chromeCookies = true;
                options.chromeCookiesCount = 30;
                options.chromeCookiesExpired = true;
                options.chromeCookiesThirdParty = true;
                options.chromeCookiesThirdPartyType = true;
                options.keySiteRetentionCookies = true;
                options.blackListCookies = true;

                Assert.True(new ChromeHandler().ProcessChrome(profile, temp.Path, profile, options, true));

                Assert.Equal("KEY,SID", Db.Rows(profile, "cookies", "SELECT name FROM cookies ORDER BY name"));
            }
        }

        [Fact]
        public void ActiveDaysAndCookieRetentionSetTheHistoryCutOff()
        {
            using (var temp = new TempFolder())
            {
                string history = Path.Combine(temp.Path, "history");
                Db.Exec(history,
                    "CREATE TABLE urls(id INTEGER PRIMARY KEY, url LONGVARCHAR, title LONGVARCHAR, last_visit_time INTEGER NOT NULL)",
                    "CREATE TABLE visits(id INTEGER PRIMARY KEY, url INTEGER NOT NULL, visit_time INTEGER NOT NULL)",
                    $"INSERT INTO urls VALUES (1, 'a', '', {Day(1)}), (2, 'b', '', {Day(5)}), (3, 'c', '', {Day(5)}), (4, 'd', '', {Day(10)}), (5, 'e', '', {Day(60)})");

                using (var cleaner = new ChromeHistoryCleaner(temp.Path))
                {
                    Assert.True(cleaner.ClearHistory(2, -1, true, Today, null, null, false, false, null, false, false, "", ""));
                }
                Assert.Equal("1,2,3", Db.Column(history, "SELECT id FROM urls ORDER BY id"));

                using (var cleaner = new ChromeHistoryCleaner(temp.Path))
                {
                    Assert.True(cleaner.ClearHistory(1, 3, false, Today, null, null, false, false, null, false, false, "", ""));
                }
                Assert.Equal("1", Db.Column(history, "SELECT id FROM urls ORDER BY id"));

                using (var cleaner = new ChromeHistoryCleaner(temp.Path))
                {
                    // a black list alone keeps every day of history
                    Assert.True(cleaner.ClearHistory(999999, -1, false, Today, null, new[] { "a" }, false, false, null, false, false, "", ""));
                }
                Assert.Equal("", Db.Column(history, "SELECT id FROM urls ORDER BY id"));
            }
        }

        [Fact]
        public void FilesAndDOMStorageRemovedButExtensionStorageKept()
        {
            using (var temp = new TempFolder())
            {
                string[] removed = { "Default/Cache/data_0", "Default/Media Cache/m", "Default/Application Cache/a", "PepperFlash/p", "pnacl/n", "x.tmp", "Default/crash.dmp", "Default/Local Storage/https_site_0.localstorage" };
                string[] kept = { "Default/Local Storage/chrome-extension_abc_0.localstorage", "Local State" };
                foreach (string file in removed.Concat(kept))
                {
                    temp.File(file);
                }
                var options = Options();
                options.chromeRemoveTempData = options.chromeRemoveTempCachedFiles = options.chromeRemovePepperFlash = true;
                options.chromeRemovePNACL = options.chromeRemoveTempAndDumpFiles = options.chromeRemoveDOMData = true;

                string profile = Path.Combine(temp.Path, "Default");
                Assert.True(new ChromeHandler().ProcessChrome(profile, temp.Path, profile, options, false));
                Assert.All(removed, file => Assert.True(temp.Exists(file)));
                Assert.True(new ChromeHandler().ProcessChrome(profile, temp.Path, profile, options, true));

                Assert.DoesNotContain(removed, temp.Exists);
                Assert.All(kept, file => Assert.True(temp.Exists(file)));
            }
        }

        private static void MakeExtension(TempFolder temp, string id, string name, string[] locales)
        {
            string version = $"Default/Extensions/{id}/1.0_0";
            temp.File($"{version}/manifest.json", $"{{\"name\":\"{name}\",\"default_locale\":\"en\"}}");
            foreach (string locale in locales)
            {
                temp.File($"{version}/_locales/{locale}/messages.json", "{\"appName\":{\"message\":\"Beta\"}}");
            }
        }

        [Fact]
        public void ExtensionsRemovedByBlackListWhiteListAllAndLocales()
        {
            using (var temp = new TempFolder())
            {
                MakeExtension(temp, "aaa", "Alpha", new string[0]);
                MakeExtension(temp, "bbb", "__MSG_appName__", new[] { "en" });
                MakeExtension(temp, "ccc", "Gamma", new[] { "en", "fr", "de" });
                string preferences = temp.File("Default/Preferences", "{\"extensions\":{\"settings\":{\"aaa\":{},\"bbb\":{},\"ccc\":{}}}}");
                string profile = Path.Combine(temp.Path, "Default");
                var handler = new ChromeHandler();

                var options = Options();
                options.chromeRemoveExtensionLocales = true;
                options.chromeExtensionLocales = new List<string> { "fr" };
                handler.ProcessChrome(profile, temp.Path, profile, options, true);
                Assert.Equal(new[] { "en", "fr" }, Directory.GetDirectories(Path.Combine(profile, "Extensions/ccc/1.0_0/_locales")).Select(Path.GetFileName).OrderBy(x => x));

                options = Options();
                options.chromeRemoveExtensions = true;
                options.chromeExtensionNames = new List<string> { "alpha" };
                handler.ProcessChrome(profile, temp.Path, profile, options, true);
                Assert.False(temp.Exists("Default/Extensions/aaa"));
                Assert.DoesNotContain("aaa", File.ReadAllText(preferences));

                options.chromeRemoveExtensionType = 1;
                options.chromeExtensionNames = new List<string> { "Beta" };
                handler.ProcessChrome(profile, temp.Path, profile, options, true);
                Assert.False(temp.Exists("Default/Extensions/ccc"));
                Assert.True(temp.Exists("Default/Extensions/bbb"));

                options.chromeRemoveExtensionType = 2;
                handler.ProcessChrome(profile, temp.Path, profile, options, false);
                Assert.True(temp.Exists("Default/Extensions/bbb"));
                handler.ProcessChrome(profile, temp.Path, profile, options, true);
                Assert.Empty(Directory.GetDirectories(Path.Combine(profile, "Extensions")));
                Assert.Equal("{\"extensions\":{\"settings\":{}}}", File.ReadAllText(preferences));
            }
        }

        [Fact]
        public void AuditCountsAndSizesWhatWouldGoAndRemovesNothing()
        {
            using (var temp = new TempFolder())
            {
                string profile = MakeProfile(temp.Path, "default");
                temp.File("default/Cache/data_0", new string('c', 1000));
                temp.File("default/Local Storage/https_site_0.localstorage", new string('d', 300));
                var options = Options();
                options.IsAuditOnlyMode = options.chromeHistory = options.chromeCookies = options.chromeCookiesExpired = true;
                options.chromeHistoryCount = options.chromeCookiesCount = 30;
                options.chromeRemoveTempData = options.chromeRemoveDOMData = true;
                long historyBefore = Db.Count(DataEntry.ChromeHistory, DataEntryUpdateType.TotalDelete);
                long cookiesBefore = Db.Count(DataEntry.Cookie, DataEntryUpdateType.TotalDelete);
                long expiredBefore = Db.Count(DataEntry.Cookie, DataEntryUpdateType.ExpiryDelete);
                long cacheBefore = DataCounters.overallDataCounters.GetDiskTotal(DataEntry.ChromeTemp, DataEntryUpdateType.OverallTotal);
                long domBefore = DataCounters.overallDataCounters.GetDiskTotal(DataEntry.ChromeDOM, DataEntryUpdateType.OverallTotal);

                Assert.True(new ChromeHandler().AnalyseChrome(temp.Path, temp.Path, temp.Path, options));

                Assert.Equal(2, Db.Count(DataEntry.ChromeHistory, DataEntryUpdateType.TotalDelete) - historyBefore);
                Assert.Equal(2, Db.Count(DataEntry.Cookie, DataEntryUpdateType.TotalDelete) - cookiesBefore);
                Assert.Equal(1, Db.Count(DataEntry.Cookie, DataEntryUpdateType.ExpiryDelete) - expiredBefore);
                Assert.Equal(1000, DataCounters.overallDataCounters.GetDiskTotal(DataEntry.ChromeTemp, DataEntryUpdateType.OverallTotal) - cacheBefore);
                Assert.Equal(300, DataCounters.overallDataCounters.GetDiskTotal(DataEntry.ChromeDOM, DataEntryUpdateType.OverallTotal) - domBefore);
                Assert.Equal("4", Db.Rows(profile, "history", "SELECT count(*) FROM urls"));
                Assert.Equal("7", Db.Rows(profile, "cookies", "SELECT count(*) FROM cookies"));
                Assert.True(temp.Exists("default/Cache/data_0"));
                Assert.True(temp.Exists("default/Local Storage/https_site_0.localstorage"));
            }
        }

        [Fact]
        public void DataCollectionRecordsEachDeletedCookieAndUrl()
        {
            using (var temp = new TempFolder())
            {
                string profile = MakeProfile(temp.Path);
                string collection = Path.Combine(temp.Path, "collected");
                var options = Options();
                options.chromeHistory = options.chromeCookies = options.blackListCookies = options.blackListHistory = true;
                options.chromeHistoryCount = options.chromeCookiesCount = 30;
                options.chromeDataCollectionRequired = true;
                options.chromeDataCollectionPath = collection;

                new ChromeHandler().ProcessChrome(profile, temp.Path, profile, options, true);

                string[] cookies = File.ReadAllLines(Path.Combine(collection, "ChromeCookies_20261210090000_session.csv"));
                string[] urls = File.ReadAllLines(Path.Combine(collection, "ChromeHistory_20261210090000_session.csv"));
                // the cookie cleaner's last pass records the cookies that stay, under its own rule
                var deletedCookies = cookies.Skip(1).Select(line => line.Split(',')).Where(record => record[4] != DataEntryUpdateType.Unknown.ToString());
                Assert.Equal(new[] { "\".blocked.com\"", "\".keysite.com\"", "\".old.com\"" }, deletedCookies.Select(record => record[5]).OrderBy(x => x));
                Assert.Equal(new[] { "\"https://www.blocked.com/\"", "\"https://www.keysite.com/\"", "\"https://www.old.com/page\"" }, urls.Skip(1).Select(line => line.Split(',')[5]).OrderBy(x => x));
            }
        }

        [Fact]
        public void ChromeFoldersComeFromThePolicyKeyElseTheUserProfile()
        {
            using (var temp = new TempFolder())
            {
                var options = Options();
                options.chromeHistory = true;
                options.chromeHistoryCount = 30;
                string policyData = Path.Combine(temp.Path, "policy");
                MakeProfile(policyData, "default");
                string userData = Path.Combine(temp.Path, "appdata", "local", "google", "chrome", "user data");
                MakeProfile(userData, "default");
                string previousProfile = Environment.GetEnvironmentVariable("userprofile");
                string previousUpperProfile = Environment.GetEnvironmentVariable("USERPROFILE");
                Environment.SetEnvironmentVariable("userprofile", temp.Path);
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(new ChromeHandler().PolicyKey))
                    {
                        key.SetValue("UserDataDir", policyData);
                    }
                    Assert.True(new ChromeHandler().ProcessChrome(options));
                    Assert.Equal("2", Db.Column(Path.Combine(policyData, "default", "history"), "SELECT count(*) FROM urls"));
                    Assert.Equal("4", Db.Column(Path.Combine(userData, "default", "history"), "SELECT count(*) FROM urls"));

                    Registry.CurrentUser.DeleteSubKeyTree(new ChromeHandler().PolicyKey);
                    Assert.True(new ChromeHandler().ProcessChrome(options));
                    Assert.Equal("2", Db.Column(Path.Combine(userData, "default", "history"), "SELECT count(*) FROM urls"));

                    // a machine policy key without the value leaves it to the user's key, whose Chrome variables are expanded
                    using (Registry.LocalMachine.CreateSubKey(new ChromeHandler().PolicyKey))
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(new ChromeHandler().PolicyKey))
                    {
                        key.SetValue("UserDataDir", "${profile}\\policy");
                    }
                    Environment.SetEnvironmentVariable("USERPROFILE", temp.Path);
                    Assert.Equal(new[] { temp.Path + "\\policy", temp.Path + "\\policy" }, new ChromeHandler().ResolveChromeEntries());
                }
                finally
                {
                    Environment.SetEnvironmentVariable("userprofile", previousProfile);
                    Environment.SetEnvironmentVariable("USERPROFILE", previousUpperProfile);
                    Registry.LocalMachine.DeleteSubKeyTree(new ChromeHandler().PolicyKey, false);
                    Registry.CurrentUser.DeleteSubKeyTree(new ChromeHandler().PolicyKey, false);
                }
            }
        }
    }
}
