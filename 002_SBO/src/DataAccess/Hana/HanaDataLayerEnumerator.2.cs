/*
 * Walks an ODBC reader one row at a time: MoveNext advances the reader, and Current wraps whatever
 * row the reader now points at.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data.Odbc;

namespace SBO.DataAccess.Hana
{
    public class HanaDataLayerEnumerator : IEnumerator<IDataLayerReaderRow>
    {
        private readonly OdbcDataReader _reader;

        public HanaDataLayerEnumerator(OdbcDataReader reader)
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

        /// <summary>
        /// Builds a fresh wrapper over the reader's current row on every access, so it is only
        /// meaningful after MoveNext has returned true.
        /// </summary>
        public IDataLayerReaderRow Current
        {
            get { return new HanaDataLayerReaderRow(_reader); }
        }

        object IEnumerator.Current
        {
            get { return Current; }
        }
    }
}
