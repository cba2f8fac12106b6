/*
 * Holds what one GenerateQuery call produces: the SQL text, the rewritten definition XML, and the
 * attribute structure keyed as the generator returned it. The dictionary is created here and
 * cannot be replaced, only filled.
 */
using System.Collections.Generic;
using System.Xml;

namespace JALVAVEL.QueryEngine
{
    public class QueryResult
    {
        public QueryResult()
        {
            QueryStructureDic = new Dictionary<string, SPAttribut>();
        }

        public XmlDocument QueryDefinitionXML { get; set; }
        public string SQL { get; set; }
        public Dictionary<string, SPAttribut> QueryStructureDic { get; private set; }
    }
}
