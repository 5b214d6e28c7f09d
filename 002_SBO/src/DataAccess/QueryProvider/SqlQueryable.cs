/*
 * Queryable root for the provider. The public constructor plugs re-linq's default query parser and
 * an SqlQueryExecutor built from the provider parameters into QueryableBase. The second
 * constructor lets re-linq create queryables for chained operators.
 */
using System.Linq;
using System.Linq.Expressions;
using Remotion.Linq;
using Remotion.Linq.Parsing.Structure;

namespace SBO.DataAccess.QueryProvider
{
    internal class SqlQueryable<T>:QueryableBase<T> 
    {

        public SqlQueryable(QueryProviderParams providerParams)
            : base(QueryParser.CreateDefault(), CreateExecutor(providerParams))
        {
        }

        public SqlQueryable(IQueryProvider provider, Expression expression)
            : base(provider, expression)
        {
        }

        private static IQueryExecutor CreateExecutor(QueryProviderParams providerParams)
        {
            return new SqlQueryExecutor(providerParams);
        }
    }
}
