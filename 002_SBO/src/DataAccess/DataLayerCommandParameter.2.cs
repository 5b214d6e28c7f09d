/*
 * Represents one typed query value that DataLayerCommand turns into SQL literals. ParameterType
 * selects the rendering branch, and DateTimeOptions selects the date format for DateTime values.
 * The CreateParameter overloads set ParameterType from the C# type of their value argument.
 * Because ParameterType has a private setter, it is fixed after creation, while Name, Value and
 * DateTimeOptions stay writable.
 */
using System;

namespace SBO.DataAccess
{
    public class DataLayerCommandParameter : IDataLayerCommandParameter
    {
        public string Name
        { get; set; }

        public object Value
        { get; set; }

        public DataLayerCommandParameterType ParameterType
        { get; private set; }

        public DateTimeParameterOptions DateTimeOptions
        { get; set; }

        /// <summary>
        /// Stores value and type as given without checking that they agree, so a mismatch shows up
        /// only when a command renders the parameter.
        /// </summary>
        [Obsolete("EVVABEX20150508 - Use static CreateParameter methods instead")]
        public DataLayerCommandParameter(string name, object value, DataLayerCommandParameterType type)
        {
            ParameterType = type;
            Name = name;
            Value = value;
            DateTimeOptions = DateTimeParameterOptions.DateOnly;
        }

        /// <summary>
        /// Sets DateOnly as the default, so only the DateTime factory, which passes its own option,
        /// can produce DateAndTime.
        /// </summary>
        private DataLayerCommandParameter()
        {
            DateTimeOptions = DateTimeParameterOptions.DateOnly;
        }

        public static IDataLayerCommandParameter CreateParameter(string name, int value)
        {
            return new DataLayerCommandParameter
            {
                Name = name,
                Value = value,
                ParameterType = DataLayerCommandParameterType.Integer
            };
        }

        public static IDataLayerCommandParameter CreateParameter(string name, string value)
        {
            // Null becomes an empty string, so the String branches that call ToString or cast
            // Value always receive a string. Such a value renders as N'' declared with length 1.
            if (value == null)
            {
                value = string.Empty;
            }
            return new DataLayerCommandParameter
            {
                Name = name,
                Value = value,
                ParameterType = DataLayerCommandParameterType.String
            };
        }

        public static IDataLayerCommandParameter CreateParameter(string name, double value)
        {
            return new DataLayerCommandParameter
            {
                Name = name,
                Value = value,
                ParameterType = DataLayerCommandParameterType.Double
            };
        }

        public static IDataLayerCommandParameter CreateParameter(string name, decimal value)
        {
            return new DataLayerCommandParameter
            {
                Name = name,
                Value = value,
                ParameterType = DataLayerCommandParameterType.Decimal
            };
        }

        public static IDataLayerCommandParameter CreateParameter(string name, DateTime value,
            DateTimeParameterOptions dateTimeOptions = DateTimeParameterOptions.DateOnly)
        {
            return new DataLayerCommandParameter
            {
                Name = name,
                Value = value,
                DateTimeOptions = dateTimeOptions,
                ParameterType = DataLayerCommandParameterType.DateTime
            };
        }

        #region *** deprecated functions ***

        [Obsolete("Use the CreateParameter method instead")]
        public static IDataLayerCommandParameter CreateNewIntegerParameter(string name, int value)
        {
            return new DataLayerCommandParameter(name, value, DataLayerCommandParameterType.Integer);
        }

        [Obsolete("Use the CreateParameter method instead")]
        public static IDataLayerCommandParameter CreateNewDoubleParameter(string name, double value)
        {
            return new DataLayerCommandParameter(name, value, DataLayerCommandParameterType.Double);
        }

        /// <summary>
        /// Goes through the obsolete constructor, so the option is always DateOnly and the time
        /// part is dropped when the parameter is rendered.
        /// </summary>
        [Obsolete("Use the CreateParameter method instead")]
        public static IDataLayerCommandParameter CreateNewDateTimeParameter(string name, DateTime value)
        {
            return new DataLayerCommandParameter(name, value, DataLayerCommandParameterType.DateTime);
        }

        [Obsolete("Use the CreateParameter method instead")]
        public static IDataLayerCommandParameter CreateNewStringParameter(string name, string value)
        {
            // Unlike CreateParameter, this passes a null value through unchanged.
            return new DataLayerCommandParameter(name, value, DataLayerCommandParameterType.String);
        }

        #endregion
    }
}
