/*
 * Exception carrying only a message, with no inner exception or extra data.
 */
using System;
namespace SBO
{
    public class SboDataAccessDuplicateKeyException : Exception
    {
        public SboDataAccessDuplicateKeyException(string message) : base(message)
        {
        }
    }
}
