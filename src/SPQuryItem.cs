/*
 * Holds a query's ID and name; ToString trims QueryName, which must not be null.
 */
namespace JALVAVEL.QueryEngine
{
    public class SPQuryItem
    {
        public SPQuryItem()
        {
        }

        public string QueryID { get; set; }

        public string QueryName { get; set; }

        public override string ToString()
        {
            return QueryName.Trim();
        }
    }
}
