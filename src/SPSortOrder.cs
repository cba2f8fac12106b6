/*
 * Three sort directions, with None as the default value zero.
 */
namespace JALVAVEL.QueryEngine
{
    public enum SPSortOrder
    {
        None,
        Ascending,
        Descending
    }
}
