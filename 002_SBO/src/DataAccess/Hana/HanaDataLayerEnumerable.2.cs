/*
 * Exposes an open ODBC reader as a foreach-able sequence of row wrappers. Every enumerator it
 * hands out advances the one shared reader, so rows consumed by one enumeration are gone for the
 * next.
 */
using System.Collections;
using System.Collections.Generic;
using System.Data.Odbc;

namespace SBO.DataAccess.Hana
{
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
