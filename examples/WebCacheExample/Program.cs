using System;
using System.Linq;
using CalmeVel;

namespace WebCacheExample
{
    /// <summary>
    /// Does a caller's part with the CalmeVel library: reads a WebCache file, removes the content container's
    /// entries and the app-cache table, compacts it into a new file, and runs esentutl's recover and defrag.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: WebCacheExample <WebCache file> <compacted file>");
                return 2;
            }

            using (WebCacheDB webCache = new WebCacheDB(args[0]))
            {
                if (!webCache.OpenDB())
                {
                    Console.Error.WriteLine("Cannot open {0}", args[0]);
                    return 1;
                }

                foreach (PartitionRowData partition in webCache.GetPartitionEntries())
                {
                    Console.WriteLine("Partition {0} table {1} type {2} {3}{4}", partition.paritionId, partition.tableId, partition.partitionType, partition.directory, partition.extype ? " (Ex)" : "");
                }

                var containers = webCache.GetContainerTables().ToList();
                foreach (ContainerRowData container in containers)
                {
                    Console.WriteLine("Container {0} {1} {2}", container.containerId, container.name, container.directory);
                    if (container.name == "Cookies")
                    {
                        foreach (SubContainerRowData entry in webCache.GetCookieTableRows("Container_" + container.containerId, true))
                        {
                            Console.WriteLine("  cookies {0}: {1}", entry.url, string.Join(", ", entry.cookieInfo.Select(cookie => string.Format("{0} expires {1:yyyy-MM-dd}", cookie.cookieName, cookie.expiryDate))));
                        }
                        foreach (CookieDataExData cookie in webCache.GetCookieExTableRows("CookieEntryEx_" + container.containerId))
                        {
                            Console.WriteLine("  cookie {0}={1} for {2} expires {3:yyyy-MM-dd}", cookie.Name, cookie.Value, cookie.URL, cookie.expiryTime);
                        }
                    }
                    else
                    {
                        foreach (SubContainerRowData entry in webCache.GetTableRows("Container_" + container.containerId))
                        {
                            Console.WriteLine("  entry {0} {1} expires {2:yyyy-MM-dd}", entry.entryId, entry.url, entry.expiryTime);
                        }
                    }
                    foreach (SubContainerRowData entry in webCache.GetAppEntryTableRows("AppCacheEntry_" + container.containerId))
                    {
                        Console.WriteLine("  app cache {0} {1}", entry.entryId, entry.url);
                    }
                }
                Console.WriteLine("Container tables: {0}", string.Join(", ", webCache.CatalogueGeneralContainers("Container_")));

                ContainerRowData content = containers.First(container => container.name == "Content");
                var entryIds = webCache.GetTableRows("Container_" + content.containerId).Select(entry => entry.entryId).ToList();
                Console.WriteLine("Removed {0} content entries: {1}", entryIds.Count, webCache.RemoveTableEntries("Container_" + content.containerId, entryIds));

                ContainerRowData appCache = containers.First(container => container.name == "AppCache");
                Console.WriteLine("Removed the app cache table: {0}", webCache.RemoveTable("AppCacheEntry_" + appCache.containerId));

                Console.WriteLine("Compacted into {0}: {1}{2}", args[1], webCache.CompactDB(args[1]), webCache.CompactionError);
            }

            EsentUtl esentUtl = new EsentUtl();
            Console.WriteLine("Recovered: {0}", esentUtl.RecoverDB(args[0]));
            Console.WriteLine("Defragmented {0}: {1}", args[1], esentUtl.DefragDB(args[1]));
            return 0;
        }
    }
}
