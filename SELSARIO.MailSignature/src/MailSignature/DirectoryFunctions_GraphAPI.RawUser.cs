/*
 * Looks up one directory user by sign-in name or SMTP proxy address through a filtered GET on the
 * users endpoint, retrying failed requests before giving up. The JSON reply is parsed loosely and
 * only the first match is used. An AzureUser is built only when that match has a userPrincipalName
 * and a non-null mail value; otherwise the method logs the reason and returns null.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Web;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;

using Microsoft.Exchange.Data.Common;

using log4net;
using System.Runtime.Serialization;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using System.Web.Script.Serialization;

namespace SELSARIO.MailSignature
{
    public partial class DirectoryFunctions_GraphAPI : DirectoryFunctions, ISerializable
    {
        //HIGH_PERFORMANCE_UPDATE - https://stackoverflow.com/questions/43928781/ms-graphapi-only-list-selected-users-in-object-users
        /// <summary>
        /// Reads details on a user using Azure Graph API
        /// </summary>
        /// <param name="strUserName">User name of the user including domain for example "user.name@tenant-name.onmicrosoft.com"</param>
        private AzureUser GetRawUser_Users(string strUserName)
        {
            string strAuthorize = GetAuthorizationHeader();
            AzureUser user = null;
            string strReqResult = null;
            string strRequestMethod = "GET";
            string strRequestUri = "users";
            string strRequestParams = "";
            string strEscapedUserName = EscapeEmailAddress(strUserName);
            // The filter matches either the principal name or any proxy address equal to "smtp:"
            // plus the name, so an alias also finds the account; the name is escaped first because
            // it sits inside single-quoted literals.
            string strFilterParams = "userPrincipalName eq '" + strEscapedUserName + "' or proxyAddresses/any(c:c eq 'smtp:" + strEscapedUserName + "')";
            int iErrorCount = 0;
            // The loop ends by break on success or by rethrow on the third failure, so two
            // failures followed by a success cost about one second of sleeping.
            while (true)
            {
                try
                {
                    strReqResult = GetJSONRequest(
                        strAuthorize,
                        strRequestMethod,
                        strRequestUri,
                        strRequestParams,
                        "",
                        strFilterParams);
                    break;
                }
                catch (Exception err)
                {
                    iErrorCount++;
                    m_log.Error("GetRawUser:" + err.Message);

                    // On the third failure the exception is rethrown unchanged, so callers see the
                    // real request error rather than a null user.
                    if (iErrorCount >= 3)
                    {
                        m_log.Info(err.StackTrace.ToString());
                        throw;
                    }
                }
                // This pause is reached only after a failed request, since a successful one has
                // already broken out of the loop.
                System.Threading.Thread.Yield();
                System.Threading.Thread.Sleep(500);
            }


            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Deserializing to object yields nested dictionaries and arrays, which is why the code
            // below uses ContainsKey and indexers through dynamic.
            dynamic dynObj = serializer.Deserialize<object>(strReqResult);

            // Get the user with mail attribute filled
            if (dynObj.ContainsKey("value"))
            {
                // The value array is copied into an object array so it can be counted and indexed.
                object[] users = ((System.Collections.IEnumerable)dynObj["value"]).Cast<object>().ToArray();
                if (users.Count() == 0)
                {
                    m_log.Error("GetRawUser:User not found:" + strUserName);
                }
                else
                {
                    // HIGH_PERFORMANCE_UPDATE
                    // Currently getting first candidate if request was done by UserPrincipal
                    dynamic foundUser = users[0];
                    // Only users[0] is examined; if the filter matched several accounts, the
                    // others are ignored.
                    if (foundUser.ContainsKey("userPrincipalName"))
                    {
                        string userAccount = foundUser["userPrincipalName"];
                        if (foundUser.ContainsKey("mail"))
                        {
                            // A mail key holding null drops the user just as a missing key does,
                            // but it is logged at Debug rather than Warn.
                            if (foundUser["mail"] == null)
                            {
                                m_log.Debug("GetRawUser:NULL mail attribute in JSON dropping user:" + userAccount);
                            }
                            else
                            {
                                //Create user
                                user = new AzureUser();
                                user.PrincipalName = userAccount;

                                user.SetAttributes(foundUser);
                            }
                        }
                        else
                        {
                            m_log.Warn("GetRawUser:No mail attribute in JSON:" + userAccount);
                        }
                    }
                    else
                    {
                        m_log.Fatal("GetRawUser:No userPrincipalName in JSON");
                    }
                }
            }
            else
            {
                m_log.Fatal("GetRawUser:No VALUE in JSON");
            }
       
            // Null here means no match, no usable mail, or a malformed reply; request failures
            // throw instead.
            return user;
        }
    }
}
