using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Web.Script.Serialization;
using StackExchange.Redis;
using MailSignatureAzure;
#if CLOUDSERVICE
using Microsoft.WindowsAzure.ServiceRuntime;
#else
using Microsoft.WindowsAzure;
#endif
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SELSARIO.MailSignature
{
    public partial class DirectoryFunctions_GraphAPI : DirectoryFunctions,ISerializable
    {
        private AzureUser GetRawUser_Group(string strUserName)
        {
            string strAuthenticationHeader;
            string strProvider;
            string strFilter;
            string strJSON;
            string strEscapedUserName;
            AzureUser objUser = null;
            strAuthenticationHeader = GetAuthorizationHeader();
            strEscapedUserName = EscapeEmailAddress(strUserName);
            strFilter = "mail eq '" + strEscapedUserName + "' or proxyAddresses/any(c:c eq 'smtp:" + strEscapedUserName + "')";
            strProvider = "groups";
            int iRetryCount = 0;
            while (true)
            {
                try
                {
                    strJSON = GetJSONRequest(strAuthenticationHeader, "GET", strProvider, "", "", strFilter);
                    break;
                }
                catch (System.Exception ex)
                {
                    iRetryCount++;
                    m_log.Error("GetRawUser_Group:" + ex.Message);
                    if (iRetryCount >= 3)
                    {
                        m_log.Info(ex.StackTrace.ToString());
                        throw;
                    }
                    else
                    {
                        System.Threading.Thread.Yield();
                        System.Threading.Thread.Sleep(500);
                    }
                }
            }
            JavaScriptSerializer objJSON = new JavaScriptSerializer();
            dynamic dynObj = objJSON.Deserialize<object>(strJSON);
            if (dynObj.ContainsKey("value"))
            {
                object[] pArray = ((System.Collections.IEnumerable)dynObj["value"]).Cast<object>().ToArray();
                if (pArray.Count() == 0)
                    m_log.Error("GetRawUser_Group:Group not found:" + strUserName);
                else
                {
                    dynamic pItem = pArray[0];
                    if (pItem.ContainsKey("mail"))
                    {
                        if (pItem["mail"] == null)
                            m_log.Debug("GetRawUser_Group:NULL mail attribute in JSON dropping user:" + strUserName);
                        else
                        {
                            string strMail;
                            strMail = pItem["mail"];
                            objUser = new AzureUser();
                            objUser.PrincipalName = strMail;
                            objUser.SetAttributes(pItem);
                        }
                    }
                    else
                        m_log.Warn("GetRawUser_Group:No mail attribute in JSON:" + strUserName);
                }
            }
            else
                m_log.Fatal("GetRawUser:No VALUE in JSON");

            return objUser;
        }
        private void AddUserToList(AzureUser objUser)
        {
            try
            {
                m_objCacheLock.AcquireWriterLock(1000);
                try
                {
                    m_pUserCache.Add(objUser);
                }
                catch (System.Exception ex)
                {
                    m_log.Fatal("AddUserToList:" + ex.Message);
                    m_log.Fatal(ex.StackTrace.ToString());
                }
                finally
                {
                    m_objCacheLock.ReleaseWriterLock();
                }
            }
            catch (System.Exception ex)
            {
                m_log.Error("AddUserToList:Timeout error:" + ex.Message);
            }

        }
        private AzureUser GetUserWithReadLock(string strUserName)
        {
            AzureUser objUser = null;
            try
            {

                m_objCacheLock.AcquireReaderLock(50000);
                try
                {
                    AzureUserMatcher pUserMatcher = new AzureUserMatcher(strUserName);
                    objUser = m_pUserCache.Find(pUserMatcher.Match);
                }
                catch (System.Exception ex)
                {
                    m_log.Fatal("GetUserWithReadLock:" + ex.Message);
                    m_log.Info(ex.StackTrace.ToString());
                }
                finally
                {
                    m_log.Debug("GetUserWithReadLock-Releasing lock:");
                    m_objCacheLock.ReleaseReaderLock();
                }
            }
            catch (System.Exception ex)
            {
                m_log.Fatal("GetUserWithReadLock:Timeout error:" + ex.Message);
                m_log.Info(ex.StackTrace.ToString());
            }
            return objUser;
        }
        /// <summary>
        /// Returns true if an Azure AD user is internal to our organization
        /// </summary>
        /// <param name="strUserName"></param>
        /// <returns></returns>
        override public bool IsInternalUser(string strUserName, ref List<string>lstUserGroups, ref string strDistingushedName)
        {
            bool bIsInternal = false;
            bool bCacheUser = false;
            AzureUser objUser = GetUserWithReadLock(strUserName);
            if (objUser != null)
                bIsInternal = IsInternalUserInternal(objUser,ref lstUserGroups,ref strDistingushedName);
            else if (m_tDirectoryCacheType == SELSARIO.MailSignatureEnumerations.DIRECTORYCACHE_TYPE.DIRECTORYCACHE_NONE)
            {
                objUser = this.GetUserFromCacheServer(strUserName);
                if (objUser == null)
                {
                    objUser = GetRawUser(strUserName);
                    if (objUser != null)
                    {
                        bCacheUser = true;
                        AddUserToList(objUser);
                    }

                }
                else
                    AddUserToList(objUser);
                if (objUser == null)
                    m_log.Fatal("IsInternalUser-No userPrincipalName in JSON(2)");
                else
                {
                    bIsInternal = IsInternalUserInternal(objUser, ref lstUserGroups, ref strDistingushedName);
                    if (bIsInternal == true)
                    {
                        if (bCacheUser)
                            WriteUserToCache(strUserName, objUser);
                    }
                }
            }
            else
                m_log.Fatal("IsInternalUser-No userPrincipalName in JSON");
            return bIsInternal;
        }
        private void WriteUserToCache(string strUserName, AzureUser objUser)
        {
            try
            {
                string strCacheName;
                strCacheName = m_strTenant + "-UserCache";
                m_UserCache.JSONSetCompressedHASH(strCacheName, strUserName, objUser);
            }
            catch (System.Exception ex)
            {
                m_log.Fatal("WriteUserToCache:Exception" + ex.Message);
                m_log.Info(ex.StackTrace.ToString());
            }
        }
    }
}
