// Stands in for System.DirectoryServices.AccountManagement, which Mono lacks: only the members
// DirectoryFunctions_AD and sContext call, done as LDAP searches against the domain controller (here the
// LDAP stand-in in stubs/ldap) with Novell.Directory.Ldap, the LDAP library under Mono's
// System.DirectoryServices. A context without a server name uses the appSetting ADServer, else the
// environment variable ADSERVER, else 127.0.0.1.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.DirectoryServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Novell.Directory.Ldap;

namespace System.DirectoryServices.AccountManagement
{
	public enum ContextType
	{
		Machine = 0,
		Domain = 1,
		ApplicationDirectory = 2,
	}

	public enum IdentityType
	{
		SamAccountName = 0,
		Name = 1,
		UserPrincipalName = 2,
		DistinguishedName = 3,
		Sid = 4,
		Guid = 5,
	}

	public class NoMatchingPrincipalException : Exception
	{
		public NoMatchingPrincipalException() { }
		public NoMatchingPrincipalException(string message) : base(message) { }
	}

	public class PrincipalContext : IDisposable
	{
		private static readonly string[] m_Attributes = { "distinguishedName", "name", "objectClass", "objectSid", "primaryGroupID" };
		private readonly string m_strServer, m_strUser, m_strPassword;
		internal readonly string m_strNamingContext;
		// Attributes of Octet String syntax in the server's subschema.
		internal readonly List<string> m_BinaryAttributes = new List<string>();

		public PrincipalContext(ContextType contextType) : this(contextType, null, null, null)
		{
		}

		/// <summary>
		/// Connects and binds at once, as the framework's does, so a wrong server or password fails here.
		/// </summary>
		public PrincipalContext(ContextType contextType, string name, string userName, string password)
		{
			Name = name;
			m_strServer = name ?? ConfigurationManager.AppSettings["ADServer"] ?? Environment.GetEnvironmentVariable("ADSERVER") ?? "127.0.0.1";
			m_strUser = userName;
			m_strPassword = password;
			LdapEntry objRoot = Search("", LdapConnection.SCOPE_BASE, "(objectClass=*)", null)[0];
			m_strNamingContext = objRoot.getAttribute("defaultNamingContext").StringValue;
			LdapEntry objSchema = Search(objRoot.getAttribute("subschemaSubentry").StringValue, LdapConnection.SCOPE_BASE, "(objectClass=*)", new[] { "attributeTypes" })[0];
			foreach (string strType in objSchema.getAttribute("attributeTypes").StringValueArray)
			{
				Match m = Regex.Match(strType, @"NAME '([^']+)'.*SYNTAX '?1\.3\.6\.1\.4\.1\.1466\.115\.121\.1\.40'?");
				if (m.Success)
				{
					m_BinaryAttributes.Add(m.Groups[1].Value);
				}
			}
		}

		public string ConnectedServer
		{
			get { return m_strServer; }
		}

		public string Name { get; private set; }

		public void Dispose()
		{
		}

		// One connection per server and account, kept open: Mono's LDAP client aborts its reader thread
		// when a connection is closed, which the runtime does not always survive.
		private static readonly Dictionary<string, LdapConnection> s_Connections = new Dictionary<string, LdapConnection>();

		internal List<LdapEntry> Search(string strBase, int iScope, string strFilter, string[] lstAttributes)
		{
			List<LdapEntry> lstRet = new List<LdapEntry>();
			lock (s_Connections)
			{
				LdapConnection objConn;
				string strKey = m_strServer + "|" + m_strUser + "|" + m_strPassword;
				if (!s_Connections.TryGetValue(strKey, out objConn) || !objConn.Connected)
				{
					string[] lstServer = m_strServer.Split(':');
					objConn = new LdapConnection();
					objConn.Connect(lstServer[0], lstServer.Length > 1 ? int.Parse(lstServer[1]) : LdapConnection.DEFAULT_PORT);
					if (m_strUser != null)
					{
						objConn.Bind(LdapConnection.Ldap_V3, m_strUser, m_strPassword);
					}
					s_Connections[strKey] = objConn;
				}
				LdapSearchResults objResults = objConn.Search(strBase, iScope, strFilter, lstAttributes, false);
				while (objResults.hasMore())
				{
					lstRet.Add(objResults.next());
				}
			}
			return lstRet;
		}

