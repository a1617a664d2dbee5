// STAND-IN for the ManagedEsent package (namespace Microsoft.Isam.Esent.Interop) and for ESENT, Windows' own
// database engine, neither of which can be had here. It holds exactly the types and members that
// CalmeVel/src/CalmeVel/EsentLib.cs calls, written from those calls.
//
// File layout: the database file is a SQLite file with one table per ESENT table, of the same name. Each column
// holds the bytes that ESENT would hand back: Int64 / Int32 / Int16 little-endian, Unicode text as UTF-16LE,
// ASCII text as its bytes (a SQL NULL is a column with no value). MSysObjects is not stored: it lists the
// file's tables, each with Type 1 (Int16) and its Name (ASCII). A cursor reads its table's rows in rowid order
// when the table is opened; JetDelete, JetPrepareUpdate / JetSetColumn / JetUpdate and JetDeleteTable change
// the file, and JetCompact writes a compacted copy (VACUUM INTO) to the output file.
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;

namespace Microsoft.Isam.Esent.Interop
{
    public enum JET_wrn { Success = 0 }

    public enum JET_param { SystemPath, TempPath, LogFilePath, CircularLog, Recovery, DatabasePageSize, NoInformationEvent }

    public enum JET_prep { Replace }

    public enum TermGrbit { Complete }

    [Flags]
    public enum AttachDatabaseGrbit { None = 0, DeleteCorruptIndexes = 0x10, EnableAttachDbBackgroundMaintenance = 0x800 }

    public static class Windows8Grbits
    {
        public const AttachDatabaseGrbit EnableAttachDbBackgroundMaintenance = AttachDatabaseGrbit.EnableAttachDbBackgroundMaintenance;
    }

    public enum OpenDatabaseGrbit { None }

    public enum CloseDatabaseGrbit { None }

    [Flags]
    public enum OpenTableGrbit { None = 0, Updatable = 0x4, ReadOnly = 0x8, Sequential = 0x8000 }

    public enum SetColumnGrbit { None }

    public enum CommitTransactionGrbit { None }

    public enum CompactGrbit { None }

    public struct JET_INSTANCE
    {
        public static readonly JET_INSTANCE Nil = new JET_INSTANCE();
    }

    public struct JET_SESID
    {
        public static readonly JET_SESID Nil = new JET_SESID();
    }

    public struct JET_DBID
    {
        internal int Value;
        public static readonly JET_DBID Nil = new JET_DBID();
        public static bool operator ==(JET_DBID a, JET_DBID b) => a.Value == b.Value;
        public static bool operator !=(JET_DBID a, JET_DBID b) => a.Value != b.Value;
        public override bool Equals(object obj) => obj is JET_DBID other && other.Value == Value;
        public override int GetHashCode() => Value;
    }

    public struct JET_TABLEID
    {
        internal int Value;
        public static readonly JET_TABLEID Nil = new JET_TABLEID();
        public bool IsInvalid => Value == 0;
        public static bool operator ==(JET_TABLEID a, JET_TABLEID b) => a.Value == b.Value;
        public static bool operator !=(JET_TABLEID a, JET_TABLEID b) => a.Value != b.Value;
        public override bool Equals(object obj) => obj is JET_TABLEID other && other.Value == Value;
        public override int GetHashCode() => Value;
    }

    public class JET_COLUMNID
    {
        internal string Name;
    }

    public class JET_SETINFO
    {
    }

    public class EsentErrorException : Exception
    {
        public EsentErrorException(string message) : base(message) { }
    }

    public class Instance : IDisposable
    {
        internal readonly Dictionary<string, SQLiteConnection> Attached = new Dictionary<string, SQLiteConnection>(StringComparer.OrdinalIgnoreCase);
        internal int TransactionLevel;

        public Instance(string name, string displayName, TermGrbit termGrbit) { }

        public void Init() { }

        public void Dispose()
        {
            Attached.Values.ToList().ForEach(connection => connection.Dispose());
            Attached.Clear();
        }
    }

    public class Session : IDisposable
    {
        internal readonly Instance Instance;

