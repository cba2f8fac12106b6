// Stand-in for the query builder's query object: it carries the XML definition of one query.
namespace SP.QueryObject
{
    public class SPQueryObject
    {
        public string QueryDefinitionXml { get; set; }
    }
}
