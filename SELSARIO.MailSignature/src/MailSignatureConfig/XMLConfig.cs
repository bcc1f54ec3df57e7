/*
 * Supplies the service's settings. RuntimeSettings holds one process-wide flag, while XMLConfig
 * reads most values from CloudConfigurationManager or the Azure role environment on each call,
 * falling back to fixed defaults, alongside a few constants. ComputerDNSString must be set before
 * GetComputerDNSString is called, or that call throws.
 */
using System;
using System.IO;
using System.DirectoryServices;
using System.Reflection;
using log4net;
using SELSARIO.MailSignatureEmailHeaders;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.ServiceRuntime;


namespace SELSARIO.MailSignatureConfig
{
    public static class RuntimeSettings
    {
        /// <summary>
        /// Starts as true; a change made anywhere in the process is seen by every later reader.
        /// </summary>
        private static bool m_bRandomImageNames = true;
        public static bool RandomImageNames
        {
            get { return m_bRandomImageNames; }
            set { m_bRandomImageNames = value; }
        }
    }

    public static class XMLConfig
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(XMLConfig));

        /// <summary>
        /// Runs once before XMLConfig is first used and only logs the assembly folder.
        /// </summary>
        static XMLConfig()
        {
            log.Debug("XMLConfig:START");

            var assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            log.Debug("XMLConfig:End:AssempbyFolder:" + assemblyFolder);
        }

        private static string m_strConnectionString = null;
        public static string ConnectionString { set { m_strConnectionString = value; } }
        /// <summary>
        /// Reads the ConnectionString cloud setting; the value given to the ConnectionString setter
        /// is not read here.
        /// </summary>
        public static string GetConnectionString()
        {
            return CloudConfigurationManager.GetSetting("ConnectionString");
        }

        private static string m_strComputerDNSString = null;
        public static string ComputerDNSString { set { m_strComputerDNSString = value; } }
        /// <summary>
        /// Throws ArgumentNullException until the ComputerDNSString setter has been given a
        /// non-null value.
        /// </summary>
        public static string GetComputerDNSString()
        {
            if (m_strComputerDNSString == null)
            {
                throw new System.ArgumentNullException("GetComputerDNSString");
            }
            else
            {

                return m_strComputerDNSString;
            }
        }

        public static string GetCacheVersion()
        {
            return "SignatureConfigurationList-1";
        }

        public static string GetConfigDir()
        {
            log.Debug("GetConfigDir:START");

            var assemblyFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            log.Debug("GetConfigDir:End:" + assemblyFolder);
            return assemblyFolder;
        }


        /// <summary>
        /// Takes the port of the instance endpoint named SMTPIn; if that endpoint is missing, the
        /// dictionary lookup throws. The integer port is turned into a string and parsed back, and
        /// 25 is used if parsing fails.
        /// </summary>
        public static int GetSMTPPort()
        {
            log.Debug("GetSMTPPort:START");

            var settings = RoleEnvironment.CurrentRoleInstance.InstanceEndpoints;
            var endpoint = settings["SMTPIn"];
            var strPort = endpoint.IPEndpoint.Port.ToString();

            log.Debug("GetSMTPPort:End:" + strPort);
            int iPort = 25;
            if (int.TryParse(strPort, out iPort) == false)
            {
                iPort = 25;
                log.Warn("GetSMTPPort:not define/not numeric defaulting to 25:" + strPort);
            }

            return iPort;
        }

        public static int GetMaxRecipient()
        {
            return 200;
        }

        public static string GetGraphAPIVersion()
        {
            return "api-version=1.5";
        }

        /// <summary>
        /// A missing or empty setting falls back to the public Azure AD Graph address.
        /// </summary>
        public static string GetGraphBaseAddress()
        {
            var setting = CloudConfigurationManager.GetSetting("GraphBaseAddress");
            if (string.IsNullOrEmpty(setting))
            {
                setting = "https://graph.windows.net/";
            }
            return setting;
        }

        public static string GetGraphAuthority()
        {
            // A missing or empty setting falls back to the public Microsoft sign-in address.
            var setting = CloudConfigurationManager.GetSetting("GraphAuthority");
            if (string.IsNullOrEmpty(setting))
            {
                setting = "https://login.microsoftonline.com/";
            }
            return setting;
        }

        /// <summary>
        /// Returns true only for exactly "Y"; "y", "Yes" and an empty or missing setting all give
        /// false. The two flags below follow the same rule.
        /// </summary>
        public static bool GetSaveDebugFile()
        {
            if (CloudConfigurationManager.GetSetting("savedebugfile") == "Y")
            {
                return true;
            } else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the raw setting, which may be null or empty.
        /// </summary>
        public static string GetSaveDebugRegex()
        {
            return CloudConfigurationManager.GetSetting("savedebugfilelocalregex");
        }

        public static bool GetSaveDebugFileLocal()
        {
            if (CloudConfigurationManager.GetSetting("savedebugfilelocal") == "Y")
            {
                return true;
            } else
            {
                return false;
            }
          
        }
        
        public static bool GetSaveDebugFilePerm()
        {
            if (CloudConfigurationManager.GetSetting("savedebugfilelocal-perm") == "Y")
            {
                return true;
            }
            else
            {
                return false;
            }

        }



    }
}
