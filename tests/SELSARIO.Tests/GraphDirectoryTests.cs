/*
 * Drives the Graph directory in its two modes. With DIRECTORYCACHE_ALL a snapshot of all users is
 * loaded page by page and then read back from JSON. With DIRECTORYCACHE_NONE each sender is first
 * looked up in the Redis hash "<tenant>-UserCache" in database 1. On a miss the sender is fetched
 * from the directory and written back to that hash. Expand and Groups call the directory the way
 * the signing path does: membership first, then tag expansion through LookupParser. Tests that
 * seed or fill hash entries delete them at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MailSignatureAzure;
using SELSARIO.MailSignature;
using SELSARIO.MailSignatureEmailHeaders;
using SELSARIO.MailSignatureEnumerations;
using StackExchange.Redis;
using Xunit;

namespace SELSARIO.Tests
{
	// The Azure AD Graph directory (DirectoryFunctions_GraphAPI) against the Graph and sign-in stand-ins of
	// stubs/graph (data in stubs/graph/data.json) and Redis on 127.0.0.1:6379; the settings GraphBaseAddress and
	// GraphAuthority in app.config point the code at the stand-ins.
	public class GraphDirectoryTests
	{
		const string Tenant = "contoso.onmicrosoft.com";
		const string AppID = "5d1c3f8a-6b7e-4a2d-9c0f-1e2d3c4b5a61";
		const string AppKey = "Contoso-Graph-Secret-1";
		/// <summary>
		/// Hash key of the user cache. Its fields are sender mail addresses.
		/// </summary>
		const string UserCacheKey = Tenant + "-UserCache";

		/// <summary>
		/// One Redis connection, created on first use and shared by every test in the class.
		/// </summary>
		static readonly Lazy<ConnectionMultiplexer> s_objRedis = new Lazy<ConnectionMultiplexer>(() => ConnectionMultiplexer.Connect("127.0.0.1:6379"));

		static SignatureConfigurationCache NewCache(DIRECTORYCACHE_TYPE tType)
		{
			return new SignatureConfigurationCache(SOURCE_DIRECTORY.SOURCE_DIRECTORY_GRAPHAPI, Tenant, AppID, AppKey, tType, GRAPH_CLIENTTYPE.GRAPH_CLIENTTYPE_OLD);
		}

		// A user-cache mode directory read back from its JSON (so without a sign-in) and wired to Redis db 1, as the web app does it.
		static SignatureConfigurationCache NewUserCacheModeCache()
		{
			// The cache goes through a JSON round trip, and the user-cache database and mode are
			// then set on the deserialized directory object.
			SignatureConfigurationCache objCache = StackExchangeRedisExtensions.JSONDeserialize<SignatureConfigurationCache>(StackExchangeRedisExtensions.JSONSerialize(NewCache(DIRECTORYCACHE_TYPE.DIRECTORYCACHE_NONE)));
			DirectoryFunctions_GraphAPI objDir = (DirectoryFunctions_GraphAPI)objCache.SignatureDirectory;
			objDir.UserCache = s_objRedis.Value.GetDatabase(1);
			objDir.DirectoryCacheType = DIRECTORYCACHE_TYPE.DIRECTORYCACHE_NONE;
			return objCache;
		}

		/// <summary>
		/// Only a From header is set, so (!username!) resolves from it. Image tags need a
		/// BinaryData, so tests that expand one pass their own.
		/// </summary>
		static string Expand(SignatureConfigurationCache objCache, string strFrom, string strText, BinaryData objImages = null)
		{
			EmailHeaders objHeaders = new EmailHeaders();
			EmailHeaders.AddHeaderToList(ref objHeaders, "From: " + strFrom);
			Dictionary<string, string> objLookups = new Dictionary<string, string>();
			new LookupParser(objCache).FindCommand(ref objLookups, ref objHeaders, ref strText, PARSE_FORMAT.FORMAT_HTML, ref objImages);
			return strText;
		}

		static List<string> Groups(DirectoryFunctions objDir, string strSender, out bool bInternal, out string strPrincipal)
		{
			List<string> lstGroups = new List<string>();
			strPrincipal = "";
			bInternal = objDir.IsInternalUser(strSender, ref lstGroups, ref strPrincipal);
			// Sorted so the assertions do not depend on the order the directory returns groups in.
			return lstGroups.OrderBy(s => s).ToList();
		}

		[Fact]
		public void SnapshotModeKnowsSendersByAliasWithTheirGroupsFieldsAndMemberships()
		{
			// The snapshot is loaded page by page from the stand-in, then read back from its JSON as the web app
			// reads JSONCACHE-<tenant>.
			SignatureConfigurationCache objBuilt = NewCache(DIRECTORYCACHE_TYPE.DIRECTORYCACHE_ALL);
			DirectoryFunctions_GraphAPI objBuiltDir = (DirectoryFunctions_GraphAPI)objBuilt.SignatureDirectory;
			// Four users are kept in the snapshot.
			Assert.Equal(4, objBuiltDir.AllUsers.Count); // the account without mail is left out
			Assert.Equal(new[] { "IsaiahL@contoso.onmicrosoft.com" }, objBuiltDir.LoadDisabledUsers());
			// All lookups below run on this deserialized copy, so the snapshot must survive JSON
			// serialization.
			SignatureConfigurationCache objCache = StackExchangeRedisExtensions.JSONDeserialize<SignatureConfigurationCache>(StackExchangeRedisExtensions.JSONSerialize(objBuilt));

			bool bInternal;
			string strPrincipal;
			// The upper-case alias still finds the user, and the principal returned is the user
			// principal name.
			List<string> lstGroups = Groups(objCache.SignatureDirectory, "ADELE.vance@contoso.com", out bInternal, out strPrincipal);
			Assert.True(bInternal);
			Assert.Equal("AdeleV@contoso.onmicrosoft.com", strPrincipal);
			Assert.Equal(new[] { "All Staff", "EMEA", "Sales", "Sales Team" }, lstGroups);

			Groups(objCache.SignatureDirectory, "nobody@contoso.com", out bInternal, out strPrincipal);
			Assert.False(bInternal);

			// The nested (!username!) is resolved first, and groupmember writes "true" or "false".
			string strText = Expand(objCache, "Adele Vance <adele.vance@contoso.com>",
				"(!namelookup key=(!username!) field=displayName !), (!namelookup key=(!username!) field=jobTitle !) in EMEA: (!groupmember name=(!username!) group=EMEA !), in Marketing: (!groupmember name=(!username!) group=Marketing !)");
			Assert.Equal("Adele Vance, Retail Manager in EMEA: true, in Marketing: false", strText);
		}

		[Fact]
		public void UserCacheModeTakesASeededSenderFromRedisWithoutTheDirectory()
		{
			// Patti is not in the directory stand-in, so finding her proves the Redis user cache answered.
			AzureUser objSeed = new AzureUser();
			objSeed.PrincipalName = "PattiF@contoso.onmicrosoft.com";
			objSeed.SetAttributes(new Dictionary<string, object> {
				{ "objectType", "User" }, { "objectId", "3b8e7a52-4f1c-4d6e-9a0b-1c2d3e4f5a99" }, { "userPrincipalName", "PattiF@contoso.onmicrosoft.com" },
				{ "mail", "PattiF@contoso.com" }, { "displayName", "Patti Fernandez" }, { "proxyAddresses", new object[] { "SMTP:PattiF@contoso.com" } } });
			objSeed.UserGroups = new List<string> { "Finance" };
			IDatabase objDb = s_objRedis.Value.GetDatabase(1);
			// The seed is stored under the sender's mail address as the hash field.
			objDb.JSONSetCompressedHASH(UserCacheKey, "PattiF@contoso.com", objSeed);

			SignatureConfigurationCache objCache = NewUserCacheModeCache();
			bool bInternal;
			string strPrincipal;
			// "Finance" exists only in the seeded entry, so getting it back shows the answer came
			// from Redis.
			Assert.Equal(new[] { "Finance" }, Groups(objCache.SignatureDirectory, "PattiF@contoso.com", out bInternal, out strPrincipal));
			Assert.True(bInternal);
			Assert.Equal("PattiF@contoso.onmicrosoft.com", strPrincipal);
			Assert.Equal("Patti Fernandez", Expand(objCache, "PattiF@contoso.com", "(!namelookup key=(!username!) field=displayName !)"));
			objDb.HashDelete(UserCacheKey, "PattiF@contoso.com");
		}

		[Fact]
		public void UserCacheModeFetchesAnUnknownSenderByAliasAndWritesItBackToRedis()
		{
			IDatabase objDb = s_objRedis.Value.GetDatabase(1);
			// The field is removed first so the lookup is guaranteed to miss Redis.
			objDb.HashDelete(UserCacheKey, "alex.wilber@contoso.com");

			SignatureConfigurationCache objCache = NewUserCacheModeCache();
			bool bInternal;
			string strPrincipal;
			List<string> lstGroups = Groups(objCache.SignatureDirectory, "alex.wilber@contoso.com", out bInternal, out strPrincipal);
			Assert.True(bInternal);
			Assert.Equal("AlexW@contoso.onmicrosoft.com", strPrincipal);
			Assert.Equal(new[] { "All Staff", "Marketing", "Sales Team" }, lstGroups);
			// The list parameter is the separator put between the multi-valued proxy addresses.
			Assert.Equal("SMTP:AlexW@contoso.com; smtp:alex.wilber@contoso.com; smtp:AlexW@contoso.onmicrosoft.com",
				Expand(objCache, "alex.wilber@contoso.com", "(!namelookup key=(!username!) field=proxyAddresses list=\"; \" !)"));

			AzureUser objCached = null;
			// The write-back may finish after the lookup returns, so this polls every 100 ms, up
			// to 50 times (about 5 seconds).
			for (int i = 0; i < 50 && objCached == null; i++)
			{
				Thread.Sleep(100);
				objCached = objDb.JSONGetCompressedHASH<AzureUser>(UserCacheKey, "alex.wilber@contoso.com");
			}
			Assert.NotNull(objCached);
			Assert.Equal("AlexW@contoso.onmicrosoft.com", objCached.PrincipalName);
			// The cached groups must equal the groups the lookup returned.
			Assert.Equal(lstGroups, objCached.UserGroups.OrderBy(s => s));
			objDb.HashDelete(UserCacheKey, "alex.wilber@contoso.com");
		}

		[Fact]
		public void UserCacheModeTurnsTheSendersPhotoIntoAnInlineImage()
		{
			SignatureConfigurationCache objCache = NewUserCacheModeCache();
			bool bInternal;
			string strPrincipal;
			// The sender is resolved first, as signing does before expanding tags.
			Groups(objCache.SignatureDirectory, "MeganB@contoso.com", out bInternal, out strPrincipal);
			Assert.True(bInternal);

			BinaryData objImages = new BinaryData();
			// The AD image tag reads the thumbnailPhoto attribute and adds it to objImages. It is
			// replaced by an img tag pointing at the image's content id, followed by the given
			// attributes.
			string strText = Expand(objCache, "Megan Bowen <MeganB@contoso.com>", "(!image type=AD key=(!username!) adfield=thumbnailPhoto attributes=\"width=48\" !)", objImages);
			SignatureImage objImage = objImages.Images.Values.Single();
			Assert.Equal("<img src=cid:" + objImage.ContentID + " width=48 >", strText);
			Assert.Equal("png", objImage.ImageType);
			// The photo data begins with the PNG file signature.
			Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, objImage.RawData.Take(4));
			s_objRedis.Value.GetDatabase(1).HashDelete(UserCacheKey, "MeganB@contoso.com");
		}
	}
}
