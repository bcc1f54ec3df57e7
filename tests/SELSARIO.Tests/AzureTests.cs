/*
 * Exercises the Azure-side helpers: reading debug and SMTP settings from appSettings, writing a
 * raw debug dump only when the dump regex matches, and exporting a sent item to a queue folder
 * only for users listed under the Redis key SFCACHE-<tenant>. Each test makes its own GUID-based
 * tenant name, so runs never share folders or keys, and removes its folder afterwards. The export
 * test must call SetConfig before ProcessSentItem. It deletes the seeded key in a finally block,
 * so the key is removed even when processing throws.
 */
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
	// The Azure parts through the stand-ins in stubs/Azure: settings, debug dumps (blob files), sent-item export (queue files).
	// The appSettings under test are in this project's app.config, as an application's would be.
	public class AzureTests
	{
		/// <summary>
		/// Root of the file-based blob and queue folders. Dumps land below
		/// blobs/debugfile/&lt;tenant&gt;/ and queue messages below
		/// sb/&lt;namespace&gt;/&lt;tenant&gt;.
		/// </summary>
		const string Folder = "/tmp/selsario-tests";

		[Fact]
		public void XMLConfigReadsAppSettings()
		{
			// Joining the four settings with "|" checks them all in one assertion. Each value is
			// converted to text, so the booleans appear as True or False and the port as 2525.
			Assert.Equal("True|False|^x-debug|2525", XMLConfig.GetSaveDebugFile() + "|" + XMLConfig.GetSaveDebugFileLocal() + "|" + XMLConfig.GetSaveDebugRegex() + "|" + XMLConfig.GetSMTPPort());
		}

		[Fact]
		public void DebugDumpIsWrittenOnlyWhenTheRegexMatches()
		{
			string strTenant = "tenant-" + Guid.NewGuid().ToString("N");
			string strJson = "{\"token\":\"ThisIsATest\",\"address\":\"dump-me@contoso.com\"}";
			// Two dumps are attempted with different addresses. The single-file assertion below
			// shows that only the first one passed CheckDumpRegex.
			DumpAsController(strJson, strTenant);
			DumpAsController("{\"token\":\"ThisIsATest\",\"address\":\"other@contoso.com\"}", strTenant);
			string[] lstFiles = Directory.GetFiles(Path.Combine(Folder, "blobs", "debugfile", strTenant), "*", SearchOption.AllDirectories);
			Assert.Single(lstFiles);
			Assert.Equal(strJson, File.ReadAllText(lstFiles[0]));
			DateTime objNow = DateTime.UtcNow;
			// The path is tenant, then address, then the UTC date built by plain int
			// concatenation, so month and day are not zero-padded, then the name given to the dump
			// plus ".txt".
			Assert.Equal(Path.Combine(Folder, "blobs", "debugfile", strTenant, "dump-me@contoso.com", objNow.Year + "-" + objNow.Month + "-" + objNow.Day, "g1_source.txt"), lstFiles[0]);
			Directory.Delete(Path.Combine(Folder, "blobs", "debugfile", strTenant), true);
		}

		/// <summary>
		/// Mirrors the controller. The regex check runs on the whole JSON, and the JSON's "address"
		/// value becomes the folder that holds the dump.
		/// </summary>
		static void DumpAsController(string strJson, string strTenant)
		{
			if (LogDebug.CheckDumpRegex(strJson))
			{
				LogDebug.DumpRawDebugToFile(strJson, strTenant, (string)JObject.Parse(strJson)["address"], "g1_source");
			}
		}

		[Fact]
		public void SentItemOfAListedUserReachesTheQueue()
		{
			string strTenant = "azuretest-" + Guid.NewGuid().ToString("N");
			string strQueue = Path.Combine(Folder, "sb", "ns1", strTenant);
			using (ConnectionMultiplexer objRedis = ConnectionMultiplexer.Connect("127.0.0.1:6379"))
			{
				IDatabase objDb = objRedis.GetDatabase(0);
				// Only listed@ is stored in the tenant's export list, so only that sender's item
				// should be queued.
				objDb.JSONSetCompressed("SFCACHE-" + strTenant, new List<string> { "listed@contoso.com" });
				try
				{
					// As DoSig does once the licence check has passed and the signature was added.
					SignatureConfigurationCache objCache = new SignatureConfigurationCache(SOURCE_DIRECTORY.SOURCE_DIRECTORY_GRAPHAPI);
					SentItemExporter.SetConfig(objDb, "ns1", strTenant, "RootManageSharedAccessKey", "a2V5");
					SentItemExporter.ProcessSentItem(objCache, new SentItem { MessageID = "<m1@contoso.com>", User = "unlisted@contoso.com", TenantID = strTenant });
					SentItemExporter.ProcessSentItem(objCache, new SentItem { MessageID = "<m2@contoso.com>", User = "listed@contoso.com", TenantID = strTenant });
					// The queue file may appear after ProcessSentItem returns, so this polls every
					// 100 ms, up to 100 times (about 10 seconds). On timeout the loop ends
					// silently and the Single assertion below fails instead.
					for (int i = 0; i < 100 && !(Directory.Exists(strQueue) && Directory.GetFiles(strQueue, "*.msg").Any()); i++) Thread.Sleep(100);
				}
				finally
				{
					SentItemExporter.OnClose();
					objDb.KeyDelete("SFCACHE-" + strTenant);
				}
			}
			string[] lstFiles = Directory.GetFiles(strQueue);
			Assert.Single(lstFiles);
			// A queue file holds a name line and then a JSON body. Splitting with a count of 2
			// keeps any newlines inside the body intact, and the first line must equal the file
			// name without ".msg".
			string[] lstLines = File.ReadAllText(lstFiles[0]).Split(new[] { '\n' }, 2);
			Assert.Equal(lstLines[0] + ".msg", Path.GetFileName(lstFiles[0]));
			JObject objBody = JObject.Parse(lstLines[1]);
			Assert.Equal("<m2@contoso.com>", (string)objBody["MessageID"]);
			Assert.Equal("listed@contoso.com", (string)objBody["User"]);
			Assert.Equal(strTenant, (string)objBody["TenantID"]);
			Directory.Delete(strQueue, true);
		}
	}
}
