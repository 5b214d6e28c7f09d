using System;
using System.Collections.Generic;
using System.Globalization;
using SBO.DataAccess.QueryProvider;

namespace SBO.DataAccess
{
    /// <summary>
    /// The data layer leverages on the IDataLayerProvider for enabling the strong type dataType conversions and data retrieval to the underlying
    /// database engine and/or application server. The strong type conversions are strong dataType conversions into the C# dataTyping structures.
    /// The data layer is required to refer to the underlying dataaccess provider through the IDataLayerProvider type, and initialize the same 
    /// on 'Application_Start' of an ASP.NET application, or initiated once at the starting of a Winforms application. The initializing provider
    /// instance is valid for the lifetime of the underlying application. Parallel processes migth access this same singleton instance.
    /// </summary>
    public class DataLayerInstance : IDataLayerInstance
    {
        /// <summary>
        /// Public setter: assigning null makes every guarded member below throw. UserTable keeps
        /// the provider it was built with.
        /// </summary>
        public IDataLayerProvider Provider { get; set; }

        public int CommandTimeout
        {
            get
            {
                // These accessors are not guarded, so a null Provider throws
                // NullReferenceException here rather than the guard's message.
                return Provider.CommandTimeout;
            }
            set
            {
                Provider.CommandTimeout = value;
            }
        }

        public bool InTransaction { get { return Provider.InTransaction; } }

        public DataLayerInstance(IDataLayerProvider provider)
        {
            Provider = provider;
            // Every new instance resets the shared provider's timeout to 300, overwriting any
            // value that was set before.
            Provider.CommandTimeout = 300;
            // UserTable is bound to the provider given here. Changing Provider later does not
            // change it.
            UserTable = new DataLayerInstanceUserTable(Provider);
        }

        /// <summary>
        /// Returns the CommandText result's first row, first column value as a strong integer. 
        /// If the result is null, the function will return the value 0
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public int GetValueAsInteger(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetValueAsInteger(commandText,  options);
        }

        /// <summary>
        /// Returns the CommandText result's first row, first column value as a strong integer. 
        /// If the result is null, the function will return the value 0 into the record set.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public int GetValueAsInteger(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetValueAsInteger(command, options);
        }

        /// <summary>
        /// Returns the CommandText result's first row, first column value as a strong double. 
        /// If the result is null, the function will return the value 0.00
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public double GetValueAsDouble(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetValueAsDouble(commandText, options);
        }

        /// <summary>
        /// Returns the CommandText result's first row, first column value as a strong decimal. 
        /// If the result is null, the function will return the value 0.00
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public decimal GetValueAsDecimal(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            // Goes through double, so only about 15 significant digits survive. The provider guard
            // runs inside GetValueAsDouble.
            return Convert.ToDecimal(GetValueAsDouble(commandText, options), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the CommandText result's first row, first column value as a strong double. 
        /// If the result is null, the function will return the value 0.00
        /// </summary>
        /// <param name="command"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public double GetValueAsDouble(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetValueAsDouble(command, options);
        }

        /// <summary>
        /// Returns the CommandText result's first row, first column value as a strong decimal. 
        /// If the result is null, the function will return the value 0.00
        /// </summary>
        /// <param name="command"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public decimal GetValueAsDecimal(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return Convert.ToDecimal(GetValueAsDouble(command, options), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the CommandText result's first row, first column value as a strong string. 
        /// If the result is null, the function will return the value String.Empty
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public string GetValueAsString(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetValueAsString(commandText, options);
        }

        /// <summary>
        /// Returns the CommandText result's first row, first column value as a strong string. 
        /// If the result is null, the function will return the value String.Empty
        /// </summary>
        /// <param name="command"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public string GetValueAsString(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetValueAsString(command, options);
        }

        /// <summary>
        /// Returns the CommandText result's first row, first column value as a strong DateTime. 
        /// If the result is null, the function will return the value 12/30/1899:0:0:0
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public DateTime GetValueAsDateTime(string commandText,
            QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetValueAsDateTime(commandText, options);
        }

