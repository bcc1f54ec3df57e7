/*
 * Implements the directory lookups for a tenant over Microsoft Graph, from signing in to sending
 * requests. InitDirectory stores the cache mode and calls InitDirectorySimple, and fails when no
 * app id or key results. In cached mode it then loads groups, users and user groups with one
 * token; otherwise it starts with empty caches. LoadDisabledUsers and CountUsers only walk the
 * loaded user list. Requests get a bearer header from GetAuthorizationHeader, which reuses the
 * token until shortly before it expires. GetGraphResponse sends each request synchronously and
 * throws on a non-success status, and GetSkipToken pulls the paging token out of a nextLink so it
 * can be passed back in as strSkipToken.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Linq.Expressions;
using System.DirectoryServices.AccountManagement;
using System.Runtime.Serialization;
using System.Runtime.Caching;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using log4net;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using Microsoft.IdentityModel.Clients.ActiveDirectory;

using Microsoft.ServiceBus;
using Microsoft.ServiceBus.Messaging;
using System.Collections.Concurrent;
using StackExchange.Redis;


using MailSignatureAzure;
using System.Dynamic;
using SELSARIO.MailSignatureConfig;
using SELSARIO.MailSignatureEnumerations;
using SELSARIO.MailSignatureEmailHeaders;


#pragma warning disable 1591

namespace SELSARIO.MailSignature
{
    public partial class DirectoryFunctions_GraphAPI : DirectoryFunctions, ISerializable
    {
        /// <summary>
        /// Shared by all instances and tenants; the Authorization header is set on each request
        /// message rather than on the client, so one tenant's token never rides on another tenant's
        /// request.
        /// </summary>
        private static readonly HttpClient m_objHttpClient = new HttpClient();

        public override bool InitDirectory(GRAPH_CLIENTTYPE tClientType, string strDomain, string strID, string strPasswordKey, DIRECTORYCACHE_TYPE tDirectoryCacheType)
        {
            m_tDirectoryCacheType = tDirectoryCacheType;
            InitDirectorySimple(tClientType, strDomain, strID, strPasswordKey);
            // On a false return neither cache has been assigned by this method, so callers must
            // not go on to read the user or group lists.
            if ((m_strAppID == "") || (m_strKey == ""))
            {
                return false;
            }

            if (tDirectoryCacheType == DIRECTORYCACHE_TYPE.DIRECTORYCACHE_NONE)
            {
                // Users are fetched on demand (cache server, then Graph), so the lists start empty.
                m_pGroupCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                m_pUserCache = new List<AzureUser>();
            }
            else
            {
                // Groups first: the user group load maps member group ids through the group cache.
                string strToken = GetAuthorizationHeader();
                LoadGroupCache(strToken);
                LoadUserCache(strToken);
                LoadUserGroups(strToken);
            }
            m_log.Debug("InitDirectory:END:" + strDomain);
            return true;
        }

        public override List<string> LoadDisabledUsers()
        {
            List<string> lstDisabled = new List<string>();
            foreach (AzureUser objUser in m_pUserCache)
            {
                // The attribute is read as text, so a disabled account shows as a value containing
                // "False"; any value without that substring is counted as enabled.
                if (objUser.GetAttribute("accountEnabled").Contains("False"))
                {
                    lstDisabled.Add(objUser.PrincipalName);
                }
            }
            return lstDisabled;
        }

        public override int CountUsers(SignatureConfigurationCache objCache)
        {
            int iRetVal = 0;
            EmailHeaders objHeaders = new EmailHeaders();
            foreach (AzureUser objUser in m_pUserCache)
            {
                // A user counts when the configuration cache returns a non-null result; a missing
                // group list becomes an empty one so such users are still checked, and one
                // EmailHeaders object is reused for every user.
                if (objCache.GetConfigurationDocuments(objUser.PrincipalName, objUser.UserGroups ?? new List<string>(), ref objHeaders) != null)
                {
                    iRetVal++;
                }
            }
            m_log.Debug("CountUsers-End:" + iRetVal);
            return iRetVal;
        }

        /// <summary>
        /// Signs in with the tenant's app id and key (client credentials) and keeps the token,
        /// signing in again when it is missing (e.g. after loading from the cache) or about to expire.
        /// </summary>
        private string GetAuthorizationHeader()
        {
            // Example: a token with four minutes left is replaced, while one with six minutes left
            // is reused; a null result also covers the first call.
            if ((m_authResult == null) || (m_authResult.ExpiresOn <= DateTimeOffset.UtcNow.AddMinutes(5)))
            {
                AuthenticationContext objContext = new AuthenticationContext(XMLConfig.GetGraphAuthority() + m_strTenant, false);
                ClientCredential objCredential = new ClientCredential(m_strAppID, m_strKey);
                // The async sign-in runs on the thread pool and is waited on with Result, so this
                // blocks the caller, and a failure surfaces wrapped in an AggregateException.
                m_authResult = Task.Run(() => objContext.AcquireTokenAsync("https://" + GraphApiServiceHost, objCredential)).Result;
            }
            return m_authResult.CreateAuthorizationHeader();
        }

        private string GetJSONRequest(string strAuthToken, string strVerb, string strPath, string strBody, string strSkipToken, string strFilter)
        {
            return Encoding.UTF8.GetString(GetGraphResponse(strAuthToken, strVerb, strPath, strBody, strSkipToken, strFilter));
        }

        private MemoryStream GetJSONRequestStream(string strAuthToken, string strVerb, string strPath, string strBody, string strSkipToken)
        {
            return new MemoryStream(GetGraphResponse(strAuthToken, strVerb, strPath, strBody, strSkipToken, ""));
        }

        /// <summary>
        /// Sends one Graph request and returns the body; throws on any HTTP or network failure so
        /// the callers' retries apply.
        /// </summary>
        private byte[] GetGraphResponse(string strAuthToken, string strVerb, string strPath, string strBody, string strSkipToken, string strFilter)
        {
            // The API version string follows "?" directly, so it must be a complete query
            // parameter itself; filter and skip token are then added with "&", e.g. base + tenant
            // + "/users?" + version + "&$skiptoken=ABC".
            string strURL = XMLConfig.GetGraphBaseAddress() + m_strTenant + "/" + strPath + "?" + XMLConfig.GetGraphAPIVersion();
            if (!string.IsNullOrEmpty(strFilter))
            {
                strURL += "&$filter=" + Uri.EscapeDataString(strFilter);
            }
            if (!string.IsNullOrEmpty(strSkipToken))
            {
                // The token is appended unescaped, exactly as GetSkipToken cut it from the
                // nextLink, while the filter above is escaped.
                strURL += "&$skiptoken=" + strSkipToken;
            }

            HttpRequestMessage objRequest = new HttpRequestMessage(new HttpMethod(strVerb), strURL);
            objRequest.Headers.TryAddWithoutValidation("Authorization", strAuthToken);
            // Only POST carries a body; for other verbs strBody is ignored.
            if (strVerb == "POST")
            {
                objRequest.Content = new StringContent(strBody, Encoding.UTF8, "application/json");
            }

            // ConfigureAwait(false) keeps the blocking wait off the caller's synchronization
            // context; the response is disposed once its bytes are read.
            using (HttpResponseMessage objResponse = m_objHttpClient.SendAsync(objRequest).ConfigureAwait(false).GetAwaiter().GetResult())
            {
                if (!objResponse.IsSuccessStatusCode)
                {
                    throw new HttpRequestException("GetJSONRequest:" + (int)objResponse.StatusCode + ":" + strVerb + " " + strPath);
                }
                return objResponse.Content.ReadAsByteArrayAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Takes the $skiptoken value out of a (relative) odata.nextLink.
        /// </summary>
        private string GetSkipToken(string strNextLink)
        {
            // Example: "users?x=1&$skiptoken=ABC&$top=5" yields "ABC"; a link without the marker
            // yields "", which GetGraphResponse treats as no paging.
            int iPos = strNextLink.IndexOf("$skiptoken=");
            if (iPos < 0)
            {
                return "";
            }
            string strToken = strNextLink.Substring(iPos + "$skiptoken=".Length);
            iPos = strToken.IndexOf('&');
            if (iPos >= 0)
            {
                strToken = strToken.Substring(0, iPos);
            }
            return strToken;
        }
    }
}
