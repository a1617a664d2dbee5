/*
 * Prunes a Firefox favicons SQLite database against the browsing history: places.sqlite is
 * attached to the same connection as historyDB, then four DELETE statements run in a fixed order,
 * each relying on the rows the previous one removed. Pages missing from history go first, then
 * icon-to-page links whose page is gone, then non-root icons no longer linked to any page, then
 * root icons with no matching history site. GetFavIconsDetailsOnly lists the icon URLs that
 * remain, and CompressDB vacuums and closes the connection, so it comes last.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Text;
using MitalixLogging;
using LorlaTro;

namespace CynoTec
{
    /// <summary>
    /// Uses the same base class as the cookie cleaner, given the file name favicons.sqlite.
    /// </summary>
    public class FirefoxFavIconsCleaner : FirefoxSQLite, IDisposable
    {
        public FirefoxFavIconsCleaner(string firefoxDataLocation)
            :
            base(firefoxDataLocation, "favicons.sqlite")
        {

        }

        /// <summary>
        /// Remove bad favicons
        /// </summary>
        public bool ClearFavIcons()
        {
            // Returns false after logging if any step throws; statements that already ran keep
            // their deletions, since no transaction is opened here.
            bool retValue = false;

            try
            {
                using (SQLiteCommand sqlAttach = _sqlDB.CreateCommand())
                {
                    // historyDB is named explicitly in the first and last deletes, so this attach
                    // must come before them.
                    sqlAttach.CommandText = string.Format("attach '{0}' as historyDB;", GenerateDBLocation("places.sqlite").Replace("'", "''"));
                    MitalixLogger.Log(LoggingLevel.Trace, string.Format("SQL: Attach history DB:{0}", sqlAttach.CommandText));
                    sqlAttach.ExecuteNonQuery();
                    MitalixLogger.Log(LoggingLevel.Trace, "Attached history DB");
                }

                using (SQLiteCommand sqlQuery = _sqlDB.CreateCommand())
                {
                    StringBuilder sqlDataDisplayCommandSQL = new StringBuilder();
                    sqlDataDisplayCommandSQL.Append("DELETE ");
                    sqlDataDisplayCommandSQL.Append("FROM ");
                    sqlDataDisplayCommandSQL.Append("    moz_pages_w_icons ");
                    sqlDataDisplayCommandSQL.Append("WHERE ");
                    // A page survives only if its exact URL text is a moz_places URL; any
                    // difference, such as a trailing slash, leaves it unmatched.
                    sqlDataDisplayCommandSQL.Append(" page_url NOT IN ");
                    sqlDataDisplayCommandSQL.Append("( ");
                    sqlDataDisplayCommandSQL.Append(" SELECT URL FROM historyDB.moz_places ");
                    sqlDataDisplayCommandSQL.Append(") ");

                    sqlQuery.CommandText = sqlDataDisplayCommandSQL.ToString();
                    MitalixLogger.Log(LoggingLevel.Trace, string.Format("SQL remove icon_mapping:{0}", sqlQuery.CommandText));

                    int noRemoved = sqlQuery.ExecuteNonQuery();
                    MitalixLogger.Log(LoggingLevel.Verbose, string.Format("Removed {0} favicons entries", noRemoved));
                }

                using (SQLiteCommand sqlQuery = _sqlDB.CreateCommand())
                {
                    StringBuilder sqlDataDisplayCommandSQL = new StringBuilder();
                    sqlDataDisplayCommandSQL.Append("DELETE ");
                    sqlDataDisplayCommandSQL.Append("FROM ");
                    sqlDataDisplayCommandSQL.Append("    moz_icons_to_pages ");
                    sqlDataDisplayCommandSQL.Append("WHERE ");
                    // Runs after the page delete so that links to pages just removed become
                    // orphans here. The IS NOT NULL filter matters: NOT IN against a list
                    // containing NULL is never true, which would stop every deletion; GROUP BY
                    // only removes duplicate ids.
                    sqlDataDisplayCommandSQL.Append(" page_id NOT IN ");
                    sqlDataDisplayCommandSQL.Append("( ");
                    sqlDataDisplayCommandSQL.Append(" SELECT id FROM moz_pages_w_icons WHERE id IS NOT NULL GROUP BY id ");
                    sqlDataDisplayCommandSQL.Append(") ");
                    
                    sqlQuery.CommandText = sqlDataDisplayCommandSQL.ToString();
                    MitalixLogger.Log(LoggingLevel.Trace, string.Format("SQL remove favicons page mapings:{0}", sqlQuery.CommandText));

                    int noRemoved = sqlQuery.ExecuteNonQuery();
                    MitalixLogger.Log(LoggingLevel.Verbose, string.Format("Removed {0} favicons entries", noRemoved));
                }

                using (SQLiteCommand sqlQuery = _sqlDB.CreateCommand())
                {
                    StringBuilder sqlDataDisplayCommandSQL = new StringBuilder();
                    sqlDataDisplayCommandSQL.Append("DELETE ");
                    sqlDataDisplayCommandSQL.Append("FROM ");
                    sqlDataDisplayCommandSQL.Append("    moz_icons ");
                    sqlDataDisplayCommandSQL.Append("WHERE ");
                    // Icons with root = 0 are kept only while some remaining link names them, so
                    // this must follow the link delete; the IS NOT NULL filter guards NOT IN in
                    // the same way.
                    sqlDataDisplayCommandSQL.Append(" root = 0 AND id NOT IN ");
                    sqlDataDisplayCommandSQL.Append("( ");
                    sqlDataDisplayCommandSQL.Append(" SELECT icon_id FROM moz_icons_to_pages WHERE icon_id IS NOT NULL GROUP BY icon_id ");
                    sqlDataDisplayCommandSQL.Append(") ");
    
                    sqlQuery.CommandText = sqlDataDisplayCommandSQL.ToString();
                    MitalixLogger.Log(LoggingLevel.Trace, string.Format("SQL remove favicon_bitmaps:{0}", sqlQuery.CommandText));

                    int noRemoved = sqlQuery.ExecuteNonQuery();
                    MitalixLogger.Log(LoggingLevel.Verbose, string.Format("Removed {0} favicon icons", noRemoved));
                }

                using (SQLiteCommand sqlQuery = _sqlDB.CreateCommand())
                {
                    StringBuilder sqlDataDisplayCommandSQL = new StringBuilder();
                    sqlDataDisplayCommandSQL.Append("DELETE ");
                    sqlDataDisplayCommandSQL.Append("FROM ");
                    sqlDataDisplayCommandSQL.Append("    moz_icons ");
                    sqlDataDisplayCommandSQL.Append("WHERE ");
                    
                    sqlDataDisplayCommandSQL.Append(" root = 1 AND icon_url NOT IN ");
                    sqlDataDisplayCommandSQL.Append("( ");
                    sqlDataDisplayCommandSQL.Append(" SELECT URL || 'favicon.ico' FROM historyDB.moz_places ");
                    sqlDataDisplayCommandSQL.Append(") ");
                    
                    sqlQuery.CommandText = sqlDataDisplayCommandSQL.ToString();
                    MitalixLogger.Log(LoggingLevel.Trace, string.Format("SQL remove favicon_bitmaps2:{0}", sqlQuery.CommandText));

                    int noRemoved = sqlQuery.ExecuteNonQuery();
                    MitalixLogger.Log(LoggingLevel.Verbose, string.Format("Removed {0} favicon icons", noRemoved));
                }

                retValue = true;
            }
            catch (Exception outerError)
            {
                MitalixLogger.Log(LoggingLevel.Error, outerError, "Clearing Firefox favicons");
                retValue = false;
            }

            return retValue;
        }

        /// <summary>
        /// Analyse which favicons remain incase we need to remove remote images
        /// </summary>
        public IEnumerable<string> GetFavIconsDetailsOnly()
        {
            // Lazy: the query runs on the first iteration and the reader stays open until the
            // enumeration ends. Every icon URL is returned, root or not, and the query has no
            // DISTINCT.
            using (SQLiteCommand sqlQuery = _sqlDB.CreateCommand())
            {
                sqlQuery.CommandText = @"
                    SELECT 
	                    moz_icons.icon_url
                    FROM 
	                    moz_icons
                    ";

                using (SQLiteDataReader sqlData = sqlQuery.ExecuteReader())
                {
                    while(sqlData.Read())
                    {
                        yield return sqlData["icon_url"].ToString();
                    }

                    sqlData.Close();
                }
            }
        }

        /// <summary>
        /// Works like the cookie cleaner's CompressDB: sizes before and after VACUUM go to the
        /// shared stats, the connection is closed afterwards, and audit mode returns false with
        /// equal sizes. Unlike that version it writes no trace line with the sizes.
        /// </summary>
        public override bool CompressDB(bool auditModeOnly)
        {
            bool retValue = false;

            try
            {
                long currentDBDataSize = FileManager.GetFileSize(_dbLocation);

                if (!auditModeOnly)
                {
                    using (SQLiteCommand sqlQuery = _sqlDB.CreateCommand())
                    {
                        StringBuilder sqlDataDisplayCommandSQL = new StringBuilder();
                        sqlDataDisplayCommandSQL.Append(" VACUUM;");

                        sqlQuery.CommandText = sqlDataDisplayCommandSQL.ToString();
                        MitalixLogger.Log(LoggingLevel.Trace, string.Format("compress favicons:{0}", sqlDataDisplayCommandSQL.ToString()));

                        int result = sqlQuery.ExecuteNonQuery();
                        MitalixLogger.Log(LoggingLevel.Verbose, string.Format("Compress favicons {0} entries", result));
                        retValue = true;
                    }

                    if (_sqlDB != null)
                    {
                        _sqlDB.Close();
                    }
                }

                long newDBDataSize = FileManager.GetFileSize(_dbLocation);
                DataCounters.overallDataCounters.UpdateCompressionStats(DbType.FirefoxSQLite, currentDBDataSize, newDBDataSize);
            }
            catch (Exception outerException)
            {
                MitalixLogger.Log(LoggingLevel.Error, outerException, "Compressing Firefox favicons");
                retValue = false;
            }

            return retValue;
        }
    }
}
