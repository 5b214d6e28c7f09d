/*
 * Contract for adding, conditionally adding, updating and removing IB1Object records in user
 * tables.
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

    public enum UserTableAddOption
    {
        /// <summary>
        /// Numbering starts at 1, so the enum's default value 0 is neither option; AddRecord uses
        /// ManualCodeAndName when the argument is omitted.
        /// </summary>
        ManualCodeAndName = 1, AddWithGuidAsCodeAndName= 2
    }
}
