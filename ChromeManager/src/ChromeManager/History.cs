/*
 * Public-field record of a URL, a visit count and two timestamps, with no logic.
 */
using System;

namespace QuavoZo
{
    public class HistoryDetails
    {
        public string url;
        public long visitCount;
        public DateTime last_visit_time;
        public DateTime visit_time;
    }
}
