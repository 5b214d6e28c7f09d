/*
 * Carries the parts collected from the where clauses to SqlQueryGenerator, which CreateQuery
 * builds from them together with the query model and provider parameters.
 */
using Remotion.Linq;

namespace SBO.DataAccess.QueryProvider
{
    internal class SqlCommandData
    {
        public SqlCommandData(SqlQueryPartsAggregator queryParts)
        {
            QueryParts = queryParts;
        }

        public SqlQueryPartsAggregator QueryParts { get; set; }

        public SqlQueryGenerator CreateQuery(QueryModel queryModel,  QueryProviderParams providerParams)
        {
            return new SqlQueryGenerator(queryModel, providerParams, QueryParts);
        }
    }
}
