/*
 * Keeps an in-memory cache of per-customer signature configuration items keyed by integer
 * CustomerID, and maps a sender address to the matching customer. Entries come either from
 * LoadSingleObject, as one default item under key 0, or from a SQL stored procedure filtered by
 * SMTP deployment ID. After a SQL load, LoadAllConfigurations initialises each item's cache in
 * parallel. A ReaderWriterLock guards the dictionary in the lookup, clone, add and replace
 * methods, while the load methods, Add, the enumerator and the counting helpers use it without the
 * lock. Refreshing a tenant initialises a copy outside the lock and then swaps it in under the
 * writer lock, so lookups keep seeing the old item until the new one is ready.
 */
using System;
using System.Collections.Generic;
using System.Collections;  //This i suse for Ienumerator on the class object
using System.Runtime.Serialization;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics.Eventing;
using log4net;
using SELSARIO.MailSignatureEnumerations;
using System.Threading;  //lock
using System.Threading.Tasks;  //parallel

namespace SELSARIO.MailSignature
{
    //Event arguments
    public class SignatureConfigurationListArgs:EventArgs
    {
        public SignatureConfigurationListArgs()
        {

        }
        /// <summary>
        /// Passed to subscribers of SignatureConfigurationListEvent when OnSQLChange raises it.
        /// Nothing in this class sets or reads the value.
        /// </summary>
        public int Command { get; set; }
    }

    /// <summary>
    /// Implements ISerializable, so the runtime uses GetObjectData and the (SerializationInfo,
    /// StreamingContext) constructor instead of copying fields. Only the dictionary and m_bMulti
    /// are written. The lock is recreated by its field initializer, and the logger is static.
    /// </summary>
    [Serializable()]
    public class SignatureConfigurationList : IEnumerable, ISerializable
    {
        //Construction and seralisation
        public SignatureConfigurationList(SerializationInfo info, StreamingContext ctxt)
        {           
            // The keys must match those written in GetObjectData. A key that is not found makes
            // GetValue throw SerializationException during deserialization.
            m_objAllSigConfig = (Dictionary<int, SignatureConfigurationListItem>)info.GetValue("m_objAllSigConfig", typeof(Dictionary<int, SignatureConfigurationListItem>));
            m_bMulti = (bool)info.GetValue("m_bMulti", typeof(bool));
        }


        //Serialisation
        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            info.AddValue("m_objAllSigConfig", m_objAllSigConfig);
            info.AddValue("m_bMulti", m_bMulti);           
        }

        private static readonly ILog m_log = LogManager.GetLogger(typeof(SignatureConfigurationList));
        /// <summary>
        /// Tenants keyed by CustomerID, or by 0 for the single default item added by
        /// LoadSingleObject. Methods that take m_objCacheLock share it with methods that read or
        /// fill it without the lock.
        /// </summary>
        private Dictionary<int, SignatureConfigurationListItem> m_objAllSigConfig;

        private bool m_bMulti;
        /// <summary>
        /// Allows many concurrent readers (the lookups and GetCloneList) or one writer (AddWithLock
        /// and UpdateTenantCache). An acquire that times out throws ApplicationException. The
        /// methods catch this in an outer try, so a release only runs after the lock was actually
        /// obtained.
        /// </summary>
        private ReaderWriterLock m_objCacheLock = new ReaderWriterLock();

        public static event EventHandler<SignatureConfigurationListArgs> SignatureConfigurationListEvent;
        public static void OnSQLChange(SignatureConfigurationListArgs e)
        {
            // Copying to a local means an unsubscribe on another thread between the null test and
            // the call cannot leave a null delegate to invoke. The sender is null because the
            // event is static.
            EventHandler<SignatureConfigurationListArgs> handler = SignatureConfigurationListEvent;

            if (handler != null)
            {
                handler(null, e);
            }
        }
       

        public int CustomerCount()
        {
            // Counts every entry, valid or not, and reads without taking the lock.
            return m_objAllSigConfig.Count;
        }

        public string GetTenantList()
        {
            string strTenantList = "";
            // Builds a semicolon-terminated list of Domain values for entries whose IsValid is
            // true. For example, valid tenants a.com and b.com give "a.com;b.com;", and with none
            // the result is the empty string. Reads without the lock.
            foreach (KeyValuePair<int, SignatureConfigurationListItem> entry in m_objAllSigConfig)
            {
                if (entry.Value.IsValid)
                {
                    strTenantList = strTenantList + entry.Value.Domain + ";";
                }
            }
            return strTenantList;
        }

