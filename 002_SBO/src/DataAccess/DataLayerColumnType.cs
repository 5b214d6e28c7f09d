/*
 * Coarse column kinds; numbering starts at 1, so default zero names none.
 */
namespace SBO.DataAccess
{
    public enum DataLayerColumnType
    {
        String = 1,
        Integer,
        Double,
        DateTime,
    }
}
