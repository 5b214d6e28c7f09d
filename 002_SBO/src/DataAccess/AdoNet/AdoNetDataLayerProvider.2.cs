/*
 * Runs SQL Server queries and commands through ADO.NET and turns their results into plain values,
 * lists, readers, records, or objects built from attribute maps. Every method looks at the shared
 * _transactionContext. While BeginTransaction has set it, the method reuses that open connection
 * and transaction. Otherwise it opens a connection only for that call. CommitTransaction or
 * RollbackTransaction must end the transaction, and both always clear the context. The object
 * generator methods run in two stages: header rows are mapped into instances stored in a
 * dictionary under an uppercased identifier, then one query per sub-table attaches line objects to
 * their header through that key.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using SBO.Businesslogic;

namespace SBO.DataAccess.AdoNet
{
  public class AdoNetDataLayerProvider : IDataLayerProvider
  {
    private readonly string _connectionString;
    /// <summary>
    /// Null outside a transaction. BeginTransaction sets it, and CommitTransaction or
    /// RollbackTransaction clear it in a finally block. Every data method tests it to choose
    /// between the shared connection and a connection of its own.
    /// </summary>
    private AdoSqlTransactionContext _transactionContext;

    /// <summary>
    /// ExecuteScalar returns the first column of the first row, null when there are no rows, and
    /// DBNull for an SQL NULL. DBNull.ToString() is empty, so the typed getters treat null, DBNull
    /// and blank strings the same way.
    /// </summary>
    private object GetValueAsObject(string commandText)
    {
      object toReturn;
      if (_transactionContext != null)
      {
        CheckThatTransactionIsStillValid();
        SqlCommand command = new SqlCommand(commandText, _transactionContext.Connection, _transactionContext.Transaction);
        command.CommandTimeout = CommandTimeout;
        toReturn = command.ExecuteScalar();
      }
      else
      {
        // With no transaction, the statement runs on a connection that is disposed as soon as the
        // call ends, so each call stands on its own on the server.
        using (SqlConnection connection = new SqlConnection(_connectionString))
        {
          SqlCommand command = new SqlCommand(commandText, connection);
          command.CommandTimeout = CommandTimeout;
          connection.Open();
          toReturn = command.ExecuteScalar();
        }
      }
      return toReturn;
    }

    /// <summary>
    /// Same as the text overload, but the SQL parameters come from
    /// ConvertDataLayerCommandToSqlCommand. Inside a transaction the transaction must be assigned
    /// after conversion, because the converter only sets the connection.
    /// </summary>
    private object GetValueAsObject(IDataLayerCommand command)
    {
      object toReturn;
      if (_transactionContext != null)
      {
        CheckThatTransactionIsStillValid();
        SqlCommand sqlCommand = ConvertDataLayerCommandToSqlCommand(command, _transactionContext.Connection);
        sqlCommand.Transaction = _transactionContext.Transaction;
        sqlCommand.CommandTimeout = CommandTimeout;
        toReturn = sqlCommand.ExecuteScalar();
      }
      else
      {
        using (SqlConnection connection = new SqlConnection(_connectionString))
        {
          SqlCommand sqlCommand = ConvertDataLayerCommandToSqlCommand(command, connection);
          sqlCommand.CommandTimeout = CommandTimeout;
          connection.Open();
          toReturn = sqlCommand.ExecuteScalar();
        }
      }
      return toReturn;
    }

    /// <summary>
    /// Each parameter is unboxed by a direct cast, so the boxed Value must be exactly the declared
    /// type. For example, a long stored under Integer throws InvalidCastException rather than being
    /// converted. Any parameter type or DateTime option not listed here throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static SqlCommand ConvertDataLayerCommandToSqlCommand(IDataLayerCommand command, SqlConnection connection)
    {
      SqlCommand sqlCommand = new SqlCommand(command.CommandText, connection);
      foreach (IDataLayerCommandParameter parameter in command.Parameters)
      {
        switch (parameter.ParameterType)
        {
          case DataLayerCommandParameterType.String:
            sqlCommand.Parameters.Add(new SqlParameter(parameter.Name, (string)parameter.Value));
            break;
          case DataLayerCommandParameterType.Integer:
            sqlCommand.Parameters.Add(new SqlParameter(parameter.Name, (int)parameter.Value));
            break;
          case DataLayerCommandParameterType.Double:
            sqlCommand.Parameters.Add(new SqlParameter(parameter.Name, (double)parameter.Value));
            break;
          case DataLayerCommandParameterType.Decimal:
            sqlCommand.Parameters.Add(new SqlParameter(parameter.Name, (decimal)parameter.Value));
            break;
          case DataLayerCommandParameterType.DateTime:
            switch (parameter.DateTimeOptions)
            {
              case DateTimeParameterOptions.DateOnly:
                // DateOnly drops the time part, so a value of 14:30 on some day is sent as
                // midnight of that day.
                sqlCommand.Parameters.Add(new SqlParameter(parameter.Name, ((DateTime)parameter.Value).Date));
                break;
              case DateTimeParameterOptions.DateAndTime:
                sqlCommand.Parameters.Add(new SqlParameter(parameter.Name, (DateTime)parameter.Value));
                break;
              default:
                throw new ArgumentOutOfRangeException();
            }
            break;
          default:
            throw new ArgumentOutOfRangeException();
        }
      }
      return sqlCommand;
    }

    /// <summary>
    /// The user table helper is given this provider, so it shares the same connection string and
    /// transaction state.
    /// </summary>
    public AdoNetDataLayerProvider(string connectionString)
    {
      _connectionString = connectionString;
      UserTable = new AdoNetDataLayerUserTable(this);
    }

    #region IDataLayerProvider Members

    public DataLayerProviderType Type
    {
      get
      {
        return DataLayerProviderType.AdoNet;
      }
    }

    public bool InTransaction
    {
      get
      {
        // True only when a context exists and its transaction still reports a connection.
        // SqlTransaction.Connection becomes null once the transaction is no longer usable, so this
        // also turns false after the server or ADO.NET has rolled it back.
        return _transactionContext?.Transaction.Connection != null;
      }
    }

    /// <summary>
    /// A null, DBNull or blank result gives 0. Any other value goes through Convert.ToInt32 with
    /// the invariant culture: the string "12" becomes 12, the decimal 2.5 rounds to 2 (round half
    /// to even), and the string "1.5" throws FormatException.
    /// </summary>
    public int GetValueAsInteger(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
    {
      object value = GetValueAsObject(commandText);
      if (value != null &&
          !String.IsNullOrEmpty(value.ToString().Trim()))
        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
      return 0;
    }

    public int GetValueAsInteger(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
    {
      object value = GetValueAsObject(command);
      if (value != null &&
          !String.IsNullOrEmpty(value.ToString().Trim()))
        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
      return 0;
    }

    /// <summary>
    /// Empty results give 0. Strings are parsed with the invariant culture, so "1.5" reads as one
    /// and a half whatever the thread culture is.
    /// </summary>
    public double GetValueAsDouble(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
    {
      object value = GetValueAsObject(commandText);
      if (value != null &&
          !String.IsNullOrEmpty(value.ToString().Trim()))
        return Convert.ToDouble(value, CultureInfo.InvariantCulture);
      return 0;
    }

    /// <summary>
    /// Built on the double getter, so an empty result gives 0m and the value passes through a
    /// double before becoming decimal.
    /// </summary>
    public decimal GetValueAsDecimal(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
    {
      return Convert.ToDecimal(GetValueAsDouble(commandText, options), CultureInfo.InvariantCulture);
    }

    public double GetValueAsDouble(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
    {
      object value = GetValueAsObject(command);
      if (value != null &&
          !String.IsNullOrEmpty(value.ToString().Trim()))
        return Convert.ToDouble(value, CultureInfo.InvariantCulture);
      return 0;
    }

    public decimal GetValueAsDecimal(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
    {
      return Convert.ToDecimal(GetValueAsDouble(command, options), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the value trimmed of surrounding whitespace, so a padded result such as "  ab "
    /// comes back as "ab". Null, DBNull and all-blank results give String.Empty, never null.
    /// </summary>
    public string GetValueAsString(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
    {
      object value = GetValueAsObject(commandText);
      if (value != null &&
          !String.IsNullOrEmpty(value.ToString().Trim()))
        return value.ToString().Trim();
      return String.Empty;
    }

    public string GetValueAsString(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
    {
      object value = GetValueAsObject(command);
      if (value != null &&
          !String.IsNullOrEmpty(value.ToString().Trim()))
        return value.ToString().Trim();
      return String.Empty;
    }

    /// <summary>
    /// Null, DBNull or blank gives DateTime.MinValue. A returned date of exactly 1899-12-30 at
    /// midnight is also reported as MinValue, so callers see a single "no date" value for both.
    /// </summary>
    public DateTime GetValueAsDateTime(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
    {
      object response = GetValueAsObject(commandText);
      if (response == null || String.IsNullOrEmpty(response.ToString().Trim()))
        return DateTime.MinValue;
      DateTime value = Convert.ToDateTime(response, CultureInfo.InvariantCulture);
      if (value == new DateTime(1899, 12, 30))
        value = DateTime.MinValue;
      return value;
    }

    public DateTime GetValueAsDateTime(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
    {
      object response = GetValueAsObject(command);
      if (response == null || String.IsNullOrEmpty(response.ToString().Trim()))
        return DateTime.MinValue;
      DateTime value = Convert.ToDateTime(response, CultureInfo.InvariantCulture);
      if (value == new DateTime(1899, 12, 30))
        value = DateTime.MinValue;
      return value;
    }

    /// <summary>
    /// True only when the trimmed text equals "Y", ignoring case. "y " is true, while "1", "Yes"
    /// and "N" are false, and so are null and DBNull.
    /// </summary>
    public bool GetValueAsBoolean(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
    {
      object value = GetValueAsObject(commandText);
      return value != null && !String.IsNullOrEmpty(value.ToString().Trim()) &&
             value.ToString().Trim().ToUpperInvariant() == "Y";
    }

    public bool GetValueAsBoolean(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
    {
      object value = GetValueAsObject(command);
      return value != null && !String.IsNullOrEmpty(value.ToString().Trim()) &&
             value.ToString().Trim().ToUpperInvariant() == "Y";
    }

    /// <summary>
    /// Inside a transaction the statement joins it and is undone by RollbackTransaction. Outside
    /// one, it runs on a connection used only for this call.
    /// </summary>
    public void ExecuteCommand(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
    {
      if (_transactionContext != null)
      {
        CheckThatTransactionIsStillValid();
        SqlCommand command = new SqlCommand(commandText, _transactionContext.Connection, _transactionContext.Transaction);
        command.CommandTimeout = CommandTimeout;
        command.ExecuteNonQuery();
      }
      else
      {
        using (SqlConnection connection = new SqlConnection(_connectionString))
        {
          SqlCommand command = new SqlCommand(commandText, connection);
          command.CommandTimeout = CommandTimeout;
          connection.Open();
          command.ExecuteNonQuery();
        }
      }
    }

    /// <summary>
    /// Same paths as the text overload, with parameters converted first. The transaction is set
    /// after conversion because the converter builds the command without it.
    /// </summary>
    public void ExecuteCommand(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
    {
      if (_transactionContext != null)
      {
        CheckThatTransactionIsStillValid();
        SqlCommand sqlCommand = ConvertDataLayerCommandToSqlCommand(command, _transactionContext.Connection);
        sqlCommand.Transaction = _transactionContext.Transaction;
        sqlCommand.CommandTimeout = CommandTimeout;
        sqlCommand.ExecuteNonQuery();
      }
      else
      {
        using (SqlConnection connection = new SqlConnection(_connectionString))
        {
          SqlCommand sqlCommand = ConvertDataLayerCommandToSqlCommand(command, connection);
          sqlCommand.CommandTimeout = CommandTimeout;
          connection.Open();
          sqlCommand.ExecuteNonQuery();
        }
      }
    }

    /// <summary>
    /// Outside a transaction, a new connection is opened and CloseConnection ties it to the reader,
    /// so it stays open until the caller closes the reader. Inside a transaction, Default behaviour
    /// leaves the shared connection open when the reader closes. The validity check comes before
    /// ExecuteReader, so a broken transaction stops the query from running.
    /// </summary>
    public IDataLayerReader GetRecords(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
    {
      SqlConnection internalUse = _transactionContext != null ? _transactionContext.Connection : new SqlConnection(_connectionString);
      SqlCommand command = new SqlCommand(commandText, internalUse)
      {
        CommandTimeout = CommandTimeout
      };

      CommandBehavior behavior = CommandBehavior.CloseConnection;
      if (_transactionContext != null)
      {
        CheckThatTransactionIsStillValid();
        command.Transaction = _transactionContext.Transaction;
        behavior = CommandBehavior.Default;
      }
      else
      {
        internalUse.Open();
      }

      try
      {
        // After this point the reader owns any connection opened here. The list helpers below
        // close it in finally blocks.
        return new AdoNetDataLayerReader(command.ExecuteReader(behavior));
      }
      catch (Exception)
      {
        // Only a connection this method opened is closed on failure. The shared transaction
        // connection is left untouched. An error raised by Close is swallowed so that the original
        // exception is the one rethrown.
        try
        {
          if (_transactionContext == null)
            internalUse.Close();
        }
        catch { /* intentionally left empty(?) */ }
        throw;
      }
    }

    /// <summary>
    /// Same as the text overload, with parameters converted onto whichever connection was chosen.
    /// The transaction is set afterwards, only when a context exists.
    /// </summary>
    public IDataLayerReader GetRecords(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
    {
      SqlConnection sqlConnection = _transactionContext != null ? _transactionContext.Connection : new SqlConnection(_connectionString);
      SqlCommand sqlCommand = ConvertDataLayerCommandToSqlCommand(command, sqlConnection);
      sqlCommand.CommandTimeout = CommandTimeout;
      CommandBehavior commandBehavior = CommandBehavior.CloseConnection;
      if (_transactionContext != null)
      {
        CheckThatTransactionIsStillValid();
        sqlCommand.Transaction = _transactionContext.Transaction;
        commandBehavior = CommandBehavior.Default;
      }
      else
      {
        sqlConnection.Open();
      }

      try
      {
        return new AdoNetDataLayerReader(sqlCommand.ExecuteReader(commandBehavior));
      }
      catch (Exception)
      {
        try
        {
          if (_transactionContext == null)
            sqlConnection.Close();
        }
        catch { /* intentionally left empty(?) */ }
        throw;
      }
    }

    public List<T> ObjectGeneratorGetRecords<T>() where T : IB1Object, new()
    {
      // A null where condition is passed through to BuildHeaderSql.
      return ObjectGeneratorGetRecords<T>(null);
    }

    /// <summary>
    /// Uses T's attributes to find its table, its field properties, its sub-object properties and
    /// its sub-table properties. Header rows become T instances keyed by an uppercased identifier.
    /// Sub-table lines are loaded in a second stage only when at least one header row was found.
    /// </summary>
    public List<T> ObjectGeneratorGetRecords<T>(string whereCondition) where T : IB1Object, new()
    {
      Dictionary<string, object> results = new Dictionary<string, object>();
      T record = new T();
      if (!(record is IB1Object))
        throw new Exception("T does not have the correct interface implementation");

      ObjectGeneratorHelper.B1ClassIdentiferInformation sapObjectTable = ObjectGeneratorHelper.GetInformationFromClassAttribute(record.GetType(), B1ClassIdentifierType.Table);
      List<ObjectGeneratorHelper.PropertyMap> headerFieldPropertyMap = ObjectGeneratorHelper.GetB1PropertyIdentiferMap(record.GetType(), B1PropertyIdentifierType.Field);
      List<ObjectGeneratorHelper.SubTablePropertyMap> subTablePropertyMap = ObjectGeneratorHelper.GetB1PropertySubTableMap(record.GetType());
      List<ObjectGeneratorHelper.SubObjectMap> subObjectMap = ObjectGeneratorHelper.GetB1PropertySubObjectMap(record.GetType());
      // When T has neither field nor sub-object mappings, no query runs. The dictionary stays
      // empty, which also skips the sub-table stage, and an empty list is returned.
      if (headerFieldPropertyMap.Count > 0 || subObjectMap.Count > 0)
      {
        StringBuilder sql = ObjectGeneratorHelper.BuildHeaderSql(false, whereCondition, headerFieldPropertyMap, sapObjectTable, subObjectMap);
        MapHeaderIntoRecords(typeof(T), sql.ToString(), headerFieldPropertyMap, subTablePropertyMap, results, subObjectMap);
      }

      // Sub-tables are read only after every header is in the results, because each line is
      // attached by looking its header up by key.
      if (subTablePropertyMap.Count > 0 && results.Count > 0)
      {
        CollectSubTableData(subTablePropertyMap, results);
      }

      return results.Values.Select(x => (T)x).ToList();
    }

    /// <summary>
    /// Works like the overload without parameters, but copies the caller's parameters into a
    /// DataLayerCommand. A null parameter list fails in the foreach only when T has header fields
    /// or sub-objects.
    /// </summary>
    public List<T> ObjectGeneratorGetRecords<T>(string whereCondition, List<IDataLayerCommandParameter> parameters) where T : IB1Object, new()
    {
      Dictionary<string, object> results = new Dictionary<string, object>();
      T record = new T();
      if (!(record is IB1Object))
        throw new Exception("T does not have the correct interface implementation");

      ObjectGeneratorHelper.B1ClassIdentiferInformation sapObjectTable = ObjectGeneratorHelper.GetInformationFromClassAttribute(record.GetType(), B1ClassIdentifierType.Table);
      List<ObjectGeneratorHelper.PropertyMap> headerFieldPropertyMap = ObjectGeneratorHelper.GetB1PropertyIdentiferMap(record.GetType(), B1PropertyIdentifierType.Field);
      List<ObjectGeneratorHelper.SubTablePropertyMap> subTablePropertyMap = ObjectGeneratorHelper.GetB1PropertySubTableMap(record.GetType());
      List<ObjectGeneratorHelper.SubObjectMap> subObjectMap = ObjectGeneratorHelper.GetB1PropertySubObjectMap(record.GetType());

      if (headerFieldPropertyMap.Count > 0 || subObjectMap.Count > 0)
      {
        DataLayerCommand command = new DataLayerCommand(ObjectGeneratorHelper.BuildHeaderSql(false, whereCondition, headerFieldPropertyMap, sapObjectTable, subObjectMap).ToString());
        foreach (IDataLayerCommandParameter parameter in parameters)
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
              // Every DateTime parameter here is added as DateOnly, so its time part is dropped
              // whatever DateTimeOptions the incoming parameter carries.
              command.AddParameter(parameter.Name, (DateTime)parameter.Value, DateTimeParameterOptions.DateOnly);
              break;
            default:
              throw new ArgumentOutOfRangeException();
          }
        }
        // The text from CommandTextWithPreparedParameters runs as a plain SQL string.
        // MapHeaderIntoRecords attaches no SqlParameter objects.
        MapHeaderIntoRecords(typeof(T), command.CommandTextWithPreparedParameters, headerFieldPropertyMap, subTablePropertyMap, results, subObjectMap);
      }

      if (subTablePropertyMap.Count > 0 && results.Count > 0)
      {
        CollectSubTableData(subTablePropertyMap, results);
      }

      return results.Values.Select(x => (T)x).ToList();
    }

    /// <summary>
    /// Runs SQL supplied by the caller instead of building it from T's table attribute. GetValues
    /// reads columns by each property's Uid, so the query must return columns with those names.
    /// </summary>
    public List<T> ObjectGeneratorGetRecordsFromQuery<T>(string commandText) where T : IB1Object, new()
    {
      Dictionary<string, object> results = new Dictionary<string, object>();
      T record = new T();
      if (!(record is IB1Object))
        throw new Exception("T does not have the correct interface implementation");
      List<ObjectGeneratorHelper.PropertyMap> headerFieldPropertyMap = ObjectGeneratorHelper.GetB1PropertyIdentiferMap(record.GetType(), B1PropertyIdentifierType.Field);
      List<ObjectGeneratorHelper.SubTablePropertyMap> subTablePropertyMap = ObjectGeneratorHelper.GetB1PropertySubTableMap(record.GetType());
      List<ObjectGeneratorHelper.SubObjectMap> subObjectMap = ObjectGeneratorHelper.GetB1PropertySubObjectMap(record.GetType());
      if (headerFieldPropertyMap.Count > 0 || subObjectMap.Count > 0)
      {
        MapHeaderIntoRecords(typeof(T), commandText, headerFieldPropertyMap, subTablePropertyMap, results, subObjectMap);
      }

      if (subTablePropertyMap.Count > 0 && results.Count > 0)
      {
        CollectSubTableData(subTablePropertyMap, results);
      }

      return results.Values.Select(x => (T)x).ToList();
    }

    /// <summary>
    /// Returns at most one row. If the reader has rows, it is moved onto the first one before being
    /// wrapped. With no rows, the record wraps a reader that was never read. Connection ownership
    /// follows GetRecords.
    /// </summary>
    public IDataLayerRecord GetRecord(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
    {
      SqlConnection internalUse = _transactionContext != null ? _transactionContext.Connection : new SqlConnection(_connectionString);
      SqlCommand command = new SqlCommand(commandText, internalUse)
      {
        CommandTimeout = CommandTimeout
      };

      CommandBehavior behavior = CommandBehavior.CloseConnection;
      if (_transactionContext != null)
      {
        CheckThatTransactionIsStillValid();
        command.Transaction = _transactionContext.Transaction;
        behavior = CommandBehavior.Default;
      }
      else
      {
        internalUse.Open();
      }

      try
      {

        // SingleRow is combined with the chosen behaviour, so a connection opened here is still
        // closed when the record's reader closes.
        SqlDataReader reader = command.ExecuteReader(behavior | CommandBehavior.SingleRow);
        if (reader.HasRows)
          reader.Read();

        return new AdoNetDataLayerRecord(reader);
      }
      catch (Exception)
      {
        try
        {
          if (_transactionContext == null)
            internalUse.Close();
        }
        catch { /* intentionally left empty(?) */ }
        throw;
      }
    }

    /// <summary>
    /// Parameterised version of GetRecord, with the same connection and transaction handling and
    /// the same single-row positioning.
    /// </summary>
    public IDataLayerRecord GetRecord(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
    {
      SqlConnection sqlConnection = _transactionContext != null ? _transactionContext.Connection : new SqlConnection(_connectionString);
      SqlCommand sqlCommand = ConvertDataLayerCommandToSqlCommand(command, sqlConnection);
      sqlCommand.CommandTimeout = CommandTimeout;
      CommandBehavior commandBehavior = CommandBehavior.CloseConnection;
      if (_transactionContext != null)
      {
        CheckThatTransactionIsStillValid();
        sqlCommand.Transaction = _transactionContext.Transaction;
        commandBehavior = CommandBehavior.Default;
      }
      else
      {
        sqlConnection.Open();
      }

      try
      {
        SqlDataReader sqlDataReader = sqlCommand.ExecuteReader(commandBehavior | CommandBehavior.SingleRow);
        if (sqlDataReader.HasRows)
          sqlDataReader.Read();
        return new AdoNetDataLayerRecord(sqlDataReader);
      }
      catch (Exception)
      {
        try
        {
          if (_transactionContext == null)
            sqlConnection.Close();
        }
        catch { /* intentionally left empty(?) */ }
        throw;
      }
    }

    /// <summary>
    /// Time limit in seconds, copied onto every command created here. It defaults to 0, which
    /// SqlCommand treats as waiting with no limit.
    /// </summary>
    public int CommandTimeout { get; set; }

    /// <summary>
    /// Reads the first column of each row as an integer. Closing the reader in finally releases it
    /// even when a conversion throws partway through.
    /// </summary>
    public List<int> GetListOfIntegers(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
    {
      List<int> toReturn = new List<int>();

      IDataLayerReader reader = GetRecords(command, options);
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

    /// <summary>
    /// Text overload. It also reads column 0 of every row and closes the reader whether or not a
    /// conversion fails.
    /// </summary>
    public List<int> GetListOfIntegers(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
    {
      List<int> toReturn = new List<int>();

      IDataLayerReader reader = GetRecords(commandText, options);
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

    /// <summary>
    /// Reads column 0 of each row as a double. Both decimal list methods go through these double
    /// readers.
    /// </summary>
    [Obsolete("DEV20150425: Candidate for deletion. Use GetListOfDecimals instead")]
    public List<double> GetListOfDoubles(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
    {
      List<double> toReturn = new List<double>();
      IDataLayerReader reader = GetRecords(command, options);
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

    /// <summary>
    /// Probably not a valid method, as it will introduce the issue of Culture
    /// </summary>
    [Obsolete("DEV20150425: Candidate for deletion. Use GetListOfDecimals instead")]
    public List<double> GetListOfDoubles(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
    {
      // Same loop as the command overload: values come from column 0, and the reader is closed in
      // finally.
      List<double> toReturn = new List<double>();

      IDataLayerReader reader = GetRecords(commandText, options);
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

    /// <summary>
    /// Builds on the double list and converts each value with the invariant culture, so an empty
    /// result set gives an empty list.
    /// </summary>
    public List<decimal> GetListOfDecimals(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
    {
      return GetListOfDoubles(command, options).Select(value => Convert.ToDecimal(value, CultureInfo.InvariantCulture)).ToList();
    }

    /// <summary>
    /// Text overload of the decimal list, built the same way through the double list.
    /// </summary>
    public List<decimal> GetListOfDecimals(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
    {
      return GetListOfDoubles(commandText, options).Select(value => Convert.ToDecimal(value, CultureInfo.InvariantCulture)).ToList();
    }

    /// <summary>
    /// Does nothing when a transaction already exists. Repeated calls therefore share one
    /// transaction, and the first commit or rollback ends it for all of them. The connection opened
    /// here stays open until that happens.
    /// </summary>
    public void BeginTransaction()
    {
      if (_transactionContext == null)
      {
        SqlConnection connection = new SqlConnection(_connectionString);
        connection.Open();
        _transactionContext = new AdoSqlTransactionContext(connection, connection.BeginTransaction());
      }
    }

    /// <summary>
    /// Does nothing without a context. If the validity check throws, the using block still disposes
    /// the connection and the finally block clears the context, so the provider returns to its
    /// no-transaction state either way.
    /// </summary>
    public void CommitTransaction()
    {
      if (_transactionContext != null)
      {
        try
        {
          using (SqlConnection connection = _transactionContext.Connection)
          {
            CheckThatTransactionIsStillValid();
            _transactionContext.Transaction.Commit();
            connection.Close();
            connection.Dispose();
            _transactionContext.Transaction.Dispose();
          }
        }
        finally
        {
          _transactionContext = null;
        }
      }
    }

    public void RollbackTransaction()
    {
      if (_transactionContext != null)
      {
        try
        {
          // Unlike commit, there is no validity check here. Rolling back must still release the
          // connection and clear the context after the transaction has already been broken, when
          // the transaction has no connection left and is not rolled back again.
          using (SqlConnection connection = _transactionContext.Connection)
          {
            // The transaction is disposed even when it was not rolled back here, so no part of the
            // context is left alive.
            if (_transactionContext.Transaction.Connection != null)
              _transactionContext.Transaction.Rollback();
            connection.Close();
            connection.Dispose();
            _transactionContext.Transaction.Dispose();
          }
        }
        finally
        {
          // Clearing the context in finally means a failing rollback still leaves later calls
          // running without a transaction.
          _transactionContext = null;
        }
      }
    }

    /// <summary>
    /// The table name is placed in square brackets with each "]" doubled, so a name such as a]b
    /// becomes [a]]b] and stays one quoted identifier. A null name becomes empty brackets. An empty
    /// table returns null, which GetValueAsInteger turns into 0, so the result is false.
    /// </summary>
    public bool HasRows(string table)
    {
      string query = "SELECT TOP 1 1 FROM [" + (table ?? String.Empty).Replace("]", "]]") + "]";

      return GetValueAsInteger(query) == 1;
    }

    /// <summary>
    /// Created once in the constructor and bound to this provider, so it follows the same
    /// transaction state.
    /// </summary>
    public IDataLayerUserTable UserTable { get; private set; }

    /// <summary>
    /// Reads column 0 of each row as a string and closes the reader in finally.
    /// </summary>
    public List<string> GetListOfStrings(string commandText, QueryParsingOptions options = QueryParsingOptions.Default)
    {
      List<string> toReturn = new List<string>();

      IDataLayerReader reader = GetRecords(commandText, options);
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
    /// Parameterised version of GetListOfStrings, with the same reading of column 0 and the same
    /// cleanup in finally.
    /// </summary>
    public List<string> GetListOfStrings(IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
    {
      List<string> toReturn = new List<string>();

      IDataLayerReader reader = GetRecords(command, options);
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

    #endregion

    #region ObjectGenerator Helpers

    /// <summary>
    /// Runs the header SQL and hands the reader to MapHeaderIntoRecordsRead. Inside a transaction
    /// the reader is disposed but the shared connection stays open. Outside one, the connection is
    /// created and disposed within this call.
    /// </summary>
    internal void MapHeaderIntoRecords(Type type, string sql, List<ObjectGeneratorHelper.PropertyMap> fieldPropertyMap, List<ObjectGeneratorHelper.SubTablePropertyMap> subTablePropertyMap, Dictionary<string, object> results, List<ObjectGeneratorHelper.SubObjectMap> subObjectMaps)
    {
      CommandBehavior internalUse = CommandBehavior.CloseConnection;
      if (_transactionContext != null)
      {
        CheckThatTransactionIsStillValid();
        internalUse = CommandBehavior.Default;
        using (SqlDataReader reader = new SqlCommand(sql, _transactionContext.Connection, _transactionContext.Transaction) { CommandTimeout = CommandTimeout }.ExecuteReader(internalUse))
        {
          MapHeaderIntoRecordsRead(type, fieldPropertyMap, subTablePropertyMap, results, reader, subObjectMaps);
        }
      }
      else
      {
        using (SqlConnection connection = new SqlConnection(_connectionString))
        {
          SqlCommand command = new SqlCommand(sql, connection);
          command.CommandTimeout = CommandTimeout;
          connection.Open();
          using (SqlDataReader reader = command.ExecuteReader(internalUse))
          {
            MapHeaderIntoRecordsRead(type, fieldPropertyMap, subTablePropertyMap, results, reader, subObjectMaps);
          }
        }
      }
    }

    /// <summary>
    /// Creates one instance of the type per row through its parameterless constructor. It fills the
    /// mapped fields and then each sub-object from the same row, and creates empty line
    /// collections. The row is stored under the uppercased value of the column named by the first
    /// sub-table map's HeaderPropertyUidToMatch. Without sub-tables, the key is a new GUID, so rows
    /// never collide.
    /// </summary>
    private void MapHeaderIntoRecordsRead(Type type, List<ObjectGeneratorHelper.PropertyMap> fieldPropertyMap, List<ObjectGeneratorHelper.SubTablePropertyMap> subTablePropertyMap, Dictionary<string, object> results, SqlDataReader reader, List<ObjectGeneratorHelper.SubObjectMap> subObjectMaps)
    {
      while (reader.Read())
      {
        object instanceObject = Activator.CreateInstance(type);
        string identifierValue = GetValues(reader, instanceObject, fieldPropertyMap, subTablePropertyMap.Count > 0 ? subTablePropertyMap[0].HeaderPropertyUidToMatch : null);
        foreach (ObjectGeneratorHelper.SubObjectMap subObjectMap in subObjectMaps)
        {
          object instanceSubObject = Activator.CreateInstance(subObjectMap.PropertyInfo.PropertyType);
          subObjectMap.PropertyInfo.SetValue(instanceObject, instanceSubObject, null);
          List<ObjectGeneratorHelper.PropertyMap> subFieldPropertyMap = ObjectGeneratorHelper.GetB1PropertyIdentiferMap(instanceSubObject.GetType(), B1PropertyIdentifierType.Field);
          // The identifier returned for a sub-object is discarded. Only the header's own fields
          // supply the dictionary key.
          GetValues(reader, instanceSubObject, subFieldPropertyMap, subTablePropertyMap.Count > 0 ? subTablePropertyMap[0].HeaderPropertyUidToMatch : null);
        }

        // The empty collections must exist before CollectSubTableData runs, because lines are
        // added to them through the Add method.
        InstantiateSubLinesProperties(instanceObject, subTablePropertyMap);
        // Dictionary.Add throws ArgumentException on a repeated key. Two headers whose identifiers
        // are "a1" and "A1" collide once uppercased.
        results.Add(identifierValue.ToUpperInvariant(), instanceObject);
      }
    }

    /// <summary>
    /// Each sub-table property receives a new instance of its declared type, so that type must be
    /// concrete and have a parameterless constructor.
    /// </summary>
    private void InstantiateSubLinesProperties(object objectToApplyDataTo, ICollection<ObjectGeneratorHelper.SubTablePropertyMap> subTablePropertyMap)
    {
      if (subTablePropertyMap.Count == 0)
        return;
      foreach (ObjectGeneratorHelper.SubTablePropertyMap map in subTablePropertyMap)
        map.PropertyInfo.SetValue(objectToApplyDataTo, Activator.CreateInstance(map.PropertyInfo.PropertyType), null);
    }

    /// <summary>
    /// Reads each mapped column by its Uid from the current row and assigns it through reflection.
    /// The return value starts as a fresh GUID and is replaced only when a String, Object, Integer,
    /// Enum or NullableInteger property has the Uid named by headerPropertyUid, compared without
    /// regard to case. A match on any other type sets the value and then throws.
    /// </summary>
    private string GetValues(SqlDataReader reader, object @object, IEnumerable<ObjectGeneratorHelper.PropertyMap> propertyMap, string headerPropertyUid)
    {
      string identifierValue = Guid.NewGuid().ToString();
      foreach (ObjectGeneratorHelper.PropertyMap map in propertyMap)
      {
        switch (map.ValueType)
        {
          case B1ValueType.String:
          case B1ValueType.Object:
            string getValueAsString = new AdoNetDataLayerReaderRow(reader).GetValueAsString(map.PropertyIdentifier.Uid);
            map.PropertyInfo.SetValue(@object, getValueAsString, null);
            if (headerPropertyUid != null && headerPropertyUid.ToUpperInvariant() == map.PropertyIdentifier.Uid.ToUpperInvariant())
              identifierValue = getValueAsString;
            break;
          case B1ValueType.Integer:
          case B1ValueType.Enum:
          case B1ValueType.NullableInteger:
            int getValueAsInteger = new AdoNetDataLayerReaderRow(reader).GetValueAsInteger(map.PropertyIdentifier.Uid);
            map.PropertyInfo.SetValue(@object, getValueAsInteger, null);
            // Integers are formatted with the invariant culture, so a key column read as the
            // integer 42 on one side and as the string "42" on the other still gives the same key.
            if (headerPropertyUid != null && headerPropertyUid.ToUpperInvariant() == map.PropertyIdentifier.Uid.ToUpperInvariant())
              identifierValue = getValueAsInteger.ToString(CultureInfo.InvariantCulture);
            break;
          case B1ValueType.B1Time:
            // The stored text is left-padded with zeros to four characters before parsing, so
            // "930" becomes "0930". A value that is already four characters or longer is passed
            // through unchanged.
            B1Time b1Time = new B1Time(new AdoNetDataLayerReaderRow(reader).GetValueAsString(map.PropertyIdentifier.Uid).PadLeft(4, '0'));
            map.PropertyInfo.SetValue(@object, b1Time, null);
            if (headerPropertyUid != null && headerPropertyUid.ToUpperInvariant() == map.PropertyIdentifier.Uid.ToUpperInvariant())
              throw new Exception("HeaderProperty was of an unsupported property type (Only string, int and enum are supported)");
            break;
          case B1ValueType.Double:
          case B1ValueType.NullableDouble:
            double getValueAsDouble = new AdoNetDataLayerReaderRow(reader).GetValueAsDouble(map.PropertyIdentifier.Uid);
            map.PropertyInfo.SetValue(@object, getValueAsDouble, null);
            if (headerPropertyUid != null && headerPropertyUid.ToUpperInvariant() == map.PropertyIdentifier.Uid.ToUpperInvariant())
              throw new Exception("HeaderProperty was of an unsupported property type (Only string, int and enum are supported)");
            break;
          case B1ValueType.Decimal:
          case B1ValueType.NullableDecimal:
            decimal getValueAsDecimal = new AdoNetDataLayerReaderRow(reader).GetValueAsDecimal(map.PropertyIdentifier.Uid);
            map.PropertyInfo.SetValue(@object, getValueAsDecimal, null);
            if (headerPropertyUid != null && headerPropertyUid.ToUpperInvariant() == map.PropertyIdentifier.Uid.ToUpperInvariant())
              throw new Exception("HeaderProperty was of an unsupported property type (Only string, int and enum are supported)");
            break;
          case B1ValueType.DateTime:
          case B1ValueType.NullableDateTime:
            DateTime getValueAsDateTime = new AdoNetDataLayerReaderRow(reader).GetValueAsDateTime(map.PropertyIdentifier.Uid);
            map.PropertyInfo.SetValue(@object, getValueAsDateTime, null);
            if (headerPropertyUid != null && headerPropertyUid.ToUpperInvariant() == map.PropertyIdentifier.Uid.ToUpperInvariant())
              throw new Exception("HeaderProperty was of an unsupported property type (Only string, int and enum are supported)");
            break;
          case B1ValueType.Boolean:
          case B1ValueType.NullableBoolean:
            bool getValueAsBoolean = new AdoNetDataLayerReaderRow(reader).GetValueAsBoolean(map.PropertyIdentifier.Uid);
            map.PropertyInfo.SetValue(@object, getValueAsBoolean, null);
            if (headerPropertyUid != null && headerPropertyUid.ToUpperInvariant() == map.PropertyIdentifier.Uid.ToUpperInvariant())
              throw new Exception("HeaderProperty was of an unsupported property type (Only string, int and enum are supported)");
            break;
          default:
            throw new ArgumentOutOfRangeException();
        }
      }
      return identifierValue;
    }

    /// <summary>
    /// Collecting the SubTable data for each header object, but using one request and afterwards identifying the right header using the identifier
    /// </summary>
    internal void CollectSubTableData(IEnumerable<ObjectGeneratorHelper.SubTablePropertyMap> subTablePropertyMap, Dictionary<string, object> results)
    {
      // One query per sub-table property. The line type is the property type's first generic
      // argument, so List<Line> maps Line. Properties whose line type has neither field nor
      // sub-object mappings are skipped.
      foreach (ObjectGeneratorHelper.SubTablePropertyMap map in subTablePropertyMap)
      {
        Type type = map.PropertyInfo.PropertyType.GetGenericArguments()[0];
        List<ObjectGeneratorHelper.PropertyMap> linesFieldPropertyMap = ObjectGeneratorHelper.GetB1PropertyIdentiferMap(type, B1PropertyIdentifierType.Field);
        List<ObjectGeneratorHelper.SubObjectMap> subObjectMap = ObjectGeneratorHelper.GetB1PropertySubObjectMap(type);
        if (linesFieldPropertyMap.Count == 0 && subObjectMap.Count == 0)
          continue;
        StringBuilder sqlLines = ObjectGeneratorHelper.BuildLineSql(false, results, linesFieldPropertyMap, map, subObjectMap);
        MapLinesIntoRecords(results, sqlLines, type, linesFieldPropertyMap, map, subObjectMap);
      }
    }

    /// <summary>
    /// Same connection handling as MapHeaderIntoRecords, but it runs the line SQL and attaches each
    /// row to its header.
    /// </summary>
    private void MapLinesIntoRecords(Dictionary<string, object> results, StringBuilder sqlLines, Type genericArgumentType, List<ObjectGeneratorHelper.PropertyMap> linesFieldPropertyMap, ObjectGeneratorHelper.SubTablePropertyMap subTableMap, List<ObjectGeneratorHelper.SubObjectMap> subObjectMap)
    {
      CommandBehavior internalUse = CommandBehavior.CloseConnection;
      if (_transactionContext != null)
      {
        CheckThatTransactionIsStillValid();
        internalUse = CommandBehavior.Default;
        using (SqlDataReader reader = new SqlCommand(sqlLines.ToString(), _transactionContext.Connection, _transactionContext.Transaction) { CommandTimeout = CommandTimeout }.ExecuteReader(internalUse))
        {
          MapLinesIntoRecordsRead(results, genericArgumentType, linesFieldPropertyMap, subTableMap, reader, subObjectMap);
        }
      }
      else
      {
        using (SqlConnection connection = new SqlConnection(_connectionString))
        {
          SqlCommand command = new SqlCommand(sqlLines.ToString(), connection);
          command.CommandTimeout = CommandTimeout;
          connection.Open();
          using (SqlDataReader reader = command.ExecuteReader(internalUse))
          {
            MapLinesIntoRecordsRead(results, genericArgumentType, linesFieldPropertyMap, subTableMap, reader, subObjectMap);
          }
        }
      }
    }

    /// <summary>
    /// Each line row is mapped like a header row. Its key comes from the column named by
    /// LinesPropertyUidToMatch and is uppercased to match the header keys. When that Uid is not
    /// among the line's mapped string or integer fields, the key is a fresh GUID that no header
    /// has, so the lookup throws.
    /// </summary>
    private void MapLinesIntoRecordsRead(Dictionary<string, object> results, Type genericArgumentType, List<ObjectGeneratorHelper.PropertyMap> linesFieldPropertyMap, ObjectGeneratorHelper.SubTablePropertyMap subTableMap, SqlDataReader reader, List<ObjectGeneratorHelper.SubObjectMap> subObjectMaps)
    {
      while (reader.Read())
      {
        object instanceObject = Activator.CreateInstance(genericArgumentType);
        string identifierValue = GetValues(reader, instanceObject, linesFieldPropertyMap, subTableMap.LinesPropertyUidToMatch);
        foreach (ObjectGeneratorHelper.SubObjectMap subObjectMap in subObjectMaps)
        {
          object instanceSubObject = Activator.CreateInstance(subObjectMap.PropertyInfo.PropertyType);
          subObjectMap.PropertyInfo.SetValue(instanceObject, instanceSubObject, null);
          List<ObjectGeneratorHelper.PropertyMap> subFieldPropertyMap = ObjectGeneratorHelper.GetB1PropertyIdentiferMap(instanceSubObject.GetType(), B1PropertyIdentifierType.Field);
          GetValues(reader, instanceSubObject, subFieldPropertyMap, subTableMap.LinesPropertyUidToMatch);
        }

        if (!results.ContainsKey(identifierValue.ToUpperInvariant()))
          throw new Exception("Could not map lines data as header result did not contain key: " + identifierValue);
        // Reads the collection that InstantiateSubLinesProperties put on the header, then calls
        // that collection type's Add method through reflection to append the line.
        object linesListObject = subTableMap.PropertyInfo.GetValue(results[identifierValue.ToUpperInvariant()], null);
        MethodInfo method = subTableMap.PropertyInfo.PropertyType.GetMethod("Add");
        method.Invoke(linesListObject, new []{ instanceObject });
      }
    }

    #endregion

    #region public DatabaseVersionInformation GetDatabaseVersionInformation()

    public DatabaseVersionInformation GetDatabaseVersionInformation()
    {
      string response = GetValueAsString("SELECT @@version");

      if (response.StartsWith("Microsoft SQL Server 2005"))
        return new DatabaseVersionInformation(DatabaseVersion.MsSql2005);

      if (response.StartsWith("Microsoft SQL Server 2008"))
        return new DatabaseVersionInformation(DatabaseVersion.MsSql2008);

      if (response.StartsWith("Microsoft SQL Server 2012"))
        return new DatabaseVersionInformation(DatabaseVersion.MsSql2012);

      if (response.StartsWith("Microsoft SQL Server 2014"))
        return new DatabaseVersionInformation(DatabaseVersion.MsSql2014);

      if (response.StartsWith("Microsoft SQL Server 2016"))
        return new DatabaseVersionInformation(DatabaseVersion.MsSql2016);

      return new DatabaseVersionInformation(DatabaseVersion.Unknown);
    }

    #endregion

    public bool IsHanaConnection { get { return false; } }
    /// <summary>
    /// Each read of this property returns a new mapper bound to this provider.
    /// </summary>
    public IQueryMapper QueryMapper { get { return new AdoNetDataLayerQueryMapper(this); } }

    /// <summary>
    /// Callers run this only when a context exists, so it throws when the transaction has lost its
    /// connection. The statement is then not executed at all, rather than running outside any
    /// transaction.
    /// </summary>
    private void CheckThatTransactionIsStillValid()
    {
      if (!InTransaction)
        throw new InvalidOperationException("Transaction has been broken by exception and the Transaction has been rolledback by ADO.NET. This code will not be run in a transaction and you would not be able to rollback this change.");
    }
  }
}
