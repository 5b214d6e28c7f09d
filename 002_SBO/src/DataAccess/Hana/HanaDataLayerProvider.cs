/*
 * Runs SQL against a HANA database over ODBC for the data layer interface. When conversion is on,
 * it first turns SQL Server text into HANA text through a query cache controller, and it raises a
 * notification with the before and after text ahead of every run. Each read or write picks its
 * connection in a fixed order: the open transaction's connection, else one shared connection per
 * connection string kept for the whole process, unless a marker file turns that off, else a new
 * connection that lasts only for the call. Parameterised commands become plain text, with each
 * parameter written in as a literal. The object generator methods build SELECTs from attribute
 * maps, create header objects keyed by a match field, then load each line table with one IN query
 * and attach each line to its header by that key.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using SBO.Businesslogic;
using SBO.DataAccess.Hana.Control;

namespace SBO.DataAccess.Hana
{
    /// <summary>
    /// Transaction state belongs to each instance, but long-lived connections and the last probe
    /// time are static. Outside a transaction, two instances built with the same connection string
    /// therefore share one OdbcConnection and one probe timer.
    /// </summary>
    public class HanaDataLayerProvider : IDataLayerProvider
    {
        private readonly string _connectionString;
        private readonly string _database;
        /// <summary>
        /// While this is set, every query and command runs on this transaction's connection.
        /// BeginTransaction sets it, and Commit or Rollback always clear it, even when the commit
        /// or rollback itself throws.
        /// </summary>
        private OdbcTransaction _transaction;

        /// <summary>
        /// The conversion used whenever a call passes QueryParsingOptions.Default. It is fixed at
        /// construction and never changes afterwards.
        /// </summary>
        private readonly QueryConversion _defaultQueryConversion;

        /// <summary>
        /// Turns SQL Server text into HANA text. A new HanaQueryCacheController is created for this
        /// provider when the constructor receives null.
        /// </summary>
        private readonly IHanaQueryCacheController _hanaQueryCacheController;

        public DataLayerProviderType Type => DataLayerProviderType.Hana;

        /// <summary>
        /// Only BeginTransaction makes this true, and it stays true until Commit or Rollback ends
        /// the transaction.
        /// </summary>
        public bool InTransaction => _transaction != null;
        /// <summary>
        /// Every conversion path in this class goes through here, so translated text always comes
        /// from the cache controller.
        /// </summary>
        private string ConvertSqlToHanaQuery(string commandText)
        {
            return _hanaQueryCacheController.GetHanaFromTsql(commandText);
        }

        /// <summary>
        /// Copied onto every OdbcCommand this provider creates, including those for the object
        /// generator queries. Unless a caller sets it, it stays 0 and is passed to each command as
        /// 0.
        /// </summary>
        public int CommandTimeout { get; set; }
        /// <summary>
        /// Stores the connection string and database as given. The user table helper is created
        /// with a reference back to this provider, so it runs its queries through the same
        /// connection and transaction rules.
        /// </summary>
        public HanaDataLayerProvider(string connectionString, string database, QueryOption queryOption, IHanaQueryCacheController hanaQueryCacheController = null)
        {
            _connectionString = connectionString;
            _database = database;
            _defaultQueryConversion = queryOption.Conversion;
            UserTable = new HanaDataLayerUserTable(this);
            _hanaQueryCacheController = hanaQueryCacheController ?? new HanaQueryCacheController();
        }

        /// <summary>
        /// Same setup as the other constructor, but the connection string and database name come
        /// from the connection information object.
        /// </summary>
        public HanaDataLayerProvider(HanaDataLayerProviderConnectionInformation connectionInformation, QueryOption queryOption, IHanaQueryCacheController hanaQueryCacheController = null)
        {
            _connectionString = connectionInformation.GetConnectionString;
            _defaultQueryConversion = queryOption.Conversion;
            _database = connectionInformation.Database;
            UserTable = new HanaDataLayerUserTable(this);
            _hanaQueryCacheController = hanaQueryCacheController ?? new HanaQueryCacheController();
        }

        /// <summary>
        /// Maps a per-call option to a conversion. Default returns the conversion set at
        /// construction, and NoConversion always skips translation, even when the provider was
        /// built to convert. Any other enum value throws ArgumentOutOfRangeException before the
        /// query runs.
        /// </summary>
        private QueryConversion GetConversionOption(QueryParsingOptions optionsOverride)
        {
            switch (optionsOverride)
            {
                case QueryParsingOptions.Default:
                    return _defaultQueryConversion; 
                case QueryParsingOptions.NoConversion:
                    return QueryConversion.NoConversion; 
                default:
                    throw new ArgumentOutOfRangeException(nameof(optionsOverride), optionsOverride, null);
            }
        }

        /// <summary>
        /// Reads column 0 of every row returned by GetRecords. The finally block closes the reader
        /// even when converting a value throws, so a connection that lasts only for this call is
        /// released. A result with no rows gives an empty list.
        /// </summary>
        public List<int> GetListOfIntegers(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var toReturn = new List<int>();
            var records = GetRecords(command, options);
            try {
                // The Select is consumed inside the try by AddRange, so all rows are read before
                // the reader is closed.
                toReturn.AddRange(records.Rows.Select(row => row.GetValueAsInteger(0)));
            }
            finally {
                records.Close();
            }
            
            return toReturn;
        }

        /// <summary>
        /// Text variant of the integer list reader. It reads column 0 of each row and closes the
        /// reader in the finally block.
        /// </summary>
        public List<int> GetListOfIntegers(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var toReturn = new List<int>();
            var records = GetRecords(commandText, options);
            try
            {
                toReturn.AddRange(records.Rows.Select(row => row.GetValueAsInteger(0)));
            }
            finally
            {
                records.Close();
            }

            return toReturn;
        }

        /// <summary>
        /// Reads column 0 of each row as double, with the same reader handling as the integer
        /// lists.
        /// </summary>
        public List<double> GetListOfDoubles(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var toReturn = new List<double>();
            var records = GetRecords(command, options);
            try
            {
                toReturn.AddRange(records.Rows.Select(row => row.GetValueAsDouble(0)));
            }
            finally
            {
                records.Close();
            }

            return toReturn;
        }

        public List<double> GetListOfDoubles(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var toReturn = new List<double>();
            var records = GetRecords(commandText, options);
            try
            {
                toReturn.AddRange(records.Rows.Select(row => row.GetValueAsDouble(0)));
            }
            finally
            {
                records.Close();
            }

            return toReturn;
        }

        /// <summary>
        /// Each value is read as a double first and then cast, so a column value carries only
        /// double precision into the decimal.
        /// </summary>
        public List<decimal> GetListOfDecimals(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return GetListOfDoubles(command, options).Select(x => (decimal)x).ToList();
        }

        public List<decimal> GetListOfDecimals(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return GetListOfDoubles(commandText, options).Select(x => (decimal)x).ToList();
        }

        /// <summary>
        /// Opens a new connection just for the transaction; it is never the shared long-lived one.
        /// A second call while a transaction is open does nothing, so there is no nesting: the
        /// first Commit or Rollback ends the whole unit.
        /// </summary>
        public void BeginTransaction()
        {
            if (_transaction != null) return;
            var conn = new OdbcConnection(_connectionString);
            conn.Open();
            _transaction = conn.BeginTransaction();
        }

        /// <summary>
        /// Does nothing when no transaction is open. Otherwise it commits, releases the transaction
        /// and its connection, and returns the provider to connection-per-call or long-lived mode.
        /// </summary>
        public void CommitTransaction()
        {
            if (_transaction == null) return;
            try
            {
                // The using block disposes the transaction's connection when it ends. That
                // connection is always the one BeginTransaction opened, so it is never the shared
                // long-lived connection.
                using (var conn = _transaction.Connection)
                {
                    _transaction.Commit();
                    if (!IsLongLivedConnection())
                    {
                        conn.Close();
                        conn.Dispose();
                    }

                    _transaction.Dispose();
                }
            }
            finally
            {
                // Cleared in finally, so a failed commit still leaves the provider out of
                // transaction mode and later calls do not run against a broken transaction.
                _transaction = null;
            }
        }

        /// <summary>
        /// Mirrors CommitTransaction but rolls back. It also does nothing without an open
        /// transaction and always clears the field afterwards.
        /// </summary>
        public void RollbackTransaction()
        {
            if (_transaction == null) return;
            try
            {
                using (var conn = _transaction.Connection)
                {
                    _transaction.Rollback();
                    if (!IsLongLivedConnection())
                    {
                        conn.Close();
                        conn.Dispose();
                    }
                    _transaction.Dispose();
                }
            }
            finally
            {
                _transaction = null;
            }
        }

        /// <summary>
        /// Returns true when the table holds at least one row. An empty table makes the scalar
        /// null, which GetValueAsInteger turns into 0, giving false. The query goes through the
        /// default conversion option.
        /// </summary>
        public bool HasRows(string table)
        {
            // Double quotes inside the name are doubled so the name stays one quoted identifier.
            // For example, a"b becomes "a""b".
            var query = $"SELECT TOP 1 1 FROM \"{table?.Replace("\"", "\"\"")}\"";
            return GetValueAsInteger(query) == 1;
        }

        public IDataLayerUserTable UserTable { get; }

        public List<string> GetListOfStrings(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var toReturn = new List<string>();
            var records = GetRecords(commandText, options);
            try
            {
                toReturn.AddRange(records.Rows.Select(row => row.GetValueAsString(0)));
            }
            finally
            {
                records.Close();
            }

            return toReturn;
        }

        public List<string> GetListOfStrings(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var toReturn = new List<string>();
            var records = GetRecords(command, options);
            try
            {
                toReturn.AddRange(records.Rows.Select(row => row.GetValueAsString(0)));
            }
            finally
            {
                records.Close();
            }

            return toReturn;
        }

        /// <summary>
        /// Runs the text and returns the first column of the first row. The three branches below
        /// differ only in which connection they use and whether that connection is opened or
        /// disposed. Conversion and the notification always happen before execution, and the
        /// notification receives both the original and the final text.
        /// </summary>
        private object GetValueAsObject(string commandText, QueryParsingOptions options)
        {
            // Inside a transaction the command must be bound to both the transaction's connection
            // and the transaction itself, or the driver would reject it.
            if (_transaction != null)
            {
                if (GetConversionOption(options) == QueryConversion.ConvertMsSqlToHana)
                {
                    var previousCommandText = commandText;
                    commandText = ConvertSqlToHanaQuery(previousCommandText);
                    DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, previousCommandText, commandText));
                }
                else
                {
                    DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, commandText, commandText));
                }
                using (var command = new OdbcCommand(commandText, _transaction.Connection, _transaction))
                {
                    command.CommandTimeout = CommandTimeout;
                    return command.ExecuteScalar();
                }
            }
            // The shared connection comes from GetConnection and is not in a using block, so it
            // stays open for later calls.
            if (IsLongLivedConnection())
            {
                var connection = GetConnection();
                if (GetConversionOption(options) == QueryConversion.ConvertMsSqlToHana)
                {
                    var previousCommandText = commandText;
                    commandText = ConvertSqlToHanaQuery(previousCommandText);
                    DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, previousCommandText, commandText));
                }
                else
                {
                    DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, commandText, commandText));
                }
                using (var command = new OdbcCommand(commandText, connection))
                {
                    command.CommandTimeout = CommandTimeout;
                    // Opened here, just before execution, and only when it is not already open.
                    OpenConnectionIfNeeded(connection);
                    return command.ExecuteScalar();
                }
            }
            // Without a transaction or a shared connection, a private connection is opened for
            // this one call and disposed at the end of the using block.
            using (var connection = new OdbcConnection(_connectionString))
            {
                if (GetConversionOption(options) == QueryConversion.ConvertMsSqlToHana)
                {
                    var previousCommandText = commandText;
                    commandText = ConvertSqlToHanaQuery(previousCommandText);
                    DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, previousCommandText, commandText));
                }
                else
                {
                    DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, commandText, commandText));
                }
                using (var command = new OdbcCommand(commandText, connection))
                {
                    command.CommandTimeout = CommandTimeout;
                    connection.Open();
                    return command.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Same three-way routing as the text overload. When conversion applies, the caller's
        /// command object is changed in place: it keeps the HANA text afterwards, so reusing that
        /// command converts the already converted text again.
        /// </summary>
        private object GetValueAsObject(IDataLayerCommand command, QueryParsingOptions options)
        {
            if (_transaction != null)
            {
                if (GetConversionOption(options) == QueryConversion.ConvertMsSqlToHana)
                {
                    var previousCommandText = command.CommandText;
                    command.CommandText = ConvertSqlToHanaQuery(previousCommandText);
                    DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, previousCommandText, command.CommandText));
                }
                else
                {
                    DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, command.CommandText, command.CommandText));
                }
                // Translation runs on text that still holds the @ names, and the literals are
                // written in afterwards. Parameter values are therefore never passed through the
                // converter.
                using (var sqlCommand = ConvertDataLayerCommandToCommandText(command, _transaction.Connection))
                {
                    sqlCommand.CommandTimeout = CommandTimeout;
                    // The command is built without a transaction, so the transaction is assigned
                    // here before execution.
                    sqlCommand.Transaction = _transaction;
                    return sqlCommand.ExecuteScalar();
                }
            }
            if (IsLongLivedConnection())
            {
                var connection = GetConnection();
                if (GetConversionOption(options) == QueryConversion.ConvertMsSqlToHana)
                {
                    var previousCommandText = command.CommandText;
                    command.CommandText = ConvertSqlToHanaQuery(previousCommandText);
                    DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, previousCommandText, command.CommandText));
                }
                else
                {
                    DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, command.CommandText, command.CommandText));
                }
                using (var sqlCommand = ConvertDataLayerCommandToCommandText(command, connection))
                {
                    sqlCommand.CommandTimeout = CommandTimeout;
                    OpenConnectionIfNeeded(connection);
                    return sqlCommand.ExecuteScalar();
                }
            }
            using (var connection = new OdbcConnection(_connectionString))
            {
                if (GetConversionOption(options) == QueryConversion.ConvertMsSqlToHana)
                {
                    var previousCommandText = command.CommandText;
                    command.CommandText = ConvertSqlToHanaQuery(previousCommandText);
                    DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, previousCommandText, command.CommandText));
                }
                else
                {
                    DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, command.CommandText, command.CommandText));
                }
                using (var sqlCommand = ConvertDataLayerCommandToCommandText(command, connection))
                {
                    sqlCommand.CommandTimeout = CommandTimeout;
                    connection.Open();
                    return sqlCommand.ExecuteScalar();
                }
            }
        }

        private static OdbcCommand ConvertDataLayerCommandToCommandText(IDataLayerCommand command, OdbcConnection connection)
        {
            string hanaCommandText = command.CommandText;
            var literals = new Dictionary<string, string>();
            // Longest names first, so when two parameters share a name after prefixing, the one
            // with the longer original name is the one kept.
            foreach (var parameter in command.Parameters.OrderByDescending(x=>x.Name.Length))
            {
                var parameterName = parameter.Name;
                if (!parameterName.StartsWith("@"))
                {
                    parameterName = "@" + parameterName;
                }
                string literal;
                switch (parameter.ParameterType)
                {
                    case DataLayerCommandParameterType.String:
                        // Strings become Unicode literals with quotes doubled. For example, O'Hara
                        // becomes N'O''Hara'.
                        literal = "N'" + parameter.Value.ToString().Replace("'", "''") + "'";
                        break;
                    case DataLayerCommandParameterType.Integer:
                        // Numbers use the invariant culture, so 1.5 is always written with a dot
                        // and never with a comma.
                        literal = ((int)parameter.Value).ToString(CultureInfo.InvariantCulture);
                        break;
                    case DataLayerCommandParameterType.Double:
                        literal = ((double)parameter.Value).ToString(CultureInfo.InvariantCulture);
                        break;
                    case DataLayerCommandParameterType.Decimal:
                        literal = ((decimal)parameter.Value).ToString(CultureInfo.InvariantCulture);
                        break;
                    case DataLayerCommandParameterType.DateTime:
                        switch (parameter.DateTimeOptions)
                        {
                            case DateTimeParameterOptions.DateOnly:
                                // Only a date part is written, as a quoted yyyy-MM-dd literal; the
                                // time of day is dropped.
                                literal = "'" + ((DateTime)parameter.Value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "'";
                                break;
                            case DateTimeParameterOptions.DateAndTime:
                                // A parameter that asks for date and time always throws here,
                                // whatever its value.
                                throw new NotSupportedException("Using dateandtime in datetime parameter is not supported on HANA ODBC connections");
                            default:
                                throw new ArgumentOutOfRangeException("dateTimeOptions");
                        }
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("parameterType");
                }
                // When two parameters have the same name, the first one added wins and the later
                // one is ignored.
                if (!literals.ContainsKey(parameterName)) literals.Add(parameterName, literal);
            }
            if (literals.Count > 0)
            {
                // Substitute all parameter names in a single pass so inserted values are never scanned again
                var pattern = string.Join("|", literals.Keys.OrderByDescending(x => x.Length).Select(Regex.Escape).ToArray());
                // The alternation lists longer names first, so @DocEntry1 is not matched as
                // @DocEntry followed by 1. For example, with @A = 'x' and @AB = 5, the pattern is
                // @AB|@A, and "c=@A AND d=@AB" becomes "c=N'x' AND d=5".
                hanaCommandText = Regex.Replace(hanaCommandText, pattern, match => literals[match.Value]);
            }
            return new OdbcCommand(hanaCommandText, connection);
        }

        /// <summary>
        /// A null scalar (no rows) or a database NULL, whose ToString is empty, gives 0. A caller
        /// therefore cannot tell a stored 0 from a missing value.
        /// </summary>
        public int GetValueAsInteger(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var result = GetValueAsObject(commandText, options);
            // Convert.ToInt32 rounds a fractional number to the nearest even integer, so 2.5
            // becomes 2 and 3.5 becomes 4. A text value such as "12.7" throws a FormatException.
            if (result != null && !string.IsNullOrEmpty(result.ToString())) return Convert.ToInt32(result, CultureInfo.InvariantCulture);
            return 0;
        }

        public int GetValueAsInteger(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var result = GetValueAsObject(command, options);
            if (result != null && !string.IsNullOrEmpty(result.ToString())) return Convert.ToInt32(result, CultureInfo.InvariantCulture);
            return 0;
        }

        /// <summary>
        /// No rows or a database NULL gives 0. Otherwise the value is converted with the invariant
        /// culture.
        /// </summary>
        public double GetValueAsDouble(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var result = GetValueAsObject(commandText, options);
            if (result != null && !string.IsNullOrEmpty(result.ToString())) return Convert.ToDouble(result, CultureInfo.InvariantCulture);
            return 0;
        }

        /// <summary>
        /// Goes through GetValueAsDouble, so the result has double precision and an empty result
        /// gives 0m.
        /// </summary>
        public decimal GetValueAsDecimal(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return Convert.ToDecimal(GetValueAsDouble(commandText, options), CultureInfo.InvariantCulture);
        }

        public double GetValueAsDouble(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var result = GetValueAsObject(command, options);
            if (result != null && !string.IsNullOrEmpty(result.ToString())) return Convert.ToDouble(result, CultureInfo.InvariantCulture);
            return 0;
        }

        public decimal GetValueAsDecimal(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return Convert.ToDecimal(GetValueAsDouble(command, options), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns string.Empty for no rows or a database NULL, so this never returns null.
        /// </summary>
        public string GetValueAsString(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var result = GetValueAsObject(commandText, options);
            if (result != null && !string.IsNullOrEmpty(result.ToString())) return result.ToString();
            return string.Empty;
        }

        public string GetValueAsString(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var result = GetValueAsObject(command, options);
            if (result != null &&  !string.IsNullOrEmpty(result.ToString())) return result.ToString();
            return string.Empty;
        }

        /// <summary>
        /// No rows or NULL gives DateTime.MinValue, and the 1899-12-30 value does too. Callers can
        /// test a single value, MinValue, for "no date".
        /// </summary>
        public DateTime GetValueAsDateTime(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var result = GetValueAsObject(commandText, options);
            if(result == null || string.IsNullOrEmpty(result.ToString())) return DateTime.MinValue;
            var converted = Convert.ToDateTime(result, CultureInfo.InvariantCulture);
            if (converted == new DateTime(1899, 12, 30)) converted = DateTime.MinValue; //Default database 'empty' date value
            return converted;
        }

        public DateTime GetValueAsDateTime(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var result = GetValueAsObject(command, options);
            if (result == null || string.IsNullOrEmpty(result.ToString())) return DateTime.MinValue;
            var converted = Convert.ToDateTime(result, CultureInfo.InvariantCulture);
            if (converted == new DateTime(1899, 12, 30)) converted = DateTime.MinValue; //Default database 'empty' date value
            return converted;
        }

        /// <summary>
        /// True only when the text equals Y in either case. Values such as N, 1, true or NULL all
        /// give false.
        /// </summary>
        public bool GetValueAsBoolean(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var result = GetValueAsObject(commandText, options);
            return result != null && !string.IsNullOrEmpty(result.ToString()) && result.ToString().ToUpperInvariant() == "Y";
        }

        public bool GetValueAsBoolean(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var result = GetValueAsObject(command, options);
            return result != null && !string.IsNullOrEmpty(result.ToString()) && result.ToString().ToUpperInvariant() == "Y";
        }

        /// <summary>
        /// Runs a statement that returns no rows, using the same connection routing and
        /// notification as the scalar reads. The result of ExecuteNonQuery is thrown away, so
        /// callers get no count of affected rows.
        /// </summary>
        public void ExecuteCommand(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            if (_transaction != null)
            {
                if (GetConversionOption(options) == QueryConversion.ConvertMsSqlToHana)
                {
                    var previousCommandText = commandText;
                    commandText = ConvertSqlToHanaQuery(previousCommandText);
                    DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, previousCommandText, commandText));
                }
                else
                {
                    DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, commandText, commandText));
                }
                using (var command = new OdbcCommand(commandText, _transaction.Connection, _transaction))
                {
                    command.CommandTimeout = CommandTimeout;
                    command.ExecuteNonQuery();
                }
                // Early return, so a statement made inside a transaction never also runs on
                // another connection.
                return;
            }
            if (IsLongLivedConnection())
            {
                var connection = GetConnection();
                if (GetConversionOption(options) == QueryConversion.ConvertMsSqlToHana)
                {
                    var previousCommandText = commandText;
                    commandText = ConvertSqlToHanaQuery(previousCommandText);
                    DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, previousCommandText, commandText));
                }
                else
                {
                    DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, commandText, commandText));
                }
                using (var command = new OdbcCommand(commandText, connection))
                {
                    command.CommandTimeout = CommandTimeout;
                    OpenConnectionIfNeeded(connection);
                    command.ExecuteNonQuery();
                }

                return;
            }
            // A private connection is opened and disposed around this one statement, so its
            // changes are committed as soon as the statement finishes.
            using (var connection = new OdbcConnection(_connectionString))
            {
                if (GetConversionOption(options) == QueryConversion.ConvertMsSqlToHana)
                {
                    var previousCommandText = commandText;
                    commandText = ConvertSqlToHanaQuery(previousCommandText);
                    DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, previousCommandText, commandText));
                }
                else
                {
                    DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, commandText, commandText));
                }
                using (var command = new OdbcCommand(commandText, connection))
                {
                    command.CommandTimeout = CommandTimeout;
                    connection.Open();
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Parameter variant of ExecuteCommand. As in GetValueAsObject, conversion overwrites
        /// command.CommandText on the caller's object before the literals are written in.
        /// </summary>
        public void ExecuteCommand(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            if (_transaction != null)
            {
                if (GetConversionOption(options) == QueryConversion.ConvertMsSqlToHana)
                {
                    var previousCommandText = command.CommandText;
                    command.CommandText = ConvertSqlToHanaQuery(previousCommandText);
                    DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, previousCommandText, command.CommandText));
                }
                else
                {
                    DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, command.CommandText, command.CommandText));
                }
                using (var sqlCommand = ConvertDataLayerCommandToCommandText(command, _transaction.Connection))
                {
                    sqlCommand.CommandTimeout = CommandTimeout;
                    sqlCommand.Transaction = _transaction;
                    sqlCommand.ExecuteNonQuery();
                }
                return;
            }
            if (IsLongLivedConnection())
            {
                var connection = GetConnection();
                if (GetConversionOption(options) == QueryConversion.ConvertMsSqlToHana)
                {
                    var previousCommandText = command.CommandText;
                    command.CommandText = ConvertSqlToHanaQuery(previousCommandText);
                    DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, previousCommandText, command.CommandText));
                }
                else
                {
                    DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, command.CommandText, command.CommandText));
                }
                using (var sqlCommand = ConvertDataLayerCommandToCommandText(command, connection))
                {
                    sqlCommand.CommandTimeout = CommandTimeout;
                    OpenConnectionIfNeeded(connection);
                    sqlCommand.ExecuteNonQuery();
                }
                return;
            }
            using (var connection = new OdbcConnection(_connectionString))
            {
                if (GetConversionOption(options) == QueryConversion.ConvertMsSqlToHana)
                {
                    var previousCommandText = command.CommandText;
                    command.CommandText = ConvertSqlToHanaQuery(previousCommandText);
                    DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, previousCommandText, command.CommandText));
                }
                else
                {
                    DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, command.CommandText, command.CommandText));
                }
                using (var sqlCommand = ConvertDataLayerCommandToCommandText(command, connection))
                {
                    sqlCommand.CommandTimeout = CommandTimeout;
                    connection.Open();
                    sqlCommand.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns a reader that the caller must close. On a private connection, CloseConnection
        /// makes closing the reader also close that connection. Shared and transaction connections
        /// use Default, so they stay open after the reader closes.
        /// </summary>
        public IDataLayerReader GetRecords(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            // The connection is fetched before conversion. Inside a transaction this is the
            // transaction's connection, outside one it is the shared or a new connection.
            var connection = GetConnection();
            if (GetConversionOption(options) == QueryConversion.ConvertMsSqlToHana)
            {
                var previousCommandText = commandText;
                commandText = ConvertSqlToHanaQuery(previousCommandText);
                DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, previousCommandText, commandText));
            }
            else
            {
                DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, commandText, commandText));
            }
            var command = new OdbcCommand(commandText, connection) { CommandTimeout = CommandTimeout};
            // CloseConnection for a private connection and Default for the shared one. A
            // transaction overrides this with Default just below.
            var commandBehaviour = GetNonTransactionBehaviour();
            if (_transaction != null)
            {
                command.Transaction = _transaction;
                commandBehaviour = CommandBehavior.Default;
            }
            else
            {
                //If we are using transcations the provided transaction also opens up connection, if not we need to open it up manually
                OpenConnectionIfNeeded(connection);
            }
            try
            {
                // The reader takes over the open connection. No using block is used here because
                // the reader must stay open after this method returns.
                return new HanaDataLayerReader(command.ExecuteReader(commandBehaviour));
            }
            catch (Exception)
            {
                try
                {
                    // Only a private connection is closed on failure, because the transaction and
                    // shared connections must stay open for later calls.
                    if (_transaction == null && !IsLongLivedConnection())
                    {
                        // Close connection
                        connection.Close();
                    }
                }
                catch
                {
                }
                // Rethrows the original exception after the cleanup attempt; an error while
                // closing is swallowed so it cannot hide the first one.
                throw;
            }
            finally
            {
                // The command is disposed on both the success and the failure paths; the returned
                // reader is what callers hold on to.
                command.Dispose();
            }
        }

        /// <summary>
        /// Opens the connection when it is not already open, then runs the health probe on it; a
        /// connection that fails the probe is closed and opened again.
        /// </summary>
        private void OpenConnectionIfNeeded(OdbcConnection connection)
        {
            if (connection.State != ConnectionState.Open) connection.Open();

            if (!IfLongLivedConnectionOk(connection))
            {
                try
                {
                    connection.Close();
                }
                catch
                {
                }
                connection.Open();
            }
        }

        /// <summary>
        /// Returns true without touching the database when a probe succeeded in the last 10
        /// seconds. Otherwise it runs a one-row query; success records the time, and any exception
        /// gives false. The timestamp is static, so a success on one connection skips the probe for
        /// every connection.
        /// </summary>
        private static bool IfLongLivedConnectionOk(OdbcConnection connection)
        {
            // Example: with the last success 4 seconds ago this returns true at once, and at 12
            // seconds it probes again.
            if ((DateTime.Now - _lastConnectionOkTime).TotalSeconds < 10) return true;
            try
            {
                // DUMMY is HANA's built-in one-row table, so this query needs no user tables.
                using (var testCommand = new OdbcCommand("SELECT 1 FROM DUMMY", connection))
                {
                    testCommand.ExecuteNonQuery();
                }
                _lastConnectionOkTime = DateTime.Now;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Used by the object generator and record readers outside a transaction. Shared
        /// connections must survive the reader, while private ones close together with it.
        /// </summary>
        private CommandBehavior GetNonTransactionBehaviour()
        {
            if (IsLongLivedConnection())
            {
                return CommandBehavior.Default;
            }
            else
            {
               return CommandBehavior.CloseConnection;
            }
            
        }

        /// <summary>
        /// One connection per distinct connection string for the whole process. Entries are added
        /// once and never removed in this class.
        /// </summary>
        private static readonly Dictionary<string, OdbcConnection> LongLivedConnections = new Dictionary<string, OdbcConnection>();
        /// <summary>
        /// Time of the last successful probe, shared by all instances. MinValue forces a probe on
        /// the first call.
        /// </summary>
        private static DateTime _lastConnectionOkTime = DateTime.MinValue;
        /// <summary>
        /// Connection choice in priority order: the transaction's connection, then the shared one,
        /// then a new one that the caller has to open and dispose.
        /// </summary>
        private OdbcConnection GetConnection()
        {
            if (_transaction != null)
            {
                return _transaction.Connection;
            }
            else
            {
                if (IsLongLivedConnection())
                {
                    lock (LongLivedConnections)
                    {
                        // The lock keeps two threads from adding the same key, which would make
                        // Dictionary.Add throw. It guards only the lookup and the add, not later
                        // use of the connection.
                        if (!LongLivedConnections.ContainsKey(_connectionString)) LongLivedConnections.Add(_connectionString, new OdbcConnection(_connectionString));
                        return LongLivedConnections[_connectionString];
                    }
                }
                else
                {
                    return new OdbcConnection(_connectionString);
                }
            }
        }

        /// <summary>
        /// Decides long-lived mode on every call by checking the folder of the calling assembly for
        /// a marker file. When the disable file exists the result is false, otherwise it is true,
        /// so shared connections are the default.
        /// </summary>
        public static bool IsLongLivedConnection()
        {
            var executableFolder = Path.GetDirectoryName(Assembly.GetCallingAssembly().Location);
            var disablefilePath = Path.Combine(executableFolder, "DISABLE_LONG_LIVED_CONNECTIONS.txt");
            var enablefilePath = Path.Combine(executableFolder, "ENABLE_LONG_LIVED_CONNECTIONS.txt");
            var disableFileExists = File.Exists(disablefilePath);
            var enableFileExists = File.Exists(enablefilePath);

            if (disableFileExists)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Parameter variant of GetRecords. It converts the command text in place, writes in the
        /// literals, then follows the same behaviour and ownership rules as the text overload.
        /// </summary>
        public IDataLayerReader GetRecords(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var connection = GetConnection();
            if (GetConversionOption(options) == QueryConversion.ConvertMsSqlToHana)
            {
                var previousCommandText = command.CommandText;
                command.CommandText = ConvertSqlToHanaQuery(previousCommandText);
                DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, previousCommandText, command.CommandText));
            }
            else
            {
                DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, command.CommandText, command.CommandText));
            }
            // Chosen before the transaction check so a transaction can override it with Default,
            // leaving the transaction's connection open.
            var commandBehaviour = GetNonTransactionBehaviour();
            var sqlCommand = ConvertDataLayerCommandToCommandText(command, connection);
            sqlCommand.CommandTimeout = CommandTimeout;
            if (_transaction != null)
            {
                sqlCommand.Transaction = _transaction;
                commandBehaviour = CommandBehavior.Default;
            }
            else
            {
                //If we are using transcations the provided transaction also opens up connection, if not we need to open it up manually
                OpenConnectionIfNeeded(connection);
            }
            try
            {
                return new HanaDataLayerReader(sqlCommand.ExecuteReader(commandBehaviour));
            }
            catch (Exception)
            {
                try
                {
                    if (_transaction == null && !IsLongLivedConnection())
                    {
                        // Close connection
                        connection.Close();
                    }
                }
                catch
                {
                }
                throw;
            }
            finally
            {
                sqlCommand.Dispose();
            }
        }

        /// <summary>
        /// Loads every row of the header table, because a null where condition adds nothing after
        /// the FROM clause.
        /// </summary>
        public List<T> ObjectGeneratorGetRecords<T>() where T : IB1Object, new()
        {
            return ObjectGeneratorGetRecords<T>(null);
        }

        /// <summary>
        /// Builds the header SELECT from the type's table and field attributes and appends the
        /// where condition. It maps each row into a new T keyed by its match field, then fills each
        /// line list. The text never goes through SQL Server conversion, so the condition must
        /// already be HANA SQL.
        /// </summary>
        [Obsolete("20191012: Warning - This method might not work on HANA. Ask KTV for more info")]
        public List<T> ObjectGeneratorGetRecords<T>(string whereCondition) where T : IB1Object, new()
        {
            var results = new Dictionary<string, object>();
            var obj = new T();
            if (obj == null) throw new Exception("T does not have the correct interface implementation");

            var headerDataLayerClassIdentifier =
                ObjectGeneratorHelper.GetInformationFromClassAttribute(obj.GetType(),
                    B1ClassIdentifierType.Table);

            var headerFieldPropertyMap = ObjectGeneratorHelper.GetB1PropertyIdentiferMap(obj.GetType(),
                B1PropertyIdentifierType.Field, false);

            var subTablePropertyMap = ObjectGeneratorHelper.GetB1PropertySubTableMap(obj.GetType());
            var subObjectMaps = ObjectGeneratorHelper.GetB1PropertySubObjectMap(obj.GetType());

            // A type with no mapped fields and no sub-objects runs no query, so the result is an
            // empty list.
            if (headerFieldPropertyMap.Count > 0 || subObjectMaps.Count > 0)
            {
                string sql = BuildHeaderHanaSql(whereCondition, headerFieldPropertyMap, headerDataLayerClassIdentifier, subObjectMaps).ToString();
                // Both before and after text are the same because no conversion is applied to the
                // generated SQL.
                DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, sql, sql));
                MapHeaderIntoRecords(typeof(T), sql, headerFieldPropertyMap, subTablePropertyMap, results, subObjectMaps);
            }

            //Iterate each subTablePropertyMap and populate the subobject.
            if (subTablePropertyMap.Count > 0 && results.Count > 0)
            {
                // Runs only when at least one header was read, so the IN list built for the lines
                // is never empty.
                CollectSubTableData(subTablePropertyMap, results);
            }

            return results.Values.Select(x => (T)x).ToList();
        }

        /// <summary>
        /// Same as the where-condition overload, but the condition may contain @ parameters. These
        /// are copied into a new DataLayerCommand before the header query runs.
        /// </summary>
        [Obsolete("20191012: Warning - This method might not work on HANA. Ask KTV for more info")]
        public List<T> ObjectGeneratorGetRecords<T>(string whereCondition, List<IDataLayerCommandParameter> parameters) where T : IB1Object, new()
        {
            var results = new Dictionary<string, object>();
            var obj = new T();
            if (obj == null) throw new Exception("T does not have the correct interface implementation");

            var headerDataLayerClassIdentifier =
                ObjectGeneratorHelper.GetInformationFromClassAttribute(obj.GetType(),
                    B1ClassIdentifierType.Table);

            var headerFieldPropertyMap = ObjectGeneratorHelper.GetB1PropertyIdentiferMap(obj.GetType(),
                B1PropertyIdentifierType.Field, false);

            var subTablePropertyMap = ObjectGeneratorHelper.GetB1PropertySubTableMap(obj.GetType());
            var subObjectMaps = ObjectGeneratorHelper.GetB1PropertySubObjectMap(obj.GetType());
            if (headerFieldPropertyMap.Count > 0 || subObjectMaps.Count > 0)
            {
                string sqlHeader = BuildHeaderHanaSql(whereCondition, headerFieldPropertyMap, headerDataLayerClassIdentifier, subObjectMaps).ToString();
                DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, sqlHeader, sqlHeader));
                var dataLayerCommand = new DataLayerCommand(sqlHeader);
                // Each parameter's value is cast to the type its ParameterType names, so a
                // mismatch such as a string value tagged Integer throws an InvalidCastException.
                foreach (var parameter in parameters)
                {
                    switch (parameter.ParameterType)
                    {
                        case DataLayerCommandParameterType.String:
                            dataLayerCommand.AddParameter(parameter.Name, (string)parameter.Value);
                            break;
                        case DataLayerCommandParameterType.Integer:
                            dataLayerCommand.AddParameter(parameter.Name, (int)parameter.Value);
                            break;
                        case DataLayerCommandParameterType.Double:
                            dataLayerCommand.AddParameter(parameter.Name, (double)parameter.Value);
                            break;
                        case DataLayerCommandParameterType.Decimal:
                            dataLayerCommand.AddParameter(parameter.Name, (decimal)parameter.Value);
                            break;
                        case DataLayerCommandParameterType.DateTime:
                            // Dates are always added as date only, whatever the incoming
                            // parameter's options were.
                            dataLayerCommand.AddParameter(parameter.Name, (DateTime)parameter.Value, DateTimeParameterOptions.DateOnly);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException("parameterType");
                    }
                }
                // Parameters apply only to the header query. The line queries that follow use only
                // the collected header keys.
                MapHeaderIntoRecords(typeof(T), dataLayerCommand.CommandTextAsHanaSql, headerFieldPropertyMap, subTablePropertyMap, results, subObjectMaps);
            }
            
            //Iterate each subTablePropertyMap and populate the subobject.
            if (subTablePropertyMap.Count > 0 && results.Count > 0)
            {
                CollectSubTableData(subTablePropertyMap, results);
            }

            return results.Values.Select(x=>(T)x).ToList();
        }



        /// <summary>
        /// Fills objects from SQL the caller supplies, with no header table attribute needed. The
        /// query must return columns named by the type's field Uids, and line tables are then
        /// loaded the same way as in the generated case.
        /// </summary>
        public List<T> ObjectGeneratorGetRecordsFromQuery<T>(string commandText) where T : IB1Object, new()
        {
            DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, commandText, commandText));
            var results = new Dictionary<string, object>();
            var obj = new T();
            if (obj == null) throw new Exception("T does not have the correct interface implementation");

            var headerFieldPropertyMap = ObjectGeneratorHelper.GetB1PropertyIdentiferMap(obj.GetType(),
                B1PropertyIdentifierType.Field, false);

            var subTablePropertyMap = ObjectGeneratorHelper.GetB1PropertySubTableMap(obj.GetType());
            var subObjectMaps = ObjectGeneratorHelper.GetB1PropertySubObjectMap(obj.GetType());

            if (headerFieldPropertyMap.Count > 0 || subObjectMaps.Count > 0)
            {
                MapHeaderIntoRecords(typeof(T), commandText, headerFieldPropertyMap, subTablePropertyMap, results, subObjectMaps);
            }

            //Iterate each subTablePropertyMap and populate the subobject.
            if (subTablePropertyMap.Count > 0 && results.Count > 0)
            {
                CollectSubTableData(subTablePropertyMap, results);
            }

            return results.Values.Select(x => (T)x).ToList();
        }

        /// <summary>
        /// Returns a record positioned on the first row when one exists. With no rows the reader is
        /// never advanced, and what the record returns then depends on HanaDataLayerRecord.
        /// Connection ownership follows GetRecords.
        /// </summary>
        public IDataLayerRecord GetRecord(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var connection = GetConnection();
            if (GetConversionOption(options) == QueryConversion.ConvertMsSqlToHana)
            {
                var previousCommandText = commandText;
                commandText = ConvertSqlToHanaQuery(previousCommandText);
                DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, previousCommandText, commandText));
            }
            else
            {
                DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, commandText, commandText));
            }
            var commandBehaviour = GetNonTransactionBehaviour();
            var command = new OdbcCommand(commandText, connection) { CommandTimeout = CommandTimeout };
            if (_transaction != null)
            {
                command.Transaction = _transaction;
                commandBehaviour = CommandBehavior.Default;
            }
            else
            {
                //If we are using transcations the provided transaction also opens up connection, if not we need to open it up manually
                OpenConnectionIfNeeded(connection);
            }

            try
            {
                // SingleRow is OR-ed with the close or default behaviour so at most one row is
                // fetched while keeping the connection rule.
                var reader = command.ExecuteReader(commandBehaviour | CommandBehavior.SingleRow);
                if (reader.HasRows) reader.Read();
                return new HanaDataLayerRecord(reader);
            }
            catch (Exception)
            {
                try
                {
                    if (_transaction == null && !IsLongLivedConnection())
                    {
                        // Close connection
                        connection.Close();
                    }
                }
                catch
                {
                }

                throw;
            }
            finally
            {
                command.Dispose();
            }
        }

        /// <summary>
        /// Parameter variant of GetRecord. The caller's command text is overwritten in place when
        /// conversion applies.
        /// </summary>
        public IDataLayerRecord GetRecord(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var connection = GetConnection();
            if (GetConversionOption(options) == QueryConversion.ConvertMsSqlToHana)
            {
                var previousCommandText = command.CommandText;
                command.CommandText = ConvertSqlToHanaQuery(previousCommandText);
                DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, previousCommandText, command.CommandText));
            }
            else
            {
                DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, command.CommandText, command.CommandText));
            }
            var commandBehaviour = GetNonTransactionBehaviour();
            var sqlCommand = ConvertDataLayerCommandToCommandText(command, connection);
            sqlCommand.CommandTimeout = CommandTimeout;
            if (_transaction != null)
            {
                sqlCommand.Transaction = _transaction;
                commandBehaviour = CommandBehavior.Default;
            }
            else
            {
                //If we are using transcations the provided transaction also opens up connection, if not we need to open it up manually
                OpenConnectionIfNeeded(connection);
            }

            try
            {
                var reader = sqlCommand.ExecuteReader(commandBehaviour | CommandBehavior.SingleRow);
                if (reader.HasRows) reader.Read();
                return new HanaDataLayerRecord(reader);
            }
            catch (Exception)
            {
                try
                {
                    if (_transaction == null && !IsLongLivedConnection())
                    {
                        // Close connection
                        connection.Close();
                    }
                }
                catch
                {
                }

                throw;
            }
            finally
            {
                sqlCommand.Dispose();
            }
        }

        
        /// <summary>
        /// Runs the header SELECT on the routed connection and passes the reader to
        /// MapHeaderIntoRecordsRead. The reader and command are closed in finally even when mapping
        /// throws, so the shared connection is free for the next query.
        /// </summary>
        internal void MapHeaderIntoRecords(Type type, string sql,
            List<ObjectGeneratorHelper.PropertyMap> fieldPropertyMap,
            List<ObjectGeneratorHelper.SubTablePropertyMap> subTablePropertyMap, Dictionary<string, object> results,
            List<ObjectGeneratorHelper.SubObjectMap> subObjectMaps)
        {
            // In the private path this is CloseConnection, so closing the reader closes the
            // connection before the using block disposes it.
            var commandBehaviour = GetNonTransactionBehaviour();
            if (_transaction != null)
            {
                commandBehaviour = CommandBehavior.Default;
                var command = new OdbcCommand(sql, _transaction.Connection, _transaction) { CommandTimeout = CommandTimeout };
                var reader = command.ExecuteReader(commandBehaviour);
                try
                {
                    MapHeaderIntoRecordsRead(type, fieldPropertyMap, subTablePropertyMap, results, reader, subObjectMaps);
                }
                finally
                {
                    reader.Close();
                    command.Dispose();
                }
                return;
            }
            if (IsLongLivedConnection())
            {
                var connection = GetConnection();
                var command = new OdbcCommand(sql, connection) { CommandTimeout = CommandTimeout };
                OpenConnectionIfNeeded(connection);
                var reader = command.ExecuteReader(commandBehaviour);
                try
                {
                    MapHeaderIntoRecordsRead(type, fieldPropertyMap, subTablePropertyMap, results, reader, subObjectMaps);
                }
                finally
                {
                    reader.Close();
                    command.Dispose();
                }
                return;
            }
            using (var connection = new OdbcConnection(_connectionString))
            {
                var command = new OdbcCommand(sql, connection) { CommandTimeout = CommandTimeout };
                connection.Open();
                var reader = command.ExecuteReader(commandBehaviour);
                try
                {
                    MapHeaderIntoRecordsRead(type, fieldPropertyMap, subTablePropertyMap, results, reader, subObjectMaps);
                    return; //End reader
                }
                finally
                {
                    reader.Close();
                    command.Dispose();
                }
            }
        }

        /// <summary>
        /// Creates one object per row, fills it and stores it in results under an upper-cased key.
        /// It attaches any sub-objects read from the same row and records sub-objects that own line
        /// tables. After the last row it loads those lines.
        /// </summary>
        internal void MapHeaderIntoRecordsRead(Type type,
            List<ObjectGeneratorHelper.PropertyMap> fieldPropertyMap,
            List<ObjectGeneratorHelper.SubTablePropertyMap> subTablePropertyMap, Dictionary<string, object> results,
            OdbcDataReader reader,
            List<ObjectGeneratorHelper.SubObjectMap> subObjectMaps)
        {
            // Groups sub-objects by line table so each line table is queried once after all header
            // rows are read, not once per row.
            var subObjectLinesMaps =
                new Dictionary<ObjectGeneratorHelper.SubTablePropertyMap, Dictionary<string, object>>();
            while (reader.Read())
            {
                var obj = Activator.CreateInstance(type);
                // Upper-casing makes keys case-insensitive, so abc and ABC count as the same
                // header. The line queries compare with UPPER for the same reason.
                var key = GetValues(reader, obj, fieldPropertyMap,
                        GetHeaderPropertyUid(subTablePropertyMap, fieldPropertyMap)).ToUpperInvariant();
                // A sub-object reads its columns from this same row, which works because
                // BuildHeaderHanaSql requires sub-objects to use the header's table.
                foreach (var subObjectMap in subObjectMaps)
                {
                    //If filtered on header field (for example F_FTJDT) then skip case where the header field is not the value (which is also filtered)
                    if (!(string.IsNullOrEmpty(subObjectMap.OnlyIncludeIfHeaderFieldName) || string.IsNullOrEmpty(subObjectMap.OnlyIncludeIfHeaderFieldHasValue)) &&
                        fieldPropertyMap.First(x => x.PropertyIdentifier.Uid == subObjectMap.OnlyIncludeIfHeaderFieldName).PropertyInfo.GetValue(obj).ToString() != subObjectMap.OnlyIncludeIfHeaderFieldHasValue) continue;

                    // The sub-object is created and attached only after passing the filter, so a
                    // skipped sub-object property stays at its default value.
                    var subObject = Activator.CreateInstance(subObjectMap.PropertyInfo.PropertyType);
                    subObjectMap.PropertyInfo.SetValue(obj, subObject);
                    var subObjectLinesFieldPropertyMap =
                        ObjectGeneratorHelper.GetB1PropertyIdentiferMap(subObject.GetType(),
                            B1PropertyIdentifierType.Field, false);
                    // The returned key is not used; the sub-object is filed under the header's
                    // key.
                    GetValues(reader, subObject, subObjectLinesFieldPropertyMap,
                        GetHeaderPropertyUid(subTablePropertyMap, fieldPropertyMap));

                    var subObjectLinesSubObjectTablePropertyMap =
                        ObjectGeneratorHelper.GetB1PropertySubTableMap(subObject.GetType());
                    if (subObjectLinesSubObjectTablePropertyMap.Count > 0)
                    {
                        InstantiateSubLinesProperties(subObject, subObjectLinesSubObjectTablePropertyMap);
                        // Registers this sub-object under the header key, so its lines later match
                        // headers by the same key.
                        GetSubObjectLineMap(subObjectLinesSubObjectTablePropertyMap, subObjectLinesMaps, key, subObject);
                    }
                }

                // Line lists are created empty for every header, so a header with no lines ends up
                // with an empty list, not a null one.
                InstantiateSubLinesProperties(obj, subTablePropertyMap);
                // Two rows with the same key would make one header take both sets of lines, so
                // loading stops with an exception.
                if (results.ContainsKey(key))
                    throw new SboDataAccessDuplicateKeyException(
                        $"Duplicate Key '{key}' found for object '{type.FullName}' while reading data from the database. Please follow online article https://www.vendor.example/Link/DuplicateKey on how to remove the duplicates");
                results.Add(key, obj);
            }

            // Runs after the loop so each line-table query can include every collected key at
            // once.
            CollectSubTableFromLineMap(subObjectLinesMaps);
        }

        /// <summary>
        /// Loads each sub-object line table by passing it to CollectSubTableData as a one-item
        /// list, together with its own key-to-sub-object dictionary.
        /// </summary>
        private void CollectSubTableFromLineMap(Dictionary<ObjectGeneratorHelper.SubTablePropertyMap, Dictionary<string, object>> linesMaps)
        {
            foreach (var linesMap in linesMaps)
            {
                CollectSubTableData(new List<ObjectGeneratorHelper.SubTablePropertyMap> {linesMap.Key}, linesMap.Value);
            }
        }

        /// <summary>
        /// Adds the sub-object under the header key to the dictionary of every line table it owns,
        /// creating that dictionary on first use. Tables are compared by Uid, so two map objects
        /// with the same Uid share one dictionary.
        /// </summary>
        private static void GetSubObjectLineMap(
            List<ObjectGeneratorHelper.SubTablePropertyMap>
                subObjectTablePropertyMap,
            Dictionary<ObjectGeneratorHelper.SubTablePropertyMap, Dictionary<string, object>> linesMaps,
            string keyToUpper, object subObjectInstance)
        {
            foreach (var subTableMap in subObjectTablePropertyMap)
            {
                if (linesMaps.All(x => x.Key.Uid != subTableMap.Uid))
                {
                    linesMaps.Add(subTableMap,
                        new Dictionary<string, object>()
                        {
                            {keyToUpper, subObjectInstance}
                        });
                }
                else
                {
                    var linesMap = linesMaps.First(x => x.Key.Uid == subTableMap.Uid);
                    // Dictionary.Add throws when two sub-objects with the same key reach the same
                    // line table.
                    linesMap.Value.Add(keyToUpper, subObjectInstance);
                }
            }
        }

        /// <summary>
        /// Returns the key field: the first sub-table's header match field, else the field marked
        /// PrimaryKey, else null. For example, with no sub-tables and a PrimaryKey field DocEntry,
        /// the result is DocEntry.
        /// </summary>
        private static string GetHeaderPropertyUid(List<ObjectGeneratorHelper.SubTablePropertyMap> subTablePropertyMap,
            IEnumerable<ObjectGeneratorHelper.PropertyMap> fieldPropertyMap)
        {
            return subTablePropertyMap.Count > 0
                ? subTablePropertyMap[0].HeaderPropertyUidToMatch
                : fieldPropertyMap.FirstOrDefault(
                    x => x.PropertyIdentifier.Options.HasFlag(B1PropertyOptions.PrimaryKey))?.PropertyIdentifier.Uid;
        }

        /// <summary>
        /// Sets each line-list property to a new instance of its declared type, which therefore
        /// needs a public parameterless constructor.
        /// </summary>
        internal void InstantiateSubLinesProperties(object objectToApplyDataTo, ICollection<ObjectGeneratorHelper.SubTablePropertyMap> subTablePropertyMap)
        {
            if (subTablePropertyMap.Count == 0) return;
            foreach (var subTableMap in subTablePropertyMap)
            {
                subTableMap.PropertyInfo.SetValue(objectToApplyDataTo, Activator.CreateInstance(subTableMap.PropertyInfo.PropertyType), null);
            }
        }

        /// <summary>
        /// Writes every mapped field from the current row into the object and returns the value of
        /// the field named headerPropertyUid. When no field has that name, or the name is null, it
        /// returns a new GUID, so such rows never collide as duplicates.
        /// </summary>
        private string GetValues(OdbcDataReader reader, object @object, IEnumerable<ObjectGeneratorHelper.PropertyMap> propertyMap, string headerPropertyUid)
        {
            string matchingKey = Guid.NewGuid().ToString();
            foreach (var property in propertyMap)
            {
                var mapValueType = property.ValueType;
                try
                {
                    switch (mapValueType)
                    {
                        case B1ValueType.String:
                        case B1ValueType.Object:
                        {
                            var value = new HanaDataLayerReaderRow(reader).GetValueAsString(property.PropertyIdentifier.Uid);
                            property.PropertyInfo.SetValue(@object, value, null);
                            // The Uid match ignores case, so docentry and DocEntry refer to the
                            // same key field.
                            if (headerPropertyUid != null && headerPropertyUid.ToUpperInvariant() == property.PropertyIdentifier.Uid.ToUpperInvariant())
                            {
                                matchingKey = value;
                            }
                        }
                            break;
                        case B1ValueType.Integer:
                        case B1ValueType.Enum:
                        case B1ValueType.NullableInteger:
                        {
                            var value = new HanaDataLayerReaderRow(reader).GetValueAsInteger(property.PropertyIdentifier.Uid);
                            property.PropertyInfo.SetValue(@object, value, null);
                            if (headerPropertyUid != null && headerPropertyUid.ToUpperInvariant() == property.PropertyIdentifier.Uid.ToUpperInvariant())
                            {
                                // Integer keys are written with the invariant culture, so 1234
                                // becomes "1234" with no group separators.
                                matchingKey = value.ToString(CultureInfo.InvariantCulture);
                            }
                        }
                            break;
                        case B1ValueType.Double:
                        case B1ValueType.NullableDouble:
                        {
                            var value = new HanaDataLayerReaderRow(reader).GetValueAsDouble(property.PropertyIdentifier.Uid);
                            property.PropertyInfo.SetValue(@object, value, null);
                            if (headerPropertyUid != null && headerPropertyUid.ToUpperInvariant() == property.PropertyIdentifier.Uid.ToUpperInvariant())
                            {
                                // Only string, object, integer and enum fields can serve as the
                                // key. Any other type named as the key throws here, after the
                                // value has been set.
                                throw new Exception("HeaderProperty was of an unsupported property type (Only string, int and enum are supported)");
                            }
                        }
                            break;
                        case B1ValueType.Decimal:
                        case B1ValueType.NullableDecimal:
                        {
                            var value = new HanaDataLayerReaderRow(reader).GetValueAsDecimal(property.PropertyIdentifier.Uid);
                            property.PropertyInfo.SetValue(@object, value, null);
                            if (headerPropertyUid != null && headerPropertyUid.ToUpperInvariant() == property.PropertyIdentifier.Uid.ToUpperInvariant())
                            {
                                throw new Exception("HeaderProperty was of an unsupported property type (Only string, int and enum are supported)");
                            }
                        }
                            break;
                        case B1ValueType.DateTime:
                        case B1ValueType.NullableDateTime:
                        {
                            var value = new HanaDataLayerReaderRow(reader).GetValueAsDateTime(property.PropertyIdentifier.Uid);
                            property.PropertyInfo.SetValue(@object, value, null);
                            if (headerPropertyUid != null && headerPropertyUid.ToUpperInvariant() == property.PropertyIdentifier.Uid.ToUpperInvariant())
                            {
                                throw new Exception("HeaderProperty was of an unsupported property type (Only string, int and enum are supported)");
                            }
                        }
                            break;
                        case B1ValueType.Boolean:
                        case B1ValueType.NullableBoolean:
                        {
                            var value = new HanaDataLayerReaderRow(reader).GetValueAsBoolean(property.PropertyIdentifier.Uid);
                            property.PropertyInfo.SetValue(@object, value, null);
                            if (headerPropertyUid != null && headerPropertyUid.ToUpperInvariant() == property.PropertyIdentifier.Uid.ToUpperInvariant())
                            {
                                throw new Exception("HeaderProperty was of an unsupported property type (Only string, int and enum are supported)");
                            }
                        }
                            break;
                        case B1ValueType.B1Time:
                        {
                            // Left-padded with zeros to four characters, so 930 becomes 0930 and 5
                            // becomes 0005 before reaching B1Time.
                            var value = new B1Time( new HanaDataLayerReaderRow(reader).GetValueAsString(property.PropertyIdentifier.Uid).PadLeft(4, '0'));
                            property.PropertyInfo.SetValue(@object, value, null);
                            if (headerPropertyUid != null && headerPropertyUid.ToUpperInvariant() == property.PropertyIdentifier.Uid.ToUpperInvariant())
                            {
                                throw new Exception("HeaderProperty was of an unsupported property type (Only string, int and enum are supported)");
                            }
                        }
                            break;
                        default:
                            throw new ArgumentOutOfRangeException("mapValueType");
                    }
                }
                catch (Exception e)
                {
                    // Used when the type has no readable table attribute, so the wrapping error
                    // can still be built.
                    var tableNameInError = "???";
                    try
                    {
                        tableNameInError = ObjectGeneratorHelper.GetInformationFromClassAttribute(@object.GetType(), B1ClassIdentifierType.Table).Uid;
                    }
                    catch
                    {
                    }
                    // Names the field, table and value type in the message and keeps the first
                    // error as the inner exception.
                    throw new Exception($"Error getting value from database field '{property.PropertyIdentifier.Uid}' in table '{tableNameInError}' of valuetype '{mapValueType}' (Please check for odd values in this column): {e.Message}", e);
                }
            }

            return matchingKey;
        }

        /// <summary>
        /// For each line table, builds one SELECT with an IN list of every header key, runs it, and
        /// adds each line to the matching object's list.
        /// </summary>
        internal void CollectSubTableData(IEnumerable<ObjectGeneratorHelper.SubTablePropertyMap> subTablePropertyMap,
            Dictionary<string, object> results)
        {
            foreach (var subTableMap in subTablePropertyMap)
            {
                // The line property must be a generic type such as a list; its first type argument
                // is the line type that gets created.
                var genericArgumentType = subTableMap.PropertyInfo.PropertyType.GetGenericArguments()[0];

                var linesFieldPropertyMap =
                    ObjectGeneratorHelper.GetB1PropertyIdentiferMap(genericArgumentType,
                        B1PropertyIdentifierType.Field, false);

                var subObjectMaps = ObjectGeneratorHelper.GetB1PropertySubObjectMap(genericArgumentType);

                // A line type with no mapped fields and no sub-objects is skipped, so its lists
                // stay empty.
                if (linesFieldPropertyMap.Count == 0 && subObjectMaps.Count == 0)
                    continue;

                var sqlLines = BuildLineHanaSql(results, linesFieldPropertyMap, subTableMap, subObjectMaps);

                DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.HanaOdbc, sqlLines.ToString(), sqlLines.ToString()));
                //Get the records from the database
                MapLinesIntoRecords(results, sqlLines, genericArgumentType, linesFieldPropertyMap, subTableMap, subObjectMaps);
            }
        }

        /// <summary>
        /// Same three-way connection routing and cleanup as MapHeaderIntoRecords, applied to the
        /// lines query.
        /// </summary>
        private void MapLinesIntoRecords(Dictionary<string, object> results, StringBuilder sqlLines,
            Type genericArgumentType, List<ObjectGeneratorHelper.PropertyMap> linesFieldPropertyMap,
            ObjectGeneratorHelper.SubTablePropertyMap subTableMap,
            List<ObjectGeneratorHelper.SubObjectMap> subObjectMaps)
        {
            var commandBehaviour = GetNonTransactionBehaviour();
            if (_transaction != null)
            {
                commandBehaviour = CommandBehavior.Default;
                var command = new OdbcCommand(sqlLines.ToString(), _transaction.Connection, _transaction) { CommandTimeout = CommandTimeout };
                var reader = command.ExecuteReader(commandBehaviour);
                try
                {
                    MapLinesIntoRecordsRead(results, genericArgumentType, linesFieldPropertyMap, subTableMap, reader, subObjectMaps);
                }
                finally
                {
                    reader.Close();
                    command.Dispose();
                }
                return;
            }
            if (IsLongLivedConnection())
            {
                var connection = GetConnection();
                var command = new OdbcCommand(sqlLines.ToString(), connection) { CommandTimeout = CommandTimeout };
                OpenConnectionIfNeeded(connection);
                var reader = command.ExecuteReader(commandBehaviour);
                try
                {
                    MapLinesIntoRecordsRead(results, genericArgumentType, linesFieldPropertyMap, subTableMap, reader, subObjectMaps);
                }
                finally
                {
                    reader.Close();
                    command.Dispose();
                }
                return;
            }
            using (var connection = new OdbcConnection(_connectionString))
            {
                var command = new OdbcCommand(sqlLines.ToString(), connection) { CommandTimeout = CommandTimeout };
                connection.Open();
                var reader = command.ExecuteReader(commandBehaviour);
                try
                {
                    MapLinesIntoRecordsRead(results, genericArgumentType, linesFieldPropertyMap, subTableMap, reader, subObjectMaps);
                    return; //End reader
                }
                finally
                {
                    reader.Close();
                    command.Dispose();
                }
            }
        }

        /// <summary>
        /// Creates a line object per row, fills it and its sub-objects, and reads the key from the
        /// line's match field. It then calls Add on the header's list through reflection.
        /// </summary>
        private void MapLinesIntoRecordsRead<T>(Dictionary<string, T> results, Type genericArgumentType,
            List<ObjectGeneratorHelper.PropertyMap> linesFieldPropertyMap,
            ObjectGeneratorHelper.SubTablePropertyMap subTableMap, OdbcDataReader reader,
            List<ObjectGeneratorHelper.SubObjectMap> subObjectMaps)
        {
            while (reader.Read())
            {
                var obj = Activator.CreateInstance(genericArgumentType);
                // The key comes from the line's match field, the counterpart of the header field
                // that BuildLineHanaSql filtered on.
                var key = GetValues(reader, obj, linesFieldPropertyMap, subTableMap.LinesPropertyUidToMatch);
                foreach (var subObjectMap in subObjectMaps)
                {
                    var subObject = Activator.CreateInstance(subObjectMap.PropertyInfo.PropertyType);
                    subObjectMap.PropertyInfo.SetValue(obj, subObject);
                    var subObjectLinesFieldPropertyMap = ObjectGeneratorHelper.GetB1PropertyIdentiferMap(subObject.GetType(), B1PropertyIdentifierType.Field, false);
                    GetValues(reader, subObject, subObjectLinesFieldPropertyMap, subTableMap.LinesPropertyUidToMatch);
                }
                // A line whose key is not among the headers stops loading with an exception, not
                // being dropped.
                if (!results.ContainsKey(key.ToUpperInvariant())) throw new Exception("Could not map lines data as header result did not contain key: " + key);
                var list = subTableMap.PropertyInfo.GetValue(results[key.ToUpperInvariant()], null);
                // Add is found by reflection on the declared property type; when that type has no
                // Add method, the line is skipped.
                subTableMap.PropertyInfo.PropertyType.GetMethod("Add")?.Invoke(list, new[] { obj });
            }
        }

        /// <summary>
        /// Builds SELECT "Table"."Field", ... FROM "Table" from the header fields and then from
        /// each sub-object's fields, all qualified with the header table.
        /// </summary>
        internal StringBuilder BuildHeaderHanaSql(string whereCondition,
            IEnumerable<ObjectGeneratorHelper.PropertyMap> fieldPropertyMap,
            ObjectGeneratorHelper.B1ClassIdentiferInformation b1ClassIdentifierInformation, List<ObjectGeneratorHelper.SubObjectMap> subObjectMaps)
        {
            var sql = new StringBuilder();
            sql.AppendFormat("SELECT ");
            foreach (var map in fieldPropertyMap)
            {
                // For table T and field F this adds "T"."F", with a comma and space after it.
                sql.AppendFormat("\"{0}\".", b1ClassIdentifierInformation.Uid);
                sql.AppendFormat("\"{0}\", ", map.PropertyIdentifier.Uid);
            }
            foreach (var subObjectMap in subObjectMaps)
            {
                object newSubObject;
                try
                {
                    newSubObject = Activator.CreateInstance(subObjectMap.PropertyInfo.PropertyType);
                }
                catch (Exception ex)
                {
                    throw new Exception($"Could create instance of subObject {subObjectMap.PropertyInfo} as it is missing a parameterless constructor", ex);
                }
                
                var subObjectTableIdentifier =
                    ObjectGeneratorHelper.GetInformationFromClassAttribute(newSubObject.GetType(),
                        B1ClassIdentifierType.Table);
                // A sub-object must map the header's own table, because its fields are read from
                // the same header row.
                if (b1ClassIdentifierInformation.Uid != subObjectTableIdentifier.Uid)
                {
                    throw new Exception($"Found subObject: {subObjectMap.PropertyInfo} but it's table identified '{subObjectTableIdentifier.Uid}' is not the same as the header table identifier '{b1ClassIdentifierInformation.Uid}'. This is a requirment of sub-objects");
                }
                foreach (var map in ObjectGeneratorHelper.GetB1PropertyIdentiferMap(newSubObject.GetType(), B1PropertyIdentifierType.Field, false))
                {
                    sql.AppendFormat("\"{0}\".", b1ClassIdentifierInformation.Uid);
                    sql.AppendFormat("\"{0}\", ", map.PropertyIdentifier.Uid);
                }
            }
            // Removes only the trailing comma and keeps the space. For example, "SELECT "T"."A", "
            // becomes "SELECT "T"."A" " before the FROM is added.
            sql.Remove(sql.Length - 2, 1);
            sql.AppendFormat(" FROM \"{0}\" ", b1ClassIdentifierInformation.Uid);
            // The condition is appended as is after the FROM clause, so its keyword, such as
            // WHERE, comes from the caller.
            if (!string.IsNullOrEmpty(whereCondition)) sql.Append(whereCondition);
            return sql;
        }

        /// <summary>
        /// Builds the line SELECT for one line table, filtered to the lines whose match field
        /// equals any collected header key, ignoring case.
        /// </summary>
        internal StringBuilder BuildLineHanaSql<T>(Dictionary<string, T> results,
            IEnumerable<ObjectGeneratorHelper.PropertyMap> linesFieldPropertyMap,
            ObjectGeneratorHelper.SubTablePropertyMap subTableMap, List<ObjectGeneratorHelper.SubObjectMap> subObjectMaps)
        {
            var sqlLines = new StringBuilder();
            sqlLines.AppendFormat("SELECT ");
            foreach (var map in linesFieldPropertyMap)
            {
                sqlLines.AppendFormat("\"{0}\".", subTableMap.Uid);
                sqlLines.AppendFormat("\"{0}\", ", map.PropertyIdentifier.Uid);
            }
            foreach (var subObjectMap in subObjectMaps)
            {
                object newSubObject;
                try
                {
                    newSubObject = Activator.CreateInstance(subObjectMap.PropertyInfo.PropertyType);
                }
                catch (Exception ex)
                {
                    throw new Exception($"Could create instance of subObject {subObjectMap.PropertyInfo} as it is missing a parameterless constructor", ex);
                }
                
                var subObjectTableIdentifier =
                    ObjectGeneratorHelper.GetInformationFromClassAttribute(newSubObject.GetType(),
                        B1ClassIdentifierType.Table);
                if (subTableMap.Uid != subObjectTableIdentifier.Uid)
                {
                    throw new Exception($"Found subObject: {subObjectMap.PropertyInfo} but it's table identified '{subObjectTableIdentifier.Uid}' is not the same as the header table identifier '{subTableMap.Uid}'. This is a requirment of sub-objects");
                }
                foreach (var map in ObjectGeneratorHelper.GetB1PropertyIdentiferMap(newSubObject.GetType(), B1PropertyIdentifierType.Field, false))
                {
                    sqlLines.AppendFormat("\"{0}\".", subTableMap.Uid);
                    sqlLines.AppendFormat("\"{0}\", ", map.PropertyIdentifier.Uid);
                }
            }
            sqlLines.Remove(sqlLines.Length - 2, 1);
            sqlLines.AppendFormat(" FROM \"{0}\" ", subTableMap.Uid);
            //Create the IN part
            var inPart = string.Join(",", results.Keys.Select(x => string.Format("UPPER(N'{0}')", x.Replace("'", "''"))).ToArray());
            // With keys ABC and D'1 and match field DocEntry on table T1, this gives WHERE
            // UPPER("T1"."DocEntry") IN (UPPER(N'ABC'),UPPER(N'D''1')).
            sqlLines.AppendFormat(" WHERE UPPER(\"{0}\".\"{1}\") IN ({2})", subTableMap.Uid, subTableMap.LinesPropertyUidToMatch, inPart);
            return sqlLines;
        }

        /// <summary>
        /// Always reports HANA, with no query to the server.
        /// </summary>
        public DatabaseVersionInformation GetDatabaseVersionInformation()
        {
            return new DatabaseVersionInformation(DatabaseVersion.Hana);
        }

        public bool IsHanaConnection => true;

        /// <summary>
        /// A new mapper is created on every read of this property, each bound to this provider.
        /// </summary>
        public IQueryMapper QueryMapper => new HanaDataLayerQueryMapper(this);
    }
}
