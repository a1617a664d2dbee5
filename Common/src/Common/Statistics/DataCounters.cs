using System;
using System.Collections.Generic;
using System.Text;

namespace LorlaTro
{
    /// <summary>
    /// Totals of the items and bytes found and removed, and of the database sizes before and after compaction
    /// </summary>
    public class DataCounters
    {
        public static DataCounters overallDataCounters = new DataCounters();

        private static readonly string[] UpdateTypeNames = { "retention / black list", "third party", "third-party names", "expired", "rows after", "found", "removed" };

        private readonly object _lock = new object();
        private readonly SortedDictionary<Tuple<DataEntry, DataEntryUpdateType>, long> _counts = new SortedDictionary<Tuple<DataEntry, DataEntryUpdateType>, long>();
        private readonly SortedDictionary<Tuple<DataEntry, DataEntryUpdateType>, long> _diskTotals = new SortedDictionary<Tuple<DataEntry, DataEntryUpdateType>, long>();
        private readonly SortedDictionary<DbType, long[]> _compression = new SortedDictionary<DbType, long[]>();

        public void UpdateCounterTotals(DataEntry entry, DataEntryUpdateType updateType, int count)
        {
            Add(_counts, entry, updateType, count);
        }

        public void UpdateDiskTotals(DataEntry entry, DataEntryUpdateType updateType, long bytes)
        {
            Add(_diskTotals, entry, updateType, bytes);
        }

        public void UpdateCompressionStats(DbType dbType, long sizeBefore, long sizeAfter)
        {
            lock (_lock)
            {
                if (!_compression.ContainsKey(dbType))
                {
                    _compression[dbType] = new long[2];
                }
                _compression[dbType][0] += sizeBefore;
                _compression[dbType][1] += sizeAfter;
            }
        }

        public long GetCounterTotal(DataEntry entry, DataEntryUpdateType updateType)
        {
            return Get(_counts, entry, updateType);
        }

        public long GetDiskTotal(DataEntry entry, DataEntryUpdateType updateType)
        {
            return Get(_diskTotals, entry, updateType);
        }

        /// <summary>
        /// The totals as a short report, a line each
        /// </summary>
        public string GetReport()
        {
            StringBuilder report = new StringBuilder();
            lock (_lock)
            {
                foreach (var item in _counts)
                {
                    report.AppendLine(string.Format("{0} {1}: {2} items", item.Key.Item1, UpdateTypeNames[(int)item.Key.Item2], item.Value));
                }
                foreach (var item in _diskTotals)
                {
                    report.AppendLine(string.Format("{0} {1}: {2} bytes", item.Key.Item1, UpdateTypeNames[(int)item.Key.Item2], item.Value));
                }
                foreach (var item in _compression)
                {
                    report.AppendLine(string.Format("{0} databases: {1} bytes before, {2} bytes after", item.Key, item.Value[0], item.Value[1]));
                }
            }
            return report.Length > 0 ? report.ToString() : "Nothing found" + Environment.NewLine;
        }

        private void Add(IDictionary<Tuple<DataEntry, DataEntryUpdateType>, long> totals, DataEntry entry, DataEntryUpdateType updateType, long value)
        {
            lock (_lock)
            {
                var key = Tuple.Create(entry, updateType);
                totals[key] = Get(totals, entry, updateType) + value;
            }
        }

        private long Get(IDictionary<Tuple<DataEntry, DataEntryUpdateType>, long> totals, DataEntry entry, DataEntryUpdateType updateType)
        {
            lock (_lock)
            {
                long value;
                return totals.TryGetValue(Tuple.Create(entry, updateType), out value) ? value : 0;
            }
        }
    }
}
