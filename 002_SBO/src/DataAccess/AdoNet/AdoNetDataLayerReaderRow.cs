/*
 * Reads typed values from the current row of a SqlDataReader, by column name or by index. Every
 * getter first turns DBNull into null, and a null or whitespace-only value yields a default: empty
 * string, 0, DateTime.MinValue or false. Decimals go through the double getter and booleans
 * through the string getter. Column types are reduced to four DataLayerColumnType kinds. The row
 * holds only the reader, so it reflects whatever row the reader is positioned on.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;

namespace SBO.DataAccess.AdoNet
{
    internal class AdoNetDataLayerReaderRow : IDataLayerReaderRow
    {
        private readonly SqlDataReader _reader;

        public AdoNetDataLayerReaderRow(SqlDataReader reader)
        {
            this._reader = reader;
        }

        public object GetValueAsObject(string uid)
        {
            return this.GetValueAsObject(this._reader, uid);
        }

        public string GetValueAsString(string uid)
        {
            var value = this.GetValueAsObject(this._reader, uid);
            // Whitespace-only text counts as empty. This name-based getter returns trimmed text,
            // unlike the index-based one.
            if (value != null && !string.IsNullOrEmpty(value.ToString().Trim()))
            {
                return value.ToString().Trim();
            }
            return string.Empty;
        }

        public int GetValueAsInteger(string uid)
        {
            var value = this.GetValueAsObject(this._reader, uid);
            if (value != null && !string.IsNullOrEmpty(value.ToString().Trim()))
            {
                // Convert.ToInt32 rounds a double to the nearest even integer (2.5 gives 2) and
                // throws FormatException on non-numeric text.
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            return 0;
        }

        public double GetValueAsDouble(string uid)
        {
            var value = this.GetValueAsObject(this._reader, uid);
            if (value != null && !string.IsNullOrEmpty(value.ToString().Trim()))
            {
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            return 0;
        }

        public decimal GetValueAsDecimal(string uid)
        {
            // The value passes through double, so at most about 15 significant digits survive the
            // conversion back to decimal.
            return Convert.ToDecimal(GetValueAsDouble(uid), CultureInfo.InvariantCulture);
        }

        public DateTime GetValueAsDateTime(string uid)
        {
            var value = this.GetValueAsObject(this._reader, uid);
            if (value != null && !string.IsNullOrEmpty(value.ToString().Trim()))
            {
                var dateTime = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                // The sentinel date constructed here, at midnight, is treated as an empty date and
                // returned as DateTime.MinValue, the same as null.
                if (dateTime == new DateTime(1899, 12, 30))
                    dateTime = DateTime.MinValue;

                return dateTime;
            }
            return DateTime.MinValue;
        }

        public bool GetValueAsBoolean(string uid)
        {
            // Only "Y" in either case is true; "N", empty, null or any other text is false.
            return this.GetValueAsString(uid).ToUpperInvariant() == "Y";
        }

        public DataLayerColumnType GetColumnType(string uid)
        {
            // GetOrdinal resolves the name first, so an unknown name throws
            // IndexOutOfRangeException. Byte, bool, Guid and every other unlisted type fall
            // through to String.
            var dataType = this._reader.GetFieldType(this._reader.GetOrdinal(uid));
            if (dataType == typeof(DateTime))
            {
                return DataLayerColumnType.DateTime;
            }

            if (dataType == typeof(short) || dataType == typeof(int) || dataType == typeof(long))
            {
                return DataLayerColumnType.Integer;
            }

            if (dataType == typeof(double) || dataType == typeof(decimal) || dataType == typeof(float))
            {
                return DataLayerColumnType.Double;
            }

            return DataLayerColumnType.String;
        }



        public string GetValueAsString(int index)
        {
            var value = this.GetValueAsObject(this._reader, index);
            if (value != null && !string.IsNullOrEmpty(value.ToString().Trim()))
            {
                // Returns the text untrimmed, so " Y " stays padded and GetValueAsBoolean(int)
                // reads it as false.
                return value.ToString();
            }
            return string.Empty;
        }

        public int GetValueAsInteger(int index)
        {
            var value = this.GetValueAsObject(this._reader, index);
            if (value != null && !string.IsNullOrEmpty(value.ToString().Trim()))
            {
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            return 0;
        }

        public double GetValueAsDouble(int index)
        {
            var value = this.GetValueAsObject(this._reader, index);
            if (value != null && !string.IsNullOrEmpty(value.ToString().Trim()))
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
            var value = this.GetValueAsObject(this._reader, index);
            if (value != null && !string.IsNullOrEmpty(value.ToString().Trim()))
            {
                var dateTime = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                if (dateTime == new DateTime(1899, 12, 30))
                    dateTime = DateTime.MinValue;

                return dateTime;
            }
            return DateTime.MinValue;
        }

        public bool GetValueAsBoolean(int index)
        {
            return this.GetValueAsString(index).ToUpperInvariant() == "Y";
        }

        public DataLayerColumnType GetColumnType(int index)
        {
            var dataType = this._reader.GetFieldType(index);
            if (dataType == typeof(DateTime))
            {
                return DataLayerColumnType.DateTime;
            }

            if (dataType == typeof(short) || dataType == typeof(int) || dataType == typeof(long))
            {
                return DataLayerColumnType.Integer;
            }

            if (dataType == typeof(double) || dataType == typeof(decimal) || dataType == typeof(float))
            {
                return DataLayerColumnType.Double;
            }

            return DataLayerColumnType.String;
        }

        /// <summary>
        /// Used by the index getters; turning DBNull into null lets their null checks catch it.
        /// </summary>
        private object GetValueAsObject(SqlDataReader reader, int index)
        {
            object value = reader[index];
            if (value == DBNull.Value)
                value = null;

            return value;
        }

        /// <summary>
        /// Used by the name getters, with the same DBNull handling.
        /// </summary>
        private object GetValueAsObject(SqlDataReader reader, string fieldName)
        {
            object value = reader[fieldName];
            if (value == DBNull.Value)
                value = null;

            return value;
        }

        /// <summary>
        /// Returns the raw CLR type, without the reduction that GetColumnType applies.
        /// </summary>
        public Type GetColumnTypeAsDotNetType(int index)
        {
            return this._reader.GetFieldType(index);
        }

        public string GetColumnName(int index)
        {
            return this._reader.GetName(index);
        }

        /// <summary>
        /// Returns the column name as the reader spells it, after looking it up by uid.
        /// </summary>
        public string GetColumnName(string uid)
        {
            return this._reader.GetName(this._reader.GetOrdinal(uid));
        }

        /// <summary>
        /// Checks DBNull directly rather than applying the trimmed-text rule, so an empty string is
        /// not DBNull here.
        /// </summary>
        public bool IsDbNull(string uid)
        {
            return this._reader.IsDBNull(this._reader.GetOrdinal(uid));
        }
    }
}
