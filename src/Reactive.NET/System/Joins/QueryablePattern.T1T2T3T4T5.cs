/*
 * Builds join patterns as expression trees rather than running them: And extends a five-source
 * pattern with a sixth observable, and Then closes it into a plan. Each does this by wrapping the
 * current Expression in a call node to itself, so nothing subscribes here.
 */
using System;
using System.Linq.Expressions;
using System.Concurrency;
using System.Reflection;

namespace System.Joins
{
    internal class QueryablePattern<T1,T2,T3,T4,T5> : QueryablePattern
    {
        internal QueryablePattern(Expression expression)
            : base(expression)
        {

        }

        public QueryablePattern<T1,T2,T3,T4,T5,T6> And<T6>(IObservable<T6> other)
        {
            if (other == null) { throw new ArgumentNullException("other"); }
            Type target = typeof(QueryablePattern<T1,T2,T3,T4,T5>);
            // GetMethod by name finds the single public And; adding another public method named
            // And would make this throw AmbiguousMatchException.
            MethodInfo methodInfo = target.GetMethod("And").MakeGenericMethod(new Type[] { typeof(T6) });
            return new QueryablePattern<T1,T2,T3,T4,T5,T6>(Expression.Call(this.Expression, methodInfo, new Expression[] { Expression.Constant(other, typeof(IObservable<T6>)) }));
        }

        public QueryablePlan<TResult> Then<TResult>(Expression<Func<T1,T2,T3,T4,T5,TResult>> selector)
        {
            if (selector == null) { throw new ArgumentNullException("selector"); }
            Type target = typeof(QueryablePattern<T1,T2,T3,T4,T5>);
            MethodInfo methodInfo = target.GetMethod("Then").MakeGenericMethod(new Type[] { typeof(TResult) });
            // The selector goes in as its own lambda node, so it stays an inspectable tree instead
            // of a compiled delegate.
            return new QueryablePlan<TResult>(Expression.Call(this.Expression, methodInfo, new Expression[] { selector }));
        }
    }
}
