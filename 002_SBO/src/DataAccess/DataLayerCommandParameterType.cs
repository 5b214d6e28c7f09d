/*
 * Value kinds a command parameter carries: text, integer, double, date, decimal.
 */
namespace SBO.DataAccess
{
    public enum DataLayerCommandParameterType
    {
        String,
        Integer,
        Double,
        DateTime,
        Decimal,
    }
}
