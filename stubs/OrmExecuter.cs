// Stand-in for the product's ORM, which this repository lacks. It runs the library's queries for
// real on the connection that SqlExecuter opened.
using System;
using System.Data;
using Spi.DataModel.EntitiesFramework.Core;
using Spi.Shared.DataConnection;

namespace Spi.DataModel.EntitiesFramework
{
    public class OrmExecuter
    {
        public OrmExecuter()
        {
            Session = SqlExecuter.Instance.Connection;
        }

        public IDbConnection Session { get; private set; }
    }

    public static class OrmCommandRawHelper
    {
        public static IOrmCommandEnumerable Raw(IDbConnection session, string sql)
        {
            return new OrmCommand(session, sql);
        }
    }

    /// <summary>
    /// Builds one SELECT from member names: From(session, x => x.TABLE).Select(x => x.COLUMN)
    /// .Where(x => x.COLUMN > value, true).OrderBy(x => x.COLUMN, true). Values go in as
    /// parameters.
    /// </summary>
    public static class OrmCommandQueryHelper
    {
        public static OrmQuery From(IDbConnection session, Func<dynamic, object> table)
        {
            return new OrmQuery(session, OrmName.Of(table));
        }
    }
}
