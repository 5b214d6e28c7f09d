using System.Collections.Generic;
using System.Linq;
using SBO.DataAccess.QueryProvider;

namespace SBO.DataAccess
{
    /// <summary>
    /// DataLayerInstanceObjectGenerator provides an inherited object oriented Record get function,
    /// enabling developers to retrieve 'SAP Business One' records as objects from the underlying 
    /// database engine. The table related to the SAP Business One object is enabled using the 
    /// "DataContract" attribute command above the object definition. "DataProperty" attributes 
    /// implemented onto the properties of that same class provide a property name relating the 
    /// property of the class to the desired column in the database engine.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class DataLayerInstanceObjectGenerator<T> : SqlRepository<T> where T : class, IB1Object, new()
    {
        /// <summary>
        /// Kept separately from the base repository so the guarded calls below use the same
        /// provider that was passed to the base.
        /// </summary>
        private readonly IDataLayerProvider _provider;

        public DataLayerInstanceObjectGenerator(IDataLayerProvider provider)
            : base(provider)
        {
            _provider = provider;
        }

        /// <summary>
        /// Executes a record query as an object generator. Based on the columns being queried by the 
        /// underlying database engine, the Generator compiles an object reusing the DataProperty attributes
        /// providing a strong type dataTyping to the class implemented in output. 
        /// See GetRecordsFromQuery(commandText,parametersCollection) to append 
        /// dataLayerCommandParameters to its input.
        /// </summary>
        /// <param name="commandText">The dataaccess statement in string type</param>
        /// <returns>
        /// Returns a recordSet that is parsed as a list of type T, defring a value for each column
        /// retrieved by the provider.
        /// </returns>
        public List<T> GetRecordsFromQuery(string commandText)
        {
            DataLayer.ProviderGuard(_provider);
            return _provider.ObjectGeneratorGetRecordsFromQuery<T>(commandText);
        }

        /// <summary>
        /// Obtains records from the underlying database engine for persisting the 'SAP Business One' object into the database engine.
        /// </summary>
        /// <returns>
        /// Returns a list of records of the class type T
        /// </returns>
        public List<T> GetRecords()
        {
            DataLayer.ProviderGuard(_provider);
            return _provider.ObjectGeneratorGetRecords<T>();
        }

        /// <summary>
        /// Obtains records from the underlying database engine for persisting the 'SAP Business One' object into the database engine. 
        /// </summary>
        /// <param name="whereCondition"></param>
        /// <returns>
        /// Returns a list of records of the class type T, by executing a where condition as pure dataaccess statement.
        /// </returns>
        public List<T> GetRecords(string whereCondition)
        {
            DataLayer.ProviderGuard(_provider);
            return _provider.ObjectGeneratorGetRecords<T>(whereCondition);
        }

        /// <summary>
        /// Obtains records from the underlying database engine for persisting the 'SAP Business One' object into the database engine.
        /// </summary>
        /// <param name="whereCondition"></param>
        /// <param name="parameters"></param>
        /// <returns>
        /// Returns a list of records of the class type T. The provided where condition the provider builds using a SQL statement. As the 
        /// <paramref name="whereCondition">where condition</paramref> can be compiled using raw string objects, the recommended way is to provide the columns 
        /// parsed into the where statement into a Queryable collection of <paramref name="parameters">dataLayerCommandParameters</paramref>.
        /// </returns>
        public List<T> GetRecords(string whereCondition, List<IDataLayerCommandParameter> parameters)
        {
            DataLayer.ProviderGuard(_provider);
            return _provider.ObjectGeneratorGetRecords<T>(whereCondition, parameters);
        }

        /// <summary>
        /// Obtains a single record from the underlying database engine, specified by the primary key column.
        /// </summary>
        /// <param name="primaryKeyAlias"></param>
        /// <param name="primaryKeyValue"></param>
        /// <returns></returns>
        public T GetRecordByKey(string primaryKeyAlias, string primaryKeyValue)
        {
            DataLayer.ProviderGuard(_provider);
            // The alias is joined straight into the SQL text, so it must be a trusted column name.
            // Only the key value goes in as a parameter.
            var whereCondition = " WHERE " + primaryKeyAlias + " = @Key ";
            var dataLayerCommandParameters =
                new List<IDataLayerCommandParameter> { DataLayerCommandParameter.CreateParameter("@Key", primaryKeyValue) };
            // Returns null when there is no match. When several rows match, the first row in
            // result order wins.
            return _provider.ObjectGeneratorGetRecords<T>(whereCondition, dataLayerCommandParameters).FirstOrDefault();
        }

        /// <summary>
        /// Obtains a single record from the underlying database engine, specified by the primary key column.
        /// </summary>
        /// <param name="primaryKeyAlias"></param>
        /// <param name="primaryKeyValue"></param>
        /// <returns></returns>
        public T GetRecordByKey(string primaryKeyAlias, int primaryKeyValue)
        {
            DataLayer.ProviderGuard(_provider);
            // Same as the string-key overload: the alias is literal SQL and the key is sent as an
            // integer parameter.
            var whereCondition = " WHERE " + primaryKeyAlias + " = @Key ";
            var dataLayerCommandParameters =
                new List<IDataLayerCommandParameter> { DataLayerCommandParameter.CreateParameter("@Key", primaryKeyValue) };
            return _provider.ObjectGeneratorGetRecords<T>(whereCondition, dataLayerCommandParameters).FirstOrDefault();
        }
    }
}