        /// <summary>
        /// Replaces an existing entry that has the same CustomerID, under the writer lock with a
        /// wait of at most 1000 ms. Returns true only when the key already existed. A missing key,
        /// an exception during the swap or a lock timeout each log and return false, leaving the
        /// dictionary unchanged.
        /// </summary>
        public bool UpdateTenantCache(SignatureConfigurationListItem objTempItem)
        {
            int lockTimeOut = 1000;
            bool bRet = false;
            try
            {
                //Get writer lock
                m_objCacheLock.AcquireWriterLock(lockTimeOut);
                
                try
                {
                    // It's safe for this thread to read or write
                    // from the shared resource. If an 8-byte value is being
                    // updated after one processor has changed the first 4 bytes,
                    // but before the second 4 bytes has been changed by that same processor,
                    // another processor can still read the 8-byte value as it was before the update,
                    // with neither the first 4 bytes nor the second 4 bytes updated
                    if (m_objAllSigConfig.ContainsKey(objTempItem.CustomerID))
                    {
                        m_objAllSigConfig[objTempItem.CustomerID] = objTempItem;
                        bRet = true;
                    }
                    else
                    {
                        m_log.Fatal("UpdateTenantCache:cache not found:" + objTempItem.CustomerID + ":" + objTempItem.CustomerName);
                    }
                }
                catch (Exception e)
                {
                    m_log.Fatal("UpdateTenantCache:" + e.Message);
                    m_log.Fatal(e.StackTrace.ToString());
                }

                finally
                {
                    // Ensure that the lock is released.
                    m_log.Info("UpdateTenantCache-Released Lock:");
                    // Runs only after the acquire succeeded, because this finally belongs to the
                    // inner try. A timeout jumps straight to the outer catch with no release.
                    m_objCacheLock.ReleaseWriterLock();
                }
            }
            catch (Exception e)
            {

                // Reached when AcquireWriterLock times out and throws ApplicationException, or
                // when the release itself throws.
                m_log.Error("UpdateTenantCache:Timeout error:" + e.Message);
            }
            return bRet;
        }

        /// <summary>
        /// Inserts a new tenant under the writer lock, waiting up to 1000 ms. An existing
        /// CustomerID is refused rather than overwritten: it logs and returns false, as do
        /// exceptions and lock timeouts. UpdateTenantCache is the method that replaces an existing
        /// entry.
        /// </summary>
        public bool AddWithLock(SignatureConfigurationListItem objTempItem)
        {
            int lockTimeOut = 1000;
            bool bRet = false;
            try
            {
                //Get writer lock
                m_objCacheLock.AcquireWriterLock(lockTimeOut);

                try
                {
                    // It's safe for this thread to read or write
                    // from the shared resource. If an 8-byte value is being
                    // updated after one processor has changed the first 4 bytes,
                    // but before the second 4 bytes has been changed by that same processor,
                    // another processor can still read the 8-byte value as it was before the update,
                    // with neither the first 4 bytes nor the second 4 bytes updated
                    if (m_objAllSigConfig.ContainsKey(objTempItem.CustomerID))
                    {
                        m_log.Fatal("AddWithLock:cache not found:" + objTempItem.CustomerID + ":" + objTempItem.CustomerName);
                    }
                    else
                    {
                        m_objAllSigConfig.Add(objTempItem.CustomerID, objTempItem);
                        bRet = true;
                    }
                }
                catch (Exception e)
                {
                    m_log.Fatal("AddWithLock:" + e.Message);
                    m_log.Fatal(e.StackTrace.ToString());
                }

                finally
                {
                    // Ensure that the lock is released.
                    m_log.Info("AddWithLock-Released Lock:");
                    m_objCacheLock.ReleaseWriterLock();
                }
            }
            catch (Exception e)
            {

                m_log.Error("UAddWithLock:Timeout error:" + e.Message);
            }
            return bRet;

        }

        /// <summary>
        /// Inserts without the lock, so it relies on no other thread touching the dictionary at the
        /// same time. Dictionary.Add throws ArgumentException for a CustomerID already present,
        /// where AddWithLock returns false instead.
        /// </summary>
        public void Add(SignatureConfigurationListItem objTemp)
        {
            m_objAllSigConfig.Add(objTemp.CustomerID, objTemp);
        }

