// Stand-in for System.Data.SqlClient.SqlCommand, SqlParameter, SqlParameterCollection and
// SqlDataReader (SQL Server client): the work is handed to MySqlConnector against MariaDB.
// Stored procedures run as stored procedures (CALL), "@name" parameters bind by name (to the
// procedure parameter "name"). The T-SQL schema prefix "dbo." has no meaning in MariaDB (it would
// name a database), so it is dropped from the text when the command runs; the caller's text is
// not changed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace System.Data.SqlClient
{
    public sealed class SqlCommand : IDisposable
    {
        static readonly Regex s_rxSchema = new Regex(@"(?<![\w.])\[?dbo\]?\.", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        readonly SqlParameterCollection m_objParameters = new SqlParameterCollection();

        public SqlCommand()
        {
            CommandType = CommandType.Text;
        }

        public SqlCommand(string cmdText, SqlConnection connection) : this()
        {
            CommandText = cmdText;
            Connection = connection;
        }

        public string CommandText { get; set; }
        public CommandType CommandType { get; set; }
        public SqlConnection Connection { get; set; }

        public SqlParameterCollection Parameters
        {
            get { return m_objParameters; }
        }

        // Set by the SqlDependency made over this command; registered when the command runs.
        internal SqlDependency Notification { get; set; }

        public int ExecuteNonQuery()
        {
            using (MySqlCommand cmd = Build(Connection.Inner))
                return cmd.ExecuteNonQuery();
        }

        public object ExecuteScalar()
        {
            using (MySqlCommand cmd = Build(Connection.Inner))
                return cmd.ExecuteScalar();
        }

        public SqlDataReader ExecuteReader()
        {
            MySqlCommand cmd = Build(Connection.Inner);
            return new SqlDataReader(cmd, cmd.ExecuteReader());
        }

        // A MariaDB command for this one run, on the given connection.
        internal MySqlCommand Build(MySqlConnection connection)
        {
            if (Notification != null)
                Notification.Register(this);
            return BuildCommand(connection);
        }

        internal MySqlCommand BuildCommand(MySqlConnection connection)
        {
            MySqlCommand cmd = new MySqlCommand(s_rxSchema.Replace(CommandText ?? "", ""), connection);
            cmd.CommandType = CommandType;
            foreach (SqlParameter objParam in m_objParameters)
                cmd.Parameters.AddWithValue(objParam.ParameterName, objParam.Value ?? DBNull.Value);
            return cmd;
        }

        public void Dispose()
        {
        }
    }

    public sealed class SqlParameter
    {
        public SqlParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public string ParameterName { get; set; }
        public object Value { get; set; }
    }

    public sealed class SqlParameterCollection : IEnumerable<SqlParameter>
    {
        readonly List<SqlParameter> m_lstParameters = new List<SqlParameter>();

        public SqlParameter Add(SqlParameter value)
        {
            m_lstParameters.Add(value);
            return value;
        }

        public SqlParameter AddWithValue(string parameterName, object value)
        {
            return Add(new SqlParameter(parameterName, value));
        }

        public IEnumerator<SqlParameter> GetEnumerator()
        {
            return m_lstParameters.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class SqlDataReader : IDisposable
    {
        readonly MySqlCommand m_objCommand;
        readonly MySqlDataReader m_objReader;

        internal SqlDataReader(MySqlCommand command, MySqlDataReader reader)
        {
            m_objCommand = command;
            m_objReader = reader;
        }

        public void Dispose()
        {
            m_objReader.Dispose();
            m_objCommand.Dispose();
        }
    }
}
