/*
 * Chooses whether SQL is converted to HANA; the default value 0 means NoConversion.
 */
namespace SBO.DataAccess.Hana
{
    public enum QueryConversion
    {
        NoConversion = 0,
        ConvertMsSqlToHana = 1
    }
}