        public SignatureConfigurationList()
        {
            m_log.Debug("SignatureConfigurationList:Init");          
            // Starts empty, with m_bMulti false. The serialization constructor does not run this
            // body and restores the dictionary itself.
            this.m_objAllSigConfig = new Dictionary<int, SignatureConfigurationListItem>();

        }

        /// <summary>
        /// Uses key 0, which only LoadSingleObject adds. In multitenant mode, where keys are
        /// CustomerIDs, the indexer throws KeyNotFoundException unless some customer has ID 0.
        /// </summary>
        public SignatureConfigurationCache GetSingleObject()
        {
            if (m_objAllSigConfig.Count > 0)
            {
                return m_objAllSigConfig[0].SignatureConfigObject;
            }                       
            return null;
        }

        /// <summary>
        /// Does the same key-0 lookup as GetSingleObject, but returns the whole item rather than
        /// its SignatureConfigObject.
        /// </summary>
        public SignatureConfigurationListItem GetSingleObjectItem()
        {
           
            if (m_objAllSigConfig.Count > 0)
            {
                return m_objAllSigConfig[0];
            }          
            return null;
        }

        public bool IsMulti
        {
            get { return this.m_bMulti; }
            set { this.m_bMulti = value; }
        }             

        /// <summary>
        /// Builds the one default entry: key 0, name "Default", Active Directory as the directory
        /// source, SQL broker as the change monitor and blank domain credentials. Calling it a
        /// second time on the same instance throws ArgumentException from Add, because key 0 is
        /// already taken.
        /// </summary>
        public bool LoadSingleObject(string strConnectionString)
        {

            m_log.Debug("LoadSingleObject:start");
            SignatureConfigurationListItem objTempNew = new SignatureConfigurationListItem(true);

            objTempNew.CustomerName = "Default";

            objTempNew.ConnectionString = strConnectionString;
            objTempNew.DirectoryType = SOURCE_DIRECTORY.SOURCE_DIRECTORY_ACTIVEDIRECTORY;
            objTempNew.MonitorType = CHANGE_MONITOR_TYPE.CHANGE_MONITOR_TYPE_SQLBROKER;

            objTempNew.Domain = "";
            objTempNew.DomainUser = "";
            objTempNew.DomainKey = "";
               
            m_log.Debug("LoadSingleObject:Adding single object to list");
           
            m_objAllSigConfig.Add(0, objTempNew);          
               
           // The result is whatever InitCache(true) reports. The item was added first, so it stays
           // under key 0 even when this returns false, and GetSingleObject will still return it.
           bool bRet = m_objAllSigConfig[0].InitCache(true);
                              
            m_log.Debug("LoadSingleObject:End");
            return bRet;

           
        }

        /// <summary>
        /// Only the exact, case-sensitive value "DISABLED" disables a customer. Anything else,
        /// including blank or "disabled", maps to active.
        /// </summary>
        CUSTOMER_STATUS GetCustomerStatus(string strCustStatus)
        {
            CUSTOMER_STATUS eCustomerStatus = CUSTOMER_STATUS.CUSTOMER_STATUS_ACTIVE;

            if (strCustStatus == "DISABLED")
            {
                eCustomerStatus = CUSTOMER_STATUS.CUSTOMER_STATUS_DISABLED;
            }

            return eCustomerStatus;
        }

        /// <summary>
        /// Only "M" selects the multitenant client type, whose app credentials come from the caller
        /// (see LoadConfigFromSQLWithDeploymentID). Blank, lowercase "m" or any other value falls
        /// back to the old type.
        /// </summary>
        GRAPH_CLIENTTYPE GetClientType(string strClientType)
        {
            GRAPH_CLIENTTYPE cltype = GRAPH_CLIENTTYPE.GRAPH_CLIENTTYPE_OLD;

            switch (strClientType)
            {
                case "M":  //multitenantretrieved from database
                    cltype = GRAPH_CLIENTTYPE.GRAPH_CLIENTTYPE_MULTITENANT_FROMCONFIGFILE;
                    break;

                case "":   //blank defaults to old
                    cltype = GRAPH_CLIENTTYPE.GRAPH_CLIENTTYPE_OLD;
                    break;

                default:
                    cltype = GRAPH_CLIENTTYPE.GRAPH_CLIENTTYPE_OLD;
                    break;
            }
            return cltype;
        }

