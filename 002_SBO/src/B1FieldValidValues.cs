/*
 * Names the value sets a field can be limited to, with NotSet as the zero default.
 */
namespace SBO
{
    public enum B1FieldValidValues
    {
        NotSet,
        YesNo
    }
}
