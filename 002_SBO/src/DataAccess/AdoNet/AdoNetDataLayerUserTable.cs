/*
 * Writes IB1Object instances to user tables addressed as [@tableName] through the parent
 * AdoNetDataLayerProvider. Each public operation first turns the object into a map from column
 * name to SqlValue and checks that Code is present, and for adds Name as well. It then builds
 * INSERT, UPDATE or DELETE text, binds the parameters and runs the command with ExecuteCommand.
 * Rows are identified by Code, bound as @Code. String values are sent as @ValueN parameters, while
 * other values are written into the SQL as formatted text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SBO.DataAccess.AdoNet
{
    public class AdoNetDataLayerUserTable : DataLayerUserTable
    {
        private readonly AdoNetDataLayerProvider _parent;

        public AdoNetDataLayerUserTable(AdoNetDataLayerProvider parent)
        {
            this._parent = parent;
        }

        /// <summary>
        /// Returns the Code from the map, which is the value that was inserted.
        /// </summary>
        public override string AddRecord(IB1Object @object, UserTableAddOption option = UserTableAddOption.ManualCodeAndName)
        {
            var tableName = GetTableName(@object.GetType());
            Dictionary<string, SqlValue> fieldsAndValues = this.TurnObjectIntoFieldsAndValues(@object, option);

            // Both keys must exist with non-null values, so a missing Name rejects the add even
            // when Code is set.
            if (!fieldsAndValues.ContainsKey("Code") || !fieldsAndValues.ContainsKey("Name") || fieldsAndValues["Code"].Value == null || fieldsAndValues["Name"].Value == null)
            {
                throw new Exception("Could not add record: Code or name was not defined");
            }

            IDataLayerCommand insertCommand = new DataLayerCommand(this.CreateInsertSql(tableName, fieldsAndValues));
            this.AddValueParameters(insertCommand, fieldsAndValues);
            this._parent.ExecuteCommand(insertCommand);

            return fieldsAndValues["Code"].Value.ToString();
        }

        /// <summary>
        /// An existing row with the same Code is left alone.
        /// </summary>
        public override void AddRecordIfItDoesNotExist(IB1Object @object)
        {
            var tableName = GetTableName(@object.GetType());
            Dictionary<string, SqlValue> fieldsAndValues = this.TurnObjectIntoFieldsAndValues(@object, UserTableAddOption.ManualCodeAndName);

            if (!fieldsAndValues.ContainsKey("Code") || !fieldsAndValues.ContainsKey("Name") || fieldsAndValues["Code"].Value == null || fieldsAndValues["Name"].Value == null)
            {
                throw new Exception("Could not add record: Code or name was not defined");
            }

            // The insert is skipped only when the provider reads the selected 'Y' as true, which
            // happens when a row with this Code exists.
            IDataLayerCommand command = new DataLayerCommand(string.Format("SELECT 'Y' FROM [@{0}] WHERE Code = @Code", tableName));
            command.AddParameter("@Code", fieldsAndValues["Code"].Value.ToString());

            if (!this._parent.GetValueAsBoolean(command))
            {
                IDataLayerCommand insertCommand = new DataLayerCommand(this.CreateInsertSql(tableName, fieldsAndValues));
                this.AddValueParameters(insertCommand, fieldsAndValues);
                this._parent.ExecuteCommand(insertCommand);
            }
        }

        private void UpdateRecord(string tableName, Dictionary<string, SqlValue> fieldsAndValues)
        {
            if (!fieldsAndValues.ContainsKey("Code") || fieldsAndValues["Code"].Value == null)
                throw new Exception("Code was not defined");

            IDataLayerCommand command = new DataLayerCommand(this.CreateUpdateSql(tableName, fieldsAndValues));
            // @Code is added alongside the value parameters because the WHERE clause refers to it
            // by name.
            command.AddParameter("@Code", fieldsAndValues["Code"].Value.ToString());
            this.AddValueParameters(command, fieldsAndValues);

            this._parent.ExecuteCommand(command);
        }

        public override void UpdateRecord(IB1Object @object)
        {
            var tableName = GetTableName(@object.GetType());
            Dictionary<string, SqlValue> fieldsAndValues = this.TurnObjectIntoFieldsAndValues(@object, UserTableAddOption.ManualCodeAndName);

            this.UpdateRecord(tableName, fieldsAndValues);
        }

        public override void RemoveRecord(IB1Object @object)
        {
            var tableName = GetTableName(@object.GetType());
            // The whole object is converted, although only Code is used for the delete.
            Dictionary<string, SqlValue> fieldsAndValues = this.TurnObjectIntoFieldsAndValues(@object, UserTableAddOption.ManualCodeAndName);

            if (!fieldsAndValues.ContainsKey("Code") || fieldsAndValues["Code"].Value == null)
                throw new Exception("Code was not defined");

            IDataLayerCommand command = new DataLayerCommand(this.CreateDeleteSql(tableName));
            command.AddParameter("@Code", fieldsAndValues["Code"].Value.ToString());

            this._parent.ExecuteCommand(command);
        }

        private string CreateInsertSql(string tableName, Dictionary<string, SqlValue> partsOfInsertStatement)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("INSERT INTO [@{0}]", tableName);
            sb.Append(" (");

            // The Keys and Values of one Dictionary enumerate in matching order, so column names
            // line up with value expressions. For example, {Code:"A", Name:"B", U_Qty:5} gives
            // INSERT INTO [@T] (Code, Name, U_Qty) VALUES (@Value0, @Value1, <formatted 5>).
            sb.Append(string.Join(", ", partsOfInsertStatement.Keys.ToArray()));

            sb.Append(")");
            sb.Append(" VALUES ");
            sb.Append(" (");

            sb.Append(string.Join(", ", partsOfInsertStatement.Values.Select((x, i) => this.GetValueExpression(i, x)).ToArray()));

            sb.Append(")");

            return sb.ToString();
        }

        private string CreateUpdateSql(string tableName, Dictionary<string, SqlValue> partsOfInsertStatement)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("UPDATE [@{0}] SET ", tableName);

            // Positions come from the same enumeration as the insert, so the example above becomes
            // SET Code = @Value0, Name = @Value1, U_Qty = <formatted 5> WHERE Code = @Code.
            sb.Append(string.Join(", ", partsOfInsertStatement.Select((x, i) => string.Format("{0} = {1}", x.Key, this.GetValueExpression(i, x.Value))).ToArray()));

            sb.Append(" WHERE Code = @Code");

            return sb.ToString();
        }

        private string CreateDeleteSql(string tableName)
        {
            StringBuilder sb = new StringBuilder();

            sb.AppendFormat("DELETE [@{0}] WHERE Code = @Code", tableName);

            return sb.ToString();
        }

        private static string GetValueParameterName(int index)
        {
            return "@Value" + index.ToString(CultureInfo.InvariantCulture);
        }

        private string GetValueExpression(int index, SqlValue value)
        {
            // Only string values become parameters; every other value, including null, is inlined
            // through FormattedForSqlString.
            return value.Value is string ? GetValueParameterName(index) : value.FormattedForSqlString;
        }

        private void AddValueParameters(IDataLayerCommand command, Dictionary<string, SqlValue> fieldsAndValues)
        {
            int index = 0;
            // The counter advances for every value, string or not, so the names match the
            // positions used in the SQL. In the example, @Value0 and @Value1 are bound and no
            // @Value2 exists.
            foreach (var value in fieldsAndValues.Values)
            {
                var text = value.Value as string;
                if (text != null)
                {
                    command.AddParameter(GetValueParameterName(index), text);
                }
                index++;
            }
        }
    }
}
