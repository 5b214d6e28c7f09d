/*
 * Turns T-SQL into HANA SQL through a stored cache keyed by the T-SQL text. GetHanaFromTsql
 * flattens line breaks and, on the first call in the process, passes QueryCacheVersion to
 * ClearAllQueryCache. It then looks for an exact match and, on a miss, converts the text with
 * Converter and stores the result stamped with QueryCacheVersion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Boyum.TSQLToHANA;
using SBO.DataAccess.Hana.Model;

namespace SBO.DataAccess.Hana.Control
{
    internal class HanaQueryCacheController : IHanaQueryCacheController
    {
        /// <summary>
        /// Stamped on every new entry and handed to the one-time clear.
        /// </summary>
        private const int QueryCacheVersion = 9;
        /// <summary>
        /// Static, so the clear is shared by all instances and runs once per process.
        /// </summary>
        private static bool _didRemoveOldVersions;

        public IEnumerable<QueryCache> GetConfigurations()
        {
            return SerializationController.GetQueryCache();
        }

        public string GetHanaFromTsql(string tsql)
        {
            // Format the TSQL
            tsql = tsql.Replace("\r", " ").Replace("\n", " ").Trim();

            // Remove old versions
            RemoveOldVersions();

            // Get it from the current query list
            var queryCache = GetConfigurations().FirstOrDefault(x => x.Tsql == tsql);

            // Set it if it is null
            if (queryCache == null)
            {
                var hanaSql = Converter.ConvertToHANA(tsql, true);
                queryCache = new QueryCache(tsql, hanaSql, QueryCacheVersion);
                SerializationController.AddToQueryCache(queryCache);
            }

            // Return it
            return queryCache.Hana;
        }

        private void RemoveOldVersions()
        {
            if (!_didRemoveOldVersions)
            {
                SerializationController.ClearAllQueryCache(QueryCacheVersion);
            }

            _didRemoveOldVersions = true;
        }
    }
}
