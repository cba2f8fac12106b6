/*
 * Pairs an ExpressionFunction with an untyped list of participating fields; the list cannot be
 * replaced.
 */
using System.Collections.Generic;

namespace JALVAVEL.QueryEngine
{
    public class SPExpression
    {
        public SPExpression()
        {
            FieldParticipates = new List<object>();
        }

        public List<object> FieldParticipates { get; private set; }
        public ExpressionFunction Function { get; set; }
    }
}
