/*
 * The aggregate functions an expression can apply, in declared order.
 */
namespace JALVAVEL.QueryEngine
{
    public enum ExpressionFunction
    {
        Average,
        Concatenation,
        Count,
        First,
        Last,
        Min,
        Max,
        Sum
    }
}
