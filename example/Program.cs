/*
 * Builds a fresh SQLite database from Schema.sql and Sample.sql in the program's folder, points
 * the shared SqlExecuter at it, and has SPQueryEngine turn the definition in Sample.xml into SQL
 * in preview mode. It prints that SQL and the result's columns in Sequence order. It then runs the
 * SQL on the SqlExecuter connection and prints a header and one pipe-separated line per row. It
 * returns 1 with the engine's LastErrorMessage when generation fails, and 0 otherwise.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using JALVAVEL.QueryEngine;
using Mono.Data.Sqlite;
using SP.QueryObject;
using Spi.Shared.DataConnection;

namespace JALVAVEL.QueryEngine.Example
{
    /// <summary>
    /// Makes a SQLite metadata database from the schema and a small sample, connects to it, writes
    /// the SQL of a sample query definition and runs it on the same database.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // The database file is the connection's setting; the first argument names another.
            string databaseFile = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "queryengine-sample.db");
            // Deleting first makes the scripts run on an empty file, so a second run does not hit
            // tables that already exist; File.Delete does nothing when the file is absent.
            File.Delete(databaseFile);
            // This connection only loads the scripts and is disposed before SqlExecuter opens its
            // own connection to the same file.
            using (var connection = new SqliteConnection("Data Source=" + databaseFile))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                // Joining the two scripts runs the schema's statements ahead of the sample inserts
                // in one ExecuteNonQuery call.
                command.CommandText = File.ReadAllText(Path.Combine(folder, "Schema.sql")) + File.ReadAllText(Path.Combine(folder, "Sample.sql"));
                command.ExecuteNonQuery();
            }

            // The engine works against this shared connection, and the rows printed below are read
            // through it too, so SQL and metadata come from the same file.
            SqlExecuter.Instance.Connect(new ConnectionInfo { DBMS = DatabaseType.SQLite, DatabaseFile = databaseFile });
            using (var engine = new SPQueryEngine())
            {
                var query = new SPQueryObject { QueryDefinitionXml = File.ReadAllText(Path.Combine(folder, "Sample.xml")) };
                QueryResult result = engine.GenerateQuery(query, QueryMode.PreViewMode);
                // A null result is how GenerateQuery reports a failure; the reason is then only in
                // LastErrorMessage.
                if (result == null)
                {
                    Console.WriteLine("Error: " + engine.LastErrorMessage);
                    return 1;
                }

                Console.WriteLine(result.SQL);
                Console.WriteLine("Columns:");
                // The dictionary's own order is not used; sorting by Sequence gives the column
                // order of the query, and columns with IsShow false are marked hidden.
                foreach (SPAttribut column in result.QueryStructureDic.Values.OrderBy(c => c.Sequence))
                {
                    Console.WriteLine("  {0} {1} ({2}, {3}{4})", column.Sequence, column.AliasUniqName, column.ITEMNAME,
                        column.AttributeType, column.IsShow ? "" : ", hidden");
                }

                Console.WriteLine("Rows:");
                // Runs the generated SQL on the connection that Connect opened, not on the loader
                // connection, which is already closed.
                using (var command = SqlExecuter.Instance.Connection.CreateCommand())
                {
                    command.CommandText = result.SQL;
                    using (IDataReader reader = command.ExecuteReader())
                    {
                        Console.WriteLine("  " + string.Join(" | ", Enumerable.Range(0, reader.FieldCount).Select(reader.GetName)));
                        while (reader.Read())
                        {
                            // Each value goes through string.Join's ToString, so a NULL column
                            // (DBNull) prints as an empty field.
                            Console.WriteLine("  " + string.Join(" | ", Enumerable.Range(0, reader.FieldCount).Select(i => reader[i])));
                        }
                    }
                }
            }
            return 0;
        }
    }
}