		/// <summary>
		/// The principals of the domain matching an LDAP filter, each as the class its objectClass names.
		/// </summary>
		internal List<Principal> FindAll(string strFilter)
		{
			List<Principal> lstRet = new List<Principal>();
			foreach (LdapEntry objEntry in Search(m_strNamingContext, LdapConnection.SCOPE_SUB, strFilter, m_Attributes))
			{
				List<string> lstClasses = new List<string>(objEntry.getAttribute("objectClass").StringValueArray);
				Principal objPrincipal;
				if (lstClasses.Contains("computer"))
				{
					objPrincipal = new ComputerPrincipal();
				}
				else if (lstClasses.Contains("user"))
				{
					objPrincipal = new UserPrincipal();
				}
				else if (lstClasses.Contains("group"))
				{
					objPrincipal = new GroupPrincipal();
				}
				else
				{
					continue;
				}
				objPrincipal.Load(this, objEntry);
				lstRet.Add(objPrincipal);
			}
			return lstRet;
		}

		internal Principal FindOne(string strFilter)
		{
			List<Principal> lstFound = FindAll(strFilter);
			return lstFound.Count == 0 ? null : lstFound[0];
		}

		internal DirectoryEntry GetEntry(string strDN)
		{
			return new DirectoryEntry("LDAP://" + m_strServer + "/" + strDN, m_strUser, m_strPassword);
		}

		internal static byte[] Bytes(LdapAttribute objAttr)
		{
			sbyte[] lstValue = objAttr.ByteValue;
			byte[] lstRet = new byte[lstValue.Length];
			Buffer.BlockCopy(lstValue, 0, lstRet, 0, lstValue.Length);
			return lstRet;
		}

