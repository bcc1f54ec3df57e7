using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using MailSignatureAzure;
using SELSARIO.MailSignature;
using SELSARIO.MailSignatureEmailHeaders;
using SELSARIO.MailSignatureEnumerations;
using StackExchange.Redis;
using Xunit;
using MailSig = SELSARIO.MailSignature.MailSignature;

namespace SELSARIO.Tests
{
	// Which signatures apply to a message, rules and formulas, and a configuration read back from Redis JSON.
	public class ConfigurationTests
	{
		// A cache as the loaders leave it: accepted domain example.com, rule "Urgent", lookup (!Company!).
		static SignatureConfigurationCache MakeCache()
		{
			// The cache comes from its serialization constructor, so each field it reads must be
			// added here under its exact name. SerializationInfo throws when a name that was never
			// added is read.
			SerializationInfo info = new SerializationInfo(typeof(SignatureConfigurationCache), new FormatterConverter());
			info.AddValue("m_bCacheValid", true);
			info.AddValue("m_objConfigurationCache", new List<SignatureConfiguration>());
			// The OrdinalIgnoreCase comparer lets "(!COMPANY!)" find this entry, which the Redis
			// round-trip test checks after deserialization.
			info.AddValue("m_objLookupCache", new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase) { { "(!Company!)", "Contoso" } });
			info.AddValue("m_objLicences", null);
			info.AddValue("m_objSubSignatures", new Dictionary<int, MailSig>());
			info.AddValue("m_iSubSigLinks", new Dictionary<int, List<int>>());
			// The rule body is C# run against pEmailHeaders. It is true only when an X-Urgent
			// header is present.
			info.AddValue("m_dRules", new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase) { { "Urgent", "return pEmailHeaders.ContainsKey(\"X-Urgent\");" } });
			info.AddValue("m_strAcceptedDomains", new List<string> { "example.com" });
			info.AddValue("m_dImageLibrary", new Dictionary<string, ImageLibrary>());
			info.AddValue("m_iCacheID", 1L);
			info.AddValue("m_objMetaData", new MetaData());
			info.AddValue("m_eDirectory", SOURCE_DIRECTORY.SOURCE_DIRECTORY_GRAPHAPI);
			info.AddValue("m_objDirectory", null);
			info.AddValue("m_dEmailModifier", new Dictionary<string, EmailModifier>());
			info.AddValue("m_strDisabledUsers", new List<string>());
			SignatureConfigurationCache c = new SignatureConfigurationCache(info, new StreamingContext());
			// The directory field was deserialized as null, so it is set up after construction.
			c.InitDirectory(SOURCE_DIRECTORY.SOURCE_DIRECTORY_GRAPHAPI);
			return c;
		}

		static MailSig Sig(string strName, SUBSIGBATURE_TYPE eType)
		{
			// The HTML wraps the name in <p>, so the round-trip test can compare "<p>Main</p>".
			return new MailSig { SignatureName = strName, HTMLSignature = "<p>" + strName + "</p>", SubSignatureType = eType };
		}

		// Main signature plus one linked sub-signature of each condition the loader produces.
		static SignatureConfiguration MakeConfig(SignatureConfigurationCache c)
		{
			// MAINANDLINKED returns the main signature plus each linked sub-signature whose
			// condition holds.
			SignatureConfiguration cfg = new SignatureConfiguration(c) { SignatureID = 7, SignatureName = "Staff", MainSignatureConfigurationType = SIGNATURECONFIGURATION_TYPE.SIGCONFIGTYPE_MAINANDLINKED };
			cfg.SetMainSignature(Sig("Main", SUBSIGBATURE_TYPE.SubSig_All));
			cfg.AddSubSignature(Sig("All", SUBSIGBATURE_TYPE.SubSig_All));
			cfg.AddSubSignature(Sig("Internal", SUBSIGBATURE_TYPE.SubSig_InternalUsers));
			cfg.AddSubSignature(Sig("External", SUBSIGBATURE_TYPE.SubSig_ExternalUsers));
			MailSig sRule = Sig("Rule", SUBSIGBATURE_TYPE.SubSig_Rule);
			// Lowercase "urgent" still finds the rule stored as "Urgent" because the rule
			// dictionary ignores case.
			sRule.SubSignatureRuleName = "urgent";
			cfg.AddSubSignature(sRule);
			MailSig sFormula = Sig("Formula", SUBSIGBATURE_TYPE.SubSig_NotesFormula);
			// True only when the envelope sender (SMTPFROM) starts with "boss@".
			sFormula.SubSignatureFormula = "return EmailProperties[\"SMTPFROM\"].StartsWith(\"boss@\");";
			cfg.AddSubSignature(sFormula);
			MailSig sIn = Sig("InSales", SUBSIGBATURE_TYPE.SubSig_SenderMemberOfAddresBookGroup);
			sIn.SubSignatureSenderSelectionGroup = "Sales";
			cfg.AddSubSignature(sIn);
			MailSig sOut = Sig("NotSales", SUBSIGBATURE_TYPE.SubSig_SenderNOTMemberOfAddresBookGroup);
			sOut.SubSignatureSenderSelectionGroup = "Sales";
			cfg.AddSubSignature(sOut);
			return cfg;
		}

		static EmailHeaders Headers(string strFrom, string strTo, bool bUrgent)
		{
			EmailHeaders h = new EmailHeaders();
			h.EmailProperties = new Dictionary<string, string> { { "SMTPFROM", strFrom } };
			h.Add("From", strFrom);
			h.Add("To", strTo);
			h.Add("Subject", "Quarterly report");
			if (bUrgent)
			{
				h.Add("X-Urgent", "yes");
			}
			return h;
		}

		static string Names(List<MailSig> lst)
		{
			// Names are joined in list order, so each assertion also pins the order of the result.
			return string.Join(",", lst.Select(s => s.SignatureName));
		}

		[Fact]
		public void EvaluateMailSignaturesPicksTheSubSignaturesWhoseConditionHolds()
		{
			SignatureConfigurationCache c = MakeCache();
			SignatureConfiguration cfg = MakeConfig(c);
			EmailHeaders hIn = Headers("boss@example.com", "colleague@example.com", true);
			EmailHeaders hOut = Headers("clerk@example.com", "client@other.org", false);

			// For hIn the sender is boss@, the recipient is in example.com, X-Urgent is set and
			// the group is Sales. That gives All, Internal, Rule, Formula and InSales, but not
			// External or NotSales.
			Assert.Equal("Main,All,Internal,Rule,Formula,InSales", Names(cfg.EvaluateMailSignatures(ref hIn, new List<string> { "Sales" })));
			// For hOut the recipient is in another domain, there is no X-Urgent, the sender is
			// clerk@ and the group is Support. That leaves All, External and NotSales.
			Assert.Equal("Main,All,External,NotSales", Names(cfg.EvaluateMailSignatures(ref hOut, new List<string> { "Support" })));
			// A recipient group with no addresses in To leaves the Cc recipients to classify.
			EmailHeaders hGroup = Headers("clerk@example.com", "undisclosed-recipients:;", false);
			hGroup.Add("Cc", "client@other.org");
			// "undisclosed-recipients:;" yields no address, so the Cc recipient decides. It is
			// external, which gives the same result as hOut.
			Assert.Equal("Main,All,External,NotSales", Names(cfg.EvaluateMailSignatures(ref hGroup, new List<string> { "Support" })));
			cfg.MainSignatureConfigurationType = SIGNATURECONFIGURATION_TYPE.SIGCONFIGTYPE_LINKEDONLY;
			// LINKEDONLY drops Main. An empty group list still satisfies NotSales.
			Assert.Equal("All,External,NotSales", Names(cfg.EvaluateMailSignatures(ref hOut, new List<string>())));
			cfg.MainSignatureConfigurationType = SIGNATURECONFIGURATION_TYPE.SIGCONFIGTYPE_MAINONLY;
			// MAINONLY returns only Main, even though several sub-signature conditions hold for
			// hIn.
			Assert.Equal("Main", Names(cfg.EvaluateMailSignatures(ref hIn, new List<string> { "Sales" })));
		}

		[Fact]
		public void RulesAndFormulasEvaluateFromHeaderValues()
		{
			SignatureConfigurationCache c = MakeCache();
			EmailHeaders h = Headers("boss@example.com", "colleague@example.com", false);
			RuleSelection r = new RuleSelection("test");

			// A lookup tag inside the formula is replaced before it is compiled.
			Assert.True(r.DoesFormulaEvaluateToTrue(c, "return \"(!field name=\"Subject\" !)\" == \"Quarterly report\";", ref h));
			// Header values are lists, so [0] takes the first Subject. That Subject has no
			// "invoice".
			Assert.False(r.DoesFormulaEvaluateToTrue(c, "return pEmailHeaders[\"Subject\"][0].Contains(\"invoice\");", ref h));
			// Code that does not compile evaluates to false rather than throwing.
			Assert.False(r.DoesFormulaEvaluateToTrue(c, "this is not C#", ref h));
			Assert.False(c.DoesRuleEvaluateToTrue("Urgent", ref h));
			h.Add("X-Urgent", "yes");
			Assert.True(c.DoesRuleEvaluateToTrue("Urgent", ref h));
			Assert.Equal("BOSS@EXAMPLE.COM", new LookupFormula("test").RunFormula("return EmailProperties[\"SMTPFROM\"].ToUpper();", ref h));
			// A missing EmailProperties key gives an empty string, not an exception.
			Assert.Equal("", new LookupFormula("test").RunFormula("return EmailProperties[\"missing\"];", ref h));
		}

		[Fact]
		public void FormulaTagIsReplacedByItsResult()
		{
			SignatureConfigurationCache c = MakeCache();
			EmailHeaders h = Headers("boss@example.com", "colleague@example.com", false);
			Dictionary<string, string> dCache = new Dictionary<string, string>();
			BinaryData bd = new BinaryData();
			// The formula sits in HTML, so its quotes are written as &quot;. The expected result
			// shows they are decoded before compiling, and Split('@')[1] then returns the domain.
			string strText = "<p>(!formula text=\"return EmailProperties[&quot;SMTPFROM&quot;].Split('@')[1];\" !)</p>";

			// FindCommand rewrites strText in place through the ref parameter.
			new LookupParser(c).FindCommand(ref dCache, ref h, ref strText, PARSE_FORMAT.FORMAT_HTML, ref bd);

			Assert.Equal("<p>example.com</p>", strText);
		}

		[Fact]
		public void ConfigurationReadBackFromRedisJsonKeepsSignaturesAndIgnoresLookupCase()
		{
			SignatureConfigurationCache c = MakeCache();
			c.SetSignatureCache(new List<SignatureConfiguration> { MakeConfig(c) });
			// The list item is also built through its serialization constructor. Its strings are
			// empty, its enums default and its customer id is 42.
			SerializationInfo info = new SerializationInfo(typeof(SignatureConfigurationListItem), new FormatterConverter());
			foreach (string strKey in new[] { "m_strCustomerName", "m_strConectionString", "m_strDomain", "m_strDomainUser", "m_strDomainKey", "m_strRelayHost" })
			{
				info.AddValue(strKey, "");
			}
			info.AddValue("m_objSigCache", c);
			info.AddValue("m_bValid", true);
			info.AddValue("m_bSingle", false);
			info.AddValue("m_iCustomerID", 42);
			info.AddValue("m_eMonitor", default(CHANGE_MONITOR_TYPE));
			info.AddValue("m_tCustomerStatus", default(CUSTOMER_STATUS));
			info.AddValue("m_tDirectoryCacheType", default(DIRECTORYCACHE_TYPE));
			SignatureConfigurationListItem item = new SignatureConfigurationListItem(info, new StreamingContext());

			using (ConnectionMultiplexer redis = ConnectionMultiplexer.Connect("127.0.0.1:6379"))
			{
				IDatabase db = redis.GetDatabase();
				db.JSONSetCompressed("JSONCACHE-configtests", item);
				SignatureConfigurationCache back = db.JSONGetCompressed<SignatureConfigurationListItem>("JSONCACHE-configtests").SignatureConfigObject;
				db.KeyDelete("JSONCACHE-configtests");

				// The entry was stored as "(!Company!)" and is queried in upper case. The match
				// shows the case-insensitive lookup survives the JSON round trip.
				Assert.Equal("Contoso", back.GetLookup("(!COMPANY!)"));
				SignatureConfiguration cfg = back.SignataureConfigurationList.Single();
				Assert.Equal("Staff", cfg.SignatureName);
				Assert.Equal("<p>Main</p>", cfg.MainSignature.HTMLSignature);
				EmailHeaders h = Headers("boss@example.com", "colleague@example.com", true);
				// This is the same evaluation as the first test, so main, sub-signatures, rule and
				// formula all survive serialization.
				Assert.Equal("Main,All,Internal,Rule,Formula,InSales", Names(cfg.EvaluateMailSignatures(ref h, new List<string> { "Sales" })));
			}
		}

		[Fact]
		public void RedisValuesAreReadFreshAndOnlyAsTheRequestedType()
		{
			using (ConnectionMultiplexer redis = ConnectionMultiplexer.Connect("127.0.0.1:6379"))
			{
				IDatabase db = redis.GetDatabase();
				db.JSONSetCompressed("JSONCACHE-configtests", new List<string> { "old" });
				// This first read may leave a cached copy. The assertion after the overwrite
				// requires the fresh value "new", not the stale "old".
				db.JSONGetCompressedFileCheck<List<string>>("JSONCACHE-configtests");
				db.JSONSetCompressed("JSONCACHE-configtests", new List<string> { "new" });
				Assert.Equal("new", db.JSONGetCompressedFileCheck<List<string>>("JSONCACHE-configtests").Single());

				db.Set("BINCACHE-configtests", new Dictionary<string, string> { { "a", "b" } });
				Assert.Equal("b", db.Get<Dictionary<string, string>>("BINCACHE-configtests")["a"]);
				db.Set("BINCACHE-configtests", new System.Version(1, 2));
				// A Version stored with Set and read back as object gives null, while the
				// dictionary above reads back as its own type.
				Assert.Null(db.Get<object>("BINCACHE-configtests"));
				db.KeyDelete("JSONCACHE-configtests");
				db.KeyDelete("BINCACHE-configtests");
			}
		}
	}
}
