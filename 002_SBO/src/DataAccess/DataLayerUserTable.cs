/*
 * Base for user-table writers: subclasses supply add, update and remove, while the shared code
 * here turns an IB1Object into a dictionary that maps column names to SqlValue entries for an
 * insert. TurnObjectIntoFieldsAndValues reads the object's field properties through reflection
 * maps and adds the fields of its sub-objects to the same dictionary. It fills Code and Name
 * either from the object or from one generated 30-character key. SqlValue then renders each value
 * as an SQL literal according to its B1ValueType, and GetTableName returns the table name without
 * its leading @.
 */
namespace SBO.DataAccess
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;

    using SBO.Businesslogic;

    public abstract class DataLayerUserTable : IDataLayerUserTable
    {
        public abstract string AddRecord(IB1Object @object, UserTableAddOption option = UserTableAddOption.ManualCodeAndName);

        public abstract void AddRecordIfItDoesNotExist(IB1Object @object);

        public abstract void UpdateRecord(IB1Object @object);
       

        public abstract void RemoveRecord(IB1Object @object);

        /// <summary>
        /// Builds one column-to-value dictionary for a single insert. The one key from GetNextGuid
        /// serves Code and Name for the object and all its sub-objects, so under a generated option
        /// they all carry the same value.
        /// </summary>
        internal Dictionary<string, SqlValue> TurnObjectIntoFieldsAndValues(IB1Object @object, UserTableAddOption option)
        {
            var fieldsAndValues = new Dictionary<string, SqlValue>();

            var propertyMap = ObjectGeneratorHelper.GetB1PropertyIdentiferMap(@object.GetType(), B1PropertyIdentifierType.Field, true);
            var subObjectMap = ObjectGeneratorHelper.GetB1PropertySubObjectMap(@object.GetType());

            var nextGuid = GetNextGuid();
            GetParts(@object, option, propertyMap, fieldsAndValues, nextGuid);
            foreach (var subObject in subObjectMap)
            {
                // A sub-object property that holds null makes the GetType call below throw
                // NullReferenceException. A value that is not an IB1Object fails the cast further
                // down.
                var subObjectClass = subObject.PropertyInfo.GetValue(@object, null);

                var subPropertyMap = ObjectGeneratorHelper.GetB1PropertyIdentiferMap(
                    subObjectClass.GetType(),
                    B1PropertyIdentifierType.Field,
                    false);

                // Sub-object fields go into the same dictionary, so a column name already added by
                // the parent or another sub-object makes Dictionary.Add throw ArgumentException.
                GetParts((IB1Object)subObjectClass, option, subPropertyMap, fieldsAndValues, nextGuid);
            }

            // Under AddWithGuidAsCodeAndName, a type that maps Code but not Name still gets a Name
            // column. It reuses the same SqlValue as Code, so both columns receive the generated
            // key.
            if (!fieldsAndValues.ContainsKey("Name") && fieldsAndValues.ContainsKey("Code") && option == UserTableAddOption.AddWithGuidAsCodeAndName)
            {
                var newNameValue = fieldsAndValues["Code"];
                fieldsAndValues.Add("Name", newNameValue);
            }
            return fieldsAndValues;
        }

        /// <summary>
        /// Pairs a raw value with its B1ValueType so it can later be rendered as an SQL literal;
        /// both are fixed at construction.
        /// </summary>
        internal class SqlValue
        {
            public object Value { get; private set; }
            public B1ValueType Type { get; private set; }

            public string FormattedForSqlString
            {
                get
                {
                    switch (Type)
                    {
                        case B1ValueType.String:
                        case B1ValueType.Object:
                            // Single quotes are doubled and N is prefixed for a Unicode literal:
                            // it's becomes N'it''s'. Object values are cast to string here, so
                            // they must hold a string, and a null Value throws
                            // NullReferenceException.
                            return string.Format("N'{0}'", ((string)Value).Replace("'", "''"));

                        case B1ValueType.Integer:
                        case B1ValueType.Enum:
                            // GetParts stores enum values as digit strings, which Convert.ToInt32
                            // parses back: an enum value 3 is stored as "3" and rendered as 3
                            // without quotes.
                            return string.Format("{0}", Convert.ToInt32(Value).ToString(CultureInfo.InvariantCulture));

                        case B1ValueType.NullableInteger:
                            return string.Format("{0}", ((int)Value).ToString(CultureInfo.InvariantCulture));

                        case B1ValueType.Double:
                        case B1ValueType.NullableDouble:
                            // Invariant culture keeps the decimal separator a period whatever the
                            // machine's culture, so 1234.5 renders as 1234.5, never with a comma.
                            return string.Format("{0}", ((double)Value).ToString(CultureInfo.InvariantCulture));

                        case B1ValueType.DateTime:
                        case B1ValueType.NullableDateTime:
                            if (Value == null)
                            {
                                return "null";
                            }

                            // Only the date survives: an eight-digit year-month-day string in
                            // single quotes, with the time of day dropped.
                            return string.Format("'{0}'", ((DateTime)Value).ToString("yyyyMMdd", CultureInfo.InvariantCulture));

                        case B1ValueType.B1Time:
                            var time = (B1Time)Value;
                            // Hour and minute are each padded to two digits and joined without
                            // quotes: 9:05 renders as 0905 and 14:30 as 1430.
                            return string.Format(
                                "{0}",
                                time.Hour.ToString(CultureInfo.InvariantCulture).PadLeft(2, '0')
                                + time.Minute.ToString(CultureInfo.InvariantCulture).PadLeft(2, '0'));

                        case B1ValueType.Boolean:
                        case B1ValueType.NullableBoolean:
                            // Booleans become the quoted characters Y or N.
                            return string.Format("'{0}'", ((bool)Value) ? "Y" : "N");

                        case B1ValueType.Decimal:
                        case B1ValueType.NullableDecimal:
                            return string.Format("{0}", ((decimal)Value).ToString(CultureInfo.InvariantCulture));
                    }

                    throw new ArgumentOutOfRangeException();
                }
            }

            public SqlValue(object value, B1ValueType type)
            {
                Value = value;
                Type = type;
            }
        }

        /// <summary>
        /// Gets the table name registered for the type, without a leading @
        /// </summary>
        protected static string GetTableName(Type type)
        {
            var tableAttribute = ObjectGeneratorHelper.GetInformationFromClassAttribute(type, B1ClassIdentifierType.Table);
            var tableName = tableAttribute.Uid;

            // Only one leading @ is stripped: @ABC gives ABC, and a name without @ is returned
            // unchanged.
            if (tableName.StartsWith("@"))
            {
                tableName = tableName.Substring(1);
            }
            return tableName;
        }

        private string GetNextGuid()
        {
            // A Guid's 16 bytes always encode to 24 Base64 characters, which may include +, / and
            // =.
            var full = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            // Inserts random uppercase letters until the key is 30 characters long, so six letters
            // are added to the 24 Base64 characters.
            while (full.Length < 30)
            {
                var randomGenerator = new Random(new Random((int)Stopwatch.GetTimestamp()).Next());
                // 26 times a value in [0, 1), plus 65 and floored, falls in 65 to 90, the
                // character codes for A to Z.
                var c = Convert.ToChar(Convert.ToInt32(Math.Floor(26 * randomGenerator.NextDouble() + 65)));
                // The position is drawn from 0 up to, but not including, the current length, so
                // each letter goes in front of an existing character and never at the very end.
                full = full.Insert(randomGenerator.Next(0, full.Length), c.ToString(CultureInfo.InvariantCulture));
            }

            if (full.Length > 30)
            {
                full = full.Substring(0, 30);
            }

            return full;
        }

        /// <summary>
        /// A direct cast: a Code or Name property that is not a string throws InvalidCastException,
        /// while a null string passes through as null.
        /// </summary>
        private string GetPropertyValueAsString(System.Reflection.PropertyInfo property, object @object)
            => (string)property.GetValue(@object, null);

        /// <summary>
        /// Adds one entry per mapped property of one object to the shared dictionary. Code and Name
        /// are handled first and skip the type switch.
        /// </summary>
        private void GetParts(
            IB1Object @object, UserTableAddOption option, List<ObjectGeneratorHelper.PropertyMap> propertyMap,
            Dictionary<string, SqlValue> partsOfInsertStatement, string nextGuid)
        {
            foreach (var keyMap in propertyMap)
            {
                // The Uid is matched case-insensitively, and the keys are always written as Code
                // and Name whatever case the Uid uses. The Name fallback in
                // TurnObjectIntoFieldsAndValues looks for exactly these keys.
                switch (keyMap.PropertyIdentifier.Uid.ToUpperInvariant())
                {
                    case "CODE":
                        // Only ManualCodeAndName reads the property; every other option uses the
                        // generated key passed in.
                        var codeValue = option == UserTableAddOption.ManualCodeAndName ? GetPropertyValueAsString(keyMap.PropertyInfo, @object) : nextGuid;
                        partsOfInsertStatement.Add(
                            "Code",
                            new SqlValue(codeValue, B1ValueType.String));
                        continue;
                    case "NAME":
                        var nameValue = option == UserTableAddOption.ManualCodeAndName ? GetPropertyValueAsString(keyMap.PropertyInfo, @object) : nextGuid;
                        partsOfInsertStatement.Add(
                            "Name",
                            new SqlValue(nameValue, B1ValueType.String));
                        continue;
                }

                var mapValueType = keyMap.ValueType;
                switch (mapValueType)
                {
                    case B1ValueType.String:
                        // A null string is stored as an empty string, so the column is written as
                        // N'' rather than left out.
                        var stringValue = (string)keyMap.PropertyInfo.GetValue(@object, null) ?? string.Empty;
                        partsOfInsertStatement.Add(
                            keyMap.PropertyIdentifier.Uid,
                            new SqlValue(stringValue, mapValueType));
                        break;
                    case B1ValueType.Integer:
                        // Each unboxing cast requires the property to hold exactly the mapped
                        // type; any other boxed type throws InvalidCastException.
                        var integerValue = (int)keyMap.PropertyInfo.GetValue(@object, null);
                        partsOfInsertStatement.Add(
                            keyMap.PropertyIdentifier.Uid,
                            new SqlValue(integerValue, mapValueType));
                        break;
                    case B1ValueType.Enum:
                        var enumValue = ((int)keyMap.PropertyInfo.GetValue(@object, null)).ToString();
                        partsOfInsertStatement.Add(
                            keyMap.PropertyIdentifier.Uid,
                            new SqlValue(enumValue, mapValueType));
                        break;
                    case B1ValueType.Double:
                        var doubleValue = (double)keyMap.PropertyInfo.GetValue(@object, null);
                        partsOfInsertStatement.Add(
                            keyMap.PropertyIdentifier.Uid,
                            new SqlValue(doubleValue, mapValueType));
                        break;
                    case B1ValueType.Decimal:
                        var decimalValue = (decimal)keyMap.PropertyInfo.GetValue(@object, null);
                        partsOfInsertStatement.Add(
                            keyMap.PropertyIdentifier.Uid,
                            new SqlValue(decimalValue, mapValueType));
                        break;
                    case B1ValueType.DateTime:
                        var dateTimeValue = (DateTime)keyMap.PropertyInfo.GetValue(@object, null);
                        // DateTime.MinValue counts as no date: it is stored as null and later
                        // rendered as SQL null, but the column stays in the insert.
                        if (dateTimeValue == DateTime.MinValue)
                        {
                            partsOfInsertStatement.Add(
                                keyMap.PropertyIdentifier.Uid,
                                new SqlValue(null, mapValueType));
                        }
                        else
                        {
                            partsOfInsertStatement.Add(
                                keyMap.PropertyIdentifier.Uid,
                                new SqlValue(dateTimeValue, mapValueType));
                        }
                        
                        break;
                    case B1ValueType.B1Time:
                        var timeValue = (B1Time)keyMap.PropertyInfo.GetValue(@object, null);
                        partsOfInsertStatement.Add(
                            keyMap.PropertyIdentifier.Uid,
                            new SqlValue(timeValue, mapValueType));
                        break;
                    case B1ValueType.Boolean:
                        var booleanValue = (bool)keyMap.PropertyInfo.GetValue(@object, null);
                        partsOfInsertStatement.Add(
                            keyMap.PropertyIdentifier.Uid,
                            new SqlValue(booleanValue, mapValueType));
                        break;
                    case B1ValueType.Object:
                        // Stored as the raw object; SqlValue later requires it to be a string.
                        var objectValue = keyMap.PropertyInfo.GetValue(@object, null);
                        partsOfInsertStatement.Add(
                            keyMap.PropertyIdentifier.Uid,
                            new SqlValue(objectValue, mapValueType));
                        break;
                    case B1ValueType.NullableBoolean:
                        var nullableBoolean = (bool?)keyMap.PropertyInfo.GetValue(@object, null);

                        // A null nullable value is left out of the dictionary entirely, so its
                        // column is not written at all. This differs from the MinValue date and
                        // null string cases above.
                        if (nullableBoolean.HasValue)
                        {
                            partsOfInsertStatement.Add(
                                keyMap.PropertyIdentifier.Uid,
                                new SqlValue(nullableBoolean.Value, mapValueType));
                        }

                        break;
                    case B1ValueType.NullableDateTime:
                        var nullableDateTime = (DateTime?)keyMap.PropertyInfo.GetValue(@object, null);

                        if (nullableDateTime.HasValue)
                        {
                            partsOfInsertStatement.Add(
                                keyMap.PropertyIdentifier.Uid,
                                new SqlValue(nullableDateTime.Value, mapValueType));
                        }

                        break;
                    case B1ValueType.NullableDecimal:
                        var nullableDecimal = (decimal?)keyMap.PropertyInfo.GetValue(@object, null);

                        if (nullableDecimal.HasValue)
                        {
                            partsOfInsertStatement.Add(
                                keyMap.PropertyIdentifier.Uid,
                                new SqlValue(nullableDecimal.Value, mapValueType));
                        }

                        break;
                    case B1ValueType.NullableDouble:
                        var nullableDouble = (double?)keyMap.PropertyInfo.GetValue(@object, null);

                        if (nullableDouble.HasValue)
                        {
                            partsOfInsertStatement.Add(
                                keyMap.PropertyIdentifier.Uid,
                                new SqlValue(nullableDouble.Value, mapValueType));
                        }

                        break;
                    case B1ValueType.NullableInteger:
                        var nullableInteger = (int?)keyMap.PropertyInfo.GetValue(@object, null);

                        if (nullableInteger.HasValue)
                        {
                            partsOfInsertStatement.Add(
                                keyMap.PropertyIdentifier.Uid,
                                new SqlValue(nullableInteger.Value, mapValueType));
                        }

                        break;
                    default:
                        throw new ArgumentOutOfRangeException("mapValueType");
                }
            }
        }
    }
}
