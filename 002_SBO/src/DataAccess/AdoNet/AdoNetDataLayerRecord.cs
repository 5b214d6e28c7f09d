using System;
using System.Data.SqlClient;
using System.Globalization;

namespace SBO.DataAccess.AdoNet
{
    /// <summary>
    /// Single-record wrapper over a reader. Disposing it closes the reader.
    /// </summary>
    public class AdoNetDataLayerRecord : IDataLayerRecord, IDisposable
    {
        private readonly SqlDataReader _reader;

        public AdoNetDataLayerRecord(SqlDataReader reader)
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
            return Convert.ToDecimal(GetValueAsDouble(uid), CultureInfo.InvariantCulture);
        }

        public DateTime GetValueAsDateTime(string uid)
        {
            var value = this.GetValueAsObject(this._reader, uid);
            if (value != null && !string.IsNullOrEmpty(value.ToString().Trim()))
            {
                var dateTime = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                if (dateTime == new DateTime(1899, 12, 30))
                    dateTime = DateTime.MinValue;

                return dateTime;
            }
            return DateTime.MinValue;
        }

        public bool GetValueAsBoolean(string uid)
        {
            return this.GetValueAsString(uid).ToUpperInvariant() == "Y";
        }

        private object GetValueAsObject(SqlDataReader reader, string fieldName)
        {
            // Unlike the row reader, DBNull is not mapped to null here. DBNull.ToString() is
            // empty, so the blank checks still treat it as missing.
            return reader[fieldName];
        }

        public void Close()
        {
            this._reader.Close();
        }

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

        public string GetValueAsString(int index)
        {
            var value = this.GetValueAsObject(this._reader, index);
            if (value != null && !string.IsNullOrEmpty(value.ToString().Trim()))
            {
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

        public string GetColumnName(int index)
        {
            return this._reader.GetName(index);
        }

        private object GetValueAsObject(SqlDataReader reader, int index)
        {
            // As in the row reader, DBNull becomes null for the index getters.
            object value = reader[index];
            if (value == DBNull.Value)
                value = null;

            return value;
        }

        public void Dispose()
        {
            this.Close();
        }
    }
}
