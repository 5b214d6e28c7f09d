/*
 * Runs queries for the queryable. Every entry point goes through ExecuteCollection, which
 * translates the query model for the connection type, builds the query from the resulting parts
 * and enumerates it. Scalar and single results are then taken from that sequence.
 */
using System.Collections.Generic;
using System.Linq;
using Remotion.Linq;

namespace SBO.DataAccess.QueryProvider
{
    internal class SqlQueryExecutor:IQueryExecutor
    {
        private readonly QueryProviderParams _providerParams;
        /// <summary>
        /// One counter per executor and never reset here, so parameter numbering continues across
        /// all queries run by the same executor.
        /// </summary>
        private readonly ParameterCounter _counter;

        public SqlQueryExecutor(QueryProviderParams providerParams)
        {
            _providerParams = providerParams;
            _counter = new ParameterCounter();
        }
        
        public T ExecuteScalar<T>(QueryModel queryModel)
        {
            return ExecuteCollection<T>(queryModel).Single();
        }

        public T ExecuteSingle<T>(QueryModel queryModel, bool returnDefaultWhenEmpty)
        {
            // With returnDefaultWhenEmpty, FirstOrDefault gives default(T) when there are no rows.
            // Otherwise Single throws on zero rows or on more than one.
            return returnDefaultWhenEmpty ? ExecuteCollection<T>(queryModel).FirstOrDefault() : ExecuteCollection<T>(queryModel).Single();
        }

        public IEnumerable<T> ExecuteCollection<T>(QueryModel queryModel)
        {
            var generateSql = SqlApiGeneratorQueryModelVisitor.GenerateSqlQuery<T>(queryModel, _providerParams.DataLayerProvider.IsHanaConnection, _counter);
            return generateSql
                .CreateQuery(queryModel, _providerParams)
                .Enumerable<T>();
        }

    }
}
