/*
 * Holds one tenant's directory connection settings (tenant, app id, key) plus cached groups and
 * users, and saves or restores them through custom ISerializable field names. LoadGroupCache
 * requests "groups" with GetJSONRequest and deserializes each reply into dynamic dictionaries.
 * ProcessGroupCacheJSON copies each page into a temporary case-insensitive id-to-name dictionary,
 * and the loader follows odata.nextLink pages through GetSkipToken before swapping the finished
 * dictionary into m_pGroupCache. Per-user lookup dictionaries are created on demand and shared
 * from m_objUserLookupCache under a lock.
 */
namespace SELSARIO.MailSignature
{
	using Microsoft.Exchange.Data.TextConverters;
	using System;
	using System.Collections.Generic;
	using System.DirectoryServices;
	using System.DirectoryServices.ActiveDirectory;
	using System.Data;
	using System.Diagnostics;
	using System.IO.Compression;
	using System.Linq;
	using System.Net.Mail;
	using System.Security.Cryptography;
	using System.Security.Permissions;
	using System.Security.Principal;
	using System.Web;
	using System.Web.Script.Serialization;
	using Microsoft.CSharp;
	using System.Runtime.Serialization;
	using System.Security;
	using log4net;
	using Microsoft.IdentityModel.Clients.ActiveDirectory;
	using Microsoft.ServiceBus;
	using StackExchange.Redis;
    using System.Threading;
	using SELSARIO.MailSignatureConfig;

	[Serializable]
	public partial class DirectoryFunctions_GraphAPI : DirectoryFunctions, ISerializable
	{
		private AuthenticationResult m_authResult;
		private string m_strTenant;
		private string m_strAppID;
		private string m_strKey;
		private string m_strCacheServer;
		/// <summary>
		/// Serialized with the other settings, but read back through GetValueWithCheck, so data
		/// written without it restores as GRAPH_CLIENTTYPE_OLD.
		/// </summary>
		private SELSARIO.MailSignatureEnumerations.GRAPH_CLIENTTYPE m_tClientType;
		/// <summary>
		/// Maps group object id to display name; LoadGroupCache replaces the whole dictionary
		/// rather than editing it in place.
		/// </summary>
		private Dictionary<string, string> m_pGroupCache;
		private List<AzureUser> m_pUserCache;
        private IDatabase m_UserCache = null;        

        static readonly ILog m_log = LogManager.GetLogger(typeof(DirectoryFunctions_GraphAPI));

		private bool m_bSingle = true;

        public IDatabase UserCache { set { m_UserCache = value; } }

        private const string AzureAdPrincipalId = "00000002-0000-0000-c000-000000000000";
		private const string GraphApiServiceHost = "graph.windows.net";

		private SELSARIO.MailSignatureEnumerations.DIRECTORYCACHE_TYPE m_tDirectoryCacheType = SELSARIO.MailSignatureEnumerations.DIRECTORYCACHE_TYPE.DIRECTORYCACHE_ALL;

		/// <summary>
		/// One dictionary per user name, keyed with the default case-sensitive comparer, so "Ann"
		/// and "ann" get separate entries.
		/// </summary>
		private Dictionary<string, Dictionary<string, string>> m_objUserLookupCache =
			new Dictionary<string, Dictionary<string, string>>();
		private ReaderWriterLock m_objCacheLock = new ReaderWriterLock();

		public string TenantID
		{
			get
			{
				return m_strTenant;
			}
		}

		public string AppID
		{
			get
			{
				return m_strAppID;
			}
		}

		public string Key
		{
			get
			{
				return m_strKey;
			}
		}

		public Dictionary<string, string> AllGroups
		{
			get
			{
				return m_pGroupCache;
			}
		}

		public List<AzureUser> AllUsers
		{
			get
			{
				return m_pUserCache;
			}
		}

		public SELSARIO.MailSignatureEnumerations.DIRECTORYCACHE_TYPE DirectoryCacheType
		{
			get { return m_tDirectoryCacheType; }
			set { m_tDirectoryCacheType = value; }
		}

		public override string GetPhysComputerName()
		{
			string strMachineName = "";
			// Only an empty string becomes "<unknown>"; a null result is returned unchanged.
			strMachineName = XMLConfig.GetComputerDNSString();

			if (strMachineName == "")
				strMachineName = "<unknown>";

			return strMachineName; 
		}

		public override string DirectoryName()
		{
			return m_strTenant;
		}

		public DirectoryFunctions_GraphAPI() 
		{
		} 

		public T GetValueWithCheck<T>(SerializationInfo info, string strField, T tDefault)
		{
			T tRtn;

			// info.GetValue throws when the name is absent; any exception here is logged as a
			// warning and tDefault is returned, so the object still loads.
			try
			{               
				tRtn = (T)info.GetValue(strField, typeof(T));
			}
			catch (Exception e)
			{                
				m_log.Warn("GetValueWithCheck:Exception getting field:" + strField+ ":" + e.Message);
				return tDefault;
			}

			return tRtn;
		}

		public DirectoryFunctions_GraphAPI(SerializationInfo info, StreamingContext ctxt)
		{             
			// Except for m_tClientType, every field is read with plain GetValue, so a missing name
			// throws and deserialization fails; the user lookup cache and DirectoryCacheType keep
			// their field initializer values instead of being restored.
			m_bSingle=(bool)info.GetValue("m_bSingle", typeof(bool));

            m_strTenant = (string)info.GetValue("m_strTenant", typeof(string));
            m_strAppID = (string)info.GetValue("m_strAppID", typeof(string));
            m_strKey = (string)info.GetValue("m_strKey", typeof(string));

            m_pGroupCache = (Dictionary<string, string>)info.GetValue("m_pGroupCache", typeof(Dictionary<string, string>));
			m_pUserCache = (List<AzureUser>)info.GetValue("m_pUserCache", typeof(List<AzureUser>));
			m_tClientType = GetValueWithCheck(info,"m_tClientType", SELSARIO.MailSignatureEnumerations.GRAPH_CLIENTTYPE.GRAPH_CLIENTTYPE_OLD);
		}

