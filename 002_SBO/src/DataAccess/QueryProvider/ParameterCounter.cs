/*
 * A class wrapping one mutable int, so every holder of one instance shares the same count.
 */
namespace SBO.DataAccess.QueryProvider
{
    internal class ParameterCounter
    {
        public int Counter { get; set; }
    }
}
