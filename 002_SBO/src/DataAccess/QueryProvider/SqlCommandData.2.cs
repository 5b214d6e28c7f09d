using Boyum.TSQLToHANA;
using Remotion.Linq;

namespace SBO.DataAccess.QueryProvider
{
    /// <summary>
    /// Carries the collected query parts until they are put together into a full query for one
    /// table.
    /// </summary>
    internal class SqlCommandData
    {
        public SqlCommandData(SqlQueryPartsAggregator queryParts)
        {
            QueryParts = queryParts;
        }

        public SqlQueryPartsAggregator QueryParts { get; set; }

        // To use this data for querying a data source the query parts need to be aggregated back to a complete query.
        public SqlQueryGenerator CreateQuery(QueryModel queryModel, QueryProviderParams providerParams)
        {
            return new SqlQueryGenerator(queryModel, providerParams, QueryParts);
        }
    }
}