        public Session(Instance instance)
        {
            Instance = instance;
        }

        public void Dispose() { }
    }

    public class Table : IDisposable
    {
        private readonly Session _session;
        private readonly JET_TABLEID _tableId;

        public Table(Session session, JET_DBID dbid, string name, OpenTableGrbit grbit)
        {
            if (!Api.TryOpenTable(session, dbid, name, grbit, out _tableId))
            {
                throw new EsentErrorException(string.Format("JET_errObjectNotFound: {0}", name));
            }
            _session = session;
        }

        public static implicit operator JET_TABLEID(Table table) => table._tableId;

        public void Dispose()
        {
            Api.JetCloseTable(_session, _tableId);
        }
    }

    public class Transaction : IDisposable
    {
        private readonly Session _session;
        private bool _open;

        public Transaction(Session session)
        {
            _session = session;
            Api.JetBeginTransaction(session);
            _open = true;
        }

        public void Commit(CommitTransactionGrbit grbit)
        {
            Api.JetCommitTransaction(_session, grbit);
            _open = false;
        }

        public void Dispose()
        {
            if (_open)
            {
                Api.Execute(_session.Instance, "ROLLBACK");
                _session.Instance.TransactionLevel = 0;
                _open = false;
            }
        }
    }

    public static class Api
    {
        private class Cursor
        {
            public SQLiteConnection Connection;
            public string Table;
            public List<string> Columns;
            public List<long> RowIds = new List<long>();
            public List<Dictionary<string, byte[]>> Rows = new List<Dictionary<string, byte[]>>();
            public int Position = -1;
            public Dictionary<string, byte[]> Update;
        }

        private static readonly Dictionary<int, SQLiteConnection> Databases = new Dictionary<int, SQLiteConnection>();
        private static readonly Dictionary<int, Cursor> Cursors = new Dictionary<int, Cursor>();
        private static int _nextHandle;

        public static JET_wrn JetSetSystemParameter(JET_INSTANCE instance, JET_SESID sesid, JET_param paramid, int paramValue, string paramString)
        {
            return JET_wrn.Success;
        }

        public static JET_wrn JetAttachDatabase(Session session, string database, AttachDatabaseGrbit grbit)
        {
            string path = Path.GetFullPath(database);
            if (!File.Exists(path))
            {
                throw new EsentErrorException(string.Format("JET_errFileNotFound: {0}", database));
            }
            if (!session.Instance.Attached.ContainsKey(path))
            {
                var connection = new SQLiteConnection(string.Format("Data Source={0}", path));
                connection.Open();
                session.Instance.Attached[path] = connection;
            }
            return JET_wrn.Success;
        }

        public static void JetDetachDatabase(Session session, string database)
        {
            string path = Path.GetFullPath(database);
            if (!session.Instance.Attached.TryGetValue(path, out SQLiteConnection connection))
            {
                throw new EsentErrorException(string.Format("JET_errDatabaseNotFound: {0}", database));
            }
            connection.Dispose();
            session.Instance.Attached.Remove(path);
        }

        public static JET_wrn JetOpenDatabase(Session session, string database, string connect, out JET_DBID dbid, OpenDatabaseGrbit grbit)
        {
            OpenDatabase(session, database, out dbid, grbit);
            return JET_wrn.Success;
        }

        public static void OpenDatabase(Session session, string database, out JET_DBID dbid, OpenDatabaseGrbit grbit)
        {
            if (!session.Instance.Attached.TryGetValue(Path.GetFullPath(database), out SQLiteConnection connection))
            {
                throw new EsentErrorException(string.Format("JET_errDatabaseNotFound: {0}", database));
            }
            dbid = new JET_DBID { Value = ++_nextHandle };
            Databases[dbid.Value] = connection;
        }

        public static void JetCloseDatabase(Session session, JET_DBID dbid, CloseDatabaseGrbit grbit)
        {
            Databases.Remove(dbid.Value);
        }

