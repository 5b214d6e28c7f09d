/*
 * Numbering starts at 1, so a default value of 0 names no provider.
 */
namespace SBO.DataAccess
{
    public enum SqlToExecuteEventProvider
    {
        AdoNet = 1,
        HanaOdbc,
        DiApi,
        UiApiDataTable
    }
}
