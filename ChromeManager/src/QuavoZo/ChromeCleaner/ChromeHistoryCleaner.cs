using LorlaTro;
using MitalixLogging;

namespace QuavoZo
{
    /// <summary>
    /// Analyses and clears the Chrome history DB: urls, and the visits of removed urls
    /// </summary>
    public class ChromeHistoryCleaner : MitalixHistoryCleaner
    {
        public ChromeHistoryCleaner(string chromeDataLocation)
            : base(chromeDataLocation, "history", ChromeSQLite.ChromeEpoch, "urls", "last_visit_time", "",
                  "DELETE FROM visits WHERE url NOT IN (SELECT id FROM urls);", BrowserType.chrome, DataEntry.ChromeHistory, DbType.Chrome)
        {
        }
    }
}
