/*
 * Offers user-table record operations for one provider. Each call runs DataLayer.ProviderGuard,
 * then forwards the business object to the provider's own UserTable, so this class keeps no state
 * beyond the provider reference.
 */
namespace SBO.DataAccess
{
    public class DataLayerInstanceUserTable : IDataLayerUserTable
    {
        private readonly IDataLayerProvider _provider;

        public DataLayerInstanceUserTable(IDataLayerProvider provider)
        {
            _provider = provider;
        }

        /// <summary>
        /// The default option is ManualCodeAndName; the returned string is whatever the provider's
        /// AddRecord returns.
        /// </summary>
        public string AddRecord(IB1Object @object, UserTableAddOption option = UserTableAddOption.ManualCodeAndName)
        {
            DataLayer.ProviderGuard(_provider);
            return _provider.UserTable.AddRecord(@object, option);
        }

        public void AddRecordIfItDoesNotExist(IB1Object @object)
        {
            DataLayer.ProviderGuard(_provider);
            _provider.UserTable.AddRecordIfItDoesNotExist(@object);
        }

        public void UpdateRecord(IB1Object @object)
        {
            DataLayer.ProviderGuard(_provider);
            _provider.UserTable.UpdateRecord(@object);
        }

        public void RemoveRecord(IB1Object @object)
        {
            DataLayer.ProviderGuard(_provider);
            _provider.UserTable.RemoveRecord(@object);
        }
    }
}
