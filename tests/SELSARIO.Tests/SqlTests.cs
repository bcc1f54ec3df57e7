/*
 * Integration tests that drive the signature library against the local MariaDB and check the
 * results both through the library and through raw SQL. Scalar opens a fresh connection for each
 * setup, cleanup or check query. WaitFor polls for work that the library finishes on other
 * threads. NewCache builds a configuration cache for the sample tenant. RunLoader calls that
 * cache's non-public loaders by name, so the stages behind the licence gate can be tested one by
 * one. Several tests delete and rewrite the same ServerStatus and Lookups rows, so they share
 * state through the database.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using LocalSignatures.Classes;
using MySqlConnector;
using Newtonsoft.Json;
using SELSARIO.MailSignature;
using SELSARIO.MailSignatureEmailHeaders;
using SELSARIO.MailSignatureEnumerations;
using Xunit;

namespace SELSARIO.Tests
{
	// Against the MariaDB that scripts/db.sh starts and loads (central and configuration sample data).
	public class SqlTests
	{
		/// <summary>
		/// Central is where the image test's LocalSignatureImages rows live. Config holds the
		/// signature configuration plus the Lookups, SignatureChanges and ServerStatus tables that
		/// the tests query directly.
		/// </summary>
		const string Central = "Server=127.0.0.1;Port=3306;Database=selsario_central;User ID=selsario;Password=selsario-dev";
		const string Config = "Server=127.0.0.1;Port=3306;Database=selsario_config;User ID=selsario;Password=selsario-dev";
		/// <summary>
		/// The sample tenant, and also the ServerName under which the licence gate records its
		/// ServerStatus row, as the queries below read it.
		/// </summary>
		const string Tenant = "contoso.onmicrosoft.com";

		/// <summary>
		/// Opens a new connection that is closed on return and gives back the first column of the
		/// first row. That is null when no row comes back and DBNull for a SQL NULL. Deletes and
		/// inserts also go through here, and their result is ignored.
		/// </summary>
		static object Scalar(string strConn, string strSql)
		{
			using (MySqlConnection c = new MySqlConnection(strConn))
			{
				c.Open();
				return new MySqlCommand(strSql, c).ExecuteScalar();
			}
		}

		/// <summary>
		/// Checks fnDone, then returns false only once more than iSeconds have passed since the
		/// start; otherwise it sleeps 200 ms and checks again. With iSeconds = 10 that is roughly
		/// 50 checks before giving up.
		/// </summary>
		static bool WaitFor(Func<bool> fnDone, int iSeconds)
		{
			Stopwatch sw = Stopwatch.StartNew();
			while (!fnDone())
			{
				if (sw.Elapsed.TotalSeconds > iSeconds) return false;
				Thread.Sleep(200);
			}
			return true;
		}

		// A Graph-directory cache for the sample tenant; with no app credentials it signs in nowhere.
		static SignatureConfigurationCache NewCache()
		{
			// An empty user and key, no directory cache and the old Graph client type; these tests
			// only exercise loading from the database.
			return new SignatureConfigurationCache(SOURCE_DIRECTORY.SOURCE_DIRECTORY_GRAPHAPI, Tenant, "", "", DIRECTORYCACHE_TYPE.DIRECTORYCACHE_NONE, GRAPH_CLIENTTYPE.GRAPH_CLIENTTYPE_OLD);
		}

		[Fact]
		public void GetCustomerDeploymentsListsActiveTenantsWithTheirAppKeys()
		{
			// GetUninitializedObject creates the instance without running any constructor. The
			// test relies on GetCustomerDeployments needing none of the state a constructor would
			// set.
			SignatureCacheO365 o365 = (SignatureCacheO365)FormatterServices.GetUninitializedObject(typeof(SignatureCacheO365));
			List<LocalSignatureCustomers> lst = o365.GetCustomerDeployments();

			// Both sample tenants must be listed; sorting makes the check independent of the order
			// the query returns them in.
			Assert.Equal(new[] { "contoso.onmicrosoft.com", "fabrikam.onmicrosoft.com" }, lst.Select(t => t.TenantID).OrderBy(t => t));
			LocalSignatureCustomers contoso = lst.Single(t => t.TenantID == Tenant);
			Assert.Equal("127.0.0.1:6379,abortConnect=false", contoso.Redis);
			// App keys are per tenant: the other tenant's key is rejected for this one.
			Assert.True(contoso.IsValidAppKey("contoso-sample-app-key"));
			Assert.False(contoso.IsValidAppKey("fabrikam-sample-app-key"));
		}

		[Fact]
		public void AddedImageIsStoredAndReadBackFromTheDatabase()
		{
			// A random base64 payload of 16 GUID bytes, so the read-back cannot match a row left
			// by an earlier run.
			string strData = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
			// The returned key starts with the id given and ends with the extension given, as the
			// asserts check.
			string strKey = LocalSignatureImageLibrary.AddImage(12, strData, "png");
			Assert.StartsWith("12_", strKey);
			Assert.EndsWith(".png", strKey);

			// AddImage writes on a thread of its own; GetSQLData reads the database only.
			Assert.True(WaitFor(() => LocalSignatureImageLibrary.GetSQLData(strKey) == strData, 10));
			// GetImageData resolves the same key to the same data. An unknown key gives an empty
			// string, not null or an exception.
			Assert.Equal(strData, LocalSignatureImageLibrary.GetImageData(strKey));
			Assert.Equal("", LocalSignatureImageLibrary.GetImageData("12_no-such-image.png"));
			// Removes the row so repeated runs leave the central table as it was loaded.
			Scalar(Central, "delete from LocalSignatureImages where ImageHash = '" + strKey + "'");
		}

		[Fact]
		public void ConfigurationLoadStopsAtTheLicenceGateAndRecordsTheExpiredLicence()
		{
			// Clears the tenant's status row first, so the assertions below see only what this
			// load writes.
			Scalar(Config, "delete from ServerStatus where ServerName = '" + Tenant + "'");
			SignatureConfigurationCache cache = NewCache();

			// The sample licence has expired, so the load is refused. The configuration list stays
			// null, and ServerStatus gets LicenceExpired = 1 with CacheID left NULL.
			Assert.False(cache.LoadConfigurationFromSQLServer(true, Config));

			Assert.Null(cache.SignataureConfigurationList);
			Assert.True(cache.SignataureLicences.HasLicenceExpired());
			Assert.Equal(1L, Convert.ToInt64(Scalar(Config, "select LicenceExpired from ServerStatus where ServerName = '" + Tenant + "'")));
			Assert.Equal(DBNull.Value, Scalar(Config, "select CacheID from ServerStatus where ServerName = '" + Tenant + "'"));
		}

		[Fact]
		public void ReadBackLicenceStillRefusesAndReportsExpiryOnce()
		{
			SignatureConfigurationCache cache = NewCache();
			cache.LoadConfigurationFromSQLServer(false, Config);
			// Round-trips the licences through JSON, to check that a deserialised copy still
			// reports expiry and raises OnExpired only on the first of two checks.
			Licences lic = JsonConvert.DeserializeObject<Licences>(JsonConvert.SerializeObject(cache.SignataureLicences));
			int iRaised = 0;
			lic.OnExpired += () => iRaised++;

			Assert.True(lic.HasLicenceExpired());
			Assert.True(lic.HasLicenceExpired());
			Assert.Equal(1, iRaised);
		}

		// Behind the licence gate: the loaders it guards, run on the library's own connection.
		static object RunLoader(SignatureConfigurationCache cache, string strLoader, object conn)
		{
			// Finds a private instance method by name and passes the connection as its only
			// argument. A misspelt name makes GetMethod return null and the call throw
			// NullReferenceException. An exception inside the loader arrives wrapped in
			// TargetInvocationException.
			return typeof(SignatureConfigurationCache).GetMethod(strLoader, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(cache, new[] { conn });
		}

		[Fact]
		public void LoadersReadTheSampleConfiguration()
		{
			SignatureConfigurationCache cache = NewCache();
			// SqlConnection is resolved by name inside the library's assembly and driven through
			// dynamic, so the loaders receive the connection type they were compiled against.
			Type tConn = typeof(SignatureConfigurationCache).Assembly.GetType("System.Data.SqlClient.SqlConnection");
			dynamic conn = Activator.CreateInstance(tConn, Config);
			conn.Open();
			try
			{
				var subs = (Dictionary<int, MailSignature.MailSignature>)RunLoader(cache, "LoadSubSignatures", conn);
				// Seven sample sub-signatures keyed by id. The checks cover types, a formula, and
				// an image whose reference became a cid: link.
				Assert.Equal(7, subs.Count);
				Assert.Equal(SUBSIGBATURE_TYPE.SubSig_ExternalUsers, subs[1].SubSignatureType);
				Assert.Equal("return true;", subs[5].SubSignatureFormula);
				Assert.Equal(SUBSIGBATURE_TYPE.SubSig_SenderNOTMemberOfAddresBookGroup, subs[7].SubSignatureType);
				Assert.Single(subs[3].Images);
				Assert.Contains("cid:", subs[3].HTMLSignature);

				var links = (Dictionary<int, List<int>>)RunLoader(cache, "LoadSubSignatureLinks", conn);
				// Link lists keep their stored order rather than id order.
				Assert.Equal(new[] { 1, 2, 7, 5 }, links[1]);
				Assert.Equal(new[] { 3, 6, 4, 1 }, links[2]);

				var sigs = (List<SignatureConfiguration>)RunLoader(cache, "LoadMailSignatures", conn);
				// The signatures come back in the order asserted here: the rule-based one first
				// and Default last.
				Assert.Equal(new[] { "Quotes", "Sales", "Default" }, sigs.Select(s => s.SignatureName));
				Assert.Equal(SIGCONFIG_TYPE.SIGCONFIG_RULE, sigs[0].ConfigType);
				Assert.Equal("SubjectHasQuote", sigs[0].RuleName);
				Assert.Equal("Sales", sigs[1].GroupName);
				Assert.Equal(SIGNATURECONFIGURATION_TYPE.SIGCONFIGTYPE_MAINANDLINKED, sigs[1].MainSignatureConfigurationType);
				Assert.Equal("TagSubject", sigs[1].MainSignature.ModifierName);
				Assert.Single(sigs[1].MainSignature.Images);
				// The logo reference is rewritten during loading, so the plain file src no longer
				// appears.
				Assert.DoesNotContain("src=\"logo.png\"", sigs[1].MainSignature.HTMLSignature);
				Assert.True(sigs[2].ConvertPlainTextToHTML);

				var lookups = (Dictionary<string, string>)RunLoader(cache, "LoadLookups", conn);
				// Lookups are keyed by their placeholder token.
				Assert.Contains("field=\"title\"", lookups["(!TITLE!)"]);

				var rules = (Dictionary<string, string>)RunLoader(cache, "LoadRules", conn);
				// Rule names are keyed in lower case: the signature's RuleName SubjectHasQuote is
				// found as subjecthasquote.
				Assert.StartsWith("foreach", rules["subjecthasquote"]);

				var meta = (MetaData)RunLoader(cache, "LoadMetaData", conn);
				Assert.Equal(new[] { "partner.example.org", "example.net" }, meta.GetMetaDataStrings(META_DATA_TYPE.META_DATA_OTHERDOMAINS));
				// The central database has no MetaData table: a failed read, not empty metadata.
				dynamic connCentral = Activator.CreateInstance(tConn, Central);
				connCentral.Open();
				Assert.Null(RunLoader(cache, "LoadMetaData", connCentral));

				var images = (Dictionary<string, ImageLibrary>)RunLoader(cache, "LoadImageLibrary", conn);
				// 69 is the stored byte length of the sample logo in the LOGOS library.
				Assert.Equal(69, images["LOGOS"].GetImage("logo.png").RawData.Length);

				var modifiers = (Dictionary<string, EmailModifier>)RunLoader(cache, "LoadEmailModifiers", conn);
				EmailHeaders h = new EmailHeaders();
				h.Add("Subject", "Offer");
				// Changes the headers in place through ref. Reading "subject" finds the header
				// added as "Subject", so header lookup ignores case.
				modifiers["TagSubject"].ApplyHeaderModifiers(ref h);
				Assert.Equal("[Sales] Offer", h["subject"]);
				Assert.Equal("Best regards", modifiers["TagSubject"].ApplyBodyModifiers("Kind regards"));

				// GetCacheID stores its result on the cache instead of returning it; that value
				// must equal the highest ChangeID.
				RunLoader(cache, "GetCacheID", conn);
				Assert.Equal(Convert.ToInt64(Scalar(Config, "select max(ChangeID) from SignatureChanges")), cache.CacheID);
			}
			finally
			{
				// Only conn is closed here; the second connection is not.
				conn.Close();
			}
		}

		[Fact]
		public void ChangeToAConfigurationTableReloadsTheTenant()
		{
			string strDeleteRecord = "delete from ServerStatus where ServerName = '" + Tenant + "'";
			Scalar(Config, "delete from Lookups where LookupName = 'SqlTestsChange'");
			Scalar(Config, strDeleteRecord);
			// Sets up a list item as a deployment would, with SQL broker change monitoring on the
			// Config database and no directory credentials.
			SignatureConfigurationListItem item = new SignatureConfigurationListItem(false);
			item.CustomerName = "Contoso";
			item.ConnectionString = Config;
			item.DirectoryType = SOURCE_DIRECTORY.SOURCE_DIRECTORY_GRAPHAPI;
			item.DirectoryCacheType = DIRECTORYCACHE_TYPE.DIRECTORYCACHE_NONE;
			item.MonitorType = CHANGE_MONITOR_TYPE.CHANGE_MONITOR_TYPE_SQLBROKER;
			item.Domain = Tenant;
			item.DomainUser = "";
			item.DomainKey = "";
			Func<long> fnRecords = () => Convert.ToInt64(Scalar(Config, "select count(*) from ServerStatus where ServerName = '" + Tenant + "'"));
			// SqlDependency is taken from the library's assembly, so the finally block can stop
			// the change notifications for Config that this test turns on.
			MethodInfo miStop = typeof(SignatureConfigurationCache).Assembly.GetType("System.Data.SqlClient.SqlDependency").GetMethod("Stop");
			try
			{
				// Each load stops at the licence gate, which records the refusal in ServerStatus.
				Assert.False(item.InitCache(true));
				// The first load leaves exactly one status row.
				Assert.Equal(1L, fnRecords());
				// Deleting that row and waiting shows that a change to ServerStatus alone does not
				// cause a reload: the count stays at zero.
				Scalar(Config, strDeleteRecord);
				Thread.Sleep(1500);
				Assert.Equal(0L, fnRecords());

				// An insert into Lookups, a monitored table, should trigger a reload. The reload
				// hits the licence gate again and writes the row anew; WaitFor allows up to 15 s
				// for that.
				Scalar(Config, "insert into Lookups (LookupName, LookupCommand) values ('SqlTestsChange', 'x')");

				Assert.True(WaitFor(() => fnRecords() == 1L, 15));
			}
			finally
			{
				miStop.Invoke(null, new object[] { Config });
				// Removes the test lookup so later runs start from the sample data.
				Scalar(Config, "delete from Lookups where LookupName = 'SqlTestsChange'");
			}
		}
	}
}
