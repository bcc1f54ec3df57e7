/*
 * Loads a tenant's users from a paged JSON directory endpoint into a user cache, keeping only
 * entries that have a principal name and a non-null mail value. Group membership is then gathered
 * per cached user, so LoadUserCache must fill m_pUserCache before LoadUserGroups walks it.
 * InitDirectorySimple stores the tenant, application ID and key, and requests the authorization
 * header only when both ID and key are non-empty.
 */
using System;
using System.Web;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Security.Principal;
using System.Security.Authentication;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Linq;
using System.Data.SqlClient;
using log4net;
using SELSARIO.MailSignatureEnumerations;
using Microsoft.Exchange.Data.Mime;
using Microsoft.IdentityModel.Clients.ActiveDirectory;

namespace SELSARIO.MailSignature
{
    public partial class DirectoryFunctions_GraphAPI : DirectoryFunctions
    {
        /// <summary>
        /// Appends to the caller's list rather than replacing it, so it can be called once per page
        /// and the results accumulate across pages.
        /// </summary>
        private void ProcessUserCacheJSON(List<AzureUser> pTempUserCache, dynamic d)
        {
            String strValue;

            AzureUser pAzureUser = null;
            if (d.ContainsKey ("value"))
            {
                foreach (var user in d ["value"])
                {
                    if (user.ContainsKey("userPrincipalName"))
                    {
                        strValue = user ["userPrincipalName"];
                        if (user.ContainsKey("mail"))
                        {
                            // A mail key with a null value is dropped at Debug level, while a
                            // missing mail key is logged as a warning; either way the user is
                            // skipped.
                            if (user["mail"] == null)
                            {
                                m_log.Debug("ProcessUserCacheJSON-NULL mail attribute in JSON dropping user:" + strValue);
                            }
                            else
                            {
                                pAzureUser = new AzureUser();
                                pAzureUser.PrincipalName = strValue;
                                pAzureUser.SetAttributes(user);
                                pTempUserCache.Add(pAzureUser);
                            }
                        }
                        else
                        {
                            m_log.Warn ("ProcessUserCacheJSON-No mail attribute in JSON:" + strValue);
                        }
                    }
                    else
                    {
                        m_log.Fatal("ProcessUserCacheJSON-No userPrincipalName in JSON");
                    }
                }
            }
            else
            {
                m_log.Fatal ("LoadUserCache-No VALUE in JSON");
            }
            // The logged count is the running total of the shared list, not the number of users on
            // this page.
            m_log.Info("ProcessUserCacheJSON:Processed users:" + pTempUserCache.Count);
        }

        private bool LoadUserGroups(String strAuthToken)
        {
            long iCountSinceLog = 0;
            long iCountTotal = 0;
            long iModSize = 0;
            m_log.Info("LoadUserGroups:Stating Load Group membership for domain:" + m_strTenant + ": Users to load:" + m_pUserCache.Count);
            // Progress is logged roughly every tenth of the cache: with 250 users iModSize is 25,
            // and since the test is strictly greater, a line is written after users 26, 52 and so
            // on. With fewer than 10 users iModSize is 0 and every user is logged.
            iModSize = m_pUserCache.Count / 10;

            foreach (AzureUser pUser in m_pUserCache)
            {
                List<String> lstUserGroups = new List<string>();
                String strPrincipal="";
                // A failure for one user is logged and the loop moves on; the method still returns
                // true.
                try
                {
                    // The group list and principal filled here are local and are not read again in
                    // this method.
                    IsInternalUser(pUser.PrincipalName, ref lstUserGroups, ref strPrincipal);
                }
                catch (Exception ex1)
                {
                    m_log.Warn("LoadUserGroups-Failed to cache group for user:" + pUser.PrincipalName);
                    m_log.Warn(ex1.Message);
                    m_log.Warn(ex1.StackTrace);
                }

                iCountSinceLog++;
                iCountTotal++;
                if (iCountSinceLog > iModSize)
                {
                    m_log.Info("LoadUserGroups:Processed:" + iCountTotal + ": Users to load:" + m_pUserCache.Count);
                    iCountSinceLog = 0;
                }
            }
            m_log.Info("LoadUserGroups:END Load Group membership for domain:" + m_strTenant );
            return true;
        }

        private bool LoadUserCache(String strAuthToken)
        {
            bool bResult = false;
            m_log.Debug("LoadUserCache:START:");

            string strObjectType = "users";
            // Only the first request has no skip token; later pages pass a token extracted from
            // the nextLink URL.
            string strJSON = this.GetJSONRequest (strAuthToken, "GET", strObjectType, "", "", "");
            List<AzureUser> pTempUserCache;
            pTempUserCache = new List<AzureUser>();
            JavaScriptSerializer js = new JavaScriptSerializer ();

            var d = js.Deserialize<dynamic> (strJSON);
            this.ProcessUserCacheJSON(pTempUserCache, d);
            // Paging continues for as long as each response carries an odata.nextLink key.
            while (d.ContainsKey ("odata.nextLink"))
            {
                m_log.Debug ("LoadUserCache:Next link foubnd:");
                string strURL = d["odata.nextLink"];
                strJSON = this.GetJSONRequest (strAuthToken, "GET", strObjectType, "", GetSkipToken (strURL), "");

                js = new JavaScriptSerializer();
    
                d = js.Deserialize<dynamic> (strJSON);
                this.ProcessUserCacheJSON(pTempUserCache, d);
            }
            // Users are collected in a temporary list and swapped in only after the last page, so
            // the previous cache stays in place if a request or parse throws partway through.
            m_pUserCache = pTempUserCache;
            bResult = true;
            m_log.Debug("LoadUserCache:End:" + bResult);
            return bResult;
        }

        public override void InitDirectorySimple(GRAPH_CLIENTTYPE tClientType, String strDomain, string strID, String strPasswordKey)
        {
            m_log.Debug ("InitDirectory:START:" + strDomain);
            m_bSingle = false;
            m_strTenant = strDomain;
            m_strAppID = strID;
            m_strKey = strPasswordKey;
            // On an empty ID or key the method returns early; tenant, ID and key are already
            // stored, but the client type is not set and no authorization header is requested.
            if (m_strAppID == "")
            {
                m_log.Fatal("InitDirectory:there is no AppIDID in the database:" + strDomain);
                return;
            }
            if (m_strKey == "")
            {
                m_log.Fatal("InitDirectory:there is no symKey in the database:" + strDomain);
                return;
            }
            // The key itself is kept out of the log line.
            m_log.Info("InitDirectorySimple:ClientType:" + tClientType + ":AppID=" + strID + ":ClientID=....");
            m_tClientType = tClientType;
            GetAuthorizationHeader();
        }
    }
}