        public static bool TryOpenTable(Session session, JET_DBID dbid, string tablename, OpenTableGrbit grbit, out JET_TABLEID tableid)
        {
            tableid = JET_TABLEID.Nil;
            SQLiteConnection connection = Databases[dbid.Value];
            var cursor = new Cursor { Connection = connection, Table = tablename };
            if (string.Equals(tablename, "MSysObjects", StringComparison.OrdinalIgnoreCase))
            {
                cursor.Columns = new List<string> { "Type", "Name" };
                foreach (string name in TableNames(connection))
                {
                    cursor.RowIds.Add(0);
                    cursor.Rows.Add(new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase) { { "Type", BitConverter.GetBytes((short)1) }, { "Name", Encoding.ASCII.GetBytes(name) } });
                }
            }
            else if (TableNames(connection).Contains(tablename, StringComparer.OrdinalIgnoreCase))
            {
                cursor.Columns = Query(connection, string.Format("SELECT name FROM pragma_table_info('{0}')", tablename.Replace("'", "''")));
                using (SQLiteCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = string.Format("SELECT rowid AS esent_rowid, * FROM \"{0}\" ORDER BY rowid", tablename);
                    using (SQLiteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            cursor.RowIds.Add(reader.GetInt64(0));
                            var row = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
                            for (int column = 1; column < reader.FieldCount; column++)
                            {
                                row[reader.GetName(column)] = reader.IsDBNull(column) ? null : (byte[])reader.GetValue(column);
                            }
                            cursor.Rows.Add(row);
                        }
                    }
                }
            }
            else
            {
                return false;
            }

