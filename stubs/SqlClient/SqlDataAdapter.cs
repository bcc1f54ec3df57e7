// Stand-in for System.Data.SqlClient.SqlDataAdapter (SQL Server client): fills a DataTable through
// MySqlConnector's adapter from the MariaDB command the SqlCommand stand-in builds.
using System;
using MySqlConnector;

namespace System.Data.SqlClient
{
    public sealed class SqlDataAdapter
    {
        public SqlDataAdapter()
        {
        }

        public SqlDataAdapter(SqlCommand selectCommand)
        {
            SelectCommand = selectCommand;
        }

        public SqlCommand SelectCommand { get; set; }

        public int Fill(DataTable dataTable)
        {
            using (MySqlCommand cmd = SelectCommand.Build(SelectCommand.Connection.Inner))
            using (MySqlDataAdapter objAdapter = new MySqlDataAdapter(cmd))
                return objAdapter.Fill(dataTable);
        }
    }
}
