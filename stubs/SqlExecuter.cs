// Stand-in for the product's connection manager, which this repository lacks. It opens one SQLite
// database (Mono.Data.Sqlite); the DBMS of the connection info only tells the engine which SQL
// dialect to write.
using System;
using System.Data;
using Mono.Data.Sqlite;

namespace Spi.Shared.DataConnection
{
    public enum DatabaseType
    {
        SQLServer,
        OLEDB,
        Oracle,
        SAPDB,
        SQLite,
        MySQL
    }

    public class ConnectionInfo
    {
        public ConnectionInfo()
        {
            DBMS = DatabaseType.SQLite;
            Plant = string.Empty;
            Area = string.Empty;
            Unit = string.Empty;
        }

        public DatabaseType DBMS { get; set; }
        public string Plant { get; set; }
        public string Area { get; set; }
        public string Unit { get; set; }

        /// <summary>
        /// The SQLite file that holds the metadata tables.
        /// </summary>
        public string DatabaseFile { get; set; }
    }

    public class SqlExecuter
    {
        private static readonly SqlExecuter _instance = new SqlExecuter();

        public static SqlExecuter Instance
        {
            get { return _instance; }
        }

        public event Action ConnectionChanged;

        public ConnectionInfo ConnectionInfo { get; private set; }

        public IDbConnection Connection { get; private set; }

        public bool Connected
        {
            get { return Connection != null && Connection.State == ConnectionState.Open; }
        }

        /// <summary>
        /// Opens the database named by the connection info, closing any earlier one, and raises
        /// ConnectionChanged.
        /// </summary>
        public void Connect(ConnectionInfo connectionInfo)
        {
            var connection = new SqliteConnection("Data Source=" + connectionInfo.DatabaseFile);
            connection.Open();
            if (Connection != null)
            {
                Connection.Dispose();
            }
            Connection = connection;
            ConnectionInfo = connectionInfo;
            if (ConnectionChanged != null)
            {
                ConnectionChanged();
            }
        }
    }
}
