/*
 * Turns an IB1Object into a map from user-table field names to typed SQL values, and leaves the
 * actual add, update and remove to subclasses. TurnObjectIntoFieldsAndValues reads the object's
 * field map and its sub-object map, then calls GetParts to fill one shared dictionary from the
 * object itself and from each sub-object, so all fields end up in one flat set. A single generated
 * code is made per call and reused for Code, Name and every sub-object. Each SqlValue keeps the
 * raw value with its B1ValueType and renders it as SQL literal text when FormattedForSqlString is
 * read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using SBO.Businesslogic;

namespace SBO.DataAccess
{
    public abstract class DataLayerUserTable : IDataLayerUserTable
    {
        protected static string GetTableName(Type type)
        {
            string tableName = ObjectGeneratorHelper.GetInformationFromClassAttribute(type, B1ClassIdentifierType.Table).Uid;

            if (tableName.StartsWith("@")) // we have a CustomTable
                tableName = tableName.Substring(1); // remove the @-sign

            return tableName;
        }

        /// <summary>
        /// Builds a 30-character code. The 16 GUID bytes give 24 Base64 characters, including the
        /// trailing padding, so the loop runs six times, each time inserting one letter at a random
        /// position. Math.Floor(26 * r + 65), with r in [0, 1), yields char codes 65 to 90, that is
        /// A to Z. The result can still contain the Base64 characters +, / and =.
        /// </summary>
        private string GetNextGuid()
        {
            string guid = Convert.ToBase64String(Guid.NewGuid().ToByteArray());

            while (guid.Length < 30)
            {
                // A new Random is made on each pass, seeded from another Random that is itself
                // seeded with the stopwatch timestamp cast to Int32.
                var interner = new Random(new Random((Int32)Stopwatch.GetTimestamp()).Next());

                char letter = Convert.ToChar(Convert.ToInt32(Math.Floor(26 * interner.NextDouble() + 65)));

                guid = guid.Insert(interner.Next(0, guid.Length), letter.ToString()); // insert the letter at a random position
            }

            // Trims to 30 characters in case the text is already longer than 30 before the loop.
            if (guid.Length > 30)
                guid = guid.Substring(0, 30);

            return guid;
        }

        /// <summary>
        /// The cast requires a string property: a property of another type throws
        /// InvalidCastException, while a null value stays null.
        /// </summary>
        private string GetPropertyValueAsString(PropertyInfo property, object @object)
        {
            return (string)property.GetValue(@object, null);
        }

        /// <summary>
        /// Adds one entry per mapped property to partsOfInsertStatement, keyed by the field Uid.
        /// Dictionary.Add throws ArgumentException on a repeated key, so a Uid that appears both on
        /// the object and on a sub-object, or two properties that both map to Code or Name, stop
        /// the whole conversion.
        /// </summary>
        private void GetParts(IB1Object @object, UserTableAddOption option, List<ObjectGeneratorHelper.PropertyMap> propertyMap, Dictionary<string, SqlValue> partsOfInsertStatement, string nextGuid)
        {
            foreach (ObjectGeneratorHelper.PropertyMap propertyMapStruct in propertyMap)
            {
                // Code and Name are matched case-insensitively on the Uid but are always stored
                // under the keys Code and Name; every other Uid is stored as written.
                switch (propertyMapStruct.PropertyIdentifier.Uid.ToUpperInvariant())
                {
                    case "CODE":
                        // With ManualCodeAndName the object's own property is used. With any other
                        // option the per-call generated code replaces it, so Code and Name then
                        // hold the same 30-character value.
                        string codeValue = option == UserTableAddOption.ManualCodeAndName
                            ? GetPropertyValueAsString(propertyMapStruct.PropertyInfo, @object)
                            : nextGuid;

                        partsOfInsertStatement.Add("Code", new SqlValue(codeValue, B1ValueType.String));
                        break;

                    case "NAME":
                        string nameValue = option == UserTableAddOption.ManualCodeAndName
                            ? GetPropertyValueAsString(propertyMapStruct.PropertyInfo, @object)
                            : nextGuid;

                        partsOfInsertStatement.Add("Name", new SqlValue(nameValue, B1ValueType.String));
                        break;

                    // The value-type casts below unbox the property value, so a null in a property
                    // mapped as Integer, Enum, Double, Decimal, DateTime or Boolean throws
                    // NullReferenceException.
                    default:
                        switch (propertyMapStruct.ValueType)
                        {
                            case B1ValueType.String:
                                // A null string is stored as an empty string, so it is rendered as
                                // '' rather than as null.
                                string stringValue = (string)propertyMapStruct.PropertyInfo.GetValue(@object, null) ?? string.Empty;

                                partsOfInsertStatement.Add(propertyMapStruct.PropertyIdentifier.Uid, new SqlValue(stringValue, propertyMapStruct.ValueType));
                                break;

                            case B1ValueType.Integer:
                                int integerValue = (int)propertyMapStruct.PropertyInfo.GetValue(@object, null);

                                partsOfInsertStatement.Add(propertyMapStruct.PropertyIdentifier.Uid, new SqlValue(integerValue, propertyMapStruct.ValueType));
                                break;

                            case B1ValueType.Enum:
                                // The enum is stored as its integer value in text; for example, a
                                // member with value 2 becomes "2". The unboxing to int requires an
                                // int-based enum.
                                string enumIntegerValue = ((int)propertyMapStruct.PropertyInfo.GetValue(@object, null)).ToString();

                                partsOfInsertStatement.Add(propertyMapStruct.PropertyIdentifier.Uid, new SqlValue(enumIntegerValue, propertyMapStruct.ValueType));
                                break;

                            case B1ValueType.Double:
                                double doubleValue = (double)propertyMapStruct.PropertyInfo.GetValue(@object, null);

                                partsOfInsertStatement.Add(propertyMapStruct.PropertyIdentifier.Uid, new SqlValue(doubleValue, propertyMapStruct.ValueType));
                                break;

                            case B1ValueType.Decimal:
                                decimal decimalValue = (decimal)propertyMapStruct.PropertyInfo.GetValue(@object, null);

                                partsOfInsertStatement.Add(propertyMapStruct.PropertyIdentifier.Uid, new SqlValue(decimalValue, propertyMapStruct.ValueType));
                                break;

                            case B1ValueType.DateTime:
                                DateTime dateTimeValue = (DateTime)propertyMapStruct.PropertyInfo.GetValue(@object, null);

                                // DateTime.MinValue is treated as no date and stored as a null
                                // value, which FormattedForSqlString renders as the bare word
                                // null.
                                if (dateTimeValue == DateTime.MinValue)
                                    partsOfInsertStatement.Add(propertyMapStruct.PropertyIdentifier.Uid, new SqlValue(null, propertyMapStruct.ValueType));
                                else
                                    partsOfInsertStatement.Add(propertyMapStruct.PropertyIdentifier.Uid, new SqlValue(dateTimeValue, propertyMapStruct.ValueType));
                                break;

                            case B1ValueType.B1Time:
                                B1Time time = (B1Time) propertyMapStruct.PropertyInfo.GetValue(@object, null);

                                partsOfInsertStatement.Add(propertyMapStruct.PropertyIdentifier.Uid, new SqlValue(time, propertyMapStruct.ValueType));
                                break;

                            case B1ValueType.Boolean:
                                bool booleanValue = (bool)propertyMapStruct.PropertyInfo.GetValue(@object, null);

                                partsOfInsertStatement.Add(propertyMapStruct.PropertyIdentifier.Uid, new SqlValue(booleanValue, propertyMapStruct.ValueType));
                                break;

                            // The raw object is kept, but FormattedForSqlString later casts it to
                            // string, so only string values can be rendered for this type.
                            case B1ValueType.Object:
                                object objectValue = propertyMapStruct.PropertyInfo.GetValue(@object, null);

                                partsOfInsertStatement.Add(propertyMapStruct.PropertyIdentifier.Uid, new SqlValue(objectValue, propertyMapStruct.ValueType));
                                break;

                            // For every nullable type a null value adds no entry at all, so the
                            // field is left out of the set instead of being set to null.
                            case B1ValueType.NullableBoolean:
                                bool? nullBooleanValue = (bool?) propertyMapStruct.PropertyInfo.GetValue(@object, null);

                                if (nullBooleanValue != null)
                                    partsOfInsertStatement.Add(propertyMapStruct.PropertyIdentifier.Uid, new SqlValue(nullBooleanValue.Value, propertyMapStruct.ValueType));
                                break;

                            case B1ValueType.NullableDateTime:
                                DateTime? nullDateTimeValue = (DateTime?) propertyMapStruct.PropertyInfo.GetValue(@object, null);

                                if (nullDateTimeValue != null)
                                    partsOfInsertStatement.Add(propertyMapStruct.PropertyIdentifier.Uid, new SqlValue(nullDateTimeValue.Value, propertyMapStruct.ValueType));
                                break;

                            case B1ValueType.NullableDecimal:
                                decimal? nullDecimalValue = (decimal?) propertyMapStruct.PropertyInfo.GetValue(@object, null);

                                if (nullDecimalValue != null)
                                    partsOfInsertStatement.Add(propertyMapStruct.PropertyIdentifier.Uid, new SqlValue(nullDecimalValue.Value, propertyMapStruct.ValueType));
                                break;

                            case B1ValueType.NullableDouble:
                                double? nullDoubleValue = (double?) propertyMapStruct.PropertyInfo.GetValue(@object, null);

                                if (nullDoubleValue != null)
                                    partsOfInsertStatement.Add(propertyMapStruct.PropertyIdentifier.Uid, new SqlValue(nullDoubleValue.Value, propertyMapStruct.ValueType));
                                break;

                            case B1ValueType.NullableInteger:
                                int? nullIntegerValue = (int?) propertyMapStruct.PropertyInfo.GetValue(@object, null);

                                if (nullIntegerValue != null)
                                    partsOfInsertStatement.Add(propertyMapStruct.PropertyIdentifier.Uid, new SqlValue(nullIntegerValue.Value, propertyMapStruct.ValueType));
                                break;

                            // A value type with no case here throws ArgumentOutOfRangeException.
                            default:
                                throw new ArgumentOutOfRangeException();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Returns the field-to-value map for one record. The object's own fields include inherited
        /// identifiers; then every sub-object property is read and its fields are merged into the
        /// same dictionary. Example with AddWithGuidAsCodeAndName and a class that maps Code but
        /// not Name: Code gets the generated value, and the final step adds Name with that same
        /// value.
        /// </summary>
        internal Dictionary<string, SqlValue> TurnObjectIntoFieldsAndValues(IB1Object @object, UserTableAddOption option)
        {
            var partsOfInsertStatement = new Dictionary<string, SqlValue>();

            List<ObjectGeneratorHelper.PropertyMap> propertyMap = ObjectGeneratorHelper.GetB1PropertyIdentiferMap(@object.GetType(), B1PropertyIdentifierType.Field, includeInheritedPropertyIdentifiers: true);

            List<ObjectGeneratorHelper.SubObjectMap> subObjectMaps = ObjectGeneratorHelper.GetB1PropertySubObjectMap(@object.GetType());

            // Generated once, before any GetParts call, so Code, Name and all sub-objects share
            // one value. Generating it inside GetParts would give each of them a different code.
            string nextGuid = GetNextGuid();

            GetParts(@object, option, propertyMap, partsOfInsertStatement, nextGuid);

            foreach (ObjectGeneratorHelper.SubObjectMap subObjectMap in subObjectMaps)
            {
                // Throws NullReferenceException if a sub-object property is null. Inherited
                // identifiers are left out here, and the values are read from the sub-object.
                object subObject = subObjectMap.PropertyInfo.GetValue(@object, null);
                List<ObjectGeneratorHelper.PropertyMap> subPropertyMap = ObjectGeneratorHelper.GetB1PropertyIdentiferMap(subObject.GetType(), B1PropertyIdentifierType.Field, includeInheritedPropertyIdentifiers: false);

                GetParts((IB1Object)subObject, option, subPropertyMap, partsOfInsertStatement, nextGuid);
            }

            // Applies only when the generated code is in use and no Name field was mapped; with
            // ManualCodeAndName a missing Name stays missing.
            if (!partsOfInsertStatement.ContainsKey("Name") && partsOfInsertStatement.ContainsKey("Code") && option == UserTableAddOption.AddWithGuidAsCodeAndName)
            {
                SqlValue value = partsOfInsertStatement["Code"]; // add another reference

                partsOfInsertStatement.Add("Name", value); // create a copy of the Code
            }

            return partsOfInsertStatement;
        }

        public abstract string AddRecord(IB1Object @object, UserTableAddOption option = UserTableAddOption.ManualCodeAndName);

        public abstract void AddRecordIfItDoesNotExist(IB1Object @object);

        public abstract void UpdateRecord(IB1Object @object);

        public abstract void RemoveRecord(IB1Object @object);

        /// <summary>
        /// Pairs a raw value with its B1ValueType, so the SQL text is chosen by the declared type
        /// rather than by the runtime type of the value.
        /// </summary>
        internal class SqlValue
        {
            public object Value { get; private set; }

            public B1ValueType Type { get; private set; }

            /// <summary>
            /// Renders Value as SQL literal text. Examples: the string it's gives 'it''s', Enum
            /// text "2" gives 2, double 1.5 gives 1.5 in any culture, true gives 'Y', and a null
            /// DateTime gives null.
            /// </summary>
            public string FormattedForSqlString
            {
                get
                {
                    switch (Type)
                    {
                        case B1ValueType.String:
                        case B1ValueType.Object:
                            return string.Format("'{0}'", ((string)Value).Replace("'", "''"));

                        case B1ValueType.Integer:
                        case B1ValueType.Enum:
                            // Convert.ToInt32 accepts both the boxed int stored for Integer and
                            // the numeric text stored for Enum.
                            return string.Format("{0}", Convert.ToInt32(Value).ToString(CultureInfo.InvariantCulture));

                        case B1ValueType.NullableInteger:
                            // NullableInteger holds a plain int here because GetParts stores only
                            // non-null values.
                            return string.Format("{0}", ((int)Value).ToString(CultureInfo.InvariantCulture));

                        case B1ValueType.Double:
                        case B1ValueType.NullableDouble:
                            return string.Format("{0}", ((double)Value).ToString(CultureInfo.InvariantCulture));

                        case B1ValueType.DateTime:
                        case B1ValueType.NullableDateTime:
                            // Null arises here only from the DateTime.MinValue case in GetParts,
                            // and the output is the unquoted keyword.
                            if (Value == null)
                                return "null";

                            // Only the date is written, quoted and as yyyyMMdd; any time part is
                            // dropped.
                            return string.Format("'{0}'", ((DateTime)Value).ToString("yyyyMMdd", CultureInfo.InvariantCulture));

                        case B1ValueType.B1Time:
                            B1Time time = (B1Time) Value;

                            // Hour and minute are each zero-padded to two digits and joined
                            // without a separator or quotes, so 9:05 becomes 0905.
                            return string.Format("{0}", time.Hour.ToString(CultureInfo.InvariantCulture).PadLeft(2, '0') + time.Minute.ToString(CultureInfo.InvariantCulture).PadLeft(2, '0'));

                        case B1ValueType.Boolean:
                        case B1ValueType.NullableBoolean:
                            // Booleans become the quoted letters 'Y' or 'N'.
                            return string.Format("'{0}'", (bool) Value == true ? "Y" : "N");

                        case B1ValueType.Decimal:
                        case B1ValueType.NullableDecimal:
                            return string.Format("{0}", ((decimal)Value).ToString(CultureInfo.InvariantCulture));

                        default:
                            // Types not listed here throw when the text is requested, not when the
                            // SqlValue is built.
                            throw new ArgumentOutOfRangeException();
                    }
                }
            }

            public SqlValue(object value, B1ValueType type)
            {
                Value = value;

                Type = type;
            }
        }
    }
}
