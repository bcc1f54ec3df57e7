/*
 * Enumerations and small structs shared by signature processing, licensing, directory access and
 * caching. Most members have explicit numbers, so their values do not depend on declaration order.
 * A second namespace holds the customer cache result, the expired-licence delegate and two
 * internal structs.
 */
using System;
using System.Collections.Generic;
using log4net;
using System.Configuration.Install;
using System.Runtime.CompilerServices;
using System.Configuration;
using System.Data.SqlClient;
using System.Web;
using System.Web.Caching;
using System.Net.Sockets;
using System.Web.SessionState;
using System.Xml.XPath;
using System.DirectoryServices.AccountManagement;
using Microsoft.Exchange.Data.Transport;

namespace SELSARIO.MailSignatureEnumerations
{
    public enum CUSTOMER_STATUS
    {
        CUSTOMER_STATUS_ACTIVE = 1,
        CUSTOMER_STATUS_DISABLED = 2
    }

    public enum SIGCONFIG_TYPE
    {
        SIGCONFIG_RULE = 0,
        SIGCONFIG_GROUP = 1
    }

    public enum META_DATA_TYPE
    {
        META_DATA_FORWARDREPLYSTRINGPLAIN = 1,
        META_DATA_FORWARDREPLYSTRINGHTML = 2,
        META_DATA_FORWARDREPLYSTRINGIPHONE = 3,
        META_DATA_OTHERDOMAINS = 4,
    }

    public enum EMAIL_INSERT_POSITION
    {
        INSERT_REPLY = 1, //Reply only within email body
        INSERT_FOOTER = 2,//Append at bottom of user email                                                             
        INSERT_HEADER = 3,//Prepend at top of user email
    }

    public enum EMAIL_INSERT_TYPE
    {
        EMAIL_INSERT_TYPE_ALL = 1,
        EMAIL_INSERT_TYPE_NEWONLY = 2,
        EMAIL_INSERT_TYPE_REPLYONLY = 3
    }

    public enum TNEF_FORMAT
    {
        TNEF_FORMAT_NONE = 0,
        TNEF_FORMAT_RTFCOMPRESSED = 1
    }

    /// <summary>
    /// Numbers are not in declaration order: FORMAT_TNEF is 0, FORMAT_NONE is 3 and
    /// FORMAT_PLAINTEXT_FROM_CRTF is 4, so conversions from integers must use these values.
    /// </summary>
    public enum PARSE_FORMAT
    {
        FORMAT_HTML = 1,
        FORMAT_PLAINTEXT = 2,
        FORMAT_TNEF = 0,
        FORMAT_PLAINTEXT_FROM_CRTF = 4,
        FORMAT_NONE = 3
    }

    public enum SIGNATURECONFIGURATION_TYPE
    {
        SIGCONFIGTYPE_MAINONLY = 1,
        SIGCONFIGTYPE_MAINANDLINKED = 2,
        SIGCONFIGTYPE_LINKEDONLY = 3
    }

    public enum SUBSIGBATURE_TYPE
    {
        SubSig_All = 1,
        SubSig_InternalUsers = 2,
        SubSig_ExternalUsers = 3,
        SubSig_MemberOfGroup = 4,
        SubSig_NOTMemberOfGroup = 5,
        SubSig_NotesFormula = 6,
        SubSig_SenderMemberOfAddresBookGroup = 7,
        SubSig_SenderNOTMemberOfAddresBookGroup = 8,
        SubSig_MemberOfGroupSendToETC = 9,
        SubSig_NOTMemberOfGroupSendToETC = 10,
        SubSig_RecipientMemberOfAddresBookGroup = 11,
        SubSig_RecipientNOTMemberOfAddresBookGroup = 12,
        SubSig_Rule = 13
    }

    /// <summary>
    /// Only the first member is numbered, so the rest count up from 0 (NAMELOOKUP is 1, GETTIME is
    /// 13); inserting a member in the middle renumbers every later one.
    /// </summary>
    internal enum PARSER_COMMANDS
    {
        DBLOOKUP = 0,
        NAMELOOKUP,
        FIELD,
        FORMULA,
        CRLF,
        FORMAT,
        SPACE,
        LDAPLOOKUP,
        INTEXT,
        USERNAME,
        IMAGE,
        RULE,
        GROUPMEMBER,
        GETTIME
    }

    /// <summary>
    /// Zero is the only success value; 99 is a catch-all set apart from the numbered checks 1 to
    /// 13.
    /// </summary>
    public enum LICENCE_STATUS
    {
        STATUS_LICENCEOK = 0,
        STATUS_LICENCETOSHORT = 1,
        STATUS_INVALIDKEY = 2,
        STATUS_INVALIDTYPE = 3,
        STATUS_INVALIDBAND = 4,
        STATUS_INVALIDBAND2 = 5,
        STATUS_INVALIDBAND3 = 6,
        STATUS_INVALIDDATE = 7,
        STATUS_INVALIDDATE2 = 8,
        STATUS_INVALIDDATE3 = 9,
        STATUS_DATEEXPIRED = 10,
        STATUS_SERVERUNKNOWN = 11,
        STATUS_SERVERUNKNOWN2 = 12,
        STATUS_INVALIDCERT = 13,
        STATUS_LICENCEERROR = 99
    }

