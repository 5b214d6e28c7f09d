/*
 * Backends a data layer can use, numbered from 1: DI, ADO.NET, HANA.
 */
namespace SBO.DataAccess
{
    public enum DataLayerProviderType
    {
        Di = 1,
        AdoNet,
        Hana,
    }
}
