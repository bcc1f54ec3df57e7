/*
 * Resolves which groups a directory user or group belongs to through a JSON web API and caches the
 * resulting group display names on the object. IsInternalUserInternal returns names already stored
 * on the object; otherwise it posts a getMemberGroups request and collects the returned group IDs.
 * It turns those IDs into names from m_pGroupCache, or, when no directory cache is configured,
 * through one batched getObjectsByObjectIds request in GetUserGroupsRaw. Both requests make up to
 * three attempts, half a second apart, before rethrowing. AddADPrincipalContext only writes log
 * entries.
 */
using Microsoft.Exchange.Data.TextConverters;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Web.Script.Serialization;
using SELSARIO.MailSignatureEnumerations;

namespace SELSARIO.MailSignature
{
    public partial class DirectoryFunctions_GraphAPI : DirectoryFunctions, ISerializable
    { 

        /// <summary>
        /// Appends the display name of each group ID in lstGroupIDs to lstUserGroups without
        /// clearing it first, and returns true whenever no exception escapes.
        /// </summary>
        private bool GetUserGroupsRaw(List<string> lstGroupIDs, ref List<string> lstUserGroups)
        {
            bool blnRES = false;

            m_log.Debug("IsInternalUser:START");

            string strJSONResult = "";

            blnRES = true;


            String strAccessToken = GetAuthorizationHeader();


            // A comma is written after every ID whose value differs from the last ID, so ["a","b"]
            // yields {"objectIds": ["a","b"],"types": ["group"]}.
            string strGroupID = lstGroupIDs.Last();
            string strAPI = "getObjectsByObjectIds";
            string strContent = "{\"objectIds\": [";
            foreach (string strCurrentGroup in lstGroupIDs)
            {
                //"{\"objectIds\":["sd5fd5f-7e7e-7e"],"types":["group"]}

                strContent += "\"" + strCurrentGroup + "\"";

                if (strCurrentGroup != strGroupID)
                {
                    strContent += ",";
                }
            }

            strContent += "],\"types\": [\"group\"]}";

            // The request is tried until it succeeds; on the third failure the stack trace is
            // logged and the exception is rethrown to the caller.
            int intErrorCount = 0;
            while (true)
            {
                try
                {
                    strJSONResult = GetJSONRequest(strAccessToken, "POST", strAPI, strContent, "", "");

                    break;
                }
                catch (Exception e)
                {
                    intErrorCount++;

                    m_log.Error("IsInternalUser:" + e.Message);

                    if (intErrorCount >= 3)
                    {
                        m_log.Info(e.StackTrace.ToString());
                        throw;
                    }
                }

                // Waits 500 ms before the next attempt.
                System.Threading.Thread.Yield();
                System.Threading.Thread.Sleep(500);
            }

            var json_serializer = new JavaScriptSerializer();
            dynamic d = json_serializer.Deserialize<dynamic>(strJSONResult);

            // Groups lacking a displayName are skipped; a response without "value" is only logged,
            // and the method still returns true with the list unchanged.
            if (d.ContainsKey("value"))
            {
                foreach (dynamic objGroup in d["value"])
                {
                    if (objGroup.ContainsKey("displayName"))
                    {
                        lstUserGroups.Add(objGroup["displayName"]);
                    }
                }
            }
            else
            {
                m_log.Fatal("IsInternalUser-No VALUE in JSON");
            }

            m_log.Debug("IsInternalUser:END");

            return blnRES;
        }

        /// <summary>
        /// Fills lstUserGroups with group display names and sets strDistingushedName to the
        /// principal name on every path; returns true unless a request keeps failing and throws.
        /// </summary>
        private bool IsInternalUserInternal(AzureUser objUser, ref List<string> lstUserGroups, ref string strDistingushedName)
        {
            bool blnRES = false;

            m_log.Debug("IsInternalUser:START");

            string strJSONResult = "";

            blnRES = true;





            if (objUser.UserGroups != null)
            {
                // The caller's reference now points at the same list object stored on objUser, so
                // changes through either one show in both.
                lstUserGroups = objUser.UserGroups;
                strDistingushedName = objUser.PrincipalName;
            }
            else
            {
                String strAccessToken = GetAuthorizationHeader();

                strDistingushedName = objUser.PrincipalName;
                string strAPI;

                // Groups are addressed by object ID and users by principal name.
                if (objUser.IsGroup)
                {
                    strAPI = "groups/" + objUser.ObjectID + "/getMemberGroups";
                }
                else
                {
                    strAPI = "users/" + strDistingushedName + "/getMemberGroups";
                }

                // Asks for every membership, not only security-enabled groups.
                string strContent = "{\"securityEnabledOnly\":false}";

                int intErrorCount = 0;
                while (true)
                {
                    try
                    {
                        strJSONResult = GetJSONRequest(strAccessToken, "POST", strAPI, strContent, "", "");

                        break;
                    }
                    catch (Exception e)
                    {
                        intErrorCount++;

                        m_log.Error("IsInternalUser:" + e.Message);

                        if (intErrorCount >= 3)
                        {
                            m_log.Info(e.StackTrace.ToString());
                            throw;
                        }
                    }

                    System.Threading.Thread.Yield();
                    System.Threading.Thread.Sleep(500);
                }

                var json_serializer = new JavaScriptSerializer();
                dynamic d = json_serializer.Deserialize<dynamic>(strJSONResult);

                List<string> lstGroupIDs = new List<string>();

                // Each entry of "value" is taken as a group ID string.
                if (d.ContainsKey("value"))
                {
                    foreach (dynamic currentValue in d["value"])
                    {
                        lstGroupIDs.Add(currentValue);
                    }

                    // Without a directory cache the IDs are resolved by one extra request, which
                    // is skipped for an empty list; with a cache, each ID is looked up and IDs
                    // missing from it are logged and left out.
                    if (m_tDirectoryCacheType == DIRECTORYCACHE_TYPE.DIRECTORYCACHE_NONE)
                    {
                        if (lstGroupIDs.Count == 0)
                        {
                            m_log.Warn("IsInternalUserUser is not a member of any groups:" + strDistingushedName);
                        }
                        else
                        {
                            // Its return value is not used; the names are appended to the caller's
                            // list.
                            GetUserGroupsRaw(lstGroupIDs, ref lstUserGroups);
                        }
                    }
                    else
                    {
                        foreach (string strCurrentGroup in lstGroupIDs)
                        {
                            if (m_pGroupCache.ContainsKey(strCurrentGroup))
                            {
                                lstUserGroups.Add(m_pGroupCache[strCurrentGroup]);
                            }
                            else
                            {
                                m_log.Warn("IsInternalUser-GroupID not found in cache:" + strCurrentGroup + ":" + strDistingushedName);
                            }
                        }
                    }
                }
                else
                {
                    m_log.Fatal("IsInternalUser-No VALUE in JSON");
                }

                // Stored even when the list is empty or "value" was missing, so later calls for
                // this object take the cached branch and send no request.
                objUser.UserGroups = lstUserGroups;
            }


            m_log.Debug("IsInternalUser:END");

            return blnRES;
        }

        /// <summary>
        /// Only logs its start and end; the domain and credential arguments are not used.
        /// </summary>
        public override void AddADPrincipalContext(string strDomain, string strU, string strP)
        {
            m_log.Debug("AddADPrincipalContext-Start");

            m_log.Debug("AddPrincipalContext-End");
        }
    }
}
