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
    public static class DataLayer
    {
        /// <summary>
        /// Created lazily by GetInstance and cleared by Initialize, so it always wraps the provider
        /// that was current when it was built.
        /// </summary>
        private static DataLayerInstance _instance;
        /// <summary>
        /// Null until Initialize is called; every public entry point reaches it through
        /// GetInstance, which throws while it is null.
        /// </summary>
        private static IDataLayerProvider _provider;

        /// <summary>
        /// Shared null check used by this class, DataLayerInstance and the object generator, so
        /// every entry point fails with the same message instead of a NullReferenceException.
        /// </summary>
        internal static void ProviderGuard(IDataLayerProvider provider)
        {
            if (provider == null)
            {
                throw new ApplicationException("Data provider is not initialized");
            }
        }
        
        /// <summary>
        /// Query the returned the Helper execution context instance. This function will not initialize 
        /// the queryable dataLayerInstance when the provider is uninitialized.
        /// </summary>
        /// <returns></returns>
        public static DataLayerInstance GetInstance()
        {
            // The guard runs before the lazy creation, so no instance is ever built around a null
            // provider.
            ProviderGuard(_provider);
            // Lazy creation without a lock: two threads calling this at the same moment can each
            // build an instance, and the constructor's side effects on the provider then run
            // twice.
            return _instance ?? (_instance = new DataLayerInstance(_provider));
        }

        /// <summary>
        /// Initialize the provider into the dataLayer for every dataaccess call by the application.
        /// The provider is injected into the dataLayer during the application startup process. 
        /// If the application's main access point is the ASP.NET application, the application 
        /// startup is implemented into the 'Application_Start' function. In other applications, 
        /// the application initializes when the 'Main' function is called.
        /// </summary>
        /// <param name="provider"></param>
        public static void Initialize(IDataLayerProvider provider)
        {
            // Replacing the provider also drops the cached instance, so the next GetInstance
            // builds a new one around this provider. Passing null makes every later call throw.
            _provider = provider;
            // Without this reset, calls would keep going to the old provider through the cached
            // instance, even though IsProviderInitialized reports on the new one.
            _instance = null;
        }

        /// <summary>
        /// Returns the CommandText result's first row, first column value as a strong integer. 
        /// If the result is null, the function will return the value 0
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public static int GetValueAsInteger(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return GetInstance().GetValueAsInteger(commandText, options);
        }

        /// <summary>
        /// Returns the CommandText result's first row, first column value as a strong integer. 
        /// If the result is null, the function will return the value 0 into the record set.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public static int GetValueAsInteger(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return GetInstance().GetValueAsInteger(command, options);
        }

        /// <summary>
        /// Returns the CommandText result's first row, first column value as a strong double. 
        /// If the result is null, the function will return the value 0.00
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public static double GetValueAsDouble(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return GetInstance().GetValueAsDouble(commandText, options);
        }

        /// <summary>
        /// Returns the CommandText result's first row, first column value as a strong decimal. 
        /// If the result is null, the function will return the value 0.00
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public static decimal GetValueAsDecimal(string commandText,
            QueryParsingOptions options = QueryParsingOptions.Default)
        {
            // The decimal comes from a double, so it carries double precision only.
            // Convert.ToDecimal keeps about 15 significant digits, and it throws OverflowException
            // above decimal's range.
            return Convert.ToDecimal(GetValueAsDouble(commandText, options), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the CommandText result's first row, first column value as a strong double. 
        /// If the result is null, the function will return the value 0.00
        /// </summary>
        /// <param name="command"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public static double GetValueAsDouble(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return GetInstance().GetValueAsDouble(command, options);
        }

        /// <summary>
        /// Returns the CommandText result's first row, first column value as a strong decimal. 
        /// If the result is null, the function will return the value 0.00
        /// </summary>
        /// <param name="command"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public static decimal GetValueAsDecimal(IDataLayerCommand command,
            QueryParsingOptions options = QueryParsingOptions.Default)
        {
            // Same double-to-decimal route as the string overload, with the same precision and
            // range limits.
            return Convert.ToDecimal(GetValueAsDouble(command, options), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the CommandText result's first row, first column value as a strong string. 
        /// If the result is null, the function will return the value String.Empty
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public static string GetValueAsString(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return GetInstance().GetValueAsString(commandText, options);
        }

        /// <summary>
        /// Returns the CommandText result's first row, first column value as a strong string. 
        /// If the result is null, the function will return the value String.Empty
        /// </summary>
        /// <param name="command"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public static string GetValueAsString(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return GetInstance().GetValueAsString(command, options);
        }

        /// <summary>
        /// Returns the CommandText result's first row, first column value as a strong DateTime. 
        /// If the result is null, the function will return the value DateTime.Minvalue
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public static DateTime GetValueAsDateTime(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return GetInstance().GetValueAsDateTime(commandText, options);
        }

        /// <summary>
        /// Returns the CommandText result's first row, first column value as a strong DateTime. 
        /// If the result is null, the function will return the value DateTime.Minvalue
        /// </summary>
        /// <param name="command"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public static DateTime GetValueAsDateTime(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return GetInstance().GetValueAsDateTime(command, options);
        }

        /// <summary>
        /// Returns the CommandText result's first row, first column value as a strong boolean. 
        /// If the result is null, the function will return the value FALSE
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public static bool GetValueAsBoolean(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return GetInstance().GetValueAsBoolean(commandText, options);
        }

        /// <summary>
        /// Returns the CommandText result's first row, first column value as a strong boolean. 
        /// If the result is null, the function will return the value FALSE
        /// </summary>
        /// <param name="command"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public static bool GetValueAsBoolean(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return GetInstance().GetValueAsBoolean(command, options);
        }

        /// <summary>
        /// Executes a SQL command 'CommandText' onto the database engine.
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="options"></param>
        public static void ExecuteCommand(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            GetInstance().ExecuteCommand(commandText, options);
        }

        /// <summary>
        /// Executes a SQL command 'CommandText' onto the database engine.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="options"></param>
        public static void ExecuteCommand(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            GetInstance().ExecuteCommand(command, options);
        }

        /// <summary>
        /// Executes the CommandText into the underlying database engine, and returns the result in an Enumurable record set list. 
        /// Available is a DataReader, of which query the Read(), RemoveRecords(), and GetValue() functions.
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public static IDataLayerReader GetRecords(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return GetInstance().GetRecords(commandText, options);
        }

        /// <summary>
        /// Executes the CommandText into the underlying database engine, and returns the result in an Enumurable record set list. 
        /// Available is a DataReader, of which query the Read(), RemoveRecords(), and GetValue() functions.
        /// </summary>
        /// <param name="command"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public static IDataLayerReader GetRecords(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return GetInstance().GetRecords(command, options);
        }

        /// <summary>
        /// Static shortcut over DataLayerInstance.ObjectGenerator&lt;T&gt;. Every call builds a new
        /// generator around the provider that is current at the moment of the call.
        /// </summary>
        public static class ObjectGenerator<T> where T : class, IB1Object, new()
        {
            public static List<T> GetRecords()
            {
                // The generator is made per call and not cached, so a later Initialize takes
                // effect at once.
                return DataLayer.GetInstance().ObjectGenerator<T>().GetRecords();
            }

            public static List<T> GetRecords(string whereCondition)
            {
                return DataLayer.GetInstance().ObjectGenerator<T>().GetRecords(whereCondition);
            }

            public static List<T> GetRecords(string whereCondition, List<IDataLayerCommandParameter> parameters)
            {
                return DataLayer.GetInstance().ObjectGenerator<T>().GetRecords(whereCondition, parameters);
            }

            public static List<T> GetRecordsFromQuery(string commandText)
            {
                return DataLayer.GetInstance().ObjectGenerator<T>().GetRecordsFromQuery(commandText);
            }

            /// <summary>
            /// Returns null when no row matches, because the instance method uses FirstOrDefault
            /// and T is a class.
            /// </summary>
            public static T GetRecordByKey(string primaryKeyAlias, string primaryKeyValue)
            {
                return DataLayer.GetInstance().ObjectGenerator<T>().GetRecordByKey(primaryKeyAlias, primaryKeyValue);
            }

            /// <summary>
            /// Same as the string-key overload, except the key is sent as an integer parameter.
            /// </summary>
            public static T GetRecordByKey(string primaryKeyAlias, int primaryKeyValue)
            {
                return DataLayer.GetInstance().ObjectGenerator<T>().GetRecordByKey(primaryKeyAlias, primaryKeyValue);
            }
        }

        /// <summary>
        /// Returns the first record of the CommandText's result. The QueryParsingOptions is on default, and inhibits the application to obtain the
        /// actual values as supplied by the SAP Business One Company Db object through the DataLayer.GetValue function. 
        /// </summary>
        /// <param name="commandText"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public static IDataLayerRecord GetRecord(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return GetInstance().GetRecord(commandText, options);
        }

        /// <summary>
        /// Returns the first record of the CommandText's result. The QueryParsingOptions is on default, and inhibits the application to obtain the
        /// actual values as supplied by the SAP Business One Company Db object through the DataLayer.GetValue function. 
        /// </summary>
        /// <param name="command"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public static IDataLayerRecord GetRecord(IDataLayerCommand command,
            QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return GetInstance().GetRecord(command, options);
        }



        /// <summary>
        /// Returns true when a database engine transaction is ongoing.
        /// </summary>
        public static bool InTransaction
        {
            // Reports the provider's transaction state; it throws rather than returning false when
            // no provider is set.
            get { return GetInstance().InTransaction; }
        }

        /// <summary>
        /// Begins a database engine transaction.
        /// </summary>
        public static void BeginTransaction()
        {
            // Transactions live on the single shared provider, so a transaction begun here also
            // covers calls made from other threads through DataLayer.
            GetInstance().BeginTransaction();
        }

        /// <summary>
        /// Commits the ongoing database engine transaction.
        /// </summary>
        public static void CommitTransaction()
        {
            GetInstance().CommitTransaction();
        }

        /// <summary>
        /// Rolls back the ongoing database engine transaction.
        /// </summary>
        public static void RollbackTransaction()
        {
            GetInstance().RollbackTransaction();
        }

        /// <summary>
        /// Returns the Database Engine version, implemented as a version model. To provide a possbility to expand the DatabaseVersionInformation dataStruct,
        /// the application has to access two properties: strDbExecutionEngine and strDbProductVersion. strDbProductVersion is of the format 
        /// "[major Version Number].[minor Version Number].[Major BuildVersionNumber].[(optional) minor buildVersion]"
        /// </summary>
        /// <returns></returns>
        public static DatabaseVersionInformation GetDatabaseVersionInformation()
        {
            return GetInstance().GetDatabaseVersionInformation();
        }

        /// <summary>
        /// Gets or Sets the execution time out of the database engine. Queries exceeding the timeout value 
        /// are failed by the underlying database engine.
        /// </summary>
        public static int CommandTimeout
        {
            // Every instance built by GetInstance starts at 300, so this returns 300 until it is
            // set.
            get { return GetInstance().Provider.CommandTimeout; }
            // The value is stored on the provider, not on the instance. It survives a rebuilt
            // instance only until the next Initialize, where the DataLayerInstance constructor
            // resets it to 300.
            set { GetInstance().Provider.CommandTimeout = value; }
        }

        /// <summary>
        /// Retrieves a list of records as single column of integers.
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public static List<int> GetListOfIntegers(IDataLayerCommand command)
        {
            // These list shortcuts always pass QueryParsingOptions.Default; go through
            // GetInstance() to use other options.
            return GetInstance().GetListOfIntegers(command, QueryParsingOptions.Default);
        }

        /// <summary>
        /// Retrieves a list of records as single column of integers.
        /// </summary>
        /// <param name="commandText"></param>
        /// <returns></returns>
        public static List<int> GetListOfIntegers(string commandText)
        {
            return GetInstance().GetListOfIntegers(commandText, QueryParsingOptions.Default);
        }

        /// <summary>
        /// Retrieves a list of records as single column of decimals.
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public static List<decimal> GetListOfDecimals(IDataLayerCommand command)
        {
            return GetInstance().GetListOfDecimals(command, QueryParsingOptions.Default);
        }

        /// <summary>
        /// Retrieves a list of records as single column of decimals.
        /// </summary>
        /// <param name="commandText"></param>
        /// <returns></returns>
        public static List<decimal> GetListOfDecimals(string commandText)
        {
            return GetInstance().GetListOfDecimals(commandText, QueryParsingOptions.Default);
        }

        /// <summary>
        /// Kept for existing callers; new code should use GetListOfDecimals.
        /// </summary>
        [Obsolete("EVVABEX20150425: Candidate for deletion. Use GetListOfDecimals instead")]
        public static List<double> GetListOfDoubles(IDataLayerCommand command)
        {
            return GetInstance().GetListOfDoubles(command, QueryParsingOptions.Default);
        }
        [Obsolete("EVVABEX20150425: Candidate for deletion. Use GetListOfDecimals instead")]
        public static List<double> GetListOfDoubles(string commandText)
        {
            return GetInstance().GetListOfDoubles(commandText, QueryParsingOptions.Default);
        }

        /// <summary>
        /// Retrieves a list of records as single column of strings.
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        public static List<string> GetListOfStrings(IDataLayerCommand command)
        {
            return GetInstance().GetListOfStrings(command, QueryParsingOptions.Default);
        }

        /// <summary>
        /// Retrieves a list of records as single column of strings.
        /// </summary>
        /// <param name="commandText"></param>
        /// <returns></returns>
        public static List<string> GetListOfStrings(string commandText)
        {
            return GetInstance().GetListOfStrings(commandText, QueryParsingOptions.Default);
        }

        /// <summary>
        /// Returns true when there is more than one single record available in the specified table.
        /// </summary>
        /// <param name="table"></param>
        /// <returns></returns>
        public static bool HasRows(string table)
        {
            return GetInstance().HasRows(table);
        }

        /// <summary>
        /// The only public member that does not throw while no provider is set, so callers can test
        /// before using the others.
        /// </summary>
        public static bool IsProviderInitialized()
        {
            return _provider != null;
        }


        /// <summary>
        /// Static shortcuts over the instance's UserTable. It is declared as a struct but has only
        /// static members, so it is never instantiated.
        /// </summary>
        public struct UserTable
        {
            /// <summary>
            /// The default option is ManualCodeAndName. The returned string is whatever the
            /// instance's UserTable.AddRecord returns.
            /// </summary>
            public static string AddRecord(IB1Object @object,
                UserTableAddOption option = UserTableAddOption.ManualCodeAndName)
            {
                return DataLayer.GetInstance().UserTable.AddRecord(@object, option);
            }

            public static void AddRecordIfItDoesNotExist(IB1Object @object)
            {
                DataLayer.GetInstance().UserTable.AddRecordIfItDoesNotExist(@object);
            }

            public static void UpdateRecord(IB1Object @object)
            {
                DataLayer.GetInstance().UserTable.UpdateRecord(@object);
            }

            public static void RemoveRecord(IB1Object @object)
            {
                DataLayer.GetInstance().UserTable.RemoveRecord(@object);
            }
        }
    }
}
