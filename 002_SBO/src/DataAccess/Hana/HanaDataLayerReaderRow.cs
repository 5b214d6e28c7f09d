/*
 * Reads the reader's current row as typed values, by column name or by index. Each typed getter
 * fetches the raw value, treats DBNull (turned into null by the private GetValueAsObject helpers)
 * and empty text alike, and for them returns string.Empty, 0 or DateTime.MinValue. Values are read
 * from the live reader at the moment of the call.
 */
using System.Data.Odbc;
using System.Globalization;

namespace SBO.DataAccess.Hana
{
	internal class HanaDataLayerReaderRow : IDataLayerReaderRow
	{
		private readonly OdbcDataReader _reader;

		public HanaDataLayerReaderRow(OdbcDataReader reader)
		{
			_reader = reader;
		}

		public object GetValueAsObject(string uid)
		{
			return GetValueAsObject(_reader, uid);
		}

		public string GetValueAsString(string uid)
		{
			var result = GetValueAsObject(_reader, uid);
			if (string.IsNullOrEmpty(result?.ToString()) == false)
			{
				return result.ToString();
			}
			return string.Empty;
		}

		public int GetValueAsInteger(string uid)
		{
			var result = GetValueAsObject(_reader, uid);
			if (string.IsNullOrEmpty(result?.ToString()) == false)
			{
				// The conversion uses the invariant culture. Text that isn't a number throws, and
				// a double of 2.5 becomes 2 because Convert rounds half to even.
				return System.Convert.ToInt32( result, CultureInfo.InvariantCulture);
			}
			return 0;
		}

		public double GetValueAsDouble(string uid)
		{
			var result = GetValueAsObject(_reader, uid);
			if (string.IsNullOrEmpty(result?.ToString()) == false)
			{
				return System.Convert.ToDouble( result, CultureInfo.InvariantCulture);
			}
			return 0;
		}

		public decimal GetValueAsDecimal(string uid)
		{
			// The value passes through double first, so it has only double precision, and
			// Convert.ToDecimal keeps at most 15 significant digits.
			return System.Convert.ToDecimal(GetValueAsDouble(uid), CultureInfo.InvariantCulture);
		}

		public System.DateTime GetValueAsDateTime(string uid)
		{
			var result = GetValueAsObject(_reader, uid);
			if (string.IsNullOrEmpty(result?.ToString()))
			{
				return System.DateTime.MinValue;
			}

			var dateTime = System.Convert.ToDateTime(result, CultureInfo.InvariantCulture);

			// A stored value of 30 December 1899 is returned as DateTime.MinValue, the same as an
			// empty value.
			if (dateTime == new System.DateTime(1899, 12, 30))
				dateTime = System.DateTime.MinValue;

			return dateTime;
		}

		public bool GetValueAsBoolean(string uid)
		{
			// Only "Y" or "y" gives true; "N", "YES", empty text and null all give false.
			return GetValueAsString(uid).ToUpperInvariant() == "Y";
		}

		public DataLayerColumnType GetColumnType(string uid)
		{
			// Maps the column's .NET type to a broad category: DateTime stays DateTime, short, int
			// or long become Integer, double, decimal or float become Double, and anything else,
			// bool and byte included, becomes String. GetOrdinal throws if the name is not a
			// column of the result.
			var type = _reader.GetFieldType(_reader.GetOrdinal(uid));
			if (type == typeof(System.DateTime))
			{
				return DataLayerColumnType.DateTime;
			}
			if (type == typeof(short) ||
				type == typeof(int) ||
				type == typeof(long))
			{
				return DataLayerColumnType.Integer;
			}
			if (type == typeof(double) ||
				type == typeof(decimal) ||
				type == typeof(float))
			{
				return DataLayerColumnType.Double;
			}
			return DataLayerColumnType.String;
		}

		public string GetValueAsString(int index)
		{
			var result = GetValueAsObject(_reader, index);
			if (string.IsNullOrEmpty(result?.ToString()) == false)
			{
				return result.ToString();
			}
			return string.Empty;
		}

		public int GetValueAsInteger(int index)
		{
			var result = GetValueAsObject(_reader, index);
			if (string.IsNullOrEmpty(result?.ToString()) == false)
			{
				return System.Convert.ToInt32(result, CultureInfo.InvariantCulture);
			}
			return 0;
		}

		public double GetValueAsDouble(int index)
		{
			var result = GetValueAsObject(_reader, index);
			if (string.IsNullOrEmpty(result?.ToString()) == false)
			{
				return System.Convert.ToDouble(result, CultureInfo.InvariantCulture);
			}
			return 0;
		}

		public decimal GetValueAsDecimal(int index)
		{
			return System.Convert.ToDecimal(GetValueAsDouble(index), CultureInfo.InvariantCulture);
		}

		public System.DateTime GetValueAsDateTime(int index)
		{
			var result = GetValueAsObject(_reader, index);
			if (string.IsNullOrEmpty(result?.ToString()))
			{
				return System.DateTime.MinValue;
			}

			var dateTime = System.Convert.ToDateTime(result, CultureInfo.InvariantCulture);

			if (dateTime == new System.DateTime(1899, 12, 30))
				dateTime = System.DateTime.MinValue;

			return dateTime;
		}

		public bool GetValueAsBoolean(int index)
		{
			return GetValueAsString(index).ToUpperInvariant() == "Y";
		}

		public DataLayerColumnType GetColumnType(int index)
		{
			var type = _reader.GetFieldType(index);
			if (type == typeof(System.DateTime))
			{
				return DataLayerColumnType.DateTime;
			}
			if (type == typeof(short) ||
				type == typeof(int) ||
				type == typeof(long))
			{
				return DataLayerColumnType.Integer;
			}
			if (type == typeof(double) ||
				type == typeof(decimal) ||
				type == typeof(float))
			{
				return DataLayerColumnType.Double;
			}
			return DataLayerColumnType.String;
		}

		public System.Type GetColumnTypeAsDotNetType(int index)
		{
			return _reader.GetFieldType(index);
		}

		public string GetColumnName(int index)
		{
			return _reader.GetName(index);
		}

		public string GetColumnName(string uid)
		{
			return _reader.GetName(_reader.GetOrdinal(uid));
		}

		/// <summary>
		/// Checks for DBNull directly, without reading the value through the getters.
		/// </summary>
		public bool IsDbNull(string uid)
		{
			return _reader.IsDBNull(_reader.GetOrdinal(uid));
		}

		/// <summary>
		/// The indexer throws for an index outside 0 to FieldCount-1. DBNull becomes null here, so
		/// the getters' null checks catch it.
		/// </summary>
		private object GetValueAsObject(OdbcDataReader reader, int index)
		{
			var result = reader[index];
			if (result == System.DBNull.Value)
				result = null;
			return result;
		}

		/// <summary>
		/// Looks the column up by name through the reader indexer, and DBNull becomes null here
		/// too.
		/// </summary>
		private object GetValueAsObject(OdbcDataReader reader, string fieldName)
		{
			var result = reader[fieldName];
			if (result == System.DBNull.Value)
				result = null;
			return result;
		}
	}
}
