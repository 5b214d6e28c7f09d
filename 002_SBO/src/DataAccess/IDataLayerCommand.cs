using System;
using System.Collections.Generic;

namespace SBO.DataAccess
{
    /// <summary>
    /// A provider-neutral SQL command and its parameters.
    /// </summary>
    public interface IDataLayerCommand
    {
        void AddParameter(string parameterName, string value);
        void AddParameter(string parameterName, int value);
        void AddParameter(string parameterName, double value);
        void AddParameter(string parameterName, decimal value);
        /// <summary>
        /// Parameters default to DateOnly, so the time part is dropped unless DateAndTime is
        /// passed.
        /// </summary>
        void AddParameter(string parameterName, DateTime value, DateTimeParameterOptions options = DateTimeParameterOptions.DateOnly);

        string CommandText { get; set; }

        List<IDataLayerCommandParameter> Parameters { get; set; }

        /// <summary>
        /// When doing a query, the parameters are not included in sql. By the time this function is run, the parameters will be added to the sql string
        /// </summary>
        string CommandTextWithParameterDeclaration { get; }

        /// <summary>
        /// Replaces all paramters in the query with the actual corresponding value. 
        /// Returns a new query that responds to query directly
        /// Should not be used for just execution, parameter injection is preferred for performance and security
        ///  
        /// This may not be simple, since string updates are really different from datetime updates
        /// </summary>
        string CommandTextWithPreparedParameters { get; }

        /// <summary>
        /// Returns the query with all formatting compatible for HANA
        /// </summary>
        string CommandTextAsHanaSql { get; }
    }
}
