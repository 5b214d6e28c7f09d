/*
 * Describes one working data layer: scalar reads by type, command execution, readers for many rows
 * or a single record, lists of values, transactions, user-table access, object generators and
 * version information. Most query members come in pairs, one taking raw command text and one
 * taking an IDataLayerCommand that carries parameters. Each of these takes a QueryParsingOptions
 * argument that defaults to Default.
 */
using System;
using System.Collections.Generic;
using SBO;

namespace SBO.DataAccess
{
    public interface IDataLayerInstance
    {
        /// <summary>
        /// Provider has a setter, so this interface allows the provider to be replaced after
        /// creation.
        /// </summary>
        IDataLayerProvider Provider { get; set; }

        /// <summary>
        /// Standard 0 is system default, in seconds
        /// </summary>
        int CommandTimeout { get; set; }

        /// <summary>
        /// InTransaction is read-only through this interface.
        /// </summary>
        bool InTransaction { get; }

        IDataLayerUserTable UserTable { get; }

        /// <summary>
        /// The options argument picks, per QueryParsingOptions, whether parameter text is converted
        /// or the query is taken as already formatted.
        /// </summary>
        int GetValueAsInteger(string commandText, QueryParsingOptions options = QueryParsingOptions.Default);
        int GetValueAsInteger(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);

        double GetValueAsDouble(string commandText, QueryParsingOptions options = QueryParsingOptions.Default);
        decimal GetValueAsDecimal(string commandText, QueryParsingOptions options = QueryParsingOptions.Default);
        double GetValueAsDouble(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);
        decimal GetValueAsDecimal(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);

        string GetValueAsString(string commandText, QueryParsingOptions options = QueryParsingOptions.Default);
        string GetValueAsString(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);

        DateTime GetValueAsDateTime(string commandText, QueryParsingOptions options = QueryParsingOptions.Default);
        DateTime GetValueAsDateTime(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);

        bool GetValueAsBoolean(string commandText, QueryParsingOptions options = QueryParsingOptions.Default);
        bool GetValueAsBoolean(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);

        void ExecuteCommand(string commandText, QueryParsingOptions options = QueryParsingOptions.Default);
        void ExecuteCommand(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);

        /// <summary>
        /// GetRecords returns a reader over all rows, while GetRecord returns an IDataLayerRecord
        /// for a single result.
        /// </summary>
        IDataLayerReader GetRecords(string commandText, QueryParsingOptions options = QueryParsingOptions.Default);
        IDataLayerReader GetRecords(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);
        IDataLayerRecord GetRecord(string commandText, QueryParsingOptions options = QueryParsingOptions.Default);
        IDataLayerRecord GetRecord(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);

        /// <summary>
        /// T must be a class that implements IB1Object and has a public parameterless constructor,
        /// so the generator can create instances.
        /// </summary>
        DataLayerInstanceObjectGenerator<T> ObjectGenerator<T>() where T : class, IB1Object, new();

        /// <summary>
        /// The list methods mirror the scalar getters but return a typed List instead of one value.
        /// </summary>
        List<int> GetListOfIntegers(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);
        List<int> GetListOfIntegers(string commandText, QueryParsingOptions options = QueryParsingOptions.Default);
        List<double> GetListOfDoubles(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);
        List<double> GetListOfDoubles(string commandText, QueryParsingOptions options = QueryParsingOptions.Default);
        List<decimal> GetListOfDecimals(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);
        List<decimal> GetListOfDecimals(string commandText, QueryParsingOptions options = QueryParsingOptions.Default);
        List<string> GetListOfStrings(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default);
        List<string> GetListOfStrings(string commandText, QueryParsingOptions options = QueryParsingOptions.Default);
        /// <summary>
        /// Transactions are controlled through three separate calls rather than a scope object.
        /// </summary>
        void BeginTransaction();
        void CommitTransaction();
        void RollbackTransaction();
        /// <summary>
        /// HasRows takes a table name rather than command text.
        /// </summary>
        bool HasRows(string table);
        DatabaseVersionInformation GetDatabaseVersionInformation();
    }
}
