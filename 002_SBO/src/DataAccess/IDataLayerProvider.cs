using System;
using System.Collections.Generic;

namespace SBO.DataAccess
{
    /// <summary>
    /// Common contract for running queries against either SQL Server or HANA, as reported by Type
    /// and IsHanaConnection. Most readers come in pairs, one taking raw text and one taking an
    /// IDataLayerCommand, and both take QueryParsingOptions, which defaults to
    /// QueryParsingOptions.Default. The GetListOfDecimals overloads have no default, so callers
    /// must always pass the options explicitly. The transaction methods go together: InTransaction
    /// stays true from BeginTransaction until CommitTransaction or RollbackTransaction is called.
    /// </summary>
    public interface IDataLayerProvider
    {
        /// <summary>
        /// Gets the type of the underlying database connection, supports either a Microsoft SQL database
        /// server connection or SAP HANA connection.
        /// </summary>
        DataLayerProviderType Type { get; }

        /// <summary>
        /// Gets a value indicating if a transaction is open, e.g. if the <see cref="IDataLayerProvider"/>
        /// instance has been asked to start a transaction using the <see cref="BeginTransaction"/>
        /// method, without either a call to <see cref="CommitTransaction"/> or <see cref="RollbackTransaction"/>.
        /// </summary>
        bool InTransaction { get; }

        /// <summary>
        /// Gets the value in the first column of the list returned by the provided query
        /// </summary>
        /// <param name="commandText">Query to run on DLP instance</param>
        /// <param name="options">Query parsing options</param>
        /// <returns>Value in the first column of the first rows, if query returns no rows it returns 0</returns>
        int GetValueAsInteger(string commandText, QueryParsingOptions options = QueryParsingOptions.Default);

        /// <summary>
        /// Gets the value in the first column of the list returned by the provided <see cref="IDataLayerCommand"/>
        /// </summary>
        /// <param name="command">Command to run on DLP instance</param>
        /// <param name="options">Query parsing options</param>
        /// <returns>Value in the first column of the first rows, if query returns no rows it returns 0</returns>
        int GetValueAsInteger(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);

        /// <summary>
        /// Gets the value in the first column of the list returned by the provided query
        /// </summary>
        /// <param name="commandText">Query to run on DLP instance</param>
        /// <param name="options">Query parsing options</param>
        /// <returns>Value in the first column of the first rows, if query returns no rows it returns 0</returns>
        double GetValueAsDouble(string commandText, QueryParsingOptions options = QueryParsingOptions.Default);
        /// <summary>
        /// Decimal counterpart of the text-based GetValueAsDouble. The GetListOfDoubles methods are
        /// marked obsolete in favour of decimals, so this is the preferred numeric reader. Unlike
        /// double, decimal holds base-ten fractions exactly: 0.1 + 0.2 gives 0.3, not
        /// 0.30000000000000004. Keep the options parameter and its default in line with the double
        /// overload so both kinds of call sites stay interchangeable.
        /// </summary>
        decimal GetValueAsDecimal(string commandText, QueryParsingOptions options = QueryParsingOptions.Default);

        /// <summary>
        /// Gets the value in the first column of the list returned by the provided <see cref="IDataLayerCommand"/>
        /// </summary>
        /// <param name="command">Command to run on DLP instance</param>
        /// <param name="options">Query parsing options</param>
        /// <returns>Value in the first column of the first rows, if query returns no rows it returns 0</returns>
        double GetValueAsDouble(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);
        /// <summary>
        /// Command-based decimal reader, paired with the text overload above. Use it when values
        /// must go in as IDataLayerCommand parameters rather than being built into the query text.
        /// It follows the same rule of preferring decimal over double for amounts.
        /// </summary>
        decimal GetValueAsDecimal(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);

        /// <summary>
        /// Gets the value in the first column of the list returned by the provided query
        /// </summary>
        /// <param name="commandText">Query to run on DLP instance</param>
        /// <param name="options">Query parsing options</param>
        /// <returns>Value in the first column of the first rows, if query returns no rows it returns null</returns>
        string GetValueAsString(string commandText, QueryParsingOptions options = QueryParsingOptions.Default);

        /// <summary>
        /// Gets the value in the first column of the list returned by the provided <see cref="IDataLayerCommand"/>
        /// </summary>
        /// <param name="command">Command to run on DLP instance</param>
        /// <param name="options">Query parsing options</param>
        /// <returns>Value in the first column of the first rows, if query returns no rows it returns null</returns>
        string GetValueAsString(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);

        /// <summary>
        /// Gets the value in the first column of the list returned by the provided query
        /// </summary>
        /// <param name="commandText">Query to run on DLP instance</param>
        /// <param name="options">Query parsing options</param>
        /// <returns>Value in the first column of the first rows, if query returns no rows it returns correct <see cref="DateTime"/> at 00:00:00</returns>
        DateTime GetValueAsDateTime(string commandText, QueryParsingOptions options = QueryParsingOptions.Default);

