/*
 * Helpers for pulling values out of sender strings and JSON. StripEmailAddress reduces a
 * display-form sender to the domain part of its address, which SignatureCacheO365 lowercases and
 * matches against tenants' accepted domains. GetJSONValue reads one field by name.
 */
using log4net;
using System;
using Newtonsoft.Json.Linq;

namespace LocalSignatures.Classes
{
    public static class LSStringTools
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(LSStringTools));

        /// <summary>
        /// Finds the property whose name matches strField ignoring case, then converts its value to
        /// a string.
        /// </summary>
        public static string GetJSONValue(JObject o, string strField)
        {
            return o.GetValue(strField , StringComparison.OrdinalIgnoreCase).Value<string>();

        }


        public static string StripEmailAddress(string strUser)
        {
            m_log.Debug("StripEmailAddress:Start:" + strUser);

            String strReturn = "";

            // Example:
            // Sample User <user@sample.example>
            // [^<]*<([\w._]+)@([\w.-])*>

            int nStartPos = strUser.IndexOf("<", 0);
            if (nStartPos != -1)
            {
                //Found "<"
                m_log.Debug("StripEmailAddress:found start");

                int nEndPos = strUser.IndexOf(">", nStartPos);
                if (nEndPos != -1)
                {
                    strReturn = strUser.Substring(nStartPos + 1, nEndPos - nStartPos - 1);
                    m_log.Debug("StripEmailAddress:found address");

                }
                else
                {
                    //no end
                    m_log.Debug("StripEmailAddress:No End bracket");
                    strReturn = strUser;
                }
            }
            else
            {
                //no internal email address, we shall assume the caller has already trimmed it to an actual email address

                m_log.Debug("StripEmailAddress:No start bracket");
                strReturn = strUser;
            }


            nStartPos = strReturn.IndexOf("@", 0);
            if (nStartPos != -1)
            {
                //Found "@"
                m_log.Debug("StripEmailAddress:found domain");


                strReturn = strReturn.Substring(nStartPos + 1, strReturn.Length - nStartPos - 1);
            }
            else
            {
                m_log.Warn("StripEmailAddress:no domain in email address:" + strUser + ":" + strReturn);
            }
            

            m_log.Debug("StripEmailAddress:End:" + strReturn);

            return strReturn;
        }






    }
}
