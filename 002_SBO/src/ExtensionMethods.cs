/*
 * Runs a data-layer command and copies every returned row into a new DataTable. The columns are
 * built once, on the first row: each takes its name from the reader and its .NET type from that
 * row, while a parallel list of data-layer column kinds picks the typed getter used to read each
 * cell. Because columns are only created when a row exists, a query that returns no rows yields a
 * table with no columns at all.
 */
using System;
using System.Collections.Generic;
using System.Data;
using SBO.DataAccess;

// ReSharper disable once CheckNamespace
namespace SBO
{
    public static class ExtensionMethods
    {
        /// <summary>
        /// Gets the records as data table.
        /// </summary>
        /// <param name="dataLayerInstance">The data layer instance.</param>
        /// <param name="command">The command.</param>
        /// <param name="options"></param>
        /// <returns></returns>
        public static DataTable GetRecordsAsDataTable(this IDataLayerInstance dataLayerInstance, IDataLayerCommand command, QueryParsingOptions options = QueryParsingOptions.Default)
        {
            var result = new DataTable();
            // The using block disposes the reader even when reading or adding a row throws.
            using (var reader = dataLayerInstance.GetRecords(command, options))
            {
                // used to create the columns on the first iteration
                var columnsMap = new List<Column>();

                foreach (var row in reader.Rows)
                {
                    // Called for every row but acts only while columnsMap is empty, so later rows
                    // reuse the map built from the first.
                    InitializeColumnMapAndDataTable(columnsMap, reader, row, result);

                    var records = new List<object>();

                    foreach (var column in columnsMap)
                    {
                        // Integer, Double and DateTime kinds get their own typed getters; any
                        // other kind falls back to the string getter.
                        switch (column.Type)
                        {
                            case DataLayerColumnType.Integer:
                                records.Add(row.GetValueAsInteger( column.ColumnName));
                                break; 
                            case DataLayerColumnType.Double:
                                records.Add(row.GetValueAsDouble( column.ColumnName));
                                break;
                            case DataLayerColumnType.DateTime:
                                records.Add(row.GetValueAsDateTime( column.ColumnName));
                                break;
                            default:
                                records.Add(row.GetValueAsString( column.ColumnName));
                                break;
                        }
                    }

                    // the result is the following
                    // ItemCode, ItemName
                    // I000001,  Apples
                    // I000002,  Oranges
                    result.Rows.Add(records.ToArray());
                }
            }

            return result;
        }

        /// <summary>
        /// Pairs a column name with its data-layer kind so each row can pick the matching typed
        /// getter.
        /// </summary>
        private class Column
        {
            public string ColumnName { get; }

            public DataLayerColumnType Type { get; set; }
            public Column( string columnName, DataLayerColumnType type )
            {
                ColumnName = columnName;
                Type = type;
            }
        }

        /// <summary>
        /// Adds to columnsMap and to the DataTable's columns in the same loop, keeping both lists
        /// index-aligned.
        /// </summary>
        private static void InitializeColumnMapAndDataTable(
            List<Column> columnsMap,
            IDataLayerReader reader,
            IDataLayerReaderRow row,
            DataTable dataTable)
        {
            // only do this the first iteration
            if (columnsMap.Count == 0)
            {
                // Name and types come from the same index; types are taken from the first row only
                // and reused for every later row.
                for (var counter = 0; counter < reader.ColumnCount; counter++)
                {
                    var columnName = reader.GetColumnName( counter );
                    var type = row.GetColumnType( counter );
                    var dotNetType = row.GetColumnTypeAsDotNetType(counter);
                    columnsMap.Add( new Column( columnName, type ) );
                    dataTable.Columns.Add( columnName, dotNetType );
                }
            }
        }
    }
}
