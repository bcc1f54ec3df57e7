// Stand-in for System.Data.SqlClient.SqlDependency, OnChangeEventHandler and
// SqlNotificationEventArgs (SQL Server query notifications through Service Broker). MariaDB has no
// query notifications, so the dependency polls: when its command runs, the result is read once on a
// connection of its own, then read again every PollMilliseconds; the first time it differs,
// OnChange is raised once and the dependency ends, as a fired SQL Server notification does.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using MySqlConnector;

namespace System.Data.SqlClient
{
    public delegate void OnChangeEventHandler(object sender, SqlNotificationEventArgs e);

    public sealed class SqlNotificationEventArgs : EventArgs
    {
    }

    public sealed class SqlDependency
    {
        const int PollMilliseconds = 1000;
        static readonly object s_lock = new object();
        // Connection strings started, each with the dependencies waiting on it.
        static readonly Dictionary<string, List<SqlDependency>> s_dStarted = new Dictionary<string, List<SqlDependency>>();

        readonly SqlCommand m_objCommand;
        string m_strConnectionString;
        string m_strSnapshot;
        Timer m_objTimer;
        int m_iDone;

        public event OnChangeEventHandler OnChange;

        public SqlDependency(SqlCommand command)
        {
            m_objCommand = command;
            command.Notification = this;
        }

        public static bool Start(string connectionString)
        {
            lock (s_lock)
            {
                if (s_dStarted.ContainsKey(connectionString))
                    return false;
                s_dStarted.Add(connectionString, new List<SqlDependency>());
                return true;
            }
        }

        public static bool Stop(string connectionString)
        {
            List<SqlDependency> lstWaiting;
            lock (s_lock)
            {
                if (!s_dStarted.TryGetValue(connectionString, out lstWaiting))
                    return false;
                s_dStarted.Remove(connectionString);
            }
            foreach (SqlDependency objDep in lstWaiting)
                objDep.End();
            return true;
        }

        // Called by the command when it runs: takes the result it must change from and starts polling.
        internal void Register(SqlCommand command)
        {
            if (m_strConnectionString != null)
                return;
            string strConnection = command.Connection.ConnectionString;
            lock (s_lock)
            {
                List<SqlDependency> lstWaiting;
                if (!s_dStarted.TryGetValue(strConnection, out lstWaiting))
                    throw new InvalidOperationException("SqlDependency.Start() must be called for this connection string before a command with a dependency runs.");
                lstWaiting.Add(this);
            }
            m_strConnectionString = strConnection;
            m_strSnapshot = ReadResult();
            m_objTimer = new Timer(Poll, null, PollMilliseconds, Timeout.Infinite);
        }

        string ReadResult()
        {
            StringBuilder sbResult = new StringBuilder();
            using (MySqlConnection conn = new MySqlConnection(m_strConnectionString))
            {
                conn.Open();
                using (MySqlCommand cmd = m_objCommand.BuildCommand(conn))
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    do
                    {
                        sbResult.Append('\u001e');
                        while (reader.Read())
                        {
                            for (int i = 0; i < reader.FieldCount; i++)
                                sbResult.Append(Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture)).Append('\u001f');
                            sbResult.Append('\n');
                        }
                    } while (reader.NextResult());
                }
            }
            return sbResult.ToString();
        }

        void Poll(object state)
        {
            bool bChanged = false;
            try
            {
                bChanged = ReadResult() != m_strSnapshot;
            }
            catch (Exception eEx)
            {
                // The server could not be read this time; keep watching.
                Trace.TraceWarning("SqlDependency poll failed: " + eEx.Message);
            }
            if (!bChanged)
            {
                if (Volatile.Read(ref m_iDone) == 0)
                    m_objTimer.Change(PollMilliseconds, Timeout.Infinite);
                return;
            }
            if (!End())
                return;
            try
            {
                OnChangeEventHandler handler = OnChange;
                if (handler != null)
                    handler(this, new SqlNotificationEventArgs());
            }
            catch (Exception eEx)
            {
                // The handler runs on a pool thread; its failure ends the watch, not the process.
                Trace.TraceError("SqlDependency OnChange handler failed: " + eEx);
            }
        }

        // Stops polling; true only for the call that ended it.
        bool End()
        {
            if (Interlocked.Exchange(ref m_iDone, 1) != 0)
                return false;
            if (m_objTimer != null)
                m_objTimer.Dispose();
            lock (s_lock)
            {
                List<SqlDependency> lstWaiting;
                if (m_strConnectionString != null && s_dStarted.TryGetValue(m_strConnectionString, out lstWaiting))
                    lstWaiting.Remove(this);
            }
            return true;
        }
    }
}
