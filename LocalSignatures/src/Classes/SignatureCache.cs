/*
 * Chooses and holds the single signature cache for the process. Exchange installs get
 * SignatureCacheExchange, which serves one configuration from the database to every sender. Other
 * installs get SignatureCacheO365, which serves many tenants from Redis.
 */
using System;
using LocalSignatures.Interfaces;
using log4net;
using SELSARIO.MailSignature;

namespace LocalSignatures.Classes
{
    public class SignatureCache
    {

        private static readonly ILog m_log = LogManager.GetLogger(typeof(SignatureCache));
        
        private static object syncRoot = new Object();
        private static bool m_bExchange = false;

        /// <summary>
        /// The setting is reread and logged on every call, but the instance type is fixed by the
        /// first successful construction. If a constructor throws, _instance stays null and the
        /// next call tries again. The second null check inside the lock stops two racing callers
        /// from both constructing an instance.
        /// </summary>
        public static ISignatureCache GetSignatureCache()
        {
            m_bExchange = Settings.IsExchangeServer();

            if (m_bExchange == true)
            {
                m_log.Info("Using Exchange Server SQL Databade");
            }
            else
            {
                m_log.Info("Using Multitenant Azure Cache");
            }

            if (_instance == null)
            {
                lock (syncRoot)
                {
                    if (_instance == null)
                    {
                        if (m_bExchange == true)
                        {
                            _instance = new SignatureCacheExchange();
                        }
                        else
                        {
                            _instance = new SignatureCacheO365();
                        }
                    }
                }
            }

            return _instance;
        }

        private static ISignatureCache _instance;    
    }

    public class SignatureCacheExchange : ISignatureCache
    {
        private SignatureConfigurationList m_objSigConfigList;

        public int GetCustomerListSize()
        {
            return 1;
        }

        public SignatureCacheExchange()
        {
            m_objSigConfigList = new SignatureConfigurationList();

            m_objSigConfigList.LoadSingleObject(Settings.GetDBConnection());
        }

		/// <summary>
		/// Does nothing, so invalidation messages never change the single configuration loaded at
		/// construction.
		/// </summary>
		public void RefreshTenant(string strRedisConnection, string strTenant)
		{
		}

        /// <summary>
        /// Every sender maps to the same placeholder tenant, whatever strFrom holds.
        /// </summary>
        public LocalSignatureCustomers GetLocalSignatureCustomerObject(string strFrom)
        {
            return new LocalSignatureCustomers ()
            {
                TenantID = "dummy.exchange"
            };
        }

        public SignatureConfigurationListItem GetCustomerCacheWithDomain(LocalSignatureCustomers objCustomer)
        {
            return m_objSigConfigList.GetSingleObjectItem();
        }
    }
}
