/*
 * Reads typed values from the current row of an OdbcDataReader, by column name or by ordinal. Each
 * getter fetches the raw value, turns DBNull into null, and maps null or empty text to a default:
 * empty string, 0, DateTime.MinValue or false. Numbers and dates convert with the invariant
 * culture. Column types collapse into DateTime, Integer, Double or String.
 */
using System;
using System.Data.Odbc;
using System.Globalization;
using Boyum.TSQLToHANA;

namespace SBO.DataAccess.Hana
{
    internal class HanaDataLayerReaderRow : IDataLayerReaderRow
    {
        readonly OdbcDataReader _reader;

        public HanaDataLayerReaderRow(OdbcDataReader reader)
        {
            _reader = reader;
        }

        public object GetValueAsObject(string uid)
        {
            return GetValueAsObject(_reader, uid);
        }

        /// <summary>
        /// A NULL and an empty string both come back as string.Empty; IsDbNull tells them apart.
        /// </summary>
        public string GetValueAsString(string uid)
        {
            var value = GetValueAsObject(_reader, uid);
            if (value != null && !string.IsNullOrEmpty(value.ToString()))
            {
                return value.ToString();
            }
            return string.Empty;
        }

        public int GetValueAsInteger(string uid)
        {
            var value = GetValueAsObject(_reader, uid);
            if (value != null && !string.IsNullOrEmpty(value.ToString()))
            {
                // Convert.ToInt32 parses text, so "42" gives 42, and rounds a double to even, so
                // 2.5 gives 2. Non-numeric text throws FormatException.
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            return 0;
        }

        public double GetValueAsDouble(string uid)
        {
            var value = GetValueAsObject(_reader, uid);
            if (value != null && !string.IsNullOrEmpty(value.ToString()))
            {
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            return 0;
        }

        public decimal GetValueAsDecimal(string uid)
        {
            // Goes through double, so precision is limited to what a double holds, and
            // Convert.ToDecimal(double) keeps 15 significant digits.
            return Convert.ToDecimal(GetValueAsDouble(uid), CultureInfo.InvariantCulture);
        }

        public DateTime GetValueAsDateTime(string uid)
        {
            var value = GetValueAsObject(_reader, uid);
            if (value == null || string.IsNullOrEmpty(value.ToString()))
            {
                return DateTime.MinValue;
            }
            var result = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
            // 30 December 1899 is reported as DateTime.MinValue, the same value a NULL gives.
            if (result == new DateTime(1899, 12, 30))
            {
                result = DateTime.MinValue;
            }
            return result;
        }

        public bool GetValueAsBoolean(string uid)
        {
            // Only "Y" or "y" yields true; "N", "Yes", "1" and NULL all yield false.
            return GetValueAsString(uid).ToUpperInvariant() == "Y";
        }

        public DataLayerColumnType GetColumnType(string uid)
        {
            // GetOrdinal throws if no column matches uid.
            var t = _reader.GetFieldType(_reader.GetOrdinal(uid));
            if (t == typeof(DateTime))
            {
                return DataLayerColumnType.DateTime;
            }
            if (t == typeof(Int16) || t == typeof(Int32) || t == typeof(Int64))
            {
                return DataLayerColumnType.Integer;
            }
            // Single, Double and Decimal all report Double. Any other type, such as Boolean, byte
            // or Guid, falls through to String.
            if (t == typeof(Double) || t == typeof(Decimal) || t== typeof(Single))
            {
                return DataLayerColumnType.Double;
            }
            
            return DataLayerColumnType.String;
        }

        /// <summary>
        /// The ordinal overloads repeat the name-based logic; only the way the column is located
        /// differs.
        /// </summary>
        public string GetValueAsString(int index)
        {
            var value = GetValueAsObject(_reader, index);
            if (value != null && !string.IsNullOrEmpty(value.ToString()))
            {
                return value.ToString();
            }
            return string.Empty;
        }

        public int GetValueAsInteger(int index)
        {
            var value = GetValueAsObject(_reader, index);
            if (value != null && !string.IsNullOrEmpty(value.ToString()))
            {
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            return 0;
        }

        public double GetValueAsDouble(int index)
        {
            var value = GetValueAsObject(_reader, index);
            if (value != null && !string.IsNullOrEmpty(value.ToString()))
            {
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            return 0;
        }

        public decimal GetValueAsDecimal(int index)
        {
            return Convert.ToDecimal(GetValueAsDouble(index), CultureInfo.InvariantCulture);
        }

        public DateTime GetValueAsDateTime(int index)
        {
            var value = GetValueAsObject(_reader, index);
            if (value == null || string.IsNullOrEmpty(value.ToString()))
            {
                return DateTime.MinValue;
            }
            var result = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
            if (result == new DateTime(1899, 12, 30))
            {
                result = DateTime.MinValue;
            }
            return result;
        }

        public bool GetValueAsBoolean(int index)
        {
            return GetValueAsString(index).ToUpperInvariant() == "Y";
        }

        public DataLayerColumnType GetColumnType(int index)
        {
            var t = _reader.GetFieldType(index);
            if (t == typeof(DateTime))
            {
                return DataLayerColumnType.DateTime;
            }
            if (t == typeof(Int16) || t == typeof(Int32) || t == typeof(Int64))
            {
                return DataLayerColumnType.Integer;
            }
            if (t == typeof(Double) || t == typeof(Decimal) || t == typeof(Single))
            {
                return DataLayerColumnType.Double;
            }
            
            return DataLayerColumnType.String;
        }

        public string GetColumnName(int index)
        {
            return _reader.GetName(index);
        }


        public string GetColumnName(string uid)
        {
            // Resolves uid to an ordinal and reads the name back as the reader reports it.
            var index = _reader.GetOrdinal(uid);
            return _reader.GetName(index);
        }


        public bool IsDbNull(string uid)
        {
            return _reader.IsDBNull(_reader.GetOrdinal(uid));
        }

        object GetValueAsObject(OdbcDataReader reader, int index)
        {
            // Indexing with an ordinal outside 0 to FieldCount-1 throws.
            var result = reader[index];
            if (result == DBNull.Value)
            {   // convert db result to null
                result = null;
            }
            return result;
        }

        object GetValueAsObject(OdbcDataReader reader, string fieldName)
        {
            var result = reader[fieldName];
            if (result == DBNull.Value)
            {   // convert db result to null
                result = null;
            }
            return result;
        }

    }
}
