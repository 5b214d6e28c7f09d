/*
 * Repository front end that builds a fresh re-linq queryable over the data layer for each call and
 * applies the standard LINQ operators to it. Predicates go to the query provider, Count and Any
 * run their dedicated short queries, and enumeration maps full rows into T. All, Take and Skip
 * always throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SBO.DataAccess.QueryProvider;

namespace SBO.DataAccess
{
    public class SqlRepository<T> : ISqlRepository<T> where T : class
    {
        /// <summary>
        /// Passed into each queryable through QueryProviderParams, so every query in this
        /// repository runs on this provider.
        /// </summary>
        private readonly IDataLayerProvider _dataLayerProvider;

        internal SqlRepository(IDataLayerProvider dataLayerProvider)
        {
            _dataLayerProvider = dataLayerProvider;
        }

        public IQueryable<T> AsQueryable()
        {
            return BaseQuery();
        }

        [Obsolete("QRS: PROTOTYPE - do not use for production code as there might be breaking changes!")]
        public IQueryable<T> OverrideObjectTable(string tableName)
        {
            return BaseQuery(tableName);
        }

        /// <summary>
        /// An empty table name means the table is taken from T's class attribute.
        /// </summary>
        private IQueryable<T> BaseQuery(string tableName = "")
        {
            // A new queryable, and with it a new executor and parameter counter, is built on each
            // call, so no query state carries over between calls.
            return new SqlQueryable<T>(new QueryProviderParams(_dataLayerProvider, tableName));
        }

        public T Single(Expression<Func<T, bool>> predicate)
        {
            // Null predicates are rejected here with ArgumentNullException before any query is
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

        /// <summary>
        /// The returned sequence is deferred: the SQL runs only when it is enumerated, and runs
        /// again on each enumeration.
        /// </summary>
        public IEnumerable<T> Where(Expression<Func<T, bool>> predicate)
        {
            if (predicate == null) throw new ArgumentNullException("predicate");
            return BaseQuery().Where(predicate);
        }

        public bool Any(Expression<Func<T, bool>> predicate)
        {
            if (predicate == null) throw new ArgumentNullException("predicate");
            // Any reaches the generator as an AnyResultOperator and runs a SELECT TOP 1 query
            // instead of loading rows.
            return BaseQuery().Any(predicate);
        }

        [Obsolete("Does not work as relinq is not able to visit the WHERE predicate correctly")]
        public bool All(Expression<Func<T, bool>> predicate)
        {
            // Every call throws, and no query is run.
            throw new NotImplementedException("Not implemented due to bug in relinq");
        }

        [Obsolete("Not implemented yet")]
        public IEnumerable<T> Take(int count)
        {
            throw new NotImplementedException("Not implemented yet");
        }

        [Obsolete("Not implemented yet")]
        public IEnumerable<T> Skip(int count)
        {
            throw new NotImplementedException("Not implemented yet");
        }

        public int Count(Expression<Func<T, bool>> predicate)
        {
            if (predicate == null) throw new ArgumentNullException("predicate");
            // Produces a CountResultOperator, so the server counts the rows and only the integer
            // comes back.
            return BaseQuery().Count(predicate);
        }

        public int Count()
        {
            // Uses the same COUNT(*) path with no predicate supplied.
            return BaseQuery().Count();
        }

        public IEnumerator<T> GetEnumerator()
        {
            // Enumerating the repository runs the standard header mapping query and yields every
            // mapped T.
            return BaseQuery().GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