        /// <summary>
        /// Gets the value in the first column of the list returned by the provided <see cref="IDataLayerCommand"/>
        /// </summary>
        /// <param name="command">Command to run on DLP instance</param>
        /// <param name="options">Query parsing options</param>
        /// <returns>Value in the first column of the first rows, if query returns no rows it returns correct <see cref="DateTime"/> at 00:00:00</returns>
        DateTime GetValueAsDateTime(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);

        /// <summary>
        /// Gets the value in the first column of the list returned by the provided query
        /// </summary>
        /// <param name="commandText">Query to run on DLP instance</param>
        /// <param name="options">Query parsing options</param>
        /// <returns>Value in the first column of the first rows, if query returns no rows it returns false</returns>
        bool GetValueAsBoolean(string commandText, QueryParsingOptions options = QueryParsingOptions.Default);

        /// <summary>
        /// Gets the value in the first column of the list returned by the provided <see cref="IDataLayerCommand"/>
        /// </summary>
        /// <param name="command">Command to run on DLP instance</param>
        /// <param name="options">Query parsing options</param>
        /// <returns>Value in the first column of the first rows, if query returns no rows it returns false</returns>
        bool GetValueAsBoolean(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);

        /// <summary>
        /// Runs the provided query on the DLP instance
        /// </summary>
        /// <param name="commandText">Query to run</param>
        /// <param name="options">Query parsing options</param>
        void ExecuteCommand(string commandText, QueryParsingOptions options = QueryParsingOptions.Default);

        /// <summary>
        /// Runs the provided <see cref="IDataLayerCommand"/> on the DLP instance
        /// </summary>
        /// <param name="command">Command to run</param>
        /// <param name="options">Query parsing options</param>
        void ExecuteCommand(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);
        
        /// <summary>
        /// Executes the query specified and returns a <see cref="IDataLayerReader"/> instance
        /// providing an enumeration like experience while reading data
        /// </summary>
        /// <param name="commandText">Query text to run</param>
        /// <param name="options">Query parsing options</param>
        /// <returns></returns>
        IDataLayerReader GetRecords(string commandText, QueryParsingOptions options = QueryParsingOptions.Default);

        /// <summary>
        /// Executes the specified <see cref="IDataLayerCommand"/> and returns a <see cref="IDataLayerReader"/>
        /// instance providing an enumeration like experience while reading data
        /// </summary>
        /// <param name="command">Command to run</param>
        /// <param name="options">Query parsing options</param>
        /// <returns></returns>
        IDataLayerReader GetRecords(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);

        /// <summary>
        /// Maps a record from the table name corresponding to type T to a new instance of T
        /// </summary>
        /// <typeparam name="T">Type of <see cref="IB1Object"/> descendant</typeparam>
        /// <returns>List of T populated with records fetched from DB</returns>
        List<T> ObjectGeneratorGetRecords<T>() where T : IB1Object, new();

        /// <summary>
        /// Maps a record from the table name corresponding to type T to a new instance of T
        /// </summary>
        /// <typeparam name="T">Type of <see cref="IB1Object"/> descendant</typeparam>
        /// <param name="whereCondition">A list of conditions as a string used to filter data</param>
        /// <returns>List of T populated with records fetched from DB</returns>
        List<T> ObjectGeneratorGetRecords<T>(string whereCondition) where T : IB1Object, new();

        /// <summary>
        /// Maps a record from the table name corresponding to type T to a new instance of T
        /// </summary>
        /// <typeparam name="T">Type of <see cref="IB1Object"/> descendant</typeparam>
        /// <param name="whereCondition">A list of conditions as a string used to filter data</param>
        /// <param name="parameters">Parameters used in the query used to filter the data</param>
        /// <returns>List of T populated with records fetched from DB</returns>
        List<T> ObjectGeneratorGetRecords<T>(string whereCondition, List<IDataLayerCommandParameter> parameters) where T : IB1Object, new();

        /// <summary>
        /// Maps a selected sql query with header and one sub table into a new instance of T
        /// </summary>
        /// <typeparam name="T">Type of <see cref="IB1Object"/> descendant</typeparam>
        /// <param name="commandText">A SELECT statement which returns column fields for the T header and optionally a sub table</param>
        /// <returns>List of T objects populated with records fetched from DB</returns>
        List<T> ObjectGeneratorGetRecordsFromQuery<T>(string commandText) where T : IB1Object, new();

        /// <summary>
        /// Executes the query specified and returns a <see cref="IDataLayerRecord"/> instance
        /// providing an enumeration like experience while reading data
        /// </summary>
        /// <param name="commandText">Query text to run</param>
        /// <param name="options">Query parsing options</param>
        /// <returns></returns>
        IDataLayerRecord GetRecord(string commandText, QueryParsingOptions options = QueryParsingOptions.Default);

