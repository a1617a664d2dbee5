using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CynoTec;
using LorlaTro;
using Xunit;

namespace Mitalix.Tests
{
    public class FirefoxTests
    {
        private static readonly DateTime Today = ChromeTests.Today;

        private static long Day(int daysAgo)
        {
            return Db.Micro(FirefoxSQLite.FirefoxEpoch, Today.AddDays(-daysAgo).AddHours(12));
        }

        private static MitalixProcessingOptions Options()
        {
            var options = ChromeTests.Options();
            options.firefoxCookieThirdPartyNames = new List<string> { "_ga" };
            return options;
        }

        /// <summary>
        /// A Firefox profile with Firefox's table layouts: five places (one bookmarked), their favicons, and cookies
        /// </summary>
        public static string MakeProfile(string profile)
        {
            string padding = new string('x', 20000);
            Db.Exec(Path.Combine(profile, "places.sqlite"),
                "CREATE TABLE moz_places(id INTEGER PRIMARY KEY, url LONGVARCHAR, title LONGVARCHAR, rev_host LONGVARCHAR, visit_count INTEGER DEFAULT 0, hidden INTEGER DEFAULT 0 NOT NULL, typed INTEGER DEFAULT 0 NOT NULL, frecency INTEGER DEFAULT -1 NOT NULL, last_visit_date INTEGER, guid TEXT, foreign_count INTEGER DEFAULT 0 NOT NULL, url_hash INTEGER DEFAULT 0 NOT NULL)",
                "CREATE TABLE moz_historyvisits(id INTEGER PRIMARY KEY, from_visit INTEGER, place_id INTEGER, visit_date INTEGER, visit_type INTEGER, session INTEGER)",
                "CREATE TABLE moz_bookmarks(id INTEGER PRIMARY KEY, type INTEGER, fk INTEGER DEFAULT NULL, parent INTEGER, position INTEGER, title LONGVARCHAR)",
                $"INSERT INTO moz_places(id, url, title, last_visit_date) VALUES (1, 'https://www.recent.com/', 'Recent', {Day(2)}), (2, 'https://www.old.com/page', '{padding}', {Day(40)}), " +
                $"(3, 'https://www.keysite.com/', 'Key', {Day(40)}), (4, 'https://www.blocked.com/', '{padding}', {Day(1)}), (5, 'https://www.marked.com/', 'Marked', {Day(40)}), (6, 'https://www.never.com/', 'Never', NULL)",
                $"INSERT INTO moz_historyvisits(place_id, visit_date) VALUES (1, {Day(2)}), (2, {Day(40)}), (3, {Day(40)}), (4, {Day(1)}), (5, {Day(40)})",
                "INSERT INTO moz_bookmarks(type, fk, parent, title) VALUES (2, NULL, 0, 'menu'), (1, 5, 1, 'Marked')");
            Db.Exec(Path.Combine(profile, "favicons.sqlite"),
                "CREATE TABLE moz_icons(id INTEGER PRIMARY KEY, icon_url TEXT NOT NULL, fixed_icon_url_hash INTEGER NOT NULL DEFAULT 0, width INTEGER NOT NULL DEFAULT 0, root INTEGER NOT NULL DEFAULT 0, color INTEGER, expire_ms INTEGER NOT NULL DEFAULT 0, data BLOB)",
                "CREATE TABLE moz_pages_w_icons(id INTEGER PRIMARY KEY, page_url TEXT NOT NULL, page_url_hash INTEGER NOT NULL DEFAULT 0)",
                "CREATE TABLE moz_icons_to_pages(page_id INTEGER NOT NULL, icon_id INTEGER NOT NULL, expire_ms INTEGER NOT NULL DEFAULT 0, PRIMARY KEY (page_id, icon_id))",
                "INSERT INTO moz_icons(id, icon_url, root) VALUES (1, 'https://www.recent.com/icon.png', 0), (2, 'https://www.old.com/icon.png', 0), (3, 'https://www.recent.com/favicon.ico', 1), (4, 'https://www.gone.com/favicon.ico', 1)",
                "INSERT INTO moz_pages_w_icons(id, page_url) VALUES (1, 'https://www.recent.com/'), (2, 'https://www.old.com/page')",
                "INSERT INTO moz_icons_to_pages(page_id, icon_id) VALUES (1, 1), (2, 2)");
            long Seconds(int daysAgo) => Day(daysAgo) / 1000000;
            Db.Exec(Path.Combine(profile, "cookies.sqlite"),
                "CREATE TABLE moz_cookies(id INTEGER PRIMARY KEY, baseDomain TEXT, originAttributes TEXT NOT NULL DEFAULT '', name TEXT, value TEXT, host TEXT, path TEXT, expiry INTEGER, lastAccessed INTEGER, creationTime INTEGER, isSecure INTEGER, isHttpOnly INTEGER, inBrowserElement INTEGER DEFAULT 0, sameSite INTEGER DEFAULT 0)",
                "INSERT INTO moz_cookies(baseDomain, name, host, path, expiry, lastAccessed, creationTime) VALUES " +
                $"('recent.com', 'SID', '.recent.com', '/', {Seconds(-30)}, {Day(1)}, {Day(60)}), ('old.com', 'OLD', '.old.com', '/', {Seconds(-30)}, {Day(50)}, {Day(60)}), " +
                $"('keysite.com', 'KEY', '.keysite.com', '/', {Seconds(-30)}, {Day(50)}, {Day(60)}), ('recent.com', 'EXP', '.recent.com', '/', {Seconds(1)}, {Day(1)}, {Day(60)}), " +
                $"('blocked.com', 'B', '.blocked.com', '/', {Seconds(-30)}, {Day(1)}, {Day(60)}), ('tracker.net', 'T', 'tracker.net', '/', {Seconds(-30)}, {Day(1)}, {Day(60)}), " +
                $"('recent.com', '_ga', '.recent.com', '/', {Seconds(-30)}, {Day(1)}, {Day(60)})");
            return profile;
        }

