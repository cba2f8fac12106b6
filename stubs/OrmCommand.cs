// Stand-in for the product's ORM: commands, their records and the query builder, run on SQLite.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq.Expressions;

namespace Spi.DataModel.EntitiesFramework.Core
{
    public interface IOrmCommandEnumerable : IEnumerable<OrmRecord>, IDisposable
    {
        DataTable GetDataTable();
    }

    /// <summary>
    /// Column names of a result, found whatever their case.
    /// </summary>
    public class OrmSchema
    {
        private readonly string[] _names;

        public OrmSchema(string[] names)
        {
            _names = names;
        }

        public int IndexOf(string name)
        {
            return Array.FindIndex(_names, n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class OrmRecord
    {
        private readonly object[] _values;

        public OrmRecord(OrmSchema schema, object[] values)
        {
            Schema = schema;
            _values = values;
        }

        public OrmSchema Schema { get; private set; }

        public object this[int index]
        {
            get { return _values[index]; }
        }

        public object this[string name]
        {
            get { return _values[Schema.IndexOf(name)]; }
        }
    }

    public class OrmCommand : IOrmCommandEnumerable
    {
        private readonly IDbConnection _session;
        private readonly string _sql;

        public OrmCommand(IDbConnection session, string sql)
        {
            _session = session;
            _sql = sql;
            Parameters = new List<object>();
        }

        protected List<object> Parameters { get; private set; }

        protected virtual string CommandText
        {
            get { return _sql; }
        }

        private IDataReader Execute()
        {
            using (var command = _session.CreateCommand())
            {
                command.CommandText = CommandText;
                for (int i = 0; i < Parameters.Count; i++)
                {
                    var parameter = command.CreateParameter();
                    parameter.ParameterName = "@p" + i;
                    parameter.Value = Parameters[i];
                    command.Parameters.Add(parameter);
                }
                return command.ExecuteReader();
            }
        }

        public IEnumerator<OrmRecord> GetEnumerator()
        {
            using (var reader = Execute())
            {
                var names = new string[reader.FieldCount];
                for (int i = 0; i < names.Length; i++)
                {
                    names[i] = reader.GetName(i);
                }
                var schema = new OrmSchema(names);
                while (reader.Read())
                {
                    var values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    yield return new OrmRecord(schema, values);
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// The rows as a table whose columns take the reader's types; no keys or constraints are
        /// set, so joined rows may repeat a value.
        /// </summary>
        public DataTable GetDataTable()
        {
            var table = new DataTable();
            using (var reader = Execute())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    table.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
                }
                while (reader.Read())
                {
                    var values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    table.Rows.Add(values);
                }
            }
            return table;
        }

        public void Dispose()
        {
        }
    }

    public class OrmQuery : OrmCommand
    {
        private readonly string _table;
        private string _columns = "*";
        private string _where = string.Empty;
        private string _orderBy = string.Empty;

        public OrmQuery(IDbConnection session, string table)
            : base(session, null)
        {
            _table = table;
        }

        protected override string CommandText
        {
            get { return "SELECT " + _columns + " FROM " + _table + _where + _orderBy; }
        }

        public OrmQuery Select(params Func<dynamic, object>[] columns)
        {
            _columns = string.Join(", ", Array.ConvertAll(columns, OrmName.Of));
            return this;
        }

        /// <summary>
        /// Adds a comparison of a column with a value; with and set it joins the earlier ones by
        /// AND, otherwise by OR.
        /// </summary>
        public OrmQuery Where(Func<dynamic, object> condition, bool and)
        {
            var comparison = (OrmComparison)condition(new OrmName(null));
            _where += (_where.Length == 0 ? " WHERE " : and ? " AND " : " OR ")
                      + comparison.Column + " " + comparison.Operator + " @p" + Parameters.Count;
            Parameters.Add(comparison.Value);
            return this;
        }

        public OrmQuery OrderBy(Func<dynamic, object> column, bool ascending)
        {
            _orderBy += (_orderBy.Length == 0 ? " ORDER BY " : ", ") + OrmName.Of(column) + (ascending ? " ASC" : " DESC");
            return this;
        }
    }

    /// <summary>
    /// Stands for a table or column in the query builder's lambdas: reading a member gives its
    /// name, and comparing it with a value gives a comparison.
    /// </summary>
    internal class OrmName : DynamicObject
    {
        private static readonly Dictionary<ExpressionType, string> Operators = new Dictionary<ExpressionType, string>
        {
            { ExpressionType.Equal, "=" },
            { ExpressionType.NotEqual, "<>" },
            { ExpressionType.LessThan, "<" },
            { ExpressionType.LessThanOrEqual, "<=" },
            { ExpressionType.GreaterThan, ">" },
            { ExpressionType.GreaterThanOrEqual, ">=" }
        };

        public OrmName(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public static string Of(Func<dynamic, object> member)
        {
            return ((OrmName)member(new OrmName(null))).Name;
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = new OrmName(binder.Name);
            return true;
        }

        public override bool TryBinaryOperation(BinaryOperationBinder binder, object arg, out object result)
        {
            string sqlOperator;
            result = Operators.TryGetValue(binder.Operation, out sqlOperator)
                ? new OrmComparison { Column = Name, Operator = sqlOperator, Value = arg }
                : null;
            return result != null;
        }
    }

    internal class OrmComparison
    {
        public string Column { get; set; }
        public string Operator { get; set; }
        public object Value { get; set; }
    }
}
