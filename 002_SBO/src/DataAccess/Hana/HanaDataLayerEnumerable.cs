/*
 * Presents an open ODBC reader as a sequence of row wrappers. Every enumerator it hands out reads
 * from the same reader, so the rows can be walked through only once in total.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data.Odbc;

namespace SBO.DataAccess.Hana
{
    /// <summary>
    /// Hana Implementation of IDataLayerEnumerable
    /// </summary>
    public class HanaDataLayerEnumerable : IEnumerable<IDataLayerReaderRow>
    {
        private readonly OdbcDataReader _reader;

        public HanaDataLayerEnumerable(OdbcDataReader reader)
        {
            _reader = reader;
        }

        public IEnumerator<IDataLayerReaderRow> GetEnumerator()
        {
            return new HanaDataLayerEnumerator(_reader);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
