/*
 * Wraps an IDataLayerProvider and hands each user-table call to that provider's UserTable. On
 * every call the provider is first passed to DataLayer.ProviderGuard; the constructor does no such
 * check.
 */
using SBO.Resources;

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
        /// The option defaults to ManualCodeAndName, and the returned string is whatever the
        /// provider's AddRecord returns.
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
