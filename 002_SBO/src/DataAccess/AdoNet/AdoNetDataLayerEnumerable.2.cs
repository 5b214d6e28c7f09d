/*
 * Exposes a SqlDataReader as a sequence of rows; each GetEnumerator call wraps the same reader, so
 * a second enumeration continues where the first one stopped.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace SBO.DataAccess.AdoNet
{
	public class AdoNetDataLayerEnumerable : IEnumerable<IDataLayerReaderRow>
	{
		readonly SqlDataReader _reader;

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
