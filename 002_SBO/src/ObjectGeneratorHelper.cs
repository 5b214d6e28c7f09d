/*
 * Reads B1 mapping attributes from entity classes by reflection and turns them into SELECT text
 * for a header table and its line tables. GetInformationFromClassAttribute yields the table uid.
 * The three Get...Map methods collect property maps, and where a MetadataTypeAttribute companion
 * class has a property of the same name, that property's attributes are used instead of the
 * entity's own. BuildHeaderSql and BuildLineSql take these maps and dispatch to a SQL Server
 * builder, which quotes identifiers in square brackets, or a HANA builder, which uses double
 * quotes. Each builder lists the mapped columns, then the columns of every sub-object (which must
 * sit in the same table), then FROM, and for lines an IN filter built from the keys of the results
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Text;
using SBO.Businesslogic;

namespace SBO
{
    /// <summary>   
    /// This is a helper class for use from the repository, it contains some hopefully often used methods for converting the database result into an object related to the SAP B1 database layer.
    /// </summary>
    public class ObjectGeneratorHelper
    {


        /// <summary>
        /// Gets the class information from the class attribute defined in SAP B1, such as table name.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="identifierType">Type of the identifier.</param>
        /// <returns></returns>
        /// <exception cref="ApplicationException">Class of object passed did not have the required B1ClassIdentifier Attribute with type " + identifierType</exception>
        public static B1ClassIdentiferInformation GetInformationFromClassAttribute(Type type, B1ClassIdentifierType identifierType)
        {
            // The true flag makes inherited attributes count. Only the first B1ClassIdentifier
            // whose Type equals identifierType is used, so a class can carry identifiers of
            // several kinds and each caller picks the one it needs.
            var customAttribForB1ClassIdentifiers = type.GetCustomAttributes(typeof(B1ClassIdentifier), true).Cast<B1ClassIdentifier>().FirstOrDefault(b1ClassIdentifier => b1ClassIdentifier.Type == identifierType);

            if (customAttribForB1ClassIdentifiers == null)
                throw new ApplicationException("Class of object passed did not have the required B1ClassIdentifier Attribute with type " + identifierType);

            // Only the Uid is carried over; the SQL builders use it as the table name in the
            // column qualifiers and the FROM clause.
            return new B1ClassIdentiferInformation(customAttribForB1ClassIdentifiers.Uid);
        }


        /// <summary>
        /// Gets the type of the property from the property info.
        /// </summary>
        /// <param name="property">The property.</param>
        public static B1ValueType GetTypeOfProperty(PropertyInfo property)
        {
            // Matching is by exact type, so a property declared as object, as a subclass or as a
            // collection falls through to Object. The nullable forms of int, double, decimal,
            // DateTime and bool each get their own Nullable value.
            if (property.PropertyType == typeof(string)) return B1ValueType.String;
            if (property.PropertyType == typeof(int)) return B1ValueType.Integer;
            if (property.PropertyType == typeof(double)) return B1ValueType.Double;
            if (property.PropertyType == typeof(decimal)) return B1ValueType.Decimal;
            if (property.PropertyType == typeof(DateTime)) return B1ValueType.DateTime;
            if (property.PropertyType == typeof(bool)) return B1ValueType.Boolean;
            if (property.PropertyType == typeof(B1Time)) return B1ValueType.B1Time;
            if (property.PropertyType == typeof(int?)) return B1ValueType.NullableInteger;
            if (property.PropertyType == typeof(double?)) return B1ValueType.NullableDouble;
            if (property.PropertyType == typeof(decimal?)) return B1ValueType.NullableDecimal;
            if (property.PropertyType == typeof(DateTime?)) return B1ValueType.NullableDateTime;
            if (property.PropertyType == typeof(bool?)) return B1ValueType.NullableBoolean;
            // Enum types derive directly from System.Enum. A nullable enum is a Nullable<> whose
            // base type is ValueType, so it is reported as Object, not Enum.
            if (property.PropertyType.BaseType != null && property.PropertyType.BaseType == typeof(Enum)) return B1ValueType.Enum;
            return B1ValueType.Object;
        }

        /// <summary>
        /// Gets the B1 identifier map.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="identifierType">Type of the identifier.</param>
        /// <param name="includeFieldsNotMarkedForSelection"></param>
        /// <returns></returns>
        public static List<PropertyMap> GetB1PropertyIdentiferMap(Type type, B1PropertyIdentifierType identifierType, bool includeFieldsNotMarkedForSelection)
        {
            var results = new List<PropertyMap>();
            // Look for all properties with the cusotm attribute B1 property identifier
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).ToList();
            // This stays empty when there is no metadata class, so the per-property lookup below
            // finds nothing and the entity's own attributes are used.
            PropertyInfo[] metadataProperties = new PropertyInfo[0];
            // A companion class named by MetadataTypeAttribute may carry the B1 attributes for the
            // entity's properties of the same name.
            var metaDataType = type.GetCustomAttributes(typeof(MetadataTypeAttribute), true).SingleOrDefault() as MetadataTypeAttribute;
            if (metaDataType != null)
                metadataProperties = metaDataType.MetadataClassType.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            foreach (var property in properties)
            {
                var customAttribForB1PropertyIdentifiers = property.GetCustomAttributes(typeof(B1PropertyIdentifier), true);
                var metaDataProperty = metadataProperties.SingleOrDefault(x => x.Name == property.Name);
                // The metadata property's attributes replace the entity property's attributes;
                // they are not added to them. If the companion class has a same-named property
                // with no B1PropertyIdentifier, the entity's own identifiers are ignored.
                if (metaDataProperty != null)
                    customAttribForB1PropertyIdentifiers = metaDataProperty.GetCustomAttributes(typeof(B1PropertyIdentifier), true);
                // A property with several identifiers of the requested type yields one PropertyMap
                // per identifier.
                foreach (B1PropertyIdentifier b1PropertyIdentifier in customAttribForB1PropertyIdentifiers.Cast<B1PropertyIdentifier>().Where(x => x.Type == identifierType))
                {
                    // With includeFieldsNotMarkedForSelection true, the DoNotIncludeInSelect flag
                    // is ignored and every matching identifier is mapped. Otherwise a flagged
                    // property is left out, but only if its type can be missing from the result.
                    // For example, a flagged int property throws here, while a flagged int? or
                    // string property is skipped.
                    if (!includeFieldsNotMarkedForSelection && b1PropertyIdentifier.Options.HasFlag(B1PropertyOptions.DoNotIncludeInSelect))
                    {
                        if (!IsAllowedNotPartOfSelectionType(property))
                            throw new ApplicationException("Property: " + property.Name + " was mark not for selection but is no a nullable type (Required)");
                    }
                    else
                    {
                        results.Add(new PropertyMap(property, GetTypeOfProperty(property), b1PropertyIdentifier));
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Returns false for the non-nullable value kinds Boolean, DateTime, Decimal, Enum, Double
        /// and Integer, and true for every other kind, such as String, the Nullable kinds, B1Time
        /// and Object. A false result makes GetB1PropertyIdentiferMap throw when that property
        /// carries the DoNotIncludeInSelect flag.
        /// </summary>
        private static bool IsAllowedNotPartOfSelectionType(PropertyInfo property)
        {
            var type = GetTypeOfProperty(property);
            if (type == B1ValueType.Boolean ||
                type == B1ValueType.DateTime ||
                type == B1ValueType.Decimal ||
                type == B1ValueType.Enum ||
                type == B1ValueType.Double ||
                type == B1ValueType.Integer)
                return false;
            return true;
        }

        /// <summary>
        /// Gets the B1 sub table map.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        public static List<SubTablePropertyMap> GetB1PropertySubTableMap(Type type)
        {
            var results = new List<SubTablePropertyMap>();
            // Look for all properties with the cusotm attribute B1 property identifier
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // Check for metadata
            var metaDataType = type.GetCustomAttributes(typeof(MetadataTypeAttribute), true).SingleOrDefault() as MetadataTypeAttribute;
            PropertyInfo[] metadataProperties = new PropertyInfo[0];
            if (metaDataType != null)
                metadataProperties = metaDataType.MetadataClassType.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (var property in properties)
            {
                var customAttribForB1PropertyIdentifiers = property.GetCustomAttributes(typeof(B1PropertyIdentifier), true);
                // This is the same metadata rule as in GetB1PropertyIdentiferMap: a same-named
                // property on the companion class supplies the attributes in place of the entity's
                // own.
                var metaDataProperty = metadataProperties.SingleOrDefault(x => x.Name == property.Name);
                if (metaDataProperty != null)
                    customAttribForB1PropertyIdentifiers = metaDataProperty.GetCustomAttributes(typeof(B1PropertyIdentifier), true);
                // Only SubTable identifiers are taken here, and no DoNotIncludeInSelect filtering
                // is applied.
                foreach (B1PropertyIdentifier b1PropertyIdentifier in customAttribForB1PropertyIdentifiers.Cast<B1PropertyIdentifier>().Where(x => x.Type == B1PropertyIdentifierType.SubTable))
                {
                    // Both match uids are read by name through reflection on the attribute's
                    // runtime type, so that type must expose string properties
                    // HeaderPropertyUidToMatch and LinesPropertyUidToMatch. If either is absent,
                    // GetProperty returns null and this line throws a NullReferenceException; a
                    // non-string value makes the cast throw.
                    var headerPropertyUidToMatch = (string)(b1PropertyIdentifier.GetType().GetProperty("HeaderPropertyUidToMatch").GetValue(b1PropertyIdentifier, null));
                    var linesPropertyUidToMatch = (string)(b1PropertyIdentifier.GetType().GetProperty("LinesPropertyUidToMatch").GetValue(b1PropertyIdentifier, null));
                    // The identifier's Uid becomes the line table name. The lines uid later
                    // becomes the column that BuildLineSql filters on.
                    results.Add(new SubTablePropertyMap(property, b1PropertyIdentifier.Uid, GetTypeOfProperty(property), headerPropertyUidToMatch, linesPropertyUidToMatch));
                }
            }
            return results;
        }

        /// <summary>
        /// Gets the B1 sub object map.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <returns></returns>
        public static List<SubObjectMap> GetB1PropertySubObjectMap(Type type)
        {
            var results = new List<SubObjectMap>();
            // Look for all properties with the cusotm attribute B1 sub object
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // Check for metadata
            var metaDataType = type.GetCustomAttributes(typeof(MetadataTypeAttribute), true).SingleOrDefault() as MetadataTypeAttribute;
            PropertyInfo[] metadataProperties = new PropertyInfo[0];
            if (metaDataType != null)
                metadataProperties = metaDataType.MetadataClassType.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (var property in properties)
            {
                // Sub-objects are found by the B1SubObject attribute, with the same metadata
                // replacement rule as the other map methods.
                var customAttribForB1PropertyIdentifiers = property.GetCustomAttributes(typeof(B1SubObject), true);
                var metaDataProperty = metadataProperties.SingleOrDefault(x => x.Name == property.Name);
                if (metaDataProperty != null)
                    customAttribForB1PropertyIdentifiers = metaDataProperty.GetCustomAttributes(typeof(B1SubObject), true);
                // Only the first B1SubObject attribute is used, and its two header-field
                // conditions are copied unchanged.
                if (customAttribForB1PropertyIdentifiers.Length > 0)
                {
                    var b1SubObject = customAttribForB1PropertyIdentifiers[0] as B1SubObject;
                    results.Add(new SubObjectMap(property, b1SubObject.OnlyIncludeIfHeaderFieldName, b1SubObject.OnlyIncludeIfHeaderFieldHasValue));
                }
            }
            return results;
        }

        /// <summary>
        /// Builds the header SQL statement for the SAP B1 Query
        /// </summary>
        /// <param name="isHanaConnection"></param>
        /// <param name="whereCondition">The where condition.</param>
        /// <param name="fieldPropertyMap">The field property map.</param>
        /// <param name="b1ClassIdentifierInformation">The b1 class identifer information.</param>
        /// <param name="subObjectMap"></param>
        public static StringBuilder BuildHeaderSql(bool isHanaConnection, string whereCondition, IEnumerable<PropertyMap> fieldPropertyMap, B1ClassIdentiferInformation b1ClassIdentifierInformation, List<SubObjectMap> subObjectMap)
        {

            var sql = new StringBuilder();
            // isHanaConnection only chooses the identifier quoting. Both builders emit the same
            // column order and end with a FROM clause followed by a space.
            if (isHanaConnection)
                BuildHanaHeaderSql(fieldPropertyMap, b1ClassIdentifierInformation, subObjectMap, sql);
            else
            {
                BuildHeaderMssqlSql(fieldPropertyMap, b1ClassIdentifierInformation, subObjectMap, sql);
            }

            // whereCondition is appended as given, directly after the FROM clause, so it must
            // bring its own WHERE keyword. A null or empty condition leaves the SELECT unfiltered.
            if (!string.IsNullOrEmpty(whereCondition))
            {
                sql.Append(whereCondition);
            }
            return sql;
        }

        /// <summary>
        /// Writes SELECT, then every header column as [table].[column], then each sub-object's
        /// columns, then removes the last comma and adds FROM. Example with table T, fields A and B
        /// and no sub-objects: "SELECT [T].[A], [T].[B], " becomes "SELECT [T].[A], [T].[B]  FROM
        /// [T] ".
        /// </summary>
        internal static void BuildHeaderMssqlSql(IEnumerable<PropertyMap> fieldPropertyMap, B1ClassIdentiferInformation b1ClassIdentifierInformation, List<SubObjectMap> subObjectMap, StringBuilder sql)
        {
            sql.AppendFormat("SELECT ");
            foreach (var propertyMap in fieldPropertyMap)
            {
                sql.AppendFormat("[{0}].", b1ClassIdentifierInformation.Uid);
                sql.AppendFormat("[{0}], ", propertyMap.PropertyIdentifier.Uid);
            }
            foreach (var propertyMap in subObjectMap)
            {
                object subObject;
                B1ClassIdentiferInformation subInfo;
                try
                {
                    // An instance is created only so that its class attributes and properties can
                    // be read. The property type therefore needs a public parameterless
                    // constructor, and any failure here, including an exception from that
                    // constructor, is rethrown with the property named in the message.
                    subObject = System.Activator.CreateInstance(propertyMap.PropertyInfo.PropertyType);
                }
                catch (Exception e)
                {
                    throw new Exception(string.Format("Could create instance of subObject {0} as it is missing a parameterless constructor", propertyMap.PropertyInfo), e);
                }

                subInfo = GetInformationFromClassAttribute(subObject.GetType(), B1ClassIdentifierType.Table);
                // A sub-object's fields are selected as columns of the header table itself, so its
                // class must name the same table uid or the build throws.
                if (b1ClassIdentifierInformation.Uid != subInfo.Uid)
                {
                    throw new Exception(string.Format("Found subObject: {0} but it's table identified '{1}' is not the same as the header table identifier '{2}'. This is a requirment of sub-objects",
                        propertyMap.PropertyInfo, subInfo.Uid, b1ClassIdentifierInformation.Uid));
                }
                // Passing false drops the sub-object's DoNotIncludeInSelect fields, and those
                // fields must still pass the nullable-type check in GetB1PropertyIdentiferMap.
                foreach (var subPropertyMap in GetB1PropertyIdentiferMap(subObject.GetType(), B1PropertyIdentifierType.Field, false))
                {
                    sql.AppendFormat("[{0}].", b1ClassIdentifierInformation.Uid);
                    sql.AppendFormat("[{0}], ", subPropertyMap.PropertyIdentifier.Uid);
                }
            }
            // Length - 2 points at the comma of the trailing ", ", so only the comma is removed
            // and one space stays before FROM.
            sql.Remove(sql.Length - 2, 1);
            sql.AppendFormat(" FROM [{0}] ", b1ClassIdentifierInformation.Uid);
        }

        /// <summary>
        /// Follows the same steps as BuildHeaderMssqlSql but quotes identifiers in double quotes;
        /// for table T and field A it yields SELECT "T"."A"  FROM "T" with a trailing space.
        /// </summary>
        internal static void BuildHanaHeaderSql(IEnumerable<PropertyMap> fieldPropertyMap, B1ClassIdentiferInformation b1ClassIdentifierInformation, List<SubObjectMap> subObjectMap, StringBuilder sql)
        {
            sql.AppendFormat("SELECT ");
            foreach (var propertyMap in fieldPropertyMap)
            {
                sql.AppendFormat("\"{0}\".", b1ClassIdentifierInformation.Uid);
                sql.AppendFormat("\"{0}\", ", propertyMap.PropertyIdentifier.Uid);
            }
            foreach (var propertyMap in subObjectMap)
            {
                object subObject;
                B1ClassIdentiferInformation subInfo;
                try
                {
                    subObject = System.Activator.CreateInstance(propertyMap.PropertyInfo.PropertyType);
                }
                catch (Exception e)
                {
                    throw new Exception(string.Format("Could create instance of subObject {0} as it is missing a parameterless constructor", propertyMap.PropertyInfo), e);
                }

                subInfo = GetInformationFromClassAttribute(subObject.GetType(), B1ClassIdentifierType.Table);
                if (b1ClassIdentifierInformation.Uid != subInfo.Uid)
                {
                    throw new Exception(string.Format("Found subObject: {0} but it's table identified '{1}' is not the same as the header table identifier '{2}'. This is a requirment of sub-objects",
                        propertyMap.PropertyInfo, subInfo.Uid, b1ClassIdentifierInformation.Uid));
                }
                foreach (var subPropertyMap in GetB1PropertyIdentiferMap(subObject.GetType(), B1PropertyIdentifierType.Field, false))
                {
                    sql.AppendFormat("\"{0}\".", b1ClassIdentifierInformation.Uid);
                    sql.AppendFormat("\"{0}\", ", subPropertyMap.PropertyIdentifier.Uid);
                }
            }
            // Removes only the final comma, exactly as the SQL Server builder does.
            sql.Remove(sql.Length - 2, 1);
            sql.AppendFormat(" FROM \"{0}\" ", b1ClassIdentifierInformation.Uid);

        }
        /// <summary>
        /// Selects the SAP B1 lines.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="isHanaConnection"></param>
        /// <param name="results">The results.</param>
        /// <param name="linesFieldPropertyMap">The lines field property map.</param>
        /// <param name="subTableMap">The lines uid.</param>
        /// <param name="subObjectMap"></param>
        public static StringBuilder BuildLineSql<T>(bool isHanaConnection, Dictionary<string, T> results, IEnumerable<PropertyMap> linesFieldPropertyMap, SubTablePropertyMap subTableMap, List<SubObjectMap> subObjectMap)
        {

            // Neither builder reads the dictionary's values; only the keys of results are used, as
            // the values to match in the line table.
            var sql = new StringBuilder();
            if (isHanaConnection)
                BuildHanaLineSql(results, linesFieldPropertyMap, subTableMap, subObjectMap, sql);
            else
            {
                BuildMssqlLineSql(results, linesFieldPropertyMap, subTableMap, subObjectMap, sql);
            }
            return sql;
        }

        /// <summary>
        /// Selects the line columns and sub-object columns from the sub-table, limited to rows
        /// whose LinesPropertyUidToMatch column equals one of the results keys.
        /// </summary>
        private static void BuildMssqlLineSql<T>(Dictionary<string, T> results, IEnumerable<PropertyMap> linesFieldPropertyMap, SubTablePropertyMap subTableMap, List<SubObjectMap> subObjectMap, StringBuilder sqlLines)
        {
            // Each key becomes a Unicode literal with its single quotes doubled, so keys A1 and
            // O'B give N'A1',N'O''B'.
            var codes = string.Join(",", results.Keys.Select(x => string.Format("N'{0}'", x.Replace("'", "''"))).ToArray());
            sqlLines.AppendFormat("SELECT ");
            foreach (var propertyMap in linesFieldPropertyMap)
            {
                sqlLines.AppendFormat("[{0}].", subTableMap.Uid);
                sqlLines.AppendFormat("[{0}], ", propertyMap.PropertyIdentifier.Uid);
            }
            foreach (var propertyMap in subObjectMap)
            {
                object subObject;
                B1ClassIdentiferInformation subInfo;
                try
                {
                    subObject = System.Activator.CreateInstance(propertyMap.PropertyInfo.PropertyType);
                }
                catch (Exception e)
                {
                    throw new Exception(string.Format("Could create instance of subObject {0} as it is missing a parameterless constructor", propertyMap.PropertyInfo), e);
                }

                subInfo = GetInformationFromClassAttribute(subObject.GetType(), B1ClassIdentifierType.Table);
                // Sub-objects of a line must sit in the line table, so the comparison here is
                // against subTableMap.Uid.
                if (subTableMap.Uid != subInfo.Uid)
                {
                    throw new Exception(string.Format("Found subObject: {0} but it's table identified '{1}' is not the same as the header table identifier '{2}'. This is a requirment of sub-objects",
                        propertyMap.PropertyInfo, subInfo.Uid, subTableMap.Uid));
                }
                foreach (var subPropertyMap in GetB1PropertyIdentiferMap(subObject.GetType(), B1PropertyIdentifierType.Field, false))
                {
                    sqlLines.AppendFormat("[{0}].", subTableMap.Uid);
                    sqlLines.AppendFormat("[{0}], ", subPropertyMap.PropertyIdentifier.Uid);
                }
            }
            sqlLines.Remove(sqlLines.Length - 2, 1);
            sqlLines.AppendFormat(" FROM [{0}] ", subTableMap.Uid);

            // For table L, column C and the keys above, the tail reads  FROM [L]  WHERE [L].[C] IN
            // (N'A1',N'O''B').
            sqlLines.AppendFormat(" WHERE [{0}].[{1}] IN ({2})", subTableMap.Uid, subTableMap.LinesPropertyUidToMatch, codes);
        }

        private static void BuildHanaLineSql<T>(Dictionary<string, T> results, IEnumerable<PropertyMap> linesFieldPropertyMap, SubTablePropertyMap subTableMap, List<SubObjectMap> subObjectMap, StringBuilder sqlLines)
        {
            // Keys are wrapped in UPPER, and the WHERE clause below wraps the column as well, so
            // the HANA match ignores case: a key ab matches a stored AB.
            var codes = string.Join(",", results.Keys.Select(x => string.Format("UPPER(N'{0}')", x.Replace("'", "''"))).ToArray());
            sqlLines.AppendFormat("SELECT ");
            foreach (var propertyMap in linesFieldPropertyMap)
            {
                sqlLines.AppendFormat("\"{0}\".", subTableMap.Uid);
                sqlLines.AppendFormat("\"{0}\", ", propertyMap.PropertyIdentifier.Uid);
            }
            foreach (var propertyMap in subObjectMap)
            {
                object subObject;
                B1ClassIdentiferInformation subInfo;
                try
                {
                    subObject = System.Activator.CreateInstance(propertyMap.PropertyInfo.PropertyType);
                }
                catch (Exception e)
                {
                    throw new Exception(string.Format("Could create instance of subObject {0} as it is missing a parameterless constructor", propertyMap.PropertyInfo), e);
                }

                subInfo = GetInformationFromClassAttribute(subObject.GetType(), B1ClassIdentifierType.Table);
                if (subTableMap.Uid != subInfo.Uid)
                {
                    throw new Exception(string.Format("Found subObject: {0} but it's table identified '{1}' is not the same as the header table identifier '{2}'. This is a requirment of sub-objects",
                        propertyMap.PropertyInfo, subInfo.Uid, subTableMap.Uid));
                }
                foreach (var subPropertyMap in GetB1PropertyIdentiferMap(subObject.GetType(), B1PropertyIdentifierType.Field, false))
                {
                    sqlLines.AppendFormat("\"{0}\".", subTableMap.Uid);
                    sqlLines.AppendFormat("\"{0}\", ", subPropertyMap.PropertyIdentifier.Uid);
                }
            }
            sqlLines.Remove(sqlLines.Length - 2, 1);
            sqlLines.AppendFormat(" FROM \"{0}\" ", subTableMap.Uid);

            // Both sides are upper-cased here, while the SQL Server builder compares the column
            // without UPPER.
            sqlLines.AppendFormat(" WHERE UPPER(\"{0}\".\"{1}\") IN ({2})", subTableMap.Uid, subTableMap.LinesPropertyUidToMatch, codes);
        }

        /// <summary>
        /// This class contains information about a B1ClassIdentifier
        /// </summary>
        public class B1ClassIdentiferInformation
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="B1ClassIdentiferInformation" /> class.
            /// </summary>
            /// <param name="uid">The uid.</param>
            public B1ClassIdentiferInformation(string uid)
            {
                Uid = uid;
            }

            /// <summary>
            /// Gets the uid.
            /// </summary>
            /// <value>The uid.</value>
            public string Uid { get; private set; }
        }

        /// <summary>
        /// This class contains information related to a B1 system object
        /// </summary>
        public class B1PropertyInformation
        {
            /// <summary>
            /// Gets or sets the uid.
            /// </summary>
            /// <value>The uid.</value>
            public string Uid { get; set; }

            /// <summary>
            /// Gets or sets the property identifier.
            /// </summary>
            /// <value>The property identifier.</value>
            public B1PropertyIdentifier PropertyIdentifier { get; set; }



            /// <summary>
            /// Initializes a new instance of the <see cref="B1PropertyInformation"/> class.
            /// </summary>
            /// <param name="uid">The uid.</param>
            /// <param name="propertyIdentifier">The property identifier.</param>
            public B1PropertyInformation(string uid, B1PropertyIdentifier propertyIdentifier)
            {
                Uid = uid;
                PropertyIdentifier = propertyIdentifier;
            }
        }

        /// <summary>
        /// This class contains information about a property which maps to a Sap B1 sub object
        /// </summary>
        public class SubObjectMap
        {
            /// <summary>
            /// Gets or sets the property info.
            /// </summary>
            /// <value>The property info.</value>
            public PropertyInfo PropertyInfo { get; set; }
            /// <summary>
            /// Gets or sets the name of the header field the sub object depends on.
            /// </summary>
            /// <value>The header field name.</value>
            public string OnlyIncludeIfHeaderFieldName { get; set; }

            /// <summary>
            /// Holds the value that goes with the header field named in
            /// OnlyIncludeIfHeaderFieldName, copied unchanged from the B1SubObject attribute.
            /// </summary>
            public string OnlyIncludeIfHeaderFieldHasValue { get; set; }

            /// <summary>
            /// Initializes a new instance of the <see cref="SubObjectMap"/> class.
            /// </summary>
            /// <param name="propertyInfo">The property info.</param>
            /// <param name="onlyIncludeIfHeaderFieldName">Name of the header field.</param>
            /// <param name="onlyIncludeIfHeaderFieldHasValue"></param>
            public SubObjectMap(PropertyInfo propertyInfo, string onlyIncludeIfHeaderFieldName, string onlyIncludeIfHeaderFieldHasValue)
            {
                PropertyInfo = propertyInfo;
                OnlyIncludeIfHeaderFieldName = onlyIncludeIfHeaderFieldName;
                OnlyIncludeIfHeaderFieldHasValue = onlyIncludeIfHeaderFieldHasValue;
            }

            public override string ToString()
            {
                // Delegates to the PropertyInfo, which prints the property's type and name.
                return PropertyInfo.ToString();
            }
        }

        /// <summary>
        /// This class contains information about a property which maps to a Sap B1 attribute
        /// </summary>
        public class PropertyMap
        {
            /// <summary>
            /// Gets or sets the property info.
            /// </summary>
            /// <value>The property info.</value>
            public PropertyInfo PropertyInfo { get; set; }
            /// <summary>
            /// Gets or sets the value type.
            /// </summary>
            /// <value>The value type.</value>
            public B1ValueType ValueType { get; private set; }
            /// <summary>
            /// Gets or sets the B1 identifier.
            /// </summary>
            /// <value>The B1 identifier.</value>
            public B1PropertyIdentifier PropertyIdentifier { get; private set; }

            /// <summary>
            /// Initializes a new instance of the <see cref="PropertyMap" /> class.
            /// </summary>
            /// <param name="propertyInfo">The property info.</param>
            /// <param name="valueType">Type of the value.</param>
            /// <param name="propertyIdentifier">The B1 identifier.</param>
            public PropertyMap(PropertyInfo propertyInfo, B1ValueType valueType, B1PropertyIdentifier propertyIdentifier)
            {
                PropertyInfo = propertyInfo;
                ValueType = valueType;
                PropertyIdentifier = propertyIdentifier;
            }

            public override string ToString()
            {
                // Joins the property, the value type and the identifier with " - ", for example
                // System.String Code - String - followed by the identifier's own ToString.
                return string.Format("{0} - {1} - {2}", PropertyInfo, ValueType, PropertyIdentifier);
            }
        }

        /// <summary>
        /// This class contains information about a property which maps to a Sap B1 sub table
        /// </summary>
        public class SubTablePropertyMap
        {
            /// <summary>
            /// This is the header property that holds the line collection. Its identifier's Uid,
            /// stored in Uid, is the line table name used in the FROM and WHERE clauses.
            /// </summary>
            public PropertyInfo PropertyInfo { get; set; }
            public string Uid { get; private set; }
            /// <summary>
            /// The property in the base object which should match the B1Uid
            /// </summary>
            /// <value>The B1 identifier.</value>
            public string HeaderPropertyUidToMatch { get; private set; }
            /// <summary>
            /// The Uid of the SAP B1 lines property which should match the uid.
            /// </summary>
            public string LinesPropertyUidToMatch { get; private set; }

            /// <summary>
            /// Comes from GetTypeOfProperty on the collection property, so a List or array type is
            /// reported as Object.
            /// </summary>
            public B1ValueType ValueType { get; private set; }

            /// <summary>
            /// Initializes a new instance of the <see cref="SubTablePropertyMap" /> class.
            /// </summary>
            /// <param name="uid">The uid.</param>
            /// <param name="valueType">Type of the value.</param>
            /// <param name="linesPropertyUidToMatch">The Uid of the SAP B1 lines property which should match the uid.</param>
            /// <param name="headerPropertyUidToMatch">The property in the base object which should match the B1Uid.</param>
            /// <param name="propertyInfo"></param>
            public SubTablePropertyMap(PropertyInfo propertyInfo, string uid, B1ValueType valueType, string headerPropertyUidToMatch, string linesPropertyUidToMatch)
            {
                PropertyInfo = propertyInfo;
                Uid = uid;
                ValueType = valueType;
                // Both match uids are stored, but the line SQL builders read only
                // LinesPropertyUidToMatch.
                HeaderPropertyUidToMatch = headerPropertyUidToMatch;
                LinesPropertyUidToMatch = linesPropertyUidToMatch;
            }
        }
    }
}
