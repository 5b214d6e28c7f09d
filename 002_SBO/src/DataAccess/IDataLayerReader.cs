/*
 * Contract for a disposable multi-row result whose column count and names can be read without
 * iterating Rows.
 */
using System;
using System.Collections.Generic;

namespace SBO.DataAccess
{
    public interface IDataLayerReader : IDisposable
    {
        IEnumerable<IDataLayerReaderRow> Rows { get; }
        void Close();
        bool HasRows { get; }

        int ColumnCount { get; }
        string GetColumnName(int index);
    }
}
