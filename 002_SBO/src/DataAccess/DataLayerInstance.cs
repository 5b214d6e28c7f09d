/*
 * Wraps one IDataLayerProvider and offers its query, list, record, transaction and metadata calls
 * as a single facade for one company connection. Almost every public method first passes the
 * provider to DataLayer.ProviderGuard and then forwards its arguments unchanged. As a result, each
 * pair of overloads (one taking command text, one taking an IDataLayerCommand) behaves exactly
 * like the provider's own pair. The provider is the shared state: the timeout, the transaction
 * status, the UserTable helper and every object generator built here all work through that one
 * provider object. A static event lets subscribers see SQL before it runs, across all instances at
 * once.
 */
namespace SBO.DataAccess
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;

    using SBO.Businesslogic;

    /// <summary>
    /// This type represents an instance in B1. For each B1 company in use, a DataLayerInstance is available.
    /// To further clarify; a single B1 client might have multiple instances to different companies, or they come from servers of different versions.
    /// </summary>
    [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "See note below")]
    public class DataLayerInstance : IDataLayerInstance
    {
        /// <summary>
        /// The setter is public, so the provider can be replaced after construction. The calls
        /// below then go to the new provider, but UserTable keeps the provider it was built with in
        /// the constructor.
        /// </summary>
        public IDataLayerProvider Provider { get; set; }

        /// <summary>
        /// Has no storage of its own; reads and writes go straight to the current provider, so
        /// every object sharing that provider sees the same timeout.
        /// </summary>
        public int CommandTimeout
        {
            get
            {
                return Provider.CommandTimeout;
            }

            set
            {
                Provider.CommandTimeout = value;
            }
        }

        /// <summary>
        /// Reports the provider's transaction state, which BeginTransaction, CommitTransaction and
        /// RollbackTransaction below change through the same provider.
        /// </summary>
        public bool InTransaction
        {
            get
            {
                return Provider.InTransaction;
            }
        }

        /// <summary>
        /// The DataLayerInstance contains a couple of providers with functionality for manipulating the organized data for the instance. 
        /// </summary>
        public DataLayerInstance(IDataLayerProvider provider)
        {
            // Provider must be set first because the timeout handling and the UserTable built
            // below both read it. A null provider fails on the next line with a
            // NullReferenceException.
            Provider = provider;
            // A provider whose timeout was set keeps it; one still at 0 (no limit) gets 300.
            if (provider.CommandTimeout != 0)
            {
                Provider.CommandTimeout = provider.CommandTimeout;
            }
            else
            {
                Provider.CommandTimeout = 300;
            }

            // NOTE: UserTable isn't disposed as it should be an interface to a singleton instance
            UserTable = new DataLayerInstanceUserTable(Provider);
        }

        /// <summary>
        /// Executes a SQL statement and returns the result as an integer.
        /// </summary>
        /// <param name="commandText">The SQL statement to be executed</param>
        /// <param name="options">Parsing options</param>
        /// <returns>The first value of the first column of the SQL statements result or null</returns> 
        public int GetValueAsInteger(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            // Whatever check DataLayer.ProviderGuard applies happens before the provider is asked
            // to run any SQL. The same guard-then-forward order repeats in every method below.
            DataLayer.ProviderGuard(Provider);
            return Provider.GetValueAsInteger(commandText, options);
        }

        public int GetValueAsInteger(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetValueAsInteger(command, options);
        }

        /// <summary>
        /// Executes a SQL statement and returns the result as a double/float. Can also be used for numbers in general.
        /// </summary>
        /// <param name="commandText">The SQL statement to be executed</param>
        /// <param name="options">Parsing options</param>
        /// <returns>The first value of the first column of the SQL statements result or null</returns>
        public double GetValueAsDouble(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {            
            DataLayer.ProviderGuard(Provider);
            return Provider.GetValueAsDouble(commandText, options);
        }

        public decimal GetValueAsDecimal(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            // The result passes through GetValueAsDouble, so the guard runs there and the value
            // carries only a double's precision, e.g. 12.5 becomes 12.5m. The culture argument has
            // no effect on converting a double. NaN, or a value outside decimal's range, makes
            // Convert.ToDecimal throw OverflowException.
            return Convert.ToDecimal(GetValueAsDouble(commandText, options), CultureInfo.InvariantCulture);
        }

        public double GetValueAsDouble(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetValueAsDouble(command, options);
        }

        public decimal GetValueAsDecimal(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            // Built the same way on the command overload of GetValueAsDouble, with the same
            // precision and overflow limits.
            return Convert.ToDecimal(GetValueAsDouble(command, options), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Executes a SQL statement and returns the result as a string.
        /// </summary>
        /// <param name="commandText">The SQL statement to be executed</param>
        /// <param name="options">Parsing options</param>
        /// <returns>The first value of the first column of the SQL statements result or null</returns> 
        public string GetValueAsString(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetValueAsString(commandText, options);
        }

        public string GetValueAsString(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetValueAsString(command, options);
        }

        /// <summary>
        /// Executes a SQL statement and returns the result as a DateTime.
        /// </summary>
        /// <param name="commandText">The SQL statement to be executed</param>
        /// <param name="options">Parsing options</param>
        /// <returns>The first value of the first column of the SQL statements result or null</returns> 
        public DateTime GetValueAsDateTime(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetValueAsDateTime(commandText, options);
        }

        public DateTime GetValueAsDateTime(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetValueAsDateTime(command, options);
        }

        /// <summary>
        /// Executes a SQL statement and returns the result as a boolean.
        /// </summary>
        /// <param name="commandText">The SQL statement to be executed</param>
        /// <param name="options">Parsing options</param>
        /// <returns>The first value of the first column of the SQL statements result or null</returns> 
        public bool GetValueAsBoolean(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetValueAsBoolean(commandText, options);
        }

        public bool GetValueAsBoolean(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetValueAsBoolean(command, options);
        }

        /// <summary>
        /// Executes a SQL statement without the return of any results; useful for changing rows of data or changing the database structure itself.
        /// </summary>
        /// <param name="commandText">The SQL statement to be executed</param>
        /// <param name="options">Parsing options</param>
        public void ExecuteCommand(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            Provider.ExecuteCommand(commandText, options);
        }

        public void ExecuteCommand(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            Provider.ExecuteCommand(command, options);
        }

        /// <summary>
        /// Executes a SQL statement and returns the result as collection of records.
        /// </summary>
        /// <param name="commandText">The SQL statement to be executed</param>
        /// <param name="options">Parsing options</param>
        /// <returns>An IDataLayerReader or null</returns> 
        public IDataLayerReader GetRecords(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetRecords(commandText, options);
        }

        public IDataLayerReader GetRecords(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetRecords(command, options);
        }

        /// <summary>
        /// Executes a SQL statement and returns the first of the results. 
        /// </summary>
        /// <param name="commandText">The SQL statement to be executed</param>
        /// <param name="options">Parsing options</param>
        /// <returns>An IDataLayerRecord or null</returns> 
        public IDataLayerRecord GetRecord(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetRecord(commandText, options);
        }

        public IDataLayerRecord GetRecord(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetRecord(command, options);
        }

        /// <summary>
        /// Gets the object generator.
        /// </summary>
        public DataLayerInstanceObjectGenerator<T> ObjectGenerator<T>()
            where T : class, IB1Object, new()
        {
            // Builds a fresh generator on every call. It shares this instance's provider, and with
            // it the timeout and transaction state. T must be a reference type with a
            // parameterless constructor that implements IB1Object.
            return new DataLayerInstanceObjectGenerator<T>(Provider);
        }

        /// <summary>
        /// The list methods come in the same command/text pairs as the single-value ones and return
        /// the List the provider builds without changing it.
        /// </summary>
        public System.Collections.Generic.List<int> GetListOfIntegers(
            IDataLayerCommand command,
            QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetListOfIntegers(command, options);
        }

        public System.Collections.Generic.List<int> GetListOfIntegers(
            string commandText,
            QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetListOfIntegers(commandText, options);
        }

        public System.Collections.Generic.List<double> GetListOfDoubles(
            IDataLayerCommand command,
            QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetListOfDoubles(command, options);
        }

        public System.Collections.Generic.List<double> GetListOfDoubles(
            string commandText,
            QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetListOfDoubles(commandText, options);
        }

        public System.Collections.Generic.List<decimal> GetListOfDecimals(
            IDataLayerCommand command,
            QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetListOfDecimals(command, options);
        }

        public System.Collections.Generic.List<decimal> GetListOfDecimals(
            string commandText,
            QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetListOfDecimals(commandText, options);
        }

        public System.Collections.Generic.List<string> GetListOfStrings(
            IDataLayerCommand command,
            QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetListOfStrings(command, options);
        }

        public System.Collections.Generic.List<string> GetListOfStrings(
            string commandText,
            QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetListOfStrings(commandText, options);
        }

        /// <summary>
        /// Transaction control lives in the provider: these three calls only forward. InTransaction
        /// reads the state back, so a transaction begun here is the one reported to every object
        /// sharing this provider.
        /// </summary>
        public void BeginTransaction()
        {
            DataLayer.ProviderGuard(Provider);
            Provider.BeginTransaction();
        }

        public void CommitTransaction()
        {
            DataLayer.ProviderGuard(Provider);
            Provider.CommitTransaction();
        }

        public void RollbackTransaction()
        {
            DataLayer.ProviderGuard(Provider);
            Provider.RollbackTransaction();
        }

        /// <summary>
        /// Forwards only the table name; no command object or parsing options take part in this
        /// check.
        /// </summary>
        public bool HasRows(string table)
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.HasRows(table);
        }

        public DatabaseVersionInformation GetDatabaseVersionInformation()
        {
            DataLayer.ProviderGuard(Provider);
            return Provider.GetDatabaseVersionInformation();
        }

        /// <summary>
        /// INTENTIONAL DEBUG; ONLY TO BE USED BY CORE TEAM!
        /// Occurs before SQL code is executed against Dao.
        /// </summary>
        public static event Action<SqlToExecuteEventArgs> SqlToBeExecutedEvent;

        /// <summary>
        /// Table related operations for the DataLayerInstance
        /// </summary>
        public IDataLayerUserTable UserTable { get; private set; }

        /// <summary>
        /// Raises the static SqlToBeExecutedEvent. Because the event is static, its subscribers
        /// receive SQL from every DataLayerInstance, not just one.
        /// </summary>
        public static void OnSqlToBeExecuted(SqlToExecuteEventArgs obj)
        {
            // Copying the delegate to a local first means that a subscriber removing itself
            // between the null check and the call cannot leave a null delegate to invoke.
            var handler = SqlToBeExecutedEvent;
            // With no subscribers, the call does nothing.
            if (handler != null)
            {
                handler(obj);
            }
        }
    }
}
