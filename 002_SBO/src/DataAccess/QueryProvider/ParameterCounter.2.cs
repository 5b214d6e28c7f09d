/*
 * Mutable counter that is shared by reference, so parameter numbering continues across visitors.
 */
namespace SBO.DataAccess.QueryProvider
{
    internal class ParameterCounter
    {
        public int Counter { get; set; }
    }
}
