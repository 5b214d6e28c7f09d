/*
 * Contract for one row of a reader, read by column uid or by index and converted to a requested
 * .NET type.
 */
using System;

namespace SBO.DataAccess
{
    public interface IDataLayerReaderRow
    {
        /// <summary>
        /// GetValueAsObject and IsDbNull exist only for uids and GetColumnTypeAsDotNetType only for
        /// indexes, so callers working by index resolve the name first with GetColumnName(index).
        /// </summary>
        object GetValueAsObject(string uid);
        string GetValueAsString(string uid);
        int GetValueAsInteger(string uid);
        double GetValueAsDouble(string uid);
        decimal GetValueAsDecimal(string uid);
        DateTime GetValueAsDateTime(string uid);
        bool GetValueAsBoolean(string uid);
        DataLayerColumnType GetColumnType(string uid);


        string GetValueAsString(int index);
        int GetValueAsInteger(int index);
        double GetValueAsDouble(int index);
        decimal GetValueAsDecimal(int index);
        DateTime GetValueAsDateTime(int index);
        bool GetValueAsBoolean(int index);
        DataLayerColumnType GetColumnType(int index);
        Type GetColumnTypeAsDotNetType(int index);
        string GetColumnName(int index);
        string GetColumnName(string uid);
        bool IsDbNull(string uid);

    }
}
