/*
 * Represents one named, typed command parameter that DataLayerCommand reads when it writes its
 * command text. The CreateParameter factories set ParameterType from the C# overload chosen, and
 * DateTimeOptions defaults to DateOnly unless the date factory is given another option. The
 * obsolete constructor and CreateNew helpers take the type from the caller instead.
 */
using System;

namespace SBO.DataAccess
{
    public class DataLayerCommandParameter : IDataLayerCommandParameter
    {
        public string Name { get; set; }
        public object Value { get; set; }
        /// <summary>
        /// Set only at creation. Value keeps a public setter, so any replacement value must keep
        /// the type this names, or the direct casts in CommandTextWithPreparedParameters fail.
        /// </summary>
        public DataLayerCommandParameterType ParameterType { get; private set; }
        public DateTimeParameterOptions DateTimeOptions { get; set; }

        [Obsolete("EVVABEX20150508 - Use static CreateParameter methods instead")]
        public DataLayerCommandParameter(string name, object value, DataLayerCommandParameterType type)
        {
            ParameterType = type;
            Name = name;
            Value = value;

            DateTimeOptions = DateTimeParameterOptions.DateOnly;
        }

        /// <summary>
        /// Private, so outside code must use the factories. It sets the DateOnly default, which the
        /// date factory may then override.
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
            // Null becomes an empty string because the command builders call ToString and Length
            // on Value; the empty value then declares nvarchar(1).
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

        /// <summary>
        /// The only factory that sets DateTimeOptions. Other parameter types keep DateOnly, which
        /// the builders ignore for them.
        /// </summary>
        public static IDataLayerCommandParameter CreateParameter(string name, DateTime value, DateTimeParameterOptions dateTimeOptions = DateTimeParameterOptions.DateOnly)
        {
            return new DataLayerCommandParameter
            {
                Name = name,
                Value = value,
                DateTimeOptions = dateTimeOptions,
                ParameterType = DataLayerCommandParameterType.DateTime
            };
        }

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
        /// Dates from this helper always use DateOnly, dropping the time part; use CreateParameter
        /// with DateAndTime to keep it.
        /// </summary>
        [Obsolete("Use the CreateParameter method instead")]
        public static IDataLayerCommandParameter CreateNewDateTimeParameter(string name, DateTime value)
        {
            return new DataLayerCommandParameter(name, value, DataLayerCommandParameterType.DateTime);
        }

        [Obsolete("Use the CreateParameter method instead")]
        public static IDataLayerCommandParameter CreateNewStringParameter(string name, string value)
        {
            return new DataLayerCommandParameter(name, value, DataLayerCommandParameterType.String);
        }

    }
}
