using System;
using MitalixLogging;
using LorlaTro;

namespace QuavoZo
{
    /// <summary>
    /// Drops the Chrome top sites whose URL history no longer holds
    /// </summary>
    public class ChromeTopSitesCleaner : ChromeSQLite
    {
        public ChromeTopSitesCleaner(string chromeDataLocation) : base(chromeDataLocation, "top sites")
        {
        }

        public bool ClearTopSites()
        {
            try
            {
                using (var cmdAttach = _sqlDB.CreateCommand())
                {
                    cmdAttach.CommandText = "attach @dbLocation as historyDB;";
                    cmdAttach.Parameters.AddWithValue("@dbLocation", GenerateDBLocation("history"));
                    cmdAttach.ExecuteNonQuery();
                }

                Execute("DELETE FROM top_sites WHERE url NOT IN (SELECT url FROM historyDB.urls);");
                return true;
            }
            catch (Exception ex)
            {
                MitalixLogger.Log(LoggingLevel.Error, ex, "Clearing Chrome top sites");
                return false;
            }
        }

        public override bool CompressDB(bool auditModeOnly)
        {
            return Vacuum(auditModeOnly, DbType.Chrome);
        }
    }
}
