using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LocalSignatures.Classes;
using MailSignatureAzure;
using Newtonsoft.Json.Linq;
using SELSARIO.MailSignature;
using SELSARIO.MailSignatureConfig;
using SELSARIO.MailSignatureEnumerations;
using StackExchange.Redis;
using Xunit;

namespace SELSARIO.Tests
{
	// The Azure jobs through the stand-ins in stubs/Azure: settings, debug dumps (blob files), sent-item export (queue files).
	// Each runs in its own AppDomain whose config file holds the appSettings under test, as an application's would.
	public class AzureTests
	{
		static string RunInDomain(string strSettings, CrossAppDomainDelegate fnRun, string strData = null)
		{
			string strDir = Path.Combine(Path.GetTempPath(), "azuretests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(strDir);
			string strConfig = Path.Combine(strDir, "app.config");
			File.WriteAllText(strConfig, "<?xml version=\"1.0\"?><configuration><appSettings>" + strSettings.Replace("[dir]", strDir) + "</appSettings></configuration>");
			AppDomain objDomain = AppDomain.CreateDomain("azuretest", null, new AppDomainSetup
			{
				ApplicationBase = Path.GetDirectoryName(new Uri(typeof(AzureTests).Assembly.CodeBase).LocalPath),
				ConfigurationFile = strConfig
			});
			try
			{
				objDomain.SetData("dir", strDir);
				objDomain.SetData("data", strData);
				objDomain.DoCallBack(fnRun);
			}
			finally
			{
				AppDomain.Unload(objDomain);
			}
			return strDir;
		}

		static string Data(string strName) { return (string)AppDomain.CurrentDomain.GetData(strName); }

		[Fact]
		public void XMLConfigReadsAppSettings()
		{
			string strDir = RunInDomain("<add key=\"savedebugfile\" value=\"Y\" /><add key=\"savedebugfilelocalregex\" value=\"^x-debug\" /><add key=\"Endpoint-SMTPIn\" value=\"2525\" />", ReadXMLConfig);
			Assert.Equal("True|False|^x-debug|2525", File.ReadAllText(Path.Combine(strDir, "result")));
			Directory.Delete(strDir, true);
		}

		static void ReadXMLConfig()
		{
			File.WriteAllText(Path.Combine(Data("dir"), "result"), XMLConfig.GetSaveDebugFile() + "|" + XMLConfig.GetSaveDebugFileLocal() + "|" + XMLConfig.GetSaveDebugRegex() + "|" + XMLConfig.GetGetSMTPPort());
		}

		const string DumpSettings = "<add key=\"DumpFileRegex\" value=\"dump-me@\" /><add key=\"DumpFileRegexConnectionString\" value=\"BlobEndpoint=file://[dir]/blobs\" />";

		[Fact]
		public void DebugDumpIsWrittenOnlyWhenTheRegexMatches()
		{
			string strJson = "{\"token\":\"ThisIsATest\",\"address\":\"dump-me@contoso.com\"}";
			string strDir = RunInDomain(DumpSettings, DumpAsController, strJson);
			string[] lstFiles = Directory.GetFiles(Path.Combine(strDir, "blobs", "debugfile"), "*", SearchOption.AllDirectories);
			Assert.Single(lstFiles);
			Assert.Equal(strJson, File.ReadAllText(lstFiles[0]));
			DateTime objNow = DateTime.UtcNow;
			Assert.Equal(Path.Combine(strDir, "blobs", "debugfile", "tenant1", "dump-me@contoso.com", objNow.Year + "-" + objNow.Month + "-" + objNow.Day, "g1_source.txt"), lstFiles[0]);

			Directory.Delete(strDir, true);

			strDir = RunInDomain(DumpSettings, DumpAsController, "{\"token\":\"ThisIsATest\",\"address\":\"other@contoso.com\"}");
			Assert.False(Directory.Exists(Path.Combine(strDir, "blobs")));
			Directory.Delete(strDir, true);
		}

		static void DumpAsController()
		{
			string strJson = Data("data");
			if (LogDebug.CheckDumpRegex(strJson))
			{
				LogDebug.DumpRawDebugToFile(strJson, "tenant1", (string)JObject.Parse(strJson)["address"], "g1_source");
			}
		}

		[Fact]
		public void SentItemOfAListedUserReachesTheQueue()
		{
			string strTenant = "azuretest-" + Guid.NewGuid().ToString("N");
			string strDir = RunInDomain("<add key=\"ServiceBusFolder\" value=\"[dir]/sb\" />", ExportSentItems, strTenant);
			string[] lstFiles = Directory.GetFiles(Path.Combine(strDir, "sb", "ns1", "sentitems"));
			Assert.Single(lstFiles);
			string[] lstLines = File.ReadAllText(lstFiles[0]).Split(new[] { '\n' }, 2);
			Assert.Equal(lstLines[0] + ".msg", Path.GetFileName(lstFiles[0]));
			JObject objBody = JObject.Parse(lstLines[1]);
			Assert.Equal("<m2@contoso.com>", (string)objBody["MessageID"]);
			Assert.Equal("listed@contoso.com", (string)objBody["User"]);
			Assert.Equal(strTenant, (string)objBody["TenantID"]);
			Directory.Delete(strDir, true);
		}

		static void ExportSentItems()
		{
			string strTenant = Data("data");
			string strQueue = Path.Combine(Data("dir"), "sb", "ns1", "sentitems");
			using (ConnectionMultiplexer objRedis = ConnectionMultiplexer.Connect("127.0.0.1:6379"))
			{
				IDatabase objDb = objRedis.GetDatabase(0);
				objDb.JSONSetCompressed("SFCACHE-" + strTenant, new List<string> { "listed@contoso.com" });
				try
				{
					// As DoSig does once the licence check has passed and the signature was added.
					SignatureConfigurationCache objCache = new SignatureConfigurationCache(SOURCE_DIRECTORY.SOURCE_DIRECTORY_GRAPHAPI);
					SentItemExporter.SetConfig(objDb, "ns1", "sentitems", "RootManageSharedAccessKey", "a2V5");
					SentItemExporter.ProcessSentItem(objCache, new SentItem { MessageID = "<m1@contoso.com>", User = "unlisted@contoso.com", TenantID = strTenant });
					SentItemExporter.ProcessSentItem(objCache, new SentItem { MessageID = "<m2@contoso.com>", User = "listed@contoso.com", TenantID = strTenant });
					for (int i = 0; i < 100 && !(Directory.Exists(strQueue) && Directory.GetFiles(strQueue, "*.msg").Any()); i++) Thread.Sleep(100);
				}
				finally
				{
					SentItemExporter.OnClose();
					objDb.KeyDelete("SFCACHE-" + strTenant);
				}
			}
		}
	}
}
