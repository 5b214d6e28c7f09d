using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SBO.DataAccess.QueryProvider
{
    /// <summary>
    /// Defines a minimal interface to a repository 
    /// </summary>
    /// <typeparam name="T">A class</typeparam>
    public interface ISqlRepository<T> : IEnumerable<T> where T : class 
    {
        /// <summary>
        /// Returns the IQueryable object that can be used to compose LINQ queries
        /// </summary>
        /// <returns></returns>
        IQueryable<T> AsQueryable();

        /// <summary>
        /// Returns the only element of a sequence that satisfies a specified condition.
        /// </summary>
        /// <param name="predicate">A function to test each element for a condition.</param>
        /// <returns></returns>
        T Single(Expression<System.Func<T, bool>> predicate);
        
        /// <summary>
        /// Returns the only element of a sequence that satisifies a specified condition or a place holder
        /// if the element could not be found
        /// </summary>
        /// <param name="predicate">A function to test each element for a condition.</param>
        /// <returns></returns>
        T SingleOrDefault(Expression<System.Func<T, bool>> predicate);
        
        /// <summary>
        /// Returns the first element of a sequence that satisfies a specified condition.
        /// </summary>
        /// <param name="predicate">A function to test each element for a condition.</param>
        /// <returns></returns>
        T First(Expression<System.Func<T, bool>> predicate);
        
        /// <summary>
        /// Filters a sequence of values based on a predicate
        /// </summary>
        /// <param name="predicate">A function to test each element for a condition.</param>
        /// <returns></returns>
        IEnumerable<T> Where(Expression<System.Func<T, bool>> predicate);
        
        /// <summary>
        /// Returns the first element of a sequence that satisfies a specified condition,
        /// or a default value if no element is found.
        /// </summary>
        /// <param name="predicate">A function to test each element for a condition.</param>
        /// <returns></returns>
        T FirstOrDefault(Expression<System.Func<T, bool>> predicate);
            
        /// <summary>
        /// Returns true if any of the elements in the source list satisfies the specified condition
        /// </summary>
        /// <param name="predicate">A function to test each element for a condition.</param>
        /// <returns></returns>
        bool Any(Expression<System.Func<T, bool>> predicate);

        /// <summary>
        /// Returns true if all of the elements in the source list satisfies the specified condition
        /// </summary>
        /// <param name="predicate">A function to test each element for a condition.</param>
        /// <returns></returns>
        bool All(Expression<System.Func<T, bool>> predicate);

        /// <summary>
        /// Returns a specified number of contiguous records from the start of the source list
        /// </summary>
        /// <param name="count">Number of entries from source to be returned</param>
        /// <returns></returns>
        IEnumerable<T> Take(int count);

        /// <summary>
        /// Skips a number of entries in the source list and returns those entries after
        /// </summary>
        /// <param name="count">Number of entries to be skipped in source list before return those after</param>
        /// <returns></returns>
        IEnumerable<T> Skip(int count);

        /// <summary>
        /// Returns the number of entries in the source list that satisifes the specified expression
        /// </summary>
        /// <param name="predicate">A function to test each element for a condition.</param>
        ///<returns></returns>
        int Count(Expression<System.Func<T, bool>> predicate);

        /// <summary>
        /// Returns the number of entries in the source list
        /// </summary>
        /// <returns></returns>
        int Count();

    }
}
