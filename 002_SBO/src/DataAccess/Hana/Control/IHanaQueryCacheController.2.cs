/*
 * Exposes the cached T-SQL to HANA translations and the HANA text for a given T-SQL query.
 */
using System.Collections.Generic;
using SBO.DataAccess.Hana.Model;

namespace SBO.DataAccess.Hana.Control
{
    public interface IHanaQueryCacheController
    {
        IEnumerable<QueryCache> GetConfigurations();

        string GetHanaFromTsql(string tsql);
    }
}
