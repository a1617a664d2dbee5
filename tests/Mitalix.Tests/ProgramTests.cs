using System;
using System.IO;
using MitalixLogging;
using Xunit;

namespace Mitalix.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void AuditCountsThenCleanDownRemovesAndAMissingConfigurationIsReported()
        {
            using (var temp = new TempFolder())
            {
                string chromeProfile = ChromeTests.MakeProfile(Path.Combine(temp.Path, "appdata", "local", "google", "chrome", "user data"), "default");
                string firefoxProfile = FirefoxTests.MakeProfile(Path.Combine(temp.Path, "roaming", "Mozilla", "Firefox", "Profiles", "abcd.default"));
                temp.File("roaming/Mozilla/Firefox/profiles.ini", "[General]\nStartWithLastProfile=1\n\n[Profile0]\nName=default\nIsRelative=1\nPath=Profiles/abcd.default\n");
                temp.File("local/Mozilla/Firefox/Profiles/abcd.default/cache2/entries/A1", new string('c', 500));
                string configuration = Path.Combine(temp.Path, "CommonConfiguration.json");
                File.Copy(Db.RepoFile("Mitalix/CommonConfiguration.json"), configuration);
                var variables = new[] { "userprofile", "appdata", "localappdata" };
                var previous = Array.ConvertAll(variables, Environment.GetEnvironmentVariable);
                var output = new StringWriter();
                var error = new StringWriter();
                TextWriter stdout = Console.Out, stderr = Console.Error;
                Environment.SetEnvironmentVariable("userprofile", temp.Path);
                Environment.SetEnvironmentVariable("appdata", Path.Combine(temp.Path, "roaming"));
                Environment.SetEnvironmentVariable("localappdata", Path.Combine(temp.Path, "local"));
                Console.SetOut(output);
                Console.SetError(error);
                try
                {
                    Assert.Equal(0, Program.Main(new[] { configuration, "/audit" }));
                    Assert.Contains("ChromeHistory retention / black list: 2 items", output.ToString());
                    Assert.Contains("FirefoxHistory retention / black list: 2 items", output.ToString());
                    Assert.Contains("firefoxTemp found: 500 bytes", output.ToString());
                    Assert.Equal("4", Db.Column(Path.Combine(chromeProfile, "history"), "SELECT count(*) FROM urls"));
                    Assert.Equal("6", Db.Column(Path.Combine(firefoxProfile, "places.sqlite"), "SELECT count(*) FROM moz_places"));
                    Assert.True(temp.Exists("local/Mozilla/Firefox/Profiles/abcd.default/cache2"));

                    output.GetStringBuilder().Clear();
                    Assert.Equal(0, Program.Main(new[] { configuration }));
                    Assert.Contains("ChromeHistory retention / black list: 2 items", output.ToString());
                    Assert.Contains("firefoxTemp removed: 500 bytes", output.ToString());
                    Assert.Equal("1,4", Db.Column(Path.Combine(chromeProfile, "history"), "SELECT id FROM urls ORDER BY id"));
                    Assert.Equal("B,SID", Db.Column(Path.Combine(chromeProfile, "cookies"), "SELECT name FROM cookies ORDER BY name"));
                    Assert.Equal("4", Db.Column(Path.Combine(firefoxProfile, "places.sqlite"), "SELECT count(*) FROM moz_places"));
                    Assert.False(temp.Exists("local/Mozilla/Firefox/Profiles/abcd.default/cache2"));
                    Assert.True(temp.Exists("local/Mitalix/Mitalix.log"));

                    Assert.Equal(1, Program.Main(new[] { Path.Combine(temp.Path, "missing.json") }));
                    Assert.Contains("missing.json is missing", error.ToString());
                }
                finally
                {
                    Console.SetOut(stdout);
                    Console.SetError(stderr);
                    MitalixLogger.Configure(null, false, false);
                    for (int i = 0; i < variables.Length; i++)
                    {
                        Environment.SetEnvironmentVariable(variables[i], previous[i]);
                    }
                }
            }
        }
    }
}
