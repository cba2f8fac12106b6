/*
 * And or Or; Extensions uses And to end a group of field filters.
 */
namespace JALVAVEL.QueryEngine
{
    public enum SPFilterCompositionLogicalOperator
    {
        And,
        Or
    }
}
