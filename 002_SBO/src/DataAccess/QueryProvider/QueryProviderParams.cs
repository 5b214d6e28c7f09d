/*
 * Groups a data-layer provider and a table name into one object; the constructor sets both, and
 * they stay writable within the assembly.
 */
namespace SBO.DataAccess.QueryProvider
{
    internal class QueryProviderParams
    {
        public QueryProviderParams(IDataLayerProvider dataLayerProvider, string tableName)
        {
            DataLayerProvider = dataLayerProvider;
            TableName = tableName;
        }

        internal IDataLayerProvider DataLayerProvider { get; set; }
        internal string TableName { get; set; }
    }
}
