/*
 * Rewrites LINQ joins against in-memory key lists before EF Core translates the query. The
 * factory, through Create, gives EF Core a LocalJoinPreprocessor for each query it compiles. The
 * preprocessor runs the rewriter over the whole expression tree before the base relational
 * preprocessing. The rewriter changes each qualifying Queryable.Join into
 * Where(list.Contains(key)).Select(...), using ParameterReplacer to rebuild the result selector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Query;

namespace MelviRix.Test.DBAccess
{
    /// <summary>
    /// Lets a query join a table with a list held in memory (join x in list on row.key equals x),
    /// as the object context did: such a join is asked as "where list contains row.key". The list
    /// holds distinct keys, so no row is lost or doubled.
    /// </summary>
    internal class LocalJoinRewriter : ExpressionVisitor
    {
        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            // The children are visited first, so nested joins are rewritten from the inside out.
            var call = base.VisitMethodCall(node) as MethodCallExpression;
            // The five arguments are outer, inner, outerKey, innerKey and result. An inner
            // argument that is not IQueryable is a list held in memory.
            if (call != null && call.Method.DeclaringType == typeof(Queryable) && call.Method.Name == "Join"
                && call.Arguments.Count == 5 && !typeof(IQueryable).IsAssignableFrom(call.Arguments[1].Type))
            {
                var outerKey = (LambdaExpression)StripQuotes(call.Arguments[2]);
                var innerKey = (LambdaExpression)StripQuotes(call.Arguments[3]);
                var result = (LambdaExpression)StripQuotes(call.Arguments[4]);
                // Only an identity inner key (x => x) is rewritten; other joins are left for EF
                // Core to handle.
                if (innerKey.Body == innerKey.Parameters[0])
                {
                    // The generic arguments are TOuter, TInner, TKey and TResult. The Contains
                    // call uses TKey, the Where uses TOuter, and the Select maps TOuter to
                    // TResult.
                    Type[] types = call.Method.GetGenericArguments();
                    ParameterExpression row = outerKey.Parameters[0];
                    Expression contains = Expression.Call(typeof(Enumerable), "Contains", new[] { types[2] }, call.Arguments[1], outerKey.Body);
                    Expression where = Expression.Call(typeof(Queryable), "Where", new[] { types[0] }, call.Arguments[0],
                        Expression.Quote(Expression.Lambda(contains, row)));
                    // The inner element equals its key, so the result's inner parameter becomes
                    // the outer key. Example: join n in ids on u.nodeId equals n select new { u, n
                    // } becomes Where(u => ids.Contains(u.nodeId)).Select(u => new { u, n =
                    // u.nodeId }).
                    Expression body = new ParameterReplacer(new Dictionary<ParameterExpression, Expression>
                    {
                        { result.Parameters[0], row },
                        { result.Parameters[1], outerKey.Body },
                    }).Visit(result.Body);
                    return Expression.Call(typeof(Queryable), "Select", new[] { types[0], types[3] }, where,
                        Expression.Quote(Expression.Lambda(body, row)));
                }
            }
            return call ?? base.VisitMethodCall(node);
        }

        /// <summary>
        /// Queryable methods take lambdas wrapped in Quote nodes, and these are unwrapped before
        /// the lambdas are read.
        /// </summary>
        private static Expression StripQuotes(Expression e)
        {
            while (e.NodeType == ExpressionType.Quote)
            {
                e = ((UnaryExpression)e).Operand;
            }
            return e;
        }

        private class ParameterReplacer : ExpressionVisitor
        {
            private readonly Dictionary<ParameterExpression, Expression> map;

            public ParameterReplacer(Dictionary<ParameterExpression, Expression> map)
            {
                this.map = map;
            }

            /// <summary>
            /// Mapped parameters are swapped for their expressions, and any other parameter stays
            /// as it is.
            /// </summary>
            protected override Expression VisitParameter(ParameterExpression node)
            {
                Expression e;
                return map.TryGetValue(node, out e) ? e : node;
            }
        }
    }

    internal class LocalJoinPreprocessor : RelationalQueryTranslationPreprocessor
    {
        public LocalJoinPreprocessor(QueryTranslationPreprocessorDependencies dependencies,
            RelationalQueryTranslationPreprocessorDependencies relationalDependencies, QueryCompilationContext queryCompilationContext)
            : base(dependencies, relationalDependencies, queryCompilationContext)
        {
        }

        public override Expression Process(Expression query)
        {
            // The rewrite happens before base.Process, so the relational stages never see a join
            // against a list.
            return base.Process(new LocalJoinRewriter().Visit(query));
        }
    }

    internal class LocalJoinPreprocessorFactory : IQueryTranslationPreprocessorFactory
    {
        private readonly QueryTranslationPreprocessorDependencies dependencies;
        private readonly RelationalQueryTranslationPreprocessorDependencies relationalDependencies;

        public LocalJoinPreprocessorFactory(QueryTranslationPreprocessorDependencies dependencies,
            RelationalQueryTranslationPreprocessorDependencies relationalDependencies)
        {
            this.dependencies = dependencies;
            this.relationalDependencies = relationalDependencies;
        }

        public QueryTranslationPreprocessor Create(QueryCompilationContext queryCompilationContext)
        {
            // Every preprocessor shares the two dependency sets this factory was built with.
            return new LocalJoinPreprocessor(dependencies, relationalDependencies, queryCompilationContext);
        }
    }
}
