/*
 * LINQ entry point that pairs re-linq's default query parser with a SqlQueryExecutor bound to the
 * given provider params. re-linq's provider uses the second constructor when it wraps chained
 * operators into new queryables.
 */
using System.Linq;
using System.Linq.Expressions;
using Remotion.Linq;
using Remotion.Linq.Parsing.Structure;

namespace SBO.DataAccess.QueryProvider
{
    internal class SqlQueryable<T> : QueryableBase<T>
    {
        private static IQueryExecutor CreateExecutor(QueryProviderParams providerParams)
        {
            return new SqlQueryExecutor(providerParams);
        }

        public SqlQueryable(QueryProviderParams providerParams) : base(QueryParser.CreateDefault(), CreateExecutor(providerParams))
        {
        }

        public SqlQueryable(IQueryProvider provider, Expression expression) : base(provider, expression)
        {
        }
    }
}
