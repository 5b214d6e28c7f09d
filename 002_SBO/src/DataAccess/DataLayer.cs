/*
 * Provides one process-wide static entry point over a single lazily created DataLayerInstance,
 * which is built from the provider passed to Initialize. Every public member calls GetInstance and
 * hands the call to the matching instance member, so all callers share one instance until
 * Initialize swaps the provider and discards it. Initialize must run before any other member
 * except IsProviderInitialized; otherwise ProviderGuard throws ApplicationException. The nested
 * ObjectGenerator and UserTable types and the value, list, record and transaction helpers add no
 * logic of their own. The exception is the decimal readers, which convert the double result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SBO.DataAccess
{
    public static class DataLayer
    {
        /// <summary>
        /// Shared instance, created on the first GetInstance call and cleared by Initialize. Every
        /// forwarding member reaches it through GetInstance and never reads the field directly, so
        /// a cleared field is rebuilt on the next use.
        /// </summary>
        private static DataLayerInstance _instance;

        /// <summary>
        /// Provider set by Initialize. The shared instance is built from it, and it stays null
        /// until Initialize runs, which is exactly what IsProviderInitialized reports.
        /// </summary>
        private static IDataLayerProvider _provider;

        /// <summary>
        /// Throws ApplicationException for a null provider. It is internal, so code elsewhere in
        /// the assembly can apply the same check to any provider reference it holds.
        /// </summary>
        internal static void ProviderGuard(IDataLayerProvider provider)
        {
            if (provider == null)
            {
                throw new ApplicationException("Data provider is not initialized");
            }
        }

        /// <summary>
        /// Returns the cached instance, or builds it from the current provider on first use. The
        /// guard runs on every call before the cache is read, so before Initialize, or after
        /// Initialize(null), this throws instead of returning an instance.
        /// </summary>
        public static DataLayerInstance GetInstance()
        {
            ProviderGuard(_provider);
            if (_instance == null)
            {
                _instance = new DataLayerInstance(_provider);
            }
            
            return _instance;
        }

        /// <summary>
        /// Replaces the provider and drops the cached instance, so the next GetInstance builds a
        /// fresh instance on the new provider. An instance a caller already holds keeps the
        /// provider it was built with, and later facade calls reach the new instance, not the one
        /// earlier calls used. Passing null makes every later forwarding call throw.
        /// </summary>
        public static void Initialize(IDataLayerProvider provider)
        {
            _provider = provider;
            _instance = null;
        }

        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public static class ObjectGenerator<T> where T : class, IB1Object, new()
        {
            public static List<T> GetRecords()
            {
                return GetInstance().ObjectGenerator<T>().GetRecords();
            }
            
            public static List<T> GetRecords(string whereCondition)
            {
                return GetInstance().ObjectGenerator<T>().GetRecords(whereCondition);
            }
            
            /// <summary>
            /// Passes the condition text and its parameter list together to the instance generator,
            /// so values can travel as parameters instead of being written into the condition
            /// string.
            /// </summary>
            public static List<T> GetRecords(string whereCondition, List<IDataLayerCommandParameter> parameters)
            {
                return GetInstance().ObjectGenerator<T>().GetRecords(whereCondition, parameters);
            }

            /// <summary>
            /// Forwards a complete query text rather than a condition; the instance generator
            /// builds the T objects from its result.
            /// </summary>
            public static List<T> GetRecordsFromQuery(string commandText)
            {
                return GetInstance().ObjectGenerator<T>().GetRecordsFromQuery(commandText);
            }
            
            /// <summary>
            /// IMHO not recommended - this queries on the literal key names
            /// works fine on SQL Server, but might not work on HANA.
            /// </summary>
            [Obsolete("20191012: Warning - This method might not work on HANA. Ask EVVABEX for more info")]
            public static T GetRecordByKey(string primaryKeyAlias, string primaryKeyValue)
            {
                return GetInstance().ObjectGenerator<T>().GetRecordByKey(primaryKeyAlias, primaryKeyValue);
            }
            
            /// <summary>
            /// IMHO not recommended - this queries on the literal key names
            /// works fine on SQL Server, but might not work on HANA.
            /// </summary>
            [Obsolete("20191012: Warning - This method might not work on HANA. Ask EVVABEX for more info")]
            public static T GetRecordByKey(string primaryKeyAlias, int primaryKeyValue)
            {
                return GetInstance().ObjectGenerator<T>().GetRecordByKey(primaryKeyAlias, primaryKeyValue);
            }
        }

        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public struct UserTable
        {
            /// <summary>
            /// Forwards the object and option to the instance user-table helper, with
            /// ManualCodeAndName as the default option, and returns that helper's string result
            /// unchanged.
            /// </summary>
            public static string AddRecord(IB1Object @object, UserTableAddOption option = UserTableAddOption.ManualCodeAndName)
            {
                return GetInstance().UserTable.AddRecord(@object, option);
            }

            /// <summary>
            /// Like the other user-table members, this resolves the shared instance on each call,
            /// so a provider change between two calls sends them to different instances.
            /// </summary>
            public static void AddRecordIfItDoesNotExist(IB1Object @object)
            {
                GetInstance().UserTable.AddRecordIfItDoesNotExist(@object);
            }

            public static void UpdateRecord(IB1Object @object)
            {
                GetInstance().UserTable.UpdateRecord(@object);
            }

            public static void RemoveRecord(IB1Object @object)
            {
                GetInstance().UserTable.RemoveRecord(@object);
            }
        }
        
        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public static int GetValueAsInteger(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return GetInstance().GetValueAsInteger(commandText, options);
        }
        
        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public static int GetValueAsInteger(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return GetInstance().GetValueAsInteger(command, options);
        }

        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public static double GetValueAsDouble(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return GetInstance().GetValueAsDouble(commandText, options);
        }

        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public static decimal GetValueAsDecimal(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return Convert.ToDecimal(GetValueAsDouble(commandText, options), CultureInfo.InvariantCulture);
        }

        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public static double GetValueAsDouble(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return GetInstance().GetValueAsDouble(command, options);
        }

        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public static decimal GetValueAsDecimal(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return Convert.ToDecimal(GetValueAsDouble(command, options), CultureInfo.InvariantCulture);
        }

        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public static string GetValueAsString(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return GetInstance().GetValueAsString(commandText, options);
        }
        
        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public static string GetValueAsString(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return GetInstance().GetValueAsString(command, options);
        }

        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public static DateTime GetValueAsDateTime(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return GetInstance().GetValueAsDateTime(commandText, options);
        }
        
        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public static DateTime GetValueAsDateTime(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return GetInstance().GetValueAsDateTime(command, options);
        }

        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public static bool GetValueAsBoolean(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return GetInstance().GetValueAsBoolean(commandText, options);
        }
        
        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public static bool GetValueAsBoolean(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return GetInstance().GetValueAsBoolean(command, options);
        }
        
        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public static void ExecuteCommand(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            GetInstance().ExecuteCommand(commandText, options);
        }
        
        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public static void ExecuteCommand(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            GetInstance().ExecuteCommand(command, options);
        }
        
        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public static IDataLayerReader GetRecords(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return GetInstance().GetRecords(commandText, options);
        }
        
        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public static IDataLayerReader GetRecords(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return GetInstance().GetRecords(command, options);
        }

        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public static IDataLayerRecord GetRecord(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return GetInstance().GetRecord(commandText, options);
        }

        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public static IDataLayerRecord GetRecord(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return GetInstance().GetRecord(command, options);
        }

        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public static bool InTransaction => GetInstance().InTransaction;

        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public static void BeginTransaction()
        {
            GetInstance().BeginTransaction();
        }
        
        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public static void CommitTransaction()
        {
            GetInstance().CommitTransaction();
        }
        
        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public static void RollbackTransaction()
        {
            GetInstance().RollbackTransaction();
        }

        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public static DatabaseVersionInformation GetDatabaseVersionInformation()
        {
            return GetInstance().GetDatabaseVersionInformation();
        }

        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public static int CommandTimeout
        {
            get => GetInstance().Provider.CommandTimeout;
            set => GetInstance().Provider.CommandTimeout = value;
        }

        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public static List<int> GetListOfIntegers(IDataLayerCommand command)
        {
            return GetInstance().GetListOfIntegers(command, QueryParsingOptions.Default);
        }

        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public static List<int> GetListOfIntegers(string commandText)
        {
            return GetInstance().GetListOfIntegers(commandText, QueryParsingOptions.Default);
        }

        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public static List<decimal> GetListOfDecimals(IDataLayerCommand command)
        {
            return GetInstance().GetListOfDecimals(command, QueryParsingOptions.Default);
        }

        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public static List<decimal> GetListOfDecimals(string commandText)
        {
            return GetInstance().GetListOfDecimals(commandText, QueryParsingOptions.Default);
        }

        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public static List<double> GetListOfDoubles(IDataLayerCommand command)
        {
            return GetInstance().GetListOfDoubles(command, QueryParsingOptions.Default);
        }

        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public static List<double> GetListOfDoubles(string commandText)
        {
            return GetInstance().GetListOfDoubles(commandText, QueryParsingOptions.Default);
        }

        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public static List<string> GetListOfStrings(IDataLayerCommand command)
        {
            return GetInstance().GetListOfStrings(command, QueryParsingOptions.Default);
        }

        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public static List<string> GetListOfStrings(string commandText)
        {
            return GetInstance().GetListOfStrings(commandText, QueryParsingOptions.Default);
        }

        [Obsolete("Do not use Static version - Use DataLayerInstance instead")]
        public static bool HasRows(string table)
        {
            return GetInstance().HasRows(table);
        }
        
        public static bool IsProviderInitialized()
        {
            return _provider != null;
        }
    }
}
