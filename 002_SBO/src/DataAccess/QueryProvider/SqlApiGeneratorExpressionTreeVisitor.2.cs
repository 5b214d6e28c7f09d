/*
 * Translates one LINQ predicate, as parsed by re-linq, into the text of a SQL condition built up
 * in a StringBuilder. Field references are mapped from property names to field Uids through the
 * class property map, and are double-quoted on HANA. Constants are written inline on HANA, but
 * elsewhere they become @P parameters. Those parameters are added to the shared
 * SqlQueryPartsAggregator and numbered from the shared ParameterCounter, so names stay distinct
 * across where clauses that share it. Each call to the static GetSqlApiExpression builds a fresh
 * visitor for one expression, and any node the overrides do not handle ends in
 * NotSupportedException through CreateUnhandledItemException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using Remotion.Linq.Clauses;
using Remotion.Linq.Clauses.Expressions;
using Remotion.Linq.Clauses.ResultOperators;
using Remotion.Linq.Parsing;

namespace SBO.DataAccess.QueryProvider
{
    internal class SqlApiGeneratorExpressionTreeVisitor : ThrowingExpressionVisitor
    {
        private readonly SqlQueryPartsAggregator _queryParts;
        private readonly bool _isHanaConnection;
        private readonly ParameterCounter _parameterCounter;
        /// <summary>
        /// Accumulates the condition text. The order of visiting fixes the order of the text, so
        /// each override appends its pieces in left-to-right SQL order.
        /// </summary>
        private readonly StringBuilder _expression = new StringBuilder();
        /// <summary>
        /// Built once per visitor with inherited identifiers included; HandleFieldDeclaration looks
        /// fields up here by property name.
        /// </summary>
        private readonly List<ObjectGeneratorHelper.PropertyMap> _classPropertyMap;

        private SqlApiGeneratorExpressionTreeVisitor(Type objectType, SqlQueryPartsAggregator queryParts, bool isHanaConnection, ParameterCounter parameterCounter)
        {
            _queryParts = queryParts;

            _isHanaConnection = isHanaConnection;

            _parameterCounter = parameterCounter;

            _classPropertyMap = ObjectGeneratorHelper.GetB1PropertyIdentiferMap(objectType, B1PropertyIdentifierType.Field, includeInheritedPropertyIdentifiers: true);
        }

        private string GetSqlApiExpression()
        {
            return _expression.ToString();
        }

        /// <summary>
        /// Handles the subquery that re-linq makes from list.Contains(x.Field): a boolean subquery
        /// whose first result operator is Contains over a constant List&lt;string&gt; or
        /// List&lt;int&gt;. The values are written inline, not as parameters, on both databases.
        /// Example: a list holding A and it's, checked against field Code, gives (Code IN
        /// (N'A',N'it''s')). Any other shape goes to the base visitor, which treats it as
        /// unhandled.
        /// </summary>
        protected override Expression VisitSubQuery(SubQueryExpression expression)
        {
            if (expression.NodeType == ExpressionType.Extension && expression.Type == typeof(bool))
            {
                var query = expression.QueryModel;
                if (query.ResultOperators.Count > 0)
                {
                    var containsResultOperator = query.ResultOperators[0] as ContainsResultOperator;
                    if (containsResultOperator != null)
                    {
                        var mainFromExpr = query.MainFromClause.FromExpression as ConstantExpression;
                        if (mainFromExpr != null)
                        {

                            var strings = mainFromExpr.Value as List<string>;
                            if (strings != null)
                            {
                                _expression.Append("(");

                                if (strings.Count > 0)
                                {
                                    Visit(containsResultOperator.Item);
                                    _expression.Append(" IN ");

                                    _expression.Append("(");
                                    _expression.Append(string.Join(",", strings.Select(x => string.Format("N'{0}'", x.Replace("'", "''")))
                                                                              .ToArray()));
                                    _expression.Append(")");
                                }
                                else
                                    _expression.Append(" 'LIST_CONTAINS_IS_EMPTY' = '' "); // quick hack

                                _expression.Append(")");

                                return expression;
                            }

                            var ints = mainFromExpr.Value as List<int>;
                            if (ints != null)
                            {
                                _expression.Append("(");

                                if (ints.Count > 0)
                                {
                                    Visit(containsResultOperator.Item);
                                    _expression.Append(" IN ");

                                    _expression.Append("(");
                                    // Integers are written unquoted with the invariant culture, so
                                    // 1, 2 and 3 against field Qty give (Qty IN (1,2,3)).
                                    _expression.Append(string.Join(",", ints.Select(x => x.ToString(CultureInfo.InvariantCulture)).ToArray()));

                                    _expression.Append(")");
                                }
                                else
                                    _expression.Append(" 'LIST_CONTAINS_IS_EMPTY' = '' "); // quick hack

                                _expression.Append(")");

                                return expression;
                            }
                        }
                    }
                }
            }

            return base.VisitSubQuery(expression);
        }

        /// <summary>
        /// Emits nothing, so the x in x.Field adds no prefix and only the field name is written.
        /// </summary>
        protected override Expression VisitQuerySourceReference(QuerySourceReferenceExpression expression)
        {
            return expression;
        }

        protected override Expression VisitBinary(BinaryExpression expression)
        {
            _expression.Append("(");

            // A boolean field compared with a value is written bare, without the = N'Y' that it
            // gets when it stands alone as a condition.
            var isComparison = expression.NodeType == ExpressionType.Equal || expression.NodeType == ExpressionType.NotEqual;
            if (isComparison && expression.Left is MemberExpression left) HandleFieldDeclaration(left); else Visit(expression.Left);

            // And and AndAlso both become AND, and Or and OrElse both become OR; the bitwise and
            // logical forms are not told apart.
            switch (expression.NodeType)
            {
                case ExpressionType.And:
                case ExpressionType.AndAlso:
                    _expression.Append(" AND ");
                    break;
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
                case ExpressionType.Or:
                case ExpressionType.OrElse:
                    _expression.Append(" OR ");
                    break;
                default:
                    // Other operators, such as Add, go to the base visitor, which treats them as
                    // unhandled; by then the opening parenthesis and the left side are already
                    // written.
                    base.VisitBinary(expression);
                    break;
            }

            if (isComparison && expression.Right is MemberExpression right) HandleFieldDeclaration(right); else Visit(expression.Right);

            _expression.Append(")");

            return expression;
        }

        /// <summary>
        /// Accepts only a field or a method call as the operand; any other operand throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        protected override Expression VisitUnary(UnaryExpression expression)
        {
            var memberExpression = expression.Operand as MemberExpression;
            var methodCallExpression = expression.Operand as MethodCallExpression;

            // A non-Not unary on a field writes just the field name. One example is the int
            // conversion the compiler puts around an enum field in x.Kind == Kind.A.
            if (memberExpression != null)
            {
                // Example: on SQL Server, !x.Active gives ISNULL(Active, N'') <> N'Y', so both
                // null and N count as not active.
                if (expression.NodeType == ExpressionType.Not)
                    _expression.Append(_isHanaConnection ? "IFNULL(" : "ISNULL(");
                HandleFieldDeclaration(memberExpression);

                // Only Not on a member adds a comparison, over the field with null read as empty.
                // A bare boolean member inside a unary gets no "= N'Y'", because
                // HandleFieldDeclaration is called directly rather than VisitMember.
                if (expression.NodeType == ExpressionType.Not)
                    _expression.Append(", N'') <> N'Y'");

                return expression;
            }

            if (methodCallExpression != null)
            {
                // Only string.IsNullOrEmpty is accepted. A Not around it puts NOT before the test;
                // any other node type passes false.
                if (methodCallExpression.Method.Name == "IsNullOrEmpty")
                    HandleIsNullOrEmpty(expression.NodeType == ExpressionType.Not, methodCallExpression);
                else
                    throw new ArgumentOutOfRangeException("Unknown MethodCallExpression VisitUnary: " + methodCallExpression.Method.Name);

                return expression;
            }

            throw new ArgumentOutOfRangeException("Unknown UnaryExpression");
        }

        /// <summary>
        /// A bool field standing alone as a condition is completed into a comparison, so x =&gt;
        /// x.Active gives Active = N'Y'. Fields of other types are written bare.
        /// </summary>
        protected override Expression VisitMember(MemberExpression expression)
        {
            var member = HandleFieldDeclaration(expression);

            if (expression.Type == typeof(bool))
                _expression.AppendFormat(" = N'Y'");

            return member;
        }

        /// <summary>
        /// Writes the field Uid for the accessed property. The inner expression is visited first,
        /// and for the query source that writes nothing. Single throws InvalidOperationException
        /// when no mapped property, or more than one, has the member's name.
        /// </summary>
        private Expression HandleFieldDeclaration(MemberExpression expression)
        {
            Visit(expression.Expression);

            var propertyMapStruct =  _classPropertyMap.Single(x => x.PropertyInfo.Name == expression.Member.Name);

            // HANA gets the Uid in double quotes, which makes it a case-sensitive identifier; the
            // other branch writes it bare.
            if (_isHanaConnection)
                _expression.AppendFormat("\"{0}\"", propertyMapStruct.PropertyIdentifier.Uid);
            else
                _expression.AppendFormat("{0}", propertyMapStruct.PropertyIdentifier.Uid);
        
            return expression;
        }

        /// <summary>
        /// On HANA the literal goes straight into the text; otherwise a parameter carries the value
        /// and only its name is written. int, decimal and double use the invariant culture, bool
        /// becomes Y or N, and DateTime keeps only the date (yyyy-MM-dd inline, DateOnly as a
        /// parameter). Anything else is turned into a string. A null constant, as in x.Name ==
        /// null, becomes an empty string because Convert.ToString of null returns one, so the test
        /// is = N'' rather than IS NULL.
        /// </summary>
        protected override Expression VisitConstant(ConstantExpression expression)
        {
            if (_isHanaConnection)
            {
                if (expression.Type == typeof(int))
                    _expression.AppendFormat(" " + ((int)expression.Value).ToString(CultureInfo.InvariantCulture));
                else if (expression.Type == typeof(decimal))
                    _expression.AppendFormat(" " + ((decimal) expression.Value).ToString(CultureInfo.InvariantCulture));
                else if (expression.Type == typeof(double))
                    _expression.AppendFormat(" " + ((double) expression.Value).ToString(CultureInfo.InvariantCulture));
                else if (expression.Type == typeof(bool))
                    _expression.AppendFormat(" " + ((bool) expression.Value ? "N'Y'" : "N'N'"));
                else if (expression.Type == typeof(DateTime))
                    _expression.AppendFormat(" '" + ((DateTime) expression.Value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "'");
                else
                    _expression.Append(" N'" + Convert.ToString(expression.Value).Replace("'", "''") + "'");   
            }
            else
            {
                // Names continue from the shared counter: with the counter at 0, the first
                // constant becomes @P0 and the next @P1, and this carries on into later where
                // clauses.
                string parameterName = "@P" + _parameterCounter.Counter;

                if (expression.Type == typeof(int))
                    _queryParts.DataLayerParameters.Add(DataLayerCommandParameter.CreateParameter(parameterName, Convert.ToInt32(expression.Value)));
                else if (expression.Type == typeof(decimal))
                    _queryParts.DataLayerParameters.Add(DataLayerCommandParameter.CreateParameter(parameterName, Convert.ToDecimal(expression.Value)));
                else if (expression.Type == typeof(double))
                    _queryParts.DataLayerParameters.Add(DataLayerCommandParameter.CreateParameter(parameterName, Convert.ToDouble(expression.Value)));
                else if (expression.Type == typeof(bool))
                    _queryParts.DataLayerParameters.Add(DataLayerCommandParameter.CreateParameter(parameterName, (bool) expression.Value ? "Y" : "N"));
                else if (expression.Type == typeof (DateTime))
                    _queryParts.DataLayerParameters.Add(DataLayerCommandParameter.CreateParameter(parameterName, Convert.ToDateTime(expression.Value), DateTimeParameterOptions.DateOnly));
                else
                    _queryParts.DataLayerParameters.Add(DataLayerCommandParameter.CreateParameter(parameterName, Convert.ToString(expression.Value)));

                // Incremented only after the parameter is added, so the name written below matches
                // the parameter just created.
                _parameterCounter.Counter++;

                _expression.AppendFormat(" " + parameterName);
            }

            return expression;
        }

        /// <summary>
        /// Translates string calls on a field. Contains, StartsWith and EndsWith become LIKE, with
        /// the escaped constant written inline, not as a parameter, and % placed where other text
        /// may stand. Their argument must be a ConstantExpression, or an Exception is thrown.
        /// Example: x.Name.StartsWith("50%") gives Name LIKE N'50\%%' ESCAPE '\'.
        /// </summary>
        protected override Expression VisitMethodCall(MethodCallExpression expression)
        {
            // visit method calls here.
            if (expression.Method.Name == "Contains")
            {
                var containedValue = expression.Arguments[0] as ConstantExpression;
                if (containedValue == null)
                    throw new Exception("Only constants can be used in Contains");

                _expression.Append(" ");
                Visit(expression.Object);
                _expression.Append(" LIKE N'%");
                _expression.Append(EscapeLikeValue(containedValue.Value));
                _expression.Append("%' ESCAPE '\\'");
                return expression;
            }

            if (expression.Method.Name == "StartsWith")
            {
                var containedValue = expression.Arguments[0] as ConstantExpression;
                if (containedValue == null)
                    throw new Exception("Only constants can be used in StartsWith");

                _expression.Append(" ");
                Visit(expression.Object);
                _expression.Append(" LIKE N'");
                _expression.Append(EscapeLikeValue(containedValue.Value));
                _expression.Append("%' ESCAPE '\\'");
                return expression;
            }

            if (expression.Method.Name == "EndsWith")
            {
                var containedValue = expression.Arguments[0] as ConstantExpression;
                if (containedValue == null)
                    throw new Exception("Only constants can be used in EndsWith");

                _expression.Append(" ");
                Visit(expression.Object);
                _expression.Append(" LIKE N'%");
                _expression.Append(EscapeLikeValue(containedValue.Value));
                _expression.Append("' ESCAPE '\\'");
                return expression;
            }

            // ToUpper and ToLower, with or without Invariant, wrap the visited target in UPPER or
            // LOWER; any argument, such as a culture, is ignored.
            if (expression.Method.Name == "ToUpper" || expression.Method.Name == "ToUpperInvariant")
            {
                _expression.Append(" UPPER");
                _expression.Append(" (");
                Visit(expression.Object);
                _expression.Append(" )");
                return expression;
            }

            if (expression.Method.Name == "ToLower" || expression.Method.Name == "ToLowerInvariant")
            {
                _expression.Append(" LOWER");
                _expression.Append(" (");
                Visit(expression.Object);
                _expression.Append(" )");
                return expression;
            }

            if (expression.Method.Name == "IsNullOrEmpty")
            {
                HandleIsNullOrEmpty(false, expression);
                return expression;
            }
            // Any other method goes to the base visitor, which treats it as unhandled.
            return base.VisitMethodCall(expression);
        }

        /// <summary>
        /// The value as LIKE pattern text: quotes doubled, and \, % and _ escaped for ESCAPE '\'.
        /// </summary>
        private static string EscapeLikeValue(object value)
        {
            // Backslashes are escaped before % and _ so that the backslashes added for those are
            // not doubled again; a_b%c gives a\_b\%c.
            return Convert.ToString(value).Replace("'", "''").Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
        }

        /// <summary>
        /// Builds a length test so that both null and empty match. On HANA,
        /// !string.IsNullOrEmpty(x.Name) gives NOT  ( LENGTH(IFNULL("Name", N'')) = 0 ). The
        /// argument must be a field reference; anything else fails inside HandleFieldDeclaration.
        /// </summary>
        private void HandleIsNullOrEmpty(bool isNotExpression, MethodCallExpression methodCallExpression)
        {
            if (isNotExpression)
                _expression.AppendFormat(" NOT ");

            _expression.AppendFormat(" (");

            // The field is wrapped in IFNULL on HANA and ISNULL on SQL Server, so that null counts
            // as empty on both.
            _expression.AppendFormat(_isHanaConnection ? " LENGTH" : " DATALENGTH");

            _expression.AppendFormat("(");

            _expression.AppendFormat(_isHanaConnection ? "IFNULL(" : "ISNULL(");

            HandleFieldDeclaration(methodCallExpression.Arguments[0] as MemberExpression);

            _expression.AppendFormat(", N'')");

            _expression.AppendFormat(") = 0 )");
        }

        /// <summary>
        /// Builds the NotSupportedException that the base visitor raises for any node without an
        /// override here, naming the node's text and its type.
        /// </summary>
        protected override Exception CreateUnhandledItemException<T>(T unhandledItem, string visitMethod)
        {
            string formattedItem = FormatUnhandledItem(unhandledItem);

            return new NotSupportedException(
                string.Format(
                    "The expression '{0}' (type: {1}) is not supported by the ObjectGenerator LINQ provider.",
                    formattedItem,
                    typeof(T)));
        }

        private static string FormatUnhandledItem<T>(T unhandledItem)
        {
            var itemAsExpression = unhandledItem as Expression;

            // Expressions print their own readable text, and other items fall back to ToString.
            return itemAsExpression != null ? itemAsExpression.ToString() : unhandledItem.ToString();
        }

        /// <summary>
        /// Uses one visitor per expression, so condition text never mixes between predicates, while
        /// the parts and counter passed in are shared and changed. New parameters land in
        /// queryParts, and the returned string holds only the condition text.
        /// </summary>
        public static string GetSqlApiExpression(Type objectType, Expression linqExpression, SqlQueryPartsAggregator queryParts, bool isHanaConnection, ParameterCounter parameterCounter)
        {
            var visitor = new SqlApiGeneratorExpressionTreeVisitor(objectType, queryParts, isHanaConnection, parameterCounter);

            visitor.Visit(linqExpression);

            return visitor.GetSqlApiExpression();
        }
    }
}
