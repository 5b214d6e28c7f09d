using System;

namespace SBO.DataAccess
{
    /// <summary>
    /// Represents a row in a <see cref="IDataLayerReader"/> reader class, providing
    /// an easy to use interface
    /// </summary>
    public interface IDataLayerReaderRow
    {
        /// <summary>
        /// Gets the value corresponding to the column UID specified as an object
        /// </summary>
        /// <param name="uid">Column UID to retrieve value from</param>
        /// <returns>An object containing value</returns>
        object GetValueAsObject(string uid);

        /// <summary>
        /// Gets the value corresponding to the column UID specified as a string
        /// </summary>
        /// <param name="uid">Column UID to retrieve value from</param>
        /// <returns>A string containing the value. If value is null, returns a null value</returns>
        string GetValueAsString(string uid);

        /// <summary>
        /// Gets the value corresponding to the column UID specified as an integer
        /// </summary>
        /// <param name="uid">Column UID to retrieve value from</param>
        /// <returns>An integer containing the value. If value is null, returns 0</returns>
        int GetValueAsInteger(string uid);

        /// <summary>
        /// Gets the value corresponding to the column UID specified as a double precision floating type
        /// </summary>
        /// <param name="uid">Column UID to retrieve value from</param>
        /// <returns>A double precision floating type containing the value. If value is null, returns 0</returns>
        double GetValueAsDouble(string uid);

        /// <summary>
        /// Gets the value corresponding to the column UID specified as a decimal
        /// </summary>
        /// <param name="uid">Column UID to retrieve value from</param>
        /// <returns>A decimal containing the value. If value is null, returns 0</returns>
        decimal GetValueAsDecimal(string uid);

        /// <summary>
        /// Gets the value corresponding to the column UID specified as a DateTime
        /// </summary>
        /// <param name="uid">Column UID to retrieve value from</param>
        /// <returns>A DateTime containing the value.</returns>
        DateTime GetValueAsDateTime(string uid);

        /// <summary>
        /// Gets the value corresponding to the column UID specified as a boolean
        /// </summary>
        /// <param name="uid">Column UID to retrieve value from</param>
        /// <returns>A boolean containing the value. If value is a null value database type, returns false</returns>
        bool GetValueAsBoolean(string uid);

        /// <summary>
        /// Gets the column type for the given UID
        /// </summary>
        /// <param name="uid"></param>
        /// <returns></returns>
        DataLayerColumnType GetColumnType(string uid);

        /// <summary>
        /// Gets the value corresponding to the column at the index specified as a string
        /// </summary>
        /// <param name="index">The 0 based index of the column to get the value from</param>
        /// <returns>A string containing the value. If value is null, returns a null value</returns>
        string GetValueAsString(int index);

        /// <summary>
        /// Gets the value corresponding to the column at the index specified as an integer
        /// </summary>
        /// <param name="index">The 0 based index of the column to get the value from</param>
        /// <returns>An integer containing the value. If value is null, returns 0</returns>
        int GetValueAsInteger(int index);

        /// <summary>
        /// Gets the value corresponding to the column at the index specified as a double precision floating type
        /// </summary>
        /// <param name="index">The 0 based index of the column to get the value from</param>
        /// <returns>A double precision floating type containing the value. If value is null, returns 0</returns>
        double GetValueAsDouble(int index);

        /// <summary>
        /// Gets the value corresponding to the column at the index specified as a decimal
        /// </summary>
        /// <param name="index">The 0 based index of the column to get the value from</param>
        /// <returns>A decimal containing the value. If value is null, returns 0</returns>
        decimal GetValueAsDecimal(int index);

        /// <summary>
        /// Gets the value corresponding to the column at the index specified as a DateTime
        /// </summary>
        /// <param name="index">The 0 based index of the column to get the value from</param>
        /// <returns>A DateTime containing the value. If value is null, returns the minimum DateTime value</returns>
        DateTime GetValueAsDateTime(int index);

        /// <summary>
        /// Gets the value corresponding to the column at the index specified as a boolean
        /// </summary>
        /// <param name="index">The 0 based index of the column to get the value from</param>
        /// <returns>A boolean containing the value. If value is a null value database type, returns false</returns>
        bool GetValueAsBoolean(int index);

        /// <summary>
        /// Gets the column type for the column at the index specified
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        DataLayerColumnType GetColumnType(int index);

        /// <summary>
        /// Gets the name of the column at the ordinal specified
        /// </summary>
        /// <param name="index">Index of column</param>
        /// <returns></returns>
        string GetColumnName(int index);

        /// <summary>
        /// Gets the name of the column for the UID specified
        /// </summary>
        /// <param name="uid">UID of column who's name we wan't to get</param>
        /// <returns></returns>
        string GetColumnName(string uid);


        /// <summary>
        /// Checks a value for null database type
        /// </summary>
        /// <param name="uid">Column UID to retrieve value from</param>
        /// <returns>A boolean containing true if the value is null in the database</returns>
        bool IsDbNull(string uid);

    }
}
