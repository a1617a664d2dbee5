using LorlaTro;
using MitalixLogging;

namespace CynoTec
{
    /// <summary>
    /// Analyses and clears the Firefox history DB: moz_places, and the visits of removed places; bookmarked places stay
    /// </summary>
    public class FirefoxHistoryCleaner : MitalixHistoryCleaner
    {
        public FirefoxHistoryCleaner(string firefoxDataLocation)
            : base(firefoxDataLocation, "places.sqlite", FirefoxSQLite.FirefoxEpoch, "moz_places", "last_visit_date",
                "id NOT IN (SELECT fk FROM moz_bookmarks WHERE fk IS NOT NULL)",
                "DELETE FROM moz_historyvisits WHERE place_id NOT IN (SELECT id FROM moz_places);", BrowserType.Firefox, DataEntry.FirefoxHistory, DbType.FirefoxSQLite)
        {
        }
    }
}
