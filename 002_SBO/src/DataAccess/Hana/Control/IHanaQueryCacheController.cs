/*
 * Contract for reading query-cache configurations and getting HANA text for a T-SQL string.
 */
using SBO.DataAccess.Hana.Model;
using System.Collections.Generic;

namespace SBO.DataAccess.Hana.Control
{
    public interface IHanaQueryCacheController
    {
        IEnumerable<QueryCache> GetConfigurations();
        string GetHanaFromTsql(string tsql);
    }
}
