/*
 * Carries one QueryConversion setting, set at construction and changeable through its property.
 */
namespace SBO.DataAccess.Hana
{
    public class QueryOption
    {
        public QueryConversion Conversion { get; set; }

        public QueryOption(QueryConversion conversion)
        {
            Conversion = conversion;
        }
    }
}
