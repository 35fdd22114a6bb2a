// Stand-in for the Access database engine's OLE DB provider (ACE/Jet), a Windows COM component
// that Mono lacks. Only the members that CustomerService calls; the work is handed to SQLite
// through Mono.Data.Sqlite, on the file that the connection string's Data Source names.
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
    public class OleDbConnection : IDisposable
    {
        internal SqliteConnection Connection;

        public OleDbConnection(string connectionString)
        {
            //Provider and the rest are not read
            var Builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            Connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = (string)Builder["Data Source"] }.ConnectionString);
        }

        public ConnectionState State
        {
            get { return Connection.State; }
        }

        public void Open()
        {
            Connection.Open();
        }

        public void Close()
        {
            Connection.Close();
        }

        public void Dispose()
        {
            Connection.Dispose();
        }

        //as Access answers "Tables": its tables and saved queries (views), the name in the third column
        public DataTable GetSchema(string collectionName)
        {
            DataTable Tables = new DataTable(collectionName);
            new SqliteDataAdapter("SELECT NULL AS TABLE_CATALOG, NULL AS TABLE_SCHEMA, name AS TABLE_NAME, upper(type) AS TABLE_TYPE FROM sqlite_master WHERE type IN ('table', 'view')", Connection).Fill(Tables);
            return Tables;
        }
    }

    public class OleDbCommand
    {
        internal SqliteCommand Command;

        public OleDbCommand(string cmdText, OleDbConnection connection)
        {
            //Access SQL that SQLite lacks: SELECT TOP n ... runs as SELECT ... LIMIT n
            cmdText = Regex.Replace(cmdText, @"^\s*SELECT\s+TOP\s+(\d+)\s+(.*)$", "SELECT $2 LIMIT $1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            Command = new SqliteCommand(cmdText, connection.Connection);
            Parameters = new OleDbParameterCollection { Command = Command };
        }

        public OleDbParameterCollection Parameters { get; private set; }

        public int ExecuteNonQuery()
        {
            return Command.ExecuteNonQuery();
        }

        public object ExecuteScalar()
        {
            return Command.ExecuteScalar();
        }
    }

    public class OleDbParameterCollection
    {
        internal SqliteCommand Command;

        //OLE DB binds each ? to the values in the order they were added, whatever their names
        public void AddWithValue(string parameterName, object value)
        {
            Command.Parameters.Add(new SqliteParameter { Value = value });
        }
    }

    //DbDataAdapter's Fill opens a closed connection and closes it again
    public class OleDbDataAdapter : DbDataAdapter
    {
        public OleDbDataAdapter(string selectCommandText, OleDbConnection selectConnection)
        {
            SelectCommand = new OleDbCommand(selectCommandText, selectConnection).Command;
        }
    }
}
