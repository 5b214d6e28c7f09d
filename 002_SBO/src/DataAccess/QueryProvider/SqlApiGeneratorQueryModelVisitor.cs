/*
 * Walks a parsed re-linq query model and collects the SQL parts it supports. Each where clause's
 * predicate is translated into one condition string and added to the shared query parts, together
 * with any parameters it needs. Joins, additional from clauses and group joins throw
 * NotSupportedException, so only single-source queries with filters get through. GenerateSqlQuery
 * is the entry point and wraps the collected parts in SqlCommandData.
 */
using System;
using System.Linq.Expressions;
using Remotion.Linq;
using Remotion.Linq.Clauses;
using Remotion.Linq.Clauses.ResultOperators;

namespace SBO.DataAccess.QueryProvider
{
    internal class SqlApiGeneratorQueryModelVisitor:QueryModelVisitorBase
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

        public override void VisitQueryModel(QueryModel queryModel)
        {
            // Clauses are visited in query order. The select, main-from and result-operator visits
            // keep the base behaviour, so only where clauses add anything here.
            queryModel.SelectClause.Accept(this, queryModel);
            queryModel.MainFromClause.Accept(this, queryModel);
            this.VisitBodyClauses(queryModel.BodyClauses, queryModel);
            this.VisitResultOperators(queryModel.ResultOperators, queryModel);
        }

        public override void VisitWhereClause(WhereClause whereClause, QueryModel queryModel, int index)
        {
            // Each predicate is translated by a fresh expression visitor that shares this
            // visitor's query parts and parameter counter.
            var whereCondition = this.GetSqlApiExpression(this._objectType, whereClause.Predicate);
            // One entry per where clause, so two chained Where calls give two conditions in the
            // order written.
            _queryParts.WhereParts.Add(whereCondition);
            base.VisitWhereClause(whereClause, queryModel, index);
        }

        public override void VisitResultOperator(ResultOperatorBase resultOperator, QueryModel queryModel, int index)
        {
            // All holds its own predicate; its negation finds the rows that break it.
            if (resultOperator is AllResultOperator all)
            {
                _queryParts.WhereParts.Add("NOT " + this.GetSqlApiExpression(this._objectType, all.Predicate));
            }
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
            return SqlApiGeneratorExpressionTreeVisitor.GetSqlApiExpression(objectType, expression, this._queryParts, _isHanaConnection, _parameterCounter);
        }

        public static SqlCommandData GenerateSqlQuery<T>(QueryModel queryModel, bool isHanaConnection, ParameterCounter parameterCounter)
        {
            // The item type of the main from clause decides which property map turns members into
            // columns.
            var visitor = new SqlApiGeneratorQueryModelVisitor(queryModel.MainFromClause.ItemType, isHanaConnection, parameterCounter);
            visitor.VisitQueryModel(queryModel);
            return visitor.GetSqlApiCommand();
        }
    }
}
