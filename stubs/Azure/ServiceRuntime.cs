// Stand-in for Microsoft.WindowsAzure.ServiceRuntime (the Azure cloud service role runtime):
// the role's endpoints come from the application's appSettings "Endpoint-<name>" = "port" or "host:port".
using System.Collections.Generic;
using System.Configuration;
using System.Net;

namespace Microsoft.WindowsAzure.ServiceRuntime
{
	public static class RoleEnvironment
	{
		public static RoleInstance CurrentRoleInstance
		{
			get { return new RoleInstance(); }
		}
	}

	public class RoleInstance
	{
		/// <summary>Every endpoint set in appSettings; asking for one not set throws KeyNotFoundException.</summary>
		public IDictionary<string, RoleInstanceEndpoint> InstanceEndpoints
		{
			get
			{
				var dEndpoints = new Dictionary<string, RoleInstanceEndpoint>();
				foreach (string strKey in ConfigurationManager.AppSettings.AllKeys)
				{
					if (!strKey.StartsWith("Endpoint-")) continue;
					string strValue = ConfigurationManager.AppSettings[strKey];
					string strHost = "127.0.0.1";
					int iColon = strValue.LastIndexOf(':');
					if (iColon >= 0)
					{
						strHost = strValue.Substring(0, iColon);
						strValue = strValue.Substring(iColon + 1);
					}
					dEndpoints[strKey.Substring("Endpoint-".Length)] = new RoleInstanceEndpoint(new IPEndPoint(IPAddress.Parse(strHost), int.Parse(strValue)));
				}
				return dEndpoints;
			}
		}
	}

	public class RoleInstanceEndpoint
	{
		internal RoleInstanceEndpoint(IPEndPoint objEndpoint) { IPEndpoint = objEndpoint; }

		public IPEndPoint IPEndpoint { get; private set; }
	}
}