        /// <summary>
        /// Only "N" turns directory caching off. Any other value, including the empty default
        /// returned by GetColumnDataString, caches everything.
        /// </summary>
        DIRECTORYCACHE_TYPE GetDirectoryCacheType(string strCacheType)
        {

            DIRECTORYCACHE_TYPE eCache = DIRECTORYCACHE_TYPE.DIRECTORYCACHE_ALL;

            if (strCacheType == "N")
            {
                eCache = DIRECTORYCACHE_TYPE.DIRECTORYCACHE_NONE;
            }
            return eCache;
        }

        int LoadConfigFromSQLWithDeploymentID(SqlConnection conn, string strMultiApp, string strMultiSecret, string strSMTPDeploymentID)
        {
            int iCount = 0;
            m_log.Debug("LoadConfigFromSQL:START");
            //strMultiApp - multitenant
            var adapter = new SqlDataAdapter();
            var tableResult = new DataTable();

           
            adapter.SelectCommand = new SqlCommand("GetActiveCustomersSMTPDeployment", conn);
            adapter.SelectCommand.CommandType = CommandType.StoredProcedure;
            adapter.SelectCommand.Parameters.Add(new SqlParameter("@SMTPID", strSMTPDeploymentID));
            adapter.SelectCommand.CommandType = CommandType.StoredProcedure;
            // Fill uses the caller's connection, which is already open, and leaves it open, so the
            // caller is the one that closes it.
            adapter.Fill(tableResult);

            
            foreach (DataRow objNewRow in tableResult.Rows)
            {
                int iCustomerID = 0;

                string strCustomerID = objNewRow["CustomerID"].ToString();
                string strCustomerName = objNewRow["CustomerName"].ToString();
                string strConnectionString = objNewRow["ConnectionString"].ToString();
                string strMonitorType = objNewRow["MonitorType"].ToString();
                string strDirType = objNewRow["DomainType"].ToString();

                string strDomain = objNewRow["Domain"].ToString();
                string strUser = objNewRow["DomainUser"].ToString();
                string strKey = objNewRow["DomainKey"].ToString();
                string strRelayHost = objNewRow["RelayHost"].ToString();

                string strCustomerStatus = objNewRow["CustomerStatus"].ToString();
                // Optional columns are read through GetColumnDataString and GetColumnBoolFromBit,
                // with defaults of "" and false. The columns above are indexed directly, so a
                // result set that lacks any of them makes the indexer throw ArgumentException.
                string strDirCacheType = SELSARIO.MailSignatureStringTools.StringTools.GetColumnDataString(objNewRow, "DirectoryCache", "");
               
                string strGraphClientType = SELSARIO.MailSignatureStringTools.StringTools.GetColumnDataString(objNewRow, "ClientType", "");
                bool bDropDisabled =  SELSARIO.MailSignatureStringTools.StringTools.GetColumnBoolFromBit(objNewRow, "DropDisabledUsers", false);
                // A CustomerID that is not an integer skips only this row instead of failing the
                // whole load. That includes DBNull, whose ToString is empty.
                if (!int.TryParse(strCustomerID, out iCustomerID))
                {
                    m_log.Warn("LoadConfigFromSQL-INTERNAL ERROR-unable to determine CustomerID:" + strCustomerID);
                    continue;
                }

                //Do not process if we are not yet initialised
                if (strUser == "" && GetClientType(strGraphClientType) == GRAPH_CLIENTTYPE.GRAPH_CLIENTTYPE_OLD)
                {
                    m_log.Info("LoadConfigFromSQL:Customer not yet initialised:" + strDomain);                    
                    continue;
                }

                SignatureConfigurationListItem objTempNew = new SignatureConfigurationListItem(false);

                objTempNew.CustomerID = iCustomerID;
                objTempNew.CustomerName = strCustomerName;

                objTempNew.ConnectionString = strConnectionString;
                objTempNew.MonitorType =  SELSARIO.MailSignatureStringTools.StringTools.GetMonitorFromString (strMonitorType);
                objTempNew.DirectoryType = SELSARIO.MailSignatureStringTools.StringTools.GetDirFromString(strDirType);

                objTempNew.Domain = strDomain;
                objTempNew.DomainUser = strUser;
                objTempNew.DomainKey = strKey;
                objTempNew.RelayHost = strRelayHost;

                objTempNew.CustomerStatus = GetCustomerStatus(strCustomerStatus);
                objTempNew.DirectoryCacheType = GetDirectoryCacheType(strDirCacheType);
                objTempNew.GraphClientType = GetClientType(strGraphClientType);
                objTempNew.DropDisabledUsers = bDropDisabled;
                // For multitenant rows, the per-row DomainUser and DomainKey are overwritten with
                // the application-wide values passed in, so those columns have no effect for such
                // tenants.
                if (objTempNew.GraphClientType == GRAPH_CLIENTTYPE.GRAPH_CLIENTTYPE_MULTITENANT_FROMCONFIGFILE)
                {
                    objTempNew.DomainUser = strMultiApp;
                    objTempNew.DomainKey = strMultiSecret;
                }

                m_objAllSigConfig.Add(iCustomerID, objTempNew);
              

                m_log.Debug("LoadConfigFromSQL:Added:" + strCustomerName);
                iCount++;


            }

            m_log.Info("LoadConfigFromSQL:Customer Databases loaded into cache:" + iCount.ToString());
            
            m_log.Debug("LoadConfigFromSQL:End");
            return iCount;
        }