        /// <summary>
        /// Returns the CommandText result's first row, first column value as a strong DateTime. 
        /// If the result is null, the function will return the value 12/30/1899:0:0:0
        /// </summary>
        /// <param name="command"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public DateTime GetValueAsDateTime(IDataLayerCommand command,
            QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetValueAsDateTime(command, options);
        }

        /// <summary>
        /// Returns the CommandText result's first row, first column value as a strong boolean. 
        /// If the result is null, the function will return the value FALSE
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public bool GetValueAsBoolean(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetValueAsBoolean(commandText, options);
        }

        /// <summary>
        /// Returns the CommandText result's first row, first column value as a strong boolean. 
        /// If the result is null, the function will return the value FALSE
        /// </summary>
        /// <param name="command"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public bool GetValueAsBoolean(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetValueAsBoolean(command, options);
        }

        /// <summary>
        /// Executes a SQL command 'CommandText' onto the database engine.
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="options"></param>
        public void ExecuteCommand(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            Provider.ExecuteCommand(commandText, options);
        }

        /// <summary>
        /// Executes a SQL command 'CommandText' onto the database engine.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="options"></param>
        public void ExecuteCommand(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            Provider.ExecuteCommand(command, options);
        }

        /// <summary>
        /// Executes the CommandText into the underlying database engine, and returns the result in an Enumurable record set list. 
        /// Available is a DataReader, of which query the Read(), RemoveRecords(), and GetValue() functions.
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public IDataLayerReader GetRecords(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetRecords(commandText, options);
        }

        /// <summary>
        /// Executes the CommandText into the underlying database engine, and returns the result in an Enumurable record set list. 
        /// Available is a DataReader, of which query the Read(), RemoveRecords(), and GetValue() functions.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public IDataLayerReader GetRecords(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetRecords(command, options);
        }

        /// <summary>
        /// Returns the first record of the CommandText's result. The QueryParsingOptions is on default, and inhibits the application to obtain the
        /// actual values as supplied by the SAP Business One Company Db object through the DataLayer.GetValue function. 
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public IDataLayerRecord GetRecord(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetRecord(commandText, options);
        }

        /// <summary>
        /// Returns the first record of the CommandText's result. The QueryParsingOptions is on default, and inhibits the application to obtain the
        /// actual values as supplied by the SAP Business One Company Db object through the DataLayer.GetValue function. 
        /// </summary>
        /// <param name="command"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public IDataLayerRecord GetRecord(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetRecord(command, options);
        }

        /// <summary>
        /// Each call returns a new generator bound to the current Provider; nothing is cached.
        /// </summary>
        public DataLayerInstanceObjectGenerator<T> ObjectGenerator<T>() where T : class, IB1Object, new()
        {
            return new DataLayerInstanceObjectGenerator<T>(Provider);
        }

        /// <summary>
        /// Retrieves a list of records as single column of integers.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public List<int> GetListOfIntegers(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetListOfIntegers(command, options);
        }

        /// <summary>
        /// Retrieves a list of records as single column of integers.
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public List<int> GetListOfIntegers(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetListOfIntegers(commandText, options);
        }

        /// <summary>
        /// Retrieves a list of records as single column of doubles.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        [Obsolete("EVVABEX20150425: Candidate for deletion. Use GetListOfDecimals instead")]
        public List<double> GetListOfDoubles(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetListOfDoubles(command, options);
        }

        /// <summary>
        /// Retrieves a list of records as single column of doubles.
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        [Obsolete("EVVABEX20150425: Candidate for deletion. Use GetListOfDecimals instead")]
        public List<double> GetListOfDoubles(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetListOfDoubles(commandText, options);
        }

        /// <summary>
        /// Retrieves a list of records as single column of decimals.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public List<decimal> GetListOfDecimals(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetListOfDecimals(command, options);
        }

        /// <summary>
        /// Retrieves a list of records as single column of decimals.
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public List<decimal> GetListOfDecimals(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetListOfDecimals(commandText, options);
        }

        /// <summary>
        /// Retrieves a list of records as single column of strings.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public List<string> GetListOfStrings(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetListOfStrings(command, options);
        }

        /// <summary>
        /// Retrieves a list of records as single column of strings.
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public List<string> GetListOfStrings(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetListOfStrings(commandText, options);
        }

        /// <summary>
        /// Begins a database engine transaction.
        /// </summary>
        public void BeginTransaction()
        {
            DataLayer.ProviderGuard(Provider);
            Provider.BeginTransaction();
        }

        /// <summary>
        /// Commits the ongoing database engine transaction.
        /// </summary>
        public void CommitTransaction()
        {
            DataLayer.ProviderGuard(Provider);
            Provider.CommitTransaction();
        }

        /// <summary>
        /// Rolls back the ongoing database engine transaction.
        /// </summary>
        public void RollbackTransaction()
        {
            DataLayer.ProviderGuard(Provider);
            Provider.RollbackTransaction();
        }

        /// <summary>
        /// Returns true when there is more than one single record available in the specified table.
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public bool HasRows(string table)
        {
            DataLayer.ProviderGuard(Provider);
            // The provider decides what counts as having rows. The table name is passed through
            // unchanged.
            return Provider.HasRows(table);
        }

        /// <summary>
        /// Returns the Database Engine version, implemented as a version model. To provide a possbility to expand the DatabaseVersionInformation dataStruct,
        /// the application has to access two properties: strDbExecutionEngine and strDbProductVersion. strDbProductVersion is of the format 
        /// "[major Version Number].[minor Version Number].[Major BuildVersionNumber].[(optional) minor buildVersion]"
        /// </summary>
        /// <returns></returns>
        public DatabaseVersionInformation GetDatabaseVersionInformation()
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetDatabaseVersionInformation();
        }

        public IDataLayerUserTable UserTable { get; private set; }

    }
}
