/*
 * Supplies the IDataLayerInstance that callers use for data access.
 */
namespace SBO
{
    public interface IConnectionContext
    {
        DataAccess.IDataLayerInstance GetDataLayerInstance();
    }
}
