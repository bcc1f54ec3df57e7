/*
 * End-to-end tests of the LocalSignatures web app over HTTP. They cover the manifests, the preview
 * and generate endpoints, image serving, cache invalidation through Redis, and sites run with
 * altered appSettings. One WebAppFixture is shared by the WebApp collection: it locates the
 * repository root, probes the port, and runs scripts/start.sh only when nothing answers. Requests
 * go through one shared HttpClient, and replies are read as JSON with IsOK, Status, Signature and
 * Message. Variant copies the site to a temporary directory, patches Web.config, and serves it on
 * a neighbouring port, so the main app stays as it is.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using StackExchange.Redis;
using Xunit;

namespace SELSARIO.Tests
{
	// The web app (LocalSignatures) over HTTP, started as the README starts it (scripts/start.sh:
	// mono-fastcgi-server4 behind nginx on 127.0.0.1, sample tenants seeded in Redis). If it is not up at
	// WEB_PORT (default 8480) the fixture starts it and stops it at the end. Runs apart from the other
	// tests, since the start reloads the sample database and Redis keys.
	public class WebAppFixture : IDisposable
	{
		public readonly string Root;
		public readonly int Port;
		public readonly string Url;
		/// <summary>
		/// True only when this fixture launched the app, so Dispose never stops an app that was
		/// already running.
		/// </summary>
		readonly bool m_bStarted;

		public WebAppFixture()
		{
			// Climbs from the test binaries' directory one parent at a time until scripts/start.sh
			// is found; it assumes some ancestor holds that file.
			Root = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(Root, "scripts", "start.sh"))) Root = Path.GetDirectoryName(Root.TrimEnd('/'));
			// WEB_PORT overrides the default 8480; a non-numeric value makes int.Parse throw in
			// the constructor.
			Port = int.Parse(Environment.GetEnvironmentVariable("WEB_PORT") ?? "8480");
			Url = "http://127.0.0.1:" + Port + "/";
			// Get maps a failed connection to status 0, so any non-200 answer, including no answer
			// at all, leads to a start.
			if (WebAppTests.Get(this, "").Item1 != HttpStatusCode.OK)
			{
				Run(new Dictionary<string, string>(), "");
				m_bStarted = true;
			}
		}

		/// <summary>Runs scripts/start.sh with the given arguments; throws with its output when it fails.</summary>
		public string Run(Dictionary<string, string> dEnv, string strArgs)
		{
			// Runs bash from the repository root with both output streams redirected so they can
			// be returned or reported.
			var psi = new ProcessStartInfo("bash", "scripts/start.sh " + strArgs) { WorkingDirectory = Root, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			// The test host's MSBuild settings would confuse the build inside start.sh.
			foreach (string strKey in psi.EnvironmentVariables.Keys.Cast<string>().Where(k => k.StartsWith("MSBuild", StringComparison.OrdinalIgnoreCase)).ToList())
				psi.EnvironmentVariables.Remove(strKey);
			// The caller's variables are applied after the MSBuild removal, so they always take
			// effect.
			foreach (var kv in dEnv) psi.EnvironmentVariables[kv.Key] = kv.Value;
			using (Process p = Process.Start(psi))
			{
				// stderr is drained asynchronously while stdout is read to the end, so a full
				// stderr pipe cannot stall the script. tErr.Result is taken only after the process
				// exits.
				var tErr = p.StandardError.ReadToEndAsync();
				string strOut = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				// On a non-zero exit, both outputs go into the exception message.
				if (p.ExitCode != 0) throw new Exception("scripts/start.sh " + strArgs + " failed:\n" + strOut + tErr.Result);
				return strOut;
			}
		}

		public void Dispose()
		{
			if (m_bStarted) Run(new Dictionary<string, string>(), "stop");
		}
	}

	/// <summary>
	/// Ties the WebApp collection to one shared WebAppFixture and runs its tests one after another.
	/// </summary>
	[CollectionDefinition("WebApp", DisableParallelization = true)]
	public class WebAppCollection : ICollectionFixture<WebAppFixture> { }

	[Collection("WebApp")]
	public class WebAppTests
	{
		const string Snapshot = "AdeleV@contoso.com";      // contoso.onmicrosoft.com: directory inside JSONCACHE
		const string UserCache = "LeeG@fabrikam.com";      // fabrikam.onmicrosoft.com: users from Redis db 1
		const string FabrikamKey = "fabrikam-sample-app-key";
		/// <summary>
		/// One client for every request, with a 60 s timeout for slow responses.
		/// </summary>
		static readonly HttpClient s_client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
		readonly WebAppFixture m_app;

		public WebAppTests(WebAppFixture app)
		{
			m_app = app;
		}

		/// <summary>
		/// Blocks on the async calls. A refused connection or timeout arrives as AggregateException
		/// and becomes status 0 with an empty body, which lets the fixture probe before the app
		/// runs.
		/// </summary>
		internal static Tuple<HttpStatusCode, byte[]> Get(WebAppFixture app, string strPath)
		{
			try
			{
				using (HttpResponseMessage r = s_client.GetAsync(app.Url + strPath).Result)
					return Tuple.Create(r.StatusCode, r.Content.ReadAsByteArrayAsync().Result);
			}
			catch (AggregateException)
			{
				return Tuple.Create((HttpStatusCode)0, new byte[0]);
			}
		}

		/// <summary>
		/// Fails the test unless the status is 200, then returns the body as text.
		/// </summary>
		static string GetText(string strUrl)
		{
			using (HttpResponseMessage r = s_client.GetAsync(strUrl).Result)
			{
				Assert.Equal(HttpStatusCode.OK, r.StatusCode);
				return r.Content.ReadAsStringAsync().Result;
			}
		}

		/// <summary>
		/// GetByteArrayAsync throws on a non-success status, so a missing image fails the test.
		/// </summary>
		static byte[] GetBytes(string strUrl)
		{
			return s_client.GetByteArrayAsync(strUrl).Result;
		}

		/// <summary>
		/// Serialises the anonymous body through JObject. The reply is parsed as JSON whatever its
		/// status, which the 401 tests rely on to read Message.
		/// </summary>
		static Tuple<HttpStatusCode, JObject> Post(string strUrl, object objBody)
		{
			var content = new StringContent(JObject.FromObject(objBody).ToString(), Encoding.UTF8, "application/json");
			using (HttpResponseMessage r = s_client.PostAsync(strUrl, content).Result)
				return Tuple.Create(r.StatusCode, JObject.Parse(r.Content.ReadAsStringAsync().Result));
		}

		/// <summary>
		/// Posts to defaultsignaturepost with a token, the sender address, a fixed recipient and
		/// the subject; strUrl points the call at a Variant site.
		/// </summary>
		Tuple<HttpStatusCode, JObject> Preview(string strToken, string strAddress, string strBodyType = "HTML", string strSubject = "Hello", string strUrl = null)
		{
			return Post((strUrl ?? m_app.Url) + "LocalSignatures/defaultsignaturepost",
				new { token = strToken, address = strAddress, TO = "someone@example.org", bodyType = strBodyType, includebody = "Y", subject = strSubject });
		}

		/// <summary>
		/// Calls generatesignature with the app key as appid and a plain-text body type.
		/// </summary>
		Tuple<HttpStatusCode, JObject> Generate(string strKey, string strFrom)
		{
			return Post(m_app.Url + "LocalSignatures/generatesignature", new { appid = strKey, from = strFrom, to = "someone@example.org", bodyType = "Text" });
		}

		[Fact]
		public void Home_MultiTenant_LinksTheStaticManifests()
		{
			// Both the site root and Home/Index must link the two static manifests under the app's
			// own URL.
			foreach (string strPath in new[] { "", "Home/Index" })
			{
				string strHtml = GetText(m_app.Url + strPath);
				Assert.Contains("href=\"" + m_app.Url + "manifest.xml\"", strHtml);
				Assert.Contains("href=\"" + m_app.Url + "previewmanifest.xml\"", strHtml);
			}
		}

		[Fact]
		public void Manifest_PutsTheHostIntoTheAddinUrls()
		{
			string strXml = GetText(m_app.Url + "Home/manifest");
			Assert.Contains("<SourceLocation DefaultValue=\"" + m_app.Url + "Home/Index\" />", strXml);
			// The [hostname] placeholder must have been replaced throughout.
			Assert.DoesNotContain("[hostname]", strXml);
			Assert.Contains("<DisplayName DefaultValue=\"Local Signatures\" />", strXml);
		}

		[Fact]
		public void ManifestPreview_IsThePreviewAddin()
		{
			string strXml = GetText(m_app.Url + "Home/manifestpreview");
			Assert.Contains("<DisplayName DefaultValue=\"Local Signatures Preview\" />", strXml);
			Assert.Contains(m_app.Url + "Home/Index", strXml);
		}

		[Fact]
		public void ManifestDebug_SetsTheDebugIdentity()
		{
			string strXml = GetText(m_app.Url + "Home/manifestdebug");
			Assert.Contains("<Id>6116F119-E16F-7777-7777-F4698870F189</Id>", strXml);
			Assert.Contains("<ProviderName>CMS Debug</ProviderName>", strXml);
		}

		[Fact]
		public void StaticManifests_AreServedFromTheSiteRoot()
		{
			Assert.Contains("<ProviderName>SELSARIO</ProviderName>", GetText(m_app.Url + "manifest.xml"));
			Assert.Contains("Local Signatures Preview", GetText(m_app.Url + "previewmanifest.xml"));
		}

		[Fact]
		public void DefaultSignaturePost_TestToken_RendersTheSendersSignature()
		{
			// ThisIsATest is accepted as the TestToken from appSettings, in place of a signed
			// token.
			var res = Preview("ThisIsATest", Snapshot);
			Assert.Equal(HttpStatusCode.OK, res.Item1);
			Assert.True((bool)res.Item2["IsOK"], (string)res.Item2["Status"]);
			Assert.Contains("Adele Vance", (string)res.Item2["Signature"]);
			Assert.Contains("signature preview", (string)res.Item2["Signature"]);
			Assert.Equal("Contoso Sales", (string)res.Item2["SignatureApplied"]);
		}

		[Fact]
		public void DefaultSignaturePost_EmptyToken_IsNotAuthorised4()
		{
			// Each refusal carries its own number: 4 for an empty token, 3 for a sender whose
			// domain matches no tenant, and 1 for a token or app key that does not validate.
			var res = Preview("", Snapshot);
			Assert.Equal(HttpStatusCode.Unauthorized, res.Item1);
			Assert.Equal("Not authorised(4)", (string)res.Item2["Message"]);
		}

		[Fact]
		public void DefaultSignaturePost_SenderOfNoTenant_IsNotAuthorised3()
		{
			var res = Preview("ThisIsATest", "someone@nowhere.example");
			Assert.Equal(HttpStatusCode.Unauthorized, res.Item1);
			Assert.Equal("Not authorised(3)", (string)res.Item2["Message"]);
		}

		[Fact]
		public void DefaultSignaturePost_RealToken_CannotBeCheckedAndIsNotAuthorised1()
		{
			// Base64url without padding, as JWT segments use. The token has a valid-looking header
			// and a payload naming the sender, but its last segment is not a real signature.
			Func<string, string> b64 = s => Convert.ToBase64String(Encoding.UTF8.GetBytes(s)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
			string strJwt = b64("{\"alg\":\"RS256\",\"typ\":\"JWT\"}") + "." + b64("{\"upn\":\"" + Snapshot + "\",\"exp\":4102444800}") + "." + b64("signature");
			var res = Preview(strJwt, Snapshot);
			Assert.Equal(HttpStatusCode.Unauthorized, res.Item1);
			Assert.Equal("Not authorised(1)", (string)res.Item2["Message"]);
		}

		[Fact]
		public void GenerateSignature_TenantAppKey_ReturnsThePlainSignature()
		{
			var res = Generate(FabrikamKey, UserCache);
			Assert.Equal(HttpStatusCode.OK, res.Item1);
			Assert.True((bool)res.Item2["IsOK"], (string)res.Item2["Status"]);
			// With the Text body type, the signature lines are joined with CRLF.
			Assert.Equal("Lee Gu\r\nDirector\r\nFabrikam, Inc. | Phone +1 206 555 0101", (string)res.Item2["Signature"]);
		}

		[Fact]
		public void GenerateSignature_WrongAppKey_IsNotAuthorised1()
		{
			// Contoso's key used for a Fabrikam sender is refused.
			var res = Generate("contoso-sample-app-key", UserCache);
			Assert.Equal(HttpStatusCode.Unauthorized, res.Item1);
			Assert.Equal("Not authorised(1)", (string)res.Item2["Message"]);
		}

		[Fact]
		public void Images_LinkedFromASignature_ServeTheImageBytes()
		{
			string strSig = (string)Preview("ThisIsATest", Snapshot).Item2["Signature"];
			// Group 1 captures the whole ImagesEx URL and group 2 its last path part, which the
			// Images route must also serve.
			Match m = Regex.Match(strSig, "src='(" + Regex.Escape(m_app.Url) + "LocalSignatures/ImagesEx/1/([^']+))'");
			Assert.True(m.Success, strSig);
			// The logo stored with the signature in the tenant's configuration.
			string strJson = File.ReadAllText(Path.Combine(m_app.Root, "LocalSignatures", "data", "contoso.onmicrosoft.com", "jsoncache.json"));
			// $.. searches the whole document, and the first hit is taken. The cast to byte[]
			// decodes the base64 string that Json.NET stores there.
			byte[] bPng = (byte[])JObject.Parse(strJson).SelectTokens("$..m_lstImages[0].m_bRawData").First();
			Assert.Equal(bPng, GetBytes(m.Groups[1].Value));
			Assert.Equal(bPng, GetBytes(m_app.Url + "LocalSignatures/Images/" + m.Groups[2].Value));
		}

		[Fact]
		public void CacheInvalidate_ReloadsTheChangedTenant()
		{
			const string Tenant = "fabrikam.onmicrosoft.com";
			using (ConnectionMultiplexer redis = ConnectionMultiplexer.Connect("127.0.0.1:6379"))
			{
				IDatabase db = redis.GetDatabase(0);
				// The tenant's configuration is stored gzipped under JSONCACHE-<tenant> in Redis
				// db 0. The original bytes are kept so the finally block can restore them.
				byte[] bOriginal = db.StringGet("JSONCACHE-" + Tenant);
				Generate(FabrikamKey, UserCache); // loaded into the app's memory
				try
				{
					// Edits the company name and stores it, then announces the tenant on
					// cache/invalidate. SpinUntil keeps calling Generate for up to 10 s until the
					// new name appears.
					SetJson(db, Tenant, Gunzip(bOriginal).Replace("Fabrikam, Inc.", "Fabrikam Ltd."));
					redis.GetSubscriber().Publish("cache/invalidate", Tenant);
					Assert.True(SpinWait.SpinUntil(() => ((string)Generate(FabrikamKey, UserCache).Item2["Signature"]).Contains("Fabrikam Ltd."), 10000));
				}
				finally
				{
					// Restores the original and announces it again, so later tests see the sample
					// text.
					db.StringSet("JSONCACHE-" + Tenant, bOriginal);
					redis.GetSubscriber().Publish("cache/invalidate", Tenant);
				}
			}
		}

		static string Gunzip(byte[] b)
		{
			// StreamReader decodes the decompressed bytes as UTF-8 by default.
			using (var gz = new GZipStream(new MemoryStream(b), CompressionMode.Decompress))
			using (var sr = new StreamReader(gz))
				return sr.ReadToEnd();
		}

		static void SetJson(IDatabase db, string strTenant, string strJson)
		{
			var ms = new MemoryStream();
			// The GZipStream must be disposed before ToArray so its final block reaches ms;
			// ToArray still works on the closed MemoryStream.
			using (var gz = new GZipStream(ms, CompressionMode.Compress))
			{
				byte[] b = Encoding.UTF8.GetBytes(strJson);
				gz.Write(b, 0, b.Length);
			}
			db.StringSet("JSONCACHE-" + strTenant, ms.ToArray());
		}

		// A copy of the site with extra appSettings (and another database), served by scripts/start.sh on
		// another port; stopping it returns the app's log.
		sealed class Variant : IDisposable
		{
			public readonly string Url;
			readonly WebAppFixture m_main;
			readonly Dictionary<string, string> m_dEnv;
			readonly string m_strLog;
			bool m_bStopped;

			public Variant(WebAppFixture main, int iPort, string strAppSettings, string strDatabase = "selsario_central")
			{
				m_main = main;
				// A fresh copy per port. Source, build intermediates, SQL scripts and data folders
				// are left out.
				string strSite = Path.Combine(Path.GetTempPath(), "localsignatures-site-" + iPort);
				string strSrc = Path.Combine(main.Root, "LocalSignatures");
				if (Directory.Exists(strSite)) Directory.Delete(strSite, true);
				foreach (string strFile in Directory.GetFiles(strSrc, "*", SearchOption.AllDirectories))
				{
					string strRel = strFile.Substring(strSrc.Length + 1);
					if (new[] { "src/", "obj/", "sql/", "data/" }.Any(strRel.StartsWith)) continue;
					string strCopy = Path.Combine(strSite, strRel);
					Directory.CreateDirectory(Path.GetDirectoryName(strCopy));
					File.Copy(strFile, strCopy);
				}
				string strConfig = File.ReadAllText(Path.Combine(strSite, "Web.config"));
				// Both edits are plain text replacements. If Web.config lacks "</appSettings>" or
				// "Database=selsario_central", that edit silently does nothing.
				strConfig = strConfig.Replace("</appSettings>", strAppSettings + "</appSettings>").Replace("Database=selsario_central", "Database=" + strDatabase);
				File.WriteAllText(Path.Combine(strSite, "Web.config"), strConfig);
				// Environment for start.sh: the copied site, its port, and WEB_NO_BUILD.
				m_dEnv = new Dictionary<string, string> { { "WEB_SITE", strSite }, { "WEB_PORT", iPort.ToString() }, { "WEB_NO_BUILD", "1" } };
				m_strLog = "/tmp/localsignatures-" + iPort + "/fastcgi.log";
				Url = "http://127.0.0.1:" + iPort + "/";
				main.Run(m_dEnv, "");
			}

			public string Stop()
			{
				// Marked before running stop, so Dispose will not try again even if stopping
				// throws.
				m_bStopped = true;
				m_main.Run(m_dEnv, "stop");
				return File.ReadAllText(m_strLog);
			}

			public void Dispose()
			{
				if (!m_bStopped) Stop();
			}
		}

		[Fact]
		public void DumpFileRegex_MatchingRequestLeavesItsDumps_AndStopRunsApplicationEnd()
		{
			string strMarker = "dump-me-" + Guid.NewGuid().ToString("N");
			// Runs on the main port plus one, where DumpFileRegex matches only subjects carrying
			// this run's marker.
			using (var v = new Variant(m_app, m_app.Port + 1, "<add key=\"DumpFileRegex\" value=\"dump-me-[0-9a-f]+\" />"))
			{
				Assert.True((bool)Preview("ThisIsATest", Snapshot, "HTML", strMarker, v.Url).Item2["IsOK"]);
				Preview("ThisIsATest", Snapshot, "HTML", "no dump", v.Url);
				// The storage stand-in keeps blobs as files under BlobEndpoint (Web.config: /tmp/localsignatures-blobs).
				string strDir = "/tmp/localsignatures-blobs/debugfile/contoso.onmicrosoft.com/" + Snapshot;
				// Only dumps containing this run's marker count, so files left by earlier runs are
				// ignored.
				string[] dumps = Directory.GetFiles(strDir, "*.txt", SearchOption.AllDirectories).Where(f => File.ReadAllText(f).Contains(strMarker)).ToArray();
				// Exactly one _source.txt holds the marker, and its _result.txt twin holds the
				// rendered signature.
				Assert.Single(dumps, f => f.EndsWith("_source.txt"));
				Assert.Contains("Adele Vance", File.ReadAllText(dumps.Single(f => f.EndsWith("_source.txt")).Replace("_source.txt", "_result.txt")));
				// The subject "no dump" does not match the regex, so no source dump may contain
				// it.
				Assert.DoesNotContain(Directory.GetFiles(strDir, "*_source.txt", SearchOption.AllDirectories), f => File.ReadAllText(f).Contains("no dump"));

				// Stopping the variant returns its log, which must show that the Redis unsubscribe
				// and Application End both ran.
				string strLog = v.Stop();
				Assert.Contains("RedisStore: UnSubscribe Stated", strLog);
				Assert.Contains("Application End completed", strLog);
			}
		}

		[Fact]
		public void WithoutTestTokenSettingOrDatabase_RequestsFail()
		{
			// Runs on the main port plus three, with TestToken removed and a database name that
			// does not exist.
			using (var v = new Variant(m_app, m_app.Port + 3, "<remove key=\"TestToken\" />", "selsario_missing"))
			{
				// The home page still renders without a database.
				Assert.Contains("href=\"" + v.Url + "manifest.xml\"", GetText(v.Url));
				// The test token is then checked as a real token, which it is not.
				var res = Preview("ThisIsATest", Snapshot, "HTML", "Hello", v.Url);
				Assert.False((bool)res.Item2["IsOK"]);
				Assert.Contains("JWT", (string)res.Item2["Status"]);
				// The tenant list could not be read: an error, not "no such tenant".
				res = Post(v.Url + "LocalSignatures/generatesignature", new { appid = FabrikamKey, from = UserCache, to = "someone@example.org", bodyType = "Text" });
				// The failure comes back as a 200 with IsOK false, unlike the 401 refusals.
				Assert.Equal(HttpStatusCode.OK, res.Item1);
				Assert.False((bool)res.Item2["IsOK"]);
				Assert.StartsWith("An error occurred", (string)res.Item2["Status"]);
			}
		}

		[Fact]
		public void ExchangeMode_StartsLinksHomeManifestAndStopsAtTheLicenceGate()
		{
			// Runs on the main port plus two, in Exchange mode against the config database, whose
			// sample licence has expired.
			using (var v = new Variant(m_app, m_app.Port + 2, "<add key=\"ExchangeInstall\" value=\"true\" />", "selsario_config"))
			{
				// In this mode the home page links home/manifest instead of the static
				// manifest.xml.
				Assert.Contains("href=\"" + v.Url + "home/manifest\"", GetText(v.Url));
				var res = Preview("ThisIsATest", Snapshot, "HTML", "Hello", v.Url);
				Assert.Equal(HttpStatusCode.OK, res.Item1);
				Assert.False((bool)res.Item2["IsOK"]);
				Assert.StartsWith("An error occurred", (string)res.Item2["Status"]);
				// The refusal shows in the variant's log rather than in the HTTP reply.
				Assert.Contains("You licence is invalid", v.Stop());
			}
		}
	}
}
