/*
 * Holds one customer's tenant ID, Redis connection text, accepted domains and a list of app keys.
 * IsValidAppKey checks a key by exact, case-sensitive match against that list. The constructor
 * creates only the key list, so every key check fails until AddAppKey is called, and
 * AcceptedDomains stays null until it is assigned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LocalSignatures.Classes
{
    public class LocalSignatureCustomers
    {
        public bool IsValidAppKey(string strKey)
        {
            if(m_lstAppKeys.Contains(strKey))
                return true;
            return false;
        }
        public string TenantID { get { return m_strTenantID; } set { m_strTenantID = value; } }
        public string Redis { get { return m_strRedisConnection; } set { m_strRedisConnection = value; } }
        public List<string> AcceptedDomains { get { return m_lstDomain; } set { m_lstDomain = value; } }
        public LocalSignatureCustomers()
        {
            m_lstAppKeys = new List<string>();
        }
        /// <summary>
        /// Duplicates are not filtered, and a key is never removed once added.
        /// </summary>
        public void AddAppKey(string strAppKey)
        {
            m_lstAppKeys.Add(strAppKey);
        }
        private string m_strTenantID;
        private string m_strRedisConnection;
        private List<string> m_lstDomain;
        private List<string> m_lstAppKeys;
        private static readonly log4net.ILog m_log = log4net.LogManager.GetLogger(typeof(LocalSignatureCustomers));
    }
}
