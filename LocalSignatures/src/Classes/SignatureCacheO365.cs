/*
 * Serves multi-tenant signature configuration from per-tenant Redis servers. Construction reads
 * active tenants and their Redis connection strings from SQL, loads each tenant's accepted domains
 * from Redis database 0 in parallel, and only then starts invalidation subscriptions. A sender is
 * matched to a tenant by the domain of its address. That tenant's configuration comes from the
 * in-memory list or, on a miss, from a compressed JSON key in database 0; it is then wired to
 * database 1 as the directory user cache and added to the list. RefreshTenant, driven by
 * RedisStore invalidation messages, replaces only configurations already held in memory.
 */
using LocalSignatures.Interfaces;
using log4net;
using MailSignatureAzure;
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using SELSARIO.MailSignature;

namespace LocalSignatures.Classes
{
    public class SignatureCacheO365 : ISignatureCache
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(SignatureCacheO365));

        /// <summary>
        /// Replaced as a whole by LoadConfiguration. Read by the sender lookup and by
        /// RefreshTenant's tenant check.
        /// </summary>
        private List<LocalSignatureCustomers> m_objTenantList;

        /// <summary>
        /// In-memory configurations looked up by tenant ID. Filled lazily by
        /// GetCustomerCacheWithDomain and updated by RefreshTenant.
        /// </summary>
        private SignatureConfigurationList m_objSigConfigList;       

        /// <summary>
        /// Throws when the tenant list cannot be read or any tenant's domain list is missing, so the
        /// instance is never created in that state.
        /// </summary>
        public SignatureCacheO365()
        {
            m_objSigConfigList = new SignatureConfigurationList();
            LoadConfiguration();
        }

        public int GetCustomerListSize()
        {
            return m_objSigConfigList.CustomerCount();
        }
        
        /// <summary>
        /// Any tenant whose domains key is missing or empty sets bError. After all tenants finish,
        /// the method then throws before InitSubscribe, so no subscriptions start. By that point
        /// m_objTenantList has already been replaced with the new list.
        /// </summary>
        public void LoadConfiguration()
        {
            bool bError = false;

            m_log.Info("LoadConfigurationList:-----Loading Tenant List:");

            m_objTenantList = GetCustomerDeployments();

            // Each tenant's connection goes through RedisStore.GetConnection, so tenants sharing a
            // connection string share one multiplexer. Every connection opened here registers the
            // subscriber that InitSubscribe needs next.
            Parallel.ForEach(m_objTenantList, objTenant =>
            {
                var objTennantRedis = RedisStore.GetConnection(objTenant.Redis);
                var objDomainCache = objTennantRedis.GetDatabase(0);

                m_log.Info("LoadConfigurationList:--Loading Tenant:" + objTenant.TenantID);
              

                // Pushing the tenant ID onto log4net's thread context tags every log line inside
                // this block with it; disposing the returned object pops it again.
                using (log4net.ThreadContext.Stacks["TennantID"].Push(objTenant.TenantID))
                {

                    string strValue = objDomainCache.StringGet("DOMAINS-" + objTenant.TenantID);

                    // The Redis value converts to a null string when the key does not exist.
                    if (strValue == null)
                    {
                        m_log.Fatal("Failed to get domains for:" + objTenant.TenantID);
                        bError = true;
                        // Returning ends only this tenant's iteration; the other tenants keep
                        // loading.
                        return;
                    }
                    if (strValue == "")
                    {
                        m_log.Fatal("Failed to get domains for(2):" + objTenant.TenantID);
                        bError = true;
                        return;
                    }

                    // Splits on commas and trims each part, e.g. "a.example, b.example" gives
                    // a.example and b.example. A trailing comma leaves an empty entry.
                    List<string> lstDomains = strValue.Split(',').ToList().Select(p => p.Trim()).ToList();

                    objTenant.AcceptedDomains = lstDomains;
                }

                m_log.Info("LoadConfigurationList:--Loaded Tenant:" + objTenant.TenantID);
     
            });
            
            if (bError == true)
            {
                m_log.Fatal("LoadConfigurationList:Invalid cache detection. Not Updating");
                throw new Exception("Invalid cache");
            }
            
            // Must follow the loop, because subscribers exist only for connections that
            // GetConnection has opened.
            RedisStore.InitSubscribe();

            m_log.Info("LoadConfigurationList:-----Loaded Tenant List:");
        }

        /// <summary>
        /// Reads active 'M' type customers with their Redis connection, then attaches app keys by
        /// exact tenant ID match. A SQL error is logged and thrown on, so no cache is built without
        /// its tenants.
        /// </summary>
        public List<LocalSignatureCustomers> GetCustomerDeployments()
        {
            String strSQL;
            LocalSignatureCustomers objTenant;
            List<LocalSignatureCustomers> lstTenants = new List<LocalSignatureCustomers>();

            String strCon = Settings.GetDBConnection();
            SqlConnection objConnection = null;
            objConnection = new SqlConnection(strCon);

            try
            {
                objConnection.Open();
                SqlDataAdapter objAdaptor = new SqlDataAdapter();

                DataTable dt = new DataTable();

                // The inner join drops customers with no SMTP deployment row. The left joins to
                // cache deployments can return a customer once per matching CacheDeploymentSMTP
                // row, and each such row becomes its own list entry.
                strSQL = @"
 select customerid, domain, dep.SMTPDeploymentID, smtp.DeploymentDescription, smtp.RedisConnection,smtp.ProcessConnectionString, cache.CacheDeploymentID, cache.CacheDescription, cache.DNSName
  from signaturecustomers cust left join  CustomerDeployment dep on cust.domain = dep.TenantID
 inner JOIN SMTPDeployment smtp on dep.SMTPDeploymentID = smtp.SMTPDeploymentID
 left join CacheDeploymentSMTP csm on smtp.SMTPDeploymentID = csm.SMTPDeploymentID
 left join CacheDeployment cache on csm.CacheDeploymentID = cache.CacheDeploymentID  where cust.clienttype='M' and cust.customerStatus='Active'";

                objAdaptor.SelectCommand = new SqlCommand(strSQL, objConnection);
                objAdaptor.Fill(dt);

                foreach (DataRow dr in dt.Rows)
                {
                    objTenant = new LocalSignatureCustomers();

                    // A NULL column becomes an empty string through DBNull.ToString.
                    objTenant.Redis = dr["RedisConnection"].ToString();
                    // The customer's domain column serves as the tenant ID used in Redis keys and
                    // lookups.
                    objTenant.TenantID = dr["Domain"].ToString();

                    lstTenants.Add (objTenant);
                }

                SqlDataAdapter objAdaptorKeys = new SqlDataAdapter();

                DataTable dtAppKeys = new DataTable();

                strSQL = @"
 Select TenantID, AppKey from LocalSignatureAppKeys";

                objAdaptorKeys.SelectCommand = new SqlCommand(strSQL, objConnection);
                objAdaptorKeys.Fill(dtAppKeys);

                // Each key row is added to every tenant whose ID matches exactly and
                // case-sensitively. Keys for unknown tenants are dropped.
                foreach (DataRow drApp in dtAppKeys.Rows)
                {
                    foreach (LocalSignatureCustomers objAppTenant in lstTenants)
                    {
                        if ( objAppTenant.TenantID ==drApp["TenantID"].ToString() )
                        {
                            objAppTenant.AddAppKey(drApp["AppKey"].ToString());
                        }
                    }
                }


                objConnection.Close();
            }
            catch (System.Exception ex)
            {
                m_log.Fatal("GetCustomerDeployments: Excpetion:" + ex.Message);
                m_log.Info(ex.StackTrace.ToString ());

                if (objConnection != null)
                {
                    objConnection.Close();
                }
                // Rethrows with the original stack after closing the connection.
                throw;
            }

            return lstTenants;


        }

 
        /// <summary>
        /// Returns null when the tenant's JSONCACHE key is missing in Redis; nothing is stored
        /// then, so the next request reads Redis again. If AddWithLock fails, the loaded item is
        /// still returned but not kept.
        /// </summary>
        public SignatureConfigurationListItem GetCustomerCacheWithDomain(LocalSignatureCustomers objCustomer)
        {
            SignatureConfigurationListItem objSignatureConfigListItem = null;

            // check if in memory first - fast no choca
            objSignatureConfigListItem = m_objSigConfigList.GetCustomerObjectFromDomainName(objCustomer.TenantID);

            if (objSignatureConfigListItem != null)
            {
                return objSignatureConfigListItem;
            }

            // Database 0 holds tenant domain lists and configurations; database 1 is handed to the
            // directory as its user cache.
            var objTennantRedis = RedisStore.GetConnection(objCustomer.Redis);
            var objDomainCache = objTennantRedis.GetDatabase(0);
            var objUserCache = objTennantRedis.GetDatabase(1);

            m_log.Info("GetCustomerCacheWithDomain:--Loading Tenant:" + objCustomer.TenantID);

            using (log4net.ThreadContext.Stacks["TennantID"].Push(objCustomer.TenantID))
            {

                objSignatureConfigListItem = objDomainCache.JSONGetCompressed<SignatureConfigurationListItem>("JSONCACHE-" + objCustomer.TenantID);

                if (objSignatureConfigListItem == null)
                {
                    m_log.Error("GetCustomerCacheWithDomain:Invalid cache:" + objCustomer);
                    return objSignatureConfigListItem;
                }

                // Directory wiring happens before the item is added to the shared list, so other
                // threads do not get it without its user cache.
                SetDirectoryCache(objSignatureConfigListItem, objUserCache);

                if (m_objSigConfigList.AddWithLock(objSignatureConfigListItem) == true)
                {
                    // Only the first four characters of the domain key are logged.
                    m_log.Info("GetCustomerCacheWithDomain:Tenant:" + objCustomer.TenantID + ":" + objSignatureConfigListItem.GraphClientType.ToString() + ":" + objSignatureConfigListItem.DomainUser + ":" + objSignatureConfigListItem.DomainKey.Substring(0, 4) + "....");
            
                }
                else
                {
                    m_log.Error("GetCustomerCacheWithDomain:Failed to add tenant to cache:" + objCustomer.TenantID);
                }
            }

            m_log.Info("GetCustomerCacheWithDomain:--Loaded Tenant:" + objCustomer.TenantID);

            return objSignatureConfigListItem;
        }

        /// <summary>
        /// Points the configuration's Graph directory at Redis database 1 for per-user lookups and
        /// copies the cache type onto it. The cast throws if the directory is of another type.
        /// </summary>
        private void SetDirectoryCache(SignatureConfigurationListItem objTempItem, IDatabase objUserCache)
        {
            DirectoryFunctions_GraphAPI objDir = (DirectoryFunctions_GraphAPI)objTempItem.SignatureConfigObject.SignatureDirectory;
            objDir.UserCache = objUserCache;
            objDir.DirectoryCacheType = objTempItem.DirectoryCacheType;
        }

        /// <summary>
        /// Requires both the tenant ID and the Redis connection to match. A tenant ID found with
        /// another connection only logs a warning, and the search goes on. Null means no entry
        /// matched both.
        /// </summary>
        private LocalSignatureCustomers GetLocalCustomerConfiguration(string strRedis, string strTenant)
        {
            //find tenant
            foreach (LocalSignatureCustomers objTenant in m_objTenantList)
            {
                if (objTenant.TenantID == strTenant)
                {
                    if (objTenant.Redis == strRedis)
                    {
                        //Found correct tenant
                        return objTenant;
                    }
                    else
                    {
                        //This tenant should not be signed by this redis server. do nothing (maybe redis is wrong?)
                        m_log.Warn("GetLocalCustomerConfiguration:-- Tenant not servived by this redish server:" + strTenant + ":" + RedisStore.GetConnectionNice(strRedis));
                    }
                }

            }

            m_log.Info("GetLocalCustomerConfiguration:-- Tenant not found:" + strTenant );

            return null;


        }

        public LocalSignatureCustomers GetLocalSignatureCustomerObject(string strFrom)
        {
            String strUserDomain = "";
            List<string> lstAcceptedDomains;

            // Example:
            // Sample User <user@sample.example>
            // [^<]*<([\w._]+)@([\w.-])*>

            strUserDomain = LSStringTools.StripEmailAddress (strFrom);
            strUserDomain = strUserDomain.ToLower();

            try
            {
                foreach (LocalSignatureCustomers objTenant in m_objTenantList)
                {
                    //Could be more than one accepted domain per customer so ...
                    m_log.Debug("GetCustomerObject:processing object:" + objTenant.TenantID);

                    lstAcceptedDomains = objTenant.AcceptedDomains;

                    if (lstAcceptedDomains == null)
                    {
                        m_log.Warn("GetCustomerObject:No accepted domains for:" + objTenant.TenantID);
                        continue;
                    }

                    foreach (String strAcceptedDomain in lstAcceptedDomains)
                    {
                        if (strAcceptedDomain.ToLower() == strUserDomain)
                        {
                            m_log.Debug("GetLocalSignatureCustomerObject:checking domain:MATCH" + objTenant.TenantID);
                            return objTenant;
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                m_log.Fatal("GetLocalSignatureCustomerObject:Excpeption:" + ex.Message);
                m_log.Info(ex.StackTrace.ToString());
            }

            return null;//return empty object
        }


        /// <summary>
        /// Reloads a tenant only when it is already in memory and this connection serves it.
        /// Tenants not loaded yet are left to the lazy load in GetCustomerCacheWithDomain. A
        /// missing JSONCACHE key keeps the old configuration.
        /// </summary>
        public void RefreshTenant(string strRedisConnection, string strTenant)
        {
            SignatureConfigurationListItem objNEWSignatureConfigListItem;

            m_log.Info("RefreshTenant:--Loading Single Tenant:" + strTenant);

            using (log4net.ThreadContext.Stacks["TennantID"].Push(strTenant))
            {
     
                LocalSignatureCustomers objTenant = GetLocalCustomerConfiguration(strRedisConnection,strTenant);

                if (objTenant == null)
                {
                    m_log.Error("RefreshTenant: Invalid Customer:" + strTenant + ":" + RedisStore.GetConnectionNice (strRedisConnection));
                    return;
                }

                if (m_objSigConfigList.IsTenantInCache(strTenant) == true)
                {
                    var objTennantRedis = RedisStore.GetConnection(objTenant.Redis);
                    var objDomainCache = objTennantRedis.GetDatabase(0);
                    var objUserCache = objTennantRedis.GetDatabase(1);

                    //load new tenant
                    objNEWSignatureConfigListItem = objDomainCache.JSONGetCompressed<SignatureConfigurationListItem>("JSONCACHE-" + strTenant);
                    if (objNEWSignatureConfigListItem == null)
                    {
                        m_log.Error("RefreshTenant:Invalid cache:" + strTenant);
                        return;
                    }

                    SetDirectoryCache(objNEWSignatureConfigListItem, objUserCache);

                    m_log.Info("RefreshTenant:Tenant:" + strTenant + ":" + objNEWSignatureConfigListItem.GraphClientType.ToString() + ":" + objNEWSignatureConfigListItem.DomainUser + ":" + objNEWSignatureConfigListItem.DomainKey.Substring(0, 4) + "....");

                    if (m_objSigConfigList.UpdateTenantCache(objNEWSignatureConfigListItem) == true)
                    {
                        m_log.Info("RefreshTenant:--Updated Single Tenant:" + strTenant);
                    }
                    else
                    {
                        m_log.Error("RefreshTenant:--Load Single Tenant: Failed to update object in cache:" + strTenant);
                    }
                }
                else
                {
                    m_log.Info("RefreshTenant:--Load Single Tenant: This tenant is not currently loaded:" + strTenant);
                }


            }

            //donot need to bother reloading the in memory cache

            m_log.Info("RefreshTenant:--Loaded Single Tenant:" + strTenant);

        }




    }
}
