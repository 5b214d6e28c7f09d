/*
 * Contract for a single-row result: HasRow reports whether a row is present, values are read by
 * uid or by index, and the record is disposable, with Close also offered.
 */
using System;

namespace SBO.DataAccess
{
    public interface IDataLayerRecord : IDisposable
    {
        object GetValueAsObject(string uid);
        string GetValueAsString(string uid);
        int GetValueAsInteger(string uid);
        double GetValueAsDouble(string uid);
        decimal GetValueAsDecimal(string uid);
        DateTime GetValueAsDateTime(string uid);
        bool GetValueAsBoolean(string uid);

        void Close();
        bool HasRow { get; }

        int ColumnCount { get; }


        bool IsDbNull(string uid);

        string GetValueAsString(int index);
        int GetValueAsInteger(int index);
        double GetValueAsDouble(int index);
        decimal GetValueAsDecimal(int index);
        DateTime GetValueAsDateTime(int index);
        bool GetValueAsBoolean(int index);
        /// <summary>
        /// Column type and name are available only by index here, unlike the reader row, which also
        /// accepts a uid for both.
        /// </summary>
        DataLayerColumnType GetColumnType(int index);
        string GetColumnName(int index);
    }
}