            tableid = new JET_TABLEID { Value = ++_nextHandle };
            Cursors[tableid.Value] = cursor;
            return true;
        }

        public static void JetCloseTable(Session session, JET_TABLEID tableid)
        {
            Cursors.Remove(tableid.Value);
        }

        public static IDictionary<string, JET_COLUMNID> GetColumnDictionary(Session session, JET_TABLEID tableid)
        {
            return Cursors[tableid.Value].Columns.ToDictionary(name => name, name => new JET_COLUMNID { Name = name }, StringComparer.OrdinalIgnoreCase);
        }

        public static bool TryMoveFirst(Session session, JET_TABLEID tableid)
        {
            Cursor cursor = Cursors[tableid.Value];
            cursor.Position = 0;
            return cursor.Rows.Count > 0;
        }

        public static void MoveBeforeFirst(Session session, JET_TABLEID tableid)
        {
            Cursors[tableid.Value].Position = -1;
        }

        public static bool TryMoveNext(Session session, JET_TABLEID tableid)
        {
            Cursor cursor = Cursors[tableid.Value];
            do
            {
                cursor.Position++;
            }
            while (cursor.Position < cursor.Rows.Count && cursor.Rows[cursor.Position] == null);
            return cursor.Position < cursor.Rows.Count;
        }

        public static byte[] RetrieveColumn(Session session, JET_TABLEID tableid, JET_COLUMNID columnid)
        {
            CurrentRow(Cursors[tableid.Value]).TryGetValue(columnid.Name, out byte[] value);
            return value;
        }

        private static Dictionary<string, byte[]> CurrentRow(Cursor cursor)
        {
            if (cursor.Position < 0 || cursor.Position >= cursor.Rows.Count || cursor.Rows[cursor.Position] == null)
            {
                throw new EsentErrorException("JET_errNoCurrentRecord");
            }
            return cursor.Rows[cursor.Position];
        }

        public static long? RetrieveColumnAsInt64(Session session, JET_TABLEID tableid, JET_COLUMNID columnid)
        {
            byte[] value = RetrieveColumn(session, tableid, columnid);
            return value == null ? (long?)null : BitConverter.ToInt64(value, 0);
        }

        public static int? RetrieveColumnAsInt32(Session session, JET_TABLEID tableid, JET_COLUMNID columnid)
        {
            byte[] value = RetrieveColumn(session, tableid, columnid);
            return value == null ? (int?)null : BitConverter.ToInt32(value, 0);
        }

        public static short? RetrieveColumnAsInt16(Session session, JET_TABLEID tableid, JET_COLUMNID columnid)
        {
            byte[] value = RetrieveColumn(session, tableid, columnid);
            return value == null ? (short?)null : BitConverter.ToInt16(value, 0);
        }

        public static void JetBeginTransaction(Session session)
        {
            if (session.Instance.TransactionLevel++ == 0)
            {
                Execute(session.Instance, "BEGIN");
            }
        }

        public static void JetCommitTransaction(Session session, CommitTransactionGrbit grbit)
        {
            if (--session.Instance.TransactionLevel == 0)
            {
                Execute(session.Instance, "COMMIT");
            }
        }

        public static void JetPrepareUpdate(Session session, JET_TABLEID tableid, JET_prep prep)
        {
            CurrentRow(Cursors[tableid.Value]);
            Cursors[tableid.Value].Update = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        }

        public static void JetSetColumn(Session session, JET_TABLEID tableid, JET_COLUMNID columnid, byte[] data, int dataSize, SetColumnGrbit grbit, JET_SETINFO setinfo)
        {
            Cursors[tableid.Value].Update[columnid.Name] = data?.Take(dataSize).ToArray();
        }

        public static void JetUpdate(Session session, JET_TABLEID tableid)
        {
            Cursor cursor = Cursors[tableid.Value];
            foreach (var column in cursor.Update)
            {
                using (SQLiteCommand cmd = cursor.Connection.CreateCommand())
                {
                    cmd.CommandText = string.Format("UPDATE \"{0}\" SET \"{1}\" = @value WHERE rowid = @rowid", cursor.Table, column.Key);
                    cmd.Parameters.AddWithValue("@value", column.Value);
                    cmd.Parameters.AddWithValue("@rowid", cursor.RowIds[cursor.Position]);
                    cmd.ExecuteNonQuery();
                }
                cursor.Rows[cursor.Position][column.Key] = column.Value;
            }
            cursor.Update = null;
        }

        public static void JetDelete(Session session, JET_TABLEID tableid)
        {
            Cursor cursor = Cursors[tableid.Value];
            CurrentRow(cursor);
            using (SQLiteCommand cmd = cursor.Connection.CreateCommand())
            {
                cmd.CommandText = string.Format("DELETE FROM \"{0}\" WHERE rowid = @rowid", cursor.Table);
                cmd.Parameters.AddWithValue("@rowid", cursor.RowIds[cursor.Position]);
                cmd.ExecuteNonQuery();
            }
            cursor.Rows[cursor.Position] = null;
        }

        public static void JetDeleteTable(Session session, JET_DBID dbid, string tablename)
        {
            using (SQLiteCommand cmd = Databases[dbid.Value].CreateCommand())
            {
                cmd.CommandText = string.Format("DROP TABLE \"{0}\"", tablename);
                cmd.ExecuteNonQuery();
            }
        }

        public static void JetCompact(Session session, string sourceDatabase, string destinationDatabase, object statusCallback, object ignored, CompactGrbit grbit)
        {
            if (!session.Instance.Attached.TryGetValue(Path.GetFullPath(sourceDatabase), out SQLiteConnection connection))
            {
                throw new EsentErrorException(string.Format("JET_errDatabaseNotFound: {0}", sourceDatabase));
            }
            using (SQLiteCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = "VACUUM INTO @destination";
                cmd.Parameters.AddWithValue("@destination", Path.GetFullPath(destinationDatabase));
                cmd.ExecuteNonQuery();
            }
        }

        internal static void Execute(Instance instance, string sql)
        {
            foreach (SQLiteConnection connection in instance.Attached.Values)
            {
                using (SQLiteCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();
                }
            }
        }

        private static List<string> TableNames(SQLiteConnection connection)
        {
            return Query(connection, "SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY rowid");
        }

        private static List<string> Query(SQLiteConnection connection, string sql)
        {
            var values = new List<string>();
            using (SQLiteCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = sql;
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        values.Add(reader.GetString(0));
                    }
                }
            }
            return values;
        }
    }
}
