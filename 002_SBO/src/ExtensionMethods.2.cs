/*
 * Copies the rows of a data layer query into a DataTable. GetRecordsAsDataTable walks the reader's
 * rows, and on the first row InitializeColumnMapAndDataTable builds both the column list and the
 * table schema. The names come from the reader and the types from that row. Every row is then read
 * with the typed getter for Integer, Double or DateTime columns, or as a string otherwise. The
 * reader is disposed when the loop ends, even if a read fails.
 */
using System;
using System.Collections.Generic;
using System.Data;
using SBO.DataAccess;

namespace SBO
{
    public static class ExtensionMethods
    {
        public static DataTable GetRecordsAsDataTable(this IDataLayerInstance dataLayerInstance, IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            // With no rows the table comes back with no columns either, since the schema is built
            // from the first row.
            var returnValue = new DataTable();

            using (var reader = dataLayerInstance.GetRecords(command, options))
            {
                var columnsMap = new List<Column>();

                foreach (var row in reader.Rows)
                {
                    InitializeColumnMapAndDataTable(columnsMap, reader, row, returnValue);

                    var rowToAdd = new List<object>();

                    foreach (var column in columnsMap)
                    {
                        switch (column.Type)
                        {
                            case DataLayerColumnType.Integer:
                                rowToAdd.Add(row.GetValueAsInteger(column.ColumnName));
                                break;

                            case DataLayerColumnType.Double:
                                rowToAdd.Add(row.GetValueAsDouble(column.ColumnName));
                                break;

                            case DataLayerColumnType.DateTime:
                                rowToAdd.Add(row.GetValueAsDateTime(column.ColumnName));
                                break;

                            default:
                                rowToAdd.Add(row.GetValueAsString(column.ColumnName));
                                break;
                        }
                    }

                    // Values go in by position, matching the order in which columns were added to
                    // the table.
                    returnValue.Rows.Add(rowToAdd.ToArray());
                }
            }

            return returnValue;
        }

        private static void InitializeColumnMapAndDataTable(List<Column> columnsMap,
            IDataLayerReader reader,
            IDataLayerReaderRow row,
            DataTable dataTable)
        {
            // Only the first row sets the schema; later rows are read with the types taken from
            // it.
            if (columnsMap.Count == 0)
            {
                for (var index = 0; index < reader.ColumnCount; index++)
                {
                    var columnName = reader.GetColumnName(index);
                    var type = row.GetColumnType(index);
                    var typeAsDotNetType = row.GetColumnTypeAsDotNetType(index);

                    columnsMap.Add(new Column(columnName, type));

                    dataTable.Columns.Add(columnName, typeAsDotNetType);
                }
            }
        }

        private class Column
        {
            public Column(string columnName, DataLayerColumnType type)
            {
                ColumnName = columnName;
                Type = type;
            }

            public string ColumnName { get; }

            public DataLayerColumnType Type { get; set; }
        }
    }
}
