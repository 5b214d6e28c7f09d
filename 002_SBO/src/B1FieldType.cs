/*
 * Lists the field kinds a column can be described as, with NotSet as the zero default.
 */
namespace SBO
{
    public enum B1FieldType
    {
        NotSet,
        AlphaRegular,
        Address,
        Phone,
        Text,
        Numeric,
        Date,
        Time,
        Rate,
        Sum,
        Price,
        Quantity,
        Percentage,
        Measure,
        Link,
        Image
    }
}
