/*
 * Wraps a SqlDataReader as an IDataLayerReader. Row enumeration and column metadata come straight
 * from that reader, and Dispose closes it.
 */
using System;
using System.Data.SqlClient;

namespace SBO.DataAccess.AdoNet
{
    internal class AdoNetDataLayerReader : IDataLayerReader, IDisposable
    {
        private readonly SqlDataReader _reader;

        public AdoNetDataLayerReader(SqlDataReader reader)
        {
            this._reader = reader;
        }

        public System.Collections.Generic.IEnumerable<IDataLayerReaderRow> Rows
        {
            // Each access returns a new enumerable, but every one of them shares the same
            // underlying reader.
            get { return new AdoNetDataLayerEnumerable(this._reader); }
        }

        public void Close()
        {
            this._reader.Close();
        }

        public bool HasRows
        {
            get { return this._reader.HasRows; }
        }

        public int ColumnCount
        {
            get
            {
                return this._reader.FieldCount;
            }
        }

        public string GetColumnName(int index)
        {
            return this._reader.GetName(index);
        }

        public void Dispose()
        {
            this.Close();
        }
    }
}
