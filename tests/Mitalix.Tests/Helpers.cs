using System;
using System.Data.SQLite;
using System.IO;
using LorlaTro;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mitalix.Tests
{
    /// <summary>
    /// A temporary folder for a test's profile, removed afterwards
    /// </summary>
    public sealed class TempFolder : IDisposable
    {
        public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "mitalix-" + Guid.NewGuid().ToString("N"));

        public TempFolder()
        {
            Directory.CreateDirectory(Path);
        }

        /// <summary>
        /// Write a file below the folder (folders made as needed); its full path
        /// </summary>
        public string File(string relativePath, string content = "x")
        {
            string path = System.IO.Path.Combine(Path, relativePath);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, content);
            return path;
        }

        public bool Exists(string relativePath)
        {
            string path = System.IO.Path.Combine(Path, relativePath);
            return System.IO.File.Exists(path) || Directory.Exists(path);
        }

        public void Dispose()
        {
            Directory.Delete(Path, true);
        }
    }

    public static class Db
    {
        /// <summary>
        /// Run statements on the SQLite file, made if absent
        /// </summary>
        public static void Exec(string file, params string[] statements)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (var connection = new SQLiteConnection("Data Source=" + file))
            {
                connection.Open();
                foreach (string sql in statements)
                {
                    using (var cmd = connection.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// The first column of each row, joined with commas
        /// </summary>
        public static string Column(string file, string sql)
        {
            using (var connection = new SQLiteConnection("Data Source=" + file))
            {
                connection.Open();
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    using (var reader = cmd.ExecuteReader())
                    {
                        var values = new System.Collections.Generic.List<string>();
                        while (reader.Read())
                        {
                            values.Add(reader[0].ToString());
                        }
                        return string.Join(",", values);
                    }
                }
            }
        }

        /// <summary>
        /// The first column of each row of a DB in the profile folder
        /// </summary>
        public static string Rows(string profile, string db, string sql)
        {
            return Column(Path.Combine(profile, db), sql);
        }

        /// <summary>
        /// Microseconds since the epoch for a day relative to the test's today
        /// </summary>
        public static long Micro(DateTime epoch, DateTime day)
        {
            return (day - epoch).Ticks / 10;
        }

        /// <summary>
        /// A file of the repository, found above the test's folder
        /// </summary>
        public static string RepoFile(string relativePath)
        {
            for (string folder = AppDomain.CurrentDomain.BaseDirectory; folder != null; folder = Path.GetDirectoryName(folder))
            {
                if (File.Exists(Path.Combine(folder, relativePath)))
                {
                    return Path.Combine(folder, relativePath);
                }
            }
            throw new FileNotFoundException(relativePath);
        }

        public static long Count(DataEntry entry, DataEntryUpdateType type)
        {
            return DataCounters.overallDataCounters.GetCounterTotal(entry, type);
        }
    }
}
