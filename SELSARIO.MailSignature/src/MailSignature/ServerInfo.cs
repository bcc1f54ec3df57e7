/*
 * Holds the machine name and the running assembly's file version, set once by the static
 * constructor and writable afterwards.
 */
using System;
using System.DirectoryServices.AccountManagement;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using MailSignatureAzure;
using Microsoft.Exchange.Data.Common;

using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.WindowsAzure.ServiceRuntime;


namespace SELSARIO.MailSignature
{
    public static class ServerInfo
    {
        public static string ServerName { get; set; }
        public static string ServerVersion { get; set; }

        static ServerInfo()
        {
            ServerName = Environment.MachineName;

            // This reads the file version resource of the assembly holding this class, which can
            // differ from its assembly version.
            ServerVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;

        }
    }
}
