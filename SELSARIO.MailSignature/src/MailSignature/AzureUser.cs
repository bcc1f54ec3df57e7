/*
 * Holds one directory user's attributes as a case-insensitive map from names to values, and
 * matches that user against an address string. SetAttributes fills the map and drops a fixed set
 * of keys, and GetAttribute turns any stored value into a list of strings. AzureUserMatcher
 * compares its stored name with the principal name, the mail values and the SMTP proxy addresses,
 * all read through GetAttribute. Custom serialization stores only the principal name, the
 * attribute map and the group list. After deserialization the map is completed and a
 * case-insensitive address set is built, which Match then uses instead of its field-by-field
 * search.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;


namespace SELSARIO.MailSignature
{
    [Serializable()]
    public class AzureUser : ISerializable
    {
        private string m_struserPrincipalName;
        private Dictionary<string, object> m_Attributes;
        private List<string> m_lstUserGroups;
        /// <summary>
        /// Null until BuildEmailAddressList runs, and in this class that happens only after
        /// deserialization; Match checks it for null to choose its search path.
        /// </summary>
        private HashSet<string> m_strEmailAddresses;
        /// <summary>
        /// Not serialized. Match stores the matched name here, so a later call with the same string
        /// returns true at once.
        /// </summary>
        private string m_strLastFindResult = "";

        public AzureUser()
        {

        }

        /// <summary>
        /// Reads the three stored fields. The address set is left for OnDeserializedMethod, because
        /// the attribute dictionary may not yet hold its entries at this point.
        /// </summary>
        public AzureUser(SerializationInfo info, StreamingContext ctxt)
        {

            m_struserPrincipalName = (String)info.GetValue("m_struserPrincipalName", typeof(string));
            m_Attributes = (Dictionary<string, object>)info.GetValue("m_Attributes", typeof(Dictionary<string, object>));
            m_lstUserGroups = (List<string>)info.GetValue("m_lstUserGroups", typeof(List<string>));

        }

        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            info.AddValue("m_struserPrincipalName", m_struserPrincipalName, typeof(string));
            info.AddValue("m_Attributes", m_Attributes, typeof(Dictionary<string, object>));
            info.AddValue("m_lstUserGroups", m_lstUserGroups, typeof(List<string>));

        }

        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            // A deserialized Dictionary fills in its entries only in its own OnDeserialization
            // callback, and the order of callbacks is not fixed. It is called here so the entries
            // exist before BuildEmailAddressList reads mail and proxyAddresses.
            m_Attributes.OnDeserialization(context);
            BuildEmailAddressList();
        }
        /// <summary>
        /// Builds the set from the principal name, every mail value and every proxyAddresses entry
        /// that starts with SMTP: in any case. The set ignores case, so copies of one address that
        /// differ only by case are kept once.
        /// </summary>
        private void BuildEmailAddressList()
        {
            string strEmail = "";
            m_strEmailAddresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            m_strEmailAddresses.Add(m_struserPrincipalName);

            foreach (string strM in this.GetAttribute("mail"))
            {
                m_strEmailAddresses.Add(strM);
            }

            foreach (string strProxy in this.GetAttribute("proxyAddresses"))
            {
                if (strProxy.IndexOf("SMTP:", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // Cuts the five-character prefix and colon and keeps the bare address. Primary
                    // SMTP: and secondary smtp: entries both pass the case-insensitive test;
                    // entries with other prefixes, such as X500:, are skipped.
                    strEmail = strProxy.Substring(5); // 4 + 1
                    m_strEmailAddresses.Add(strEmail);
                }
            }

        }


        public HashSet<string>  EmailAddresses
        {
            get
            {
                return m_strEmailAddresses;
            }
        }


        public List<string> UserGroups
        {
            get
            {
                return m_lstUserGroups;
            }
            set
            {
                m_lstUserGroups = value;
            }
        }

        public string PrincipalName
        {
            get
            {
                return m_struserPrincipalName;
            }
            set
            {
                m_struserPrincipalName = value;
            }
        }

        public string LastFindResult
        {
            get
            {
                return m_strLastFindResult;
            }
            set
            {
                m_strLastFindResult = value;
            }
        }

        /// <summary>
        /// Copies dAtt into a new map whose keys ignore case under the invariant culture, replacing
        /// any earlier attributes. If two keys in dAtt differ only by case, Add throws
        /// ArgumentException; a null dAtt also throws.
        /// </summary>
        public void SetAttributes(Dictionary<string, object> dAtt)
        {
            m_Attributes = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);

            foreach (var pair in dAtt)
            {
                m_Attributes.Add(pair.Key,pair.Value);
            }
            // Remove fields that aren't needed by the signature plus the ones that cannot be deserialised
            RemoveAttribute("assignedLicenses");
            RemoveAttribute("assignedPlans");
            RemoveAttribute("dirSyncEnabled");
            RemoveAttribute("provisionedPlans");
            RemoveAttribute("provisioningErrors");
            RemoveAttribute("passwordProfile");
            RemoveAttribute("passwordPolicies");
            RemoveAttribute("lastDirSyncTime");
        }

        private void RemoveAttribute(string strAttribute)
        {
            if (m_Attributes.ContainsKey(strAttribute))
            {
                m_Attributes.Remove(strAttribute);
            }
        }

        public string ObjectID
        {
            get
            {
                // Precondition: objectId must be present and non-null. Otherwise GetAttribute
                // returns an empty list and indexing [0] throws ArgumentOutOfRangeException.
                return GetAttribute("objectId")[0];
            }
        }

        public bool IsGroup
        {
            get
            {
                // Compares the first objectType value exactly, with case. A missing objectType
                // throws the same way as ObjectID.
                if (GetAttribute("objectType")[0] == "Group")
                {
                    return true;
                }
                return false;
            }

        }
        /// <summary>
        /// Returns an empty list for a missing key or a null value. A string gives one item;
        /// object[], ArrayList and JArray give one item per element through ToString; a Boolean
        /// gives True or False. Any other type also gives an empty list. Types are matched by their
        /// exact runtime type name, so subclasses do not count.
        /// </summary>
        public List<string> GetAttribute(string strKey)
        {
            List<String> lstRet = new List<string>();
            object obj;

            if (m_Attributes.ContainsKey(strKey) == true)
            {
                obj = m_Attributes[strKey];
                if (obj != null)
                {
                    if (obj.GetType() == typeof(String))
                    {
                        lstRet.Add(obj.ToString());
                    }
                    else
                    {
                        string strT = obj.GetType().ToString();
                        if (strT == "System.Object[]" || strT == "System.Collections.ArrayList")
                        {
                            System.Collections.IEnumerable objEnu = (System.Collections.IEnumerable)obj;
                            foreach (Object objEn in objEnu)
                            {
                                lstRet.Add(objEn.ToString());
                            }
                        }
                        if (strT == "Newtonsoft.Json.Linq.JArray")
                        {
                            foreach (Newtonsoft.Json.Linq.JToken objEn in (JArray)obj)
                            {
                                lstRet.Add(objEn.ToString());
                            }
                        }
                        if (strT == "System.Boolean")
                        {
                            lstRet.Add(obj.ToString());
                        }

                    }
                }
            }
            return lstRet;
        }
    }

    /// <summary>
    /// Holds one lookup name and tests users against it. Match may write LastFindResult on the user
    /// passed to it.
    /// </summary>
    public class AzureUserMatcher
    {
        private readonly string m_strUserName;

        public AzureUserMatcher(string strUser)
        {
            m_strUserName=strUser;
        }

        /// <summary>
        /// When EmailAddresses exists, the result is set membership alone, ignoring case, and none
        /// of the later checks run. Otherwise it tries, in order: the principal name ignoring case,
        /// LastFindResult as an exact case-sensitive compare, each mail value, then each SMTP:
        /// proxy address. A hit on mail or proxy stores the name in LastFindResult so the next call
        /// returns earlier.
        /// </summary>
        public bool Match(AzureUser objUser)
        {
            if (objUser.EmailAddresses != null)
            {
                return objUser.EmailAddresses.Contains(m_strUserName);
            }
 			
            if (string.Equals(objUser.PrincipalName, m_strUserName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (objUser.LastFindResult == m_strUserName)
            {
                return true;
            }

            foreach (string strM in objUser.GetAttribute("mail"))
            {
                if (string.Equals(strM, m_strUserName, StringComparison.OrdinalIgnoreCase))
                {
                    objUser.LastFindResult = m_strUserName;
                    return true;
                }
            }

            foreach (string strProxy in objUser.GetAttribute("proxyAddresses"))
            {
                if (strProxy.IndexOf("SMTP:", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // Uses the same five-character prefix cut as BuildEmailAddressList, so both
                    // search paths agree on what counts as an address.
                    string strEmail = strProxy.Substring(5);
                    if (string.Equals(strEmail, m_strUserName, StringComparison.OrdinalIgnoreCase))
                    {
                        objUser.LastFindResult = m_strUserName;
                        return true;
                    }
                }
            }
            return false;
        }
    }
    
}
