// Stand-in for Microsoft.WindowsAzure.CloudConfigurationManager (Microsoft.WindowsAzure.Configuration):
// reads the running application's appSettings (Web.config / app.config).
using System;
using System.Configuration;

namespace Microsoft.WindowsAzure
{
	public static class CloudConfigurationManager
	{
		/// <summary>The appSettings value of the name, null when absent.</summary>
		public static string GetSetting(string settingName)
		{
			string strValue = ConfigurationManager.AppSettings[settingName];
			if (strValue == null)
			{
				// Under Mono, System.Web (e.g. HttpUtility.HtmlDecode) swaps in the web configuration system,
				// which outside a web app no longer sees app.config's appSettings: read the file itself then.
				Configuration objConfig = ConfigurationManager.OpenMappedExeConfiguration(
					new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile }, ConfigurationUserLevel.None);
				KeyValueConfigurationElement objSetting = objConfig.AppSettings.Settings[settingName];
				strValue = objSetting == null ? null : objSetting.Value;
			}
			return strValue;
		}
	}
}
