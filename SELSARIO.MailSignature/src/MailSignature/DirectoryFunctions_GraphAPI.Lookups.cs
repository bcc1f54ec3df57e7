/*
 * Serves a directory provider's lookups from an in-memory user cache and from JSON web requests
 * authorised with an OAuth token. It loads the tenant's verified domains, checks group membership,
 * joins attribute values into text, decides whether a name is an internal user, and downloads user
 * images as base64. Most lookups go through GetUserWithReadLock. When the cache type is
 * DIRECTORYCACHE_NONE, a cache miss falls back first to a tenant-keyed shared cache server and
 * then to a direct fetch that tries a user and then a group. Users found by either fallback are
 * added to the local list so later lookups hit the cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Claims;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Runtime.Serialization;
using log4net;
using StackExchange.Redis;
using Microsoft.ServiceBus.Messaging;
using MailSignatureAzure;
using SELSARIO.MailSignatureStringTools;
using SELSARIO.MailSignatureEnumerations;
using System.DirectoryServices.ActiveDirectory;
using System.IO.Compression;

namespace SELSARIO.MailSignature
{
    // **************************************************************************
    //
    // Summary: functions for azure
    //
    // History:
    //
    // **************************************************************************
    public partial class   DirectoryFunctions_GraphAPI : DirectoryFunctions, ISerializable
    {
        /// <summary>
        /// Builds the domain list from the "tenantDetails" response by walking value[] and then
        /// each verifiedDomains[] entry. Only entries that carry a "capabilities" key contribute
        /// their "name". Missing keys are logged and skipped rather than thrown. If the response
        /// has no "value", the result is an empty list.
        /// </summary>
        public override List<String> LoadAcceptedDomains()
        {
            m_log.Debug( "LoadAcceptedDomains:START" );
            List<String> pDomains = new List<string>();
            string strResponse;
            string strMethodName;

            // Get an OAuth 2.0 token
            var strToken = GetAuthorizationHeader();

            strMethodName = "tenantDetails";
            strResponse = GetJSONRequest(strToken, "GET", strMethodName, "", "", "");

            // Deserialising to dynamic yields dictionaries and arrays, which is why ContainsKey
            // and string indexers are used on every level below.
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            dynamic jsonObject = serializer.Deserialize<dynamic>(strResponse);

            if (jsonObject.ContainsKey("value"))
            {
                foreach (var item in jsonObject["value"])
                {
                    if (item.ContainsKey("verifiedDomains"))
                    {
                        foreach (var verifieditem in item["verifiedDomains"])
                        {
                            if (verifieditem.ContainsKey("capabilities"))
                            {
                                string strDomain;
                                string strCapabilities;

                                strCapabilities = verifieditem["capabilities"];
                                strDomain = verifieditem["name"];
                                pDomains.Add(strDomain);
                            }
                            else
                            {
                                m_log.Warn("LoadAcceptedDomains-VerifiedDomains key missing capabilities");
                            }

                        }


                    }
                    else
                    {
                        m_log.Warn("LoadAcceptedDomains-VerifiedDomains key missing");
                    }
                }
            }
            else
            {
                m_log.Fatal( "LoadAcceptedDomains-No VALUE in JSON");
            }


            m_log.Info("GRAPHAPI:Accepted Domains loaded into cache:" + pDomains.Count);
            m_log.Debug( "LoadAcceptedDomains:End" );
            return pDomains;
        }

        // **************************************************************************
        //
        // Summary: Does user belong to any group
        //
        // History:
        //
        // **************************************************************************
        public override bool IsUserMemberOfGroup(String strUser, String strGroup)
        {
            // Answers only from the local cache with no fallback fetch, so a user who has not been
            // cached yet is reported as not a member.
            bool bIsMember = false;

            m_log.Debug( "IsUserMemberOfGroup:Start" );

            // Look up user
            AzureUser pUser = GetUserWithReadLock(strUser);

            if (pUser != null)
            {
                // Check if user belongs to the group
                if (pUser.UserGroups.Contains(strGroup) == true)
                {
                    bIsMember = true;
                    m_log.Debug("IsUserMemberOfGroup:Is member of group");
                }
                else
                {
                    m_log.Debug("IsUserMemberOfGroup:not member os group");
                }
            }
            else
            {
                m_log.Warn("IsUserMemberOfGroup:user is no in Azure cache:" + strUser);
            }

            m_log.Debug( "IsUserMemberOfGroup:End" );


            return bIsMember;
        }

        // **************************************************************************
        //
        // Summary: Retrieves images from AD
        //
        // History:
        //
        // **************************************************************************
        public override SignatureImage GetImageFromAD(String strKey, String strAtt)
        {
            // Image lookup uses the matcher on m_pUserCache directly instead of
            // GetUserWithReadLock. The request is made only when the cached user carries the media
            // marker for the attribute. Any failure during the request is logged and yields null.
            SignatureImage pImage = null;
            MemoryStream pReturnedStream = null;

            m_log.Debug( "GetImageFromAD:Start" );

            m_log.Debug( "GetImageFromAD:Looking for user:" + strKey);
            AzureUserMatcher pMatcher;
            AzureUser pUser;
             
            pMatcher = new AzureUserMatcher(strKey);
            pUser = m_pUserCache.Find(pMatcher.Match);
            if (pUser == null)
            {
                m_log.Debug("GetImageFromAD:User not found:" + strKey);
            }
            else
            { 
                String strImageMarker;

                strImageMarker = strAtt + "@odata.mediaContentType";
                if (pUser.GetAttribute(strImageMarker).Count ==0)
                {
                    m_log.Warn("GetImageFromAD:User no image found:" + strKey + ":" + strAtt);
                    // Returns before the closing debug log, so this path logs no End line.
                    return null;
                }


                try
                {


                    // Get an OAuth 2.0 token
                    var strToken = GetAuthorizationHeader();

                    String strMethodName;

                    strMethodName = "users/" + strKey + "/" + strAtt;
                    pReturnedStream = GetJSONRequestStream(strToken, "GET", strMethodName, "", "");

                    if (pReturnedStream != null)
                    {

                        byte[] imageArray;

                        imageArray = pReturnedStream.ToArray();

                        pImage = new SignatureImage();

                        // The base64 text is wrapped with line breaks. The extension is then
                        // derived from this encoded text rather than from the raw bytes.
                        pImage.ImageData = Convert.ToBase64String(imageArray, Base64FormattingOptions.InsertLineBreaks);
                        pImage.ImageName = strAtt;
                        pImage.ImageType = StringTools.GetImageExtention(pImage.ImageData);
                        // The content ID combines the current millisecond (0–999), the attribute
                        // and the type. For example, millisecond 42, attribute "photo" and type
                        // "jpg" give "42_ADImagephoto.jpg".
                        pImage.ContentID = DateTime.Now.Millisecond.ToString() + "_ADImage" + strAtt + "." + pImage.ImageType;
                        pImage.RawData = imageArray;
                    }
                }
                catch (Exception e)
                {
                    m_log.Error("GetImageFromAD:" + e.Message);
                    m_log.Error(e.StackTrace.ToString());
                }
            }
            m_log.Debug( "GetImageFromAD:End");

            return pImage;
        }



        // **************************************************************************
        // Summary: Looks up a user attribute
        //
        // History:
        //
        // **************************************************************************
        public override bool DoNameLookup(String strKey, String strField, String strListSep, Boolean bEscape, ref String pData)
        {
            // Returns false and leaves pData untouched when the user cannot be found. When the
            // user exists, pData is reset first, so a missing attribute still returns true with an
            // empty string.
            bool pbRetVal = false;

            AzureUser pUser = GetUserWithReadLock (strKey);
            // Without a local cache type, a miss triggers the three-argument IsInternalUser
            // overload to load the user. The cache is then read a second time.
            if ((pUser == null) && (m_tDirectoryCacheType == DIRECTORYCACHE_TYPE.DIRECTORYCACHE_NONE))
            {
                String strInternalName = "";
                List<String> pUserGroups = new List<string>();
                IsInternalUser(strKey, ref pUserGroups, ref strInternalName);
                pUser = GetUserWithReadLock(strKey);

            }

            if (pUser != null)
            {
                pData = "";

                List<String> pValues = pUser.GetAttribute(strField);

                // Multiple values are joined with the separator. For example, ["Sales","Berlin"]
                // with ", " gives "Sales, Berlin".
                foreach (String strAtt in pValues)
                {
                    if (pData == "")
                    {
                        pData = strAtt;
                    }
                    else
                    {
                        pData = pData + strListSep + strAtt;
                    }
                }

                // Embedded CRLF pairs inside values are also turned into the separator, so
                // multi-line attributes come out on one line.
                pData = pData.Replace("\r\n", strListSep);

                if (bEscape == true)
                {
                    // Backslashes must be doubled before quotes are escaped. In the other order,
                    // the backslash added in front of each quote would be doubled again, turning
                    // \" into \\\".
                    pData = pData.Replace("\\", "\\\\");
                    pData = pData.Replace("\"", "\\\"");
                }

                m_log.Debug("DoNAMELookup:Returning data:" + pData);
                pbRetVal = true;
            }


            return pbRetVal;
        }

        // **************************************************************************
        // Summary: Gets distinguished name from email address
        //
        // History:
        //
        // **************************************************************************
        public override bool GetUserDistinguishedNameFromEmailAddress(String strEmail, ref String strDistingushedName)
        {
            bool pbRetVal = false;

            m_log.Debug("GetUserDistinguishedNameFromEmailAddress:Start");

            // No lookup is performed: the email address itself serves as the distinguished name,
            // and the call always succeeds.
            strDistingushedName = strEmail;
            pbRetVal = true;

            m_log.Debug("GetUserDistinguishedNameFromEmailAddress:Looking for:" + strEmail);

            m_log.Debug("GetUserDistinguishedNameFromEmailAddress:End:");

            return pbRetVal;
        }

        // **************************************************************************
        // Summary: Checks whether a user is internal
        //
        // History:
        //
        // **************************************************************************
        public override bool IsInternalUser(String strUserName, ref String strDistingushedName)
        {
            // The outcome depends on the cache type. On a cache hit, the principal name is
            // returned as the distinguished name. With DIRECTORYCACHE_NONE, a miss falls back to
            // the cache server and then to a direct fetch. With any other cache type, a miss
            // returns false.
            bool pbRetVal = false;

            AzureUser pUser = GetUserWithReadLock(strUserName);
            if (pUser != null)
            {
                pbRetVal = true;
 
                strDistingushedName = pUser.PrincipalName;

                List<String> pUserGroups = new List<string>();
                String strInternalName="";
                // The groups and internal name filled in by IsInternalUserInternal go into local
                // lists and are not returned to the caller.
                IsInternalUserInternal(pUser, ref pUserGroups, ref strInternalName);
            }
            else if (m_tDirectoryCacheType == DIRECTORYCACHE_TYPE.DIRECTORYCACHE_NONE)
            {
                // Try cacheserver
                pUser = GetUserFromCacheServer(strUserName);
                if (pUser == null)
                {
                    // See if notthing yet
                    pUser = GetRawUser(strUserName);
                    if (pUser!= null)
                    {
                        // We have it - add it to the cache and process
                        AddUserToList(pUser);
                        List<String> pUserGroups = new List<string>();
                        String strInternalName = "";
                        IsInternalUserInternal(pUser, ref pUserGroups, ref strInternalName);
                    }
                }
                else
                {
                    // A user taken from the cache server is added to the local list, but
                    // IsInternalUserInternal is not called for it.
                    AddUserToList(pUser);
                }


                if (pUser == null)
                {
                    m_log.Fatal("IsInternalUser-No userPrincipalName in JSON(2)");
                }
                else
                {
                    pbRetVal = true;
                }
            }
            else
            {
                m_log.Fatal("IsInternalUser-No userPrincipalName in JSON");
            }
            return pbRetVal;
        }

        private AzureUser GetUserFromCacheServer(String strUserName)
        {
            AzureUser pUser = null;

            try
            {
                String strKey = m_strTenant + "-UserCache";

                pUser = m_UserCache.JSONGetCompressedHASH<AzureUser>(strKey, strUserName);
            }
            catch (Exception e)
            {
                m_log.Fatal("GetUserFromCacheServer:Exception:" + e.Message);
                m_log.Info( e.StackTrace.ToString() );
            }

            return pUser;
        }

        private String EscapeEmailAddress(String strUserName)
        {
            // I have to escape the ' to '' - assuming a username (user) won't have badly formatted email addresses deliberately
            return strUserName.Replace("'", "''");
        }

        /// <summary>
        /// Tries a user lookup first and a group lookup only if that returns null. The result is
        /// null when neither matches.
        /// </summary>
        private AzureUser GetRawUser(String strUserName)
        {
            AzureUser pUser = GetRawUser_Users(strUserName);
            if (pUser != null)
            {
                return pUser;
            }

            pUser = GetRawUser_Group(strUserName);

            return pUser;
        }
    }
}
