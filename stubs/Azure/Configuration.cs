// Stand-in for Microsoft.WindowsAzure.CloudConfigurationManager (Microsoft.WindowsAzure.Configuration):
// reads the running application's appSettings (Web.config / app.config).
using System.Configuration;

namespace Microsoft.WindowsAzure
{
	public static class CloudConfigurationManager
	{
		/// <summary>The appSettings value of the name, null when absent.</summary>
		public static string GetSetting(string settingName)
		{
			return ConfigurationManager.AppSettings[settingName];
		}
	}
}
