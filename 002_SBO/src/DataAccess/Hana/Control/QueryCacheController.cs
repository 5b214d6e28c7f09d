/*
 * Translates T-SQL into HANA SQL through a persisted cache. The input is flattened to one line and
 * trimmed, then looked up by exact text, and it is converted and stored only on a miss. The first
 * lookup in a process purges entries saved under an older cache version, so those queries are
 * translated again.
 */
using SBO.DataAccess.Hana.Model;
using System.Collections.Generic;
using System.Linq;
using Elderix.TSQLToHANA;

namespace SBO.DataAccess.Hana.Control
{
    internal class QueryCacheController
    {
        const int QueryCacheVersion = 9;
        static bool _didRemoveOldVersions;

        static IEnumerable<QueryCache> GetConfigurations()
        {
            return SerializationController.GetQueryCache();
        }

        internal static string GetHanaFromTsql(string tsql)
        {
            // Queries that differ only in line breaks share one entry: "SELECT\r\n1" becomes
            // "SELECT  1", with one space for each break character.
            tsql = tsql.Replace("\r", " ").Replace("\n", " ").Trim();
            RemoveOldVersions();

            var query = GetConfigurations().FirstOrDefault(x => x.Tsql == tsql);
            if (query == null)
            {
                var hana = Converter.ConvertToHANA(tsql, true);

                query = new QueryCache(tsql, hana, QueryCacheVersion);

                SerializationController.AddToQueryCache(query);
            }
            return query.Hana;
        }

        static void RemoveOldVersions()
        {
            // The purge runs on the first call only; later calls see the static flag already set.
            if (!_didRemoveOldVersions)
            {
                SerializationController.ClearAllQueryCache(QueryCacheVersion);
            }
            _didRemoveOldVersions = true;
        }
    }
}
