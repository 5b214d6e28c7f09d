/*
 * Uses reflection over attributed model classes to build column maps, then SELECT statements for
 * either HANA or SQL Server. GetB1PropertyIdentiferMap, GetB1PropertySubTableMap and
 * GetB1PropertySubObjectMap each read attributes from a type's properties and return lists of
 * small map objects. Where the class names a metadata class through MetadataTypeAttribute, they
 * use the attributes of the same-named property on that class instead. BuildHeaderSql turns a
 * field map, the class's table identifier and the sub-object map into a header query. BuildLineSql
 * builds a lines query whose IN list comes from the keys of an already loaded results dictionary,
 * and sub-objects add their own columns but must share their parent's table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.ComponentModel.DataAnnotations;
using System.Data;
using SBO.Businesslogic;

namespace SBO
{
    public class ObjectGeneratorHelper
    {
        /// <summary>
        /// Carries the Uid taken from a class-level B1ClassIdentifier attribute; the header SQL
        /// builders use it both as the table name and as the qualifier of every column.
        /// </summary>
        public class B1ClassIdentiferInformation
        {
            public string Uid { get; private set; }
            public B1ClassIdentiferInformation(string uid)
            {
                Uid = uid; 
            }
        }
        /// <summary>
        /// Pairs a Uid string with the B1PropertyIdentifier attribute it belongs to; the Uid can be
        /// reassigned after construction.
        /// </summary>
        public class B1PropertyInformation
        {
            public string Uid { get; set; }
            public B1PropertyIdentifier PropertyIdentifier { get; set; }
            public B1PropertyInformation(string uid, B1PropertyIdentifier propertyIdentifier)
            {
                Uid = uid;
                PropertyIdentifier = propertyIdentifier;
            }
        }

        /// <summary>
        /// Marks a property that carries a B1SubObject attribute. The SQL builders instantiate this
        /// property's type to read its own field columns, so that type needs a parameterless
        /// constructor.
        /// </summary>
        public class SubObjectMap
        {
            public PropertyInfo PropertyInfo { get; set; }
            public SubObjectMap(PropertyInfo propertyInfo)
            {
                PropertyInfo = propertyInfo;
            }

            public override string ToString()
            {
                return this.PropertyInfo.ToString();
            }
        }

        /// <summary>
        /// One mapped column: the real property, its B1ValueType as classified by
        /// GetTypeOfProperty, and the attribute whose Uid the SQL builders write as the column
        /// name.
        /// </summary>
        public class PropertyMap
        {
            public PropertyInfo PropertyInfo { get; set; }
            public B1ValueType ValueType { get; private set; }
            public B1PropertyIdentifier PropertyIdentifier { get; private set; }
            public PropertyMap(PropertyInfo propertyInfo, B1ValueType valueType, B1PropertyIdentifier propertyIdentifier)
            {
                PropertyInfo = propertyInfo;
                ValueType = valueType;
                PropertyIdentifier = propertyIdentifier;
            }

            /// <summary>
            /// Joins property, value type and attribute with " - " for display.
            /// </summary>
            public override string ToString()
            {
                return PropertyInfo + " - " + ValueType + " - " + PropertyIdentifier;
            }
        }

        /// <summary>
        /// Describes a property that holds rows from a sub table. Uid is the lines table name, and
        /// the two match Uids name the linking columns on header and lines. The line SQL builders
        /// filter on LinesPropertyUidToMatch and never read HeaderPropertyUidToMatch.
        /// </summary>
        public class SubTablePropertyMap
        {
            public PropertyInfo PropertyInfo { get; set; }
            public string Uid { get; private set; }
            public string HeaderPropertyUidToMatch { get; private set; } // Property on header to match on
            public string LinesPropertyUidToMatch { get; private set; } // Property on lines to match on
            public B1ValueType ValueType { get; private set; }
            public SubTablePropertyMap(PropertyInfo propertyInfo, string uid, B1ValueType valueType, string headerPropertyUidToMatch, string linesPropertyUidToMatch)
            {
                PropertyInfo = propertyInfo;
                Uid = uid;
                ValueType = valueType;
                HeaderPropertyUidToMatch = headerPropertyUidToMatch;
                LinesPropertyUidToMatch = linesPropertyUidToMatch;
            }
        }

        /// <summary>
        /// Returns the Uid of the first B1ClassIdentifier attribute, inherited ones included, whose
        /// Type equals identifierType. The loop returns on its first item, so further matches are
        /// ignored, and with no match it throws ApplicationException.
        /// </summary>
        public static ObjectGeneratorHelper.B1ClassIdentiferInformation GetInformationFromClassAttribute(Type type, B1ClassIdentifierType identifierType)
        {
            foreach (var b1ClassIdentifier in type.GetCustomAttributes(typeof(B1ClassIdentifier), true).Cast<B1ClassIdentifier>().Where(b1ClassIdentifier => b1ClassIdentifier.Type == identifierType))
            {
                return new B1ClassIdentiferInformation(b1ClassIdentifier.Uid);
            }

            throw new ApplicationException("Class of object passed did not have the required B1ClassIdentifier Attribute with type " + identifierType);
        }

        /// <summary>
        /// Classifies a property by exact type equality, so each non-nullable type and its nullable
        /// form give distinct values: int gives Integer while int? gives NullableInteger. Any type
        /// not listed, including arrays, lists and classes, ends as Object.
        /// </summary>
        public static B1ValueType GetTypeOfProperty(PropertyInfo property)
        {
            if (property.PropertyType == typeof(string))
            {
                return B1ValueType.String;
            }

            if (property.PropertyType == typeof(int))
            {
                return B1ValueType.Integer;
            }

            if (property.PropertyType == typeof(double))
            {
                return B1ValueType.Double;
            }

            if (property.PropertyType == typeof(decimal))
            {
                return B1ValueType.Decimal;
            }


            if (property.PropertyType == typeof(DateTime))
            {
                return B1ValueType.DateTime;
            }

            if (property.PropertyType == typeof(bool))
            {
                return B1ValueType.Boolean;
            }

            if (property.PropertyType == typeof(B1Time))
            {
                return B1ValueType.B1Time;
            }

            if (property.PropertyType == typeof(int?))
            {
                return B1ValueType.NullableInteger;
            }


            if (property.PropertyType == typeof(double?))
            {
                return B1ValueType.NullableDouble;
            }

            if (property.PropertyType == typeof(decimal?))
            {
                return B1ValueType.NullableDecimal;
            }


            if (property.PropertyType == typeof(DateTime?))
            {
                return B1ValueType.NullableDateTime;
            }

            if (property.PropertyType == typeof(bool?))
            {
                return B1ValueType.NullableBoolean;
            }

            // An enum's base type is System.Enum, so every enum gives Enum. A nullable enum's base
            // type is ValueType, so it falls through to Object. The null check covers interfaces
            // and object itself, whose BaseType is null.
            if (property.PropertyType.BaseType != null && property.PropertyType.BaseType == typeof (Enum))
            {
                return B1ValueType.Enum;
            }

            return B1ValueType.Object;
        }


        /// <summary>
        /// Builds a PropertyMap for each B1PropertyIdentifier whose Type equals identifierType on
        /// any instance property, public or not. A property with several matching attributes yields
        /// several entries in declaration order of the properties. When
        /// includeFieldsNotMarkedForSelection is false, attributes flagged DoNotIncludeInSelect are
        /// dropped for types IsAllowedNotPartOfSelectionType accepts, and cause an exception for
        /// the others.
        /// </summary>
        public static List<PropertyMap> GetB1PropertyIdentiferMap(Type type, B1PropertyIdentifierType identifierType, bool includeFieldsNotMarkedForSelection)
        {
            List<PropertyMap> propertyMap = new List<PropertyMap>();
            List<PropertyInfo> properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).ToList();

            // Starts empty so the name lookup below finds nothing when the class has no
            // MetadataTypeAttribute.
            var metaDataType = new PropertyInfo[0];

            // SingleOrDefault throws if more than one MetadataTypeAttribute is found, inherited
            // ones included.
            var metaDataAttribute = type.GetCustomAttributes(typeof(MetadataTypeAttribute), true).SingleOrDefault() as MetadataTypeAttribute;
            if (metaDataAttribute != null)
            {
                metaDataType = metaDataAttribute.MetadataClassType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }

            foreach (var property in properties)
            {
                object[] attributes = property.GetCustomAttributes(typeof(B1PropertyIdentifier), true);
                // A same-named property on the metadata class replaces the real property's
                // attributes entirely rather than adding to them. SingleOrDefault throws if the
                // metadata class has more than one property of that name, such as overloaded
                // indexers.
                PropertyInfo propertyInfo = metaDataType.SingleOrDefault(x => x.Name == property.Name);
                if (propertyInfo != null)
                {
                    attributes = propertyInfo.GetCustomAttributes(typeof(B1PropertyIdentifier), true);
                }

                foreach (var b1PropertyIdentifier in attributes.Cast<B1PropertyIdentifier>().Where(x => x.Type == identifierType))
                {
                    // Example: with includeFieldsNotMarkedForSelection false, a string property
                    // flagged DoNotIncludeInSelect is skipped, while an int property with the same
                    // flag throws. With the argument true, both are mapped.
                    if (!includeFieldsNotMarkedForSelection && b1PropertyIdentifier.Options.HasFlag(B1PropertyOptions.DoNotIncludeInSelect))
                    {
                        if (IsAllowedNotPartOfSelectionType(property)) continue;
                        // Throw an exception if its an incorrect type
                        throw new ApplicationException("Property: " + property.Name + " was mark not for selection but is no a nullable type (Required)");
                    }

                    // The value type comes from the real property, since a metadata property only
                    // supplies attributes.
                    propertyMap.Add(new PropertyMap(property, GetTypeOfProperty(property), b1PropertyIdentifier));
                }
            }

            return propertyMap;
        }

        /// <summary>
        /// Returns false for the six non-nullable classifications Boolean, DateTime, Decimal, Enum,
        /// Double and Integer. It returns true for every other one, including String, B1Time, the
        /// nullable forms and Object.
        /// </summary>
        private static bool IsAllowedNotPartOfSelectionType(PropertyInfo property)
        {
            var valueType = GetTypeOfProperty(property);

            // Any non nullable types
            if (valueType == B1ValueType.Boolean || valueType == B1ValueType.DateTime || valueType == B1ValueType.Decimal || valueType == B1ValueType.Enum || valueType == B1ValueType.Double || valueType == B1ValueType.Integer)
            {
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Uses the same attribute and metadata lookup as GetB1PropertyIdentiferMap, but keeps only
        /// attributes whose Type is SubTable and applies no selection filtering. It returns one
        /// SubTablePropertyMap per matching attribute, with the value type taken from the real
        /// property.
        /// </summary>
        public static List<SubTablePropertyMap> GetB1PropertySubTableMap(Type type)
        {
            List<SubTablePropertyMap> subTableMap = new List<SubTablePropertyMap>();
            PropertyInfo[] properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            var metaDataAttribute = type.GetCustomAttributes(typeof(MetadataTypeAttribute), true).SingleOrDefault() as MetadataTypeAttribute;
            var metaDataType = new PropertyInfo[0];
            if (metaDataAttribute != null)
            {
                metaDataType = metaDataAttribute.MetadataClassType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }

            foreach (var property in properties)
            {
                object[] attributes = property.GetCustomAttributes(typeof(B1PropertyIdentifier), true);
                PropertyInfo propertyInfo = metaDataType.SingleOrDefault(x => x.Name == property.Name);
                if (propertyInfo != null)
                {
                    attributes = propertyInfo.GetCustomAttributes(typeof(B1PropertyIdentifier), true);
                }

                foreach (B1PropertyIdentifier b1PropertyIdentifier in attributes.Cast<B1PropertyIdentifier>().Where(x => x.Type == B1PropertyIdentifierType.SubTable))
                {
                    // The match Uids are read by reflection on the attribute's runtime type, so
                    // that type must expose public HeaderPropertyUidToMatch and
                    // LinesPropertyUidToMatch properties of type string. If one is missing,
                    // GetProperty returns null and the call throws NullReferenceException; a
                    // non-string value throws InvalidCastException.
                    string headerPropertyToMatchUid = (string)b1PropertyIdentifier.GetType().GetProperty("HeaderPropertyUidToMatch").GetValue(b1PropertyIdentifier, null);
                    string linesPropertyToMatchUid = (string)b1PropertyIdentifier.GetType().GetProperty("LinesPropertyUidToMatch").GetValue(b1PropertyIdentifier, null);
                    subTableMap.Add(new SubTablePropertyMap(property, b1PropertyIdentifier.Uid, GetTypeOfProperty(property), headerPropertyToMatchUid, linesPropertyToMatchUid));
                }
            }

            return subTableMap;
        }
        
        /// <summary>
        /// Returns one SubObjectMap per property that carries at least one B1SubObject attribute.
        /// As in the other map builders, a same-named metadata property's attributes replace the
        /// property's own. Several attributes on one property still give a single entry.
        /// </summary>
        public static List<SubObjectMap> GetB1PropertySubObjectMap(Type type)
        {
            List<SubObjectMap> result = new List<SubObjectMap>();
            PropertyInfo[] properties = type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            
            var metaDataAttribute = type.GetCustomAttributes(typeof(MetadataTypeAttribute), true).SingleOrDefault() as MetadataTypeAttribute;
            var metaDataType = new PropertyInfo[0];
            if (metaDataAttribute != null)
            {
                metaDataType = metaDataAttribute.MetadataClassType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            }

            foreach (var property in properties)
            {
                object[] attributes = property.GetCustomAttributes(typeof(B1SubObject), true);

                PropertyInfo propertyInfo = metaDataType.SingleOrDefault(x => x.Name == property.Name);
                if (propertyInfo != null)
                {
                    attributes = propertyInfo.GetCustomAttributes(typeof(B1SubObject), true);
                }

                if(attributes.Length > 0)
                    result.Add(new SubObjectMap(property));
            }

            return result;
        }

        /// <summary>
        /// Dispatches to the dialect builder, which writes the SELECT list and FROM clause into a
        /// new builder, then appends whereCondition. Example for SQL Server with table Items and
        /// fields Code and Name: SELECT [Items].[Code], [Items].[Name]  FROM [Items] , with the
        /// trailing space kept.
        /// </summary>
        public static StringBuilder BuildHeaderSql(bool isHanaConnection, string whereCondition, IEnumerable<PropertyMap> fieldPropertyMap, ObjectGeneratorHelper.B1ClassIdentiferInformation b1ClassIdentifierInformation, List<SubObjectMap> subObjectMap)
        {
            var headerSql = new StringBuilder();

            if (isHanaConnection)
            {
                BuildHanaHeaderSql(fieldPropertyMap, b1ClassIdentifierInformation, subObjectMap, headerSql);
            }
            else
            {
                BuildHeaderMssqlSql(fieldPropertyMap, b1ClassIdentifierInformation, subObjectMap, headerSql);
            }

            // Since the FROM clause already ends with a space, whereCondition must begin with its
            // own keyword such as WHERE.
            if (!string.IsNullOrEmpty(whereCondition))
            {
                // The condition is appended as it is, braces included.
                headerSql.Append(whereCondition);
            }
            return headerSql;
        }
        
        /// <summary>
        /// Writes a bracket-quoted SELECT list qualified by the header table Uid. The header's own
        /// fields come first, then for each sub-object the fields of its type, mapped with
        /// includeFieldsNotMarkedForSelection false so flagged columns are left out. Every column
        /// is followed by ", ".
        /// </summary>
        internal static void BuildHeaderMssqlSql(IEnumerable<PropertyMap> fieldPropertyMap, B1ClassIdentiferInformation b1ClassIdentifierInformation, List<SubObjectMap> subObjectMap, StringBuilder sql)
        {
            sql.AppendFormat("SELECT ");
            foreach (var x in fieldPropertyMap)
            {
                sql.AppendFormat("[{0}].", b1ClassIdentifierInformation.Uid);
                sql.AppendFormat("[{0}], ", x.PropertyIdentifier.Uid);
            }
            foreach (var subObject in subObjectMap)
            {
                object obj;
                try
                {
                    // The instance serves only to get a runtime type for the attribute lookups.
                    // Types without a public parameterless constructor fail here, and the
                    // exception is rethrown with the property named.
                    obj = Activator.CreateInstance(subObject.PropertyInfo.PropertyType);
                }
                catch (Exception e)
                {
                    throw new Exception(string.Format("Could create instance of subObject {0} as it is missing a parameterless constructor", subObject.PropertyInfo), e);
                }
                var resultInfo = GetInformationFromClassAttribute(obj.GetType(), B1ClassIdentifierType.Table);
                // Sub-object columns are qualified with the header table Uid, so a sub-object
                // whose B1ClassIdentifier names a different table throws here.
                if (b1ClassIdentifierInformation.Uid != resultInfo.Uid)
                {
                    throw new Exception(string.Format("Found subObject: {0} but it's table identified '{1}' is not the same as the header table identifier '{2}'. This is a requirment of sub-objects", subObject.PropertyInfo, resultInfo.Uid, b1ClassIdentifierInformation.Uid));
                }
                foreach (var x in GetB1PropertyIdentiferMap(obj.GetType(), B1PropertyIdentifierType.Field, false))
                {
                    sql.AppendFormat("[{0}].", b1ClassIdentifierInformation.Uid);
                    sql.AppendFormat("[{0}], ", x.PropertyIdentifier.Uid);
                }
            }
            // Deletes the last comma and keeps the space after it before FROM. This assumes at
            // least one column was written; with none, it deletes the T of "SELECT ".
            sql.Remove(sql.Length - 2, 1);
            sql.AppendFormat(" FROM [{0}] ", b1ClassIdentifierInformation.Uid);
        }

        /// <summary>
        /// Follows the same steps as BuildHeaderMssqlSql, but wraps identifiers in double quotes as
        /// HANA expects, for example "Items"."Code".
        /// </summary>
        internal static void BuildHanaHeaderSql(IEnumerable<PropertyMap> fieldPropertyMap, B1ClassIdentiferInformation b1ClassIdentifierInformation, List<SubObjectMap> subObjectMap, StringBuilder sql)
        {
            sql.AppendFormat("SELECT ");
            foreach (var x in fieldPropertyMap)
            {
                sql.AppendFormat("\"{0}\".", b1ClassIdentifierInformation.Uid);
                sql.AppendFormat("\"{0}\", ", x.PropertyIdentifier.Uid);
            }
            foreach (var subObject in subObjectMap)
            {
                object obj;
                try
                {
                    obj = Activator.CreateInstance(subObject.PropertyInfo.PropertyType);    
                }
                catch (Exception e)
                {
                    throw new Exception(string.Format("Could create instance of subObject {0} as it is missing a parameterless constructor", subObject.PropertyInfo), e);
                }
                var resultInfo = GetInformationFromClassAttribute(obj.GetType(), B1ClassIdentifierType.Table);
                if (b1ClassIdentifierInformation.Uid != resultInfo.Uid)
                {
                    throw new Exception(string.Format("Found subObject: {0} but it's table identified '{1}' is not the same as the header table identifier '{2}'. This is a requirment of sub-objects", subObject.PropertyInfo, resultInfo.Uid, b1ClassIdentifierInformation.Uid));
                }
                foreach (var x in GetB1PropertyIdentiferMap(obj.GetType(), B1PropertyIdentifierType.Field, false))
                {
                    sql.AppendFormat("\"{0}\".", b1ClassIdentifierInformation.Uid);
                    sql.AppendFormat("\"{0}\", ", x.PropertyIdentifier.Uid);
                }
            }
            sql.Remove(sql.Length - 2, 1);
            sql.AppendFormat(" FROM \"{0}\" ", b1ClassIdentifierInformation.Uid);
        }

        /// <summary>
        /// Builds the lines query for one sub table. Columns come from linesFieldPropertyMap and
        /// the sub-objects and are qualified by subTableMap.Uid, filtered to rows whose
        /// LinesPropertyUidToMatch value is among the keys of results. Only the dictionary's keys
        /// are used; its values of type T are never read. Unlike BuildHeaderSql, no external
        /// condition can be appended.
        /// </summary>
        public static StringBuilder BuildLineSql<T>(bool isHanaConnection, Dictionary<string, T> results, IEnumerable<PropertyMap> linesFieldPropertyMap, SubTablePropertyMap subTableMap, List<SubObjectMap> subObjectMap)
        {
            var sqlLines = new StringBuilder();
            if (isHanaConnection)
            {
                BuildHanaLineSql(results, linesFieldPropertyMap, subTableMap, subObjectMap, sqlLines);
            }
            else
            {
                BuildMssqlLineSql(results, linesFieldPropertyMap, subTableMap, subObjectMap, sqlLines);
            }

            return sqlLines;
        }
        
        private static void BuildMssqlLineSql<T>(Dictionary<string, T> results, IEnumerable<PropertyMap> linesFieldPropertyMap, SubTablePropertyMap subTableMap, List<SubObjectMap> subObjectMap, StringBuilder sqlLines)
        {
            // Each key becomes a Unicode string literal with single quotes doubled, so key A'B
            // becomes N'A''B', and the literals are joined by commas. An empty dictionary gives an
            // empty list and thus IN ().
            var valueList = string.Join(",", results.Keys.Select(x => string.Format("N'{0}'", x.Replace("'", "''"))).ToArray());

            sqlLines.AppendFormat("SELECT ");
            foreach (var x in linesFieldPropertyMap)
            {
                sqlLines.AppendFormat("[{0}].", subTableMap.Uid);
                sqlLines.AppendFormat("[{0}], ", x.PropertyIdentifier.Uid);
            }
            foreach (var subObject in subObjectMap)
            {
                object obj;
                try
                {
                    obj = Activator.CreateInstance(subObject.PropertyInfo.PropertyType);
                }
                catch (Exception e)
                {
                    throw new Exception(string.Format("Could create instance of subObject {0} as it is missing a parameterless constructor", subObject.PropertyInfo), e);
                }
                var resultInfo = GetInformationFromClassAttribute(obj.GetType(), B1ClassIdentifierType.Table);
                // A line sub-object must map to the sub table, not the header table, because its
                // columns are qualified with subTableMap.Uid.
                if (subTableMap.Uid != resultInfo.Uid)
                {
                    throw new Exception(string.Format("Found subObject: {0} but it's table identified '{1}' is not the same as the header table identifier '{2}'. This is a requirment of sub-objects", subObject.PropertyInfo, resultInfo.Uid, subTableMap.Uid));
                }
                foreach (var x in GetB1PropertyIdentiferMap(obj.GetType(), B1PropertyIdentifierType.Field, false))
                {
                    sqlLines.AppendFormat("[{0}].", subTableMap.Uid);
                    sqlLines.AppendFormat("[{0}], ", x.PropertyIdentifier.Uid);
                }
            }
            // Deletes the final comma as in the header builders, with the same reliance on at
            // least one column.
            sqlLines.Remove(sqlLines.Length - 2, 1);

            sqlLines.AppendFormat(" FROM [{0}] ", subTableMap.Uid);
            // The match column is compared directly, so matching follows SQL Server's collation
            // for that column.
            sqlLines.AppendFormat(" WHERE [{0}].[{1}] IN ({2})", subTableMap.Uid, subTableMap.LinesPropertyUidToMatch, valueList);
        }

        /// <summary>
        /// Mirrors BuildMssqlLineSql with double-quoted identifiers; only the WHERE clause differs.
        /// </summary>
        private static void BuildHanaLineSql<T>(Dictionary<string, T> results, IEnumerable<PropertyMap> linesFieldPropertyMap, SubTablePropertyMap subTableMap, List<SubObjectMap> subObjectMap, StringBuilder sqlLines)
        {
            var valueList = string.Join(",", results.Keys.Select(x => string.Format("N'{0}'", x.Replace("'", "''"))).ToArray());

            sqlLines.AppendFormat("SELECT ");
            foreach (var x in linesFieldPropertyMap)
            {
                sqlLines.AppendFormat("\"{0}\".", subTableMap.Uid);
                sqlLines.AppendFormat("\"{0}\", ", x.PropertyIdentifier.Uid);
            }
            foreach(var subObject in subObjectMap)
            {
                object obj;
                try
                {
                    obj = Activator.CreateInstance(subObject.PropertyInfo.PropertyType);
                }
                catch (Exception e)
                {
                    throw new Exception(string.Format("Could create instance of subObject {0} as it is missing a parameterless constructor", subObject.PropertyInfo), e);
                }
                var resultInfo = GetInformationFromClassAttribute(obj.GetType(), B1ClassIdentifierType.Table);
                if (subTableMap.Uid != resultInfo.Uid)
                {
                    throw new Exception(string.Format("Found subObject: {0} but it's table identified '{1}' is not the same as the header table identifier '{2}'. This is a requirment of sub-objects", subObject.PropertyInfo, resultInfo.Uid, subTableMap.Uid));
                }
                foreach(var x in GetB1PropertyIdentiferMap(obj.GetType(), B1PropertyIdentifierType.Field, false))
                {
                    sqlLines.AppendFormat("\"{0}\".", subTableMap.Uid);
                    sqlLines.AppendFormat("\"{0}\", ", x.PropertyIdentifier.Uid);
                }
            }
            sqlLines.Remove(sqlLines.Length - 2, 1);

            sqlLines.AppendFormat(" FROM \"{0}\" ", subTableMap.Uid);
            // The column is wrapped in UPPER but the keys are not. A stored c001 matches key C001,
            // while key c001 matches nothing, so keys need to be upper case already to match.
            sqlLines.AppendFormat(" WHERE UPPER(\"{0}\".\"{1}\") IN ({2})", subTableMap.Uid, subTableMap.LinesPropertyUidToMatch, valueList);
        }
    }
}
