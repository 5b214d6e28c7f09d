/*
 * Writes IB1Object instances into their user-defined table with SQL commands that run through the
 * parent HanaDataLayerProvider with query conversion turned off. Each public method gets the table
 * name from the object's type and the column/value pairs from TurnObjectIntoFieldsAndValues. It
 * then checks that the key fields are present and builds INSERT, UPDATE or DELETE text. A record
 * is always identified by its Code column, passed as the @Code parameter wherever a WHERE clause
 * is needed.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;
using System.Text;

namespace SBO.DataAccess.Hana
{
	public class HanaDataLayerUserTable : DataLayerUserTable
	{
		private readonly HanaDataLayerProvider _parent;

		public HanaDataLayerUserTable(HanaDataLayerProvider parent)
		{
			_parent = parent;
		}

		/// <summary>
		/// Both Code and Name must be in the field map with non-null values, or the method throws
		/// before touching the database. It returns the inserted Code as text.
		/// </summary>
		public override string AddRecord(IB1Object @object, UserTableAddOption option = UserTableAddOption.ManualCodeAndName)
		{
			var tableName = GetTableName(@object.GetType());
			var fields = TurnObjectIntoFieldsAndValues(@object, option);
			if (fields.ContainsKey("Code") == false ||
				fields.ContainsKey("Name") == false ||
				fields["Code"].Value == null ||
				fields["Name"].Value == null)
				throw new Exception("Code or name was not defined");
			_parent.ExecuteCommand(CreateInsertSql(tableName, fields), QueryParsingOptions.NoConversion);
			return fields["Code"].Value.ToString();
		}

		public override void AddRecordIfItDoesNotExist(IB1Object @object)
		{
			var tableName = GetTableName(@object.GetType());
			var fields = TurnObjectIntoFieldsAndValues(@object, UserTableAddOption.ManualCodeAndName);
			if (fields.ContainsKey("Code") == false ||
				fields.ContainsKey("Name") == false ||
				fields["Code"].Value == null ||
				fields["Name"].Value == null)
				throw new Exception("Code or name was not defined");
			// Selects the literal 'Y' for a row with this Code. The insert below runs only when
			// the provider's boolean read of that result is false, and the check and the insert
			// are two separate commands.
			IDataLayerCommand command = new DataLayerCommand(string.Format("SELECT 'Y' FROM \"@{0}\" WHERE \"Code\" = @Code", tableName));
			command.AddParameter("@Code", fields["Code"].Value.ToString());
			var result = _parent.GetValueAsBoolean(command, QueryParsingOptions.NoConversion);
			if (result == false)
			{
				_parent.ExecuteCommand(CreateInsertSql(tableName, fields), QueryParsingOptions.NoConversion);
			}
		}

		private void UpdateRecord(string tableName, Dictionary<string, SqlValue> fieldsAndValues)
		{
			if (fieldsAndValues.ContainsKey("Code") == false ||
				fieldsAndValues["Code"].Value == null)
				throw new Exception("Code was not defined");

			// The SET list includes every mapped field, Code as well, so Code is set to its own
			// value. The row is matched through the @Code parameter.
			IDataLayerCommand command = new DataLayerCommand(CreateUpdateSql(tableName, fieldsAndValues));
			command.AddParameter("@Code", fieldsAndValues["Code"].Value.ToString());
			_parent.ExecuteCommand(command, QueryParsingOptions.NoConversion);
		}

		public override void UpdateRecord(IB1Object @object)
		{
			var tableName = GetTableName(@object.GetType());
			var fields = TurnObjectIntoFieldsAndValues(@object, UserTableAddOption.ManualCodeAndName);
			UpdateRecord(tableName, fields);
		}

		public override void RemoveRecord(IB1Object @object)
		{
			var tableName = GetTableName(@object.GetType());
			var fields = TurnObjectIntoFieldsAndValues(@object, UserTableAddOption.ManualCodeAndName);
			if (fields.ContainsKey("Code") == false ||
				fields["Code"].Value == null)
				throw new Exception("Code was not defined");
			IDataLayerCommand command = new DataLayerCommand(CreateDeleteSql(tableName));
			command.AddParameter("@Code", fields["Code"].Value.ToString());
			_parent.ExecuteCommand(command, QueryParsingOptions.NoConversion);
		}

		private string CreateInsertSql(string tableName, Dictionary<string, SqlValue> partsOfInsertStatement)
		{
			var builder = new StringBuilder();
			builder.AppendFormat("INSERT INTO \"@{0}\"", tableName);
			builder.Append(" (");
			builder.Append(String.Join(", ", partsOfInsertStatement.Keys.Select(x => string.Format("\"{0}\"", x)).ToArray()));
			builder.Append(")");
			builder.Append(" VALUES ");
			builder.Append(" (");
			builder.Append(String.Join(", ", partsOfInsertStatement.Values.Select(x => x.FormattedForSqlString).ToArray()));
			builder.Append(")");
			return builder.ToString();
		}

		private string CreateUpdateSql(string tableName, Dictionary<string, SqlValue> partsOfInsertStatement)
		{
			var builder = new StringBuilder();
			builder.AppendFormat("UPDATE \"@{0}\" SET ", tableName);

			builder.Append(String.Join(", ", partsOfInsertStatement.Select(x => string.Format("\"{0}\" = {1}", x.Key, x.Value.FormattedForSqlString)).ToArray()));
			builder.Append(" WHERE \"Code\" = @Code");
			return builder.ToString();
		}

		private string CreateDeleteSql(string tableName)
		{
			var builder = new StringBuilder();
			builder.AppendFormat("DELETE FROM \"@{0}\" WHERE \"Code\" = @Code", tableName);
			return builder.ToString();
		}
	}
}
