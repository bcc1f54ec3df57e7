using System;
using System.Collections.Generic;
using SELSARIO.MailSignature;
using SELSARIO.MailSignatureEnumerations;
using Xunit;

namespace SELSARIO.Tests
{
	// The Active Directory directory (Exchange mode) against the LDAP stand-in (stubs/ldap, data.json) started by
	// scripts/services.sh. It sits behind the Exchange-mode licence gate, so the tests create it as the configuration
	// cache does and call it as MailSignatureHook and LookupParser do.
	public class ActiveDirectoryTests
	{
		const string Ann = "CN=Ann Lee,CN=Users,DC=selsario,DC=local";

		// The local domain, as SignatureConfigurationCache(SOURCE_DIRECTORY_ACTIVEDIRECTORY) sets it up.
		static DirectoryFunctions Local()
		{
			return new SignatureConfigurationCache(SOURCE_DIRECTORY.SOURCE_DIRECTORY_ACTIVEDIRECTORY).SignatureDirectory;
		}

		[Fact]
		public void InternalSenderGetsNestedAndPrimaryGroups()
		{
			DirectoryFunctions objDir = Local();
			List<string> lstGroups = new List<string>();
			string strDN = "";
			Assert.True(objDir.IsInternalUser("Ann.Lee@selsario.com", ref lstGroups, ref strDN));
			Assert.Equal(Ann, strDN);
			// primary group, nested group (Sales holds Sales UK), and the user's parent container
			Assert.Subset(new HashSet<string>(lstGroups), new HashSet<string> { "Domain Users", "Sales UK", "Sales", "CN=Sales,OU=Groups,DC=selsario,DC=local", "CN=Users,DC=selsario,DC=local" });
			Assert.DoesNotContain("Marketing", lstGroups);

			lstGroups.Clear();
			Assert.True(objDir.IsInternalUser("bob.smith@selsario.com", ref lstGroups, ref strDN));
			Assert.Contains("Managers", lstGroups);
			Assert.Contains("Marketing", lstGroups);
			Assert.DoesNotContain("Domain Users", lstGroups);
			// a user in an organisational unit gets that OU as parent container
			Assert.Contains("OU=Staff,DC=selsario,DC=local", lstGroups);
			// also when the user's name holds an escaped comma
			List<string> lstOU = new List<string>();
			new DirectoryFunctions_AD().AddOUToList("LDAP://127.0.0.1/CN=Jones\\, Dan,OU=Staff,DC=selsario,DC=local", ref lstOU);
			Assert.Equal(new[] { "OU=Staff,DC=selsario,DC=local" }, lstOU);

			// With credentials for a named domain controller the result path starts with the server.
			DirectoryFunctions objNamed = DirectoryHelper.GetDirectory(SOURCE_DIRECTORY.SOURCE_DIRECTORY_ACTIVEDIRECTORY);
			objNamed.InitDirectory(GRAPH_CLIENTTYPE.GRAPH_CLIENTTYPE_OLD, "127.0.0.1", "SELSARIO\\Administrator", "Passw0rd!", DIRECTORYCACHE_TYPE.DIRECTORYCACHE_ALL);
			lstGroups.Clear();
			Assert.True(objNamed.IsInternalUser("ann.lee@selsario.com", ref lstGroups, ref strDN));
			Assert.Contains("CN=Users,DC=selsario,DC=local", lstGroups);
		}

		[Fact]
		public void UnknownSenderIsRefused()
		{
			DirectoryFunctions objDir = Local();
			List<string> lstGroups = new List<string>();
			string strDN = "";
			Assert.False(objDir.IsInternalUser("nobody@selsario.com", ref lstGroups, ref strDN));
			// A wildcard in the address is escaped, not matched.
			Assert.False(objDir.IsInternalUser("*@selsario.com", ref lstGroups, ref strDN));
			// A mail-enabled group or a contact is no user.
			Assert.False(objDir.IsInternalUser("sales@selsario.com", ref lstGroups, ref strDN));
			Assert.False(objDir.IsInternalUser("carol.jones@partner.example", ref lstGroups, ref strDN));
			Assert.Empty(lstGroups);
			Assert.Equal("", strDN);
		}

		[Fact]
		public void NameLookupReadsJoinsAndEscapesFields()
		{
			DirectoryFunctions objDir = Local();
			string strData = "";
			Assert.True(objDir.DoNameLookup(Ann, "title", ";", false, ref strData));
			Assert.Equal("Sales Director", strData);
			Assert.True(objDir.DoNameLookup(Ann, "proxyAddresses", ";", false, ref strData));
			Assert.Equal("SMTP:ann.lee@selsario.com;smtp:ann@selsario.co.uk", strData);
			Assert.False(objDir.DoNameLookup(Ann, "pager", ";", false, ref strData));
			Assert.Equal(Ann, strData);
			string strAddress = "";
			Assert.True(objDir.GetUserDistinguishedNameFromEmailAddress("bob.smith@selsario.com", ref strAddress));
			Assert.Equal("CN=Bob Smith,OU=Staff,DC=selsario,DC=local", strAddress);
		}

		[Fact]
		public void GroupMembershipCountsDirectAndPrimaryGroups()
		{
			DirectoryFunctions objDir = Local();
			Assert.True(objDir.IsUserMemberOfGroup(Ann, "Sales UK"));
			Assert.False(objDir.IsUserMemberOfGroup(Ann, "Marketing"));
			Assert.True(objDir.IsUserMemberOfGroup("CN=Bob Smith,OU=Staff,DC=selsario,DC=local", "Managers"));
			Assert.False(objDir.IsUserMemberOfGroup(Ann, "No Such Group"));
		}

		[Fact]
		public void AcceptedDomainsComeFromTheExchangeConfiguration()
		{
			Assert.Equal(new[] { "selsario.com", "selsario.co.uk" }, Local().LoadAcceptedDomains());
			// With credentials for a named domain controller (multi mode).
			DirectoryFunctions objDir = DirectoryHelper.GetDirectory(SOURCE_DIRECTORY.SOURCE_DIRECTORY_ACTIVEDIRECTORY);
			objDir.InitDirectory(GRAPH_CLIENTTYPE.GRAPH_CLIENTTYPE_OLD, "127.0.0.1", "SELSARIO\\Administrator", "Passw0rd!", DIRECTORYCACHE_TYPE.DIRECTORYCACHE_ALL);
			Assert.Equal(new[] { "selsario.com", "selsario.co.uk" }, objDir.LoadAcceptedDomains());
		}

		[Fact]
		public void PhotoAttributeBecomesAnInlineImage()
		{
			SignatureImage objImage = Local().GetImageFromAD(Ann, "thumbnailPhoto");
			Assert.Equal("png", objImage.ImageType);
			Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, new ArraySegment<byte>(objImage.RawData, 0, 4));
			Assert.EndsWith("_ADImagethumbnailPhoto_png", objImage.ContentID);
			Assert.Null(Local().GetImageFromAD(Ann, "title"));
			// The same image added by name, data and type.
			BinaryData objData = new BinaryData();
			Assert.True(objData.AddImage("thumbnailPhoto", objImage.RawData, "png"));
			Assert.Equal(objImage.RawData, objData.Images["thumbnailPhoto"].RawData);
			Assert.Equal(objImage.ImageData, objData.Images["thumbnailPhoto"].ImageData);
			Assert.Equal("png", objData.Images["thumbnailPhoto"].ImageType);
		}
	}
}