		/// <summary>
		/// RFC 4515 escaping of a filter value.
		/// </summary>
		internal static string Escape(string strValue)
		{
			StringBuilder sb = new StringBuilder();
			foreach (char c in strValue)
			{
				if (c == '\\' || c == '*' || c == '(' || c == ')' || c == '\0')
				{
					sb.Append("\\" + ((int)c).ToString("x2"));
				}
				else
				{
					sb.Append(c);
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Filter for FindByIdentity; without an identity type any of the names matches.
		/// </summary>
		internal static string IdentityFilter(IdentityType? tType, string strValue)
		{
			string v = Escape(strValue);
			switch (tType)
			{
				case IdentityType.DistinguishedName: return "(distinguishedName=" + v + ")";
				case IdentityType.SamAccountName: return "(sAMAccountName=" + Escape(strValue.Substring(strValue.IndexOf('\\') + 1)) + ")";
				case IdentityType.UserPrincipalName: return "(userPrincipalName=" + v + ")";
				case IdentityType.Name: return "(name=" + v + ")";
				case IdentityType.Sid: return "(objectSid=" + v + ")";
				case null: return "(|(sAMAccountName=" + v + ")(name=" + v + ")(userPrincipalName=" + v + ")(distinguishedName=" + v + "))";
				default: throw new NotSupportedException(tType.ToString());
			}
		}
	}

	public abstract class Principal : IDisposable
	{
		internal PrincipalContext m_ctx;
		internal byte[] m_Sid;
		internal int m_iPrimaryGroupID;

		public string Name { get; private set; }
		public string DistinguishedName { get; private set; }

		internal void Load(PrincipalContext ctx, LdapEntry objEntry)
		{
			m_ctx = ctx;
			DistinguishedName = objEntry.DN;
			Name = objEntry.getAttribute("name")?.StringValue;
			LdapAttribute objSid = objEntry.getAttribute("objectSid");
			m_Sid = objSid == null ? null : PrincipalContext.Bytes(objSid);
			LdapAttribute objPrimary = objEntry.getAttribute("primaryGroupID");
			m_iPrimaryGroupID = objPrimary == null ? 0 : int.Parse(objPrimary.StringValue);
		}

		/// <summary>
		/// SID of the primary group: the principal's own SID with its last part (the RID) replaced.
		/// </summary>
		internal string PrimaryGroupSid()
		{
			if (m_Sid == null || m_iPrimaryGroupID == 0)
			{
				return null;
			}
			string strSid = new SecurityIdentifier(m_Sid, 0).ToString();
			return strSid.Substring(0, strSid.LastIndexOf('-') + 1) + m_iPrimaryGroupID;
		}

		/// <summary>
		/// The object's DirectoryEntry. Mono's DirectoryEntry hands binary values back as text, so those
		/// of binary attributes are put back as bytes, read through LDAP.
		/// </summary>
		public object GetUnderlyingObject()
		{
			DirectoryEntry objEntry = m_ctx.GetEntry(DistinguishedName);
			LdapEntry objRaw = m_ctx.Search(DistinguishedName, LdapConnection.SCOPE_BASE, "(objectClass=*)", m_ctx.m_BinaryAttributes.ToArray())[0];
			foreach (string strAttr in m_ctx.m_BinaryAttributes)
			{
				LdapAttribute objAttr = objRaw.getAttribute(strAttr);
				if (objAttr != null && objEntry.Properties.Contains(strAttr))
				{
					objEntry.Properties[strAttr].Value = PrincipalContext.Bytes(objAttr);
				}
			}
			return objEntry;
		}

		/// <summary>
		/// Direct membership, or the group is the principal's primary group (which AD keeps out of the
		/// group's member attribute). Nested groups do not count.
		/// </summary>
		public bool IsMemberOf(GroupPrincipal group)
		{
			if (group.m_Sid != null && new SecurityIdentifier(group.m_Sid, 0).ToString() == PrimaryGroupSid())
			{
				return true;
			}
			return m_ctx.FindOne("(&(distinguishedName=" + PrincipalContext.Escape(group.DistinguishedName) + ")(member=" + PrincipalContext.Escape(DistinguishedName) + "))") != null;
		}

		public void Dispose()
		{
		}
	}

	public class UserPrincipal : Principal
	{
		internal const string ClassFilter = "(objectClass=user)(!(objectClass=computer))";

		internal UserPrincipal()
		{
		}

		/// <summary>
		/// An example for PrincipalSearcher: the users whose set properties match.
		/// </summary>
		public UserPrincipal(PrincipalContext context)
		{
			m_ctx = context;
		}

		public string EmailAddress { get; set; }

		public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
		{
			return (UserPrincipal)context.FindOne("(&" + ClassFilter + PrincipalContext.IdentityFilter(identityType, identityValue) + ")");
		}

		/// <summary>
		/// The groups the user is in, directly or through nested groups, and the primary group.
		/// </summary>
		public IEnumerable<Principal> GetAuthorizationGroups()
		{
			List<Principal> lstGroups = m_ctx.FindAll("(&(objectClass=group)(member:1.2.840.113556.1.4.1941:=" + PrincipalContext.Escape(DistinguishedName) + "))");
			string strPrimary = PrimaryGroupSid();
			if (strPrimary != null)
			{
				lstGroups.AddRange(m_ctx.FindAll("(&(objectClass=group)(objectSid=" + strPrimary + "))"));
			}
			return lstGroups;
		}
	}

	public class GroupPrincipal : Principal
	{
		public static GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue)
		{
			return (GroupPrincipal)context.FindOne("(&(objectClass=group)" + PrincipalContext.IdentityFilter(null, identityValue) + ")");
		}

		public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
		{
			return (GroupPrincipal)context.FindOne("(&(objectClass=group)" + PrincipalContext.IdentityFilter(identityType, identityValue) + ")");
		}

		/// <summary>
		/// Direct members, including those for whom this is the primary group. Only the non-recursive
		/// form is called.
		/// </summary>
		public IEnumerable<Principal> GetMembers(bool recursive)
		{
			if (recursive)
			{
				throw new NotSupportedException("GetMembers(true)");
			}
			string strFilter = "(memberOf=" + PrincipalContext.Escape(DistinguishedName) + ")";
			if (m_Sid != null)
			{
				string strSid = new SecurityIdentifier(m_Sid, 0).ToString();
				strFilter = "(|" + strFilter + "(primaryGroupID=" + strSid.Substring(strSid.LastIndexOf('-') + 1) + "))";
			}
			return m_ctx.FindAll(strFilter);
		}
	}

	public class ComputerPrincipal : Principal
	{
		public static ComputerPrincipal FindByIdentity(PrincipalContext context, string identityValue)
		{
			return (ComputerPrincipal)context.FindOne("(&(objectClass=computer)" + PrincipalContext.IdentityFilter(null, identityValue) + ")");
		}
	}

	public class PrincipalSearcher : IDisposable
	{
		private readonly Principal m_objQuery;

		public PrincipalSearcher(Principal queryFilter)
		{
			m_objQuery = queryFilter;
		}

		/// <summary>
		/// The first user matching the example's set properties (only EmailAddress is used by callers).
		/// </summary>
		public Principal FindOne()
		{
			UserPrincipal objUser = (UserPrincipal)m_objQuery;
			string strFilter = "(&" + UserPrincipal.ClassFilter + (objUser.EmailAddress == null ? "" : "(mail=" + PrincipalContext.Escape(objUser.EmailAddress) + ")") + ")";
			return objUser.m_ctx.FindOne(strFilter);
		}

		public void Dispose()
		{
		}
	}
}
