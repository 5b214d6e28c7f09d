/*
 * Lists the kinds of table that can be described, with NotSet as the zero default.
 */
namespace SBO
{
    public enum B1TableType
    {
        NotSet,
        NoObject,
        MasterData,
        MasterDataLines,
        Document,
        DocumentLines,
        NoObjectAutoIncrement
    }
}
