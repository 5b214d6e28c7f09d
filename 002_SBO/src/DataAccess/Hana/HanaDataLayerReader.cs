/*
 * Wraps an ODBC data reader for the data layer and exposes its rows, column names and column
 * count. Every member works on the one reader passed in, so its rows can be read only forward.
 */
using System.Collections.Generic;
using System.Data.Odbc;

namespace SBO.DataAccess.Hana
{
	internal class HanaDataLayerReader : IDataLayerReader
	{
		private readonly OdbcDataReader _reader;

		public HanaDataLayerReader(OdbcDataReader reader)
		{
			_reader = reader;
		}

		public IEnumerable<IDataLayerReaderRow> Rows
		{
			get
			{
				return new HanaDataLayerEnumerable(_reader);
			}
		}

		public void Close()
		{
			_reader.Close();
		}

		public bool HasRows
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

		public string GetColumnName(int index)
		{
			return _reader.GetName(index);
		}

		/// <summary>
		/// Closes the reader before disposing it.
		/// </summary>
		public void Dispose()
		{
			Close();
			_reader.Dispose();
		}
	}
}
