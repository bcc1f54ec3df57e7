// Stand-in for System.Data.SqlClient.SqlConnection (SQL Server client), which cannot be used here:
// the connection is a MySqlConnector connection to MariaDB, the database that stands in for SQL Server.
// The connection string is MySqlConnector's (Server=...;Database=...;User ID=...;Password=...).
using System;
using MySqlConnector;

namespace System.Data.SqlClient
{
    public sealed class SqlConnection : IDisposable
    {
        readonly string m_strConnectionString;
        readonly MySqlConnection m_objConnection;

        public SqlConnection(string connectionString)
        {
            m_strConnectionString = connectionString;
            m_objConnection = new MySqlConnection(connectionString);
        }

        public string Database
        {
            get { return m_objConnection.Database; }
        }

        // The string as given: MySqlConnection drops the password from its own copy once open,
        // and SqlDependency needs it to open its polling connections.
        internal string ConnectionString
        {
            get { return m_strConnectionString; }
        }

        internal MySqlConnection Inner
        {
            get { return m_objConnection; }
        }

        public void Open()
        {
            m_objConnection.Open();
        }

        public void Close()
        {
            m_objConnection.Close();
        }

        public void Dispose()
        {
            m_objConnection.Dispose();
        }
    }
}
