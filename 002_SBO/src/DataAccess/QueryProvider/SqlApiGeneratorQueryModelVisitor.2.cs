/*
 * Walks a re-linq QueryModel and collects where conditions into one SqlQueryPartsAggregator, which
 * GetSqlApiCommand wraps in SqlCommandData. Each where predicate, and the negated predicate of an
 * All operator, is translated by SqlApiGeneratorExpressionTreeVisitor using the same parts and
 * parameter counter. Parameters from several clauses therefore gather in one list with distinct
 * names. Joins, group joins and additional from clauses throw NotSupportedException.
 */
using System;
using System.Linq.Expressions;
using Remotion.Linq;
using Remotion.Linq.Clauses;
using Remotion.Linq.Clauses.ResultOperators;

namespace SBO.DataAccess.QueryProvider
{
    internal class SqlApiGeneratorQueryModelVisitor : QueryModelVisitorBase
    {
        private readonly SqlQueryPartsAggregator _queryParts = new SqlQueryPartsAggregator();
        private readonly Type _objectType;
        private readonly bool _isHanaConnection;
        private readonly ParameterCounter _parameterCounter;

        private SqlApiGeneratorQueryModelVisitor(Type objectType, bool isHanaConnection, ParameterCounter parameterCounter)
        {
            _objectType = objectType;

            _isHanaConnection = isHanaConnection;

            _parameterCounter = parameterCounter;
        }

        public SqlCommandData GetSqlApiCommand()
        {
            return new SqlCommandData(_queryParts);
        }

        /// <summary>
        /// The select and main from clauses are visited but add nothing to the parts. Body clauses
        /// are visited in query order, so the where parts appear in the order in which the Where
        /// calls were written.
        /// </summary>
        public override void VisitQueryModel(QueryModel queryModel)
        {
            queryModel.SelectClause.Accept(this, queryModel);
            queryModel.MainFromClause.Accept(this, queryModel);
            VisitBodyClauses(queryModel.BodyClauses, queryModel);
            VisitResultOperators(queryModel.ResultOperators, queryModel);
        }

        public override void VisitWhereClause(WhereClause whereClause, QueryModel queryModel, int index)
        {
            // Each where clause is translated on its own and added as a separate part.
            string whereClauseSqlCommand = GetSqlApiExpression(_objectType, whereClause.Predicate);

            _queryParts.WhereParts.Add(whereClauseSqlCommand);

            base.VisitWhereClause(whereClause, queryModel, index);
        }

        public override void VisitResultOperator(ResultOperatorBase resultOperator, QueryModel queryModel, int index)
        {
            // All holds its own predicate; its negation finds the rows that break it.
            if (resultOperator is AllResultOperator all)
                _queryParts.WhereParts.Add("NOT " + GetSqlApiExpression(_objectType, all.Predicate));

            base.VisitResultOperator(resultOperator, queryModel, index);
        }

        public override void VisitJoinClause(JoinClause joinClause, QueryModel queryModel, int index)
        {
            throw new NotSupportedException();
        }

        public override void VisitAdditionalFromClause(AdditionalFromClause fromClause, QueryModel queryModel, int index)
        {
            throw new NotSupportedException();
        }

        public override void VisitGroupJoinClause(GroupJoinClause groupJoinClause, QueryModel queryModel, int index)
        {
            throw new NotSupportedException();
        }

        private string GetSqlApiExpression(Type objectType, Expression expression)
        {
            return SqlApiGeneratorExpressionTreeVisitor.GetSqlApiExpression(objectType, expression, _queryParts, _isHanaConnection, _parameterCounter);
        }

        /// <summary>
        /// The object type used for field lookup comes from the main from clause's item type, not
        /// from T. Each parameter created advances the counter passed in, so a reused counter makes
        /// names continue from their earlier values.
        /// </summary>
        public static SqlCommandData GenerateSqlQuery<T>(QueryModel queryModel, bool isHanaConnection, ParameterCounter parameterCounter)
        {
            var visitor = new SqlApiGeneratorQueryModelVisitor(queryModel.MainFromClause.ItemType, isHanaConnection, parameterCounter);

            visitor.VisitQueryModel(queryModel);

            return visitor.GetSqlApiCommand();
        }
    }
}
