/*
 * Plain data holder of three public strings and one 64-bit ID, with no logic.
 */
using System;

namespace CalmeVel
{
    public class AppCacheData
    {
        public String url;
        public String cacheTable;
        public String cacheEntryTable;
        public Int64 entryId;
    }
}
