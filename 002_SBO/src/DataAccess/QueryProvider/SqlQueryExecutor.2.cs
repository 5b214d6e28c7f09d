/*
 * Runs re-linq query models against the data layer. Scalar, single and collection requests all go
 * through ExecuteCollection, which has the visitor build a generator for HANA or SQL Server and
 * then enumerates that generator's result.
 */
using System.Collections.Generic;
using System.Linq;
using Boyum.TSQLToHANA;
using Remotion.Linq;

namespace SBO.DataAccess.QueryProvider
{
    internal class SqlQueryExecutor : IQueryExecutor
    {
        private readonly QueryProviderParams _providerParams;
        /// <summary>
        /// Created once per executor and handed to every query generation it performs, so all
        /// queries run by one executor share it.
        /// </summary>
        private readonly ParameterCounter _counter;

        public SqlQueryExecutor(QueryProviderParams providerParams)
        {
            _providerParams = providerParams;
            _counter = new ParameterCounter();
        }

        public T ExecuteScalar<T>(QueryModel queryModel)
        {
            // Count, Any and All come back as a one-element list, and Single unwraps that element.
            return ExecuteCollection<T>(queryModel).Single();
        }


        public T ExecuteSingle<T>(QueryModel queryModel, bool returnDefaultWhenEmpty)
        {
            // Single throws when the result has no element or more than one; FirstOrDefault yields
            // default(T) when the result is empty.
            return returnDefaultWhenEmpty ? ExecuteCollection<T>(queryModel).FirstOrDefault() : ExecuteCollection<T>(queryModel).Single();
        }

        public IEnumerable<T> ExecuteCollection<T>(QueryModel queryModel)
        {
            var sqlQueryGenerator = SqlApiGeneratorQueryModelVisitor.GenerateSqlQuery<T>(queryModel, _providerParams.DataLayerProvider.IsHanaConnection, _counter);
            return sqlQueryGenerator.CreateQuery(queryModel, _providerParams).Enumerable<T>();
        }
    }
}