		public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
		{
			// These names must match the strings read in the serialization constructor exactly, or
			// restoring throws.
			info.AddValue("m_bSingle", m_bSingle);

			info.AddValue("m_strTenant", m_strTenant);
			info.AddValue("m_strAppID", m_strAppID);
			info.AddValue("m_strKey", m_strKey);

			info.AddValue("m_pGroupCache", m_pGroupCache);
			info.AddValue("m_pUserCache", m_pUserCache);
			info.AddValue("m_tClientType", m_tClientType);
		}

		/// <summary>
		/// Returns the per-user dictionary, creating and registering an empty one on first request
		/// so later calls get the same instance. The check and Add run under a lock on the
		/// dictionary, so concurrent requests for one name get the same stored instance.
		/// </summary>
		public override Dictionary<string, string> GetUserLookupCache(string strUserName)
		{
			lock (m_objUserLookupCache)
			{
				if (m_objUserLookupCache.ContainsKey(strUserName))
				{
					return m_objUserLookupCache[strUserName];
				}
				else
				{
					Dictionary<string, string> objRtn = new Dictionary<string, string>();
					try
					{
						// If Add throws, the error is logged but the new dictionary is still
						// returned, unregistered, so the next call creates another.
						m_objUserLookupCache.Add(strUserName, objRtn);
					}
					catch (Exception e)
					{
						m_log.Error("GetUserLookupCache:" + e.Message);
					}
					return objRtn;
				}
			}
		}


		public override string GetLicComputerName ()
		{
			return m_strTenant;
		}

		public override bool IsSameUser(string strDirName, string strEmailAddress)
		{
			return string.Equals(strDirName, strEmailAddress, StringComparison.OrdinalIgnoreCase);
		}

		public override void InitSingleObject()
		{
		}

		private void ProcessGroupCacheJSON(Dictionary<string, string> pTempGroupCache, dynamic d)
        {
			// JavaScriptSerializer turns a JSON object into a string-keyed dictionary, which is
			// why ContainsKey and indexers work on the dynamic value.
			if (d.ContainsKey("value"))
			{
				// The "value" JSON array comes back as object[] (.NET) or ArrayList (Mono); groups
				// lacking an id or a name are logged and skipped, not added.
				foreach (dynamic group in (System.Collections.IEnumerable)d["value"])
				{
                    if (group.ContainsKey("objectId"))
                    {
                        string strObjectId = group["objectId"];
                        if (group.ContainsKey("displayName"))
                        {
                            string strDisplayName = group["displayName"];
                            // Add throws on a repeated object id (compared case-insensitively in
                            // LoadGroupCache's dictionary), and the exception leaves
                            // LoadGroupCache.
                            pTempGroupCache.Add(strObjectId, strDisplayName);
                        }
                        else
                        {
							m_log.Fatal("ProcessGroupCacheJSON-No name in JSON for id" + strObjectId);
						}
					}
					else
					{
						m_log.Fatal("ProcessGroupCacheJSON-No objecID in JSON");
					}
				}
			}
			else
			{
				// A page without "value" adds nothing, but the caller still checks it for a next
				// link.
				m_log.Fatal("ProcessGroupCacheJSON-No VALUE in JSON");
			}

			m_log.Info("ProcessGroupCacheJSON:Processed groups:" + pTempGroupCache.Count);
		}

		private bool LoadGroupCache(string strAuthToken)
		{
			bool bRtn = false;
			m_log.Debug("LoadGroupCache:START:");
            string strResponse = "";
            string strFilter = "";

            strFilter = "groups";
            strResponse = GetJSONRequest(strAuthToken, "GET", strFilter, "", "", "");            

            // Case-insensitive keys, so a lookup by object id matches whatever letter case the
            // caller uses.
            Dictionary<string, string> pTempGroupCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);            
            
            JavaScriptSerializer ser = new System.Web.Script.Serialization.JavaScriptSerializer();            
            var d = ser.Deserialize<dynamic>(strResponse);

			ProcessGroupCacheJSON(pTempGroupCache, d);

            // Each page names the next one; the loop stops at the first page without
            // odata.nextLink, passing only the extracted skip token to GetJSONRequest.
            while (d.ContainsKey("odata.nextLink"))
			{
				m_log.Debug("LoadGroupCache:Next link foubnd:");
                string nextLink = d["odata.nextLink"];                
                strResponse = GetJSONRequest(strAuthToken, "GET", strFilter, "", GetSkipToken(nextLink), "");               
                ser = new System.Web.Script.Serialization.JavaScriptSerializer();
                d = ser.Deserialize<dynamic>(strResponse);
                ProcessGroupCacheJSON(pTempGroupCache, d);
            }

			// Assigned only after every page is processed, so readers keep the previous cache
			// until loading completes, and an exception mid-way leaves it untouched.
			m_pGroupCache = pTempGroupCache;
		    
			// The method only returns true; failures surface as exceptions from the request,
			// deserialization or Add.
			bRtn = true;

			m_log.Debug("LoadGroupCache:End:" + bRtn.ToString());

			return bRtn;
		}
	}
}
