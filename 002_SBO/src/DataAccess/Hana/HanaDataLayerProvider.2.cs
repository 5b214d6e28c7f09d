/*
 * Runs SQL against a HANA database over ODBC and returns scalars, lists, single records, open
 * readers or objects built by reflection. Each call either borrows the connection of the one
 * transaction held in _transaction or opens a connection of its own from the stored connection
 * string and releases it when done. A call joins a transaction only if BeginTransaction ran before
 * it, and CommitTransaction or RollbackTransaction ends that transaction. Command text may first
 * be translated from T-SQL to HANA SQL, depending on the constructor's QueryOption and each call's
 * override. Parameterised commands become plain text, with each parameter inlined as a quoted
 * literal. The object generator builds a header SELECT from attribute maps, fills one object per
 * row keyed by an upper-cased match value, then runs one lines query per sub-table property and
 * adds each line to its header's collection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Globalization;
using System.Linq;
using System.Text;
using SBO.DataAccess.Hana.Control;

// ReSharper disable once CheckNamespace
namespace SBO.DataAccess.Hana
{
    /// <summary>
    /// All methods branch on the single _transaction field, which is read and written without
    /// locking.
    /// </summary>
    public class HanaDataLayerProvider : IDataLayerProvider
    {
        /// <summary>
        /// Opens a fresh OdbcConnection for every call made outside a transaction, and opens the
        /// transaction's own connection in BeginTransaction.
        /// </summary>
        private readonly string _connectionString;
        private readonly string _database;
        /// <summary>
        /// Non-null only between BeginTransaction and CommitTransaction or RollbackTransaction.
        /// While it is set, every query and command runs on its Connection with this transaction
        /// attached. Readers are then opened without CloseConnection, so closing them does not
        /// close that shared connection.
        /// </summary>
        private OdbcTransaction _transaction;

        /// <summary>
        /// The conversion used when a call passes QueryParsingOptions.Default; it is fixed at
        /// construction.
        /// </summary>
        private readonly QueryConversion _defaultQueryConversion;

        /// <summary>
        /// Hands the T-SQL to HANA translation to QueryCacheController. Every caller runs it only
        /// when GetConversionOption yields ConvertMsSqlToHana.
        /// </summary>
        private static string ConvertSqlToHanaQuery(string commandText)
        {
            return QueryCacheController.GetHanaFromTsql(commandText);
        }

        public DataLayerProviderType Type
        {
            get { return DataLayerProviderType.Hana; }
        }

        /// <summary>
        /// Becomes false again after CommitTransaction or RollbackTransaction even when they throw,
        /// because both clear the field in a finally block.
        /// </summary>
        public bool InTransaction
        {
            get { return _transaction != null; }
        }

        /// <summary>
        /// Copied onto every OdbcCommand this class creates. It stays 0 until set, which ADO.NET
        /// commands treat as no time limit.
        /// </summary>
        public int CommandTimeout { get; set; }

        /// <summary>
        /// Only stores settings; no connection is opened until the first call. UserTable is built
        /// around this same instance.
        /// </summary>
        public HanaDataLayerProvider(string connectionString, string database, QueryOption queryOption)
        {
            _connectionString = connectionString;
            _database = database;
            this._defaultQueryConversion = queryOption.Conversion;
            this.UserTable = new HanaDataLayerUserTable(this);
        }

        /// <summary>
        /// Works like the other constructor, but takes the connection string and the database name
        /// from the connection-information object.
        /// </summary>
        public HanaDataLayerProvider(HanaDataLayerProviderConnectionInformation connectionInformation, QueryOption queryOption)
        {
            _connectionString = connectionInformation.GetConnectionString;
            this._defaultQueryConversion = queryOption.Conversion;
            this._database = connectionInformation.Database;
            this.UserTable = new HanaDataLayerUserTable(this);
        }

        /// <summary>
        /// Maps a per-call override to the conversion to apply. Default falls back to the
        /// constructor's setting, and NoConversion passes the raw text through. Any other enum
        /// value throws ArgumentOutOfRangeException before any database work starts.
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
                    throw new ArgumentOutOfRangeException("optionsOverride", optionsOverride, null);
            }
        }

        /// <summary>
        /// Returns column 0 of every row as an integer, in row order; an empty result gives an
        /// empty list. The reader is closed in finally. Outside a transaction that also closes the
        /// connection opened for this call, because GetRecords opens it with CloseConnection.
        /// </summary>
        public List<int> GetListOfIntegers(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var returnValue = new List<int>();
            var reader = this.GetRecords(command, options);
            try
            {
                returnValue.AddRange(reader.Rows.Select(row => row.GetValueAsInteger(0)));
            }
            finally
            {
                reader.Close();
            }
            return returnValue;
        }

        /// <summary>
        /// Twin of the command overload above that takes text; it reads column 0 the same way and
        /// cleans up the reader the same way.
        /// </summary>
        public List<int> GetListOfIntegers(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var returnValue = new List<int>();
            var reader = this.GetRecords(commandText, options);
            try
            {
                returnValue.AddRange(reader.Rows.Select(row => row.GetValueAsInteger(0)));
            }
            finally
            {
                reader.Close();
            }
            return returnValue;
        }

        /// <summary>
        /// Reads column 0 of every row as a double through the command-based GetRecords. The
        /// command overload of GetListOfDecimals depends on this method.
        /// </summary>
        [Obsolete("XQZ20150425: Candidate for deletion. Use GetListOfDecimals instead")]
        public List<double> GetListOfDoubles(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var returnValue = new List<double>();
            var reader = this.GetRecords(command, options);
            try
            {
                returnValue.AddRange(reader.Rows.Select(row => row.GetValueAsDouble(0)));
            }
            finally
            {
                reader.Close();
            }
            return returnValue;
        }

        /// <summary>
        /// Twin of the double list above that takes text; the string overload of GetListOfDecimals
        /// goes through it.
        /// </summary>
        [Obsolete("XQZ20150425: Candidate for deletion. Use GetListOfDecimals instead")]
        public List<double> GetListOfDoubles(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var returnValue = new List<double>();
            var reader = this.GetRecords(commandText, options);
            try
            {
                returnValue.AddRange(reader.Rows.Select(row => row.GetValueAsDouble(0)));
            }
            finally
            {
                reader.Close();
            }
            return returnValue;
        }

        /// <summary>
        /// Reads the values as doubles first and then converts each with Convert.ToDecimal and the
        /// invariant culture. Every value therefore carries only the precision a double holds
        /// before it becomes a decimal.
        /// </summary>
        public List<decimal> GetListOfDecimals(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return this.GetListOfDoubles(command, options).Select(value => Convert.ToDecimal(value, CultureInfo.InvariantCulture)).ToList();
        }

        /// <summary>
        /// Takes the same double-then-decimal route as the command overload.
        /// </summary>
        public List<decimal> GetListOfDecimals(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return this.GetListOfDoubles(commandText, options).Select(value => Convert.ToDecimal(value, CultureInfo.InvariantCulture)).ToList();
        }

        /// <summary>
        /// Starts a transaction on a new dedicated connection that stays open until commit or
        /// rollback. Calling it again while a transaction is active does nothing, so transactions
        /// do not nest. An inner Begin joins the outer transaction, and the first Commit or
        /// Rollback ends it for both.
        /// </summary>
        public void BeginTransaction()
        {
            if (_transaction == null)
            {
                // This connection belongs to _transaction and is released only by
                // CommitTransaction or RollbackTransaction.
                var connection = new OdbcConnection(_connectionString);
                connection.Open();
                _transaction = connection.BeginTransaction();
            }
        }

        /// <summary>
        /// Does nothing when no transaction is active. After the commit the transaction's
        /// connection is closed and disposed, so the next call opens a fresh connection of its own.
        /// </summary>
        public void CommitTransaction()
        {
            if (_transaction != null)
            {
                try
                {
                    // Captures the connection before the commit so it can still be closed
                    // afterwards; the using block disposes it even when Commit throws.
                    using (var connection = _transaction.Connection)
                    {
                        _transaction.Commit();
                        connection.Close();
                        connection.Dispose();
                        _transaction.Dispose();
                    }
                }
                finally
                {
                    // Cleared even when the commit fails, so the provider is left outside any
                    // transaction and later calls open their own connections.
                    _transaction = null;
                }
            }
        }

        /// <summary>
        /// Does nothing when no transaction is active. Like commit, it releases the dedicated
        /// connection and returns the provider to per-call connections.
        /// </summary>
        public void RollbackTransaction()
        {
            if (_transaction != null)
            {
                try
                {
                    // make sure the connection is closed after a rollback
                    using (var connection = _transaction.Connection)
                    {
                        _transaction.Rollback();
                        connection.Close();
                        connection.Dispose();
                        _transaction.Dispose();
                    }
                }
                finally
                {
                    // Cleared in finally, so a rollback that throws still ends the transaction
                    // state.
                    _transaction = null;
                }
            }
        }

        /// <summary>
        /// Tells whether the table holds at least one row. The name is wrapped in double quotes
        /// with inner quotes doubled, so a table named a"b becomes "a""b" and is read as one
        /// identifier. The query goes out with the Default parsing option, so the constructor's
        /// conversion setting decides whether it is translated.
        /// </summary>
        public bool HasRows(string table)
        {
            var commandText = "SELECT TOP 1 1 FROM " + '"' + (table ?? string.Empty).Replace("\"", "\"\"") + '"';
            // An empty table yields no row, so the scalar is null. GetValueAsInteger maps that to
            // 0, and the result is false.
            return this.GetValueAsInteger(commandText) == 1;
        }

        public IDataLayerUserTable UserTable { get; private set; }

        /// <summary>
        /// Returns column 0 of every row as a string. Closing the reader in finally releases a
        /// per-call connection.
        /// </summary>
        public List<string> GetListOfStrings(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var returnValue = new List<string>();
            var reader = this.GetRecords(commandText, options);
            try
            {
                returnValue.AddRange(reader.Rows.Select(row => row.GetValueAsString(0)));
            }
            finally
            {
                reader.Close();
            }
            return returnValue;
        }

        /// <summary>
        /// Twin that takes a command; GetRecords inlines its parameters as literals before the
        /// query runs.
        /// </summary>
        public List<string> GetListOfStrings(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var returnValue = new List<string>();
            var reader = this.GetRecords(command, options);
            try
            {
                returnValue.AddRange(reader.Rows.Select(row => row.GetValueAsString(0)));
            }
            finally
            {
                reader.Close();
            }
            return returnValue;
        }

        /// <summary>
        /// Shared scalar path for the GetValueAs methods that take text. It returns the first
        /// column of the first row, null when there are no rows, or DBNull when that column is
        /// NULL.
        /// </summary>
        private object GetValueAsObject(string commandText, QueryParsingOptions options)
        {
            object returnValue;
            if (_transaction != null)
            {
                // Translation happens before the OdbcCommand is built, so the command holds the
                // final text.
                if (this.GetConversionOption(options) == QueryConversion.ConvertMsSqlToHana)
                {
                    commandText = ConvertSqlToHanaQuery(commandText);
                }
                // Attaches the transaction explicitly, because an ODBC command on a connection
                // with an open transaction must carry that transaction to run.
                using (var command = new OdbcCommand(commandText, _transaction.Connection, _transaction) {CommandTimeout = this.CommandTimeout})
                {
                    returnValue = command.ExecuteScalar();
                }
            }
            else
            {
                // Outside a transaction, a new connection is opened for this one scalar and
                // disposed when the using block ends, also on failure.
                using (var connection = new OdbcConnection(_connectionString))
                {
                    if (this.GetConversionOption(options) == QueryConversion.ConvertMsSqlToHana)
                    {
                        commandText = ConvertSqlToHanaQuery(commandText);
                    }
                    using (var command = new OdbcCommand(commandText, connection) { CommandTimeout = this.CommandTimeout })
                    {
                        connection.Open();
                        returnValue = command.ExecuteScalar();
                    }
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Scalar path for commands. When conversion applies, the translated text is written back
        /// into the caller's command object. ConvertDataLayerCommandToCommandText then inlines the
        /// parameters into that text.
        /// </summary>
        private object GetValueAsObject(IDataLayerCommand command, QueryParsingOptions options)
        {
            object returnValue;
            if (_transaction != null)
            {
                if (this.GetConversionOption(options) == QueryConversion.ConvertMsSqlToHana)
                {
                    command.CommandText = ConvertSqlToHanaQuery(command.CommandText);
                }
                using (var odbcCommand = ConvertDataLayerCommandToCommandText(command, _transaction.Connection))
                {
                    odbcCommand.CommandTimeout = this.CommandTimeout;
                    // Set after construction, because ConvertDataLayerCommandToCommandText
                    // attaches only the connection.
                    odbcCommand.Transaction = _transaction;
                    returnValue = odbcCommand.ExecuteScalar();
                }
            }
            else
            {
                using (var connection = new OdbcConnection(_connectionString))
                {
                    if (this.GetConversionOption(options) == QueryConversion.ConvertMsSqlToHana)
                    {
                        command.CommandText = ConvertSqlToHanaQuery(command.CommandText);
                    }
                    using (var odbcCommand = ConvertDataLayerCommandToCommandText(command, connection))
                    {
                        odbcCommand.CommandTimeout = this.CommandTimeout;
                        // The connection is opened only after parameter inlining succeeded, so a
                        // bad parameter throws before any connection is opened.
                        connection.Open();
                        returnValue = odbcCommand.ExecuteScalar();
                    }
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Turns a data-layer command into an OdbcCommand whose text already contains every
        /// parameter as a SQL literal; no ODBC parameters are added. Each value is cast to the CLR
        /// type its ParameterType names. An Integer parameter holding a long, for example, throws
        /// InvalidCastException.
        /// </summary>
        private static OdbcCommand ConvertDataLayerCommandToCommandText(IDataLayerCommand command, OdbcConnection connection)
        {
            var newCommandText = command.CommandText;
            var literals = new List<KeyValuePair<string, string>>();
            foreach (var parameter in command.Parameters)
            {
                switch (parameter.ParameterType)
                {
                    case DataLayerCommandParameterType.String:
                        // Strings become Unicode literals with single quotes doubled, so O'Neil
                        // becomes N'O''Neil'. A null Value throws here when ToString is called.
                        literals.Add(new KeyValuePair<string, string>(parameter.Name,
                                                   "N'" + parameter.Value.ToString().Replace("'", "''") + "'"));
                        break;
                    case DataLayerCommandParameterType.Integer:
                        // Integers are written with the invariant culture as plain digits, such as
                        // -42.
                        literals.Add(new KeyValuePair<string, string>(parameter.Name,
                                                   ((int) parameter.Value).ToString(CultureInfo.InvariantCulture)));
                        break;
                    case DataLayerCommandParameterType.Double:
                        // The invariant culture keeps the decimal point, so 2.5 is written 2.5
                        // even under a culture that writes 2,5.
                        literals.Add(new KeyValuePair<string, string>(parameter.Name,
                                                   ((double) parameter.Value).ToString(CultureInfo.InvariantCulture)));
                        break;
                    case DataLayerCommandParameterType.Decimal:
                        // Decimals also use invariant formatting, and their scale is kept, so
                        // 1.50m is written 1.50.
                        literals.Add(new KeyValuePair<string, string>(parameter.Name,
                                                   ((decimal) parameter.Value).ToString(CultureInfo.InvariantCulture)));
                        break;
                    case DataLayerCommandParameterType.DateTime:
                        switch (parameter.DateTimeOptions)
                        {
                            case DateTimeParameterOptions.DateOnly:
                                // Only the date part is kept, quoted in yyyy-MM-dd form; any time
                                // of day on the value is dropped.
                                literals.Add(new KeyValuePair<string, string>(parameter.Name,
                                                                        "'" +
                                                                        ((DateTime) parameter.Value).ToString(
                                                                            "yyyy-MM-dd", CultureInfo.InvariantCulture) + "'"));
                                break;
                            case DateTimeParameterOptions.DateAndTime:
                                // A parameter that asks for date and time stops the whole command
                                // with NotImplementedException before anything runs.
                                throw new NotImplementedException(
                                    "Using dateandtime in datetime parameter is not supported on HANA ODBC connections");
                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            // Without parameters, the text passes through untouched.
            if (literals.Count > 0)
            {
                newCommandText = SubstituteParameterLiterals(newCommandText, literals);
            }
            return new OdbcCommand(newCommandText, connection);
        }

        private static string SubstituteParameterLiterals(string commandText, List<KeyValuePair<string, string>> literals)
        {
            // single pass over the original text so substituted values are never scanned again
            var builder = new StringBuilder(commandText.Length);
            var position = 0;
            while (position < commandText.Length)
            {
                string matchedName = null;
                string matchedLiteral = null;
                foreach (var literal in literals)
                {
                    var name = literal.Key;
                    // Empty names are skipped, since they would match everywhere without moving
                    // the position. A name that would run past the end of the text cannot match at
                    // this position.
                    if (string.IsNullOrEmpty(name) || position + name.Length > commandText.Length)
                    {
                        continue;
                    }
                    // Only a strictly longer name replaces an earlier match, which gives both the
                    // longest-match rule and the first-listed tie rule.
                    if ((matchedName == null || name.Length > matchedName.Length) &&
                        string.CompareOrdinal(commandText, position, name, 0, name.Length) == 0)
                    {
                        matchedName = name;
                        matchedLiteral = literal.Value;
                    }
                }
                if (matchedName != null)
                {
                    builder.Append(matchedLiteral);
                    position += matchedName.Length;
                }
                else
                {
                    // No name starts here, so one source character is copied and the scan moves on
                    // by one.
                    builder.Append(commandText[position]);
                    position++;
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Turns the scalar into an int. No row, a database NULL (whose ToString is empty) or an
        /// empty string all give 0. Otherwise Convert.ToInt32 with the invariant culture parses
        /// text such as "42"; text that is not an integer throws FormatException.
        /// </summary>
        public int GetValueAsInteger(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var value = this.GetValueAsObject(commandText, options);
            return value != null && !string.IsNullOrEmpty(value.ToString()) ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : 0;
        }

        /// <summary>
        /// Twin that takes a command, with the same fallback to 0.
        /// </summary>
        public int GetValueAsInteger(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var value = this.GetValueAsObject(command, options);
            return value != null && !string.IsNullOrEmpty(value.ToString()) ? Convert.ToInt32(value, CultureInfo.InvariantCulture) : 0;
        }

        /// <summary>
        /// Uses the same empty-to-0 rule as GetValueAsInteger. Text is parsed with the invariant
        /// culture, so "1.5" reads as one and a half.
        /// </summary>
        public double GetValueAsDouble(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var value = this.GetValueAsObject(commandText, options);
            return value != null && !string.IsNullOrEmpty(value.ToString()) ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : 0;
        }

        /// <summary>
        /// Reads through GetValueAsDouble, so the decimal is a converted double and an empty result
        /// gives 0.
        /// </summary>
        public decimal GetValueAsDecimal(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return Convert.ToDecimal(this.GetValueAsDouble(commandText, options), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Twin that takes a command, with the same fallback to 0 and invariant parsing.
        /// </summary>
        public double GetValueAsDouble(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var value = this.GetValueAsObject(command, options);
            return value != null && !string.IsNullOrEmpty(value.ToString()) ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : 0;
        }

        /// <summary>
        /// Also goes through the double value first, then converts it to decimal.
        /// </summary>
        public decimal GetValueAsDecimal(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return Convert.ToDecimal(this.GetValueAsDouble(command, options), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the scalar's text. Null and database NULL both become an empty string, so
        /// callers never get null.
        /// </summary>
        public string GetValueAsString(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var value = this.GetValueAsObject(commandText, options);
            return value != null && !string.IsNullOrEmpty(value.ToString()) ? value.ToString() : string.Empty;
        }

        /// <summary>
        /// Twin that takes a command; it also never returns null.
        /// </summary>
        public string GetValueAsString(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var value = this.GetValueAsObject(command, options);
            return value != null && !string.IsNullOrEmpty(value.ToString()) ? value.ToString() : string.Empty;
        }

        /// <summary>
        /// No row or a NULL gives DateTime.MinValue. A value equal to the fixed date built below is
        /// also mapped to DateTime.MinValue, so callers see one empty marker for all these cases.
        /// </summary>
        public DateTime GetValueAsDateTime(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var value = this.GetValueAsObject(commandText, options);
            if (value == null || string.IsNullOrEmpty(value.ToString()))
            {
                return DateTime.MinValue;
            }
            // Convert.ToDateTime returns a DateTime value as it is and parses text with invariant
            // rules.
            var returnValue = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
            if (returnValue == new DateTime(1899, 12, 30))
            {
                returnValue = DateTime.MinValue;
            }
            return returnValue;
        }

        /// <summary>
        /// Twin that takes a command, with the same two mappings to DateTime.MinValue.
        /// </summary>
        public DateTime GetValueAsDateTime(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var value = this.GetValueAsObject(command, options);
            if (value == null || string.IsNullOrEmpty(value.ToString()))
            {
                return DateTime.MinValue;
            }
            var returnValue = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
            if (returnValue == new DateTime(1899, 12, 30))
            {
                returnValue = DateTime.MinValue;
            }
            return returnValue;
        }

        /// <summary>
        /// True only when the scalar's text upper-cases to exactly Y. Both y and Y give true, while
        /// N, 1, true or an empty result give false.
        /// </summary>
        public bool GetValueAsBoolean(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var value = this.GetValueAsObject(commandText, options);
            return value != null && !string.IsNullOrEmpty(value.ToString()) && value.ToString().ToUpperInvariant() == "Y";
        }

        /// <summary>
        /// Twin that takes a command, with the same Y-only rule.
        /// </summary>
        public bool GetValueAsBoolean(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var value = this.GetValueAsObject(command, options);
            return value != null && !string.IsNullOrEmpty(value.ToString()) && value.ToString().ToUpperInvariant() == "Y";
        }

        /// <summary>
        /// Runs a statement without reading results. It runs inside the active transaction when
        /// there is one, otherwise on a connection opened and disposed within this call.
        /// </summary>
        public void ExecuteCommand(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            if (_transaction != null)
            {
                if (this.GetConversionOption(options) == QueryConversion.ConvertMsSqlToHana)
                {
                    commandText = ConvertSqlToHanaQuery(commandText);
                }
                // The transaction's connection is already open, so no Open call is made here.
                using (var command = new OdbcCommand(commandText, _transaction.Connection, _transaction) { CommandTimeout = this.CommandTimeout })
                {
                    command.ExecuteNonQuery();
                }
            }
            else
            {
                using (var connection = new OdbcConnection(_connectionString))
                {
                    if (this.GetConversionOption(options) == QueryConversion.ConvertMsSqlToHana)
                    {
                        commandText = ConvertSqlToHanaQuery(commandText);
                    }
                    using (var command = new OdbcCommand(commandText, connection) { CommandTimeout = this.CommandTimeout })
                    {
                        connection.Open();
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Twin that takes a command. When conversion applies, the translation overwrites the
        /// caller's command text, and the parameters are then inlined.
        /// </summary>
        public void ExecuteCommand(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            if (_transaction != null)
            {
                if (this.GetConversionOption(options) == QueryConversion.ConvertMsSqlToHana)
                {
                    command.CommandText = ConvertSqlToHanaQuery(command.CommandText);
                }
                using (var odbcCommand = ConvertDataLayerCommandToCommandText(command, _transaction.Connection))
                {
                    odbcCommand.CommandTimeout = this.CommandTimeout;
                    odbcCommand.Transaction = _transaction;
                    odbcCommand.ExecuteNonQuery();
                }
            }
            else
            {
                using (var connection = new OdbcConnection(_connectionString))
                {
                    if (this.GetConversionOption(options) == QueryConversion.ConvertMsSqlToHana)
                    {
                        command.CommandText = ConvertSqlToHanaQuery(command.CommandText);
                    }
                    using (var odbcCommand = ConvertDataLayerCommandToCommandText(command, connection))
                    {
                        odbcCommand.CommandTimeout = this.CommandTimeout;
                        connection.Open();
                        odbcCommand.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Returns an open reader that the caller must close. Outside a transaction the reader owns
        /// its new connection through CommandBehavior.CloseConnection, so closing the reader closes
        /// the connection. Inside a transaction, Default behavior leaves the shared transaction
        /// connection open for later calls.
        /// </summary>
        public IDataLayerReader GetRecords(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            //NOTE for now we aren't using 'using' for this.. if we did it would close the reader I think..
            var connection = _transaction != null ? _transaction.Connection : new OdbcConnection(_connectionString);
            if (this.GetConversionOption(options) == QueryConversion.ConvertMsSqlToHana)
            {
                commandText = ConvertSqlToHanaQuery(commandText);
            }
            var command = new OdbcCommand(commandText, connection) { CommandTimeout = this.CommandTimeout };
            var commandBehavior = CommandBehavior.CloseConnection;
            if (_transaction != null)
            {
                command.Transaction = _transaction;
                commandBehavior = CommandBehavior.Default;
            }
            else
            {
                // The per-call connection is opened only here; the transaction's connection is
                // already open.
                connection.Open();
            }

            try
            {
                return new HanaDataLayerReader(command.ExecuteReader(commandBehavior));
            }
            catch (Exception)
            {
                // If execution fails, no reader exists to close the per-call connection, so it is
                // closed here. Errors while closing are swallowed, so the caller sees the original
                // exception. The transaction's connection is left alone so the transaction can
                // still be rolled back.
                try
                {
                    if (_transaction == null)
                    {
                        connection.Close();
                    }
                }
                catch {}
                throw;
            }
        }

        /// <summary>
        /// Twin that takes a command. Parameters are inlined before the connection is opened, so a
        /// bad parameter throws before any connection is opened.
        /// </summary>
        public IDataLayerReader GetRecords(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            //NOTE for now we aren't using 'using' for this.. if we did it would close the reader I think..
            var connection = _transaction != null ? _transaction.Connection : new OdbcConnection(_connectionString);
            if (this.GetConversionOption(options) == QueryConversion.ConvertMsSqlToHana)
            {
                command.CommandText = ConvertSqlToHanaQuery(command.CommandText);
            }
            var commandBehavior = CommandBehavior.CloseConnection;
            var odbcCommand = ConvertDataLayerCommandToCommandText(command, connection);
            odbcCommand.CommandTimeout = this.CommandTimeout;
            if (_transaction != null)
            {
                odbcCommand.Transaction = _transaction;
                commandBehavior = CommandBehavior.Default;
            }
            else
            {
                connection.Open();
            }

            try
            {
                return new HanaDataLayerReader(odbcCommand.ExecuteReader(commandBehavior));
            }
            catch (Exception)
            {
                try
                {
                    if (_transaction == null)
                    {
                        connection.Close();
                    }
                }
                catch {}
                throw;
            }
        }

        /// <summary>
        /// Loads every row of T's table, since a null where condition adds no filter.
        /// </summary>
        public List<T> ObjectGeneratorGetRecords<T>() where T : IB1Object, new()
        {
            return this.ObjectGeneratorGetRecords<T>(null);
        }

        /// <summary>
        /// Builds T objects from the table named by T's class attribute. Header rows are read first
        /// into results. Each is keyed by the upper-cased value of the first sub-table map's header
        /// match column, or by a fresh GUID when T has no sub-tables. Each sub-table's lines are
        /// then loaded and attached by that key. whereCondition is appended verbatim after the FROM
        /// clause, so it must carry its own WHERE keyword, and the SQL skips the T-SQL translation.
        /// </summary>
        public List<T> ObjectGeneratorGetRecords<T>(string whereCondition) where T : IB1Object, new()
        {
            var results = new Dictionary<string, object>();
            var b1Object = new T();
            if (b1Object == null)
            {
                throw new Exception("T does not have the correct interface implementation");
            }
            // The Uid from T's class attribute names the table for the FROM clause and qualifies
            // every column.
            var b1ClassIdentifierInformation = ObjectGeneratorHelper.GetInformationFromClassAttribute(b1Object.GetType(),B1ClassIdentifierType.Table);
            var headerFieldPropertyMap = ObjectGeneratorHelper.GetB1PropertyIdentiferMap(b1Object.GetType(),B1PropertyIdentifierType.Field,false);
            // Sub-table maps list the collection properties that the lines step fills; sub-object
            // maps list properties that are read from the header row itself.
            var subTablePropertyMap = ObjectGeneratorHelper.GetB1PropertySubTableMap(b1Object.GetType());
            var subObjectMaps = ObjectGeneratorHelper.GetB1PropertySubObjectMap(b1Object.GetType());
            // With no mapped field and no sub-object, no header query runs and an empty list is
            // returned.
            if (headerFieldPropertyMap.Count > 0 || subObjectMaps.Count > 0)
            {
                var sql = BuildHeaderHanaSql(whereCondition, headerFieldPropertyMap, b1ClassIdentifierInformation,subObjectMaps);
                MapHeaderIntoRecords(typeof(T), sql.ToString(), headerFieldPropertyMap, subTablePropertyMap, results, subObjectMaps);
            }
            // Lines are fetched only when headers exist, which also keeps BuildLineHanaSql from
            // producing an empty IN list.
            if (subTablePropertyMap.Count > 0 && results.Count > 0)
            {
                CollectSubTableData(subTablePropertyMap, results);
            }
            // Objects come back in the dictionary's enumeration order.
            return results.Values.Select(x =>(T) x).ToList();
        }

        /// <summary>
        /// Variant whose where condition refers to parameters. The parameters are copied by type
        /// into a new DataLayerCommand, and the text that command's
        /// CommandTextWithParameterDeclaration yields is what gets executed. The parameters list
        /// must not be null when the header query runs.
        /// </summary>
        public List<T> ObjectGeneratorGetRecords<T>(string whereCondition, List<IDataLayerCommandParameter> parameters) where T : IB1Object, new()
        {
            var results = new Dictionary<string, object>();
            var b1Object = new T();
            if (b1Object == null)
            {
                throw new Exception("T does not have the correct interface implementation");
            }
            var b1ClassIdentifierInformation = ObjectGeneratorHelper.GetInformationFromClassAttribute(b1Object.GetType(), B1ClassIdentifierType.Table);
            var headerFieldPropertyMap = ObjectGeneratorHelper.GetB1PropertyIdentiferMap(b1Object.GetType(), B1PropertyIdentifierType.Field, false);
            var subTablePropertyMap = ObjectGeneratorHelper.GetB1PropertySubTableMap(b1Object.GetType());
            var subObjectMaps = ObjectGeneratorHelper.GetB1PropertySubObjectMap(b1Object.GetType());
            if (headerFieldPropertyMap.Count > 0 || subObjectMaps.Count > 0)
            {
                var command = new DataLayerCommand(BuildHeaderHanaSql(whereCondition, headerFieldPropertyMap, b1ClassIdentifierInformation,subObjectMaps).ToString());
                foreach (var parameter in parameters)
                {
                    switch (parameter.ParameterType)
                    {
                        case DataLayerCommandParameterType.String:
                            command.AddParameter(parameter.Name, (string)parameter.Value);
                            break;
                        case DataLayerCommandParameterType.Integer:
                            command.AddParameter(parameter.Name, (int)parameter.Value);
                            break;
                        case DataLayerCommandParameterType.Double:
                            command.AddParameter(parameter.Name, (double)parameter.Value);
                            break;
                        case DataLayerCommandParameterType.Decimal:
                            command.AddParameter(parameter.Name, (decimal)parameter.Value);
                            break;
                        case DataLayerCommandParameterType.DateTime:
                            // DateTime parameters are always added as date-only here, whatever
                            // option the caller's parameter carried.
                            command.AddParameter(parameter.Name, (DateTime)parameter.Value, DateTimeParameterOptions.DateOnly);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }
                MapHeaderIntoRecords(typeof(T), command.CommandTextWithParameterDeclaration, headerFieldPropertyMap, subTablePropertyMap, results, subObjectMaps);
            }
            if (subTablePropertyMap.Count > 0 && results.Count > 0)
            {
                CollectSubTableData(subTablePropertyMap, results);
            }
            return results.Values.Select(x => (T)x).ToList();
        }

        /// <summary>
        /// Runs the caller's own query instead of a generated one. It must return a column for each
        /// mapped Uid, and for sub-tables also the header match column, since values are read by
        /// each mapping's Uid. No class attribute is read for the header here, but the lines
        /// queries still use each sub-table map's own table.
        /// </summary>
        public List<T> ObjectGeneratorGetRecordsFromQuery<T>(string commandText) where T : IB1Object, new() 
        { 
            var results = new Dictionary<string, object>();
            var b1Object = new T();
            if (b1Object == null)
            {
                throw new Exception("T does not have the correct interface implementation");
            }

            var headerFieldPropertyMap = ObjectGeneratorHelper.GetB1PropertyIdentiferMap(b1Object.GetType(), B1PropertyIdentifierType.Field, false);
            var subTablePropertyMap = ObjectGeneratorHelper.GetB1PropertySubTableMap(b1Object.GetType());
            var subObjectMaps = ObjectGeneratorHelper.GetB1PropertySubObjectMap(b1Object.GetType());
            if (headerFieldPropertyMap.Count > 0 || subObjectMaps.Count > 0)
            {
                MapHeaderIntoRecords(typeof(T), commandText, headerFieldPropertyMap, subTablePropertyMap, results, subObjectMaps);
            }
            if (subTablePropertyMap.Count > 0 && results.Count > 0)
            {
                CollectSubTableData(subTablePropertyMap, results);
            }
            return results.Values.Select(x => (T)x).ToList();
        }

        /// <summary>
        /// Returns a record wrapping a reader opened with SingleRow. The reader is already moved
        /// onto the first row when there is one; with no rows it stays before any row. The caller
        /// closes the reader, which closes a per-call connection as with GetRecords.
        /// </summary>
        public IDataLayerRecord GetRecord(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            //NOTE for now we aren't using 'using' for this.. if we did it would close the reader I think..
            var connection = _transaction != null ? _transaction.Connection : new OdbcConnection(_connectionString);
            if (this.GetConversionOption(options) == QueryConversion.ConvertMsSqlToHana)
            {
                commandText = ConvertSqlToHanaQuery(commandText);
            }
            var commandBehavior = CommandBehavior.CloseConnection;
            var command = new OdbcCommand(commandText, connection) { CommandTimeout = this.CommandTimeout };
            if (_transaction != null)
            {
                command.Transaction = _transaction;
                commandBehavior = CommandBehavior.Default;
            }
            else
            {
                connection.Open();
            }

            try
            {
                // SingleRow is combined with the ownership behavior chosen above, so the
                // transaction rule still decides whether the connection closes with the reader.
                var reader = command.ExecuteReader(commandBehavior | CommandBehavior.SingleRow);
                if (reader.HasRows)
                {
                    reader.Read();
                }
                return new HanaDataLayerRecord(reader);
            }
            catch (Exception)
            {
                try
                {
                    if (_transaction == null)
                    {
                        connection.Close();
                    }
                }
                catch { }
                throw;
            }
        }

        /// <summary>
        /// Twin that takes a command. Parameters are inlined before the connection opens, and the
        /// reader ownership follows the same rule.
        /// </summary>
        public IDataLayerRecord GetRecord(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            //NOTE for now we aren't using 'using' for this.. if we did it would close the reader I think..
            var connection = _transaction != null ? _transaction.Connection : new OdbcConnection(_connectionString);
            if (this.GetConversionOption(options) == QueryConversion.ConvertMsSqlToHana)
            {
                command.CommandText = ConvertSqlToHanaQuery(command.CommandText);
            }
            var commandBehavior = CommandBehavior.CloseConnection;
            var odbcCommand = ConvertDataLayerCommandToCommandText(command, connection);
            odbcCommand.CommandTimeout = this.CommandTimeout;
            if (_transaction != null)
            {
                odbcCommand.Transaction = _transaction;
                commandBehavior = CommandBehavior.Default;
            }
            else
            {
                connection.Open();
            }

            try
            {
                var reader = odbcCommand.ExecuteReader(commandBehavior | CommandBehavior.SingleRow);
                if (reader.HasRows)
                {
                    reader.Read();
                }
                return new HanaDataLayerRecord(reader);
            }
            catch (Exception)
            {
                try
                {
                    if (_transaction == null)
                    {
                        connection.Close();
                    }
                }
                catch { }
                throw;
            }
        }

        /// <summary>
        /// Runs the header query and hands the reader to MapHeaderIntoRecordsRead. Inside a
        /// transaction the shared connection is used and left open. Otherwise a connection is
        /// opened for this query and disposed by the using blocks.
        /// </summary>
        internal void MapHeaderIntoRecords(Type type, string sql, List<ObjectGeneratorHelper.PropertyMap> fieldPropertyMap, List<ObjectGeneratorHelper.SubTablePropertyMap> subTablePropertyMap, Dictionary<string, object> results, List<ObjectGeneratorHelper.SubObjectMap> subObjectMaps)
        {
            var behavior = CommandBehavior.CloseConnection;
            if (_transaction != null)
            {
                behavior = CommandBehavior.Default;
                using (var hanaCommand = new OdbcCommand(sql, _transaction.Connection, _transaction) { CommandTimeout = this.CommandTimeout })
                {
                    var reader = hanaCommand.ExecuteReader(behavior);
                    try
                    {
                        this.MapHeaderIntoRecordsRead(type, fieldPropertyMap, subTablePropertyMap, results, reader, subObjectMaps);
                    }
                    finally
                    {
                        reader.Close();
                    }
                }
            }
            else
            {
                using (var hanaConnection = new OdbcConnection(_connectionString))
                using (var hanaCommand = new OdbcCommand(sql, hanaConnection) { CommandTimeout = this.CommandTimeout })
                {
                    hanaConnection.Open();
                    // The reader is closed in finally, so the connection is released even when
                    // mapping a row throws.
                    var reader = hanaCommand.ExecuteReader(behavior);
                    try
                    {
                        this.MapHeaderIntoRecordsRead(type, fieldPropertyMap, subTablePropertyMap, results, reader, subObjectMaps);
                    }
                    finally
                    {
                        reader.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Creates one object per row with its parameterless constructor and fills its mapped
        /// fields. Each sub-object property gets a new instance filled from the same row; this
        /// works because BuildHeaderHanaSql requires sub-objects to share the header table.
        /// Sub-table collection properties are reset to empty instances so the lines step can add
        /// to them. Two rows whose match values are equal after upper-casing, such as ab and AB,
        /// make Add throw ArgumentException.
        /// </summary>
        internal void MapHeaderIntoRecordsRead(Type type, List<ObjectGeneratorHelper.PropertyMap> fieldPropertyMap, List<ObjectGeneratorHelper.SubTablePropertyMap> subTablePropertyMap, Dictionary<string, object> results, OdbcDataReader reader, List<ObjectGeneratorHelper.SubObjectMap> subObjectMaps)
        {
            while (reader.Read())
            {
                var @object = Activator.CreateInstance(type);
                // Only the first sub-table map's header match column supplies the key, so every
                // sub-table is matched against that one value.
                var headerProperyVlaue = this.GetValues(reader, @object, fieldPropertyMap, subTablePropertyMap.Count > 0 ? subTablePropertyMap[0].HeaderPropertyUidToMatch : null);
               
                foreach (var subObjectMap in subObjectMaps)
                {
                    var subObjectType = subObjectMap.PropertyInfo.PropertyType;
                    var subObject = Activator.CreateInstance(subObjectType);
                    subObjectMap.PropertyInfo.SetValue(@object, subObject,null);
                    var subObjectPropertyMap = ObjectGeneratorHelper.GetB1PropertyIdentiferMap(subObject.GetType(), B1PropertyIdentifierType.Field, false);
                    this.GetValues(reader, subObject, subObjectPropertyMap, subTablePropertyMap.Count > 0 ? subTablePropertyMap[0].HeaderPropertyUidToMatch : null);
                }
                
                this.InstantiateSubLinesProperties(@object, subTablePropertyMap);
                // Keys are upper-cased here and in the lines lookup, so header and line matching
                // ignores case.
                results.Add(headerProperyVlaue.ToUpperInvariant(), @object);
            }
        }

        /// <summary>
        /// Assigns a new instance of each sub-table property's type, replacing whatever the
        /// object's constructor set, so the lines step always finds an empty collection to add to.
        /// </summary>
        internal void InstantiateSubLinesProperties(object objectToApplyDataTo, ICollection<ObjectGeneratorHelper.SubTablePropertyMap> subTablePropertyMap)
        {
            if (subTablePropertyMap.Count == 0)
            {
                return;
            }
            foreach (var subTableProperty in subTablePropertyMap)
            {
                subTableProperty.PropertyInfo.SetValue(objectToApplyDataTo, Activator.CreateInstance(subTableProperty.PropertyInfo.PropertyType), null);
            }
        }

        /// <summary>
        /// Reads each mapped column of the current row into the object's property by value type and
        /// returns the key for the results dictionary. The key defaults to a new GUID, so objects
        /// without a match column never collide. When headerPropertyUid names one of the mapped
        /// columns, compared case-insensitively, that column's string or integer value becomes the
        /// key. A match column of any other type throws, and an unknown value type throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private string GetValues(OdbcDataReader reader, object @object, IEnumerable<ObjectGeneratorHelper.PropertyMap> propertyMap, string headerPropertyUid)
        {
            var returnValue = Guid.NewGuid().ToString();
            foreach (var propertyMapping in propertyMap)
            {
                var valueType = propertyMapping.ValueType;
                switch (valueType)
                {
                    case B1ValueType.String:
                    case B1ValueType.Object:
                        // Object properties are read as text as well.
                        var value = new HanaDataLayerReaderRow(reader).GetValueAsString(propertyMapping.PropertyIdentifier.Uid);
                        propertyMapping.PropertyInfo.SetValue(@object, value, null);
                        if (headerPropertyUid != null && headerPropertyUid.ToUpperInvariant() == propertyMapping.PropertyIdentifier.Uid.ToUpperInvariant())
                        {
                            returnValue = value;
                        }
                        break;
                    case B1ValueType.Integer:
                    case B1ValueType.Enum:
                    case B1ValueType.NullableInteger:
                        // Enum and nullable integer properties receive the plain integer read from
                        // the column.
                        var intValue = new HanaDataLayerReaderRow(reader).GetValueAsInteger(propertyMapping.PropertyIdentifier.Uid);
                        propertyMapping.PropertyInfo.SetValue(@object,intValue, null);
                        if (headerPropertyUid != null && headerPropertyUid.ToUpperInvariant() == propertyMapping.PropertyIdentifier.Uid.ToUpperInvariant())
                        {
                            // Integer keys use invariant digits, so 17 becomes "17".
                            returnValue = intValue.ToString(CultureInfo.InvariantCulture);
                        }
                        break;
                    case B1ValueType.Double:
                    case B1ValueType.NullableDouble:
                        // Nullable double properties are set from the plain double that the row
                        // helper returns.
                        var dblValue = new HanaDataLayerReaderRow(reader).GetValueAsDouble(propertyMapping.PropertyIdentifier.Uid);
                        propertyMapping.PropertyInfo.SetValue(@object,dblValue, null);
                        if (headerPropertyUid != null && headerPropertyUid.ToUpperInvariant() == propertyMapping.PropertyIdentifier.Uid.ToUpperInvariant())
                        {
                            throw new Exception("HeaderProperty was of an unsupported property type (Only string, int and enum are supported)");
                        }
                        break;
                    case B1ValueType.Decimal:
                    case B1ValueType.NullableDecimal:
                        var decmalValue = new HanaDataLayerReaderRow(reader).GetValueAsDecimal(propertyMapping.PropertyIdentifier.Uid);
                        propertyMapping.PropertyInfo.SetValue(@object,decmalValue, null);
                        if (headerPropertyUid != null && headerPropertyUid.ToUpperInvariant() == propertyMapping.PropertyIdentifier.Uid.ToUpperInvariant())
                        {
                            throw new Exception("HeaderProperty was of an unsupported property type (Only string, int and enum are supported)");
                        }
                        break;
                    case B1ValueType.DateTime:
                    case B1ValueType.NullableDateTime:
                        var dateTimeValue = new HanaDataLayerReaderRow(reader).GetValueAsDateTime(propertyMapping.PropertyIdentifier.Uid);
                        propertyMapping.PropertyInfo.SetValue(@object,dateTimeValue, null);
                        if (headerPropertyUid != null && headerPropertyUid.ToUpperInvariant() == propertyMapping.PropertyIdentifier.Uid.ToUpperInvariant())
                        {
                            throw new Exception("HeaderProperty was of an unsupported property type (Only string, int and enum are supported)");
                        }
                        break;
                    case B1ValueType.Boolean:
                    case B1ValueType.NullableBoolean:
                        var boolValue = new HanaDataLayerReaderRow(reader).GetValueAsBoolean(propertyMapping.PropertyIdentifier.Uid);
                        propertyMapping.PropertyInfo.SetValue(@object,boolValue, null);
                        if (headerPropertyUid != null && headerPropertyUid.ToUpperInvariant() == propertyMapping.PropertyIdentifier.Uid.ToUpperInvariant())
                        {
                            throw new Exception("HeaderProperty was of an unsupported property type (Only string, int and enum are supported)");
                        }
                        break;
                    case B1ValueType.B1Time:
                        // The time text is left-padded to four digits before B1Time is built, so
                        // 930 becomes 0930 and 5 becomes 0005.
                        var timeAsString = new HanaDataLayerReaderRow(reader).GetValueAsString(propertyMapping.PropertyIdentifier.Uid).PadLeft(4,'0');
                        var b1Time = new Businesslogic.B1Time(timeAsString);
                        propertyMapping.PropertyInfo.SetValue(@object, b1Time, null);
                        if (headerPropertyUid != null && headerPropertyUid.ToUpperInvariant() == propertyMapping.PropertyIdentifier.Uid.ToUpperInvariant())
                        {
                            throw new Exception("HeaderProperty was of an unsupported property type (Only string, int and enum are supported)");
                        }
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
            return returnValue;
        }

        /// <summary>
        /// For each sub-table collection property, takes the element type from its first generic
        /// argument, so List&lt;Line&gt; gives Line. It builds the lines query restricted to the
        /// loaded header keys and adds each line to its header. Element types with no mapped field
        /// and no sub-object are skipped.
        /// </summary>
        internal void CollectSubTableData(IEnumerable<ObjectGeneratorHelper.SubTablePropertyMap> subTablePropertyMap, Dictionary<string, object> results)
        {
            foreach (var propertyMap in subTablePropertyMap)
            {
                var genericArgumentType = propertyMap.PropertyInfo.PropertyType.GetGenericArguments()[0];
                var subFieldPropertyMap = ObjectGeneratorHelper.GetB1PropertyIdentiferMap(genericArgumentType, B1PropertyIdentifierType.Field, false);
                var subObjectMaps = ObjectGeneratorHelper.GetB1PropertySubObjectMap(genericArgumentType);
                if (subFieldPropertyMap.Count == 0 && subObjectMaps.Count == 0)
                {
                    continue;
                }
                var sql = this.BuildLineHanaSql(results, subFieldPropertyMap, propertyMap, subObjectMaps);
                this.MapLinesIntoRecords(results, sql, genericArgumentType, subFieldPropertyMap, propertyMap, subObjectMaps);
            }
        }

        /// <summary>
        /// Runs one lines query on the transaction's connection or on a per-call connection,
        /// following the same rule as MapHeaderIntoRecords, and passes the reader on for mapping.
        /// </summary>
        private void MapLinesIntoRecords<T>(Dictionary<string, T> results, StringBuilder sqlLines, Type genericArgumentType, List<ObjectGeneratorHelper.PropertyMap> linesFieldPropertyMap, ObjectGeneratorHelper.SubTablePropertyMap subTableMap, List<ObjectGeneratorHelper.SubObjectMap> subObjectMaps)
        {
            var behavior = CommandBehavior.CloseConnection;
            if (_transaction != null)
            {
                behavior = CommandBehavior.Default;
                using (var hanaCommand = new OdbcCommand(sqlLines.ToString(), _transaction.Connection, _transaction) { CommandTimeout = this.CommandTimeout })
                {
                    var reader = hanaCommand.ExecuteReader(behavior);
                    try
                    {
                        this.MapLinesIntoRecordsRead(results, genericArgumentType, linesFieldPropertyMap, subTableMap, reader, subObjectMaps);
                    }
                    finally
                    {
                        reader.Close();
                    }
                }
            }
            else
            {
                using (var hanaConnection = new OdbcConnection(_connectionString))
                using (var hanaCommand = new OdbcCommand(sqlLines.ToString(), hanaConnection) { CommandTimeout = this.CommandTimeout })
                {
                    hanaConnection.Open();
                    var reader = hanaCommand.ExecuteReader(behavior);
                    try
                    {
                        this.MapLinesIntoRecordsRead(results, genericArgumentType, linesFieldPropertyMap, subTableMap, reader, subObjectMaps);
                    }
                    finally
                    {
                        reader.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Creates one element per line row and fills it and its sub-objects from that row. It then
        /// appends the element to the matching header's collection through an Add method found by
        /// reflection. The match value comes from LinesPropertyUidToMatch and is upper-cased to
        /// find the header.
        /// </summary>
        private void MapLinesIntoRecordsRead<T>(Dictionary<string, T> results, Type genericArgumentType, List<ObjectGeneratorHelper.PropertyMap> linesFieldPropertyMap, ObjectGeneratorHelper.SubTablePropertyMap subTableMap, OdbcDataReader reader, List<ObjectGeneratorHelper.SubObjectMap> subObjectMaps)
        {
            while (reader.Read())
            {
                var @object = Activator.CreateInstance(genericArgumentType);
                var matchColumnValue = this.GetValues(reader, @object, linesFieldPropertyMap, subTableMap.LinesPropertyUidToMatch);
                foreach (var subObjectMap in subObjectMaps)
                {
                    var subObjectValue = Activator.CreateInstance(subObjectMap.PropertyInfo.PropertyType);
                    subObjectMap.PropertyInfo.SetValue(@object, subObjectValue, null);
                    var subObjectPropertyMap = ObjectGeneratorHelper.GetB1PropertyIdentiferMap(subObjectValue.GetType(), B1PropertyIdentifierType.Field, false);
                    this.GetValues(reader, subObjectValue, subObjectPropertyMap, subTableMap.LinesPropertyUidToMatch);
                }

                // A line whose upper-cased match value has no header stops the whole load with an
                // exception.
                if (!results.ContainsKey(matchColumnValue.ToUpperInvariant()))
                {
                    throw new Exception("Could not map lines data as header result did not contain key: " + matchColumnValue);
                }
                // The collection read here was created by InstantiateSubLinesProperties during the
                // header pass.
                var subObject = subTableMap.PropertyInfo.GetValue(results[matchColumnValue.ToUpperInvariant()], null);
                subTableMap.PropertyInfo.PropertyType.GetMethod("Add").Invoke(subObject, new[] { @object });
            }
        }

        /// <summary>
        /// Builds a SELECT with each mapped field qualified by the table Uid, then the same for
        /// every sub-object's fields, then FROM and the raw where condition. For a table T with
        /// fields A and B the text is SELECT "T"."A", "T"."B"  FROM "T" followed by the condition.
        /// </summary>
        internal StringBuilder BuildHeaderHanaSql(string whereCondition, IEnumerable<ObjectGeneratorHelper.PropertyMap> fieldPropertyMap, ObjectGeneratorHelper.B1ClassIdentiferInformation b1ClassIdentifierInformation, List<ObjectGeneratorHelper.SubObjectMap> subObjectMaps)
        {
            var sql = new StringBuilder();
            sql.AppendFormat("SELECT ");
            foreach (var mapping in fieldPropertyMap)
            {
                sql.AppendFormat("\"{0}\".", b1ClassIdentifierInformation.Uid);
                sql.AppendFormat("\"{0}\", ", mapping.PropertyIdentifier.Uid);
            }
            foreach (var subObjectMap in subObjectMaps)
            {
                object subObject;
                try
                {
                    // Sub-object types need a parameterless constructor; the instance is used only
                    // to read its attributes.
                    subObject = Activator.CreateInstance(subObjectMap.PropertyInfo.PropertyType);
                }
                catch (Exception exception)
                {
                    throw new Exception(string.Format("Could create instance of subObject {0} as it is missing a parameterless constructor", subObjectMap.PropertyInfo), exception);
                }
                var subB1ClassIdentifierInformaion = ObjectGeneratorHelper.GetInformationFromClassAttribute(subObject.GetType(), B1ClassIdentifierType.Table);
                // Sub-objects are read from the header row itself, so their class must name the
                // same table; a different table throws.
                if (b1ClassIdentifierInformation.Uid != subB1ClassIdentifierInformaion.Uid)
                {
                    throw new Exception(string.Format("Found subObject: {0} but it's table identified '{1}' is not the same as the header table identifier '{2}'. This is a requirment of sub-objects",subObjectMap.PropertyInfo,subB1ClassIdentifierInformaion.Uid, b1ClassIdentifierInformation.Uid));
                }
                var subPropertyMapping = ObjectGeneratorHelper.GetB1PropertyIdentiferMap(subObject.GetType(), B1PropertyIdentifierType.Field, false);
                foreach (var mapping in subPropertyMapping)
                {
                    sql.AppendFormat("\"{0}\".", b1ClassIdentifierInformation.Uid);
                    sql.AppendFormat("\"{0}\", ", mapping.PropertyIdentifier.Uid);
                }
            }
            // without this the sql syntax would be broken..
            sql.Remove(sql.Length - 2, 1);
            sql.AppendFormat(" FROM \"{0}\" ", b1ClassIdentifierInformation.Uid);
            if (!string.IsNullOrEmpty(whereCondition))
            {
                // Appended with no separator or keyword, right after the trailing space of the
                // FROM clause.
                sql.Append(whereCondition);
            }
            return sql;
        }

        /// <summary>
        /// Builds the lines SELECT the same way against the sub-table's Uid. It then adds a WHERE
        /// clause that keeps only lines whose upper-cased match column is one of the header keys.
        /// </summary>
        internal StringBuilder BuildLineHanaSql<T>(Dictionary<string, T> results, IEnumerable<ObjectGeneratorHelper.PropertyMap> linesFieldPropertyMap, ObjectGeneratorHelper.SubTablePropertyMap subTableMap, List<ObjectGeneratorHelper.SubObjectMap> subObjectMaps)
        {
            var sql = new StringBuilder();
            sql.AppendFormat("SELECT ");
            foreach (var mapping in linesFieldPropertyMap)
            {
                sql.AppendFormat("\"{0}\".", subTableMap.Uid);
                sql.AppendFormat("\"{0}\", ", mapping.PropertyIdentifier.Uid);
            }
            foreach (var subObjectMap in subObjectMaps)
            {
                object subObject;
                try
                {
                    subObject = Activator.CreateInstance(subObjectMap.PropertyInfo.PropertyType);
                }
                catch (Exception exception)
                {
                    throw new Exception(string.Format("Could create instance of subObject {0} as it is missing a parameterless constructor", subObjectMap.PropertyInfo), exception);
                }
                var subB1ClassIdentifierInformaion = ObjectGeneratorHelper.GetInformationFromClassAttribute(subObject.GetType(), B1ClassIdentifierType.Table);
                // Sub-objects of a line must name the sub-table itself, since they are read from
                // the same line row.
                if (subTableMap.Uid != subB1ClassIdentifierInformaion.Uid)
                {
                    throw new Exception(string.Format("Found subObject: {0} but it's table identified '{1}' is not the same as the header table identifier '{2}'. This is a requirment of sub-objects", subObjectMap.PropertyInfo, subB1ClassIdentifierInformaion.Uid, subTableMap.Uid));
                }
                var subPropertyMapping = ObjectGeneratorHelper.GetB1PropertyIdentiferMap(subObject.GetType(), B1PropertyIdentifierType.Field, false);
                foreach (var mapping in subPropertyMapping)
                {
                    sql.AppendFormat("\"{0}\".", subTableMap.Uid);
                    sql.AppendFormat("\"{0}\", ", mapping.PropertyIdentifier.Uid);
                }
            }
            // without this the sql syntax would be broken..
            sql.Remove(sql.Length - 2, 1);
            sql.AppendFormat(" FROM \"{0}\" ", subTableMap.Uid);

            // Restricts lines to the loaded headers. Each key becomes an N'...' literal with
            // quotes doubled, for example N'A1',N'B2'. Because the keys are the upper-cased header
            // values, the lines column is upper-cased too.
            var resultKeys = string.Join(",", results.Keys.Select(x => string.Format("N'{0}'", x.Replace("'", "''"))).ToArray());
            sql.AppendFormat(" WHERE UPPER(\"{0}\".\"{1}\") IN ({2})", subTableMap.Uid, subTableMap.LinesPropertyUidToMatch, resultKeys);
            return sql;
        }

        /// <summary>
        /// Reports a fixed HANA version marker without querying the server.
        /// </summary>
        public DatabaseVersionInformation GetDatabaseVersionInformation()
        {
            return new DatabaseVersionInformation(DatabaseVersion.Hana);
        }

        /// <summary>
        /// Always true for this provider.
        /// </summary>
        public bool IsHanaConnection
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Each read creates a new mapper bound to this provider.
        /// </summary>
        public IQueryMapper QueryMapper { get
        {
            return new HanaDataLayerQueryMapper(this);
        }
        }
    }
}
