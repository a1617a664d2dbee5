using System;
using System.IO;
using System.IO.Abstractions;
using LorlaTro;
using LorlaTro.JSONHelper;
using MitalixLogging;
using Xunit;

namespace Mitalix.Tests
{
    public class CommonTests
    {
        private class SiteTable : MitalixSQLite
        {
            public SiteTable(string folder) : base(folder, "sites", new DateTime(1970, 1, 1)) { }
            public override bool CompressDB(bool auditModeOnly) => Vacuum(auditModeOnly, DbType.details);
        }

        [Fact]
        public void SiteFragmentsSelectTheRightRowsOfARealTable()
        {
            using (var temp = new TempFolder())
            {
                string file = Path.Combine(temp.Path, "sites");
                Db.Exec(file, "CREATE TABLE t(host TEXT, name TEXT)",
                    "INSERT INTO t VALUES ('.google.com','SID'),('ads.example.net','_ga'),('o''brien.org','id')");

                using (var db = new SiteTable(temp.Path))
                {
                    Assert.True(db.IsDBAccessible());
                    string keep = db.ProcessKeySite(new[] { "google.com", "o'brien" }, "host");
                    string black = db.ProcessBlackListSite(new[] { "example.net", " " }, "host");
                    string names = db.ProcessCookieListSite(new[] { "_ga", "id" }, "name");

                    Assert.Equal("ads.example.net", Db.Column(file, "SELECT host FROM t WHERE " + keep));
                    Assert.Equal("ads.example.net", Db.Column(file, "SELECT host FROM t WHERE " + black));
                    Assert.Equal("ads.example.net,o'brien.org", Db.Column(file, "SELECT host FROM t WHERE " + names));
                    Assert.Equal("", db.ProcessKeySite(null, "host"));
                    Assert.Equal("", db.ProcessBlackListSite(new string[0], "host"));
                }
            }
        }

        [Fact]
        public void MissingOrBrokenDBIsNotAccessible()
        {
            using (var temp = new TempFolder())
            {
                using (var db = new SiteTable(temp.Path))
                {
                    Assert.False(db.IsDBAccessible());
                }
                temp.File("sites", "not a database at all, just text that is long enough to be read as a header");
                using (var db = new SiteTable(temp.Path))
                {
                    Assert.False(db.IsDBAccessible());
                }
            }
        }