        private static Dictionary<string, string[]> Profile(string roaming, string local)
        {
            return new Dictionary<string, string[]> { { "default", new[] { roaming, local } } };
        }

        [Fact]
        public void HistoryKeepsRetainedKeyAndBookmarkedPlacesAndReconcilesFavicons()
        {
            using (var temp = new TempFolder())
            {
                string profile = MakeProfile(Path.Combine(temp.Path, "roaming"));
                var options = Options();
                options.firefoxHistory = options.keySiteRetentionHistory = options.blackListHistory = options.compressData = true;
                options.firefoxHistoryCount = 30;

                Assert.True(new FirefoxHandler().ProcessFireFox(Profile(profile, Path.Combine(temp.Path, "local")), options));

                Assert.Equal("1,3,5,6", Db.Rows(profile, "places.sqlite", "SELECT id FROM moz_places ORDER BY id"));
                Assert.Equal("1,3,5", Db.Rows(profile, "places.sqlite", "SELECT place_id FROM moz_historyvisits ORDER BY place_id"));
                Assert.Equal("0", Db.Rows(profile, "places.sqlite", "PRAGMA freelist_count"));
                Assert.Equal("https://www.recent.com/", Db.Rows(profile, "favicons.sqlite", "SELECT page_url FROM moz_pages_w_icons"));
                Assert.Equal("1,3", Db.Rows(profile, "favicons.sqlite", "SELECT id FROM moz_icons ORDER BY id"));
            }
        }

        [Fact]
        public void CookiesRemovedByEveryRuleButKeySites()
        {
            using (var temp = new TempFolder())
            {
                string profile = MakeProfile(Path.Combine(temp.Path, "roaming"));
                var options = Options();
                options.firefoxCookies = options.firefoxCookiesExpired = options.firefoxCookiesThirdParty = options.firefoxCookiesThirdPartyType = true;
                options.keySiteRetentionCookies = options.blackListCookies = true;
                options.firefoxCookiesCount = 30;

                new FirefoxHandler().ProcessFireFox(Profile(profile, Path.Combine(temp.Path, "local")), options);

                Assert.Equal("KEY,SID", Db.Rows(profile, "cookies.sqlite", "SELECT name FROM moz_cookies ORDER BY name"));
            }
        }