        /// <summary>
        /// Returns SimpleClone copies of every entry, taken under the reader lock with a 10 s wait,
        /// so callers can iterate without holding the lock. If cloning throws part way or the lock
        /// times out, the error is logged and the list holds only the clones made so far, possibly
        /// none.
        /// </summary>
        public List<SignatureConfigurationListItem> GetCloneList()
        {
            int lockTimeOut = 10000;
            List<SignatureConfigurationListItem> result = new List<SignatureConfigurationListItem>();
            try
            {
                m_objCacheLock.AcquireReaderLock(lockTimeOut);
                try
                {
                    foreach (KeyValuePair<int, SignatureConfigurationListItem> entry in m_objAllSigConfig)
                    {
                        SignatureConfigurationListItem objTempNew = entry.Value.SimpleClone();
                        result.Add(objTempNew);
                    }
                }
                catch (Exception e)
                {
                    m_log.Fatal("GetCloneList:" + e.Message);
                    m_log.Info(e.StackTrace.ToString());

                }
                finally
                {
                    m_log.Debug("GetCloneList-Releasing lock:");
                    m_objCacheLock.ReleaseReaderLock();
                }
            }
            catch (Exception e)
            {
                m_log.Fatal("IsTenantInCache:Timeout error:" + e.Message);
                m_log.Info(e.StackTrace.ToString());

            }           
            return result;
        }