        /// <summary>
        /// Executes the specified <see cref="IDataLayerCommand"/> and returns a <see cref="IDataLayerRecord"/>
        /// instance providing an enumeration like experience while reading data
        /// </summary>
        /// <param name="command">Command to run</param>
        /// <param name="options">Query parsing options</param>
        /// <returns></returns>
        IDataLayerRecord GetRecord(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);

        /// <summary>
        /// Gets or sets the time in seconds to wait while trying to execute a command, before terminating
        /// the attempt and generating an error. A value of zero indicates no limit (an attempt to execute
        /// a command will wait indefinitely).
        /// </summary>
        int CommandTimeout { get; set; }

        /// <summary>
        /// Runs a query and iterates the result list returning an integer from each record
        /// </summary>
        /// <param name="command">Command to run on DLP instance</param>
        /// <param name="options">Query parsing options</param>
        /// <returns>List of integers from query</returns>
        List<int> GetListOfIntegers(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);

        /// <summary>
        /// Runs a query and iterates the result list returning an integer from each record
        /// </summary>
        /// <param name="commandText">Query to run on DLP instance</param>
        /// <param name="options">Query parsing options</param>
        /// <returns>List of integers from query</returns>
        List<int> GetListOfIntegers(string commandText, QueryParsingOptions options = QueryParsingOptions.Default);

        /// <summary>
        /// Runs a query and iterates the result list returning a string from each record
        /// </summary>
        /// <param name="command">Command to run on DLP instance</param>
        /// <param name="options">Query parsing options</param>
        /// <returns>List of strings from query</returns>
        List<string> GetListOfStrings(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);

        /// <summary>
        /// Runs a query and iterates the result list returning a string from each record
        /// </summary>
        /// <param name="commandText">Query to run on DLP instance</param>
        /// <param name="options">Query parsing options</param>
        /// <returns>List of strings from query</returns>
        List<string> GetListOfStrings(string commandText, QueryParsingOptions options = QueryParsingOptions.Default);

        /// <summary>
        /// Runs a query and iterates the result list returning a double from each record
        /// </summary>
        /// <param name="command">Command to run on DLP instance</param>
        /// <param name="options">Query parsing options</param>
        /// <returns>List of doubles from query</returns>
        [Obsolete("XQZ20150425: Candidate for deletion. Use GetListOfDecimals instead")]
        List<double> GetListOfDoubles(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);

        /// <summary>
        /// Runs a query and iterates the result list returning a double from each record
        /// </summary>
        /// <param name="commandText">Query to run on DLP instance</param>
        /// <param name="options">Query parsing options</param>
        /// <returns>List of doubles from query</returns>
        [Obsolete("XQZ20150425: Candidate for deletion. Use GetListOfDecimals instead")]
        List<double> GetListOfDoubles(string commandText, QueryParsingOptions options = QueryParsingOptions.Default);

        /// <summary>
        /// Runs a query and iterates the result list returning an decimal from each record
        /// </summary>
        /// <param name="command">Command to run on DLP instance</param>
        /// <param name="options">Query parsing options</param>
        /// <returns>List of decimals from query</returns>
        List<decimal> GetListOfDecimals(IDataLayerCommand command, QueryParsingOptions options);

        /// <summary>
        /// Runs a query and iterates the result list returning an decimal from each record
        /// </summary>
        /// <param name="commandText">Query to run on DLP instance</param>
        /// <param name="options">Query parsing options</param>
        /// <returns>List of decimals from query</returns>
        List<decimal> GetListOfDecimals(string commandText, QueryParsingOptions options);
        /// <summary>
        /// Starts a database transaction on the DLP instance.
        /// </summary>
        void BeginTransaction();

        /// <summary>
        /// Commits any on-going database transaction having been started using
        /// the <see cref="BeginTransaction"/>.
        /// </summary>
        void CommitTransaction();

        /// <summary>
        /// Rolls back any on-going database transaction having been started using
        /// the <see cref="BeginTransaction"/>.
        /// </summary>
        void RollbackTransaction();

        /// <summary>
        /// Determines if the specified table has at least one record
        /// </summary>
        /// <param name="table">Name of the table skipping prefix. eg. @ITEMGROUPS will be specified as ITEMGROUPS</param>
        /// <returns>True indicates at least one record existing</returns>
        bool HasRows(string table);

        /// <summary>
        /// Gets an instance of the IDataLayerUserTable associated with the IDataLayerProvider
        /// </summary>
        IDataLayerUserTable UserTable { get; }

        /// <summary>
        /// Gets the database version information stored in the connection
        /// </summary>
        /// <returns>A <see cref="DatabaseVersionInformation"/> object</returns>
        DatabaseVersionInformation GetDatabaseVersionInformation();

        /// <summary>
        /// Returns true if the current <see cref="IDataLayerProvider"/> instance is connected to a HANA database
        /// </summary>
        bool IsHanaConnection { get; }

        /// <summary>
        /// Exposes the mapper whose methods fill a results dictionary from header SQL and from
        /// sub-table property maps, using the ObjectGeneratorHelper map types.
        /// </summary>
        IQueryMapper QueryMapper { get; }

    }
}
