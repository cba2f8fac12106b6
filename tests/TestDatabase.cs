/*
 * Builds fresh SQLite database files from Schema.sql and TestData.sql in the test output folder,
 * points the shared SqlExecuter singleton at the main one, and runs the query engine on XML query
 * definitions assembled by the string builders below. Generate calls Use itself, but Rows and
 * Execute read SqlExecuter.Instance.Connection, so a test must call Use or Generate before them.
 * The assembly attribute runs tests serially, since they all share one connection and one main
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using JALVAVEL.QueryEngine;
using Mono.Data.Sqlite;
using SP.QueryObject;
using Spi.Shared.DataConnection;
using Xunit;

// DataPileHelper is one instance bound to the current connection.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JALVAVEL.QueryEngine.Tests
{
    /// <summary>
    /// SQLite databases made from the shipped schema and the tests' data, connected through
    /// SqlExecuter as a caller connects, and short builders of query definitions.
    /// </summary>
    internal static class TestDatabase
    {
        /// <summary>
        /// Built once by the static initializer before MainFile is first read, so each test run
        /// starts from a freshly recreated queryengine-tests.db in the temp folder.
        /// </summary>
        public static readonly string MainFile = Create("queryengine-tests");

        /// <summary>
        /// Returns the full path, e.g. Create("x", "INSERT ...;") gives x.db in the temp folder
        /// with schema, test data and then the extra SQL applied, so extraSql can build on the
        /// shipped rows.
        /// </summary>
        public static string Create(string name, string extraSql = "")
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string file = Path.Combine(Path.GetTempPath(), name + ".db");
            // Deleting first keeps rows from an earlier run out of the new database.
            File.Delete(file);
            using (var connection = new SqliteConnection("Data Source=" + file))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                command.CommandText = File.ReadAllText(Path.Combine(folder, "Schema.sql"))
                    + File.ReadAllText(Path.Combine(folder, "TestData.sql")) + extraSql;
                // The three texts run as one script with nothing placed between them, so each file
                // must end its last statement with a semicolon.
                command.ExecuteNonQuery();
            }
            return file;
        }

        /// <summary>
        /// Connects to the main test database unless it is the current one, and sets the DBMS
        /// whose SQL the engine writes.
        /// </summary>
        public static void Use(DatabaseType dbms = DatabaseType.SQLite)
        {
            // Reconnecting only when the file differs keeps one connection across tests, and a
            // test that moved to another file is switched back here.
            if (SqlExecuter.Instance.ConnectionInfo == null || SqlExecuter.Instance.ConnectionInfo.DatabaseFile != MainFile)
            {
                SqlExecuter.Instance.Connect(new ConnectionInfo { DatabaseFile = MainFile, Plant = "7" });
            }
            // Set on every call, even without reconnecting, so a dialect chosen by one test does
            // not carry into the next test that uses the SQLite default.
            SqlExecuter.Instance.ConnectionInfo.DBMS = dbms;
        }

        public static QueryResult Generate(string xml, QueryMode mode = QueryMode.PreViewMode, DatabaseType dbms = DatabaseType.SQLite)
        {
            string error;
            // Overload for tests that ignore the engine's error message.
            return Generate(xml, out error, mode, dbms);
        }

        public static QueryResult Generate(string xml, out string error, QueryMode mode = QueryMode.PreViewMode, DatabaseType dbms = DatabaseType.SQLite)
        {
            Use(dbms);
            using (var engine = new SPQueryEngine())
            {
                var result = engine.GenerateQuery(new SPQueryObject { QueryDefinitionXml = xml }, mode);
                // Read before the using block disposes the engine.
                error = engine.LastErrorMessage;
                return result;
            }
        }

        /// <summary>
        /// Runs the SQL on the current connection; each row's values joined by '|'.
        /// </summary>
        public static List<string> Rows(string sql)
        {
            var rows = new List<string>();
            using (var command = SqlExecuter.Instance.Connection.CreateCommand())
            {
                command.CommandText = sql;
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // string.Join formats each value as text and a database NULL becomes
                        // empty, so a row (1, NULL, 'a') gives "1||a".
                        rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader[i])));
                    }
                }
            }
            return rows;
        }

        /// <summary>
        /// The SQL on one line, each run of white space one blank.
        /// </summary>
        public static string Flat(string sql)
        {
            // Example: "SELECT a\n  FROM t " becomes "SELECT a FROM t".
            return Regex.Replace(sql, @"\s+", " ").Trim();
        }

        public static void Execute(string sql)
        {
            using (var command = SqlExecuter.Instance.Connection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Default flag attributes for Item; pass another string to change any of them.
        /// </summary>
        public const string Flags = "ExcludeEmptyRows=\"False\" OrderByPKs=\"False\" OrderByPKDirection=\"1\"";

        /// <summary>
        /// Like the other builders, values are inserted without escaping, so they must already be
        /// valid XML attribute or element text.
        /// </summary>
        public static string Query(string items, string relations = "", string selectDistinct = "False", string expressions = "")
        {
            return "<Query SelectDistinct=\"" + selectDistinct + "\"><ItemTypes>" + items + "</ItemTypes><Relations>" + relations
                + "</Relations><Expressions>" + expressions + "</Expressions></Query>";
        }

        public static string Item(string uniqID, string itemID, string attributes, string flags = Flags, string name = "")
        {
            return "<ItemType UniqID=\"" + uniqID + "\" ItemID=\"" + itemID + "\" Name=\"" + name + "\" " + flags + ">" + attributes + "</ItemType>";
        }

        public static string Att(string id, int seq, string extra = "IsShow=\"True\"", string filter = "")
        {
            return "<Attribute ID=\"" + id + "\" Seq=\"" + seq + "\" " + extra + ">" + filter + "</Attribute>";
        }

        public static string Rel(string id, string source, string destination, string metod = "I")
        {
            return "<Relation ID=\"" + id + "\" Source_UniqID=\"" + source + "\" Destination_UniqID=\"" + destination + "\" Metod=\"" + metod + "\" />";
        }

        public static string FieldFilter(string op, string value, string logical = "And")
        {
            return "<FieldFilter IsCaseSensitive=\"False\" Operator=\"" + op + "\" Value=\"" + value + "\" LogicalOperator=\"" + logical + "\" />";
        }

        public static string Filter(string fieldFilters, string distinctValues = "")
        {
            // Values are split on commas with empty entries dropped: "A,,B" gives two
            // DistinctFilter elements, and "" leaves DistinctFilters empty.
            return "<Filter ColumnLogicalOperator=\"And\"><DistinctFilters>"
                + string.Concat(distinctValues.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(v => "<DistinctFilter Value=\"" + v + "\" />"))
                + "</DistinctFilters><FieldFilters>" + fieldFilters + "</FieldFilters></Filter>";
        }
    }
}
