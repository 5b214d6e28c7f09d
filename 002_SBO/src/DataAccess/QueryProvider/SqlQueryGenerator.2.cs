/*
 * Turns a parsed LINQ query into SQL text and runs it through the data layer provider. Enumerable
 * looks only at the first result operator: Count, Any and All each build a small one-row query,
 * and everything else goes through the header mapping path that fills objects of type T. Each
 * builder picks a dialect from IsHanaConnection: on HANA it writes plain SQL with double-quoted
 * table names, and on SQL Server it wraps the statement in an sp_executesql call with bracketed
 * names. The WHERE text always comes last from GetWhereCondition, because on SQL Server that
 * method also closes the statement literal and appends the parameter list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Remotion.Linq;
using Remotion.Linq.Clauses.ResultOperators;

namespace SBO.DataAccess.QueryProvider
{
    /// <summary>
    /// Holds one query model together with the WHERE fragments and parameters collected for it; the
    /// table comes from the provider params or from the query's item type.
    /// </summary>
    internal class SqlQueryGenerator
    {
        private readonly QueryModel _queryModel;
        private readonly QueryProviderParams _providerParams;
        private readonly SqlQueryPartsAggregator _queryParts;

        public SqlQueryGenerator(QueryModel queryModel, QueryProviderParams providerParams, SqlQueryPartsAggregator queryParts)
        {
            _queryModel = queryModel;
            _providerParams = providerParams;
            _queryParts = queryParts;
        }

        public IEnumerable<T> Enumerable<T>()
        {
            // Only the operator at index 0 is inspected; any further result operators are not
            // looked at here.
            if (_queryModel.ResultOperators.Count > 0 )
            {
                var firstOperator = _queryModel.ResultOperators[0].GetType();
                if (firstOperator == typeof(CountResultOperator))
                {
                    // The cast from object unboxes, so T must be exactly int for Count and bool
                    // for Any and All. Because Select is deferred, a mismatch raises
                    // InvalidCastException only when the result is enumerated.
                    return HandleCountOperator<T>().Select(x => (T) x);
                }
                if (firstOperator == typeof(AnyResultOperator))
                {
                    return HandleAnyOperator<T>().Select(x => (T) x);
                }
                if (firstOperator == typeof(AllResultOperator))
                {
                    return HandleAllOperator<T>().Select(x => (T) x);
                }
            }
            
            return HandleStandardResultOperators<T>();
        }

        /// <summary>
        /// Sends SELECT TOP 1 1 with the collected WHERE parts and reports true only when that
        /// query returns no row.
        /// </summary>
        private List<object> HandleAllOperator<T>()
        {
            var allQuery = new StringBuilder();

            var b1ClassIdentifierInformation = GetInformationFromClassAttribute();

            if (_providerParams.DataLayerProvider.IsHanaConnection)
            {
                var extis = new StringBuilder();
                extis.AppendFormat("SELECT TOP 1 1 ");
                extis.AppendFormat("FROM \"{0}\" ", b1ClassIdentifierInformation.Uid);
                allQuery.Append(extis);

                allQuery.Append(GetWhereCondition());
            }
            else
            {
                // Opens the statement as an N'...' literal and leaves it open; GetWhereCondition
                // appends the closing quote and the parameter list.
                allQuery.Append("EXEC sp_executesql N'");
                var extis = new StringBuilder();
                extis.AppendFormat("SELECT TOP 1 1 ");
                extis.AppendFormat("FROM [{0}] ", b1ClassIdentifierInformation.Uid);

                // Quotes are doubled because this text sits inside the sp_executesql string
                // literal; for example, a table name O'X becomes O''X.
                allQuery.Append(extis.ToString().Replace("'", "''"));

                allQuery.Append(GetWhereCondition());
            }

            return new List<object> {!_providerParams.DataLayerProvider.GetRecord(allQuery.ToString(), QueryParsingOptions.NoConversion).HasRow};
        }

        /// <summary>
        /// Runs the same query as HandleAllOperator, but the result is true when at least one row
        /// comes back.
        /// </summary>
        private List<object> HandleAnyOperator<T>()
        {
            var anyQuery = new StringBuilder();

            var b1ClassIdentifierInformation = GetInformationFromClassAttribute();

            if (_providerParams.DataLayerProvider.IsHanaConnection)
            {
                var extis = new StringBuilder();
                extis.AppendFormat("SELECT TOP 1 1 ");
                extis.AppendFormat("FROM \"{0}\" ", b1ClassIdentifierInformation.Uid);
                anyQuery.Append(extis);

                anyQuery.Append(GetWhereCondition());
            }
            else
            {
                anyQuery.Append("EXEC sp_executesql N'");
                var extis = new StringBuilder();
                extis.AppendFormat("SELECT TOP 1 1 ");
                extis.AppendFormat("FROM [{0}] ", b1ClassIdentifierInformation.Uid);

                anyQuery.Append(extis.ToString().Replace("'", "''"));

                anyQuery.Append(GetWhereCondition());
            }

            return new List<object> { _providerParams.DataLayerProvider.GetRecord(anyQuery.ToString(), QueryParsingOptions.NoConversion).HasRow };
        }

        /// <summary>
        /// Counts the rows matching the WHERE parts; the single value is read with
        /// GetValueAsInteger and boxed into a one-element list.
        /// </summary>
        private List<object> HandleCountOperator<T>()
        {
            var countQuery = new StringBuilder();

            var b1ClassIdentifierInformation = GetInformationFromClassAttribute();

            if (_providerParams.DataLayerProvider.IsHanaConnection)
            {
                var extis = new StringBuilder();
                extis.AppendFormat("SELECT COUNT(*) ");
                extis.AppendFormat("FROM \"{0}\" ", b1ClassIdentifierInformation.Uid);
                countQuery.Append(extis);

                countQuery.Append(GetWhereCondition());
            }
            else
            {
                countQuery.Append("EXEC sp_executesql N'");
                var extis = new StringBuilder();
                extis.AppendFormat("SELECT COUNT(*) ");
                extis.AppendFormat("FROM [{0}] ", b1ClassIdentifierInformation.Uid);

                countQuery.Append(extis.ToString().Replace("'", "''"));

                countQuery.Append(GetWhereCondition());
            }

            return new List<object> { _providerParams.DataLayerProvider.GetValueAsInteger(countQuery.ToString(), QueryParsingOptions.NoConversion) };
        }

        /// <summary>
        /// Builds header SQL from T's field mappings and lets the query mapper turn the returned
        /// rows into records in recordsByKeyMap. It then fills the sub-table collections of those
        /// records.
        /// </summary>
        private IEnumerable<T> HandleStandardResultOperators<T>()
        {
            var objectType = typeof(T);

            var b1ClassIdentifierInformation = GetInformationFromClassAttribute();

            // The field and sub-object maps shape the header SQL, while the sub-table map goes
            // only to the query mapper.
            var fieldPropertyMap = ObjectGeneratorHelper.GetB1PropertyIdentiferMap(objectType, B1PropertyIdentifierType.Field, false);
            var subTablePropertyMap = ObjectGeneratorHelper.GetB1PropertySubTableMap(objectType);
            var subObjectMap = ObjectGeneratorHelper.GetB1PropertySubObjectMap(objectType);

            var sql = GenerateSqlToExecuteForExpectedResultType<T>(fieldPropertyMap, b1ClassIdentifierInformation, subObjectMap);

            // Filled by MapHeaderIntoRecords with records keyed by string; its values become the
            // result.
            var recordsByKeyMap = new Dictionary<string, object>();

            var queryMapper = _providerParams.DataLayerProvider.QueryMapper;

            queryMapper.MapHeaderIntoRecords(objectType, sql.ToString(), fieldPropertyMap, subTablePropertyMap, recordsByKeyMap, subObjectMap);

            // Skips the sub-table pass when T has no sub-table properties or when the header query
            // produced no records.
            if (subTablePropertyMap.Count > 0 && recordsByKeyMap.Count > 0)
            {
                queryMapper.CollectSubTableData(subTablePropertyMap, recordsByKeyMap);
            }

            // ToList copies the values, so the returned sequence is already materialized and does
            // not run SQL again when enumerated twice.
            return recordsByKeyMap.Values.Select(x => (T) x).ToList();
        }

        /// <summary>
        /// Produces the complete statement text for the standard path. Both branches end with the
        /// WHERE text, so on SQL Server the literal gets closed.
        /// </summary>
        private StringBuilder GenerateSqlToExecuteForExpectedResultType<T>(List<ObjectGeneratorHelper.PropertyMap> fieldPropertyMap, ObjectGeneratorHelper.B1ClassIdentiferInformation b1ClassIdentifierInformation, List<ObjectGeneratorHelper.SubObjectMap> subObjectMap)
        {
            var sql = new StringBuilder();

            if (_providerParams.DataLayerProvider.IsHanaConnection)
            {
                var headerSql = new StringBuilder();
                ObjectGeneratorHelper.BuildHanaHeaderSql(fieldPropertyMap, b1ClassIdentifierInformation, subObjectMap, headerSql);
                sql.Append(headerSql);

                //Append where query
                sql.Append(GetWhereCondition());
            }
            else
            {
                sql.Append("EXEC sp_executesql N'");
                var extis = new StringBuilder();
                ObjectGeneratorHelper.BuildHeaderMssqlSql(fieldPropertyMap, b1ClassIdentifierInformation, subObjectMap, extis);

                // Doubling keeps any literals written by the header builder valid inside the outer
                // N'...' string; for example, 'A' becomes ''A''.
                sql.Append(extis.ToString().Replace("'", "''"));

                //Prepare parameters for where
                sql.Append(GetWhereCondition());
            }
            return sql;
        }

        /// <summary>
        /// BaseQuery in SqlRepository passes an empty table name, so only OverrideObjectTable
        /// reaches the name-based branch.
        /// </summary>
        private ObjectGeneratorHelper.B1ClassIdentiferInformation GetInformationFromClassAttribute()
        {
            //If tableName has been overridden the b1ClassIdentifierInformation will be created from the name
            var attributeTableName = string.IsNullOrEmpty(_providerParams.TableName) ? 
                                     ObjectGeneratorHelper.GetInformationFromClassAttribute(_queryModel.MainFromClause.ItemType, B1ClassIdentifierType.Table) :
                                     new ObjectGeneratorHelper.B1ClassIdentiferInformation(_providerParams.TableName);
            return attributeTableName;
        }

        /// <summary>
        /// Joins the where parts with AND behind a single WHERE. With no parts it adds nothing on
        /// HANA, while on SQL Server it still closes the literal and appends any parameters.
        /// </summary>
        private string GetWhereCondition()
        {
            var first = true;
            var whereBuilder = new StringBuilder();
            if (_providerParams.DataLayerProvider.IsHanaConnection)
            {

                // On HANA the parts are appended as they are, and DataLayerParameters are not
                // read.
                foreach (var wherePart in _queryParts.WhereParts)
                {
                    if (first)
                    {
                        whereBuilder.Append(" WHERE " + wherePart);
                        first = false;
                    }
                    else
                    {
                        whereBuilder.Append(" AND " + wherePart);
                    }
                }
            }
            else
            {
                foreach (var wherePart in _queryParts.WhereParts)
                {
                    if (first)
                    {
                        // Each part is quote-doubled because it lands inside the sp_executesql
                        // statement literal.
                        whereBuilder.Append(" WHERE " + wherePart.Replace("'", "''"));
                        first = false;
                    }
                    else
                    {
                        whereBuilder.Append(" AND " + wherePart.Replace("'", "''"));
                    }
                }

                // Closes the N'... literal opened by the caller; without it the EXEC call would be
                // malformed.
                whereBuilder.Append("'");
                // Example: parts "A = @p0" and "B > 1" with an int @p0 of 5 produce " WHERE A =
                // @p0 AND B > 1',N'@p0 int',@p0=5".
                whereBuilder.Append(CommandTextWithPreparedParameters(_queryParts.DataLayerParameters));
            }

            return whereBuilder.ToString();
        }

        /// <summary>
        /// Renders the trailing sp_executesql arguments: a declaration string giving each
        /// parameter's SQL type, followed by one name=value assignment per parameter, in list
        /// order. An empty list yields an empty string, so the statement gets no parameter
        /// arguments.
        /// </summary>
        private string CommandTextWithPreparedParameters(List<IDataLayerCommandParameter> parameters)
        {
            if (parameters.Count == 0)
            {
                return string.Empty;
            }

            var preparedParameterBuilder = new StringBuilder();

            var parameterList = new List<string>();
            var parameterListDecl = new List<string>();
            foreach (var preparedParameter in parameters)
            {
                string parameterStr;
                string parameterDecl;

                switch (preparedParameter.ParameterType)
                {
                    case DataLayerCommandParameterType.String:
                        var strValue = (string)preparedParameter.Value;
                        // The string length picks the nvarchar size: an empty string gives
                        // nvarchar(1), 25 characters give nvarchar(25), and anything over 4000
                        // gives nvarchar(MAX).
                        parameterDecl = string.Format("{0} nvarchar({1})", preparedParameter.Name, strValue.Length == 0 ? "1" : strValue.Length > 4000 ? "MAX" : strValue.Length.ToString(CultureInfo.InvariantCulture));
                        // Values are inlined as N'...' literals, so quotes are doubled; for
                        // example, the value It's becomes N'It''s'.
                        parameterStr = string.Format("{0}=N'{1}'", preparedParameter.Name, strValue.Replace("'", "''"));
                        break;
                    case DataLayerCommandParameterType.Integer:
                        var intValue = (int)preparedParameter.Value;
                        parameterDecl = string.Format("{0} int", preparedParameter.Name);
                        parameterStr = string.Format("{0}={1}", preparedParameter.Name, intValue.ToString(CultureInfo.InvariantCulture));
                        break;
                    case DataLayerCommandParameterType.Double:
                        var doubleValue = (double)preparedParameter.Value;
                        // Double and decimal both declare numeric(19,6), so fractional digits
                        // beyond six are not kept on the server side.
                        parameterDecl = string.Format("{0} numeric(19,6)", preparedParameter.Name);
                        // The invariant culture forces a dot as the decimal separator, so 1.5 is
                        // written 1.5 even under a locale that would print 1,5.
                        parameterStr = string.Format("{0}={1}", preparedParameter.Name, doubleValue.ToString(CultureInfo.InvariantCulture));
                        break;
                    case DataLayerCommandParameterType.Decimal:
                        var decimalValue = (decimal)preparedParameter.Value;
                        parameterDecl = string.Format("{0} numeric(19,6)", preparedParameter.Name);
                        parameterStr = string.Format("{0}={1}", preparedParameter.Name, decimalValue.ToString(CultureInfo.InvariantCulture));
                        break;
                    case DataLayerCommandParameterType.DateTime:
                        var dateTimeValue = (DateTime)preparedParameter.Value;
                        parameterDecl = string.Format("{0} datetime", preparedParameter.Name);

                        switch (preparedParameter.DateTimeOptions)
                        {
                            case DateTimeParameterOptions.DateOnly:
                                // DateOnly writes the compact yyyyMMdd form, while DateAndTime
                                // adds the time down to milliseconds with colons between its
                                // parts; the server converts either string to the declared
                                // datetime.
                                parameterStr = string.Format("{0}='{1}'", preparedParameter.Name, dateTimeValue.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
                                break;
                            case DateTimeParameterOptions.DateAndTime:
                                parameterStr = string.Format("{0}='{1}'", preparedParameter.Name, dateTimeValue.ToString("yyyyMMdd HH:mm:ss:fff", CultureInfo.InvariantCulture));
                                break;
                            default:
                                // DateTime parameters must carry one of the two options. Any other
                                // option throws ArgumentOutOfRangeException, as does any parameter
                                // type not handled above.
                                throw new ArgumentOutOfRangeException();
                        }
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }

                // parameterList collects the declarations and parameterListDecl collects the
                // assignments; the two are joined separately below.
                parameterList.Add(parameterDecl);
                parameterListDecl.Add(parameterStr);
            }

            // Example: an int @p0 of 5 and a string @p1 of "ab" give ,N'@p0 int,@p1
            // nvarchar(2)',@p0=5,@p1=N'ab'.
            preparedParameterBuilder.AppendFormat(",N'{0}'", string.Join(",", parameterList.ToArray()));
            preparedParameterBuilder.AppendFormat(",{0}", string.Join(",", parameterListDecl.ToArray()));

            return preparedParameterBuilder.ToString();
        }
    }
}
