using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Runtime.Serialization;
using System.Threading;
using SELSARIO.MailSignatureEnumerations;

namespace SELSARIO.MailSignature
{
    /// <summary>
    /// The licence keys of this installation and this server's status record.
    /// The keys are read from the LicenceKeys table. A key is accepted only once its issuer's
    /// signature over it is verified, and this project holds no material to verify one, so every
    /// key is refused: the licence is never OK and HasLicenceExpired is always true (fail closed).
    /// The server status writes go to the ServerStatus table, one row per licensed server name.
    /// </summary>
    [Serializable]
    public class Licences : ISerializable
    {
        private static readonly log4net.ILog m_log = log4net.LogManager.GetLogger(typeof(Licences));
        List<string> m_lstKeys = new List<string>();
        LICENCE_STATUS m_eStatus = LICENCE_STATUS.STATUS_LICENCEERROR;
        [NonSerialized]
        DirectoryFunctions m_objDirectory;
        [NonSerialized]
        int m_iExpiredRaised;

        public event ExpiredLicenceEventHandler OnExpired;

        public Licences(DirectoryFunctions objDirectory)
        {
            m_objDirectory = objDirectory;
        }

        /// <summary>
        /// Only the keys travel; the status is worked out again from them, so a stored status
        /// can never make a licence valid.
        /// </summary>
        public Licences(SerializationInfo info, StreamingContext ctxt)
        {
            m_lstKeys = (List<string>)info.GetValue("m_lstKeys", typeof(List<string>)) ?? new List<string>();
            m_eStatus = VerifyKeys(m_lstKeys);
        }

        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            info.AddValue("m_lstKeys", m_lstKeys);
        }

        /// <summary>
        /// Reads the keys and checks them. Any failure, including a database error, is a refusal.
        /// </summary>
        public LICENCE_STATUS LoadLicenceKeys(SqlConnection conn)
        {
            List<string> lstKeys = new List<string>();
            try
            {
                DataTable objTable = new DataTable();
                SqlDataAdapter objAdaptor = new SqlDataAdapter(new SqlCommand("select LicenceKey from LicenceKeys", conn));
                objAdaptor.Fill(objTable);
                foreach (DataRow objRow in objTable.Rows)
                {
                    if (objRow["LicenceKey"] != DBNull.Value)
                        lstKeys.Add(objRow["LicenceKey"].ToString().Trim());
                }
                m_lstKeys = lstKeys;
                m_eStatus = VerifyKeys(m_lstKeys);
            }
            catch (Exception eEx)
            {
                m_log.Fatal("LoadLicenceKeys:" + eEx.Message);
                m_eStatus = LICENCE_STATUS.STATUS_LICENCEERROR;
            }
            m_log.Info("LoadLicenceKeys:keys:" + m_lstKeys.Count + " status:" + m_eStatus);
            return m_eStatus;
        }

        /// <summary>
        /// No key: invalid key. A key: its signature cannot be verified without the issuer's
        /// material, which this project does not hold, so it is refused as an invalid certificate.
        /// </summary>
        static LICENCE_STATUS VerifyKeys(List<string> lstKeys)
        {
            if (lstKeys.Count == 0 || lstKeys.TrueForAll(string.IsNullOrEmpty))
                return LICENCE_STATUS.STATUS_INVALIDKEY;
            return LICENCE_STATUS.STATUS_INVALIDCERT;
        }

        /// <summary>
        /// True unless a verified licence is loaded. The first time it answers true, OnExpired is
        /// raised (once per object).
        /// </summary>
        public bool HasLicenceExpired()
        {
            if (m_eStatus == LICENCE_STATUS.STATUS_LICENCEOK)
                return false;
            if (Interlocked.Exchange(ref m_iExpiredRaised, 1) == 0)
            {
                ExpiredLicenceEventHandler handler = OnExpired;
                if (handler != null)
                    handler();
            }
            return true;
        }

        public void PopulateLicenceDocumentInDatabase(SqlConnection conn, int iInstanceID, SERVER_STATUS eStatus, long iCacheID)
        {
            WriteServerRecord(conn, "InstanceID = @InstanceID, Status = @Status, CacheID = @CacheID",
                new SqlParameter("@InstanceID", iInstanceID), new SqlParameter("@Status", (int)eStatus), new SqlParameter("@CacheID", iCacheID));
        }

        public void SetExpiredLicence(SqlConnection conn)
        {
            WriteServerRecord(conn, "LicenceExpired = 1");
        }

        public void SetServerDown(SqlConnection conn)
        {
            WriteServerRecord(conn, "Status = @Status", new SqlParameter("@Status", (int)SERVER_STATUS.STATUS_DOWN));
        }

        public void SetUserCount(SqlConnection conn, int iCount)
        {
            WriteServerRecord(conn, "UserCount = @UserCount", new SqlParameter("@UserCount", iCount));
        }

        /// <summary>
        /// Creates this server's row if it is missing, then sets the given columns and the time.
        /// </summary>
        void WriteServerRecord(SqlConnection conn, string strSet, params SqlParameter[] aParams)
        {
            // A directory that names no server (none attached, or read back without one) records
            // the machine name.
            string strServer = (m_objDirectory != null) ? m_objDirectory.GetLicComputerName() : null;
            if (string.IsNullOrEmpty(strServer))
                strServer = Environment.MachineName;

            SqlCommand cmd = new SqlCommand("update ServerStatus set " + strSet + ", LastUpdate = CURRENT_TIMESTAMP where ServerName = @ServerName", conn);
            cmd.Parameters.AddWithValue("@ServerName", strServer);
            foreach (SqlParameter objParam in aParams)
                cmd.Parameters.Add(objParam);
            if (cmd.ExecuteNonQuery() == 0)
            {
                SqlCommand cmdInsert = new SqlCommand("insert into ServerStatus (ServerName) values (@ServerName)", conn);
                cmdInsert.Parameters.AddWithValue("@ServerName", strServer);
                cmdInsert.ExecuteNonQuery();
                cmd.ExecuteNonQuery();
            }
            m_log.Debug("WriteServerRecord:" + strServer + ":" + strSet);
        }
    }
}
