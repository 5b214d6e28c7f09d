/*
 * Wraps an OdbcDataReader behind IDataLayerReader, exposing column metadata and the rows as an
 * enumerable; Dispose just closes the reader.
 */
using System.Collections.Generic;
using System.Data.Odbc;

namespace SBO.DataAccess.Hana
{
    internal class HanaDataLayerReader : IDataLayerReader
    {
        readonly OdbcDataReader _reader;

        public HanaDataLayerReader(OdbcDataReader reader)
        {
            _reader = reader;
        }

        public IEnumerable<IDataLayerReaderRow> Rows
        {
            get {
                
                // A new enumerable is built on every access, and all of them share this one
                // reader.
                return new HanaDataLayerEnumerable(_reader);
            }
        }

        public void Close()
        {
            _reader.Close();
        }

        public bool HasRows
        {
            get { return _reader.HasRows; }
        }

        public int ColumnCount
        {
            get { return _reader.FieldCount; }
        }

        public string GetColumnName(int index)
        {
            return _reader.GetName(index);
        }

        public void Dispose()
        {
            Close();
        }

    }
}
