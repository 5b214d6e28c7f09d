/*
 * Value kinds, including plain, nullable, time, object and enum forms.
 */
namespace SBO
{
  public enum B1ValueType
  {
    String,
    Integer,
    Double,
    DateTime,
    B1Time,
    Boolean,
    Object,
    Enum,
    NullableBoolean,
    NullableInteger,
    NullableDouble,
    NullableDateTime,
    Decimal,
    NullableDecimal
  }
}