        [Fact]
        public void CacheInTheLocalFolderAndDOMStorageRemoved()
        {
            using (var temp = new TempFolder())
            {
                string[] removed = { "local/cache2/entries/A1", "local/offlinecache/index.sqlite", "roaming/storage/default/https+++site.com/ls/data.sqlite", "roaming/webappsstore.sqlite" };
                foreach (string file in removed.Concat(new[] { "roaming/prefs.js" }))
                {
                    temp.File(file);
                }
                var options = Options();
                options.firefoxRemoveTempData = options.firefoxRemoveDOMData = true;

                new FirefoxHandler().ProcessFireFox(Profile(Path.Combine(temp.Path, "roaming"), Path.Combine(temp.Path, "local")), options);

                Assert.DoesNotContain(removed, temp.Exists);
                Assert.True(temp.Exists("roaming/prefs.js"));
            }
        }

        [Fact]
        public void AuditCountsAndSizesWhatWouldGoAndRemovesNothing()
        {
            using (var temp = new TempFolder())
            {
                string profile = MakeProfile(Path.Combine(temp.Path, "roaming"));
                string local = Path.Combine(temp.Path, "local");
                temp.File("local/cache2/entries/A1", new string('c', 700));
                temp.File("roaming/storage/default/https+++site.com/ls/data.sqlite", new string('d', 500));
                var options = Options();
                options.IsAuditOnlyMode = options.firefoxHistory = options.firefoxCookies = options.firefoxCookiesThirdParty = options.firefoxRemoveTempData = options.firefoxRemoveDOMData = true;
                options.firefoxHistoryCount = options.firefoxCookiesCount = 30;
                long historyBefore = Db.Count(DataEntry.FirefoxHistory, DataEntryUpdateType.TotalDelete);
                long cookiesBefore = Db.Count(DataEntry.FirefoxCookies, DataEntryUpdateType.TotalDelete);
                long thirdPartyBefore = Db.Count(DataEntry.FirefoxCookies, DataEntryUpdateType.ThirdPartyBaseDomainDelete);
                long cacheBefore = DataCounters.overallDataCounters.GetDiskTotal(DataEntry.firefoxTemp, DataEntryUpdateType.OverallTotal);
                long domBefore = DataCounters.overallDataCounters.GetDiskTotal(DataEntry.firefoxDOM, DataEntryUpdateType.OverallTotal);

                new FirefoxHandler().AnalyseFirefox(profile, local, profile, local, options);

                Assert.Equal(2, Db.Count(DataEntry.FirefoxHistory, DataEntryUpdateType.TotalDelete) - historyBefore);
                Assert.Equal(2, Db.Count(DataEntry.FirefoxCookies, DataEntryUpdateType.TotalDelete) - cookiesBefore);
                Assert.Equal(1, Db.Count(DataEntry.FirefoxCookies, DataEntryUpdateType.ThirdPartyBaseDomainDelete) - thirdPartyBefore);
                Assert.Equal(700, DataCounters.overallDataCounters.GetDiskTotal(DataEntry.firefoxTemp, DataEntryUpdateType.OverallTotal) - cacheBefore);
                Assert.Equal(500, DataCounters.overallDataCounters.GetDiskTotal(DataEntry.firefoxDOM, DataEntryUpdateType.OverallTotal) - domBefore);
                Assert.True(temp.Exists("roaming/storage/default/https+++site.com/ls/data.sqlite"));
                Assert.Equal("6", Db.Rows(profile, "places.sqlite", "SELECT count(*) FROM moz_places"));
                Assert.Equal("7", Db.Rows(profile, "cookies.sqlite", "SELECT count(*) FROM moz_cookies"));
                Assert.True(temp.Exists("local/cache2/entries/A1"));
            }
        }

