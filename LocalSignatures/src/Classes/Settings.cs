/*
 * Reads the application's configuration: the debug-dump pattern and its storage connection string,
 * the Exchange install flag, the add-in test token and the customer database connection string.
 * Missing optional values come back as empty strings, while a missing database connection string
 * throws.
 */
using System;
using System.Configuration;
using System.Net.Mail;
using log4net;
using Microsoft.WindowsAzure;

namespace LocalSignatures.Classes
{
    public static class Settings
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(LogDebug));
        /// <summary>
        /// An empty result tells LogDebug.CheckDumpRegex that dumping is off.
        /// </summary>
        public static string GetDumpRegex()
        {
            string strRegex = ConfigurationManager.AppSettings["DumpFileRegex"];
            if (strRegex == null)
            {
                m_log.Warn("Fatal error: missing connecting string in web.config file");
                return "";
            }
            else
            {
                return strRegex.ToString ();
            }
        }

        /// <summary>
        /// Only the presence of the ExchangeInstall key counts: any value, even empty or "false",
        /// selects Exchange mode in SignatureCache.
        /// </summary>
        public static bool IsExchangeServer()
        {
            if (ConfigurationManager.AppSettings["ExchangeInstall"] == null)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The add-in's test token: a request carrying it names its sender in "address" and skips the
        /// token check. A missing TestToken setting returns an empty string, which turns this off.
        /// </summary>
        public static string GetTestToken()
        {
            string strToken = ConfigurationManager.AppSettings["TestToken"];
            return strToken == null ? "" : strToken;
        }

        public static string DumpRegexConnectionString()
        {
            string strConn = ConfigurationManager.AppSettings["DumpFileRegexConnectionString"];
            if (strConn == null)
            {
                m_log.Warn("Fatal error: missing DumpFileRegexConnectionString in web.config file");
                return "";
            }
            else
            {
                return strConn.ToString();
            }
        }

        /// <summary>
        /// Throws when the entry is missing or empty, so neither cache implementation can be
        /// constructed without a database.
        /// </summary>
        public static string GetDBConnection()
        {
            var settings = ConfigurationManager.ConnectionStrings["CustomerConnectionString"];
            if (((settings == null) || (string.IsNullOrEmpty(settings.ConnectionString))))
            {
                throw new System.Exception("Fatal error: missing connecting string in web.config file");
            }
            return settings.ConnectionString.ToString();
        }
    }
}
