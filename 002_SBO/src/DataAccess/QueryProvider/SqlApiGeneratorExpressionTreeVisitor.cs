/*
 * Turns the predicate of one where clause into a SQL condition string by appending text to a
 * single buffer while it walks the expression tree. Member accesses become column names taken from
 * the property map of the queried type. Constants become inline literals on HANA, or numbered
 * parameters added to the shared query parts on the other engine. Operators, string methods and
 * list Contains become SQL operators, LIKE patterns and IN lists, and boolean fields are compared
 * against N'Y'. The static GetSqlApiExpression builds a fresh visitor, visits once and returns the
 * buffer, so each visitor instance serves exactly one predicate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using Remotion.Linq;
using Remotion.Linq.Clauses.Expressions;
using Remotion.Linq.Clauses.ResultOperators;
using Remotion.Linq.Parsing;

namespace SBO.DataAccess.QueryProvider
{
    /// <summary>
    /// Node types without an override here fall to the ThrowingExpressionVisitor base, so any
    /// expression shape not handled below ends in the NotSupportedException built by
    /// CreateUnhandledItemException.
    /// </summary>
    internal class SqlApiGeneratorExpressionTreeVisitor:ThrowingExpressionVisitor
    {
        /// <summary>
        /// Output buffer. Visit methods only append to it, so the order of the Visit calls inside
        /// each method is the order of the SQL text.
        /// </summary>
        private readonly StringBuilder _expression = new StringBuilder();
        /// <summary>
        /// Shared with the query-model visitor, so parameters added here land in the same list as
        /// those of every other where clause in the query.
        /// </summary>
        private readonly SqlQueryPartsAggregator _queryParts;
        private readonly bool _isHanaConnection;
        /// <summary>
        /// Shared counter that names parameters. It lives outside the visitor so that numbering
        /// continues across predicates and no two parameters in one command get the same name.
        /// </summary>
        private readonly ParameterCounter _parameterCounter;
        private readonly List<ObjectGeneratorHelper.PropertyMap> _classPropertyMap;

        private SqlApiGeneratorExpressionTreeVisitor(
            Type objectType,
            SqlQueryPartsAggregator queryParts,
            bool isHanaConnection,
            ParameterCounter parameterCounter)
        {
            _queryParts = queryParts;
            _isHanaConnection = isHanaConnection;
            _parameterCounter = parameterCounter;
            // Property map restricted to field identifiers. Every member used in the predicate
            // must appear here exactly once, or the Single in HandleFieldDeclaration throws.
            _classPropertyMap = ObjectGeneratorHelper.GetB1PropertyIdentiferMap(objectType, B1PropertyIdentifierType.Field, true);
        }

        private string GetSqlApiExpression()
        {
            return _expression.ToString();
        }

        protected override Expression VisitSubQuery(SubQueryExpression expression)
        {
            // re-linq represents a list Contains over a field as a boolean subquery on the list
            // with a Contains result operator. Only that shape is translated here; anything else
            // goes to the base and is rejected.
            if (expression.NodeType == ExpressionType.Extension
                && expression.Type == typeof(bool))
            {
                var queryModel = expression.QueryModel;

                if (queryModel.ResultOperators.Count > 0
                    && queryModel.ResultOperators[0] is ContainsResultOperator contains
                    && queryModel.MainFromClause.FromExpression is ConstantExpression fromConstantExpression)
                {
                    if (fromConstantExpression.Value is List<string> stringList)
                    {
                        if (stringList.Count > 0)
                        {
                            _expression.Append("(");

                            // Writes the column being tested, normally a member access on the
                            // query source.
                            this.Visit(contains.Item);
                            _expression.Append(" IN ");

                            _expression.Append("(");
                            // Each value becomes a Unicode literal with single quotes doubled,
                            // e.g. ["O'Neil","B"] gives N'O''Neil',N'B'.
                            _expression.Append(string.Join(",", stringList.Select(x => $"N'{x.Replace("'", "''")}'").ToArray()));
                            _expression.Append(")");

                            _expression.Append(")");
                        }
                        else
                        {
                            _expression.Append("(");
                            // An empty IN list cannot be written, so a comparison of a non-empty
                            // literal with an empty one goes in its place. It is never true, so an
                            // empty list matches no rows, as Contains on an empty list would.
                            _expression.Append(" 'LIST_CONTAINS_IS_EMPTY' = '' ");
                            _expression.Append(")");
                        }
                        return expression;
                    }

                    if (fromConstantExpression.Value is List<int> intList)
                    {
                        if (intList.Count > 0) 
                        {
                            _expression.Append("(");

                            this.Visit(contains.Item);
                            _expression.Append(" IN ");

                            _expression.Append("(");
                            // Integers are written unquoted, e.g. [1,2,3] gives (Field IN
                            // (1,2,3)).
                            _expression.Append(string.Join(",", intList.Select(x => x).ToArray()));
                            _expression.Append(")");

                            _expression.Append(")");
                        }
                        else
                        {
                            _expression.Append("(");
                            _expression.Append(" 'LIST_CONTAINS_IS_EMPTY' = '' ");
                            _expression.Append(")");
                        }
                        return expression;
                    }

                }
            }

            return base.VisitSubQuery(expression);
        }

        /// <summary>
        /// Writes nothing for the lambda parameter itself, so visiting x in x.Field leaves only the
        /// column name written by HandleFieldDeclaration.
        /// </summary>
        protected override Expression VisitQuerySourceReference(QuerySourceReferenceExpression expression)
        {
            return expression;
        }

        protected override Expression VisitBinary(BinaryExpression expression)
        {
            // Every binary node is wrapped in parentheses, so the tree's nesting is kept whatever
            // SQL precedence says. For example, a == 1 || b == 2 && c == 3 gives ((a = 1) OR ((b =
            // 2) AND (c = 3))).
            _expression.Append("(");
            // A boolean field compared with a value is written bare, without the = N'Y' that it
            // gets when it stands alone as a condition.
            var isComparison = expression.NodeType == ExpressionType.Equal || expression.NodeType == ExpressionType.NotEqual;
            if (isComparison && expression.Left is MemberExpression left) HandleFieldDeclaration(left); else this.Visit(expression.Left);

            switch (expression.NodeType)
            {
                case ExpressionType.Equal:
                    _expression.Append(" = ");
                    break;

                case ExpressionType.NotEqual:
                    _expression.Append(" != ");
                    break;

                case ExpressionType.GreaterThan:
                    _expression.Append(" > ");
                    break;

                case ExpressionType.GreaterThanOrEqual:
                    _expression.Append(" >= ");
                    break;

                case ExpressionType.LessThan:
                    _expression.Append(" < ");
                    break;

                case ExpressionType.LessThanOrEqual:
                    _expression.Append(" <= ");
                    break;

                // Bitwise and short-circuit forms map to the same keyword, since both sides are
                // conditions here.
                case ExpressionType.AndAlso:
                case ExpressionType.And:
                    _expression.Append(" AND ");
                    break;

                case ExpressionType.OrElse:
                case ExpressionType.Or:
                    _expression.Append(" OR ");
                    break;

                default:
                    // Other operators, such as arithmetic or coalesce, go to the throwing base, so
                    // the right side is never reached for them.
                    base.VisitBinary(expression);

                    break;
            }
            if (isComparison && expression.Right is MemberExpression right) HandleFieldDeclaration(right); else this.Visit(expression.Right);
            _expression.Append(")");
            return expression;
        }

        protected override Expression VisitUnary(UnaryExpression expression)
        {
            // Only two operand shapes are handled: a field access (a Not on a boolean field, or a
            // conversion around any field) and an IsNullOrEmpty call. Anything else throws.
            var memberExpression = expression.Operand as MemberExpression;
            var callExpression = expression.Operand as MethodCallExpression;
            if (memberExpression != null)
            {
                // Writes the bare column without the = N'Y' that VisitMember adds, so a conversion
                // around a field inside a comparison yields just the column name.
                if (expression.NodeType == ExpressionType.Not)
                {
                    _expression.Append(_isHanaConnection ? "IFNULL(" : "ISNULL(");
                }
                HandleFieldDeclaration(memberExpression);

                if (expression.NodeType == ExpressionType.Not) 
                {
                    // Negated boolean field: !x.Active gives ISNULL(Active, N'') <> N'Y', which
                    // matches N'N', null and any other stored value.
                    _expression.Append(", N'') <> N'Y'");
                }
            }
            else if (callExpression != null)
            {
                if (callExpression.Method.Name == "IsNullOrEmpty")
                {
                    // Passes whether the node is a Not, so !string.IsNullOrEmpty(x.Field) gets NOT
                    // in front of the length test.
                    HandleIsNullOrEmpty(expression.NodeType == ExpressionType.Not, callExpression);
                }
                else
                {
                    throw new ArgumentOutOfRangeException($"Unknown MethodCallExpression VisitUnary: {callExpression.Method.Name}");
                }
            }
            else
            {
                throw new ArgumentOutOfRangeException("expression", "Unknown UnaryExpression");
            }

            return expression;
        }


        protected override Expression VisitMember(MemberExpression expression)
        {
            // A boolean field reached directly, either as the whole predicate or as one side of
            // AND/OR, becomes a test against N'Y', e.g. x => x.Active gives Active = N'Y'.
            var returnExpression = HandleFieldDeclaration(expression);
            if (expression.Type == typeof(bool))
            {
                _expression.AppendFormat(@" = N'Y'");
            }

            return returnExpression;
        }

        private Expression HandleFieldDeclaration(MemberExpression expression)
        {
            // Visits the owner of the member first. For x.Field this is the query source
            // reference, which writes nothing.
            this.Visit(expression.Expression);
            var property = _classPropertyMap.Single(x => x.PropertyInfo.Name == expression.Member.Name);
            if (_isHanaConnection)
            {
                // HANA gets the identifier in double quotes; the other engine gets it bare.
                _expression.AppendFormat("\"{0}\"", property.PropertyIdentifier.Uid);
            }
            else
            {
                _expression.AppendFormat("{0}", property.PropertyIdentifier.Uid);
            }

            return expression;
        }

        protected override Expression VisitConstant(ConstantExpression expression)
        {
            // On HANA, values are inlined as literals formatted with the invariant culture, so
            // 3.5m is written as 3.5 whatever the thread culture.
            if (_isHanaConnection)
            {
                if (expression.Type == typeof(int))
                {
                    _expression.AppendFormat(" "
                                             + ((int)expression.Value).ToString(CultureInfo.InvariantCulture));
                }
                else if (expression.Type == typeof(decimal))
                {
                    _expression.AppendFormat(" " + ((decimal)expression.Value).ToString(CultureInfo.InvariantCulture));
                }
                else if (expression.Type == typeof(double))
                {
                    _expression.AppendFormat(" " + ((double)expression.Value).ToString(CultureInfo.InvariantCulture));
                }
                else if (expression.Type == typeof(bool))
                {
                    // Booleans are written in the same N'Y'/N'N' form the columns hold.
                    _expression.AppendFormat(" " + (((bool)expression.Value) ? "N'Y'" : "N'N'"));
                }
                else if (expression.Type == typeof(DateTime))
                {
                    // Only the date part is kept: a value at 14:30 becomes its yyyy-MM-dd day with
                    // the time dropped.
                    _expression.AppendFormat(" '" + ((DateTime)expression.Value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "'");
                }
                else if (expression.Value != null)
                {
                    // Any other non-null value, such as a string or enum, goes through ToString
                    // into a Unicode literal with single quotes doubled.
                    _expression.Append(" N'" + (expression.Value.ToString()).Replace("'", "''") + "'");
                }
                else
                {
                    // A null constant becomes an empty Unicode literal, so x.Field == null
                    // compares the column with an empty string.
                    _expression.AppendFormat(" N''");
                }
            }
            else
            {
                // On the other engine, each constant becomes a parameter named from the shared
                // counter. For example, counter 2 gives @P2 and leaves the counter at 3 for the
                // next constant.
                var paramName = "@P" + _parameterCounter.Counter;
                if (expression.Type == typeof(int))
                {
                    _queryParts.DataLayerParameters.Add(
                        DataLayerCommandParameter.CreateParameter(paramName, Convert.ToInt32(expression.Value)));
                }
                else if (expression.Type == typeof(decimal))
                {
                    _queryParts.DataLayerParameters.Add(DataLayerCommandParameter.CreateParameter(paramName,
                        Convert.ToDecimal(expression.Value)));
                }
                else if (expression.Type == typeof(double))
                {
                    _queryParts.DataLayerParameters.Add(DataLayerCommandParameter.CreateParameter(paramName,
                        Convert.ToDouble(expression.Value)));
                }
                else if (expression.Type == typeof(bool))
                {
                    // Booleans travel as the strings Y and N, matching the column form.
                    _queryParts.DataLayerParameters.Add(DataLayerCommandParameter.CreateParameter(paramName,
                        (bool)expression.Value ? "Y" : "N"));
                }
                else if (expression.Type == typeof(DateTime))
                {
                    // Dates are passed with the DateOnly option, the counterpart of the yyyy-MM-dd
                    // literal on HANA.
                    _queryParts.DataLayerParameters.Add(DataLayerCommandParameter.CreateParameter(paramName,
                        Convert.ToDateTime(expression.Value), DateTimeParameterOptions.DateOnly));
                }
                else if (expression.Value != null)
                {
                    _queryParts.DataLayerParameters.Add(DataLayerCommandParameter.CreateParameter(paramName,
                        (expression.Value.ToString())));
                }
                else
                {
                    // Null becomes an empty-string parameter, matching the N'' literal on HANA.
                    _queryParts.DataLayerParameters.Add(DataLayerCommandParameter.CreateParameter(paramName,
                        (string.Empty)));
                }
                // Incremented only after the parameter is added, so the name in the list and the
                // name written into the text agree.
                _parameterCounter.Counter++;
                _expression.AppendFormat(" " + paramName);
                
            }
            return expression;
        }

        protected override Expression VisitMethodCall(MethodCallExpression expression)
        {
            // Instance string Contains puts the constant argument inside a LIKE pattern, e.g.
            // x.Name.Contains("ab") gives Name LIKE N'%ab%' ESCAPE '\', with \, % and _ in the
            // value escaped. List Contains is handled in VisitSubQuery.
            if (expression.Method.Name == "Contains")
            {
                // The pattern text is built at translation time, so the argument must be a
                // constant rather than another column.
                if (!(expression.Arguments[0] is ConstantExpression constantExpression))
                {
                    throw new Exception($"Only constants can be used in Contains");
                }

                _expression.Append(" ");
                this.Visit(expression.Object);
                _expression.Append(" LIKE N'%");
                // Single quotes are doubled. A null value appends nothing, giving LIKE N'%%'.
                _expression.Append(EscapeLikeValue(constantExpression.Value));
                _expression.Append("%' ESCAPE '\\'");
                return expression;
            }

            if (expression.Method.Name == "StartsWith")
            {
                if (!(expression.Arguments[0] is ConstantExpression constantExpression))
                {
                    throw new Exception($"Only constants can be used in StartsWith");
                }

                _expression.Append(" ");
                this.Visit(expression.Object);
                // Prefix match: StartsWith("ab") gives LIKE N'ab%'.
                _expression.Append(" LIKE N'");
                _expression.Append(EscapeLikeValue(constantExpression.Value));
                _expression.Append("%' ESCAPE '\\'");
                return expression;
            }

            if (expression.Method.Name == "EndsWith")
            {
                if (!(expression.Arguments[0] is ConstantExpression constantExpression))
                {
                    throw new Exception($"Only constants can be used in EndsWith");
                }

                _expression.Append(" ");
                this.Visit(expression.Object);
                // Suffix match: EndsWith("ab") gives LIKE N'%ab'.
                _expression.Append(" LIKE N'%");
                _expression.Append(EscapeLikeValue(constantExpression.Value));
                _expression.Append("' ESCAPE '\\'");
                return expression;
            }

            if (expression.Method.Name == "ToUpper" || expression.Method.Name == "ToUpperInvariant")
            {
                // Wraps whatever the target renders to, so x.Name.ToUpper().StartsWith("AB") gives
                // UPPER ( Name ) LIKE 'AB%'.
                _expression.Append(" UPPER");
                _expression.Append(" (");
                this.Visit(expression.Object);
                _expression.Append(" )");
                return expression;
            }

            if (expression.Method.Name == "ToLower" || expression.Method.Name == "ToLowerInvariant")
            {
                _expression.Append(" LOWER");
                _expression.Append(" (");
                this.Visit(expression.Object);
                _expression.Append(" )");
                return expression;
            }

            if (expression.Method.Name == "IsNullOrEmpty")
            {
                // A bare IsNullOrEmpty call is never negated here; the negated form comes through
                // VisitUnary.
                HandleIsNullOrEmpty(false, expression);
                return expression;
            }

            return base.VisitMethodCall(expression);
        }

        /// <summary>
        /// The value as LIKE pattern text: quotes doubled, and \, % and _ escaped for ESCAPE '\'.
        /// Null gives null, which appends nothing.
        /// </summary>
        private static string EscapeLikeValue(object value)
        {
            return value?.ToString().Replace("'", "''").Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
        }

        private void HandleIsNullOrEmpty(bool isNotExpression, MethodCallExpression methodCallExpression)
        {
            if (isNotExpression)
            {
                _expression.AppendFormat(" NOT ");
            }
            _expression.AppendFormat(" (");
            // HANA measures LENGTH over IFNULL(column, N''), the other engine DATALENGTH over
            // ISNULL(column, N''), so null and empty both give 0.
            _expression.AppendFormat(_isHanaConnection ? " LENGTH" : " DATALENGTH");
            _expression.AppendFormat("(");
            _expression.AppendFormat(_isHanaConnection ? "IFNULL(" : "ISNULL(");
            // The argument is cast with as and passed straight on, so it has to be a field
            // access on the query source.
            HandleFieldDeclaration(methodCallExpression.Arguments[0] as MemberExpression);
            _expression.AppendFormat(", N'')");
            _expression.AppendFormat(") = 0 )");
        }

        /// <summary>
        /// Builds the exception the ThrowingExpressionVisitor base throws for any node or operator
        /// without a handler, naming the expression text and the static item type.
        /// </summary>
        protected override Exception CreateUnhandledItemException<T>(T unhandledItem, string visitMethod)
        {
            var itemText = FormatUnhandledItem(unhandledItem);
            return new NotSupportedException(string.Format(
                "The expression '{0}' (type: {1}) is not supported by the ObjectGenerator LINQ provider.",
                itemText,
                typeof(T)));
        }

        private static string FormatUnhandledItem<T> (T unhandledItem)
        {
            var itemAsExpression = unhandledItem as Expression;
            // Expressions print through their own ToString as readable node text; other items use
            // their plain ToString.
            return (itemAsExpression == null) ? unhandledItem.ToString() : itemAsExpression.ToString();
        }

        public static string GetSqlApiExpression(
            Type objectType,
            Expression linqExpression,
            SqlQueryPartsAggregator queryParts,
            bool isHanaConnection,
            ParameterCounter parameterCounter
            )
        {
            // A new visitor per predicate keeps each buffer separate, while queryParts and
            // parameterCounter are passed through so all predicates feed one parameter list.
            var visitor = new SqlApiGeneratorExpressionTreeVisitor(objectType, queryParts, isHanaConnection, parameterCounter);
            visitor.Visit(linqExpression);
            return visitor.GetSqlApiExpression();
        }
    }
}
