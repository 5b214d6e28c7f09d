/*
 * Makes a SqlDataReader enumerable as data-layer rows. Every GetEnumerator call wraps the same
 * reader, so a second enumeration carries on from where the reader stopped instead of starting
 * over.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace SBO.DataAccess.AdoNet
{
	public class AdoNetDataLayerEnumerable : IEnumerable<IDataLayerReaderRow>
	{
		private readonly SqlDataReader _reader;

		public AdoNetDataLayerEnumerable(SqlDataReader reader)
		{
			_reader = reader;
		}

		public IEnumerator<IDataLayerReaderRow> GetEnumerator()
		{
			return new AdoNetDataLayerEnumerator(_reader);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
