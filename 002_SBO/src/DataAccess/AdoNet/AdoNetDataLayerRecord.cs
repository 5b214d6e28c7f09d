/*
 * Reads typed values from a SqlDataReader treated as one record. By name it uses the same
 * conversions as the row reader: trimmed strings, and zero, DateTime.MinValue or false for empty
 * values. Each index-based getter builds a new AdoNetDataLayerReaderRow over the same reader.
 * Close and Dispose both close the underlying reader.
 */
using System;
using System.Data.SqlClient;
using System.Globalization;

namespace SBO.DataAccess.AdoNet
{
    public class AdoNetDataLayerRecord : IDataLayerRecord, IDisposable
    {
        private readonly SqlDataReader _reader;

        public AdoNetDataLayerRecord(SqlDataReader reader)
        {
            this._reader = reader;
        }

        public object GetValueAsObject(string uid)
        {
            // Unlike the row reader, this returns DBNull as DBNull.Value, not null, so callers
            // must test for DBNull.
            return this.GetValueAsObject(this._reader, uid);
        }

        public string GetValueAsString(string uid)
        {
            var value = this.GetValueAsObject(this._reader, uid);
            // DBNull.Value passes the null check, but its ToString() is empty, so the typed
            // getters still fall back to their defaults.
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
            // The value goes through double, which limits precision to about 15 significant
            // digits.
            return Convert.ToDecimal(GetValueAsDouble(uid), CultureInfo.InvariantCulture);
        }

        public DateTime GetValueAsDateTime(string uid)
        {
            var value = this.GetValueAsObject(this._reader, uid);
            if (value != null && !string.IsNullOrEmpty(value.ToString().Trim()))
            {
                var dateTime = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                // The constructed sentinel date at midnight is returned as DateTime.MinValue.
                if (dateTime == new DateTime(1899, 12, 30))
                    dateTime = DateTime.MinValue;

                return dateTime;
            }
            return DateTime.MinValue;
        }

        public bool GetValueAsBoolean(string uid)
        {
            // Only "Y" in either case counts as true.
            return this.GetValueAsString(uid).ToUpperInvariant() == "Y";
        }

        private object GetValueAsObject(SqlDataReader reader, string fieldName)
        {
            return reader[fieldName];
        }

        public void Close()
        {
            this._reader.Close();
        }

        /// <summary>
        /// Reports whether the result set has any rows at all, not whether the reader is positioned
        /// on one.
        /// </summary>
        public bool HasRow
        {
            get { return this._reader.HasRows; }
        }

        public int ColumnCount
        {
            get { return this._reader.FieldCount; }
        }

        public bool IsDbNull(string uid)
        {
            return this._reader.IsDBNull(this._reader.GetOrdinal(uid));
        }

        // The index getters behave as the row reader's, over the same reader.
        public string GetValueAsString(int index) => new AdoNetDataLayerReaderRow(this._reader).GetValueAsString(index);
        /// <summary>
        /// Creating a wrapper for each call is cheap, since the wrapper holds only the reader
        /// reference. The string getter by index is untrimmed, unlike the one by name.
        /// </summary>
        public int GetValueAsInteger(int index) => new AdoNetDataLayerReaderRow(this._reader).GetValueAsInteger(index);
        public double GetValueAsDouble(int index) => new AdoNetDataLayerReaderRow(this._reader).GetValueAsDouble(index);
        public decimal GetValueAsDecimal(int index) => new AdoNetDataLayerReaderRow(this._reader).GetValueAsDecimal(index);
        public DateTime GetValueAsDateTime(int index) => new AdoNetDataLayerReaderRow(this._reader).GetValueAsDateTime(index);
        public bool GetValueAsBoolean(int index) => new AdoNetDataLayerReaderRow(this._reader).GetValueAsBoolean(index);
        public DataLayerColumnType GetColumnType(int index) => new AdoNetDataLayerReaderRow(this._reader).GetColumnType(index);
        /// <summary>
        /// Read directly from the reader, with no wrapper.
        /// </summary>
        public string GetColumnName(int index) => this._reader.GetName(index);

        /// <summary>
        /// Disposing closes the reader, so it cannot be read from afterwards.
        /// </summary>
        public void Dispose()
        {
            this.Close();
        }
    }
}
