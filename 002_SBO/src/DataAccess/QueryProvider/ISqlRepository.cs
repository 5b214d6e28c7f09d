/*
 * Contract for a LINQ-style repository over T whose predicates are expression trees, so an
 * implementation can inspect and translate them rather than only invoke them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SBO.DataAccess.QueryProvider
{
    public interface ISqlRepository<T> : IEnumerable<T> where T : class
    {
        IQueryable<T> AsQueryable();
        T Single(Expression<Func<T, bool>> predicate);
        T SingleOrDefault(Expression<Func<T, bool>> predicate);
        T First(Expression<Func<T, bool>> predicate);
        T FirstOrDefault(Expression<Func<T, bool>> predicate);

        IEnumerable<T> Where(Expression<Func<T, bool>> predicate);

        bool Any(Expression<Func<T, bool>> predicate);
        bool All(Expression<Func<T, bool>> predicate);

        /// <summary>
        /// Take and Skip return IEnumerable, so further LINQ calls on their result bind to
        /// Enumerable and run in memory.
        /// </summary>
        IEnumerable<T> Take(int count);
        IEnumerable<T> Skip(int count);

        int Count(Expression<Func<T, bool>> predicate);
        int Count();
    }
}
