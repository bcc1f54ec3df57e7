/*
 * Runs a named public method from a given DLL inside a throwaway sandboxed application domain,
 * holds signature images as Base64 keyed by name, and answers Active Directory questions for the
 * signature logic. The AD class keeps a list of principal contexts that InitSingleObject,
 * InitDirectory or AddADPrincipalContext must fill before the lookups that walk it can find
 * anything. Those lookups go through the list in order and stop at the first domain that answers,
 * so the order in which contexts are added decides which domain wins. Results come back through
 * return values and ref parameters.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Reflection;
using System.Security.Policy;
using System.Security;
using System.Security.Permissions;
using System.Security.Principal;
using System.IO;
using System.Net.Mail;
using System.Net.Mime;
using System.Runtime.Serialization;
using System.Text;

using log4net;


using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;

using SELSARIO.MailSignatureStringTools;
using SELSARIO.MailSignatureEnumerations;
using SELSARIO.MailSignatureEmailHeaders;


using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Routing;



namespace SELSARIO.MailSignature
{
	/// <summary>
	/// Works across two domains: the static Call runs in the caller's domain, while an instance
	/// created inside the sandbox runs CallInternal. Deriving from MarshalByRefObject makes
	/// CreateInstanceAndUnwrap return a proxy, so the DLL loads in the sandbox and not in the
	/// caller's domain.
	/// </summary>
	class AppDomLoader : MarshalByRefObject
	{
		private static readonly log4net.ILog m_log = LogManager.GetLogger(typeof(SELSARIO.MailSignature.AppDomLoader));

		/// <summary>
		/// Runs inside the sandbox domain. Loads the DLL by path, creates the named type through
		/// its public parameterless constructor, and invokes the public method of that name. If
		/// several public overloads share the name, GetMethod throws AmbiguousMatchException, which
		/// Call catches like any other failure.
		/// </summary>
		private object CallInternal(String strDLL, String strTypeName, String strMethod, ref object[] parameters)
		{
			// LoadFile loads into the current domain, which here is the sandbox, so the loaded
			// types go away when Call unloads it.
			Assembly currentAss = System.Reflection.Assembly.LoadFile(strDLL);

			// Get an instance of a type defined in loaded asm, then the
			// requested method.
			object objInstance = currentAss.CreateInstance(strTypeName);
			Type type = objInstance.GetType();
			MethodInfo mi = type.GetMethod(strMethod);
			// The return value is marshalled back across the domain boundary, so it has to be
			// serializable or itself a MarshalByRefObject.
			return mi.Invoke(objInstance, parameters);
		}
		public static string AssemblyDirectory
		{
			get
			{
				UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
				string path = Uri.UnescapeDataString(uri.Path);
				return Path.GetDirectoryName(path);
			}
		}

		// Class level members
		public static T Call<T>(string strBase, String strDLL, String strTypeName, String strMethod, ref object[] parameters)
		{
			// Create a Evidence for the proposed sandbox.
			Evidence ev = new Evidence();
			// Intranet zone evidence makes GetStandardSandbox return the intranet permission set
			// as the base, which the next lines widen.
			ev.AddHostEvidence(new Zone(SecurityZone.Intranet));
			// Create the PermissionSet and all permissions to it.
			PermissionSet permSet = SecurityManager.GetStandardSandbox(ev);
			// Read and path-discovery rights are granted only under strBase. LoadFile inside the
			// sandbox needs those rights on the file itself, so strDLL has to lie under strBase.
			// No write access is added.
			permSet.AddPermission(new FileIOPermission(FileIOPermissionAccess.Read | FileIOPermissionAccess.PathDiscovery, strBase));
			// Execution permission is what lets code in the sandbox run at all.
			permSet.AddPermission(new SecurityPermission(SecurityPermissionFlag.Execution));
			// Create the AppDomainSetup instance.
			AppDomainSetup domainSetup = new AppDomainSetup
			{
				ApplicationBase = AssemblyDirectory,
			};

			// Create the sand boxed domain.
			AppDomain objDomain = AppDomain.CreateDomain("Sandboxed Domain-" + Guid.NewGuid(), ev, domainSetup, permSet, null);

			// The loader is created in the sandbox from this same assembly, which is found through
			// ApplicationBase, the directory of this assembly; the cast applies to the returned
			// proxy.
			AppDomLoader objLoader = (AppDomLoader)objDomain.CreateInstanceAndUnwrap(
			System.Reflection.Assembly.GetExecutingAssembly().FullName,
			typeof(AppDomLoader).FullName);

			T obj;
			try
			{
				// This call crosses into the sandbox. Any exception thrown there lands in the
				// catch below, including a failed load, a type that is not found (null instance),
				// or a result that can't be cast to T.
				obj = (T)objLoader.CallInternal(strDLL, strTypeName, strMethod, ref parameters);
			}
			catch (Exception objException)
			{
				// Only the message is logged at error level; the full exception text with its
				// stack trace goes out at info level.
				m_log.Error("Failed to execture:" + objException.Message);
				m_log.Info(objException.ToString());

				// On any failure the caller gets default(T), such as null for reference types or 0
				// for int, the same value a method could return on success.
				obj = default(T);
			}
			// Unloading drops the sandbox and the DLL it loaded; it runs both after success and
			// after a caught failure.
			AppDomain.Unload(objDomain);

			return obj;
		}

	}

	/// <summary>
	/// Helper class that stores binary data - in this case AD User images - which can be used as inline images
	/// It keeps an internal dictionary of a file and a content-id (we assume the file is already sored securely)
	/// </summary>
	public class BinaryData
	{
		/// <summary>
		/// Keyed by image name with the default case-sensitive comparison; the first image added
		/// under a name is the one kept.
		/// </summary>
		private System.Collections.Generic.Dictionary<string, SELSARIO.MailSignature.SignatureImage> m_ImageData = new System.Collections.Generic.Dictionary<string, SELSARIO.MailSignature.SignatureImage>();
		private static readonly log4net.ILog log = LogManager.GetLogger(typeof(SELSARIO.MailSignature.BinaryData));

		/// <summary>
		/// Adds an image to dictionary to be track.
		/// </summary>
		/// <param name="strName">Primarily just a name</param>
		/// <param name="bImageData">The image data</param>
		/// <param name="strType">The images type</param>
		public bool AddImage(string strName, byte[] bImageData, string strType)
		{
			// Keeps both the raw bytes and a Base64 copy wrapped at 76 characters per line
			// (InsertLineBreaks); ContentID is left unset here. A null bImageData makes
			// Convert.ToBase64String throw before anything is stored.
			log.Debug("AddImage(NAME):Start");
			log.Debug("AddImage(NAME):Adding Image:" + strName + ":" + strType);
			SELSARIO.MailSignature.SignatureImage objImage = new SELSARIO.MailSignature.SignatureImage();
			objImage.ImageName = strName;
			objImage.ImageType = strType;
			objImage.RawData = bImageData;
			objImage.ImageData = Convert.ToBase64String(bImageData, Base64FormattingOptions.InsertLineBreaks);
			// A duplicate name is only logged: the stored image stays, the new one is discarded,
			// and the method still returns true.
			if (m_ImageData.ContainsKey(strName))
			{
				log.Warn("AddImage(NAME):Object already contains a key with name:" + strName);
			}
			else
			{
				m_ImageData.Add(strName, objImage);
			}
			log.Debug("AddImage(NAME):eND");
			return true;
		}
		public bool AddImage(string strName, SELSARIO.MailSignature.SignatureImage objImage)
		{
			// The caller's object is stored by reference, so later changes to it show through this
			// dictionary.
			log.Debug("AddImage(object):Start");
			if (m_ImageData.ContainsKey(strName))
			{
				log.Warn("AddImage(object):Object already contains a key with name:" + strName);
			}
			else
			{
				m_ImageData.Add(strName, objImage);
			}
			return true;
		}
		/// <summary>
		/// Fetches the dictionary with the memeber variables
		/// </summary>
		public System.Collections.Generic.Dictionary<string, SELSARIO.MailSignature.SignatureImage> Images
		{
			get
			{
				// Returns the live dictionary, so a caller's changes land directly in this object
				// without the duplicate-name warning of AddImage.
				return m_ImageData;
			}
		}
		/// <summary>
		/// How many images in the dictionary
		/// </summary>
		public int Count
		{
			get
			{
				return m_ImageData.Count;
			}
		}

	}

	public class CachedUser
	{
		public CachedUser()
		{
		}
	}

	/// <summary>
	/// Contract a directory backend fulfils for the signature logic; DirectoryFunctions_AD below
	/// implements it over Active Directory. Methods returning bool report whether the lookup
	/// succeeded and hand results back through their ref parameters.
	/// </summary>
	public abstract class DirectoryFunctions 
	{
		// SUBS
		public abstract string GetPhysComputerName();
		public abstract string GetLicComputerName();
		public abstract void InitSingleObject();
		public abstract bool InitDirectory(GRAPH_CLIENTTYPE tClientType, string strDomain, string strID, string strPasswordKey, DIRECTORYCACHE_TYPE tDirectoryCacheType);
		public abstract void InitDirectorySimple(GRAPH_CLIENTTYPE tClientType, string strDomain, string strID, string strPasswordKey);
		public abstract void AddADPrincipalContext(string strDomain, string strU, string strP);
		public abstract bool GetUserDistinguishedNameFromEmailAddress(string strEmail, ref string strDistingushedName);
		public abstract bool IsInternalUser(string strUserName, ref System.Collections.Generic.List<string> lstUserGroups, ref string strDistingushedName);
		public abstract bool IsInternalUser(string strUserName, ref string strDistingushedName);

		public abstract bool DoNameLookup(string strKey, string strField, string strListSep, bool bEscape, ref string pData);
		public abstract SELSARIO.MailSignature.SignatureImage GetImageFromAD(string strKey, string strAtt);
		public abstract bool IsUserMemberOfGroup(string strUser, string strGroup);
		public abstract List<string> LoadAcceptedDomains();
		public abstract List<string> LoadDisabledUsers();
		public abstract int CountUsers(SignatureConfigurationCache objCache);
		public abstract System.Collections.Generic.Dictionary<string, string> GetUserLookupCache(string strUserName);

		public abstract string DirectoryName();
		public abstract bool IsSameUser(string strDirName, string strEmailAddress);

	}

	// AD IMPLEMENTATION of the directory functions
	[Serializable()]
	public class DirectoryFunctions_AD : DirectoryFunctions, ISerializable
	{
		// Class members
		private List<sContext> m_PrincipalCtx = new List<sContext>();
		/// <summary>
		/// True until InitDirectory runs. LoadAcceptedDomains reads it to choose between binding
		/// with the process's own credentials and binding with each context's stored ones. It is
		/// the only field that is serialized.
		/// </summary>
		bool m_bSingle = true;

		/// <summary>
		/// Deserialization restores only the mode flag and rebuilds one default-domain context.
		/// Contexts added with credentials are not carried over a round trip.
		/// </summary>
		public DirectoryFunctions_AD(SerializationInfo info, StreamingContext ctxt)
		{
			m_bSingle = (bool)info.GetValue("m_bSingle", typeof(bool));
			InitSingleObject();
		}

		public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
		{
			info.AddValue("m_bSingle", m_bSingle);
		}

		// Class methods
		private static readonly log4net.ILog m_log = LogManager.GetLogger(typeof(SELSARIO.MailSignature.DirectoryFunctions_AD));
		/// <summary>
		/// Starts with an empty context list; one of the Init or Add methods has to run before
		/// lookups over the list can find anything.
		/// </summary>
		public DirectoryFunctions_AD()
		{
		}

		public override string DirectoryName()
		{
			return "DEFAULT";
		}
		public override void InitSingleObject()
		{
			// With ContextType.Domain and no name, the context binds to the machine's own domain
			// with the process's credentials. strDomain, strU and strP stay null, and
			// IsInternalUser takes a null strDomain to mean the default naming context.
			PrincipalContext pPrincipalCtx = new PrincipalContext(ContextType.Domain);
			sContext objTemp;

			objTemp = new sContext();
			objTemp.pPrincipalCtx = pPrincipalCtx;

			m_PrincipalCtx.Add(objTemp);
		}


		public override bool InitDirectory(GRAPH_CLIENTTYPE tClientType, string strDomain, string strID, string strPasswordKey, DIRECTORYCACHE_TYPE tDirectoryCacheType)
		{
			m_log.Debug("InitDirectory:START:" + strDomain);
			// If the domain cannot be reached, the failure surfaces as an exception from this
			// constructor and not as a false return; every other path returns true.
			PrincipalContext pPrincipalCtx = new PrincipalContext(ContextType.Domain, strDomain, strID, strPasswordKey);
			sContext objTemp;

			objTemp = new sContext();
			objTemp.pPrincipalCtx = pPrincipalCtx;
			// The domain and credentials are stored next to the context because
			// LoadAcceptedDomains and IsInternalUser use them to bind DirectoryEntry objects
			// directly.
			objTemp.strDomain = strDomain;
			objTemp.strU = strID;
			objTemp.strP = strPasswordKey;

			m_PrincipalCtx.Add(objTemp);
			// After any credentialed domain is added, LoadAcceptedDomains takes the multi-mode
			// path for every context in the list, including one added by InitSingleObject.
			m_bSingle = false;
			m_log.Debug("InitDirectory:END:" + strDomain);
			return (true);
		}

		public override void InitDirectorySimple(GRAPH_CLIENTTYPE tClientType, string strDomain, string strID, string strPasswordKey)
		{
		}

		/// <summary>
		/// We may want to search the directory within the email service, so might make a new directory object and require
		/// a different serch method. This stub fetches the users email recipct table from or directory (pre-processed into the cache!)
		/// </summary>
		/// <param name="strUserName">The user we want a picture for</param>
		public override Dictionary<string, string> GetUserLookupCache(string strUserName)
		{
			return new Dictionary<string, string>();
		}
		public override List<string> LoadDisabledUsers()
		{
			// Callers get null here, not an empty list.
			return null;
		}
		public override List<string> LoadAcceptedDomains()
		{
			m_log.Debug("LoadAcceptedDomains:START");
			List<string> lstDomainNames = new List<string>();
			// Each context contributes the accepted domains found in its forest's configuration
			// partition. Results from several contexts are appended without removing duplicates.
			foreach (sContext pCtx in m_PrincipalCtx)
			{
				DirectoryEntry objEntryRoot;
				DirectoryEntry objEntryConfig;
				if (m_bSingle == true)
				{
					m_log.Debug("LoadAcceptedDomains:Single Mode - using local AD");
					// Single Mode will search the local domain
					objEntryRoot = new DirectoryEntry("LDAP://" + pCtx.pPrincipalCtx.ConnectedServer + "/RootDSE");
					// RootDSE is read first because the configuration partition's DN differs from
					// forest to forest. Its configurationnamingcontext value, for example
					// "CN=Configuration,DC=x,DC=y", becomes the search base on the same server.
					objEntryConfig = new DirectoryEntry("LDAP://" + pCtx.pPrincipalCtx.ConnectedServer + "/" + objEntryRoot.Properties["configurationnamingcontext"].Value);
				}
				else
				{
					m_log.Debug("LoadAcceptedDomains:Multi Mode");
					m_log.Debug("LoadAcceptedDomains:Multi Mode - looking for Server:" + pCtx.pPrincipalCtx.ConnectedServer);

					objEntryRoot = new DirectoryEntry("LDAP://" + pCtx.pPrincipalCtx.ConnectedServer + "/RootDSE", pCtx.strU, pCtx.strP);
					objEntryConfig = new DirectoryEntry("LDAP://" + pCtx.pPrincipalCtx.ConnectedServer + "/" + objEntryRoot.Properties["configurationnamingcontext"].Value, pCtx.strU, pCtx.strP);

				}
				// The root and configuration entries, searcher and results are disposed at the end of
				// each pass. A result's own entry is not: under Mono it shares the search connection.
				using DirectoryEntry objRoot = objEntryRoot, objConfig = objEntryConfig;
				using DirectorySearcher objSearcher = new DirectorySearcher(objEntryConfig);

				objSearcher.Filter = "(objectClass=msExchAcceptedDomain)";
				objSearcher.SearchScope = SearchScope.Subtree;

				using SearchResultCollection objResults = objSearcher.FindAll();
				foreach (SearchResult searchResult in objResults)
				{
					// GetDirectoryEntry binds a new entry for each result and reads
					// msExchAcceptedDomainName from that entry, not from the search result's
					// loaded properties.
					DirectoryEntry objData = searchResult.GetDirectoryEntry();

					lstDomainNames.Add(objData.Properties["msExchAcceptedDomainName"].Value.ToString());
					m_log.Debug("LoadAcceptedDomains:Added domain:" + objData.Properties["msExchAcceptedDomainName"].Value.ToString());
				}
			}
			m_log.Debug("LoadAcceptedDomains:End");
			return lstDomainNames;
		}
		public override int CountUsers(SignatureConfigurationCache objCache)
		{

			m_log.Debug("CountUsers-Start");
			int iRetVal = 0;
			// Counts members of the group whose sAMAccountName is "Domain Users". The context used
			// here is a fresh one on the machine's domain, not the configured context list.
			string strGroupName = "Domain Users";
			EmailHeaders objHeaders = new EmailHeaders();
			PrincipalContext pPrincipalCtx = new PrincipalContext(ContextType.Domain);


			GroupPrincipal gPrincl = GroupPrincipal.FindByIdentity(pPrincipalCtx, IdentityType.SamAccountName, strGroupName);
			if (gPrincl != null)
			{
				// GetMembers(false) lists direct members only, without expanding nested groups.
				foreach (UserPrincipal uPrinc in gPrincl.GetMembers(false))
				{
					String strDist = uPrinc.DistinguishedName;
					List<string> lstGroups = new List<string>();


					m_log.Debug("CountUsers-Checking:" + strDist);
					// GetAuthorizationGroups returns the user's security groups, including nested
					// ones. Only GroupPrincipal entries go into lstGroups, and only by name.
					foreach (Principal group in uPrinc.GetAuthorizationGroups())
					{
						if (group is GroupPrincipal)
						{
							lstGroups.Add(group.Name);
							m_log.Debug("CountUsers:added group:" + group.Name);
						}
					}

					m_log.Debug("CountUsers:Checking configurations");
					// A user is counted when GetConfigurationDocuments returns non-null for their
					// DN and group names; the same EmailHeaders instance is passed for every user.
					// For example, three direct members of whom two have a configuration give a
					// result of 2.
					if (objCache.GetConfigurationDocuments(strDist, lstGroups, ref objHeaders) == null)
					{
						m_log.Debug("CountUsers:no config assigned:" + strDist);
					}
					else
					{
						m_log.Debug("CountUsers:config assigned:" + strDist);
						iRetVal++;
					}
				}
				gPrincl.Dispose();
				pPrincipalCtx.Dispose();
			}
			else
			{
				m_log.Warn("CountUsers-ditn not find any users!");
			}
			m_log.Debug("CountUsers-End");
			return iRetVal;
		}

		public override bool IsUserMemberOfGroup(string strUser, string strGroup)
		{
			bool bRetVal = false;

			GroupPrincipal gPrincl = null;
			foreach (sContext objCtx in m_PrincipalCtx)
			{
				// The group is matched by any identity form FindByIdentity accepts, in the first
				// context that has it. The user is then looked up separately by DN, so the group
				// and the user may come from different contexts.
				gPrincl = GroupPrincipal.FindByIdentity(objCtx.pPrincipalCtx, strGroup);
				if (gPrincl != null)
				{
					break;
				}
			}
			if (gPrincl == null)
			{
				m_log.Warn("IsUserMemberOfGroup-Group not found in AD:" + strGroup);
			}
			else
			{
				m_log.Debug("IsUserMemberOfGroup-got group:" + strGroup);

				UserPrincipal user = null;
				foreach (sContext objCtx in m_PrincipalCtx)
				{
					user = UserPrincipal.FindByIdentity(objCtx.pPrincipalCtx, IdentityType.DistinguishedName, strUser);
					if (user != null)
					{
						break;
					}
				}

				if (user == null)
				{
					m_log.Warn("IsUserMemberOfGroup-User not found in AD:" + strUser);
				}
				else
				{
					m_log.Debug("IsUserMemberOfGroup-Got User:" + strUser);

					if (user.IsMemberOf(gPrincl) == true)
					{
						m_log.Debug("IsUserMemberOfGroup-ISMemer is true");
						bRetVal = true;
					}
					else
					{
						m_log.Debug("IsUserMemberOfGroup-ISMemer is false");
					}

				}
			}
			// False both when the group or user is missing and when the user is not a member; the
			// missing cases are only logged.
			return (bRetVal);
		}

		/// <summary>
		/// Will attempt to get the unserlying data from its name
		/// </summary>
		/// <param name="strKey">Distinguished name new</param>
		/// <param name="strAtt">The LDAP parameter to read from</param>
		/// <returns>Null on error, or a signature image object otherwise</returns>
		public override SELSARIO.MailSignature.SignatureImage GetImageFromAD(string strKey, string strAtt)
		{
			// Returns null when no context finds the user, when the attribute is absent, or when
			// its value is not a byte array; only a byte-array value produces an image.
			SELSARIO.MailSignature.SignatureImage objImgDat = null;
			m_log.Debug("GetImageFromAD:Start");
			m_log.Debug("GetImageFromAD:Looking for user:" + strKey);

			String strDist;

			UserPrincipal pUser = null;
			foreach (sContext objCtx in m_PrincipalCtx)
			{
				// strKey is matched only as a distinguished name; other identity forms find
				// nothing here.
				pUser = UserPrincipal.FindByIdentity(objCtx.pPrincipalCtx, IdentityType.DistinguishedName, strKey);
				if (pUser != null)
				{
					break;
				}
			}
			if (pUser == null)
			{
				m_log.Debug("GetImageFromAD:User not found");
			}
			else
			{
				strDist = pUser.DistinguishedName;
				m_log.Debug("GetImageFromAD:get Disting Name:" + strDist);

				// Get image
				DirectoryEntry pDE = (pUser.GetUnderlyingObject() as DirectoryEntry);

				if (pDE.Properties.Contains(strAtt) == true)
				{
					byte[] pImg = (pDE.Properties[strAtt].Value) as byte[];
					if (pImg == null)
					{
						m_log.Warn("GetImageFromAD:Field not an array - is it really an image?:" + strAtt);
					}
					else
					{
						objImgDat = new SELSARIO.MailSignature.SignatureImage();
						objImgDat.ImageData = Convert.ToBase64String(pImg, Base64FormattingOptions.InsertLineBreaks);
						objImgDat.ImageName = strAtt;
						// The type comes from the Base64 text through
						// StringTools.GetImageExtention, not from the attribute name.
						objImgDat.ImageType = StringTools.GetImageExtention(objImgDat.ImageData);
						// The ContentID begins with the current millisecond (0 to 999), so calls
						// made at different millisecond values get different IDs. For example, at
						// millisecond 42 with strAtt "thumbnailPhoto" it reads
						// "42_ADImagethumbnailPhoto." followed by the derived type.
						objImgDat.ContentID = System.DateTime.Now.Millisecond.ToString() + "_ADImage" + strAtt + "." + objImgDat.ImageType;
						objImgDat.RawData = pImg;
					}
				}
				else
				{
					m_log.Warn("GetImageFromAD:Field not available:" + strAtt);
				}
			}
			m_log.Debug("GetImageFromAD:End");
			return objImgDat;
		}

		public override bool DoNameLookup(string strKey, string strField, string strListSep, bool bEscape, ref string pData)
		{
			bool bRetVal = false;

			// Searches the contexts in order by DN. The first one that knows the user supplies the
			// attribute.
			UserPrincipal pUser = null;
			foreach (sContext objCtx in m_PrincipalCtx)
			{

				pUser = UserPrincipal.FindByIdentity(objCtx.pPrincipalCtx, IdentityType.DistinguishedName, strKey);
				if (pUser != null)
					break;
			}

			if (pUser != null)
			{
				// pData is set to the DN before the field check, so when the field is missing the
				// method returns false while pData already holds the user's DN.
				pData = pUser.DistinguishedName;
				m_log.Debug("DoNAMELookup:Get DistgName:" + pData);

				DirectoryEntry pDE = (pUser.GetUnderlyingObject() as DirectoryEntry);

				if (pDE.Properties.Contains(strField) == true)
				{
					pData = "";
					// Values of a multi-valued attribute are joined with strListSep: the values
					// "Sales" and "North" with separator ", " give "Sales, North". Each value is
					// cast to string.
					foreach (string lData in pDE.Properties[strField])
					{
						if (pData == "")
						{
							pData = lData;
						}
						else
						{
							pData = pData + strListSep + lData;
						}
					}
					// Embedded CRLF pairs also become strListSep, so "Street 1\r\nTown" with
					// separator "<br>" becomes "Street 1<br>Town".
					pData = pData.Replace("\r\n", strListSep);
					if (bEscape == true)
					{
						// Backslashes are doubled before quotes are escaped; in the reverse order
						// the backslash added for each quote would be doubled as well. Example:
						// a"b\c becomes a\"b\\c.
						pData = pData.Replace("\\", "\\\\");
						pData = pData.Replace("\"", "\\\"");
					}
					m_log.Debug("DoNAMELookup:Returning data:" + pData);

					bRetVal = true;
				}
				else
				{
					m_log.Warn("DoNAMELookup:Field is not found:" + strField + ":" + pData);
				}

			}
			else
			{
				m_log.Debug("DoNAMELookup:Fialed to find the UserPrincipal for:" + strKey);
			}

			return(bRetVal);
		}
		/// <summary>
		/// Fetched the distrinished name from an email address search
		/// </summary>
		/// <param name="strEmail">Email address to search with</param>
		/// <param name="strDistingushedName">The returned address</param>
		/// <returns>TRUE of ok</returns>
		public override bool GetUserDistinguishedNameFromEmailAddress(string strEmail, ref string strDistingushedName)
		{
			bool bRetVal = false;


			m_log.Debug("GetUserDistinguishedNameFromEmailAddress:Start");
			m_log.Debug("GetUserDistinguishedNameFromEmailAddress:Looking for:" + strEmail);

			UserPrincipal pUser = null;
			// Query by example: a UserPrincipal with only EmailAddress set matches users whose
			// mail equals strEmail. The first context with a hit wins, and strDistingushedName is
			// left untouched when no context matches.
			foreach(sContext objCtx in m_PrincipalCtx)
			{
				using UserPrincipal pQuery = new UserPrincipal(objCtx.pPrincipalCtx)
				{
					EmailAddress = strEmail,
				};

				using PrincipalSearcher pSS = new PrincipalSearcher(pQuery);
				pUser = pSS.FindOne() as UserPrincipal;
				if (pUser != null)
					break;
			}
			if (pUser != null)
			{
				strDistingushedName = pUser.DistinguishedName;
				bRetVal = true;
				m_log.Debug("GetUserDistinguishedNameFromEmailAddress:Get Disng Name:" + strDistingushedName);
			}

			m_log.Debug("GetUserDistinguishedNameFromEmailAddress:End:");
			return (bRetVal);
		}

		/// <summary>
		/// Overwrites the last four bytes of the user's SID, its RID, with primaryGroupID in
		/// BitConverter's byte order, which gives the SID of the user's primary group. The array is
		/// changed in place and returned. Example: ID 1000 (0x3E8) on a little-endian machine
		/// writes E8 03 00 00 into the final four bytes.
		/// </summary>
		private Byte[] CreatePrimaryGroupSID(Byte[] userSid, Int32 primaryGroupID)
		{
			//  Convert the primaryGroupId to binary and overlay it 
			//  on top of the user SID.
			Byte[] pgID = BitConverter.GetBytes(primaryGroupID);
			for (int i = 0; i < pgID.Length; i++)
				userSid.SetValue(pgID[i], userSid.Length - (pgID.Length - i));
			return userSid;
		}

		/// <summary>
		/// Hex-encodes each byte as two uppercase digits, so {0x0A, 0xFF} gives "0AFF" and an empty
		/// array gives "".
		/// </summary>
		string BuildOctetString(byte[] bytes)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < bytes.Length; i++)
			{
				sb.Append(bytes[i].ToString("X2"));
			}
			return sb.ToString();
		}

		/// <summary>
		/// Replaces each character with a special meaning in an LDAP filter by a backslash and two
		/// hex digits, so the value cannot change the filter's structure: a*(b) becomes
		/// a\2a\28b\29. A null value is returned unchanged.
		/// </summary>
		private static string EscapeLdapFilterValue(string strValue)
		{
			if (strValue == null)
			{
				return strValue;
			}
			StringBuilder sb = new StringBuilder();
			foreach (char c in strValue)
			{
				switch (c)
				{
					case '\\':
						sb.Append("\\5c");
						break;
					case '*':
						sb.Append("\\2a");
						break;
					case '(':
						sb.Append("\\28");
						break;
					case ')':
						sb.Append("\\29");
						break;
					case '\0':
						sb.Append("\\00");
						break;
					default:
						sb.Append(c);
						break;
				}
			}
			return sb.ToString();
		}

		public void AddOUToList(String strPath, ref List<String> lstUserGroups)
		{
			string inputString;
			int offset;
			string sSearch = @"LDAP://";
			offset = strPath.IndexOf(sSearch, StringComparison.OrdinalIgnoreCase);

			if (offset == 0)
			{
				inputString = System.Text.RegularExpressions.Regex.Replace(strPath.Substring("LDAP://".Length), "^[^=/]+/", "");

				offset = inputString.IndexOf(@"CN=");
				if (offset == 0)
				{
					// The first comma that is not escaped, as in "CN=Jones\, Dan,OU=Staff".
					offset = System.Text.RegularExpressions.Regex.Match(inputString, @"^(?:[^\\,]|\\.)*,").Length - 1;
					if (offset >= 0)
					{
						inputString = inputString.Substring(offset + 1);
						// Only a CN= or OU= parent is added; an object sitting directly under a
						// DC= component adds nothing.
						if (inputString.IndexOf(@"CN=") == 0 || inputString.IndexOf(@"OU=") == 0)
						{
							lstUserGroups.Add(inputString);
						}
					}
				}
			}
		}
		public override bool IsInternalUser(string strUserName, ref string strDistingushedName)
		{
			m_log.Fatal("NOT IMPLEMEMETED");
			return (false);
			
		}
		/// <summary>
		/// Fills lstUserGroups with the primary group, the parent container and every group the
		/// user belongs to directly or through nesting. Names and distinguished names are both
		/// added. The first domain with a user whose mail attribute matches wins; a mail-enabled
		/// group or a contact with that address is no user.
		/// </summary>
		public override bool IsInternalUser(string strUserName, ref List<string> lstUserGroups, ref string strDistingushedName)
		{
			m_log.Debug("IsInternalUser:START");
			foreach (sContext objCtx in m_PrincipalCtx)
			{
				DirectoryEntry de = null;
				if (objCtx.strDomain == null)
				{
					de = new DirectoryEntry();
				}
				else
				{
					de = new DirectoryEntry(@"LDAP://" + objCtx.strDomain, objCtx.strU, objCtx.strP);
				}
				// The entry, searchers and results are disposed at the end of each pass.
				using DirectoryEntry objEntry = de;

				// Find the Users primary group

				using DirectorySearcher objSearcher = new DirectorySearcher(de)
				{
					Filter = String.Format("(&(objectClass=user)(mail={0}))", EscapeLdapFilterValue(strUserName)),
					SearchScope = System.DirectoryServices.SearchScope.Subtree,
					PropertiesToLoad =
					{
						"distinguishedName",
						"primaryGroupID",
						"objectSid"
					}
				};
				// The mail value is escaped, so characters such as '*' or ')' in the address match
				// literally. A miss moves on to the next context.
				SearchResult result = objSearcher.FindOne();

				if (result == null)
				{
					m_log.Debug("IsInternalUser:Not an internal user:LOOP");
				}
				else
				{
					int intPrimaryGroupID;
					String parsedSID;
					String parsedDistName;

					// If primaryGroupID cannot be parsed, TryParse leaves 0 and the search below
					// looks for a SID whose RID is 0.
					int.TryParse(result.Properties["primaryGroupID"][0].ToString(), out intPrimaryGroupID);

					parsedSID = result.Properties["objectSid"][0].ToString();

					// objectSid normally comes back as a byte array. Only when it does not is the
					// SID read again through the user's principal and its underlying
					// DirectoryEntry.
					Byte[] bUserSid = (result.Properties["objectSid"][0] as byte[]) ?? (byte[])((DirectoryEntry)UserPrincipal.FindByIdentity(objCtx.pPrincipalCtx, IdentityType.DistinguishedName, result.Properties["distinguishedname"][0].ToString()).GetUnderlyingObject()).Properties["objectSid"].Value;
					// The 0 tells SecurityIdentifier where the binary SID starts in the array.
					var sid = new SecurityIdentifier(CreatePrimaryGroupSID(bUserSid, intPrimaryGroupID), 0);


					// From here we got the primary ID - but not be able to work with it!

					// Then we enumerate the group and see what users/groups we got

					using DirectorySearcher objSearcher2 = new DirectorySearcher(de)
						{
							Filter = string.Format("(objectSid={0})", sid.ToString()),
							SearchScope = System.DirectoryServices.SearchScope.Subtree,
							PropertiesToLoad =
							{
								"distinguishedName",
								"name"
							}
						};
					// The filter uses the SID's string form, which the directory accepts for
					// objectSid. A miss is logged, and the method goes on without the primary
					// group.
					SearchResult result2 = objSearcher2.FindOne();

					if (result2 == null)
					{
						m_log.Warn("IsInternalUser:Failed to find primary group:" + parsedSID);
					}
					else
					{
						string parsedGroupName;

						parsedGroupName = result2.Properties["name"][0].ToString();
						parsedDistName = result2.Properties["distinguishedName"][0].ToString();
						// The group goes in twice, once by name and once by DN, the same pattern
						// used for the nested groups below.
						lstUserGroups.Add(parsedGroupName);
						lstUserGroups.Add(parsedDistName);
					}

					// We can also add the parsed dist name.

					strDistingushedName = result.Properties["distinguishedname"][0].ToString();
					AddOUToList(result.Path, ref lstUserGroups);

					// Here we take that parsed distinguished name as a base, and look for anything that member of us
					String objectToSearchFor = "(member:1.2.840.113556.1.4.1941:=" + EscapeLdapFilterValue(strDistingushedName) + ")";
					// Enumerate that!!

					// Just calling new on it didn't work so well - this code would enumerate the CNs of all the groups too
					using DirectorySearcher searcher = new DirectorySearcher(de);
					// With CacheResults off, results are not kept in memory after they are
					// enumerated; the collection is walked only once.
					searcher.CacheResults = false;
					searcher.Filter = objectToSearchFor;
					searcher.SearchScope = System.DirectoryServices.SearchScope.Subtree;
					// cn is loaded but never copied, because only "name" and "distinguishedname"
					// are handled in the switch.
					searcher.PropertiesToLoad.Add("cn");
					searcher.PropertiesToLoad.Add("name");
					searcher.PropertiesToLoad.Add("distinguishedName");


					using SearchResultCollection objResults = searcher.FindAll();
					foreach (SearchResult result3 in objResults)
					{
						// Remove the CN for the Name
						foreach (string element in result3.Properties.PropertyNames)
						{
							// Search result property names come back in lower case, which is why
							// the labels read "name" and "distinguishedname". The always-returned
							// "adspath" and the loaded "cn" fall through to default.
							switch (element)
							{
								case "name":
										lstUserGroups.Add(result3.Properties[element][0].ToString());
										m_log.Debug("IsInternalUser:added group:" + result3.Properties[element][0].ToString());
									break;
								case "distinguishedname":
										lstUserGroups.Add(result3.Properties[element][0].ToString());
										m_log.Debug("IsInternalUser:added group-DIST:" + result3.Properties[element][0].ToString());
									break;
								default:
									break;
							}
						}

					}
					// lstUserGroups is only appended to, never cleared, so entries the caller
					// already had stay in front of the ones added here.
					return (true);
				}
			}
			m_log.Debug("IsInternalUser:Not an internal user");
			m_log.Debug("IsInternalUser:END(1)");
			// Reached only after every context failed to find a user with that mail, or at once
			// when the context list is empty.
			return (false);


		}
		public bool IsInternalUserOLD(string strUserName, ref List<String> lstUserGroups, ref String strDistingushedName)
		{
			// Works through the account-management API: it finds the user by email address, then
			// adds the name and, when present, the DN of each security group from
			// GetAuthorizationGroups. It returns true once the user is found, even if listing the
			// groups fails part way.
			bool bRetVal = false;

			m_log.Debug("IsInternalUser:START");
			m_log.Debug("IsInternalUser:Searching for:" + strUserName);

			UserPrincipal pUser = null;
			foreach (sContext objCtx in m_PrincipalCtx)
			{
				using UserPrincipal pQuery = new UserPrincipal(objCtx.pPrincipalCtx)
				{
					EmailAddress = strUserName,
				};

				using PrincipalSearcher pSS = new PrincipalSearcher(pQuery);
				pUser = pSS.FindOne() as UserPrincipal;
				if (pUser != null)
					break;
			}
			if (pUser == null)
			{
				m_log.Debug("IsInternalUser:Not an internal user");
				// Not found - number isnt an internal client
			}
			else
			{
				strDistingushedName = pUser.DistinguishedName;
				m_log.Debug("IsInternalUser:found user:" + strDistingushedName);

				bRetVal = true;
				try
				{
					// The enumerator is driven by hand so that an error while reading one entry is
					// logged and the loop continues. An error thrown by MoveNext itself ends the
					// listing in the outer catch.
					System.Collections.Generic.IEnumerator<Principal> pE = pUser.GetAuthorizationGroups().GetEnumerator();

					using (pE)
					{
					// We need to unroll the enumerator, as on some configurations it cause errors
							m_log.Debug("IsInternalUser:Starting while loop:");
						while (pE.MoveNext())
						{
							try
							{
								m_log.Debug("IsInternalUser:Starting while Try block:");
								Principal p = pE.Current;


								// Need to tidy up this next block! Note: For the persistant cache we just need the distinguished name
								// as we'll do the expansion by hand.
								if (p is GroupPrincipal)
								{
									lstUserGroups.Add(p.Name);
									m_log.Debug("IsInternalUser:added group:" + p.Name);
									if (p.DistinguishedName != null)
									{
										m_log.Debug("IsInternalUser:added group-DIST:" + p.DistinguishedName);
										lstUserGroups.Add(p.DistinguishedName);
									}

								}
								else
								{
									m_log.Debug("IsInternalUser:not a group:" + p.Name);
								}
							}
							catch (NoMatchingPrincipalException e2)
							{
								m_log.Warn("IsInternalUser-Failed to get Auth Groups(2):" + e2.Message);
							}
							catch (Exception e)
							{
								m_log.Warn("IsInternalUser-Failed to get Auth Groups(3):" + e.Message);
							}
						}
						}
				}
				catch (Exception e)
				{
					// Groups collected before the failure stay in lstUserGroups, and bRetVal stays
					// true.
					m_log.Fatal("IsInternalUser-Failed to get Auth Groups:" + e.Message);
					m_log.Fatal(e.StackTrace.ToString());
				}
			}
			m_log.Debug("IsInternalUser:END");

			return bRetVal;
		}

		public override string GetLicComputerName()
		{
			// For AD the licence name equals the physical name: the computer's DN, or its bare
			// machine name if that lookup fails.
			return GetPhysComputerName();
		}

		public override bool IsSameUser(string strDirName, string strEmailAddress)
		{
			// Plain case-insensitive ordinal comparison with no directory lookup: "ABC" and "abc"
			// count as the same user.
			if (string.Equals(strDirName, strEmailAddress, StringComparison.OrdinalIgnoreCase))
			{
				return (true);
			}
			else
			{
				return (false);
			}

		}
		/// <summary>
		/// Fetches the system name set by the environment. Moved out of standard functions as different
		/// directory libraies may implement it in different ways
		/// </summary>
		/// <returns>Server name</returns>
		public override string GetPhysComputerName()
		{
			// Keeps Environment.MachineName when the computer object is not found in the machine's
			// domain. The result is therefore either a DN such as "CN=SRV1,OU=Servers,DC=x" or a
			// bare name like "SRV1".
			string lComputer = System.Environment.MachineName;

			PrincipalContext ctx = new PrincipalContext(ContextType.Domain);
			ComputerPrincipal pCP = ComputerPrincipal.FindByIdentity(ctx, lComputer);

			if (pCP == null)
			{
				m_log.Warn("GetComputerName-failed to find the server in AD:" + lComputer);
			}
			else
			{
				lComputer = pCP.DistinguishedName;

				lComputer = pCP.DistinguishedName;
				m_log.Debug("GetComputerName-Found DistinguishedName:" + lComputer);
			}
			return (lComputer);
		}
		public override void AddADPrincipalContext(string strDomain, string strU, string strP)
		{
			m_log.Debug("AddADPrincipalContext-Start");
			// Adds a credentialed context like InitDirectory but leaves m_bSingle unchanged, so
			// LoadAcceptedDomains keeps its current binding mode, including for this new context.
			PrincipalContext pPrincipalCtx = new PrincipalContext(ContextType.Domain, strDomain, strU, strP);
			m_log.Debug("AddADPrincipalContext-Start:" + pPrincipalCtx.Name);
			sContext objTemp;

			objTemp = new sContext();
			objTemp.pPrincipalCtx = pPrincipalCtx;
			objTemp.strDomain = strDomain;
			objTemp.strU = strU;
			objTemp.strP = strP;


			m_PrincipalCtx.Add(objTemp);
			m_log.Debug("AddPrincipalContext-End");
		}
	}




}
