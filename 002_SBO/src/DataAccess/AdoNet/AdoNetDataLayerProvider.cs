/*
 * Runs SQL Server statements for the add-on and turns their results into typed values, lists,
 * readers or filled business objects. Each call either opens its own short-lived connection or,
 * after BeginTransaction, reuses the one connection and transaction held in _transactionContext
 * until CommitTransaction or RollbackTransaction clears it. Every execution path first raises
 * DataLayerInstance.OnSqlToBeExecuted with the statement text and then checks that a held
 * transaction is still alive. Object loading reads attribute maps from ObjectGeneratorHelper and
 * fills one header object per row into a dictionary keyed by an upper-cased key value. It then
 * runs one query per child line table and appends each line to the header with the matching key.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using SBO.Businesslogic;

namespace SBO.DataAccess.AdoNet
{
    /// <summary>
    /// Implements IDataLayerProvider over System.Data.SqlClient. Each instance holds its own
    /// transaction state, so calls that must share one transaction have to go through the same
    /// instance.
    /// </summary>
    public class AdoNetDataLayerProvider : IDataLayerProvider
    {
        /// <summary>
        /// The final connection string, possibly with an Application Name appended. It is used for
        /// every private connection and for the connection that BeginTransaction opens.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// Null when no transaction is open. Otherwise it holds the open connection and its
        /// SqlTransaction, which every method here reuses. Only BeginTransaction sets it, and only
        /// CommitTransaction or RollbackTransaction clears it.
        /// </summary>
        private AdoSqlTransactionContext _transactionContext;

        public AdoNetDataLayerProvider(string connectionString)
        {
            _connectionString = connectionString;

            // Both sides are lower-cased, so an existing application name entry in any casing is
            // left alone. Example: 'Server=s;Database=d' becomes 'Server=s;Database=d;Application
            // Name="<process name>"'.
            if (!_connectionString.ToLowerInvariant().Contains("Application Name".ToLowerInvariant()))
            {
                // A failure while reading the process name is swallowed. The string may then
                // already end with the added semicolon, which the connection string parser
                // accepts.
                try
                {
                    if (!_connectionString.EndsWith(";"))
                    {
                        _connectionString += ";";
                    }
                    // ReSharper disable once AssignNullToNotNullAttribute
                    _connectionString += "Application Name=\"" + Process.GetCurrentProcess().ProcessName + "\"";
                }
                catch
                {
                    //Ignored
                }
            }

            // UserTable is created last, after _connectionString has its final value, and it
            // receives this provider instance.
            UserTable = new AdoNetDataLayerUserTable(this);
        }

        /// <summary>
        /// Delegates to the string constructor with the value of GetConnectionString, so the
        /// application name rule applies here too.
        /// </summary>
        public AdoNetDataLayerProvider(AdoNetDataLayerProviderConnectionInformation connectionInformation) : this(connectionInformation.GetConnectionString)
        {
        }

        public DataLayerProviderType Type => DataLayerProviderType.AdoNet;

        /// <summary>
        /// SqlTransaction.Connection becomes null once the transaction is committed or rolled back,
        /// including a rollback by the server after an error. This is therefore false both with no
        /// context and with a dead one.
        /// </summary>
        public bool InTransaction => _transactionContext?.Transaction.Connection != null;

        public int GetValueAsInteger(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var value = GetValueAsObject(commandText);
            // ExecuteScalar yields null when there is no row and DBNull.Value for a NULL first
            // cell. DBNull.Value.ToString() is empty, so both cases, and any blank string, come
            // back as 0.
            if (value == null || string.IsNullOrEmpty(value.ToString().Trim()))
            {
                return 0;
            }
            // Convert.ToInt32 rounds fractional numbers to the nearest integer, with ties going to
            // the even one: 2.5 gives 2 and 3.5 gives 4. A non-numeric string throws
            // FormatException.
            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        public int GetValueAsInteger(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var value = GetValueAsObject(command);
            if (value == null || string.IsNullOrEmpty(value.ToString().Trim()))
            {
                return 0;
            }
            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        public double GetValueAsDouble(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var value = GetValueAsObject(commandText);
            if (value == null || string.IsNullOrEmpty(value.ToString().Trim()))
            {
                return 0.0D;
            }
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Goes through the double overload and converts afterwards. A NULL cell gives 0m, and the
        /// result keeps at most the 15 significant digits that Convert.ToDecimal takes from a
        /// double.
        /// </summary>
        public decimal GetValueAsDecimal(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return Convert.ToDecimal(GetValueAsDouble(commandText, options), CultureInfo.InvariantCulture);
        }

        public double GetValueAsDouble(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var value = GetValueAsObject(command);
            if (value == null || string.IsNullOrEmpty(value.ToString().Trim()))
            {
                return 0.0D;
            }
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        public decimal GetValueAsDecimal(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return Convert.ToDecimal(GetValueAsDouble(command, options), CultureInfo.InvariantCulture);
        }

        public string GetValueAsString(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var value = GetValueAsObject(commandText);
            if (value == null || string.IsNullOrEmpty(value.ToString().Trim()))
            {
                return string.Empty;
            }
            return value.ToString().Trim();
        }

        public string GetValueAsString(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var value = GetValueAsObject(command);
            if (value == null || string.IsNullOrEmpty(value.ToString().Trim()))
            {
                return string.Empty;
            }
            return value.ToString().Trim();
        }

        public DateTime GetValueAsDateTime(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var value = GetValueAsObject(commandText);
            // No row, a NULL cell and blank text all map to DateTime.MinValue.
            if (value == null || string.IsNullOrEmpty(value.ToString().Trim()))
            {
                return DateTime.MinValue;
            }
            var toReturn = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
            // A value equal to this fixed sentinel date is also reported as DateTime.MinValue, so
            // callers see a single "no date" value.
            if (toReturn == new DateTime(1899, 12, 30))
            {
                toReturn = DateTime.MinValue;
            }
            return toReturn;
        }

        public DateTime GetValueAsDateTime(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var value = GetValueAsObject(command);
            if (value == null || string.IsNullOrEmpty(value.ToString().Trim()))
            {
                return DateTime.MinValue;
            }
            var toReturn = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
            if (toReturn == new DateTime(1899, 12, 30))
            {
                toReturn = DateTime.MinValue;
            }
            return toReturn;
        }

        public bool GetValueAsBoolean(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var value = GetValueAsObject(commandText);
            // True only when the trimmed value is Y in either case: 'y ' gives true, while 'N',
            // '1', NULL and no row all give false.
            return value != null && !string.IsNullOrEmpty(value.ToString().Trim()) && value.ToString().Trim().ToUpperInvariant() == "Y";
        }

        public bool GetValueAsBoolean(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var value = GetValueAsObject(command);
            return value != null && !string.IsNullOrEmpty(value.ToString().Trim()) && value.ToString().Trim().ToUpperInvariant() == "Y";
        }

        public void ExecuteCommand(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            // The event fires before the transaction check, so listeners also see statements that
            // CheckThatTransactionIsStillValid then refuses.
            DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.AdoNet, commandText, commandText));
            if (_transactionContext != null)
            {
                CheckThatTransactionIsStillValid();
                // SqlClient rejects a command on a connection with a pending local transaction
                // unless the command carries that transaction. The shared connection is left open
                // afterwards.
                using (var command = new SqlCommand(commandText, _transactionContext.Connection, _transactionContext.Transaction) { CommandTimeout = CommandTimeout })
                {
                    command.ExecuteNonQuery();
                }
            }
            else
            {
                // Without a transaction each call opens and disposes its own connection, so work
                // done here cannot be rolled back later.
                using (var connection = new SqlConnection(_connectionString))
                {
                    using (var command = new SqlCommand(commandText, connection) { CommandTimeout = CommandTimeout })
                    {
                        connection.Open();

                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        public void ExecuteCommand(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.AdoNet, command.CommandText, command.CommandText));
            if (_transactionContext != null)
            {
                CheckThatTransactionIsStillValid();
                // ConvertDataLayerCommandToSqlCommand sets neither the transaction nor the
                // timeout, so both are assigned here before execution.
                using (var cmdCreated = ConvertDataLayerCommandToSqlCommand(command, _transactionContext.Connection))
                {
                    cmdCreated.Transaction = _transactionContext.Transaction;
                    cmdCreated.CommandTimeout = CommandTimeout;

                    cmdCreated.ExecuteNonQuery();
                }
            }
            else
            {
                using (var connection = new SqlConnection(_connectionString))
                {
                    using (var cmdCreated = ConvertDataLayerCommandToSqlCommand(command, connection))
                    {
                        cmdCreated.CommandTimeout = CommandTimeout;

                        connection.Open();

                        cmdCreated.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// Returns an open reader that the caller must close. Outside a transaction,
        /// CommandBehavior.CloseConnection ties this call's private connection to the reader.
        /// Inside one, the reader runs on the shared connection, which SqlClient lets carry only
        /// one open reader unless the connection string enables multiple active result sets.
        /// </summary>
        public IDataLayerReader GetRecords(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.AdoNet, commandText, commandText));
            // Uses the transaction's connection when one is held, otherwise a fresh connection
            // that is not yet open.
            var connection = _transactionContext?.Connection ?? new SqlConnection(_connectionString);
            var command = new SqlCommand(commandText, connection) { CommandTimeout = CommandTimeout };

            // Inside a transaction the behaviour is switched to Default, so closing the reader
            // does not close the shared connection.
            var commandBehaviour = CommandBehavior.CloseConnection;
            if (_transactionContext != null)
            {
                CheckThatTransactionIsStillValid();
                command.Transaction = _transactionContext.Transaction;
                commandBehaviour = CommandBehavior.Default;
            }
            else
            {
                // Only the private connection needs opening; the shared one has been open since
                // BeginTransaction.
                connection.Open();
            }

            try
            {
                return new AdoNetDataLayerReader(command.ExecuteReader(commandBehaviour));
            }
            catch (Exception)
            {
                // On failure only a private connection is closed. The shared transaction
                // connection stays open so the caller can still roll back. Errors from Close are
                // dropped so that the original exception is the one rethrown.
                try
                {
                    if (_transactionContext == null)
                    {
                        connection.Close();
                    }
                }
                catch
                {
                    //Ignored
                }
                throw;
            }
            finally
            {
                // The command object is no longer needed once the reader exists; disposing it
                // leaves the returned reader readable.
                command.Dispose();
            }
        }

        /// <summary>
        /// Same flow as the text overload, with the SqlCommand built from the IDataLayerCommand and
        /// its typed parameters.
        /// </summary>
        public IDataLayerReader GetRecords(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.AdoNet, command.CommandText, command.CommandText));
            var connection = _transactionContext?.Connection ?? new SqlConnection(_connectionString);

            var cmdCreated = ConvertDataLayerCommandToSqlCommand(command, connection);
            cmdCreated.CommandTimeout = CommandTimeout;

            var commandBehaviour = CommandBehavior.CloseConnection;
            if (_transactionContext != null)
            {
                CheckThatTransactionIsStillValid();
                cmdCreated.Transaction = _transactionContext.Transaction;
                commandBehaviour = CommandBehavior.Default;
            }
            else
            {
                connection.Open();
            }

            try
            {
                return new AdoNetDataLayerReader(cmdCreated.ExecuteReader(commandBehaviour));
            }
            catch (Exception)
            {
                try
                {
                    if (_transactionContext == null)
                    {
                        connection.Close();
                    }
                }
                catch
                {
                    //Ignored
                }
                throw;
            }
            finally
            {
                cmdCreated?.Dispose();
            }
        }

        /// <summary>
        /// Passes no where condition to the single-argument overload.
        /// </summary>
        public List<T> ObjectGeneratorGetRecords<T>() where T : IB1Object, new()
        {
            return ObjectGeneratorGetRecords<T>(null);
        }

        /// <summary>
        /// Builds the header query from T's attributes and loads one T per row, keyed by its match
        /// value. It then fills the child line collections with one extra query per line table,
        /// covering all loaded headers at once.
        /// </summary>
        [Obsolete("20191012: Warning - This method might not work on HANA. Ask JMK for more info")]
        public List<T> ObjectGeneratorGetRecords<T>(string whereCondition) where T : IB1Object, new()
        {
            // Maps the upper-cased header key from GetValues to its object. Line rows later find
            // their header through this key.
            var results = new Dictionary<string, object>();
            var objectInstance = new T();
            if (objectInstance == null)
            {
                throw new Exception("T does not have the correct interface implementation");
            }
            var classAttributeMap = ObjectGeneratorHelper.GetInformationFromClassAttribute(objectInstance.GetType(), B1ClassIdentifierType.Table);
            var fieldPropertyMap = ObjectGeneratorHelper.GetB1PropertyIdentiferMap(objectInstance.GetType(), B1PropertyIdentifierType.Field, false);
            var subTablePropertyMap = ObjectGeneratorHelper.GetB1PropertySubTableMap(objectInstance.GetType());
            var subObjectMap = ObjectGeneratorHelper.GetB1PropertySubObjectMap(objectInstance.GetType());
            // With neither field nor sub-object mappings no query runs, and an empty list is
            // returned.
            if (fieldPropertyMap.Count > 0 || subObjectMap.Count > 0)
            {
                var headerSql = ObjectGeneratorHelper.BuildHeaderSql(false, whereCondition, fieldPropertyMap, classAttributeMap, subObjectMap).ToString();
                DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.AdoNet, headerSql, headerSql));

                MapHeaderIntoRecords(typeof(T), headerSql, fieldPropertyMap, subTablePropertyMap, results, subObjectMap);
            }

            // Line queries run only when at least one header was loaded, because BuildLineSql is
            // given results to build from.
            if (subTablePropertyMap.Count > 0 && results.Count > 0)
            {
                CollectSubTableData(subTablePropertyMap, results);
            }

            // Every stored object was created by Activator.CreateInstance(typeof(T)), so this cast
            // holds.
            return results.Values.Select(x =>(T) x).ToList();
        }

        [Obsolete("20191012: Warning - This method might not work on HANA. Ask JMK for more info")]
        public List<T> ObjectGeneratorGetRecords<T>(string whereCondition, List<IDataLayerCommandParameter> parameters) where T : IB1Object, new()
        {
            var results = new Dictionary<string, object>();
            var objectInstance = new T();
            if (objectInstance == null)
            {
                throw new Exception("T does not have the correct interface implementation");
            }
            var classAttributeMap = ObjectGeneratorHelper.GetInformationFromClassAttribute(objectInstance.GetType(), B1ClassIdentifierType.Table);
            var fieldPropertyMap = ObjectGeneratorHelper.GetB1PropertyIdentiferMap(objectInstance.GetType(), B1PropertyIdentifierType.Field, false);
            var subTablePropertyMap = ObjectGeneratorHelper.GetB1PropertySubTableMap(objectInstance.GetType());
            var subObjectMap = ObjectGeneratorHelper.GetB1PropertySubObjectMap(objectInstance.GetType());
            if (fieldPropertyMap.Count > 0 || subObjectMap.Count > 0)
            {
                var headerSql = ObjectGeneratorHelper.BuildHeaderSql(false, whereCondition, fieldPropertyMap, classAttributeMap, subObjectMap).ToString();
                DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.AdoNet, headerSql, headerSql));

                // Parameters are copied by their declared type. DateTime values are always added
                // as date only, which drops any time of day.
                var headerSqlCommand = new DataLayerCommand(headerSql);
                foreach (var parameter in parameters)
                {
                    switch (parameter.ParameterType)
                    {
                        case DataLayerCommandParameterType.String:
                            headerSqlCommand.AddParameter(parameter.Name, (string)parameter.Value);
                            break;
                        case DataLayerCommandParameterType.Integer:
                            headerSqlCommand.AddParameter(parameter.Name, (int)parameter.Value);
                            break;
                        case DataLayerCommandParameterType.Double:
                            headerSqlCommand.AddParameter(parameter.Name, (double)parameter.Value);
                            break;
                        case DataLayerCommandParameterType.Decimal:
                            headerSqlCommand.AddParameter(parameter.Name, (decimal)parameter.Value);
                            break;
                        case DataLayerCommandParameterType.DateTime:
                            headerSqlCommand.AddParameter(parameter.Name, (DateTime)parameter.Value, DateTimeParameterOptions.DateOnly);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException("parameterType");
                    }
                }

                // Only the text from CommandTextWithPreparedParameters reaches
                // MapHeaderIntoRecords, which runs it as plain SQL without SqlParameter objects.
                // The event raised above reported the text without the parameters applied.
                MapHeaderIntoRecords(typeof(T), headerSqlCommand.CommandTextWithPreparedParameters, fieldPropertyMap, subTablePropertyMap, results, subObjectMap);
            }

            if (subTablePropertyMap.Count > 0 && results.Count > 0)
            {
                CollectSubTableData(subTablePropertyMap, results);
            }

            return results.Values.Select(x => (T)x).ToList();
        }

        /// <summary>
        /// Runs caller-supplied SQL instead of generated SQL. Its result columns must be named with
        /// the property Uids, because GetValues reads each mapped property by its Uid. No class
        /// attribute is read here, but line loading still goes through BuildLineSql.
        /// </summary>
        public List<T> ObjectGeneratorGetRecordsFromQuery<T>(string commandText) where T : IB1Object, new()
        {
            DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.AdoNet, commandText, commandText));
            var results = new Dictionary<string, object>();
            var objectInstance = new T();
            if (objectInstance == null)
            {
                throw new Exception("T does not have the correct interface implementation");
            }
            var fieldPropertyMap = ObjectGeneratorHelper.GetB1PropertyIdentiferMap(objectInstance.GetType(), B1PropertyIdentifierType.Field, false);
            var subTablePropertyMap = ObjectGeneratorHelper.GetB1PropertySubTableMap(objectInstance.GetType());
            var subObjectMap = ObjectGeneratorHelper.GetB1PropertySubObjectMap(objectInstance.GetType());
            if (fieldPropertyMap.Count > 0 || subObjectMap.Count > 0)
            {
                MapHeaderIntoRecords(typeof(T), commandText, fieldPropertyMap, subTablePropertyMap, results, subObjectMap);
            }

            if (subTablePropertyMap.Count > 0 && results.Count > 0)
            {
                CollectSubTableData(subTablePropertyMap, results);
            }

            return results.Values.Select(x => (T)x).ToList();
        }

        /// <summary>
        /// Returns a record positioned on the first row when there is one; with no row the reader
        /// is handed over unread. Outside a transaction the connection closes when that reader is
        /// closed.
        /// </summary>
        public IDataLayerRecord GetRecord(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.AdoNet, commandText, commandText));
            var connection = _transactionContext?.Connection ?? new SqlConnection(_connectionString);
            var command = new SqlCommand(commandText, connection) { CommandTimeout = CommandTimeout };

            var commandBehaviour = CommandBehavior.CloseConnection;
            if (_transactionContext != null)
            {
                CheckThatTransactionIsStillValid();
                command.Transaction = _transactionContext.Transaction;
                commandBehaviour = CommandBehavior.Default;
            }
            else
            {
                connection.Open();
            }

            try
            {
                // SingleRow is added to the chosen behaviour so that at most one row is requested.
                var reader = command.ExecuteReader(commandBehaviour | CommandBehavior.SingleRow);
                if (reader.HasRows)
                {
                    reader.Read();
                }
                return new AdoNetDataLayerRecord(reader);
            }
            catch (Exception)
            {
                try
                {
                    if (_transactionContext == null)
                    {
                        connection.Close();
                    }
                }
                catch
                {
                    //Ignored
                }
                throw;
            }
            finally
            {
                command.Dispose();
            }
        }

        /// <summary>
        /// Parameterised twin of GetRecord(string), with the same connection handling and the same
        /// cleanup on failure.
        /// </summary>
        public IDataLayerRecord GetRecord(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.AdoNet, command.CommandText, command.CommandText));
            var connection = _transactionContext?.Connection ?? new SqlConnection(_connectionString);
            
            var cmdCreated = ConvertDataLayerCommandToSqlCommand(command, connection);
            cmdCreated.CommandTimeout = CommandTimeout;

            var commandBehaviour = CommandBehavior.CloseConnection;
            if (_transactionContext != null)
            {
                CheckThatTransactionIsStillValid();
                cmdCreated.Transaction = _transactionContext.Transaction;
                commandBehaviour = CommandBehavior.Default;
            }
            else
            {
                connection.Open();
            }

            try
            {
                var reader = cmdCreated.ExecuteReader(commandBehaviour | CommandBehavior.SingleRow);
                if (reader.HasRows)
                {
                    reader.Read();
                }
                return new AdoNetDataLayerRecord(reader);
            }
            catch (Exception)
            {
                try
                {
                    if (_transactionContext == null)
                    {
                        connection.Close();
                    }
                }
                catch
                {
                    //Ignored
                }
                throw;
            }
            finally
            {
                cmdCreated?.Dispose();
            }
        }

        /// <summary>
        /// Applied to every SqlCommand created here. As an int property it starts at 0, which
        /// SqlCommand treats as no time limit.
        /// </summary>
        public int CommandTimeout { get; set; }

        public List<int> GetListOfIntegers(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var toReturn = new List<int>();

            // GetRecords returns an open reader, so the finally block closes it even if a
            // conversion throws. Outside a transaction, closing the reader also releases the
            // private connection.
            var reader = GetRecords(command, options);
            try
            {
                // Only column 0 of each row is read, and each value is converted by the row's own
                // GetValueAsInteger.
                toReturn.AddRange(reader.Rows.Select(row => row.GetValueAsInteger(0)));
            }
            finally
            {
                reader.Close();
            }

            return toReturn;
        }

        public List<int> GetListOfIntegers(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var toReturn = new List<int>();

            var reader = GetRecords(commandText, options);
            try
            {
                toReturn.AddRange(reader.Rows.Select(row => row.GetValueAsInteger(0)));
            }
            finally
            {
                reader.Close();
            }

            return toReturn;
        }

        public List<double> GetListOfDoubles(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var toReturn = new List<double>();

            var reader = GetRecords(command, options);
            try
            {
                toReturn.AddRange(reader.Rows.Select(row => row.GetValueAsDouble(0)));
            }
            finally
            {
                reader.Close();
            }

            return toReturn;
        }

        public List<double> GetListOfDoubles(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var toReturn = new List<double>();

            var reader = GetRecords(commandText, options);
            try
            {
                toReturn.AddRange(reader.Rows.Select(row => row.GetValueAsDouble(0)));
            }
            finally
            {
                reader.Close();
            }

            return toReturn;
        }

        public List<decimal> GetListOfDecimals(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            // Built from the double list, so each value passes through a double before becoming a
            // decimal.
            return GetListOfDoubles(command,options).Select(x => Convert.ToDecimal(x, CultureInfo.InvariantCulture)).ToList();
        }

        public List<decimal> GetListOfDecimals(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            return GetListOfDoubles(commandText, options).Select(x => Convert.ToDecimal(x, CultureInfo.InvariantCulture)).ToList();
        }

        /// <summary>
        /// Opens one dedicated connection and starts a transaction on it. A call while a
        /// transaction is already held does nothing and does not nest, so the first Commit or
        /// Rollback ends the transaction for every caller.
        /// </summary>
        public void BeginTransaction()
        {
            if (_transactionContext == null)
            {
                var connection = new SqlConnection(_connectionString);
                connection.Open();
                _transactionContext = new AdoSqlTransactionContext(connection, connection.BeginTransaction());
            }
        }

        public void CommitTransaction()
        {
            if (_transactionContext != null)
            {
                // The using block disposes the connection on every path, including when the
                // validity check or Commit throws.
                using (var connection = _transactionContext.Connection)
                {
                    try
                    {
                        // A dead transaction makes this throw InvalidOperationException. The
                        // finally block still clears the context, so the next call runs without a
                        // transaction.
                        CheckThatTransactionIsStillValid();
                        _transactionContext.Transaction.Commit();
                        connection.Close();
                        connection.Dispose();
                        _transactionContext.Transaction.Dispose();
                    }
                    finally
                    {
                        // Cleared unconditionally so that a failed commit never leaves a stale
                        // context behind.
                        _transactionContext = null;
                    }
                }
            }
        }

        /// <summary>
        /// Rolls back without checking validity first. Any exception from Rollback still leaves the
        /// context cleared and the connection disposed.
        /// </summary>
        public void RollbackTransaction()
        {
            if (_transactionContext != null)
            {
                using (var connection = _transactionContext.Connection)
                {
                    try
                    {
                        // A transaction that the server has already rolled back has no connection
                        // left, and rolling it back again would throw over the caller's error.
                        if (_transactionContext.Transaction.Connection != null) _transactionContext.Transaction.Rollback();
                        connection.Close();
                        connection.Dispose();
                        _transactionContext.Transaction.Dispose();
                    }
                    finally
                    {
                        _transactionContext = null;
                    }
                }
            }
        }

        /// <summary>
        /// True when the table has at least one row. SELECT TOP 1 1 yields 1 for a non-empty table,
        /// while an empty table returns no row, which GetValueAsInteger turns into 0.
        /// </summary>
        public bool HasRows(string table)
        {
            // The name is bracket-quoted with every ] doubled, so 'a]b' becomes [a]]b]. The whole
            // string is treated as one identifier, so a dotted name is not split into schema and
            // table.
            var sql = "SELECT TOP 1 1 FROM [" + table?.Replace("]", "]]") + "]";
            return this.GetValueAsInteger(sql) == 1;
        }

        public IDataLayerUserTable UserTable { get; }

        public List<string> GetListOfStrings(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var toReturn = new List<string>();

            var reader = GetRecords(commandText, options);
            try
            {
                toReturn.AddRange(reader.Rows.Select(row => row.GetValueAsString(0)));
            }
            finally
            {
                reader.Close();
            }

            return toReturn;
        }

        public List<string> GetListOfStrings(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var toReturn = new List<string>();

            var reader = GetRecords(command, options);
            try
            {
                toReturn.AddRange(reader.Rows.Select(row => row.GetValueAsString(0)));
            }
            finally
            {
                reader.Close();
            }

            return toReturn;
        }

        /// <summary>
        /// Runs the header SQL and hands the open SqlDataReader to MapHeaderIntoRecordsRead,
        /// closing the reader afterwards in every case. It uses the shared connection inside a
        /// transaction and otherwise a private connection that lasts only for the read.
        /// </summary>
        internal void MapHeaderIntoRecords(Type type, string sql, List<ObjectGeneratorHelper.PropertyMap> fieldPropertyMap, List<ObjectGeneratorHelper.SubTablePropertyMap> subTablePropertyMap, Dictionary<string, object> results, List<ObjectGeneratorHelper.SubObjectMap> subObjectMaps)
        {
            // Inside a transaction the behaviour must be Default so the shared connection stays
            // open. On the private path the using block disposes the connection anyway.
            var commandBehaviour = CommandBehavior.CloseConnection;
            if (_transactionContext != null)
            {
                CheckThatTransactionIsStillValid();
                commandBehaviour = CommandBehavior.Default;
                using (var command = new SqlCommand(sql, _transactionContext.Connection, _transactionContext.Transaction) { CommandTimeout = CommandTimeout })
                {
                    var reader = command.ExecuteReader(commandBehaviour);
                    try
                    {
                        MapHeaderIntoRecordsRead(type, fieldPropertyMap, subTablePropertyMap, results, reader, subObjectMaps);
                    }
                    finally
                    {
                        reader.Close();
                    }
                }
            }
            else
            {
                using (var connection = new SqlConnection(_connectionString))
                {
                    using (var command = new SqlCommand(sql, connection) { CommandTimeout = CommandTimeout })
                    {
                        connection.Open();
                        var reader = command.ExecuteReader(commandBehaviour);
                        try
                        {
                            MapHeaderIntoRecordsRead(type, fieldPropertyMap, subTablePropertyMap, results, reader, subObjectMaps);
                        }
                        finally
                        {
                            reader.Close();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates one object of type per header row, fills its fields and sub-objects, creates
        /// empty line collections and stores the object under its upper-cased key. Sub-objects that
        /// own line tables are collected in linesMaps, and their lines are loaded after all rows
        /// are read.
        /// </summary>
        private void MapHeaderIntoRecordsRead(Type type, List<ObjectGeneratorHelper.PropertyMap> fieldPropertyMap, List<ObjectGeneratorHelper.SubTablePropertyMap> subTablePropertyMap, Dictionary<string, object> results, SqlDataReader reader, List<ObjectGeneratorHelper.SubObjectMap> subObjectMaps)
        {
            // Groups sub-object instances by line-table map, each group keyed the same way as
            // results. A single line query per table can then serve every header row.
            var linesMaps = new Dictionary<ObjectGeneratorHelper.SubTablePropertyMap, Dictionary<string, object>>();
            while (reader.Read())
            {
                var value = Activator.CreateInstance(type);
                // The key is the value of the header match column or, when none is mapped, a fresh
                // GUID. Upper-casing makes later lookups case-insensitive, so 'c001' and 'C001'
                // resolve to the same header.
                var key = GetValues(reader, value, fieldPropertyMap, GetHeaderPropertyUid(subTablePropertyMap, fieldPropertyMap)).ToUpperInvariant();

                foreach (var subObjectMap in subObjectMaps)
                {
                    // A sub-object can be limited to rows where a named header field equals a
                    // given text, compared exactly against that field's ToString(). Other rows
                    // skip it, and the property keeps whatever T's constructor gave it.
                    if (!string.IsNullOrEmpty(subObjectMap.OnlyIncludeIfHeaderFieldName) && !string.IsNullOrEmpty(subObjectMap.OnlyIncludeIfHeaderFieldHasValue))
                    {
                        // First throws InvalidOperationException when no header field has that
                        // Uid.
                        var headerField = fieldPropertyMap.First(x => x.PropertyIdentifier.Uid == subObjectMap.OnlyIncludeIfHeaderFieldName);
                        var headerFieldValue = headerField.PropertyInfo.GetValue(value, null).ToString();
                        if (headerFieldValue != subObjectMap.OnlyIncludeIfHeaderFieldHasValue)
                        {
                            continue;
                        }
                    }

                    var objectInstance = Activator.CreateInstance(subObjectMap.PropertyInfo.PropertyType);
                    subObjectMap.PropertyInfo.SetValue(value, objectInstance, null);
                    var objectFieldPropertyMap = ObjectGeneratorHelper.GetB1PropertyIdentiferMap(objectInstance.GetType(), B1PropertyIdentifierType.Field, false);
                    // The sub-object reads its own mapped columns from the same row. Its returned
                    // key is ignored because the header key already identifies the row.
                    GetValues(reader, objectInstance, objectFieldPropertyMap, GetHeaderPropertyUid(subTablePropertyMap, fieldPropertyMap));
                    var objectSubTablePropertyMap = ObjectGeneratorHelper.GetB1PropertySubTableMap(objectInstance.GetType());
                    if (objectSubTablePropertyMap.Count > 0)
                    {
                        InstantiateSubLinesProperties(objectInstance, objectSubTablePropertyMap);
                        // The line collections are created before the sub-object is registered, so
                        // MapLinesIntoRecordsRead can add lines to them later.
                        GetSubObjectLineMap(objectSubTablePropertyMap, linesMaps, key, objectInstance);
                    }
                }

                // Collections exist even when no lines are found, so headers without lines expose
                // empty collections rather than null.
                InstantiateSubLinesProperties(value, subTablePropertyMap);

                // A repeated key means two header rows share a match value. Loading stops with
                // SboDataAccessDuplicateKeyException instead of merging them.
                if (results.ContainsKey(key))
                {
                    throw new SboDataAccessDuplicateKeyException("Duplicate Key '" + key + "' found for object '" + type.FullName + "' while reading data from the database. Please follow online article https://www.addon-support.example/Link/DuplicateKey on how to remove the duplicates");
                }
                results.Add(key, value);
            }

            // Loads the lines of every registered sub-object, one query per line table, after the
            // header rows are exhausted. The reader is closed first, since in a transaction the
            // line queries run on its connection.
            reader.Close();
            CollectSubTableFromLineMap(linesMaps);
        }

        private void CollectSubTableFromLineMap(Dictionary<ObjectGeneratorHelper.SubTablePropertyMap, Dictionary<string, object>> linesMaps)
        {
            foreach (var map in linesMaps)
            {
                CollectSubTableData(new List<ObjectGeneratorHelper.SubTablePropertyMap> { map.Key }, map.Value);
            }
        }

        /// <summary>
        /// Adds the sub-object under the header key to the group of each of its line tables. Groups
        /// are matched on Uid rather than on the map object, so maps obtained for different rows
        /// fall into one group. A repeated header key makes Dictionary.Add throw ArgumentException
        /// here, before the duplicate check in the caller.
        /// </summary>
        private static void GetSubObjectLineMap(List<ObjectGeneratorHelper.SubTablePropertyMap> subObjectTablePropertyMap, Dictionary<ObjectGeneratorHelper.SubTablePropertyMap, Dictionary<string, object>> linesMaps, string keyToUpper, object subObjectInstance)
        {
            foreach (var subTableMap in subObjectTablePropertyMap)
            {
                if (linesMaps.All(x => x.Key.Uid != subTableMap.Uid))
                {
                    linesMaps.Add(subTableMap, new Dictionary<string, object> { { keyToUpper, subObjectInstance } });
                }
                else
                {
                    linesMaps.First(x => x.Key.Uid == subTableMap.Uid).Value.Add(keyToUpper, subObjectInstance);
                }
            }
        }

        /// <summary>
        /// Picks the column that links headers to lines. It is the first line table's
        /// HeaderPropertyUidToMatch, otherwise the field flagged PrimaryKey, otherwise null, which
        /// leaves every row keyed by a GUID.
        /// </summary>
        private static string GetHeaderPropertyUid(List<ObjectGeneratorHelper.SubTablePropertyMap> subTablePropertyMap, List<ObjectGeneratorHelper.PropertyMap> fieldPropertyMap)
        {
            if (subTablePropertyMap.Count > 0)
            {
                return subTablePropertyMap[0].HeaderPropertyUidToMatch;
            }

            return fieldPropertyMap.FirstOrDefault(x => x.PropertyIdentifier.Options.HasFlag(B1PropertyOptions.PrimaryKey))?.PropertyIdentifier.Uid;
        }

        /// <summary>
        /// Assigns a new instance of each line collection's property type to the given object.
        /// </summary>
        private void InstantiateSubLinesProperties(object objectToApplyDataTo, ICollection<ObjectGeneratorHelper.SubTablePropertyMap> subTablePropertyMap)
        {
            if (subTablePropertyMap.Count == 0)
            {
                return;
            }

            foreach (var map in subTablePropertyMap)
            {
                map.PropertyInfo.SetValue(objectToApplyDataTo, Activator.CreateInstance(map.PropertyInfo.PropertyType), null);
            }
        }

        private string GetValues(SqlDataReader reader, object @object, IEnumerable<ObjectGeneratorHelper.PropertyMap> propertyMap, string headerPropertyUid)
        {
            var toReturn = Guid.NewGuid().ToString();

            foreach (var pMap in propertyMap)
            {
                var mapValueType = pMap.ValueType;
                try
                {
                    switch (mapValueType)
                    {
                        case B1ValueType.String:
                        case B1ValueType.Object:
                            // A new row wrapper is made for each property and reads the reader's
                            // current row by column name.
                            var stringValue = new AdoNetDataLayerReaderRow(reader).GetValueAsString(pMap.PropertyIdentifier.Uid);
                            pMap.PropertyInfo.SetValue(@object, stringValue, null);
                            if (headerPropertyUid != null && headerPropertyUid.ToUpperInvariant() == pMap.PropertyIdentifier.Uid.ToUpperInvariant())
                            {
                                toReturn = stringValue;
                            }
                            break;
                        case B1ValueType.Integer:
                        case B1ValueType.Enum:
                        case B1ValueType.NullableInteger:
                            var integerValue = new AdoNetDataLayerReaderRow(reader).GetValueAsInteger(pMap.PropertyIdentifier.Uid);
                            pMap.PropertyInfo.SetValue(@object, integerValue, null);
                            if (headerPropertyUid != null && headerPropertyUid.ToUpperInvariant() == pMap.PropertyIdentifier.Uid.ToUpperInvariant())
                            {
                                // Integer keys become invariant text, so 42 gives '42'. Line rows
                                // must produce the same text from their match column to find this
                                // header.
                                toReturn = integerValue.ToString(CultureInfo.InvariantCulture);
                            }
                            break;
                        case B1ValueType.B1Time:
                            // Short values are left-padded with zeros to four characters before
                            // the B1Time is built, so '930' becomes '0930'.
                            var timeText = new AdoNetDataLayerReaderRow(reader).GetValueAsString(pMap.PropertyIdentifier.Uid).PadLeft(4, '0');
                            pMap.PropertyInfo.SetValue(@object, new B1Time(timeText), null);
                            if (headerPropertyUid != null && headerPropertyUid.ToUpperInvariant() == pMap.PropertyIdentifier.Uid.ToUpperInvariant())
                            {
                                throw new Exception("HeaderProperty was of an unsupported property type (Only string, int and enum are supported)");
                            }
                            break;
                        case B1ValueType.Double:
                        case B1ValueType.NullableDouble:
                            var doubleValue = new AdoNetDataLayerReaderRow(reader).GetValueAsDouble(pMap.PropertyIdentifier.Uid);
                            pMap.PropertyInfo.SetValue(@object, doubleValue, null);
                            if (headerPropertyUid != null && headerPropertyUid.ToUpperInvariant() == pMap.PropertyIdentifier.Uid.ToUpperInvariant())
                            {
                                throw new Exception("HeaderProperty was of an unsupported property type (Only string, int and enum are supported)");
                            }
                            break;
                        case B1ValueType.Decimal:
                        case B1ValueType.NullableDecimal:
                            var decimalValue = new AdoNetDataLayerReaderRow(reader).GetValueAsDecimal(pMap.PropertyIdentifier.Uid);
                            pMap.PropertyInfo.SetValue(@object, decimalValue, null);
                            if (headerPropertyUid != null && headerPropertyUid.ToUpperInvariant() == pMap.PropertyIdentifier.Uid.ToUpperInvariant())
                            {
                                throw new Exception("HeaderProperty was of an unsupported property type (Only string, int and enum are supported)");
                            }
                            break;
                        case B1ValueType.DateTime:
                        case B1ValueType.NullableDateTime:
                            var dateTimeValue = new AdoNetDataLayerReaderRow(reader).GetValueAsDateTime(pMap.PropertyIdentifier.Uid);
                            pMap.PropertyInfo.SetValue(@object, dateTimeValue, null);
                            if (headerPropertyUid != null && headerPropertyUid.ToUpperInvariant() == pMap.PropertyIdentifier.Uid.ToUpperInvariant())
                            {
                                throw new Exception("HeaderProperty was of an unsupported property type (Only string, int and enum are supported)");
                            }
                            break;
                        case B1ValueType.Boolean:
                        case B1ValueType.NullableBoolean:
                            var booleanValue = new AdoNetDataLayerReaderRow(reader).GetValueAsBoolean(pMap.PropertyIdentifier.Uid);
                            pMap.PropertyInfo.SetValue(@object, booleanValue, null);
                            if (headerPropertyUid != null && headerPropertyUid.ToUpperInvariant() == pMap.PropertyIdentifier.Uid.ToUpperInvariant())
                            {
                                throw new Exception("HeaderProperty was of an unsupported property type (Only string, int and enum are supported)");
                            }
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(nameof(mapValueType));
                    }
                }
                catch (Exception ex)
                {
                    // Every failure, including the unsupported-key exceptions above, is rethrown
                    // with the column Uid, the table Uid of the object's class and the value type.
                    // '???' is used when the table Uid cannot be read.
                    var tableNameInError = "???";
                    try
                    {
                        tableNameInError = ObjectGeneratorHelper.GetInformationFromClassAttribute(@object.GetType(), B1ClassIdentifierType.Table).Uid;
                    }
                    catch
                    {
                        //Ignored
                    }
                    throw new Exception($"Error getting value from database field '{pMap.PropertyIdentifier.Uid}' in table '{tableNameInError}' of valuetype '{mapValueType}' (Please check for odd values in this column): {ex.Message}", ex);
                }
            }

            return toReturn;
        }

        /// <summary>
        /// For each line collection, finds the element type, builds one query for the lines of all
        /// objects in results and appends each line to its owner. It also serves sub-object line
        /// tables, where results holds sub-objects keyed by their header key.
        /// </summary>
        internal void CollectSubTableData(IEnumerable<ObjectGeneratorHelper.SubTablePropertyMap> subTablePropertyMap, Dictionary<string, object> results)
        {
            foreach (var map in subTablePropertyMap)
            {
                // The collection property must be generic, so List<Line> yields Line. A
                // non-generic type makes this index throw IndexOutOfRangeException.
                var type = map.PropertyInfo.PropertyType.GetGenericArguments()[0];
                var linesFieldPropertyMap = ObjectGeneratorHelper.GetB1PropertyIdentiferMap(type, B1PropertyIdentifierType.Field, false);
                var subObjectMap = ObjectGeneratorHelper.GetB1PropertySubObjectMap(type);
                // Line types with neither field nor sub-object mappings are skipped, which leaves
                // their collections empty.
                if (linesFieldPropertyMap.Count == 0 && subObjectMap.Count == 0)
                {
                    continue;
                }
                var sqlLines = ObjectGeneratorHelper.BuildLineSql<object>(false, results, linesFieldPropertyMap, map, subObjectMap);
                var subSql = sqlLines.ToString();
                DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.AdoNet, subSql, subSql));

                MapLinesIntoRecords(results, sqlLines, type, linesFieldPropertyMap, map, subObjectMap);
            }
        }

        /// <summary>
        /// Executes the line SQL on the shared transaction connection or on a private one. In both
        /// cases the reader and the command are closed after MapLinesIntoRecordsRead, whether or
        /// not it throws.
        /// </summary>
        private void MapLinesIntoRecords(Dictionary<string, object> results, System.Text.StringBuilder sqlLines, Type genericArgumentType, List<ObjectGeneratorHelper.PropertyMap> linesFieldPropertyMap, ObjectGeneratorHelper.SubTablePropertyMap subTableMap, List<ObjectGeneratorHelper.SubObjectMap> subObjectMap)
        {
            var commandBehaviour = CommandBehavior.CloseConnection;
            if (_transactionContext != null)
            {
                CheckThatTransactionIsStillValid();
                commandBehaviour = CommandBehavior.Default;
                var command = new SqlCommand(sqlLines.ToString(), _transactionContext.Connection, _transactionContext.Transaction)
                {
                    CommandTimeout = CommandTimeout
                };

                var reader = command.ExecuteReader(commandBehaviour);
                try
                {
                    MapLinesIntoRecordsRead(results, genericArgumentType, linesFieldPropertyMap, subTableMap, reader, subObjectMap);
                }
                finally
                {
                    reader.Close();
                    command.Dispose();
                }
            }
            else
            {
                using (var connection = new SqlConnection(_connectionString))
                {
                    var command = new SqlCommand(sqlLines.ToString(), connection)
                    {
                        CommandTimeout = CommandTimeout
                    };
                    connection.Open();
                    var reader = command.ExecuteReader(commandBehaviour);
                    try
                    {
                        MapLinesIntoRecordsRead(results, genericArgumentType, linesFieldPropertyMap,
                            subTableMap, reader, subObjectMap);
                    }
                    finally
                    {
                        reader.Close();
                        command.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Turns each line row into an instance of the element type and fills its sub-objects from
        /// the same row. It then adds the line to the collection of the owner whose key equals the
        /// row's LinesPropertyUidToMatch value.
        /// </summary>
        private void MapLinesIntoRecordsRead(Dictionary<string, object> results, Type genericArgumentType, List<ObjectGeneratorHelper.PropertyMap> linesFieldPropertyMap, ObjectGeneratorHelper.SubTablePropertyMap subTableMap, SqlDataReader reader, List<ObjectGeneratorHelper.SubObjectMap> subObjectMaps)
        {
            while (reader.Read())
            {
                var instance = Activator.CreateInstance(genericArgumentType);
                var key = GetValues(reader, instance, linesFieldPropertyMap, subTableMap.LinesPropertyUidToMatch);

                foreach (var subSubObject in subObjectMaps)
                {
                    var subInstance = Activator.CreateInstance(subSubObject.PropertyInfo.PropertyType);
                    subSubObject.PropertyInfo.SetValue(instance, subInstance, null);
                    var subObjectFieldPropertyMap = ObjectGeneratorHelper.GetB1PropertyIdentiferMap(subInstance.GetType(), B1PropertyIdentifierType.Field, false);
                    GetValues(reader, subInstance, subObjectFieldPropertyMap, subTableMap.LinesPropertyUidToMatch);
                }

                // Keys are upper-cased on both sides. A line whose key matches no loaded owner
                // aborts the whole load.
                if (!results.ContainsKey(key.ToUpperInvariant()))
                {
                    throw new Exception("Could not map lines data as header result did not contain key: " + key);
                }

                var value = results[key.ToUpperInvariant()];
                // Add is looked up by name on the collection's declared type and invoked through
                // reflection, with the line as its only argument.
                var subTableValues = subTableMap.PropertyInfo.GetValue(value, null);
                // ReSharper disable once PossibleNullReferenceException
                subTableMap.PropertyInfo.PropertyType.GetMethod("Add")?.Invoke(subTableValues, new[] { instance });
            }
        }
       
        public DatabaseVersionInformation GetDatabaseVersionInformation()
        {
            var versionString = this.GetValueAsString("SELECT @@version");
            if (versionString.StartsWith("Microsoft SQL Server 2005"))
            {
                return new DatabaseVersionInformation(DatabaseVersion.MsSql2005);
            }
            if (versionString.StartsWith("Microsoft SQL Server 2008"))
            {
                return new DatabaseVersionInformation(DatabaseVersion.MsSql2008);
            }
            if (versionString.StartsWith("Microsoft SQL Server 2012"))
            {
                return new DatabaseVersionInformation(DatabaseVersion.MsSql2012);
            }
            if (versionString.StartsWith("Microsoft SQL Server 2014"))
            {
                return new DatabaseVersionInformation(DatabaseVersion.MsSql2014);
            }
            if (versionString.StartsWith("Microsoft SQL Server 2016"))
            {
                return new DatabaseVersionInformation(DatabaseVersion.MsSql2016);
            }
            if (versionString.StartsWith("Microsoft SQL Server 2017"))
            {
                return new DatabaseVersionInformation(DatabaseVersion.MsSql2017);
            }
            if (versionString.StartsWith("Microsoft SQL Server 2019"))
            {
                return new DatabaseVersionInformation(DatabaseVersion.MsSql2019);
            }
            return new DatabaseVersionInformation(DatabaseVersion.Unknown);
        }


        /// <summary>
        /// Always false for this provider, which works only against SQL Server.
        /// </summary>
        public bool IsHanaConnection { get { return false; } }

        /// <summary>
        /// Each read of this property returns a new mapper bound to this provider.
        /// </summary>
        public IQueryMapper QueryMapper => new AdoNetDataLayerQueryMapper(this);

        /// <summary>
        /// Called before every use of a held transaction. It throws when a context exists but its
        /// transaction is no longer alive, so work is never run outside the transaction the caller
        /// expects.
        /// </summary>
        private void CheckThatTransactionIsStillValid()
        {
            if (!InTransaction)
            {
                throw new InvalidOperationException("Transaction has been broken by exception and the Transaction has been rolledback by ADO.NET. This code will not be run in a transaction and you would not be able to rollback this change.");
            }
        }

        /// <summary>
        /// Shared scalar path for the typed getters that take command text. ExecuteScalar returns
        /// the first column of the first row, or null when there is no row.
        /// </summary>
        private object GetValueAsObject(string commandText)
        {
            DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.AdoNet, commandText, commandText));
            if (_transactionContext != null)
            {
                CheckThatTransactionIsStillValid();
                using (var command = new SqlCommand(commandText, _transactionContext.Connection, _transactionContext.Transaction) { CommandTimeout = CommandTimeout })
                {
                    return command.ExecuteScalar();
                }
            }

            using (var connection = new SqlConnection(_connectionString))
            {
                using (var command = new SqlCommand(commandText, connection) { CommandTimeout = CommandTimeout })
                {
                    connection.Open();
                    return command.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Parameterised twin with the same transaction handling. The command is built on the
        /// shared or the private connection and bound to the transaction when one is held.
        /// </summary>
        private object GetValueAsObject(IDataLayerCommand command)
        {
            DataLayerInstance.OnSqlToBeExecuted(new SqlToExecuteEventArgs(SqlToExecuteEventProvider.AdoNet, command.CommandText, command.CommandText));
            if (_transactionContext != null)
            {
                CheckThatTransactionIsStillValid();
                using (var cmdCreated = ConvertDataLayerCommandToSqlCommand(command, _transactionContext.Connection))
                {
                    cmdCreated.Transaction = _transactionContext.Transaction;
                    cmdCreated.CommandTimeout = CommandTimeout;
                    return cmdCreated.ExecuteScalar();
                }
            }

            using (var connection = new SqlConnection(_connectionString))
            {
                using (var cmdCreated = ConvertDataLayerCommandToSqlCommand(command, connection))
                {
                    cmdCreated.CommandTimeout = CommandTimeout;
                    connection.Open();
                    return cmdCreated.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Copies the command text and typed parameters into a new SqlCommand on the given
        /// connection, without opening it or setting the timeout or transaction. Each value is cast
        /// to its declared type, so a value of another type throws InvalidCastException, and a null
        /// for a numeric or date type throws NullReferenceException on unboxing.
        /// </summary>
        private static SqlCommand ConvertDataLayerCommandToSqlCommand(IDataLayerCommand command, SqlConnection connection)
        {
            var cmdCreated =new SqlCommand(command.CommandText, connection);
            foreach (var parameter in command.Parameters)
            {
                switch (parameter.ParameterType)
                {
                    case DataLayerCommandParameterType.String:
                        cmdCreated.Parameters.Add(new SqlParameter(parameter.Name, (string)parameter.Value));
                        break;
                    case DataLayerCommandParameterType.Integer:
                        cmdCreated.Parameters.Add(new SqlParameter(parameter.Name, (int)parameter.Value));
                        break;
                    case DataLayerCommandParameterType.Double:
                        cmdCreated.Parameters.Add(new SqlParameter(parameter.Name, (double)parameter.Value));
                        break;
                    case DataLayerCommandParameterType.Decimal:
                        cmdCreated.Parameters.Add(new SqlParameter(parameter.Name, (decimal)parameter.Value));
                        break;
                    case DataLayerCommandParameterType.DateTime:
                        switch (parameter.DateTimeOptions)
                        {
                            case DateTimeParameterOptions.DateOnly:
                                // DateOnly drops the time of day, so 14:35 on any day is sent as
                                // midnight of that day.
                                cmdCreated.Parameters.Add(new SqlParameter(parameter.Name, ((DateTime)parameter.Value).Date));
                                break;
                            case DateTimeParameterOptions.DateAndTime:
                                cmdCreated.Parameters.Add(new SqlParameter(parameter.Name, (DateTime)parameter.Value));
                                break;
                            default:
                                throw new ArgumentOutOfRangeException("dateTimeOptions");
                        }
                        break;
                    default:
                        throw new ArgumentOutOfRangeException("parameterType");
                }
            }
            return cmdCreated;
        }
    }
}
