/*
 * Translates T-SQL text to HANA SQL through a cache. The text is normalized and looked up by exact
 * match in the shared query cache, and it is converted and stored only on a miss. On the first
 * lookup in the process, entries with a version older than QueryCacheVersion are purged first,
 * which also loads the list before AddToQueryCache needs it.
 */
using System.Collections.Generic;
using System.Linq;
using Elderix.TSQLToHANA;
using SBO.DataAccess.Hana.Model;

namespace SBO.DataAccess.Hana.Control
{
	internal class HanaQueryCacheController : IHanaQueryCacheController
	{
		private const int QueryCacheVersion = 9;
		private static bool _didRemoveOldVersions;

		public IEnumerable<QueryCache> GetConfigurations()
		{
			return SerializationController.GetQueryCache();
		}

		public string GetHanaFromTsql(string tsql)
		{
			// Line breaks become spaces, so "SELECT A", a CR LF, then "FROM T" is stored as
			// "SELECT A  FROM T" with two spaces.
			tsql = tsql.Replace("\r", " ").Replace("\n", " ").Trim();
			RemoveOldVersions();
			var result = GetConfigurations().FirstOrDefault(x => x.Tsql == tsql);
			if (result == null)
			{
				// ReSharper disable once RedundantArgumentDefaultValue
				var query = Converter.ConvertToHANA(tsql, true, false);
				result = new QueryCache(tsql, query, QueryCacheVersion);
				SerializationController.AddToQueryCache(result);
			}
			return result.Hana;
		}

		private void RemoveOldVersions()
		{
			if (_didRemoveOldVersions == false)
			{
				SerializationController.ClearAllQueryCache(QueryCacheVersion);
			}
			// The flag is static, so the purge happens once per process, not once per instance.
			_didRemoveOldVersions = true;
		}
	}
}
