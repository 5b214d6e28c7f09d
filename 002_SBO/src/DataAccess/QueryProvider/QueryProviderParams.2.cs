/*
 * Bundles the data layer provider and the table name, which are handed together to query
 * generation.
 */
namespace SBO.DataAccess.QueryProvider
{
    internal class QueryProviderParams
    {
        internal IDataLayerProvider DataLayerProvider { get; set; }

        internal string TableName { get; set; }

        public QueryProviderParams(IDataLayerProvider dataLayerProvider, string tableName)
        {
            DataLayerProvider = dataLayerProvider;

            TableName = tableName;
        }
    }
}
