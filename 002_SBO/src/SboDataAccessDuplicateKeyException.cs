/*
 * An exception that carries only a message, so a duplicate key can be caught separately from other
 * errors.
 */
using System;

namespace SBO
{
    /// <summary>
    /// This exception is returns when you want to localize an duplicate key exception 
    /// </summary>
    public class SboDataAccessDuplicateKeyException: Exception
    {
        public SboDataAccessDuplicateKeyException(string message) : base(message)
        {

        }
    }
}
