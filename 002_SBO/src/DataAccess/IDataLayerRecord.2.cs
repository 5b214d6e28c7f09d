using System;

namespace SBO.DataAccess
{
    /// <summary>
    /// Represents a reader class which provides row like experience
    /// while reading records fetched by a query to a connected database
    /// </summary>
    public interface IDataLayerRecord : IDisposable
    {
        /// <summary>
        /// Gets the value as a String for the corresponding column uid
        /// </summary>
        /// <param name="uid">Column UID of the value to get as a String</param>
        /// <returns></returns>
        string GetValueAsString(string uid);
        /// <summary>
        /// Gets the value as an Integer for the corresponding column uid
        /// </summary>
        /// <param name="uid">Column UID of the value to get as an Integer</param>
        /// <returns></returns>
        int GetValueAsInteger(string uid);
        /// <summary>
        /// Gets the value as a Double for the corresponding column uid
        /// </summary>
        /// <param name="uid">Column UID of the value to get as a Double</param>
        /// <returns></returns>
        double GetValueAsDouble(string uid);
        /// <summary>
        /// Decimal reader for a single record, the counterpart of GetValueAsDouble above. Prefer it
        /// wherever base-ten fractions must survive without rounding.
        /// </summary>
        decimal GetValueAsDecimal(string uid);
        /// <summary>
        /// Gets the value as a Datetime for the corresponding column uid
        /// </summary>
        /// <param name="uid">Column UID of the value to get as a DateTime</param>
        /// <returns></returns>
        DateTime GetValueAsDateTime(string uid);
        /// <summary>
        /// Gets the value as a Boolean for the corresponding column uid
        /// </summary>
        /// <param name="uid">Column UID of the value to get as a Boolean</param>
        /// <returns></returns>
        bool GetValueAsBoolean(string uid);

        /// <summary>
        /// Closes connection to database and resources
        /// </summary>
        void Close();

        /// <summary>
        /// Returns true if rows are present
        /// </summary>
        bool HasRow { get; }

        /// <summary>
        /// Checks a value for null database type
        /// </summary>
        /// <param name="uid">Column UID to retrieve value from</param>
        /// <returns>A boolean containing true if the value is null in the database</returns>
        bool IsDbNull(string uid);

    }
}
