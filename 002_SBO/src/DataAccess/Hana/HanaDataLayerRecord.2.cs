/*
 * Reads typed values by column name from an OdbcDataReader positioned on a row, with the same
 * defaults as the row reader: empty string, 0, DateTime.MinValue and false. Unlike that reader,
 * the raw value keeps DBNull rather than becoming null. DBNull.ToString() is empty, so the getters
 * still fall back to their defaults. Closing or disposing closes the underlying reader.
 */
using Boyum.TSQLToHANA;
using System;
using System.Data.Odbc;
using System.Globalization;

namespace SBO.DataAccess.Hana
{
    public class HanaDataLayerRecord : IDataLayerRecord {

        readonly OdbcDataReader _reader;
        
        public HanaDataLayerRecord(OdbcDataReader reader)
        {
            _reader = reader;
        }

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
            // Converts through double, so the result carries double precision only.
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
            // 30 December 1899 is reported as DateTime.MinValue, like a NULL.
            if (result == new DateTime(1899, 12, 30))
            {
                result = DateTime.MinValue;
            }
            return result;
        }

        public bool GetValueAsBoolean(string uid)
        {
            // True only for "Y" in either case; NULL gives an empty string and so false.
            return GetValueAsString(uid).ToUpperInvariant() == "Y";
        }

        object GetValueAsObject(OdbcDataReader reader, string fieldName)
        {
            // Returns DBNull.Value for a NULL column, and the getters rely on its empty text to
            // choose their defaults.
            return reader[fieldName];                 
        }

        public void Close()
        {
            _reader.Close();
        }

        public bool HasRow
        {
            // Tells whether the result has any rows, not whether the reader currently sits on one.
            get { return _reader.HasRows; }
        }

        public bool IsDbNull(string uid)
        {
            return _reader.IsDBNull(_reader.GetOrdinal(uid));
        }

        public void Dispose()
        {
            Close();
        }

    }
}