    /// <summary>
    /// default(LICENCE_TYPE) is 0, which matches no named member; the unknown case is -1.
    /// </summary>
    public enum LICENCE_TYPE
    {
        LICENCETYPE_UNKNOWN = -1,
        LICENCETYPE_DATEEXPIRY = 2,
        LICENCETYPE_UNLIMITED_V4 = 7
    }

    public enum SERVER_STATUS
    {
        STATUS_UP = 0,
        STATUS_DOWN = 1
    }

    public enum SERVER_SQLUPDATE
    {
        SERVER_DOWN = 0,
        LICENCE_COUNTUSERS = 1,
        LICENCE_EXPIRED = 2
    }

    public enum CHANGE_MONITOR_TYPE
    {
        CHANGE_MONITOR_TYPE_SQLBROKER = 1,
        CHANGE_MONITOR_TYPE_NONE = 2
    }

    /// <summary>
    /// InitDirectory special-cases only DIRECTORYCACHE_NONE, so any other value, including the 0 of
    /// an unset DIRECTORYINIT_PROPERTIES, takes the full load path.
    /// </summary>
    public enum DIRECTORYCACHE_TYPE
    {
        DIRECTORYCACHE_ALL = 1,
        DIRECTORYCACHE_NONE = 2
    }

    public struct DIRECTORYINIT_PROPERTIES
    {
        public DIRECTORYCACHE_TYPE tDirectoryCache;
    }


    /// <summary>
    /// STATUS_SIGANTUREADDED (0) is the only success code; every other value means no signature was
    /// added.
    /// </summary>
    public enum SIGNATURE_STATUS
    {
        STATUS_SIGANTUREADDED = 0,//Success
        STATUS_ALREADYPROCESSED = 1,//Failed
        STATUS_NOSIGNATURE = 2,//Failed
        STATUS_GLOBALFILTER = 3,//Failed
        STATUS_INVALIDCACHE = 4,//Failed
        STATUS_INVALIDLICENCE = 5,//Failed
        STATUS_NOTINTERNAL = 6,//Failed
        STATUS_UNKNOWN = 7,//Failed
        STATUS_ERROR = 8,//Failed
        STATUS_NOFROMFIELD = 9,//Failed
        STATUS_DISABLED = 10,//Failed
        STATUS_NDR = 11//Failed
    }

    public struct SIGNATURE_PROPERTIES
    {
        public CUSTOMER_STATUS CustomerStatus;
        public String CustomerID;
    }

    /// <summary>
    /// Copies of this struct share the same EmailProperties dictionary, and a default instance has
    /// it null.
    /// </summary>
    public struct SIGNATURE_STATUS_EXT
    {
        public SIGNATURE_STATUS ReturnCode;
        public Dictionary<string, string> EmailProperties;
        public String MessageID;
        public String Configuration;
        public String UserPrincipal;
    }

    public enum SOURCE_DIRECTORY
    {
        SOURCE_DIRECTORY_ACTIVEDIRECTORY = 1,
        SOURCE_DIRECTORY_GRAPHAPI = 2
    }

    /// <summary>
    /// Passed to InitDirectory along with the domain and credentials.
    /// </summary>
    public enum GRAPH_CLIENTTYPE
    {
        GRAPH_CLIENTTYPE_OLD = 0,
        GRAPH_CLIENTTYPE_MULTITENANT_FROMCONFIGFILE = 1
    }
}

namespace SELSARIO.MailSignature
{
    public struct CustomerCacheResult
    {
        public SignatureConfigurationListItem CustomerObject;
        public CUSTOMER_CACHE_STATUS CacheStatus;
    }

    public enum CUSTOMER_CACHE_STATUS
    {
        STATUS_OK = 0,
        STATUS_LOCKTIMEOUT = 1,
        STATUS_RELAY = 2,
        STATUS_INTERNALERROR = 3,
        /// <summary>
        /// 99 stays apart from the numbered statuses 0 to 3.
        /// </summary>
        STATUS_UNKNOWN = 99,
    }

    public delegate void ExpiredLicenceEventHandler();

    /// <summary>
    /// Copies of this struct share one PrincipalContext object, so disposing it through one copy
    /// affects every copy.
    /// </summary>
    struct sContext
    {
        public PrincipalContext pPrincipalCtx;
        public String strDomain, strU, strP;
    }

    struct sIphoneLanguage
    {
        public string strOn, strAt, strWrote, strForward;
    }
}
#pragma warning restore 1591