        [Fact]
        public void DataCollectionRecordsEachDeletedCookieAndPlace()
        {
            using (var temp = new TempFolder())
            {
                string profile = MakeProfile(Path.Combine(temp.Path, "roaming"));
                string collection = Path.Combine(temp.Path, "collected");
                var options = Options();
                options.firefoxHistory = options.firefoxCookies = options.blackListCookies = options.blackListHistory = true;
                options.firefoxHistoryCount = options.firefoxCookiesCount = 30;
                options.firefoxDataCollectionRequired = true;
                options.firefoxDataCollectionPath = collection;

                new FirefoxHandler().ProcessFireFox(Profile(profile, Path.Combine(temp.Path, "local")), options);

                string[] cookies = File.ReadAllLines(Path.Combine(collection, "FirefoxCookies_20261210090000_session.csv"));
                string[] places = File.ReadAllLines(Path.Combine(collection, "FirefoxHistory_20261210090000_session.csv"));
                var deletedCookies = cookies.Skip(1).Select(line => line.Split(',')).Where(record => record[4] != DataEntryUpdateType.Unknown.ToString());
                Assert.Equal(new[] { "\".blocked.com\"", "\".keysite.com\"", "\".old.com\"" }, deletedCookies.Select(record => record[5]).OrderBy(x => x));
                Assert.Equal(new[] { "\"https://www.blocked.com/\"", "\"https://www.keysite.com/\"", "\"https://www.old.com/page\"" }, places.Skip(1).Select(line => line.Split(',')[5]).OrderBy(x => x));
            }
        }

        [Fact]
        public void EveryProfileInProfilesIniIsProcessed()
        {
            using (var temp = new TempFolder())
            {
                string roaming = Path.Combine(temp.Path, "roaming");
                string absolute = Path.Combine(temp.Path, "elsewhere", "work");
                MakeProfile(Path.Combine(roaming, "Mozilla", "Firefox", "Profiles", "abcd.default"));
                MakeProfile(absolute);
                temp.File("local/Mozilla/Firefox/Profiles/abcd.default/cache2/A1");
                temp.File("roaming/Mozilla/Firefox/profiles.ini",
                    "[General]\nStartWithLastProfile=1\n\n[Profile0]\nName=default\nIsRelative=1\nPath=Profiles/abcd.default\n\n" +
                    $"[Profile1]\nName = work\nIsRelative = 0\nPath = {absolute}\n");
                var options = Options();
                options.firefoxHistory = options.firefoxRemoveTempData = true;
                options.firefoxHistoryCount = 30;
                string previousAppData = Environment.GetEnvironmentVariable("appdata");
                string previousLocalAppData = Environment.GetEnvironmentVariable("localappdata");
                Environment.SetEnvironmentVariable("appdata", roaming);
                Environment.SetEnvironmentVariable("localappdata", Path.Combine(temp.Path, "local"));
                try
                {
                    Assert.True(new FirefoxHandler().ProcessFireFox(options));
                    Assert.Equal(new[] { "default", "work" }, new FirefoxHandler().GetProfileFolders(FirefoxHandler.FIREFOX_PRIMARY_FOLDER, FirefoxHandler.FIREFOX_SECONDARY_FOLDER).Keys);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("appdata", previousAppData);
                    Environment.SetEnvironmentVariable("localappdata", previousLocalAppData);
                }

                Assert.Equal("4", Db.Rows(Path.Combine(roaming, "Mozilla", "Firefox", "Profiles", "abcd.default"), "places.sqlite", "SELECT count(*) FROM moz_places"));
                Assert.Equal("4", Db.Rows(absolute, "places.sqlite", "SELECT count(*) FROM moz_places"));
                Assert.False(temp.Exists("local/Mozilla/Firefox/Profiles/abcd.default/cache2"));
            }
        }
    }
}
