/*
 * Removes favicon data from the favicons SQLite database when it no longer relates to a page in
 * the history database, and can vacuum the file afterwards. ClearFavIcons attaches the history
 * database as historyDB on the inherited _sqlDB connection and then deletes in three dependent
 * steps. First it removes page-to-icon mappings whose page URL is missing from historyDB.urls,
 * then icons that no remaining mapping references, then the bitmaps of those icons. CompressDB
 * records the file size before and after an optional VACUUM.
 */
using System;
using System.Data.SQLite;
using System.Text;
using MitalixLogging;
using LorlaTro;

namespace QuavoZo
{
    public class ChromeFavIconsCleaner : ChromeSQLite, IDisposable
    {
        public ChromeFavIconsCleaner(string chromeDataLocation) : base(chromeDataLocation, "favicons")
        {

        }

        public bool ClearFavIcons()
        {
            // Any failure in the attach or in a delete is logged and makes the result false; this
            // method does not undo deletes that already ran.
            bool success = false;

            try
            {
                // Attach the history database to check the URLs against
                using (SQLiteCommand cmdAttach = _sqlDB.CreateCommand())
                {
                    // Attach the database
                    cmdAttach.CommandText = "attach @dbLocation as historyDB;";
                    // The path is bound as a parameter, and the first delete depends on the
                    // historyDB alias created here.
                    cmdAttach.Parameters.AddWithValue("@dbLocation", GenerateDBLocation("history"));
                    MitalixLogger.Log(LoggingLevel.Trace, string.Format("SQL: Attach history DB:{0}", cmdAttach.CommandText));
                    cmdAttach.ExecuteNonQuery();
                    MitalixLogger.Log(LoggingLevel.Trace, "Attached history DB");
                }

                // Remove Page Urls
                using (SQLiteCommand cmd = _sqlDB.CreateCommand())
                {
                    StringBuilder faviconSQL = new StringBuilder();
                    faviconSQL.Append("DELETE ");
                    faviconSQL.Append("FROM ");
                    faviconSQL.Append("    icon_mapping ");
                    faviconSQL.Append("WHERE ");
                    // Page URLs are compared as exact strings with historyDB.urls.URL, so a
                    // mapping survives only if its page URL is stored there verbatim.
                    faviconSQL.Append(" page_url NOT IN ");
                    faviconSQL.Append("( ");
                    faviconSQL.Append(" SELECT URL FROM historyDB.urls ");
                    faviconSQL.Append(") ");

                    cmd.CommandText = faviconSQL.ToString();

                    MitalixLogger.Log(LoggingLevel.Trace, string.Format("SQL remove icon_mapping:{0}", cmd.CommandText));
                    int faviconRowCount = cmd.ExecuteNonQuery();
                    MitalixLogger.Log(LoggingLevel.Verbose, string.Format("Removed {0} favicons entries", faviconRowCount));
                }

                // Remove Favicons
                using (SQLiteCommand cmd = _sqlDB.CreateCommand())
                {
                    // This runs after the mapping delete, so icons that were referenced only by
                    // removed pages are now orphans and get caught here; the reverse order would
                    // keep them.
                    StringBuilder faviconSQL = new StringBuilder();
                    faviconSQL.Append("DELETE ");
                    faviconSQL.Append("FROM ");
                    faviconSQL.Append("    favicons ");
                    faviconSQL.Append("WHERE ");
                    faviconSQL.Append(" id NOT IN ");
                    faviconSQL.Append("( ");
                    // GROUP BY yields each icon_id still referenced by a mapping once.
                    faviconSQL.Append(" SELECT icon_id FROM icon_mapping GROUP BY icon_id ");
                    faviconSQL.Append(") ");

                    cmd.CommandText = faviconSQL.ToString();

                    MitalixLogger.Log(LoggingLevel.Trace, string.Format("SQL remove favicons:{0}", cmd.CommandText));
                    int faviconRowCount = cmd.ExecuteNonQuery();
                    MitalixLogger.Log(LoggingLevel.Verbose, string.Format("Removed {0} favicons entries", faviconRowCount));
                }

                // Remove Favicon Bitmaps
                using (SQLiteCommand cmd = _sqlDB.CreateCommand())
                {
                    // Bitmaps are pruned against the same remaining mappings by icon_id, not
                    // against the favicons rows removed just before.
                    StringBuilder faviconSQL = new StringBuilder();
                    faviconSQL.Append("DELETE ");
                    faviconSQL.Append("FROM ");
                    faviconSQL.Append("    favicon_bitmaps ");
                    faviconSQL.Append("WHERE ");
                    faviconSQL.Append(" icon_id NOT IN ");
                    faviconSQL.Append("( ");
                    faviconSQL.Append(" SELECT icon_id FROM icon_mapping GROUP BY icon_id ");
                    faviconSQL.Append(") ");

                    cmd.CommandText = faviconSQL.ToString();

                    MitalixLogger.Log(LoggingLevel.Trace, string.Format("SQL remove favicon_bitmaps:{0}", cmd.CommandText));
                    int faviconRowCount = cmd.ExecuteNonQuery();
                    MitalixLogger.Log(LoggingLevel.Verbose, string.Format("Removed {0} favicon_bitmaps entries", faviconRowCount));
                }

                success = true;
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.Error, ex, "Clearing Chrome favicons");
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Compresses the database.
        /// </summary>
        /// <param name="auditModeOnly">if set to <c>true</c> [only check, in audit mode].</param>
        /// <returns></returns>
        public override bool CompressDB(bool auditModeOnly)
        {
            // This follows the same pattern as the cookie cleaner: size before, then VACUUM and a
            // connection close unless in audit mode, then size after. The figures are filed under
            // DbType.Chrome.
            bool success = false;

            try
            {
                long mainDBSizeStart = FileManager.GetFileSize(_dbLocation);

                if (!auditModeOnly)
                {
                    using (SQLiteCommand cmd = _sqlDB.CreateCommand())
                    {
                        StringBuilder baseSQL = new StringBuilder();
                        baseSQL.Append(" VACUUM;");

                        cmd.CommandText = baseSQL.ToString();
                        MitalixLogger.Log(LoggingLevel.Trace, string.Format("compress favicons:{0}", baseSQL.ToString()));
                        int rowCount = cmd.ExecuteNonQuery();
                        MitalixLogger.Log(LoggingLevel.Verbose, string.Format("Compress favicons {0} entries", rowCount));
                        success = true;
                    }

                    if (_sqlDB != null)
                    {
                        _sqlDB.Close();
                    }
                }

                long mainDBSizeEnd = FileManager.GetFileSize(_dbLocation);

                DataCounters.overallDataCounters.UpdateCompressionStats(DbType.Chrome, mainDBSizeStart, mainDBSizeEnd);
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.Error, ex, "Compressing Chrome favicons");
                success = false;
            }

            return success;
        }
    }
}