        [Fact]
        public void OnlyPathsOnTheHomeDriveMoveToTheHomeShare()
        {
            string drive = Environment.GetEnvironmentVariable("HOMEDRIVE"), share = Environment.GetEnvironmentVariable("HOMESHARE");
            var resolver = new MitalixHomePath();
            try
            {
                Environment.SetEnvironmentVariable("HOMEDRIVE", "H:");
                Environment.SetEnvironmentVariable("HOMESHARE", @"\\server\home\me\");
                Assert.Equal(@"\\server\home\me\AppData\Chrome", resolver.ResolveHomeShare(@"h:\AppData\Chrome"));
                Assert.Equal(@"C:\Users\me", resolver.ResolveHomeShare(@"C:\Users\me"));
                Environment.SetEnvironmentVariable("HOMESHARE", null);
                Assert.Equal(@"H:\AppData", resolver.ResolveHomeShare(@"H:\AppData"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("HOMEDRIVE", drive);
                Environment.SetEnvironmentVariable("HOMESHARE", share);
            }
        }

        [Fact]
        public void JsonPropertyRemoval()
        {
            using (var temp = new TempFolder())
            {
                string prefs = temp.File("Preferences", "{\"extensions\":{\"settings\":{\"abc\":{\"a\":1},\"def\":{}},\"pinned\":[\"abc\",\"def\"]}}");
                var json = new JSONHelper(new FileSystem());

                Assert.True(json.DeleteProperty(prefs, "extensions.settings", "abc"));
                Assert.True(json.DeletePropertyValue(prefs, "extensions", "pinned", "abc"));
                Assert.Null(json.GetKeyValueFromJSONStringFile(prefs, "extensions.settings.abc"));
                Assert.NotNull(json.GetKeyValueFromJSONStringFile(prefs, "extensions.settings.def"));
                Assert.Equal("[\"def\"]", json.GetTokenValueFromJSONFile(prefs, "extensions", "pinned").Replace(" ", "").Replace("\n", "").Replace("\r", ""));

                temp.File("broken.json", "{ not json");
                Assert.False(json.DeleteProperty(Path.Combine(temp.Path, "broken.json"), "extensions.settings", "abc"));
            }
        }

        [Fact]
        public void ConfigurationValuesAreTypedAsAsked()
        {
            using (var temp = new TempFolder())
            {
                string config = temp.File("CommonConfiguration.json",
                    "{\"Chrome_CookieHistoryDays\":\"30\",\"Compaction\":\"TRUE\",\"BlackListList\":[\"a.com\",\"b.com\"]," +
                    "\"Chrome_CookieCleanDownType\":\"activedays\",\"FolderNameWorking\":\"" + temp.Path.Replace("\\", "\\\\") + "\",\"AzureEmailAddress\":\"\"}");
                Assert.True(MitalixConfigurationSettings.Load(config));

                Assert.Equal(30, MitalixConfigurationSettings.GetValue(ConfgItem.Chrome_CookieHistoryDays, ConfigKeyType.INT));
                Assert.Equal(true, MitalixConfigurationSettings.GetValue(ConfgItem.Compaction, ConfigKeyType.BOOL));
                Assert.Equal(new[] { "a.com", "b.com" }, MitalixConfigurationSettings.GetValue(ConfgItem.BlackListList, ConfigKeyType.MULTISTRING));
                Assert.Equal(CleanDownType.ActiveDays, MitalixConfigurationSettings.GetValue(ConfgItem.Chrome_CookieCleanDownType, ConfigKeyType.CLEANDOWN_COOKIE_REMOVE_TYPE));
                Assert.Equal(CleanDownType.None, MitalixConfigurationSettings.GetValue(ConfgItem.Chrome_HistoryCleanDownType, ConfigKeyType.CLEANDOWN_HISTORY_REMOVE_TYPE));
                Assert.Equal(0, MitalixConfigurationSettings.GetValue(ConfgItem.Firefox_HistoryToRetain, ConfigKeyType.INT));
                Assert.False(MitalixConfigurationSettings.IsAzureOutputValid);
                Assert.Equal(temp.Path + "\\AzureExport", MitalixConfigurationSettings.GetAzureExportFolder());

                Assert.False(MitalixConfigurationSettings.Load(Path.Combine(temp.Path, "missing.json")));
            }
        }

        [Fact]
        public void DataCollectionRecordsCarryTheSiteOrOnlyItsHash()
        {
            using (var temp = new TempFolder())
            {
                var day = new DateTime(2026, 12, 1);
                foreach (bool anonymous in new[] { false, true })
                {
                    string file;
                    using (var logger = new MitalixDataLogger(BrowserType.chrome, DataCollectionType.DeletedData, temp.Path, anonymous ? "Anon" : "Open", false, "20261210", 1, anonymous, "guid", true))
                    {
                        logger.LogData(DataEntryUpdateType.ThirdPartyBaseDomainDelete, "tracker.example.net", day, day, day, "_ga");
                        file = logger.FileName;
                    }
                    Assert.EndsWith((anonymous ? "Anon" : "Open") + "_20261210_guid.csv", file);
                    string[] lines = File.ReadAllLines(file);
                    Assert.Equal(2, lines.Length);
                    Assert.Contains("ThirdPartyBaseDomainDelete", lines[1]);
                    Assert.Contains("\"_ga\"", lines[1]);
                    Assert.Equal(!anonymous, lines[1].Contains("tracker.example.net"));
                }
            }
        }
    }
}
