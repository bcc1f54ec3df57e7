/*
 * Checks the building blocks the signing pipeline relies on, without Redis or any directory
 * service. These are named-parameter parsing in (!...!) tags, quoted-printable decoding, the
 * case-insensitive multi-value header store, locating the quoted part of a reply, and ordered
 * regex modifiers applied to headers and bodies.
 */
using SELSARIO.MailSignature;
using SELSARIO.MailSignatureEmailHeaders;
using SELSARIO.MailSignatureEnumerations;
using SELSARIO.MailSignatureStringTools;
using Xunit;

namespace SELSARIO.Tests
{
	// The rules the signing pipeline rests on: tag parameters, the header store, reply detection, modifiers.
	public class EngineBasicsTests
	{
		[Fact]
		public void GetNamedParamReadsQuotedAndPlainValues()
		{
			// Quoted values keep their spaces. "KEY=" also finds "key=", so names match regardless
			// of case, and an absent parameter gives "".
			Assert.Equal("Display Name", StringTools.GetNamedParam("field=", "(!namelookup key=\"a@b.com\" field=\"Display Name\" !)"));
			Assert.Equal("a@b.com", StringTools.GetNamedParam("KEY=", "(!namelookup key=a@b.com field=x !)"));
			Assert.Equal("", StringTools.GetNamedParam("list=", "(!namelookup key=a field=x !)"));
		}

		[Fact]
		public void DecodeQuotedPrintableDecodesEachSequenceOnce()
		{
			// "=3D" decodes to "=" and the following "41" stays literal rather than being decoded
			// again. "=24" gives "$", and the byte pair "=C3=A9" gives one UTF-8 character.
			Assert.Equal("a=41 $1 \u00e9", StringTools.DecodeQuotedPrintable("a=3D41 =241 =C3=A9", System.Text.Encoding.UTF8));
		}

		[Fact]
		public void EmailHeadersMatchNamesIgnoringCaseAndKeepEveryValue()
		{
			EmailHeaders h = new EmailHeaders();
			EmailHeaders.AddHeaderToList(ref h, "Received: one");
			EmailHeaders.AddHeaderToList(ref h, "RECEIVED: two");
			EmailHeaders.AddHeaderToList(ref h, "X-Empty:");
			EmailHeaders.AddHeaderToList(ref h, "no colon here");
			EmailHeaders.AddHeaderToList(ref h, "To:a@b.com");
			Assert.Equal("a@b.com", h["to"]);
			Assert.Equal("one", h["received"]);
			Assert.Equal(2, h.RawHeaders["Received"].Count);
			// A header with an empty value is stored as a single space.
			Assert.Equal(" ", h["x-empty"]);
			// The line without a colon is dropped, leaving three names: Received with two values,
			// X-Empty and To.
			Assert.Equal(3, h.RawHeaders.Count);
		}

		[Fact]
		public void GetReplyStartFindsTheQuotedPartByFormat()
		{
			SignatureConfigurationCache objCache = new SignatureConfigurationCache(SOURCE_DIRECTORY.SOURCE_DIRECTORY_GRAPHAPI);
			MetaData objMeta = new MetaData();
			objMeta.Add("F", "=== quoted ===");
			objCache.SetMetaData(objMeta);
			EmailReply r = new EmailReply(objCache);
			string strPlain = "Thanks\r\n\r\n-----Original Message-----\r\nFrom: a";
			// The returned position is the CRLF just before the "-----Original" marker, so the
			// signature goes between the new text and the quote.
			Assert.Equal(strPlain.IndexOf("\r\n-----Original"), r.GetReplyStart(strPlain, PARSE_FORMAT.FORMAT_PLAINTEXT));
			// The reply marker set under metadata key "F" is also recognised and found at index 5,
			// right after "Hello".
			Assert.Equal(5, r.GetReplyStart("Hello=== quoted ===", PARSE_FORMAT.FORMAT_PLAINTEXT));
			Assert.Equal(-1, r.GetReplyStart("Just a new mail", PARSE_FORMAT.FORMAT_PLAINTEXT));
			// For TNEF this method reports no reply start.
			Assert.Equal(-1, r.GetReplyStart(strPlain, PARSE_FORMAT.FORMAT_TNEF));
		}

		[Fact]
		public void ModifiersRewriteHeadersAndBodiesAndSkipABadRule()
		{
			EmailModifier m = new EmailModifier();
			m.AddItem(new EmailModifierItem { ModifierType = "O", OtherField = "Subject", ModifierRegex = "^RE:", ReplaceText = "Re:", OrderNumber = 1 });
			// "(" is not a valid regex. The next assertion shows this rule is skipped and rule 3
			// still runs.
			m.AddItem(new EmailModifierItem { ModifierType = "B", ModifierRegex = "(", ReplaceText = "x", OrderNumber = 2 });
			m.AddItem(new EmailModifierItem { ModifierType = "B", ModifierRegex = "secret", ReplaceText = "***", OrderNumber = 3 });
			EmailHeaders h = new EmailHeaders();
			h.Add("Subject", "RE: hello");
			// Type "O" applies its regex to the header named in OtherField, which turns "RE:" into
			// "Re:" here.
			m.ApplyHeaderModifiers(ref h);
			Assert.Equal("Re: hello", h["subject"]);
			Assert.Equal("a *** b", m.ApplyBodyModifiers("a secret b"));
		}
	}
}
