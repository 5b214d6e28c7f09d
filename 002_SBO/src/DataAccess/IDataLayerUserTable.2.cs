/*
 * Declares adding, adding if absent, updating and removing user table records, each built from an
 * IB1Object.
 */
namespace SBO.DataAccess
{
    public interface IDataLayerUserTable
    {
        string AddRecord(IB1Object @object, UserTableAddOption option = UserTableAddOption.ManualCodeAndName);
        void AddRecordIfItDoesNotExist(IB1Object @object);
        void UpdateRecord(IB1Object @object);
        void RemoveRecord(IB1Object @object);
    }
}
