using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CalmeVel;
using MitalixLogging;
using Xunit;

namespace Mitalix.Tests
{
    public class CalmeVelTests
    {
        /// <summary>
        /// The example's WebCache file, in the ESENT stand-in's layout
        /// </summary>
        private static string MakeWebCache(TempFolder temp)
        {
            string file = Path.Combine(temp.Path, "WebCacheV01.dat");
            Db.Exec(file, File.ReadAllText(Db.RepoFile("examples/WebCacheExample/WebCacheV01.sql")));
            return file;
        }

        [Fact]
        public void ReadsPartitionsContainersEntriesAndCookies()
        {
            using (var temp = new TempFolder())
            using (var webCache = new WebCacheDB(MakeWebCache(temp)))
            {
                Assert.True(webCache.OpenDB());

                var partitions = webCache.GetPartitionEntries().ToList();
                Assert.Equal(new[] { "L/1/0/False", "EmieSiteList/7/1/True" }, partitions.Select(p => $"{p.paritionId}/{p.tableId}/{p.partitionType}/{p.extype}"));
                Assert.Equal(@"c:\users\me\appdata\local\microsoft\windows\inetcache\", partitions[0].directory);

                Assert.Equal(new[] { "1 Content", "2 Cookies", "3 AppCache" }, webCache.GetContainerTables().Select(c => c.containerId + " " + c.name));

                var entries = webCache.GetTableRows("Container_1").ToList();
                Assert.Equal(new long[] { 11, 12, 13 }, entries.Select(e => e.entryId));
                Assert.Equal("https://www.example.com/app.js", entries[1].url);
                Assert.Equal("app[1].js", entries[1].Name);
                Assert.Equal(new DateTime(2027, 1, 1), entries[1].expiryTime);

                Assert.Equal(new[] { "31 https://app.example.com/manifest.appcache", "32 https://old.example.com/manifest.appcache" },
                    webCache.GetAppEntryTableRows("AppCacheEntry_3").Select(e => e.entryId + " " + e.url));

                var cookies = webCache.GetCookieTableRows("Container_2", true).ToList();
                Assert.Equal(new[] { "SID", "PREF" }, cookies[0].cookieInfo.Select(c => c.cookieName));
                Assert.Equal(new DateTime(2027, 3, 1), cookies[0].cookieInfo[1].expiryDate.ToUniversalTime());
                Assert.Equal(new DateTime(2027, 6, 1), cookies[0].expiryTime.ToUniversalTime());
                Assert.Null(webCache.GetCookieTableRows("Container_2").First().cookieInfo);

                var cookiesEx = webCache.GetCookieExTableRows("CookieEntryEx_2").ToList();
                Assert.Equal(new[] { "SID=abc example.com 2027-06-01", "uid=42 tracker.net 2026-11-15" }, cookiesEx.Select(c => $"{c.Name}={c.Value} {c.URL} {c.expiryTime:yyyy-MM-dd}"));

                Assert.Equal(new[] { "container_1", "container_2" }, webCache.CatalogueGeneralContainers("Container_"));
            }

            using (var missing = new WebCacheDB("/nonexistent/WebCacheV01.dat"))
            {
                Assert.False(missing.OpenDB());
            }
        }

        [Fact]
        public void ChangesAndRemovalsAreWrittenToTheFile()
        {
            using (var temp = new TempFolder())
            {
                string file = MakeWebCache(temp);
                using (var webCache = new WebCacheDB(file))
                {
                    Assert.True(webCache.OpenDB());
                    webCache.UpdateFileSizes("Container_1", new Dictionary<long, long> { { 12, 999 } });
                    Assert.True(webCache.UpdateCookieEntryContents("Container_2", 22, Encoding.ASCII.GetBytes("gone")));
                    Assert.False(webCache.UpdateCookieEntryContents("Container_2", 99, Encoding.ASCII.GetBytes("none")));
                    Assert.False(webCache.UpdateCookieEntryContents("Container_9", 22, Encoding.ASCII.GetBytes("none")));
                    Assert.True(webCache.RemoveTableEntries("Container_1", new List<long> { 11, 13 }));
                    Assert.True(webCache.RemoveContainerTableEntries(new List<long> { 3 }));
                    Assert.True(webCache.RemoveCookieTableEntries("Container_2", new List<long> { 21000 }));
                    Assert.True(webCache.RemoveAppDataTableEntriesExcept("AppCacheEntry_3", new List<long> { 32 }));
                    Assert.True(webCache.RemoveTable("CookieEntryEx_2"));
                    Assert.False(webCache.RemoveTable("CookieEntryEx_2"));
                    Assert.False(webCache.RemoveTableEntries("Container_1", new List<long> { 99 }));
                }

                Assert.Equal(BitConverter.ToString(BitConverter.GetBytes(999L)).Replace("-", ""), Db.Column(file, "SELECT hex(FileSize) FROM Container_1"));
                Assert.Equal("2", Db.Column(file, "SELECT count(*) FROM Containers"));
                Assert.Equal("gone", Db.Column(file, "SELECT CAST(Data AS TEXT) FROM Container_2"));
                Assert.Equal("1", Db.Column(file, "SELECT count(*) FROM AppCacheEntry_3"));
                Assert.Equal("0", Db.Column(file, "SELECT count(*) FROM sqlite_master WHERE name = 'CookieEntryEx_2'"));
            }
        }

        [Fact]
        public void CompactionWritesANewFile()
        {
            using (var temp = new TempFolder())
            {
                string compacted = Path.Combine(temp.Path, "compacted.dat");
                using (var webCache = new WebCacheDB(MakeWebCache(temp)))
                {
                    Assert.True(webCache.OpenDB());
                    Assert.True(webCache.CompactDB(compacted));
                }
                Assert.Equal("3", Db.Column(compacted, "SELECT count(*) FROM Container_1"));
            }
        }

        [Fact]
        public void EsentUtlRunsTheToolAndLogsWhatItPrinted()
        {
            using (var temp = new TempFolder())
            {
                string log = Path.Combine(temp.Path, "mitalix.log");
                string db = temp.File("WebCacheV01.dat");
                string path = Environment.GetEnvironmentVariable("PATH");
                Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
                Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(Db.RepoFile("stubs/esentutl.exe")) + Path.PathSeparator + path);
                MitalixLogger.Configure(log, false, false);
                try
                {
                    var esentUtl = new EsentUtl();
                    Assert.True(esentUtl.RecoverDB(db));
                    Assert.Contains("Recover bypassed", File.ReadAllText(log));
                    Assert.DoesNotContain("stand-in", File.ReadAllText(log));

                    esentUtl.RepairDB(db);
                    Assert.Contains($"esentutl stand-in: /p {db} /o", File.ReadAllText(log));
                    temp.File("V01.log");
                    Assert.True(esentUtl.RecoverDB(db));
                    Assert.Contains($"esentutl stand-in: /r v01 /l {temp.Path} /s {temp.Path} /d {temp.Path} /t /o", File.ReadAllText(log));
                    temp.File("LogFiles/edb.log");
                    Assert.True(esentUtl.RecoverSpartanDB(db, temp.Path));
                    Assert.Contains("esentutl stand-in: /r edb /l logfiles /8", File.ReadAllText(log));
                    Assert.Contains($"working folder: {temp.Path}", File.ReadAllText(log));
                    esentUtl.DefragDB(db);
                    Assert.Contains($"esentutl stand-in: /d {db} /v", File.ReadAllText(log));
                }
                finally
                {
                    MitalixLogger.Configure(null, false, false);
                    Environment.SetEnvironmentVariable("PATH", path);
                }
            }
        }
    }
}
