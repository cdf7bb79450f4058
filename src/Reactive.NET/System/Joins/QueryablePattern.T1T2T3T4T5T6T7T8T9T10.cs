/*
 * Holds a ten-source join pattern as an expression tree. And records one more observable,
 * producing an eleven-source pattern, and Then records a selector over all ten element types,
 * producing a QueryablePlan. Each step nests the existing tree as the instance of a new call node.
 */
using System;
using System.Linq.Expressions;
using System.Concurrency;
using System.Reflection;

namespace System.Joins
{
    internal class QueryablePattern<T1,T2,T3,T4,T5,T6,T7,T8,T9,T10> : QueryablePattern
    {
        internal QueryablePattern(Expression expression)
            : base(expression)
        {

        }

        public QueryablePattern<T1,T2,T3,T4,T5,T6,T7,T8,T9,T10,T11> And<T11>(IObservable<T11> other)
        {
            if (other == null) { throw new ArgumentNullException("other"); }
            Type target = typeof(QueryablePattern<T1,T2,T3,T4,T5,T6,T7,T8,T9,T10>);
            MethodInfo methodInfo = target.GetMethod("And").MakeGenericMethod(new Type[] { typeof(T11) });
            // The observable is captured as a constant node typed IObservable<T11>, so the tree
            // holds the object itself, not an expression that yields it.
            return new QueryablePattern<T1,T2,T3,T4,T5,T6,T7,T8,T9,T10,T11>(Expression.Call(this.Expression, methodInfo, new Expression[] { Expression.Constant(other, typeof(IObservable<T11>)) }));
        }

        public QueryablePlan<TResult> Then<TResult>(Expression<Func<T1,T2,T3,T4,T5,T6,T7,T8,T9,T10,TResult>> selector)
        {
            if (selector == null) { throw new ArgumentNullException("selector"); }
            Type target = typeof(QueryablePattern<T1,T2,T3,T4,T5,T6,T7,T8,T9,T10>);
            MethodInfo methodInfo = target.GetMethod("Then").MakeGenericMethod(new Type[] { typeof(TResult) });
            // The resulting plan wraps only the call node; the selector is reachable through that
            // node's arguments.
            return new QueryablePlan<TResult>(Expression.Call(this.Expression, methodInfo, new Expression[] { selector }));
        }
    }
}
