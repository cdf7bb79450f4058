/*
 * Carries the expression tree a pattern's Then built; TResult only types the plan and is not
 * stored.
 */
using System.Linq.Expressions;
using System.Concurrency;

namespace System.Joins
{
    internal class QueryablePlan<TResult>
    {
        internal QueryablePlan(Expression expression)
        {
            this.Expression = expression;
        }
        
        public Expression Expression { get; private set; }
    }
}
