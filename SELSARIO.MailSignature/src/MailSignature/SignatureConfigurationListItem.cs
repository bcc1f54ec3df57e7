/*
 * Holds one customer's signature settings and the configuration cache loaded for them, and keeps
 * that cache current. InitCache may first start SQL Server query notifications; then
 * InitCacheInternal builds a new cache from SQL Server and swaps it in only if the load succeeds.
 * Each notification runs OnDependencyChange, which reloads and registers again, and
 * OnTenantChanged reloads on demand. After each successful load, and after a single-mode item is
 * deserialized, licence expiry on the cache is routed to OnLicenceExpired, which reports the
 * status to SQL Server. Custom serialization stores most settings plus the cache, and the
 * deserialization constructor links every configuration back to its cache.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using log4net;

using SELSARIO.MailSignatureConfig;
using SELSARIO.MailSignatureEnumerations;
using System.Data.SqlClient;

namespace SELSARIO.MailSignature
{
    [Serializable()]
    public class SignatureConfigurationListItem : ISerializable
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(SignatureConfigurationListItem));

        private string m_strCustomerName;

        private string m_strConectionString;

        /// <summary>
        /// InitCacheInternal replaces this only when a load succeeds, so a failed load leaves the
        /// previous cache here.
        /// </summary>
        private SignatureConfigurationCache m_objSigCache;

        /// <summary>
        /// Set true by a successful load and false by a failed one. A new item starts false; a
        /// copied or deserialized item takes the stored value.
        /// </summary>
        private bool m_bValid;

        /// <summary>
        /// Last cache ID recorded per server name. It is neither copied nor serialized, so it
        /// starts empty in every new, copied or deserialized item.
        /// </summary>
        private Dictionary<string, long> m_dLastWrittenCacheID = new Dictionary<string, long>();

        private SOURCE_DIRECTORY m_eDirectory;

        private CHANGE_MONITOR_TYPE m_eMonitor;

        private string m_strDomain;

        private string m_strDomainUser;
        private string m_strDomainKey;
        private string m_strRelayHost;
        /// <summary>
        /// Chooses which SignatureConfigurationCache constructor InitCacheInternal uses, and
        /// whether OnDeserializedMethod initialises the directory. SimpleCopy keeps this value, but
        /// the copy constructor always sets multi mode.
        /// </summary>
        private bool m_bSingle;
        private bool m_bSqlDepInit;
        private Int32 m_iCustomerID;
        private CUSTOMER_STATUS m_tCustomerStatus;
        private DIRECTORYCACHE_TYPE m_tDirectoryCacheType;
        private GRAPH_CLIENTTYPE m_tGraphClientType;
        /// <summary>
        /// Passed to each new cache before it loads. It is not part of serialization, so a
        /// deserialized item has it false.
        /// </summary>
        private bool m_bDropDisabledUsers;



        /// <summary>
        /// Copies settings only, DropDisabledUsers included: the result has no cache loaded and is
        /// not valid.
        /// </summary>
        public SignatureConfigurationListItem SimpleCopy()
        {
            SignatureConfigurationListItem objNew = new SignatureConfigurationListItem(m_bSingle);
            objNew.CustomerID = this.CustomerID;
            objNew.CustomerName = this.CustomerName;
            objNew.ConnectionString = this.ConnectionString;
            objNew.MonitorType = this.MonitorType;
            objNew.DirectoryType = this.DirectoryType;
            objNew.Domain = this.Domain;
            objNew.DomainUser = this.DomainUser;
            objNew.DomainKey = this.DomainKey;
            objNew.RelayHost = this.RelayHost;
            objNew.CustomerStatus = this.CustomerStatus;
            objNew.DirectoryCacheType = this.DirectoryCacheType;
            objNew.GraphClientType = this.GraphClientType;
            objNew.DropDisabledUsers = this.DropDisabledUsers;
            return objNew;
        }

        /// <summary>
        /// Copies every setting plus validity, forces multi mode, and builds a new
        /// SignatureConfigurationCache from the original's cache. The per-server cache IDs are not
        /// carried over.
        /// </summary>
        public SignatureConfigurationListItem(SignatureConfigurationListItem objOrig)
        {
            m_strCustomerName = objOrig.CustomerName;
            m_strConectionString = objOrig.ConnectionString;
            m_bValid = objOrig.IsValid;
            m_eDirectory = objOrig.DirectoryType;
            m_eMonitor = objOrig.MonitorType;
            m_strDomain = objOrig.Domain;
            m_strDomainUser = objOrig.DomainUser;
            m_strDomainKey = objOrig.DomainKey;
            m_strRelayHost = objOrig.RelayHost;
            m_bSingle = false;
            m_bSqlDepInit = false;
            m_iCustomerID = objOrig.CustomerID;
            m_tCustomerStatus = objOrig.CustomerStatus;
            m_tDirectoryCacheType = objOrig.DirectoryCacheType;
            m_tGraphClientType = objOrig.GraphClientType;
            m_bDropDisabledUsers = objOrig.DropDisabledUsers;
            m_objSigCache = new SignatureConfigurationCache(objOrig.SignatureConfigObject);
        }

        public SignatureConfigurationListItem SimpleClone()
        {
            return new SignatureConfigurationListItem(this);
        }

        /// <summary>
        /// Reads a field that older serialized data may lack. Any exception from GetValue or the
        /// cast is logged as a warning and tDefault is returned; for example, data without
        /// m_tGraphClientType yields GRAPH_CLIENTTYPE_OLD.
        /// </summary>
        public T GetValueWithCheck<T>(SerializationInfo info, string strField, T tDefault)
        {
            T tRet;
            try
            {
                tRet = (T)info.GetValue(strField, typeof(T));
            }
            catch (System.Exception eEx)
            {
                m_log.Warn("GetValueWithCheck:Exception getting field:" + strField + ":" + eEx.Message);
                return tDefault;
            }
            return tRet;
        }
        /// <summary>
        /// Every field except the graph client type is required, and a missing one throws. The
        /// directory type is not read back but set to Graph API whatever was stored, and
        /// DropDisabledUsers stays false.
        /// </summary>
        public SignatureConfigurationListItem(SerializationInfo info, StreamingContext ctxt)
        {

            m_strCustomerName = (String)info.GetValue("m_strCustomerName", typeof(string));
            m_strConectionString = (String)info.GetValue("m_strConectionString", typeof(string));

            m_objSigCache = (SignatureConfigurationCache)info.GetValue("m_objSigCache", typeof(SignatureConfigurationCache));

            m_bValid = (bool)info.GetValue("m_bValid", typeof(bool));
            m_eDirectory = SOURCE_DIRECTORY.SOURCE_DIRECTORY_GRAPHAPI;
            m_eMonitor = (CHANGE_MONITOR_TYPE)info.GetValue("m_eMonitor", typeof(CHANGE_MONITOR_TYPE));
            m_strDomain = (String)info.GetValue("m_strDomain", typeof(string));
            m_strDomainUser = (String)info.GetValue("m_strDomainUser", typeof(string));
            m_strDomainKey = (String)info.GetValue("m_strDomainKey", typeof(string));
            m_strRelayHost = (String)info.GetValue("m_strRelayHost", typeof(string));
            m_bSingle = (bool)info.GetValue("m_bSingle", typeof(bool));
            m_iCustomerID = (Int32)info.GetValue("m_iCustomerID", typeof(Int32));
            m_tCustomerStatus = (CUSTOMER_STATUS)info.GetValue("m_tCustomerStatus", typeof(CUSTOMER_STATUS));
            m_tDirectoryCacheType = (DIRECTORYCACHE_TYPE)info.GetValue("m_tDirectoryCacheType", typeof(DIRECTORYCACHE_TYPE));
            m_tGraphClientType = GetValueWithCheck<GRAPH_CLIENTTYPE>(info, "m_tGraphClientType", GRAPH_CLIENTTYPE.GRAPH_CLIENTTYPE_OLD);


            // Needs m_objSigCache to be read first, because it walks that cache's configuration
            // list.
            DeserialiseJSONInit();
        }

        /// <summary>
        /// Writes every setting except DropDisabledUsers. The per-server cache IDs are not written
        /// either.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            info.AddValue("m_strCustomerName", m_strCustomerName, typeof(string));
            info.AddValue("m_strConectionString", m_strConectionString, typeof(string));
            info.AddValue("m_objSigCache", m_objSigCache, typeof(SignatureConfigurationCache));

            info.AddValue("m_bValid", m_bValid, typeof(bool));
            info.AddValue("m_eDirectory", m_eDirectory, typeof(SOURCE_DIRECTORY));
            info.AddValue("m_eMonitor", m_eMonitor, typeof(CHANGE_MONITOR_TYPE));
            info.AddValue("m_strDomain", m_strDomain, typeof(string));
            info.AddValue("m_strDomainUser", m_strDomainUser, typeof(string));
            info.AddValue("m_strDomainKey", m_strDomainKey, typeof(string));
            info.AddValue("m_strRelayHost", m_strRelayHost, typeof(string));
            info.AddValue("m_bSingle", m_bSingle, typeof(bool));
            info.AddValue("m_iCustomerID", m_iCustomerID, typeof(Int32));
            info.AddValue("m_tCustomerStatus", m_tCustomerStatus, typeof(CUSTOMER_STATUS));
            info.AddValue("m_tDirectoryCacheType", m_tDirectoryCacheType, typeof(DIRECTORYCACHE_TYPE));
            info.AddValue("m_tGraphClientType", m_tGraphClientType, typeof(GRAPH_CLIENTTYPE));
        }

        /// <summary>
        /// Creates an empty, invalid item. The cache stays null until InitCacheInternal succeeds,
        /// and until then AcceptedDomains returns null.
        /// </summary>
        public SignatureConfigurationListItem(bool bSingle)
        {

            m_log.Debug("SignatureConfigurationListItem:Init");
            m_bValid = false;
            m_bSingle = bSingle;
        }

        ~SignatureConfigurationListItem()
        {
            m_log.Debug("~SignatureConfigurationListItem-Star");
            // Stops the SQL notification listener only when m_bSqlDepInit is set.
            if (m_bSqlDepInit == true)
            {
                m_log.Debug("~SignatureConfigurationListItem-Stopping SQLDependacy");
                SqlDependency.Stop(XMLConfig.GetConnectionString());
                m_log.Debug("~SignatureConfigurationListItem-Stopped SQLDependacy");
            }
            m_log.Debug("~SignatureConfigurationListItem-End");
        }

        /// <summary>
        /// Points each configuration in the cache back at this item's cache, so configurations
        /// restored from serialized data refer to the cache instance that holds them.
        /// </summary>
        public void DeserialiseJSONInit()
        {
            foreach (SignatureConfiguration objCon in m_objSigCache.SignataureConfigurationList)
            {
                objCon.SignatureConfigurationCache = m_objSigCache;
            }

        }

        /// <summary>
        /// Returns -1 for a server with no recorded ID.
        /// </summary>
        public long GetLastSetCacheID(string strServer)
        {
            if (m_dLastWrittenCacheID.ContainsKey(strServer))
            {
                return m_dLastWrittenCacheID[strServer];
            }
            return -1;
        }

        /// <summary>
        /// Adds or overwrites the ID for the server. The dictionary uses its default comparer, so
        /// server names that differ by case are kept as separate entries.
        /// </summary>
        public void SetLastSetCacheID(string strServer, long lID)
        {
            if (m_dLastWrittenCacheID.ContainsKey(strServer))
            {
                m_dLastWrittenCacheID[strServer] = lID;
            }
            else
            {
                m_dLastWrittenCacheID.Add(strServer, lID);
            }
        }

        /// <summary>
        /// Opens a new connection on the customer's connection string and writes a licence document
        /// with status up and the given cache ID. Returns true on success; any failure is logged as
        /// fatal and returns false.
        /// </summary>
        public bool UpdateServerLog(string strRelayHost, Int64 iCacheID)
        {
            bool bRet = false;
            SqlConnection objSQLConnection = null;

            objSQLConnection = new SqlConnection(m_strConectionString);

            try
            {
                objSQLConnection.Open();

                m_objSigCache.SignataureLicences.PopulateLicenceDocumentInDatabase(objSQLConnection, 12345, SERVER_STATUS.STATUS_UP, iCacheID);

                objSQLConnection.Close();
                return true;
            }
            catch (Exception eEx)
            {
                m_log.Fatal("LoadConfigurationFromSQLServer:" + eEx.Message);
                m_log.Fatal(eEx.StackTrace.ToString());
                if (objSQLConnection != null)
                {
                    objSQLConnection.Close();
                }
            }
            return bRet;
        }


        /// <summary>
        /// Starts notifications only for the SQL broker monitor type. A failure there only logs a
        /// warning, so the cache still loads without change watching. An exception from the load
        /// itself is logged, with its inner exception, and returns false.
        /// </summary>
        public bool InitCache(bool bUpdateServer)
        {
            try
            {
                if (m_eMonitor == CHANGE_MONITOR_TYPE.CHANGE_MONITOR_TYPE_SQLBROKER)
                {
                    m_log.Debug("InitCache-Starting SQLDependacy");
                    // SqlDependency.Start must run on this connection string before any command
                    // with a SqlDependency executes, so it comes before StartCheckForCacheUpdates.
                    SqlDependency.Start(m_strConectionString);
                    m_bSqlDepInit = false;
                    m_log.Debug("InitCache-Started SQLDependacy");
                    StartCheckForCacheUpdates();
                    m_log.Debug("InitCache-Started Checking");
                }
            }
            catch (System.Exception eExSq)
            {
                m_log.Warn("InitCache-Failed to start SQL Dependency/FileWatcher  - cache updated will not take place");
                m_log.Warn(eExSq.Message);
                m_log.Warn(eExSq.StackTrace);
            }
            bool bRet;
            try
            {
                bRet = InitCacheInternal(bUpdateServer);

            }
            catch (System.Exception eEx)
            {
                bRet = false;
                m_log.Warn("InitCache-Failed InitCacheInternal: unable to process for customer:" + m_strCustomerName);
                m_log.Warn(eEx.Message);
                m_log.Warn(eEx.StackTrace);
                if (eEx.InnerException != null)
                {
                    m_log.Error("INNER:" + eEx.InnerException.Message);
                    m_log.Error("INNER:" + eEx.InnerException.StackTrace);
                }
            }

            return bRet;
        }

        /// <summary>
        /// Reloads with the server update turned on and logs failures instead of throwing. A load
        /// that returns false marks the item invalid; a load that throws leaves both the cache and
        /// the validity unchanged.
        /// </summary>
        public void OnTenantChanged()
        {
            m_log.Info("Change in Tenant fileinfo-Reloading Signature Configuration cache:" + m_strDomain);
            m_log.Debug("OnTenantChanged-Start");
            try
            {
                InitCacheInternal(true);
            }
            catch (System.Exception eEx)
            {
                m_log.Warn("OnTenantChanged:InitCache-Failed InitCacheInternal: unable to process for customer:" + m_strCustomerName);
                m_log.Warn(eEx.Message);
                m_log.Warn(eEx.StackTrace);
            }
            m_log.Debug("OnTenantChanged-End");
        }


        /// <summary>
        /// Only single-mode items get their directory initialised and their licence expiry hooked.
        /// Multi-mode items return before subscribing, so they are not hooked until a later load
        /// succeeds.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            m_log.Debug("InitCacheInternal:OnDeserialized");
            if (m_bSingle == true)
            {
                m_log.Debug("InitCacheInternal:Single Object");
                m_objSigCache.InitDirectory(m_eDirectory);
            }
            else
            {
                m_log.Debug("InitCacheInternal:Multi Object");
                return;
            }
            m_objSigCache.SignataureLicences.OnExpired += new ExpiredLicenceEventHandler(this.OnLicenceExpired);
        }

        /// <summary>
        /// Builds a fresh cache, using the directory type alone in single mode, or the domain
        /// credentials plus cache and client types in multi mode, then loads it from SQL Server.
        /// Only on success does it replace m_objSigCache, mark the item valid and hook licence
        /// expiry on the new cache. On failure the old cache stays but IsValid becomes false.
        /// Exceptions from building or loading pass to the caller.
        /// </summary>
        private bool InitCacheInternal(bool bUpdateServer)
        {
            bool bRet;
            SignatureConfigurationCache objTempSigCache = null;

            m_log.Debug("InitCacheInternal:Start");
            if (m_bSingle == true)
            {
                m_log.Debug("InitCacheInternal:Single Object");
                objTempSigCache = new SignatureConfigurationCache(m_eDirectory);
            }
            else
            {
                m_log.Debug("InitCacheInternal:Multi Object");
                objTempSigCache = new SignatureConfigurationCache(m_eDirectory, m_strDomain, m_strDomainUser, m_strDomainKey, m_tDirectoryCacheType, m_tGraphClientType);
            }
            objTempSigCache.DropDisabledUsers = m_bDropDisabledUsers;
            bRet = objTempSigCache.LoadConfigurationFromSQLServer(bUpdateServer, m_strConectionString);
            if (bRet == true)
            {
                m_objSigCache = objTempSigCache;
                m_log.Debug("InitCacheInternal:Loaded Cache for:" + m_strCustomerName);
                m_bValid = true;
                m_objSigCache.SignataureLicences.OnExpired += new ExpiredLicenceEventHandler(this.OnLicenceExpired);

                // force list to load
                SignatureConfigurationList.OnSQLChange(null);
            }
            else
            {
                m_log.Fatal("InitCacheInternal:Failecd to loade customer:" + m_strCustomerName);
                m_bValid = false;
            }
            m_log.Debug("InitCacheInternal:End:" + bRet.ToString());
            return bRet;

        }

        /// <summary>
        /// Raised by the cache's licence object. It reports the expiry to SQL Server through
        /// whichever cache is current when it runs.
        /// </summary>
        private void OnLicenceExpired()
        {
            m_log.Info("Licence Expired event called. Setting status on SQL Server");
            m_log.Debug("OnLicenceExpired-Start");
            m_objSigCache.ServerSQLUpdate(SERVER_SQLUPDATE.LICENCE_EXPIRED, m_strConectionString);
            m_log.Debug("OnLicenceExpired-End");
        }

        /// <summary>
        /// The query result is thrown away; executing it is what registers the notification. The
        /// connection is closed after that, and Open throws to the caller on failure.
        /// </summary>
        private void StartCheckForCacheUpdates()
        {
            SqlConnection objSQLConnection = null;

            m_log.Debug("StartCheckForCacheUpdates-Start");
            objSQLConnection = new SqlConnection(m_strConectionString);

            objSQLConnection.Open();
            m_log.Debug("StartCheckForCacheUpdates-Connection opened");

            // Create a new SqlCommand object.
            using (SqlCommand command = new SqlCommand(
                  "SELECT ChangeID FROM dbo.SignatureChanges",

                  objSQLConnection))
            {
                // Create a dependency connection.
                SqlDependency dependency = new SqlDependency(command);

                // Subscribe to the SqlDependency event.
                dependency.OnChange += new OnChangeEventHandler(OnDependencyChange);
                // The handler is attached before ExecuteReader below, which is when the
                // subscription is sent to the server. The query names its column and uses a
                // two-part table name, the form that SQL Server query notifications accept.
                m_log.Info("StartCheckForCacheUpdates-registered for:" + objSQLConnection.Database.ToString());

                // Execute the command.
                using (SqlDataReader reader = command.ExecuteReader())
                {
                }
            }
            objSQLConnection.Close();
            m_log.Debug("StartCheckForCacheUpdates-End");
        }

        // Handler method
        private void OnDependencyChange(object sender,
           SqlNotificationEventArgs e)
        {
            // Each SqlDependency fires only once, for a data change or for a subscription error.
            // Because e is not inspected, every kind of notification triggers a reload.
            m_log.Info("Change in Sql detected-Reloading Signature Configuration cache");
            m_log.Debug("OnDependencyChange-Start");
            // In effect this means the change has been detected, we now have to clean up (this trips the dependancy)
            (sender as SqlDependency).OnChange -= OnDependencyChange;

            // Exceptions are logged, not thrown on the notification thread; a failed reload still
            // re-registers, and a failed re-registration ends the change watch.
            try
            {
                InitCacheInternal(true);
            }
            catch (Exception ex)
            {
                m_log.Fatal("OnDependencyChange:Reload failed:" + ex.Message);
            }


            // Re-register the SqlDependency
            m_log.Info("Starting new check...");

            try
            {
                StartCheckForCacheUpdates();
            }
            catch (Exception ex)
            {
                m_log.Fatal("OnDependencyChange:Failed to register for changes:" + ex.Message);
            }
            m_log.Debug("OnDependencyChange-End");
        }



        public string ConnectionString
        {
            get
            {
                return m_strConectionString;
            }
            set
            {
                m_strConectionString = value;
            }
        }

        public string RelayHost
        {
            get
            {
                return m_strRelayHost;
            }
            set
            {
                m_strRelayHost = value;
            }
        }

        public bool DropDisabledUsers
        {
            get
            {
                return m_bDropDisabledUsers;
            }
            set
            {
                m_bDropDisabledUsers = value;
            }
        }

        public string CustomerName
        {
            get
            {
                return m_strCustomerName;
            }
            set
            {
                m_strCustomerName = value;
            }
        }

        public int CustomerID
        {
            get
            {
                return m_iCustomerID;
            }
            set
            {
                m_iCustomerID = value;
            }
        }

        public string Domain
        {
            get
            {
                return m_strDomain;
            }
            set
            {
                m_strDomain = value;
            }
        }

        public string DomainUser
        {
            get
            {
                return m_strDomainUser;
            }
            set
            {
                m_strDomainUser = value;
            }
        }

        public string DomainKey
        {
            get
            {
                return m_strDomainKey;
            }
            set
            {
                m_strDomainKey = value;
            }
        }


        public List<string> AcceptedDomains
        {
            get
            {
                // Null until a cache exists; after that it is the current cache's list.
                if (m_objSigCache == null)
                {
                    return null;
                }
                return m_objSigCache.AcceptedDomains;
            }
        }

        public SignatureConfigurationCache SignatureConfigObject
        {
            get
            {
                return m_objSigCache;
            }
        }

        public bool IsValid
        {
            get
            {
                return m_bValid;
            }

        }

        /// <summary>
        /// Settable here, but deserialization does not restore it and always sets Graph API.
        /// </summary>
        public SOURCE_DIRECTORY DirectoryType
        {
            get
            {
                return m_eDirectory;
            }
            set
            {
                m_eDirectory = value;
            }
        }

        public CHANGE_MONITOR_TYPE MonitorType
        {
            get
            {
                return m_eMonitor;
            }
            set
            {
                m_eMonitor = value;
            }
        }

        public CUSTOMER_STATUS CustomerStatus
        {
            get
            {
                return m_tCustomerStatus;
            }
            set
            {
                m_tCustomerStatus = value;
            }
        }

        public GRAPH_CLIENTTYPE GraphClientType
        {
            get
            {
                return m_tGraphClientType;
            }
            set
            {
                m_tGraphClientType = value;
            }
        }

        public DIRECTORYCACHE_TYPE DirectoryCacheType
        {
            get
            {
                return m_tDirectoryCacheType;
            }
            set
            {
                m_tDirectoryCacheType = value;
            }
        }

        //This no longer useful for anything
        public void AddDomain(string strDomain)
        {

        }

    }

}
