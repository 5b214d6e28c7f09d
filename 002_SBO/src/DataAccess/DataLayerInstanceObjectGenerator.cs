/*
 * Gives typed object access for one IB1Object type T over a shared provider. The provider is
 * handed to the SqlRepository<T> base and also kept here for list and key lookups. Each method
 * runs the provider guard first and then calls the provider's ObjectGenerator methods, which
 * return T instances. The key lookups build a WHERE clause, run it, and take the first object
 * returned.
 */
namespace SBO.DataAccess
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using SBO.DataAccess.QueryProvider;

    /// <summary>
    /// This is a wrapper of an object layout that allows for easy insert or retrivial of objects from the database
    /// </summary>
    /// <typeparam name="T">The object type that will be returned from the database.  It must be related to a b1_Tables object</typeparam>
    public class DataLayerInstanceObjectGenerator<T> : SqlRepository<T>
        where T : class, IB1Object, new()
    {
        /// <summary>
        /// The same provider passed to the base constructor; kept because the methods below call it
        /// directly.
        /// </summary>
        private readonly IDataLayerProvider _provider;

        public DataLayerInstanceObjectGenerator(IDataLayerProvider provider) : base(provider)
        {
            _provider = provider;
        }

        /// <summary>
        /// Gets the records returned by the given query
        /// </summary>
        /// <param name="commandText">The SQL statement to be executed</param>
        public List<T> GetRecordsFromQuery(string commandText)
        {
            // The whole query text comes from the caller; the provider builds the returned List<T>
            // from it.
            DataLayer.ProviderGuard(_provider);
            return _provider.ObjectGeneratorGetRecordsFromQuery<T>(commandText);
        }

        /// <summary>
        /// Gets all the records from the table registered through the IB1Object class
        /// </summary>
        public List<T> GetRecords()
        {
            DataLayer.ProviderGuard(_provider);
            return _provider.ObjectGeneratorGetRecords<T>();
        }

        /// <summary>
        /// Get records with a where condition argument
        /// </summary>
        /// <param name="whereCondition">Must start with WHERE before adding the condition</param>
        [Obsolete("20191012: Warning - This method might not work on HANA. Ask JXD for more info")]
        public List<T> GetRecords(string whereCondition)
        {
            DataLayer.ProviderGuard(_provider);
            return _provider.ObjectGeneratorGetRecords<T>(whereCondition);
        }

        /// <summary>
        /// Get records with a where condition argument
        /// </summary>
        /// <param name="whereCondition">Must start with WHERE before adding the condition</param>
        /// <param name="parameters">A list of parameters related to the condition</param>
        [Obsolete("20191012: Warning - This method might not work on HANA. Ask JXD for more info")]
        public List<T> GetRecords(string whereCondition, List<IDataLayerCommandParameter> parameters)
        {
            DataLayer.ProviderGuard(_provider);
            return _provider.ObjectGeneratorGetRecords<T>(whereCondition, parameters);
        }

        [Obsolete("20191012: Warning - This method might not work on HANA. Ask JXD for more info")]
        public T GetRecordByKey(string primaryKeyAlias, string primaryKeyValue)
        {
            DataLayer.ProviderGuard(_provider);
            // The alias is placed into the SQL text as given, while the value travels as the @Key
            // parameter. For alias U_Key and value A1, the condition reads " WHERE U_Key = @Key "
            // with @Key set to A1.
            var whereCondition = " WHERE " + primaryKeyAlias + " = @Key ";
            var parameters = new List<IDataLayerCommandParameter>
                                 {
                                     DataLayerCommandParameter.CreateParameter("@Key", primaryKeyValue),
                                 };
            // FirstOrDefault gives null when no row matches, since T is a reference type. When
            // several rows share the key, it gives the first object in the order the provider
            // returns them.
            return _provider.ObjectGeneratorGetRecords<T>(whereCondition, parameters).FirstOrDefault();
        }

        [Obsolete("20191012: Warning - This method might not work on HANA. Ask JXD for more info")]
        public T GetRecordByKey(string primaryKeyAlias, int primaryKeyValue)
        {
            // Same lookup as the string overload; only the @Key parameter is created from an int.
            DataLayer.ProviderGuard(_provider);
            var whereCondition = " WHERE " + primaryKeyAlias + " = @Key ";
            var parameters = new List<IDataLayerCommandParameter>
                                 {
                                     DataLayerCommandParameter.CreateParameter("@Key", primaryKeyValue),
                                 };
            return _provider.ObjectGeneratorGetRecords<T>(whereCondition, parameters).FirstOrDefault();
        }
    }
}
