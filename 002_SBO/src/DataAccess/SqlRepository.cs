/*
 * A generic repository over mapped objects in which every call starts a fresh SqlQueryable, so no
 * query state carries over between calls and only the data layer provider is shared. Predicates
 * and operators are applied with ordinary LINQ and become a query model that SqlQueryGenerator
 * turns into SQL. Any and Count map to its existence and count queries, SkipAndTake maps to its
 * paged query, and enumeration maps to a full header fetch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using System.Linq.Expressions;
using SBO.DataAccess.QueryProvider;

namespace SBO.DataAccess
{
    public class SqlRepository<T> : ISqlRepository<T> where T : class
    {
        private readonly IDataLayerProvider _dataLayerProvider;

        internal SqlRepository(IDataLayerProvider dataLayerProvider)
        {
            _dataLayerProvider = dataLayerProvider;
        }

        public IQueryable<T> AsQueryable()
        {
            return BaseQuery();
        }

        public IQueryable<T> OverrideObjectTable(string tableName)
        {
            return BaseQuery(tableName);
        }

        /// <summary>
        /// An empty tableName leaves the table to T's class attribute. A name given through
        /// OverrideObjectTable replaces it for every query built from the returned queryable.
        /// </summary>
        private IQueryable<T> BaseQuery(string tableName = "")
        {
            var providerParams = new QueryProviderParams(_dataLayerProvider, tableName);
            return new SqlQueryable<T>(providerParams);
        }

        public T Single(Expression<Func<T, bool>> predicate)
        {
            // A null predicate is rejected here with ArgumentNullException, before any query is
            // built.
            if (predicate == null) throw new ArgumentNullException("predicate");
            return BaseQuery().Single(predicate);
        }

        public T SingleOrDefault(Expression<Func<T, bool>> predicate)
        {
            if (predicate == null) throw new ArgumentNullException("predicate");
            return BaseQuery().SingleOrDefault(predicate);
        }

        public T First(Expression<Func<T, bool>> predicate)
        {
            if (predicate == null) throw new ArgumentNullException("predicate");
            return BaseQuery().First(predicate);
        }

        public T FirstOrDefault(Expression<Func<T, bool>> predicate)
        {
            if (predicate == null) throw new ArgumentNullException("predicate");
            return BaseQuery().FirstOrDefault(predicate);
        }

        public IEnumerable<T> Where(Expression<Func<T, bool>> predicate)
        {
            if (predicate == null) throw new ArgumentNullException("predicate");
            // Returns the unexecuted queryable, so the SQL runs again each time the result is
            // enumerated.
            return BaseQuery().Where(predicate);
        }

        public bool Any(Expression<Func<T, bool>> predicate)
        {
            if (predicate == null) throw new ArgumentNullException("predicate");
            // Ends in HandleAnyOperator, which probes with SELECT TOP 1 1 instead of loading
            // objects.
            return BaseQuery().Any(predicate);
        }

        [Obsolete("Does not work as relinq is not able to visit the WHERE predicate correctly")]
        public bool All(Expression<Func<T, bool>> predicate)
        {
            throw new NotImplementedException("Not implemented due to bug in relinq");
        }

        [Obsolete("Not implemented yet - Use SkipAndTake instead")]
        public IEnumerable<T> Take(int count)
        {
            throw new NotImplementedException("Not implemented yet - Use SkipAndTake instead");
        }

        [Obsolete("Not implemented yet - Use SkipAndTake instead")]
        public IEnumerable<T> Skip(int count)
        {
            throw new NotImplementedException("Not implemented yet - Use SkipAndTake instead");
        }

        public IEnumerable<T> SkipAndTake(int skipCount, int takeCount)
        {
            // Skip must come before Take so the operators arrive in the order the generator pairs.
            // For example, SkipAndTake(20, 10) yields rows 21 to 30, and the query runs only when
            // the result is enumerated.
            return BaseQuery().Skip(skipCount).Take(takeCount);
        }

        public int Count(Expression<Func<T, bool>> predicate)
        {
            if (predicate == null) throw new ArgumentNullException("predicate");
            return BaseQuery().Count(predicate);
        }

        public int Count()
        {
            // Without a predicate the generator gets no where parts and counts every row of the
            // table.
            return BaseQuery().Count();
        }

        public IEnumerator<T> GetEnumerator()
        {
            // Enumerating the repository fetches every row of the table together with its
            // sub-tables.
            return BaseQuery().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

    }
}
