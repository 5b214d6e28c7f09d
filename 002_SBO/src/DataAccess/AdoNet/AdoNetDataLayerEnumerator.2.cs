/*
 * Walks a SqlDataReader forward one row per MoveNext call, and Current wraps the reader's present
 * position in a new row object on every read.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace SBO.DataAccess.AdoNet
{
	public class AdoNetDataLayerEnumerator : IEnumerator<IDataLayerReaderRow>
	{
		readonly SqlDataReader _reader;

		public AdoNetDataLayerEnumerator(SqlDataReader reader)
		{
			_reader = reader;
		}

		/// <summary>
		/// Dispose does not close the shared reader.
		/// </summary>
		public void Dispose()
		{
		}

		public bool MoveNext()
		{
			return _reader.Read();
		}

		/// <summary>
		/// A forward-only reader cannot be rewound, so Reset leaves the position unchanged.
		/// </summary>
		public void Reset()
		{
		}

		public IDataLayerReaderRow Current
		{
			get { return new AdoNetDataLayerReaderRow(_reader); }
		}

		object IEnumerator.Current
		{
			get { return Current; }
		}
	}
}
