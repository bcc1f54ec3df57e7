/*
 * Signs MIME and TNEF messages end to end through MailSignatureHook.ProcessEmail, using one
 * main-only configuration for the group "Staff". MimeKit then reads the output to find where the
 * signature went. Sign repeats what DoSig does: it builds an EmailMessage from the stream,
 * rewinds, reads the headers with the private GetAllHeaders, calls ProcessEmail and reloads any
 * output stream. The cases that fail expect STATUS_ERROR and no output. The last test calls DoSig
 * itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Exchange.Data.ContentTypes.Tnef;
using Microsoft.Exchange.Data.TextConverters;
using Microsoft.Exchange.Data.Transport.Email;
using SELSARIO.MailSignature;
using SELSARIO.MailSignatureEmailHeaders;
using SELSARIO.MailSignatureEnumerations;
using Xunit;
using Sig = SELSARIO.MailSignature.MailSignature;

namespace SELSARIO.Tests
{
	// Signing a message through MailSignatureHook.ProcessEmail with a configuration built here: MIME and TNEF/RTF bodies.
	public class MimeTests
	{
		/// <summary>
		/// Base64 image data. The test compares the decoded bytes of the added image part with
		/// Convert.FromBase64String of this string.
		/// </summary>
		const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";

		static Sig MakeSig(EMAIL_INSERT_POSITION ePos)
		{
			return new Sig { SignatureName = "Main", HTMLSignature = "<p>Alice Example, Sales</p>", PlainSignature = "Alice Example, Sales",
				InsertPosition = ePos, InsertType = EMAIL_INSERT_TYPE.EMAIL_INSERT_TYPE_ALL };
		}

		static SignatureConfigurationCache MakeCache(Sig objSig, bool bPlainToHtml = false)
		{
			// The cache is filled through setters: one configuration, plus empty metadata, lookups
			// and rules, each set even when empty.
			SignatureConfigurationCache objCache = new SignatureConfigurationCache(SOURCE_DIRECTORY.SOURCE_DIRECTORY_GRAPHAPI);
			SignatureConfiguration objConfig = new SignatureConfiguration(objCache) { SignatureID = 1, SignatureName = "Staff",
				ConfigType = SIGCONFIG_TYPE.SIGCONFIG_GROUP, GroupName = "Staff", MainSignatureConfigurationType = SIGNATURECONFIGURATION_TYPE.SIGCONFIGTYPE_MAINONLY,
				ConvertPlainTextToHTML = bPlainToHtml };
			objConfig.SetMainSignature(objSig);
			objCache.SetSignatureCache(new List<SignatureConfiguration> { objConfig });
			objCache.SetMetaData(new MetaData());
			objCache.SetLookupCache(new Dictionary<string, string>());
			objCache.SetRules(new Dictionary<string, string>());
			return objCache;
		}

		// As DoSig does for a sender found in the group Staff: envelope, headers read from the stream, then ProcessEmail.
		static SIGNATURE_STATUS Sign(string strMime, Sig objSig, out MimeKit.MimeMessage objOut, out SentItem objItem, bool bPlainToHtml = false)
		{
			MailSignatureHook objHook = new MailSignatureHook(MakeCache(objSig, bPlainToHtml));
			MemoryStream stIn = new MemoryStream(Encoding.ASCII.GetBytes(strMime));
			EmailMessage objMessage = EmailMessage.Create(stIn);
			// EmailMessage.Create consumed the stream, so it is rewound before GetAllHeaders reads
			// it again.
			stIn.Position = 0;
			EmailHeaders objHeaders = new EmailHeaders();
			objHeaders.EmailProperties = new Dictionary<string, string> { { "SMTPFROM", "alice@example.com" }, { "SMTPRCPTTO", "bob@other.org" } };
			object[] args = { objHeaders, stIn };
			// GetAllHeaders is private, so it is called by reflection. Its headers argument is
			// read back from args[0] in case the call replaced it.
			typeof(MailSignatureHook).GetMethod("GetAllHeaders", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(objHook, args);
			objHeaders = (EmailHeaders)args[0];
			Stream stOut = null;
			objItem = new SentItem();
			SIGNATURE_STATUS eRet = objHook.ProcessEmail(ref objHeaders, ref objMessage, stIn, "alice@example.com", new List<string> { "Staff" }, ref stOut, ref objItem);
			objOut = null;
			// ProcessEmail sets stOut only when it produced output, so objOut stays null
			// otherwise.
			if (stOut != null)
			{
				stOut.Position = 0;
				objOut = MimeKit.MimeMessage.Load(stOut);
			}
			return eRet;
		}

		static string B64(string s)
		{
			// InsertLineBreaks wraps the base64 into lines, as MIME bodies expect.
			return Convert.ToBase64String(Encoding.UTF8.GetBytes(s), Base64FormattingOptions.InsertLineBreaks);
		}

		/// <summary>
		/// The plain part is base64 while the HTML part, labelled quoted-printable, is passed as
		/// given. The HTML used in these tests contains no "=".
		/// </summary>
		static string Alternative(string strPlain, string strHtml)
		{
			return "From: alice@example.com\r\nTo: bob@other.org\r\nSubject: Test\r\nMIME-Version: 1.0\r\n" +
				"Content-Type: multipart/alternative; boundary=\"b1\"\r\n\r\n" +
				"--b1\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n" + B64(strPlain) + "\r\n" +
				"--b1\r\nContent-Type: text/html; charset=utf-8\r\nContent-Transfer-Encoding: quoted-printable\r\n\r\n" + strHtml + "\r\n" +
				"--b1--\r\n";
		}

		[Fact]
		public void HtmlAndPlainSignaturesGoAtTheFooterAndTheMessageParsesAgain()
		{
			MimeKit.MimeMessage objOut;
			SentItem objItem;
			SIGNATURE_STATUS eRet = Sign(Alternative("Hello Bob\r\n", "<html><body><p>Hello Bob</p></body></html>"), MakeSig(EMAIL_INSERT_POSITION.INSERT_FOOTER), out objOut, out objItem);

			Assert.Equal(SIGNATURE_STATUS.STATUS_SIGANTUREADDED, eRet);
			// The footer signature lands directly before </body>.
			Assert.Contains("<p>Hello Bob</p><p>Alice Example, Sales</p></body>", objOut.HtmlBody);
			Assert.StartsWith("Hello Bob", objOut.TextBody);
			Assert.EndsWith("Alice Example, Sales", objOut.TextBody.TrimEnd());
			// The SentItem records the final HTML, which must equal the body actually sent.
			Assert.Equal(objOut.HtmlBody, objItem.FinalHTML);
		}

		[Fact]
		public void AReplyGetsTheSignatureAboveTheQuotedText()
		{
			// The HTML marker has spaces inside the dashes, while the plain-text marker below has
			// none.
			string strHtml = "<html><body><p>Thanks</p><br>----- Original Message -----<br>From: Bob</body></html>";
			MimeKit.MimeMessage objOut;
			SentItem objItem;
			Sign(Alternative("Thanks\r\n\r\n-----Original Message-----\r\nFrom: Bob\r\n", strHtml), MakeSig(EMAIL_INSERT_POSITION.INSERT_REPLY), out objOut, out objItem);

			string strOutHtml = objOut.HtmlBody;
			// In both bodies the signature must sit between the new text and the quoted part.
			Assert.True(strOutHtml.IndexOf("Alice Example") > strOutHtml.IndexOf("Thanks"));
			Assert.True(strOutHtml.IndexOf("Alice Example") < strOutHtml.IndexOf("Original Message"));
			Assert.True(objOut.TextBody.IndexOf("Alice Example") < objOut.TextBody.IndexOf("-----Original"));
		}

		[Fact]
		public void AnImageIsAddedAsARelatedPartWithItsContentId()
		{
			Sig objSig = MakeSig(EMAIL_INSERT_POSITION.INSERT_FOOTER);
			// AddImage returns the image with its ContentID, which the HTML then references as
			// cid:.
			SignatureImage objLogo = objSig.AddImage("png", "logo.png", "logo1", Png, Convert.FromBase64String(Png));
			objSig.HTMLSignature = "<img src=\"cid:" + objLogo.ContentID + "\">";
			MimeKit.MimeMessage objOut;
			SentItem objItem;
			Sign(Alternative("Hello\r\n", "<html><body>Hello</body></html>"), objSig, out objOut, out objItem);

			MimeKit.MimeIterator objIter = new MimeKit.MimeIterator(objOut);
			// Walks the MIME tree until the part with the logo's content id. That part's parent
			// must be multipart/related.
			while (objIter.MoveNext() && objIter.Current.ContentId != objLogo.ContentID) { }
			Assert.IsType<MimeKit.MultipartRelated>(objIter.Parent);
			MimeKit.MimePart objImage = (MimeKit.MimePart)objIter.Current;
			MemoryStream ms = new MemoryStream();
			objImage.Content.DecodeTo(ms);
			Assert.Equal(Convert.FromBase64String(Png), ms.ToArray());
			Assert.Contains("<img src=\"cid:" + objLogo.ContentID + "\"></body>", objOut.HtmlBody);
			// The SentItem lists the images it carried, keyed by content id.
			Assert.True(objItem.Images.ContainsKey(objLogo.ContentID));
		}

		// A winmail.dat message whose TNEF holds the plain Body "Hello Bob" of the given type, the compressed RTF when given, and code page 1252.
		static string TnefMime(TnefPropertyType eBodyType, byte[] bRtf)
		{
			MemoryStream msTnef = new MemoryStream();
			TnefWriter objWriter = new TnefWriter(msTnef, 0x1234);
			objWriter.StartAttribute(TnefAttributeTag.MapiProperties, TnefAttributeLevel.Message);
			// The body's property type varies between tests: String8 with code page 1252, or
			// Unicode.
			objWriter.WriteProperty(new TnefPropertyTag(TnefPropertyId.Body, eBodyType), "Hello Bob");
			if (bRtf != null)
				objWriter.WriteProperty(new TnefPropertyTag(TnefPropertyId.RtfCompressed, TnefPropertyType.Binary), new MemoryStream(bRtf));
			objWriter.WriteProperty(new TnefPropertyTag(TnefPropertyId.InternetCPID, TnefPropertyType.Long), 1252);
			objWriter.Close();
			return "Received: by test\r\nContent-Type: application/ms-tnef; name=\"winmail.dat\"\r\n" +
				"From: alice@example.com\r\nTo: bob@other.org\r\nSubject: Test\r\nMIME-Version: 1.0\r\nContent-Transfer-Encoding: base64\r\n\r\n" +
				Convert.ToBase64String(msTnef.ToArray(), Base64FormattingOptions.InsertLineBreaks) + "\r\n";
		}

		[Fact]
		public void ATnefMessageWithAnRtfBodyIsSignedAndReadsBack()
		{
			// This RTF encapsulates HTML (\fromhtml1 with htmltag groups), so the signature must
			// be added as HTML inside it.
			string strRtf = "{\\rtf1\\ansi\\ansicpg1252\\fromhtml1 \\deff0{\\fonttbl{\\f0\\fswiss Arial;}}\r\n" +
				"{\\*\\htmltag0 <html>}{\\*\\htmltag0 <body>}\\htmlrtf {\\htmlrtf0 Hello Bob}{\\*\\htmltag8 </body>}{\\*\\htmltag8 </html>}}";
			MemoryStream msRtf = new MemoryStream();
			// The RTF is compressed into the form the RtfCompressed property holds.
			new RtfToRtfCompressed { CompressionMode = RtfCompressionMode.Compressed }.Convert(new MemoryStream(Encoding.ASCII.GetBytes(strRtf)), msRtf);
			string strMime = TnefMime(TnefPropertyType.String8, msRtf.ToArray());

			Sig objSig = MakeSig(EMAIL_INSERT_POSITION.INSERT_FOOTER);
			objSig.HTMLSignature = "<p>Zo\u00eb Example, Sales</p>";
			// The leading CRLF puts the plain signature on its own line. The non-ASCII character
			// checks that it survives code page 1252.
			objSig.PlainSignature = "\r\nZo\u00eb Example, Sales";
			MimeKit.MimeMessage objOut;
			SentItem objItem;
			Assert.Equal(SIGNATURE_STATUS.STATUS_SIGANTUREADDED, Sign(strMime, objSig, out objOut, out objItem));

			// MimeKit reads the TNEF: the plain body and the RTF, still HTML-encapsulated, carry the signature
			MimeKit.MimeMessage objInner = objOut.BodyParts.OfType<MimeKit.Tnef.TnefPart>().Single().ConvertToMessage();
			Assert.Equal("Hello Bob\nZo\u00eb Example, Sales", objInner.TextBody.Replace("\r\n", "\n"));
			string strOutRtf = objInner.BodyParts.OfType<MimeKit.TextPart>().Single(p => p.ContentType.IsMimeType("text", "rtf")).Text;
			Assert.Contains("\\fromhtml1", strOutRtf);
			// Newlines are removed first so ".*" can match across the whole RTF.
			Assert.Matches("Hello Bob.*Example, Sales.*</body>", strOutRtf.Replace("\n", ""));
			// Equal counts of "{" and "}" show the inserted signature left the RTF groups
			// balanced.
			Assert.Equal(strOutRtf.Count(c => c == '{'), strOutRtf.Count(c => c == '}'));
			// and the parser reads the HTML back out of the RTF
			MimeParser objParser = new MimeParser(MakeCache(objSig));
			EmailHeaders objHeaders = new EmailHeaders();
			objParser.ParseInputStream(new MemoryStream(Encoding.ASCII.GetBytes(objOut.ToString())), ref objHeaders);
			// MimeParser reads the signed output back, and GetHTMLBodyCommon takes the HTML out of
			// the RTF, with the signature right after the text.
			Assert.Contains("Hello Bob<p>Zo\u00eb Example, Sales</p></body>", objParser.GetHTMLBodyCommon(ref objHeaders));
		}

		[Fact]
		public void ATnefPlainBodyIsReadByItsTypeWhenSignedOrTurnedIntoHtml()
		{
			Sig objSig = MakeSig(EMAIL_INSERT_POSITION.INSERT_FOOTER);
			objSig.PlainSignature = "\r\nZo\u00eb Example, Sales";
			MimeKit.MimeMessage objOut;
			SentItem objItem;
			// This case has a Unicode body and no RTF, so only the plain body is signed.
			Assert.Equal(SIGNATURE_STATUS.STATUS_SIGANTUREADDED, Sign(TnefMime(TnefPropertyType.Unicode, null), objSig, out objOut, out objItem));
			MimeKit.MimeMessage objInner = objOut.BodyParts.OfType<MimeKit.Tnef.TnefPart>().Single().ConvertToMessage();
			Assert.Equal("Hello Bob\nZo\u00eb Example, Sales", objInner.TextBody.Replace("\r\n", "\n"));

			// with the configuration's plain-to-HTML conversion, a String8 body becomes the HTML body
			Assert.Equal(SIGNATURE_STATUS.STATUS_SIGANTUREADDED, Sign(TnefMime(TnefPropertyType.String8, null), objSig, out objOut, out objItem, true));
			objInner = objOut.BodyParts.OfType<MimeKit.Tnef.TnefPart>().Single().ConvertToMessage();
			// Only PlainSignature was changed, so the HTML signature appended here is still the
			// one from MakeSig.
			Assert.Contains(">Hello Bob</font><p>Alice Example, Sales</p>", objInner.HtmlBody);
		}

		[Fact]
		public void APlainPartWithoutACharsetIsRelabelledUtf8AndAnUnknownCharsetIsAnError()
		{
			Sig objSig = MakeSig(EMAIL_INSERT_POSITION.INSERT_FOOTER);
			objSig.PlainSignature = "Zo\u00eb Example, Sales";
			MimeKit.MimeMessage objOut;
			SentItem objItem;
			// The charset parameter is removed from the plain part. The output relabels it UTF-8,
			// so the non-ASCII signature can be carried.
			Sign(Alternative("Hello Bob\r\n", "<html><body>Hello Bob</body></html>").Replace("text/plain; charset=utf-8", "text/plain"), objSig, out objOut, out objItem);
			MimeKit.TextPart objPlain = objOut.BodyParts.OfType<MimeKit.TextPart>().Single(p => p.IsPlain);
			Assert.Equal("UTF-8", objPlain.ContentType.Charset);
			Assert.EndsWith("Zo\u00eb Example, Sales", objPlain.Text.TrimEnd());

			string strMime = Alternative("Hello Bob\r\n", "<html><body>Hello Bob</body></html>").Replace("text/plain; charset=utf-8", "text/plain; charset=x-no-such-charset");
			// An unknown charset stops signing with STATUS_ERROR and no output stream.
			Assert.Equal(SIGNATURE_STATUS.STATUS_ERROR, Sign(strMime, objSig, out objOut, out objItem));
			Assert.Null(objOut);
		}

		[Fact]
		public void AMultipartWithoutItsClosingBoundaryIsAnError()
		{
			// Removing the closing boundary leaves the multipart unterminated.
			string strMime = Alternative("Hello\r\n", "<html><body>Hello</body></html>").Replace("--b1--\r\n", "");
			MimeKit.MimeMessage objOut;
			SentItem objItem;
			Assert.Equal(SIGNATURE_STATUS.STATUS_ERROR, Sign(strMime, MakeSig(EMAIL_INSERT_POSITION.INSERT_FOOTER), out objOut, out objItem));
			Assert.Null(objOut);
		}

		[Fact]
		public void DoSigRefusesAMessageWithNoFrom()
		{
			// Only the From header is removed. The envelope sender passed to DoSig below is still
			// set, yet DoSig returns STATUS_NOFROMFIELD and leaves stOut null.
			MemoryStream stIn = new MemoryStream(Encoding.ASCII.GetBytes(Alternative("Hello\r\n", "<html><body>Hello</body></html>").Replace("From: alice@example.com\r\n", "")));
			EmailMessage objMessage = EmailMessage.Create(stIn);
			stIn.Position = 0;
			Stream stOut = null;
			SIGNATURE_STATUS_EXT sRet = new MailSignatureHook(MakeCache(MakeSig(EMAIL_INSERT_POSITION.INSERT_FOOTER)))
				.DoSig(stIn, ref objMessage, ref stOut, "alice@example.com", new List<string> { "bob@other.org" }, new SIGNATURE_PROPERTIES());
			Assert.Equal(SIGNATURE_STATUS.STATUS_NOFROMFIELD, sRet.ReturnCode);
			Assert.Null(stOut);
		}
	}
}
