/*
 * Steps through a shared ODBC reader one row at a time and wraps the row it stands on.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data.Odbc;

namespace SBO.DataAccess.Hana
{
    /// <summary>
    /// Hana Implementation of IDataLayerEnumerator
    /// </summary>
    public class HanaDataLayerEnumerator : IEnumerator<IDataLayerReaderRow>
    {
        private readonly OdbcDataReader _reader;

        public HanaDataLayerEnumerator(OdbcDataReader reader)
        {
            _reader = reader;
        }

        /// <summary>
        /// Dispose leaves the reader open, so closing it stays with whoever created it.
        /// </summary>
        public void Dispose()
        {

        }

        /// <summary>
        /// Returns false after the last row; each true result advances the shared reader, also for
        /// any other enumerator over it.
        /// </summary>
        public bool MoveNext()
        {
            return _reader.Read();
        }

        /// <summary>
        /// Reset does nothing, so the reader cannot be rewound.
        /// </summary>
        public void Reset()
        {

        }

        /// <summary>
        /// Each access creates a new wrapper around the reader at its current row.
        /// </summary>
        public IDataLayerReaderRow Current => new HanaDataLayerReaderRow(_reader);

        object IEnumerator.Current => Current;
    }
}