        /// <summary>
        /// Yields the items without taking the lock and stops at the first null value rather than
        /// skipping it, so entries after a null are never returned. Changing the dictionary during
        /// enumeration makes the next step throw InvalidOperationException.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            foreach (KeyValuePair<int, SignatureConfigurationListItem> entry in m_objAllSigConfig)
            {
                if (entry.Value == null)
                {
                    yield break;
                }
                yield return entry.Value;
            }  
            
        }

        /// <summary>
        /// Refreshes one tenant. It looks up the current item under a short reader lock, makes a
        /// SimpleCopy, and runs InitCache(true) on the copy with no lock held. On success it swaps
        /// the copy in through UpdateTenantCache. Lookups use the old item until that swap, and if
        /// init fails the old item stays. An unknown ID only logs.
        /// </summary>
        public void UpdateCustomerCache(int iCustomerID)
        {
            m_log.Info("UpdateCustomerCache:processing object:" + iCustomerID.ToString());
            // Read under the reader lock, since AddWithLock may add a tenant at the same time.
            SignatureConfigurationListItem objOldItem;
            // This acquire sits outside the try, so a timeout here throws ApplicationException to
            // the caller instead of being logged.
            m_objCacheLock.AcquireReaderLock(10000);
            try
            {
                m_objAllSigConfig.TryGetValue(iCustomerID, out objOldItem);
            }
            finally
            {
                // Released before UpdateTenantCache asks for the writer lock, so that request does
                // not wait on this thread's own read lock.
                m_objCacheLock.ReleaseReaderLock();
            }
            if (objOldItem != null)
            {

                // Pushes the tenant's Domain onto the log4net thread-context stack "TennantID" for
                // the length of the refresh, so log lines from InitCache carry it. Disposing the
                // returned value pops it.
                using (log4net.ThreadContext.Stacks["TennantID"].Push(objOldItem.Domain))
                {
                    
                    SignatureConfigurationListItem objTempItem = objOldItem.SimpleCopy();                  
                    if (objTempItem.InitCache(true))
                    {
                        if (UpdateTenantCache(objTempItem))
                        {
                            m_log.Info("UpdateCustomerCache:Updated object:" + objTempItem.Domain);
                            
                        }
                        else
                        {
                            m_log.Fatal("UpdateCustomerCache:Failed to update Tenantcache:" + iCustomerID.ToString());                            
                        }
                    }
                    else
                    {
                        m_log.Fatal("UpdateCustomerCache:Failed to init cache - leaving existing cache:" + iCustomerID.ToString());
                                                
                    }
                }
            }
            else
            {
                m_log.Fatal("UpdateCustomerCache:InvalidcacheID:" + iCustomerID.ToString());
            }
           
        }

        string StripEmailAddress(string strUser)
        {
            m_log.Debug("StripEmailAddress:Start:" + strUser);
            string result = "";
            int iCheckFrom = strUser.IndexOf("<", 0);
                        
            if (iCheckFrom != -1)
            {
                m_log.Debug("StripEmailAddress:found start");
                int iCheckTo = strUser.IndexOf(">", iCheckFrom);

                if (iCheckTo != -1)
                {
                    
                    result = strUser.Substring(iCheckFrom + 1, iCheckTo - iCheckFrom - 1);
                    m_log.Debug("StripEmailAddress:found address");
                }
                else
                {
                    m_log.Debug("StripEmailAddress:No End bracket");
                    result = strUser;       //Edge condition - bad email address from modern application
                }
            }
            else
            {
                m_log.Debug("StripEmailAddress:No start bracket");
                result = strUser;
            }
            //Strip domain if this is passed in              
            iCheckFrom = result.IndexOf("@", 0);

            if (iCheckFrom != -1)
            {
                m_log.Debug("StripEmailAddress:found domain");                
                result = result.Substring(iCheckFrom + 1, result.Length - iCheckFrom - 1);
            }
            else
            {
                m_log.Warn("StripEmailAddress:no domain in email address:" + strUser + ":" + result);
            }


            m_log.Debug("StripEmailAddress:End:" + result);
            return result;

        }


        /// <summary>
        /// Compares strTenantID case-insensitively with each item's Domain under the reader lock,
        /// waiting up to 10 s. Returning from inside the try still releases the lock. False means
        /// no match, a thrown scan or a lock timeout, and the caller cannot tell these apart.
        /// </summary>
        public bool IsTenantInCache(string strTenantID)
        {
            int lockTimeOut = 10000;
            try
            {
                m_objCacheLock.AcquireReaderLock(lockTimeOut);
                try
                {
                    foreach (KeyValuePair<int, SignatureConfigurationListItem> entry in m_objAllSigConfig)
                    {
                        if (string.Equals (entry.Value.Domain, strTenantID, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }                   
                }
                catch (Exception e)
                {
                    // It's safe for this thread to access from the shared resource.
                    m_log.Fatal("IsTenantInCache:" + e.Message);
                    m_log.Info(e.StackTrace.ToString());
                   
                }
                finally
                {
                    // Ensure that the lock is released.
                    m_log.Debug("IsTenantInCache-Releasing lock:");
                    m_objCacheLock.ReleaseReaderLock();
                }
            }
            catch (Exception e)
            {
                m_log.Fatal("IsTenantInCache:Timeout error:" + e.Message);
                m_log.Info(e.StackTrace.ToString());
                
            }           
            return false;
        }

        /// <summary>
        /// Maps a sender to its tenant: strips the address to a domain, lowercases it and compares
        /// it with every entry's AcceptedDomains under the reader lock. The first match wins.
        /// STATUS_RELAY with a null CustomerObject means no tenant matched. STATUS_INTERNALERROR
        /// means the scan threw, and STATUS_LOCKTIMEOUT means the lock was not obtained within 10
        /// s.
        /// </summary>
        public CustomerCacheResult GetCustomerObject(string strFrom)
        {
            m_log.Debug("GetCustomerObject:Start:" + strFrom);            

            string strTemp = "";
            string strTempFrom = "";
            strTemp = StripEmailAddress(strFrom);
            strTempFrom = strTemp.ToLower();

            CustomerCacheResult result;
            result = new CustomerCacheResult();
            result.CacheStatus = CUSTOMER_CACHE_STATUS.STATUS_RELAY;
            result.CustomerObject = null; //Default to not found!
            int lockTimeOut = 10000;
           
            try
            {
                m_objCacheLock.AcquireReaderLock(lockTimeOut);
                try
                {
                    foreach (KeyValuePair<int, SignatureConfigurationListItem> entry in m_objAllSigConfig)
                    {
                        m_log.Debug("GetCustomerObject:processing object:" + entry.Key.ToString());                           
                        
                        
                         // It's safe for this thread to access from the shared resource.                                                    
                        List<string> arrDomains = entry.Value.AcceptedDomains;
                        // An entry whose AcceptedDomains is null is skipped with a warning, not
                        // treated as an error, so the scan continues with the next tenant.
                        if (arrDomains == null)
                        {
                            m_log.Warn("GetCustomerObject:No accepted domains for:" + entry.Key.ToString());
                            continue;
                        }
                                               
                        foreach (string strDomain in arrDomains)
                        {
                            string strTempDomain = strDomain.ToLower();
                            m_log.Debug("GetCustomerObject:checking domain:" + entry.Key.ToString());

                            if (strTempDomain == strTempFrom)
                            {
                                m_log.Debug("GetCustomerObject:checking domain:MATCH" + entry.Key.ToString());
                                result.CacheStatus = CUSTOMER_CACHE_STATUS.STATUS_OK;
                                result.CustomerObject = entry.Value;
                                // Returning inside the try still runs the finally, so the reader
                                // lock is also released on a match.
                                return result;
                            } 
                        }                      
                    }
                }
                catch (Exception eFore)
                {
                    
                    m_log.Fatal("GetCustomerObject:" + eFore.Message);
                    result.CacheStatus = CUSTOMER_CACHE_STATUS.STATUS_INTERNALERROR;
                    m_log.Info(eFore.StackTrace.ToString());
                }
                finally
                {
                    // Ensure that the lock is released.
                    m_log.Debug("GetCustomerObject-Releasing lock:");
                    m_objCacheLock.ReleaseReaderLock();
                   
                }
            }
            catch (Exception eAcquire)
            {
                
                m_log.Fatal("GetCustomerObject:Timeout error:" + eAcquire.Message);
                result.CacheStatus = CUSTOMER_CACHE_STATUS.STATUS_LOCKTIMEOUT;
                m_log.Info(eAcquire.StackTrace.ToString());
            }
            m_log.Debug("GetCustomerObject:End");
            return result;

        }

        public SignatureConfigurationCache GetCacheFromDomain(string strFrom)
        {
            SignatureConfigurationCache objResult = null;

            m_log.Debug("GetCacheFromDomain:Start");

            
            CustomerCacheResult objTempResult = GetCustomerObject(strFrom);
            // Every status other than STATUS_OK yields null, including lock timeout and internal
            // error, so callers cannot tell not-found from failure.
            if (objTempResult.CacheStatus != CUSTOMER_CACHE_STATUS.STATUS_OK)
            {
                m_log.Debug("GetCacheFromDomain:No Customer found");
            }
            else
            {
                objResult = objTempResult.CustomerObject.SignatureConfigObject;
                m_log.Debug("GetCacheFromDomain:Got Customer");
            }                            
            
            m_log.Debug("GetCacheFromDomain:End");
            return objResult;
        }

        /// <summary>
        /// Matches the tenant's own Domain case-insensitively, not its AcceptedDomains list as
        /// GetCustomerObject does. Returns null when nothing matches.
        /// </summary>
        public SignatureConfigurationListItem GetCustomerObjectFromDomainName(string strDomain)
        {

            m_log.Debug("GetCustomerObjectFromDomainName:Start:"+ strDomain);
           
            // The acquire is outside the try, so a lock timeout after 10 s throws
            // ApplicationException to the caller instead of returning null.
            m_objCacheLock.AcquireReaderLock(10000);
            try
            {
                foreach (KeyValuePair<int, SignatureConfigurationListItem> entry in m_objAllSigConfig)
                {
                   
                    if (string.Equals(entry.Value.Domain, strDomain, StringComparison.OrdinalIgnoreCase))
                    {
                        m_log.Debug("GetCustomerObjectFromDomainName:End1");
                        return entry.Value;                   
                       
                    }
                        

                }
            }
            finally
            {
                m_objCacheLock.ReleaseReaderLock();
            }

            m_log.Debug("GetCustomerObjectFromDomainName:End");
            return null;

        }

        /// <summary>
        /// Returns the number of rows LoadConfigFromSQLWithDeploymentID added to the dictionary.
        /// Those items stay in the dictionary uninitialised, because InitCache is not called. Any
        /// exception is logged, the connection is closed and 0 is returned. That includes a
        /// duplicate CustomerID left by an earlier load on this instance.
        /// </summary>
        public int CountAllConfigurations(string strConnectionString, string strMultiApp, string strMultiSecret, string strSMTPDeploymentID)
        {
            int iCount = 0;
                     //create connection object
            SqlConnection conn = null;
            conn = new SqlConnection(strConnectionString);

            try
            {
               
                //open connection
                conn.Open();

               iCount = LoadConfigFromSQLWithDeploymentID(conn, strMultiApp, strMultiSecret, strSMTPDeploymentID);

                if (iCount == 0)
                {
                    m_log.Fatal("CountAllConfigurations: Failed to load any configurations:");
               
                }              
                

                conn.Close();
            }

            catch (Exception err)
            {

                m_log.Fatal("CountAllConfigurations:" + err.Message);
                m_log.Fatal(err.StackTrace.ToString());
                if (conn != null)
                {
                    conn.Close();
                }
            }
           
           return iCount;             
        }


        /// <summary>
        /// Full load. Reads the tenant rows, closes the connection, then runs
        /// InitCache(bUpdateServer) on every entry in parallel. Returns false if no rows were
        /// added, if any InitCache fails or if anything throws. The parallel step still runs when
        /// no rows were added, over whatever the dictionary already held.
        /// </summary>
        public bool LoadAllConfigurations(string strConnectionString, bool bUpdateServer, string strMultiApp, string strMultiSecret, string strSMTPDeploymentID)
        {
            //create connection object
            SqlConnection conn = null;
            conn = new SqlConnection(strConnectionString);
            bool bRet = true;

            try
            {
                //open connection
                m_log.Debug("LoadAllConfigurations:Opening Connection");
                conn.Open();
               
                if (LoadConfigFromSQLWithDeploymentID(conn, strMultiApp, strMultiSecret, strSMTPDeploymentID) == 0)
                {
                    m_log.Fatal("LoadAllConfigurations: Failed to load any configurations:");
                    bRet = false;
                }


                conn.Close();
                
                // Parallel.ForEach enumerates the dictionary itself with no lock taken, so the
                // dictionary must not change until it finishes. An exception thrown inside the
                // body surfaces as AggregateException and is handled by the catch below.
                Parallel.ForEach(m_objAllSigConfig, entry =>
                {
                    m_log.Debug("LoadAllConfigurations:processing object:" + entry.Key.ToString());
                    m_log.Info("**********Start Init Cache for:" + entry.Key.ToString() + ":" + entry.Value.Domain);                    

                    // Tags every log line written during this tenant's InitCache with its Domain,
                    // on the log4net stack of the worker thread running it.
                    using (log4net.ThreadContext.Stacks["TennantID"].Push(entry.Value.Domain))
                    {
                        m_log.Info("CacheType:" + entry.Value.DirectoryCacheType.ToString());
                        if (!entry.Value.InitCache(bUpdateServer))
                        {                            
                            m_log.Fatal("LoadAllConfigurations: Failed to load configuration for:" + entry.Value.Domain);
                            bRet = false;
                        }

                    }
                    m_log.Info("**********End Init Cache for:" + entry.Key.ToString());
                });

               
                m_log.Debug("LoadAllConfigurations:TRUE");
                             
            }
       
            catch (Exception err)
            {
                bRet = false;
                m_log.Fatal("LoadAllConfigurations:" + err.Message);
                m_log.Fatal(err.StackTrace.ToString());
                if (conn != null)
                {
                    // Closes the connection when the failure happened before the Close in the try.
                    // Closing an already closed SqlConnection raises no error.
                    conn.Close();
                }
               

            }          
            return bRet;

        }

    }

    
}
