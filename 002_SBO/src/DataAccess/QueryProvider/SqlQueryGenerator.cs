/*
 * Turns a parsed re-linq query model into one SQL statement for SAP HANA or SQL Server, runs it
 * through the data layer provider and returns the results. Enumerable is the entry point: it reads
 * the result operators and chooses a count, an existence probe, a negated probe, a paged fetch or
 * a plain header fetch. Every path takes its table from GetInformationFromClassAttribute and its
 * filter from GetWhereCondition, which reads the WHERE fragments and parameters held in the shared
 * SqlQueryPartsAggregator. On SQL Server the statement is wrapped in an sp_executesql call, so
 * text placed inside it has its single quotes doubled, and the where builder closes the literal
 * and appends the parameters last.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using Remotion.Linq;
using Remotion.Linq.Clauses.ResultOperators;

namespace SBO.DataAccess.QueryProvider
{
    internal class SqlQueryGenerator
    {
        private readonly QueryModel _queryModel;
        private readonly QueryProviderParams _providerParams;
        /// <summary>
        /// Holds the WHERE fragments and parameter values for the query; the generator only reads
        /// them, so the full filter must already be in place before Enumerable runs.
        /// </summary>
        private readonly SqlQueryPartsAggregator _queryParts;

        public SqlQueryGenerator(QueryModel queryModel, QueryProviderParams providerParams, SqlQueryPartsAggregator queryParts)
        {
            _queryModel = queryModel;
            _providerParams = providerParams;
            _queryParts = queryParts;
        }

        /// <summary>
        /// Builds enumerator for queryable.
        /// Will look into query model to determine the right enumerator to use
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public IEnumerable<T> Enumerable<T>()
        {
            // we need to check the result operators first to know what we should execute and fetch
            if (_queryModel.ResultOperators.Count > 0)
            {
                //only the first resultoperator counts if there are multiple defined in the query
                var resultOperator = _queryModel.ResultOperators[0].GetType();
                // Count, Any and All each return a one-element list holding a boxed int or bool,
                // and the (T) cast unboxes it. T must therefore be exactly int for Count and bool
                // for Any or All. Each handler runs its SQL before Enumerable returns.
                if (resultOperator == typeof(CountResultOperator))
                {
                    return HandleCountOperator<T>().Select(x => (T)x);
                }
                if (resultOperator == typeof(AnyResultOperator))
                {
                    return HandleAnyOperator<T>().Select(x => (T)x);
                }
                if (resultOperator == typeof(AllResultOperator))
                {
                    return HandleAllOperator<T>().Select(x => (T)x);
                }

                // Skip and Take are recognised as the only operator or as the first two operators
                // in that order. Take before Skip, or any other operator, falls through to the
                // plain query, whose SQL contains nothing for them.
                if (_queryModel.ResultOperators.Count >= 2)
                {
                    //Special handling for Skip And Take
                    //Only handle if they come in pairs - could be other combinations - but we do not support them
                    var firstResultOperator = _queryModel.ResultOperators[0].GetType();
                    var secondResultOperator = _queryModel.ResultOperators[1].GetType();

                    if (firstResultOperator == typeof(SkipResultOperator) && secondResultOperator == typeof(TakeResultOperator))
                    {
                        return HandleSkipAndTake<T>((SkipResultOperator)_queryModel.ResultOperators[0], (TakeResultOperator)_queryModel.ResultOperators[1])
                            .Select((x) => x);
                    }
                }

                // Take alone skips no rows, and Skip alone takes all that are left.
                if (_queryModel.ResultOperators.Count == 1 && resultOperator == typeof(TakeResultOperator))
                {
                    return HandleSkipAndTake<T>(new SkipResultOperator(Expression.Constant(0)), (TakeResultOperator)_queryModel.ResultOperators[0]);
                }
                if (_queryModel.ResultOperators.Count == 1 && resultOperator == typeof(SkipResultOperator))
                {
                    return HandleSkipAndTake<T>((SkipResultOperator)_queryModel.ResultOperators[0], new TakeResultOperator(Expression.Constant(int.MaxValue)));
                }
            }

            //Standard handling of queries without aggregate queries
            return HandleStandardResultOperators<T>();
        }


        /// <summary>
        /// Combine Skip and take and execute atomically
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="skip"></param>
        /// <param name="take"></param>
        /// <returns></returns>
        private IEnumerable<T> HandleSkipAndTake<T>(SkipResultOperator skip, TakeResultOperator take)
        {
            // The paging text is not appended at the end. It is passed on as
            // injectAfterWhereCondition, so on SQL Server it lands inside the sp_executesql
            // literal, after the WHERE parts and before the closing quote and the parameter list.
            var skipTakeStatementBuilder = new StringBuilder();

            // Order by is mandatory when using OFFSET + FETCH so we just order by CURRENT_TIMESTAMP which allows us to skip order by in our user code
            if (_providerParams.DataLayerProvider.IsHanaConnection)
            {
                // Example with Skip(20).Take(10): HANA gets LIMIT 10 then OFFSET 20, which returns
                // rows 21 to 30 of the filtered result.
                skipTakeStatementBuilder.AppendLine($" LIMIT {take.Count}");
                skipTakeStatementBuilder.AppendLine($" OFFSET {skip.Count}");
            }
            else
            {
                // CURRENT_TIMESTAMP has the same value on every row, so it names no column order
                // and the page boundaries follow the order the server returns. Skip(20).Take(10)
                // becomes OFFSET 20 ROWS FETCH NEXT 10 ROWS ONLY.
                skipTakeStatementBuilder.AppendLine($" ORDER BY CURRENT_TIMESTAMP");
                skipTakeStatementBuilder.AppendLine($" OFFSET {skip.Count} ROWS");
                skipTakeStatementBuilder.AppendLine($" FETCH NEXT {take.Count} ROWS ONLY;");
            }


            var objectType = typeof(T);
            // The three maps taken from T feed both the SELECT builder and the mapper, so the
            // column list and the property assignment always come from the same maps.
            var classIdentifierInformation = GetInformationFromClassAttribute();
            var fieldPropertyMap = ObjectGeneratorHelper.GetB1PropertyIdentiferMap(objectType, B1PropertyIdentifierType.Field, false);
            var subTablesMap = ObjectGeneratorHelper.GetB1PropertySubTableMap(objectType);
            var subObjectMap = ObjectGeneratorHelper.GetB1PropertySubObjectMap(objectType);

            var sqlToExecute = GenerateSqlToExecuteForExpectedResultType<T>(fieldPropertyMap, classIdentifierInformation, subObjectMap, skipTakeStatementBuilder.ToString());
            var resultSet = new Dictionary<string, object>();

            var mapper = _providerParams.DataLayerProvider.QueryMapper;

            // The mapper executes the header SQL and adds the created objects to resultSet. That
            // dictionary is then handed to CollectSubTableData, so sub-table rows are attached to
            // the same instances.
            mapper.MapHeaderIntoRecords(
                objectType,
                sqlToExecute.ToString(),
                fieldPropertyMap,
                subTablesMap,
                resultSet,
                subObjectMap
            );

            // Sub-table queries run only when T declares sub-tables and at least one header row
            // came back, so an empty page costs a single query.
            if (subTablesMap.Count > 0 && resultSet.Count > 0)
            {
                mapper.CollectSubTableData(subTablesMap, resultSet);
            }
            // ToList returns a finished list; every query has already run when this method
            // returns.
            return resultSet.Values.Select(x => (T)x).ToList();
        }

        /// <summary>
        /// Special handling as we only need to return a true/false value
        /// that is true when the query returns no row
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        private List<object> HandleAllOperator<T>()
        {
            // Uses the same SELECT TOP 1 1 probe as HandleAnyOperator; the WHERE part also holds
            // the negated All predicate, and the result is negated.
            var sqlToExecute = new StringBuilder();
            var classIdentifierInformation = GetInformationFromClassAttribute();
            if (_providerParams.DataLayerProvider.IsHanaConnection)
            {
                var hanaInnerSb = new StringBuilder();
                hanaInnerSb.AppendFormat("SELECT TOP 1 1 ");
                hanaInnerSb.AppendFormat("FROM \"{0}\" ", classIdentifierInformation.Uid);
                sqlToExecute.Append(hanaInnerSb);
                sqlToExecute.Append(GetWhereCondition(string.Empty));
            }
            else
            {
                sqlToExecute.Append("EXEC sp_executesql N'");

                var mssqlInnerSB = new StringBuilder();
                mssqlInnerSB.AppendFormat("SELECT TOP 1 1 ");
                mssqlInnerSB.AppendFormat("FROM [{0}] ", classIdentifierInformation.Uid);
                sqlToExecute.Append(mssqlInnerSB.ToString().Replace("'", "''"));
                sqlToExecute.Append(GetWhereCondition(string.Empty));
            }
            var results = new List<object>();

            bool hasNoRows = !_providerParams.DataLayerProvider.GetRecord(sqlToExecute.ToString(), QueryParsingOptions.NoConversion).HasRow;

            results.Add(hasNoRows); //Add to normalize results where all the other calls returns IEnumerable<object>
            return results;
        }

        /// <summary>
        /// Special handling as we only need to return a true/false value if any
        /// row exists that match query
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        private List<object> HandleAnyOperator<T>()
        {
            // TOP 1 lets the server stop at the first match. Only whether a row came back is used,
            // never its value.
            var sqlToExecute = new StringBuilder();
            var classIdentifierInformation = GetInformationFromClassAttribute();
            if (_providerParams.DataLayerProvider.IsHanaConnection)
            {
                var hanaInnerSb = new StringBuilder();
                hanaInnerSb.AppendFormat("SELECT TOP 1 1 ");
                hanaInnerSb.AppendFormat("FROM \"{0}\" ", classIdentifierInformation.Uid);
                sqlToExecute.Append(hanaInnerSb);
                sqlToExecute.Append(GetWhereCondition(string.Empty));
            }
            else
            {
                sqlToExecute.Append("EXEC sp_executesql N'");

                var mssqlInnerSB = new StringBuilder();
                mssqlInnerSB.AppendFormat("SELECT TOP 1 1 ");
                mssqlInnerSB.AppendFormat("FROM [{0}] ", classIdentifierInformation.Uid);
                sqlToExecute.Append(mssqlInnerSB.ToString().Replace("'", "''"));
                sqlToExecute.Append(GetWhereCondition(string.Empty));
            }
            var results = new List<object>();

            // HasRow is true when the probe returned a row, so an empty table or a filter that
            // matches nothing gives false.
            bool hasRows = _providerParams.DataLayerProvider.GetRecord(sqlToExecute.ToString(), QueryParsingOptions.NoConversion).HasRow;

            results.Add(hasRows); //Add to normalize results where all the other calls returns IEnumerable<object>
            return results;
        }

        /// <summary>
        /// Special handling as we only need to return a huge int
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        private List<object> HandleCountOperator<T>()
        {
            // Has the same shape as HandleAnyOperator with COUNT(*) in place of the probe.
            // COUNT(*) without grouping returns exactly one row.
            var sqlToExecute = new StringBuilder();
            var classIdentifierInformation = GetInformationFromClassAttribute();
            if (_providerParams.DataLayerProvider.IsHanaConnection)
            {
                var hanaInnerSb = new StringBuilder();
                hanaInnerSb.AppendFormat("SELECT COUNT(*) ");
                hanaInnerSb.AppendFormat("FROM \"{0}\" ", classIdentifierInformation.Uid);
                sqlToExecute.Append(hanaInnerSb);
                sqlToExecute.Append(GetWhereCondition(string.Empty));
            }
            else
            {
                sqlToExecute.Append("EXEC sp_executesql N'");

                var mssqlInnerSB = new StringBuilder();
                mssqlInnerSB.AppendFormat("SELECT COUNT(*) ");
                mssqlInnerSB.AppendFormat("FROM [{0}] ", classIdentifierInformation.Uid);
                sqlToExecute.Append(mssqlInnerSB.ToString().Replace("'", "''"));
                sqlToExecute.Append(GetWhereCondition(string.Empty));
            }
            var results = new List<object>();

            // Both SqlRepository.Count overloads end here; with no where parts, the whole table is
            // counted.
            int count = _providerParams.DataLayerProvider.GetValueAsInteger(sqlToExecute.ToString(), QueryParsingOptions.NoConversion);

            results.Add(count); //Add to normalize results where all the other calls returns IEnumerable<object>
            return results;
        }


        /// <summary>
        /// When no result operators are defined it is handled by this method and treated a standard result handling
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        private IEnumerable<T> HandleStandardResultOperators<T>()
        {
            // Follows the same pipeline as HandleSkipAndTake, without the paging text: build the
            // header SQL from T's maps, let the mapper fill resultSet, then attach sub-table rows.
            var objectType = typeof(T);
            var classIdentifierInformation = GetInformationFromClassAttribute();
            var fieldPropertyMap = ObjectGeneratorHelper.GetB1PropertyIdentiferMap(objectType, B1PropertyIdentifierType.Field, false);
            var subTablesMap = ObjectGeneratorHelper.GetB1PropertySubTableMap(objectType);
            var subObjectMap = ObjectGeneratorHelper.GetB1PropertySubObjectMap(objectType);

            // An empty string injects nothing after the WHERE parts, so every matching row is
            // fetched.
            var sqlToExecute = GenerateSqlToExecuteForExpectedResultType<T>(fieldPropertyMap, classIdentifierInformation, subObjectMap, string.Empty);
            var resultSet = new Dictionary<string, object>();

            var mapper = _providerParams.DataLayerProvider.QueryMapper;

            mapper.MapHeaderIntoRecords(
                objectType,
                sqlToExecute.ToString(),
                fieldPropertyMap,
                subTablesMap,
                resultSet,
                subObjectMap
            );

            if (subTablesMap.Count > 0 && resultSet.Count > 0)
            {
                mapper.CollectSubTableData(subTablesMap, resultSet);
            }
            return resultSet.Values.Select(x => (T)x).ToList();
        }

        /// <summary>
        /// Returns the full header statement. For HANA this is the SELECT from BuildHanaHeaderSql
        /// followed by the WHERE text. For SQL Server it is an sp_executesql call whose first
        /// argument is that SELECT as an N'...' literal.
        /// </summary>
        private StringBuilder GenerateSqlToExecuteForExpectedResultType<T>(List<ObjectGeneratorHelper.PropertyMap> fieldPropertyMap, ObjectGeneratorHelper.B1ClassIdentiferInformation b1ClassIdentifierInformation, List<ObjectGeneratorHelper.SubObjectMap> subObjectMap, string injectAfterWhereCondition)
        {
            var sqlToExecute = new StringBuilder();
            if (_providerParams.DataLayerProvider.IsHanaConnection)
            {
                var sbHana = new StringBuilder();
                ObjectGeneratorHelper.BuildHanaHeaderSql(fieldPropertyMap, b1ClassIdentifierInformation, subObjectMap, sbHana);
                sqlToExecute.Append(sbHana);
                sqlToExecute.Append(GetWhereCondition(injectAfterWhereCondition));
            }
            else
            {
                // The literal opened here is closed inside GetWhereCondition, which also appends
                // the parameter declarations and values. The where text must therefore be appended
                // last.
                sqlToExecute.Append("EXEC sp_executesql N'");


                var sbMssql = new StringBuilder();
                ObjectGeneratorHelper.BuildHeaderMssqlSql(fieldPropertyMap, b1ClassIdentifierInformation, subObjectMap, sbMssql);
                // The SELECT now sits inside a string literal, so its quotes are doubled, e.g. 'Y'
                // becomes ''Y''.
                sqlToExecute.Append(sbMssql.ToString().Replace("'", "''"));

                sqlToExecute.Append(GetWhereCondition(injectAfterWhereCondition));
            }
            return sqlToExecute;
        }

        /// <summary>
        /// Allow for overriding the expected table using the class attribute identifier by secretly injecting after building the query
        /// 
        /// </summary>
        /// <returns></returns>
        private ObjectGeneratorHelper.B1ClassIdentiferInformation GetInformationFromClassAttribute()
        {
            // A non-empty TableName, set through SqlRepository.OverrideObjectTable, replaces the
            // table named by the class attribute. BaseQuery passes an empty string by default, so
            // normally the attribute of the query's item type is used.
            if (!string.IsNullOrEmpty(_providerParams.TableName))
            {
                return new ObjectGeneratorHelper.B1ClassIdentiferInformation(_providerParams.TableName);
            }

            return ObjectGeneratorHelper.GetInformationFromClassAttribute(_queryModel.MainFromClause.ItemType, B1ClassIdentifierType.Table);
        }
        /// <summary>
        /// </summary>
        /// <param name="injectAfterWhereCondition">Used to inject conditions after where condition but before the dynamic parameters (In Mssql only make sense for header queries)</param>
        /// <returns></returns>
        private string GetWhereCondition(string injectAfterWhereCondition)
        {
            // Joins the where parts in list order: the first gets WHERE and every later one AND,
            // so parts P1 and P2 give " WHERE P1 AND P2". With no parts, no WHERE keyword is
            // written and only the injected text remains.
            var isFirst = true;
            var sb = new StringBuilder();
            // On HANA only WhereParts and the injected text are written; DataLayerParameters are
            // not emitted by this branch.
            if (_providerParams.DataLayerProvider.IsHanaConnection)
            {
                foreach (var whereClause in _queryParts.WhereParts)
                {
                    if (isFirst)
                    {
                        sb.Append(" WHERE " + whereClause);
                        isFirst = false;
                        continue;
                    }
                    sb.Append(" AND " + whereClause);
                }

                sb.AppendLine(injectAfterWhereCondition);
            }
            else
            {
                //Escape ' with '' due to eval 
                foreach (var whereClause in _queryParts.WhereParts)
                {
                    if (isFirst)
                    {
                        // Example: a part containing = 'A' is written as = ''A'' so that it reads
                        // back as = 'A' inside the dynamic statement.
                        sb.Append(" WHERE " + whereClause.Replace("'", "''"));
                        isFirst = false;
                        continue;
                    }
                    sb.Append(" AND " + whereClause.Replace("'", "''"));
                }

                // The injected text goes before the closing quote, so paging clauses run as part
                // of the dynamic statement.
                sb.AppendLine(injectAfterWhereCondition);

                sb.Append("'"); //Terminate sql to be executed

                //Append Evaluated variables
                sb.Append(CommandTextWithPreparedParameters(_queryParts.DataLayerParameters));
            }
            return sb.ToString();
        }

        private string CommandTextWithPreparedParameters(List<IDataLayerCommandParameter> parameters)
        {
            var sbEvalInsert = new StringBuilder();
            // With no parameters nothing is added, and sp_executesql receives only the statement.
            if (parameters.Count == 0)
            {
                return string.Empty;
            }

            var outParams = new List<string>();
            var inAssignParams = new List<string>();
            foreach (var dataLayerCommandParameter in parameters)
            {
                string param;
                string paramEvaluated;
                switch (dataLayerCommandParameter.ParameterType)
                {
                    case DataLayerCommandParameterType.String:
                        // Value must be a non-null string, or the cast or Length throws. An empty
                        // string still declares nvarchar(1), because SQL Server does not accept a
                        // length of zero.
                        var stringValue = ((string)dataLayerCommandParameter.Value);
                        param = $"{dataLayerCommandParameter.Name} nvarchar({(stringValue.Length == 0 ? "1" : stringValue.Length > 4000 ? "MAX" : stringValue.Length.ToString(CultureInfo.InvariantCulture))})";
                        paramEvaluated = $"{dataLayerCommandParameter.Name}=N'{stringValue.Replace("'", "''")}'";
                        break;
                    case DataLayerCommandParameterType.Integer:
                        // The casts unbox Value, so its runtime type must match ParameterType
                        // exactly; an Integer parameter holding a long throws
                        // InvalidCastException.
                        var intValue = (int)dataLayerCommandParameter.Value;
                        param = $"{dataLayerCommandParameter.Name} int";
                        paramEvaluated = $"{dataLayerCommandParameter.Name}={intValue.ToString(CultureInfo.InvariantCulture)}";
                        break;
                    case DataLayerCommandParameterType.Double:
                        var doubleValue = (double)dataLayerCommandParameter.Value;
                        // Double and Decimal both declare numeric(19,6), so the server keeps at
                        // most six decimal places.
                        param = $"{dataLayerCommandParameter.Name} numeric(19,6)";
                        // Invariant culture writes a period as the decimal separator whatever the
                        // thread culture, so 1.5 stays 1.5 rather than 1,5.
                        paramEvaluated = $"{dataLayerCommandParameter.Name}={doubleValue.ToString(CultureInfo.InvariantCulture)}";
                        break;
                    case DataLayerCommandParameterType.Decimal:
                        var decimalValue = (decimal)dataLayerCommandParameter.Value;
                        param = $"{dataLayerCommandParameter.Name} numeric(19,6)";
                        paramEvaluated = $"{dataLayerCommandParameter.Name}={decimalValue.ToString(CultureInfo.InvariantCulture)}";
                        break;
                    case DataLayerCommandParameterType.DateTime:
                        var datetimeValue = (DateTime)dataLayerCommandParameter.Value;
                        param = $"{dataLayerCommandParameter.Name} datetime";
                        switch (dataLayerCommandParameter.DateTimeOptions)
                        {
                            // DateOnly sends yyyyMMdd, which SQL Server reads the same under any
                            // language setting; DateAndTime adds the time down to milliseconds.
                            case DateTimeParameterOptions.DateOnly:
                                paramEvaluated = $"{dataLayerCommandParameter.Name}='{datetimeValue.ToString("yyyyMMdd", CultureInfo.InvariantCulture)}'";
                                break;
                            case DateTimeParameterOptions.DateAndTime:
                                paramEvaluated = $"{dataLayerCommandParameter.Name}='{datetimeValue.ToString("yyyyMMdd HH:mm:ss:fff", CultureInfo.InvariantCulture)}'";
                                break;
                            default:
                                throw new ArgumentOutOfRangeException("dateTimeOptions");
                        }
                        break;
                    // Any unsupported option or parameter type throws, so one such value aborts
                    // the whole query before it is sent.
                    default:
                        throw new ArgumentOutOfRangeException("parameterType");
                }
                outParams.Add(param);
                inAssignParams.Add(paramEvaluated);
            }

            sbEvalInsert.AppendFormat(",N'{0}'", string.Join(",", outParams.ToArray()));
            sbEvalInsert.AppendFormat(",{0}", string.Join(",", inAssignParams.ToArray()));
            return sbEvalInsert.ToString();
        }
    }
}
