/*
 * Exposes the reader's current row as typed values by column name or by index, along with Close,
 * the row flag and column metadata. It follows HanaDataLayerReaderRow but handles nulls
 * differently: the name-based helper returns DBNull unchanged, while the index-based helper turns
 * DBNull into null, and the index getters also treat whitespace-only text as empty.
 */
using System.Data.Odbc;
using System.Globalization;

namespace SBO.DataAccess.Hana
{
	public class HanaDataLayerRecord : IDataLayerRecord
	{
		private readonly OdbcDataReader _reader;

		public HanaDataLayerRecord(OdbcDataReader reader)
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
			if (result != null && string.IsNullOrEmpty(result.ToString()) == false)
			{
				return result.ToString();
			}
			return string.Empty;
		}

		public int GetValueAsInteger(string uid)
		{
			var result = GetValueAsObject(_reader, uid);
			if (result != null && string.IsNullOrEmpty(result.ToString()) == false)
			{
				return System.Convert.ToInt32( result, CultureInfo.InvariantCulture);
			}
			return 0;
		}

		public double GetValueAsDouble(string uid)
		{
			var result = GetValueAsObject(_reader, uid);
			if (result != null && string.IsNullOrEmpty(result.ToString()) == false)
			{
				return System.Convert.ToDouble( result, CultureInfo.InvariantCulture);
			}
			return 0;
		}

		public decimal GetValueAsDecimal(string uid)
		{
			// The value passes through double first, so precision is limited to that of a double.
			return System.Convert.ToDecimal(GetValueAsDouble(uid), CultureInfo.InvariantCulture);
		}

		public System.DateTime GetValueAsDateTime(string uid)
		{
			var result = GetValueAsObject(_reader, uid);
			if (result == null || string.IsNullOrEmpty(result.ToString()))
			{
				return System.DateTime.MinValue;
			}

			var dateTime = System.Convert.ToDateTime(result, CultureInfo.InvariantCulture);

			// 30 December 1899 becomes DateTime.MinValue, matching an empty value.
			if (dateTime == new System.DateTime(1899, 12, 30))
				dateTime = System.DateTime.MinValue;

			return dateTime;
		}

		public bool GetValueAsBoolean(string uid)
		{
			return GetValueAsString(uid).ToUpperInvariant() == "Y";
		}

		/// <summary>
		/// Returns DBNull as it is rather than null. The name-based typed getters still treat it as
		/// empty because DBNull.ToString() is an empty string, but GetValueAsObject(string) passes
		/// DBNull itself to callers.
		/// </summary>
		private object GetValueAsObject(OdbcDataReader reader, string fieldName)
		{
			return reader[fieldName];
		}

		public void Close()
		{
			_reader.Close();
		}

		/// <summary>
		/// True when the result has at least one row; it does not tell whether the reader is
		/// currently on a row.
		/// </summary>
		public bool HasRow
		{
			get
			{
				return _reader.HasRows;
			}
		}

		public int ColumnCount
		{
			get
			{
				return _reader.FieldCount;
			}
		}

		public bool IsDbNull(string uid)
		{
			return _reader.IsDBNull(_reader.GetOrdinal(uid));
		}

		public string GetValueAsString(int index)
		{
			var result = GetValueAsObject(_reader, index);
			// Trimming makes whitespace-only text count as empty, so "   " gives string.Empty here
			// and 0 or DateTime.MinValue in the other index getters. Non-blank text is returned
			// untrimmed, so " A " stays " A ".
			if (result != null && string.IsNullOrEmpty(result.ToString().Trim()) == false)
			{
				return result.ToString();
			}
			return string.Empty;
		}

		public int GetValueAsInteger(int index)
		{
			var result = GetValueAsObject(_reader, index);
			if (result != null && string.IsNullOrEmpty(result.ToString().Trim()) == false)
			{
				// The conversion uses the invariant culture, so text that isn't a number throws,
				// and a value of 3.5 becomes 4 because Convert rounds half to even.
				return System.Convert.ToInt32(result, CultureInfo.InvariantCulture);
			}
			return 0;
		}

		public double GetValueAsDouble(int index)
		{
			var result = GetValueAsObject(_reader, index);
			if (result != null && string.IsNullOrEmpty(result.ToString().Trim()) == false)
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
			if (result == null || string.IsNullOrEmpty(result.ToString().Trim()))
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

		/// <summary>
		/// Uses the same type grouping as HanaDataLayerReaderRow: DateTime, integer types as
		/// Integer, floating and decimal types as Double, and the rest as String.
		/// </summary>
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

		public string GetColumnName(int index)
		{
			return _reader.GetName(index);
		}

		private object GetValueAsObject(OdbcDataReader reader, int index)
		{
			var result = reader[index];
			if (result == System.DBNull.Value)
				result = null;
			return result;
		}

		/// <summary>
		/// Disposing only closes the reader.
		/// </summary>
		public void Dispose()
		{
			Close();
		}
	}
}
