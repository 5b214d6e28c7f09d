/*
 * Writes IB1Object instances to user tables by turning each object into a column-to-value map and
 * building INSERT, UPDATE or DELETE text against "@" plus the resolved table name. Values are
 * inlined through FormattedForSqlString, while Code is bound as an @Code parameter in the update,
 * the delete and the existence check. Writes run with QueryParsingOptions.NoConversion; only the
 * existence query passes Default.
 */
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System;

namespace SBO.DataAccess.Hana
{
    public class HanaDataLayerUserTable : DataLayerUserTable
    {
        readonly HanaDataLayerProvider _parent;

        public HanaDataLayerUserTable(HanaDataLayerProvider parent)
        {
            _parent = parent;
        }

        public override string AddRecord(IB1Object @object, UserTableAddOption option = UserTableAddOption.ManualCodeAndName)
        {
            var tableName = GetTableName(@object.GetType());
            var fieldsAndValues = TurnObjectIntoFieldsAndValues(@object, option);
            // Code and Name must both be present and non-null; otherwise nothing is written and a
            // plain Exception is thrown.
            if (!fieldsAndValues.ContainsKey("Code") || !fieldsAndValues.ContainsKey("Name") || fieldsAndValues["Code"].Value == null || fieldsAndValues["Name"].Value == null)
            {
                throw new Exception("Code or name was not defined");
            }

            _parent.ExecuteCommand(CreateInsertSql(tableName, fieldsAndValues), QueryParsingOptions.NoConversion);

            // Returns the Code held in the map, which depends on the add option given to
            // TurnObjectIntoFieldsAndValues.
            return fieldsAndValues["Code"].Value.ToString();
        }

        public override void AddRecordIfItDoesNotExist(IB1Object @object)
        {
            var tableName = GetTableName(@object.GetType());
            var fieldsAndValues = TurnObjectIntoFieldsAndValues(@object, UserTableAddOption.ManualCodeAndName);
            if (!fieldsAndValues.ContainsKey("Code") || !fieldsAndValues.ContainsKey("Name") ||
                fieldsAndValues["Code"].Value == null || fieldsAndValues["Name"].Value == null)
            {
                throw new Exception("Code or name was not defined");
            }

            // Selecting the literal 'Y' lets the provider's boolean lookup answer whether a row
            // with this Code exists.
            IDataLayerCommand command = new DataLayerCommand(
                string.Format("SELECT 'Y' FROM \"@{0}\" WHERE \"Code\" = @Code", tableName));
            command.AddParameter("@Code", fieldsAndValues["Code"].Value.ToString());
            var record = _parent.GetValueAsBoolean(command, QueryParsingOptions.Default);

            if (record)
            {   // if the record exists just update it.
                UpdateRecord(tableName, fieldsAndValues);
                return;
            }

            // Reached only when no row with this Code was found.
            _parent.ExecuteCommand(CreateInsertSql(tableName, fieldsAndValues), QueryParsingOptions.NoConversion);
        }

        void UpdateRecord(string tableName, Dictionary<string, SqlValue> fieldsAndValues)
        {
            if (!fieldsAndValues.ContainsKey("Code") || fieldsAndValues["Code"].Value == null)
            {
                throw new Exception("Code was not defined");
            }

            IDataLayerCommand command = new DataLayerCommand(CreateUpdateSql(tableName, fieldsAndValues));

            // The update text ends with WHERE "Code" = @Code, so this parameter selects the row,
            // while the SET list also carries Code's inlined value.
            command.AddParameter("@Code", fieldsAndValues["Code"].Value.ToString());

            _parent.ExecuteCommand(command, QueryParsingOptions.NoConversion);
        }
        
        /// <summary>
        /// Takes Code from the object because it uses ManualCodeAndName; the private overload
        /// throws if Code is missing.
        /// </summary>
        public override void UpdateRecord(IB1Object @object)
        {
            var tableName = GetTableName(@object.GetType());
            var fieldsAndValues = TurnObjectIntoFieldsAndValues(@object, UserTableAddOption.ManualCodeAndName);
            
            UpdateRecord(tableName, fieldsAndValues);
        }

        public override void RemoveRecord(IB1Object @object)
        {
            var tableName = GetTableName(@object.GetType());
            var fieldsAndValues = TurnObjectIntoFieldsAndValues(@object, UserTableAddOption.ManualCodeAndName);
            if (!fieldsAndValues.ContainsKey("Code") || fieldsAndValues["Code"].Value == null)
            {
                throw new Exception("Code was not defined");
            }            

            // Only Code identifies the row to delete; the other mapped values are not used.
            IDataLayerCommand command = new DataLayerCommand(CreateDeleteSql(tableName));
            command.AddParameter("@Code", fieldsAndValues["Code"].Value.ToString());
            _parent.ExecuteCommand(command, QueryParsingOptions.NoConversion);
        }

        string CreateInsertSql(string tableName, Dictionary<string, DataLayerUserTable.SqlValue> partsOfInsertStatement)
        {
            var sb = new StringBuilder();
            sb.AppendFormat("INSERT INTO \"@{0}\"", tableName);
            sb.Append(" (");
            // Columns come from Keys and values from Values, which a Dictionary enumerates in the
            // same order, so each value lines up with its column. For example, {Code, Name} gives
            // INSERT INTO "@T" ("Code", "Name") VALUES  (code value, name value).
            sb.Append(string.Join(", ", partsOfInsertStatement.Keys.Select(x => string.Format("\"{0}\"", x)).ToArray()));
            sb.Append(")");
            sb.Append(" VALUES ");
            sb.Append(" (");
            sb.Append(string.Join(", ", partsOfInsertStatement.Values.Select(x => x.FormattedForSqlString).ToArray()));
            sb.Append(")");

            return sb.ToString();
        }

        string CreateUpdateSql(string tableName, Dictionary<string, SqlValue> partsOfInsertStatement)
        {
            var sb = new StringBuilder();
            sb.AppendFormat("UPDATE \"@{0}\" SET ", tableName);
            // Every mapped column, Code included, goes into SET, for example SET "Code" = x,
            // "Name" = y WHERE "Code" = @Code.
            sb.Append(string.Join(", ", partsOfInsertStatement.Select(x => string.Format("\"{0}\" = {1}", x.Key, x.Value.FormattedForSqlString)).ToArray()));
            sb.Append(" WHERE \"Code\" = @Code");

            return sb.ToString();
        }

        string CreateDeleteSql(string tableName)
        {
            var sb = new StringBuilder();
            sb.AppendFormat("DELETE FROM \"@{0}\" WHERE \"Code\" = @Code", tableName);

            return sb.ToString();
        }

    }
}
