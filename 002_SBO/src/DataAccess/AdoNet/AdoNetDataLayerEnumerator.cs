/*
 * Steps through a SqlDataReader one row at a time: MoveNext calls Read, and Current wraps the
 * reader in a new row object on every access. Reset and Dispose do nothing, so the reader stays
 * open and cannot be rewound.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace SBO.DataAccess.AdoNet
{
	public class AdoNetDataLayerEnumerator : IEnumerator<IDataLayerReaderRow>
	{
		private readonly SqlDataReader _reader;

		public AdoNetDataLayerEnumerator(SqlDataReader reader)
		{
			_reader = reader;
		}

		public void Dispose()
		{
		}

		public bool MoveNext()
		{
			return _reader.Read();
		}

		public void Reset()
		{
		}

		public IDataLayerReaderRow Current
		{
			get
			{
				return new AdoNetDataLayerReaderRow(_reader);
			}
		}

		object IEnumerator.Current
		{
			get
			{
				return Current;
			}
		}
	}
}
