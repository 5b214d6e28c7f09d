using System;
using System.Collections.Generic;

namespace SBO.DataAccess
{
    /// <summary>
    /// Represents a reader class which provides a collection like experience
    /// while reading records fetched from a statement on a connected database
    /// </summary>
    public interface IDataLayerReader : IDisposable
    {

        /// <summary>
        /// Gets a collection of <see cref="IDataLayerReaderRow"/>, providing an easy to use experience
        /// while enumerating each row, exposing methods to read each column per row in an easy manner
        /// </summary>
        IEnumerable<IDataLayerReaderRow> Rows { get; }

        /// <summary>
        /// Closes connection to database and resources
        /// </summary>
        void Close();

        /// <summary>
        /// Returns true if rows are present
        /// </summary>
        bool HasRows { get; }

        /// <summary>
        /// Returns the number of columns contained in each row
        /// </summary>
        int ColumnCount { get; }

        /// <summary>
        /// Returns the name of the column specified
        /// </summary>
        /// <param name="index">Index of column we wish to get the name of</param>
        /// <returns></returns>
        string GetColumnName(int index);

    }
}
