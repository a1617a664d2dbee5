using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using LorlaTro;

namespace MitalixLogging
{
    public enum BrowserType
    {
        chrome,
        Firefox,
    }

    public enum DataCollectionType
    {
        DeletedData,
        DeletedOnly,
    }

    /// <summary>
    /// Records each deleted item, a line each, in a file named from the data name, logon time and session
    /// </summary>
    public class MitalixDataLogger : IDisposable
    {
        private readonly StreamWriter _writer;
        private readonly BrowserType _browser;
        private readonly DataCollectionType _collectionType;
        private readonly int _recordVersion;
        private readonly bool _anonymous;
        private readonly string _sessionGuid;

        /// <summary>
        /// The file the records are written to
        /// </summary>
        public string FileName { get; private set; }

        public MitalixDataLogger(BrowserType browser, DataCollectionType collectionType, string folder, string name, bool encrypted, string logonTime, int recordVersion, bool anonymous, string sessionGuid, bool writeHeader)
        {
            _browser = browser;
            _collectionType = collectionType;
            _recordVersion = recordVersion;
            _anonymous = anonymous;
            _sessionGuid = sessionGuid;

            folder = Environment.ExpandEnvironmentVariables(folder);
            Directory.CreateDirectory(folder);
            FileName = string.Format("{0}\\{1}_{2}_{3}.csv", folder, name, logonTime, sessionGuid);
            bool newFile = !File.Exists(FileName);
            _writer = new StreamWriter(FileName, true, Encoding.UTF8);
            if (newFile && writeHeader)
            {
                _writer.WriteLine("Version,Browser,Collection,Session,Rule,Site,Created,LastAccessed,Expires,Name");
            }
        }

        public void LogData(DataEntryUpdateType rule, string site, DateTime created, DateTime lastAccessed, DateTime expires, string name)
        {
            if (_anonymous)
            {
                using (SHA256 sha = SHA256.Create())
                {
                    site = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(site))).Replace("-", "");
                }
            }

            _writer.WriteLine(string.Join(",", _recordVersion, _browser, _collectionType, _sessionGuid, rule, Quote(site),
                created.ToString("s"), lastAccessed.ToString("s"), expires.ToString("s"), Quote(name)));
        }

        public void Dispose()
        {
            _writer.Dispose();
        }

        private static string Quote(string value)
        {
            return "\"" + (value ?? "").Replace("\"", "\"\"") + "\"";
        }
    }
}
