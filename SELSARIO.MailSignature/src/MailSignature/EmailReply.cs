/*
 * Finds where quoted or forwarded content starts in an email body. It returns the character index
 * of the earliest recognised reply header, or -1 when none is found. GetReplyStart picks the HTML,
 * plain-text or TNEF routine by format. The HTML and plain routines run a long series of regular
 * expressions over the body, and each check can only lower a shared ref int that starts at -1.
 * CheckForReplyStringREGEX is the one primitive that does this minimum update; the list,
 * multi-language and phrase helpers all pass their patterns through it. Extra patterns come from
 * the injected configuration cache, which is read by meta-data type each time a scan runs.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using log4net;
using SELSARIO.MailSignatureEnumerations;
namespace SELSARIO.MailSignature
{
	/// <summary>
	/// Holds no per-scan state apart from the injected cache. Every scan method passes its result
	/// through a ref int where -1 means nothing found yet.
	/// </summary>
	public class EmailReply
	{
		/// <summary>
		/// One logger is shared by all instances. Debug entries trace method entry and exit and
		/// each match step.
		/// </summary>
		private static readonly ILog log = LogManager.GetLogger(typeof(EmailReply));

		/// <summary>
		/// Supplies the configured extra patterns through GetMetaDataString: an HTML list, a plain
		/// list and on|at|wrote word sets. The HTML and plain scans call it without a null check,
		/// so it must be non-null before they run.
		/// </summary>
		private SignatureConfigurationCache m_objCache;

		/// <summary>
		/// Only stores the cache reference; nothing is read from it until a scan runs.
		/// </summary>
		public EmailReply(SignatureConfigurationCache objCache)
		{
			log.Debug("EmailReply-Start:");
			this.m_objCache = objCache;
			log.Debug("EmailReply-End:");
		}

		/// <summary>
		/// Runs each pattern in lstFind against strData and lowers piPos to the earliest match
		/// among them. An empty list leaves piPos unchanged.
		/// </summary>
		public void CheckForReplyStringListREGEX(string strData, System.Collections.Generic.List<String> lstFind, ref int piPos)
		{
			log.Debug("CheckForReplyStringListREGEX-Start:Count" + lstFind.Count().ToString());

			foreach (string strFind in lstFind)
			{
				log.Debug("CheckForReplyStringListREGEX-Loop:" + strFind);
				// The try is inside the loop, so a pattern that makes Regex.Match throw (for
				// example invalid syntax from configuration) is logged and skipped. The remaining
				// patterns still run, and piPos keeps what earlier patterns set.
				try
				{
					this.CheckForReplyStringREGEX(strData, strFind, ref piPos);
				}
				catch (System.Exception e)
				{
					log.Fatal("CheckForReplyStringListREGEX:" + e.Message);
					log.Info(e.StackTrace.ToString());
				}
			}
			log.Debug("CheckForReplyStringListREGEX-End:");
		}
		/// <summary>
		/// Applies the same earliest-position rule as CheckForReplyStringREGEX, but with a plain
		/// substring search instead of a regex and without logging. IndexOf(string) with no
		/// comparison argument compares culture-sensitively.
		/// </summary>
		public static void XXCheckForReplyString(string strData, string strFind, ref int piPos)
		{
			int iFind1 = strData.IndexOf(strFind);

			if (iFind1 != -1)
			{
				// A piPos of -1 means no hit yet, so the first hit is taken as is; later hits
				// replace it only when they start earlier.
				if (piPos == -1)
				{
					piPos = iFind1;
				}
				else
				{
					if (iFind1 < piPos)
					{
						piPos = iFind1;
					}
				}
			}
		}
		/// <summary>
		/// Matches strFind as a case-sensitive regular expression with no options and, on a match,
		/// lowers piPos to the match start. Example: piPos -1 and a match at 120 gives 120; a later
		/// pattern matching at 80 lowers it to 80; one matching at 200 leaves it at 80. Only the
		/// first match of each pattern is used and only the minimum is kept, so callers get the
		/// same result in any call order. Invalid syntax or a null strData makes Regex.Match throw,
		/// and the exception is not caught here.
		/// </summary>
		public void CheckForReplyStringREGEX(string strData, string strFind, ref int piPos)
		{
			log.Debug("CheckForReplyString-Start:");
			int iFind1 = -1;

			// Regex.Match returns the leftmost match, so objMatch.Index is the first place this
			// pattern occurs anywhere in strData.
			Match objMatch = Regex.Match(strData, strFind, RegexOptions.None);

			if (objMatch.Success)
			{
				// Index is the start of the whole match, including any leading markup the pattern
				// requires, not the position of the header words.
				iFind1 = objMatch.Index;
			}
			log.Debug("CheckForReplyString-Find:" + iFind1.ToString());
			if (iFind1 != -1)
			{
				if (piPos == -1)
				{
					piPos = iFind1;
					log.Debug("CheckForReplyString-SetPos2:");
				}
				else
				{
					if (iFind1 < piPos)
					{
						piPos = iFind1;
						log.Debug("CheckForReplyString-SetPos:");
					}
				}
			}
			else
			{
				log.Debug("CheckForReplyString-No Find:");
			}
			log.Debug("CheckForReplyString-End:");
		}
		/// <summary>
		/// Detects a one-line "on &lt;date&gt; at &lt;time&gt;, &lt;name&gt; wrote" header for one
		/// language's word set. strOn, strAt and strWrote are inserted into regexes without
		/// escaping, so any regex characters in them take effect. Plain mode matches the whole
		/// header with one regex. HTML mode first finds a markup prefix, then uses plain searches
		/// to confirm that the at and wrote words follow and that no &lt;br&gt; splits the header.
		/// Only a confirmed position updates piPos, under the usual earliest-wins rule.
		/// </summary>
		public void CheckIphoneReplyStringWithLanguage(string strData, string strOn, string strAt, string strWrote, bool bPlain, ref int piPos)
		{
			// iFind holds the confirmed HTML position and stays -1 unless every check below
			// passes.
			int iFind = -1;
			int iOn = -1;
			int iAt = -1;
			int iWrote = -1;
			int iBRHTML = -1;
			// These are markup forms that can come before the on word in HTML bodies. Each gets
			// the on word appended below. They are used as regexes, so the "\\s*" in strPre allows
			// any whitespace after its <br>.
			string strEmail = "<div><br>";
			string strEmailCRLF = "<div><br>\r\n";
			string strTag = "<br>&gt; ";
			string strEmailDIVDirection = "<div>";
			string strPre = "<div dir=\"ltr\"><br>\\s*";
			string strAfter = " ";
			string strFind;
			string strCR = "\r";
			string strLF = "\n";
			string strBR = "<br>";

			// A space is appended so the on word matches only when a space follows; "On" becomes
			// "On ". Every prefix is built after this step, so all of them carry the trailing
			// space.
			strOn += strAfter;
			log.Debug("CheckIphoneReplyStringWithLanguage-Start:");
			strEmail += strOn;
			strEmailCRLF += strOn;
			strTag += strOn;
			strEmailDIVDirection += strOn;
			strPre += strOn;

			// Regex for the text between the on word and the colon: characters from the first
			// class, then the at word, then characters from the second class, then the wrote word.
			// The second class also allows parentheses, angle brackets and @ for a sender name and
			// address. For the first built-in set the result is "[\w ,:/\-\".]*at[\w
			// ,.:()<>@\-\"]*wrote".
			string strWrite = @"[\w ,:/\-\"".]*" + strAt + @"[\w ,.:()<>@\-\""]*" + strWrote;

			if (bPlain)
			{
				// Plain mode needs no markup, so "On Mon at 9, Ann wrote:" matches directly. The
				// second pattern catches the same line when it is already quoted with a leading ">
				// ". Both results go straight into piPos, and the method returns before the HTML
				// path.
				strFind = strOn + strWrite + ":";
				string strFindQuote = @"> " + strOn + strWrite + ":";
				this.CheckForReplyStringREGEX(strData, strFind, ref piPos);
				this.CheckForReplyStringREGEX(strData, strFindQuote, ref piPos);
				log.Debug("CheckIphoneReplyStringWithLanguage-OnPlain:" + iOn.ToString());
				return;
			}
			// Every prefix lowers the local iOn, so iOn ends as the earliest start of any prefix,
			// or -1. iOn is used instead of piPos so that a position is reported only after the
			// checks below confirm it.
			this.CheckForReplyStringREGEX(strData, strEmail, ref iOn);
			this.CheckForReplyStringREGEX(strData, strEmailCRLF, ref iOn);
			this.CheckForReplyStringREGEX(strData, strTag, ref iOn);
			this.CheckForReplyStringREGEX(strData, strEmailDIVDirection, ref iOn);
			this.CheckForReplyStringREGEX(strData, strPre, ref iOn);

			// The style attribute here is a regex class, while the rest is literal markup. The
			// prefixes below that contain "\r\n" hold real CR LF characters and need exactly those
			// line endings between the tags.
			string strEmailStyle = @"<div style='?[a-zA-Z0-9-'"":;,.&# ]+><br>" + strOn;
			this.CheckForReplyStringREGEX(strData, strEmailStyle, ref iOn);

			string strGMailStyle = @"<div class=""""><br class=""""><div><blockquote type=""cite"" class=""""><div class="""">" + strOn;
			this.CheckForReplyStringREGEX(strData, strGMailStyle, ref iOn);

			string strGmailStyle1 = "<div style=\"\">\r\n<blockquote type=\"cite\" class=\"\">\r\n<div class=\"\">" + strOn;
			this.CheckForReplyStringREGEX(strData, strGmailStyle1, ref iOn);
			string strGmailStyle2 = "<div>\r\n<div class=\"\">" + strOn;
			this.CheckForReplyStringREGEX(strData, strGmailStyle2, ref iOn);
			string strGmailStyle3 = "<blockquote type=\"cite\" class=\"\">\r\n<div class=\"\">" + strOn;
			this.CheckForReplyStringREGEX(strData, strGmailStyle3, ref iOn);
			// iOn is the start of the matched prefix. The at search starts there, and the wrote
			// search starts at the at word, so the three words must appear in that order.
			if (iOn != -1)
			{
				// string.IndexOf(string, int) is case-sensitive and culture-sensitive. The at word
				// is found as written, even inside a longer word.
				iAt = strData.IndexOf(strAt, iOn);
				log.Debug("CheckIphoneReplyStringWithLanguage-At:" + iAt.ToString());
				if (iAt != -1)
				{
					iWrote = strData.IndexOf(strWrote, iAt);
					log.Debug("CheckIphoneReplyStringWithLanguage-Wrote:" + iWrote.ToString());
					if (iWrote != -1)
					{
						strWrite = "";
						// Cuts from the prefix start through the end of the wrote word. Example:
						// "<div><br>On Mon at 9, Ann wrote:" gives iOn 0, iAt 16 and iWrote 26, so
						// the cut is the 31 characters "<div><br>On Mon at 9, Ann wrote".
						strWrite = strData.Substring(iOn, iWrote - iOn + strWrote.Length);
						log.Debug("CheckIphoneReplyStringWithLanguage-TEST:" + strWrite);
						if (bPlain)
						{
							// Looks for a CR, then an LF, then a <br> in the cut text. iFind is
							// set to iOn only when none of them is present.
							iBRHTML = strWrite.IndexOf(strCR);
							log.Debug("CheckIphoneReplyStringWithLanguage-CRPlain:" + iBRHTML.ToString());
							if (iBRHTML == -1)
							{
								iBRHTML = strWrite.IndexOf(strLF);
								log.Debug("CheckIphoneReplyStringWithLanguage-LFPlain:" + iBRHTML.ToString());
								if (iBRHTML == -1)
								{
									strWrite = strWrite.ToLower();
									iBRHTML = strWrite.IndexOf(strBR, 9);
									if (iBRHTML == -1)
									{
										iFind = iOn;
									}
								}
							}
						}
						else
						{
							// Lower-casing the cut lets the <br> search also catch "<BR>". After
							// it the on word must be found case-insensitively, because "On " is
							// now "on ".
							strWrite = strWrite.ToLower();
							int iFindOn = strWrite.IndexOf(strOn, StringComparison.OrdinalIgnoreCase);
							if (iFindOn != -1)
							{
								// Searching from the on word skips the <br> that belongs to the
								// prefix itself. In the example, "on " is at 9 and no <br>
								// follows, so iFind becomes iOn, which is 0, the prefix start. If
								// the wrote word came after a later <br>, the candidate is dropped
								// and piPos is left as it was.
								iBRHTML = strWrite.IndexOf(strBR, iFindOn);
								log.Debug("CheckIphoneReplyStringWithLanguage-BRHTML:" + iBRHTML.ToString());
								if (iBRHTML == -1)
								{
									iFind = iOn;
									log.Debug("CheckIphoneReplyStringWithLanguage-iPosSet1:");
								}
							}
							else
							{
								// The candidate is dropped: only a warning is logged and no
								// position is reported.
								log.Warn("CheckIphoneReplyStringWithLanguage:Failed to on ON in test string:" + strWrite);
							}
						}
					}
				}
			}
			// Applies the confirmed position with the same rule as CheckForReplyStringREGEX: it is
			// taken when piPos is -1, otherwise only if it is smaller.
			if (iFind != -1)
			{
				if (piPos == -1)
				{
					piPos = iFind;
					log.Debug("CheckIphoneReplyStringWithLanguage-iPosSet2:");
				}
				else
				{
					if (iFind < piPos)
					{
						piPos = iFind;
						log.Debug("CheckIphoneReplyStringWithLanguage-iPosSet3:");
					}
				}
			}
			log.Debug("CheckIphoneReplyStringWithLanguage-End:");
		}
		/// <summary>
		/// Runs the on/at/wrote header check for ten built-in word sets, and for each set also
		/// searches its forwarded-message phrase. It then repeats the header check for word sets
		/// read from the cache. All results share piPos, so the earliest match across every
		/// language wins. bPlain chooses plain patterns or HTML markup forms and is passed through
		/// unchanged.
		/// </summary>
		public void CheckIphoneReplyString(string pstrData, bool bPlain, ref int piPos)
		{
			int ind;

			// sIphoneLanguage has to be a struct, because the array elements and objMetaLanguage
			// are filled field by field without being constructed. The array size must match the
			// loop bound of 10 below.
			sIphoneLanguage[] objIphoneLanguage = new sIphoneLanguage[10];
			sIphoneLanguage objMetaLanguage;
			string strBR = "<br>";
			string strForwardFind;
			// Separator for configured entries, kept in a string array so the Split overload that
			// takes StringSplitOptions can be used.
			string[] aryMeta = { "|" };

			log.Debug("CheckIphoneReplyString-Start:");
			// Each entry holds the word before the date, the word before the time, the verb before
			// the colon, and a forwarded-message phrase.
			objIphoneLanguage[0].strOn = "On";
			objIphoneLanguage[0].strAt = "at";
			objIphoneLanguage[0].strWrote = "wrote";
			objIphoneLanguage[0].strForward = "Begin forwarded message:";

			objIphoneLanguage[1].strOn = "Den";
			objIphoneLanguage[1].strAt = "kl";
			objIphoneLanguage[1].strWrote = "skrev";
			objIphoneLanguage[1].strForward = "Start på videresendt besked";

			objIphoneLanguage[2].strOn = "Le";
			objIphoneLanguage[2].strAt = "à";
			objIphoneLanguage[2].strWrote = "écrit";
			objIphoneLanguage[2].strForward = "Début du message transféré";

			objIphoneLanguage[3].strOn = "Am";
			objIphoneLanguage[3].strAt = "um";
			objIphoneLanguage[3].strWrote = "schrieb";
			objIphoneLanguage[3].strForward = "Anfang der weitergeleiteten";

			// The entity-encoded copy exists because HTML bodies may carry accented letters as
			// entities such as &eacute; rather than as the characters themselves. Patterns are
			// matched against the raw markup, so both spellings are needed.
			objIphoneLanguage[4].strOn = "Le";
			objIphoneLanguage[4].strAt = "&agrave;";
			objIphoneLanguage[4].strWrote = "&eacute;crit";
			objIphoneLanguage[4].strForward = "D&eacute;but du message transf&eacute;r&eacute;";

			objIphoneLanguage[5].strOn = "No dia";
			objIphoneLanguage[5].strAt = "às";
			objIphoneLanguage[5].strWrote = "escreveu";
			objIphoneLanguage[5].strForward = "Iniciar a mensagem reencaminhada";

			objIphoneLanguage[6].strOn = "El";
			objIphoneLanguage[6].strAt = "las";
			objIphoneLanguage[6].strWrote = "escribió";
			objIphoneLanguage[6].strForward = "Inicio del mensaje reenviado";

			objIphoneLanguage[7].strOn = "Op";
			objIphoneLanguage[7].strAt = "om";
			objIphoneLanguage[7].strWrote = "geschreven";
			objIphoneLanguage[7].strForward = "Begin doorgestuurd bericht";

			objIphoneLanguage[8].strOn = "Il";
			objIphoneLanguage[8].strAt = "giorno";
			objIphoneLanguage[8].strWrote = "scritto";
			objIphoneLanguage[8].strForward = "Begin doorgestuurd bericht-not availavle in itaian yet";

			// Uses the same words as entry 6, but with the accented letter written as an HTML
			// entity, for the reason given at entry 4.
			objIphoneLanguage[9].strOn = "El";
			objIphoneLanguage[9].strAt = "las";
			objIphoneLanguage[9].strWrote = "escribi&oacute;";
			objIphoneLanguage[9].strForward = "Inicio del mensaje reenviado";

			// The bound 10 matches the array size, so adding an entry means raising both.
			for (ind = 0; ind < 10; ind++)
			{
				log.Debug("CheckIphoneReplyString-Checking:" + ind.ToString());
				this.CheckIphoneReplyStringWithLanguage(pstrData, objIphoneLanguage[ind].strOn, objIphoneLanguage[ind].strAt, objIphoneLanguage[ind].strWrote, bPlain, ref piPos);
				if (bPlain)
				{
					// Plain bodies match the forward phrase anywhere. HTML bodies need it right
					// after a <br>, or after "<div><br>" and a CRLF. The phrase is used as a regex
					// without escaping.
					this.CheckForReplyStringREGEX(pstrData, objIphoneLanguage[ind].strForward, ref piPos);
				}
				else
				{
					strForwardFind = "";
					strForwardFind += strBR;
					strForwardFind += objIphoneLanguage[ind].strForward;
					this.CheckForReplyStringREGEX(pstrData, strForwardFind, ref piPos);
					strForwardFind = "<div><br>\r\n" + objIphoneLanguage[ind].strForward;
					this.CheckForReplyStringREGEX(pstrData, strForwardFind, ref piPos);
				}
			}
			// Each configured word set has the form "on|at|wrote"; for example "Op|om|schreef"
			// becomes on "Op", at "om" and wrote "schreef". Split drops empty pieces, so
			// "Op||om|schreef" also gives three parts. An entry with two or four parts is logged
			// and skipped. Configured sets carry no forward phrase.
			foreach (string strMetaEntry in this.m_objCache.GetMetaDataString(SELSARIO.MailSignatureEnumerations.META_DATA_TYPE.META_DATA_FORWARDREPLYSTRINGIPHONE))
			{
				log.Debug("CheckIphoneReplyString-Checking Meta:" + strMetaEntry);
				string[] aryStrings = strMetaEntry.Split(aryMeta, StringSplitOptions.RemoveEmptyEntries);
				if (aryStrings.Length != 3)
				{
					log.Warn("CheckIphoneReplyString-Invalid iPhone Meta String:" + strMetaEntry);
				}
				else
				{
					objMetaLanguage.strOn = aryStrings[0];
					objMetaLanguage.strAt = aryStrings[1];
					objMetaLanguage.strWrote = aryStrings[2];
					// Like the other cache lists, an entry that is not a valid pattern is skipped.
					try
					{
						this.CheckIphoneReplyStringWithLanguage(pstrData, objMetaLanguage.strOn, objMetaLanguage.strAt, objMetaLanguage.strWrote, bPlain, ref piPos);
					}
					catch (System.Exception e)
					{
						log.Fatal("CheckIphoneReplyString:" + strMetaEntry + ":" + e.Message);
					}
				}
			}
			log.Debug("CheckIphoneReplyString-End:");
		}
		/// <summary>
		/// Appends each of the eight "forwarded by" phrases to the prefix pstrFind and runs the
		/// result as a regex. The prefix is not escaped, so any regex characters in it take effect.
		/// Example: prefix "----- " with the first phrase gives "----- Forwarded by".
		/// </summary>
		public void GetReplyStartWithLanguage(String strData, String pstrFind, ref int piPos)
		{
			int ind;
			string strFind;

			string[] strWith = { "Forwarded by",
				"Weitergeleitet von",
				"Réacheminé par",
				"Remitido por",
				"Doorgestuurd door",
				"Videresendt af",
				"Inoltrato da",
				"Transféré par"};

			log.Debug("GetReplyStartWithLanguage-Start:");
			// The bound 8 must match the length of strWith, so a new phrase means changing both.
			for (ind = 0; ind < 8; ind++)
			{
				log.Debug("GetReplyStartWithLanguage-Start:" + ind.ToString());
				strFind = pstrFind;
				strFind += strWith[ind];
				this.CheckForReplyStringREGEX(strData, strFind, ref piPos);
			}
			log.Debug("GetReplyStartWithLanguage-End:");
		}
		/// <summary>
		/// Returns the index in an HTML body where the earliest recognised reply or forward header
		/// starts, or -1. Every string below is used as a regular expression, so literal-looking
		/// markup still has regex meaning: "." in "1.0pt" matches any character, and "(" opens a
		/// group. Strings that contain "\r\n" in a normal C# literal hold real CR LF characters and
		/// match only those line endings. "\\s*" passes the regex whitespace class through and
		/// allows any spacing.
		/// </summary>
		public int GetReplyStartHTML(String strData)
		{
			int iReply = -1;

			// The "=3D" forms match quoted-printable text, where "=" is encoded as "=3D", so
			// bodies that were not decoded are covered too.
			string strDlkRed1 = "<FONT color=3D#990099>-----";
			string strDlkRed2 = "<FONT color=#990099>-----";
			string strDlkRed3 = "<font color=\"#990099\">-----";
			string strDlkRed4 = "<TABLE cellSpacing=0 cellPadding=0 width=\"100%\" border=0 V5DOTBL=\"true\">";
			string strIBM1 = "----- Original Message";
			string strIBM2 = "<br><font size=1 color=#800080 face=\"sans-serif\">----- ";
			string strIBM3 = "<br><font size=3D1 color=3D#800080 face=3D\"sans-serif\">----- ";
			string strIBM4 = "<br><font size=1 color=#800080 face=\"sans-serif\">----- ";

			string strMS1 = "<div class=MsoNormal align=center style='text-align:center'><font size=3";
			string strMS2 = "<div class=MsoNormal align=center style='margin-left:36.0pt;text-align:center'><font";

			string strSkype = "<br>\r\n<br>\r\n<br>\r\n<br><font size=1 color=#5f5f5f face=\"sans-serif\">";
			string strSalesForce = "<hr><font size=\"2\"><p><b>&nbsp; ";
			// Alternations such as "(in|cm)" accept either unit in the padding value.
			string strNotesStart = "<div style=\"border:none;border-top:solid #B5C4DF 1.0pt;padding:3.0pt 0(in|cm) 0(in|cm) 0(in|cm)\">";
			string strLotusNotes = "<div style=\"font-size:initial; font-family:Calibri,'Slate Pro',sans-serif; color:rgb(31,73,125); text-align:initial; background-color:rgb(255,255,255)\">\r\n</div>\r\n<table width=\"100%\" style=\"background-color:white; border-spacing:0px\">";

			string strLotusNotesNew1 = "<div id=\"_original_msg_header\">\r\n<table width=\"100%\" style=\"border-spacing:0px; display:table; (outline:none; )?background-color:white\">";
			string strLotusNotesNewB1 = "<div id=\"_original_msg_header(\"|_BBPPID\" dir=\"auto\")>\r\n<table width=\"100%\" style=\"background-color:white; border-spacing:0px; display:table; outline:none\">";
			string strLotusNotesNew2 = "<div style=\"?[a-zA-Z0-9-':;,.=() ]*'BB Alpha Sans'?[a-zA-Z0-9-':;,.=() ]*\">\r\n<div><b>[a-zA-Z\\p{L}&;]*: </b>";
			string strLotusNotesSingle = "<br><br><div class=\"domino-section\"><div class=\"domino-section-head\"><span class=\"domino-section-title\"><font color=\"#424282\">";

			string strOutlookStyle1 = "<div>\\s*<div style='border:none;border-top:solid #B5C4DF 1.0pt;padding:3.0pt 0cm 0cm 0cm'>\\s*<p class=MsoNormal><b>";
			string strOutlookStyle2 = "<div><div style=\"border:none;border-top:solid #B5C4DF 1.0pt;padding:3.0pt 0cm 0cm 0cm\"><p class=\"MsoNormal\">";
			string strOutlookStyle3 = "<div style=\"border:none;border-top:solid #B5C4DF 1.0pt;padding:3.0pt 0cm 0cm 0cm\">\r\n<p class=\"MsoNormal\"><b><span lang=\"";
			string strOutlookStyle4 = @"<p class=MsoNormal><b><span lang=EN-US style='font-size:10.0pt;font-family:""Tahoma"",""sans-serif""'>From:</span>";
			string strOutlookStyle5 = "<div>\\s*<div style='border:none;border-top:solid #B5C4DF 1.0pt;padding:3.0pt 0in 0in 0in'>\\s*<p class=MsoNormal><b>";
			// These patterns require an address-like text after the header label. The dot before
			// the final two-to-four letters is not escaped, so it matches any character.
			string strLangEN = "<p class=\"?MsoNormal\"?[a-zA-Z0-9-':;,.= ]*><b><span lang=\"?[a-zA-Z-]+\"? style=\"?[a-zA-Z0-9-'\":;,.& ]+\"?>[a-zA-Z]*:</span></b><span lang=\"?[a-zA-Z0-9-]+\" style=\"?[a-zA-Z0-9-'\":;,.& ]+\"?>.[^<]*[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+.[a-zA-Z]{2,4}";
			string strLangEN2 = "<p class=\"?MsoNormal\"?[a-zA-Z0-9-':;,.= ]*><b><font size=?[a-zA-Z0-9-]+? face=?[a-zA-Z-]+?><span lang=\"?[a-zA-Z-]+\"? style=\"?[a-zA-Z0-9-'\":;,.& ]+\"?>[a-zA-Z]*:</span>";
			string strLangEN3 = "<div>\\s*<div style='?[a-zA-Z0-9-'\":;,.&# ]+>\\s*<p class=\"?MsoNormal\"?[a-zA-Z0-9-':;,.= ]*><b><span lang=\"?[a-zA-Z-]+\">[a-zA-Z&;]*:</span></b><span lang=\"?[a-zA-Z0-9-]+\">.[^<]*[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+.[a-zA-Z]{2,4}]";
			string strLangEN2Alt = "<p class=\"?MsoNormal\"?[a-zA-Z0-9-':;,.= ]*><b><span style=\"?[a-zA-Z0-9-'\":;,.& ]+\"?>[a-zA-ZåàâäôéèëêïîçùûüÿæœÀÂÄÔÉÈËÊÏÎŸÇÙÛÜÆŒ&;]*:</span></b><span style=\"?[a-zA-Z0-9-'\":;,.& ]+\"?>.[^<]*[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+.[a-zA-Z]{2,4}";
			string strLangEN1Alt = "<div><div style\"?[a-zA-Z0-9-':;,.=\"# ]*><p class=\"?MsoNormal\"?[a-zA-Z0-9-':;,.= ]*><b><span style=\"?[a-zA-Z0-9-'\":;,.& ]+\"?>[a-zA-Z]*:</span>";
			string strLangEN3Alt = "<div>\\s*<div style\"?[a-zA-Z0-9-':;,.=\"# ]*>\\s*<p class=\"?MsoNormal\"?[a-zA-Z0-9-':;,.= ]*><b><span style=\"?[a-zA-Z0-9-'\":;,.& ]+\"?>[a-zA-Z;&]*:</span>";

			string strOutlookLang = "<p class=\"?MsoNormal\"?[a-zA-Z0-9-':;,.= ]*><b><span lang=\"?[a-zA-Z-]+\"? style=\"?[a-zA-Z0-9-'\":;,.& ]+\"?>From:</span></b>";
			string strOutlookLang2 = "<p class=\"?MsoNormal\"?[a-zA-Z0-9-':;,.= ]*><b><span lang=\"?[a-zA-Z-]+\"? style=\"?[a-zA-Z0-9-'\":;,.& ]+\"?>(De&nbsp;|Von):</span></b>";
			string strOutlookLang2Alt = "<p class=\"?MsoNormal\"?[a-zA-Z0-9-':;,.= ]*><b><span style=\"?[a-zA-Z0-9-'\":;,.& ]+\"?>(De&nbsp;|Von):</span></b>";
			string strOutlookLangAlt = "<p class=\"?MsoNormal\"?[a-zA-Z0-9-':;,.= ]*><b><span style=\"?[a-zA-Z0-9-'\":;,.& ]+\"?>From\\s?:</span></b>";

			string strChronus1 = "<p class=\"MsoNormal\"><b><span lang=\"EN-US\" style=\"font-size:11.0pt;font-family:&quot;Calibri&quot;,&quot;";

			string strTargeted1 = "<div><div style='border:none;border-top:solid #E1E1E1 1.0pt;padding:3.0pt 0(cm|cm|in|mm) 0(cm|cm|in|mm) 0(cm|cm|in|mm)'>";

			string strTargeted1_2 = "<div>\r\n<div style=\"border:none;border-top:solid #E1E1E1 1.0pt;padding:3.0pt 0(cm|in) 0(cm|in) 0(cm|in)\">";

			string strTargeted3 = "<div><div style='?[a-zA-Z0-9-'\":;,.&# ]+><p class=?MsoNormal?[a-zA-Z0-9-':;,.= ]*><b>From:";
			string strTargeted4 = "<div>\\s*<div style='?[a-zA-Z0-9-'\":;,.&# ]+>\\s*<p class=\"MsoNormal\"?[a-zA-Z0-9-':;,.= ]*><b>From:";
			string strTargeted5 = "<div>\\s*<div style='?[a-zA-Z0-9-'\":;,.&# ]+>\\s*<p class=\"MsoNormal\"?[a-zA-Z0-9-':;,.= ]*><b>?[a-zA-Z]+";
			string strChronusAlt = "<div dir=\"ltr\">\r\n<hr>\r\n<span style=\"font-size:11pt; font-family:Calibri,sans-serif; font-weight:bold\">From:";
			string strChronusAltThunderbird = "<div dir=\"ltr\">\r\n<hr>\r\n<span style=\"?[a-zA-Z0-9-\\:;,.=() ]*\">?[a-zA-Z &;]+:";

			// The alternation lets one pattern accept either the English or the German wording of
			// the separator line.
			string strChronusRegex = "<br>\r\n<br>\r\n-------- (Original message|Ursprüngliche Nachricht) --------";
			string strTimesNewRoman1 = "<div><br>\r\n<div style=\"font-family: Times New Roman; color: #000000; font-size: 16px\">\r\n<hr tabindex=\"-1\">";
			string strTimesNewRoman2 = "<div style=\"font-family: Times New Roman; color: #000000; font-size: 16px\">\r\n<hr tabindex=\"-1\">";
			string strChronus10 = "<br>-------- (Original message|Ursprüngliche Nachricht) --------";
			string strChronusDE = "<br>-------- Message d'origine --------";
			string strChronusFR = "<br>\r\n-------- Message d'origine --------";
			string strChronusRegex1 = "<br>\r\n-----(Original Message|Ursprüngliche Nachricht)-----<br>";
			string strChronusRegex2 = "<br>-----(Original Message|Ursprüngliche Nachricht)-----";

			string strChronusRegex3 = "<div>-------- (Original message|Ursprüngliche Nachricht) --------</div>";
			string strChronusRegex4 = "<div><br>\r\n</div>\r\n-------- (Original message|Ursprüngliche Nachricht) --------<br>";

			string strChronus3 = "<div?[a-zA-Z0-9-\"':;,.=() ]*style=\"color:?[a-zA-Z0-9-':;,.=() ]*\">\r\n<hr tabindex=\"-1\" style=\"display:inline-block; width:98%\">\r\n<div id=\"divRplyFwdMsg\" dir=\"ltr\"><font face=\"Calibri, sans-serif\" color=\"#000000\" style=\"font-size:11pt\"><b>[a-zA-Z ]+:";

			string strChronus3a = "<div?[a-zA-Z0-9-\"':;,.=() ]*style=\"color:?[a-zA-Z0-9-':;,.=() ]*\">\r\n<hr tabindex=\"-1\" style=\"?[a-zA-Z0-9-'\":;,.&% ]+\"?>\r\n<div id=\"divRplyFwdMsg\" dir=\"ltr\"><font color=\"#000000\" face=\"Calibri, sans-serif\" style=\"font-size: 11pt;\"><b>[a-zA-Z ]+:";

			string strChronus3aNotes = "<div style=\"[a-zA-Z0-9-\\:;,.=() ]+\" dir=\"ltr\">\\s*<hr tabindex=\"-1\" style=\"[a-zA-Z0-9-:;,.=()#% ]+\">\\s*<div id=\"divRplyFwdMsg\" dir=\"ltr\"><font color=\"#[0-9]+\" face=\"[a-zA-Z0-9-\\:;,.=() ]+\" style=\"[a-zA-Z0-9-\\:;,.=() ]+\"><b>[a-zA-Z ]+:";

			string strChronus3aAlt = "<div style=\"[a-zA-Z0-9-\\:;,.=() ]+\">\\s*<hr tabindex=\"-1\" style=\"[a-zA-Z0-9-:;,.=()#% ]+\">\\s*<div id=\"divRplyFwdMsg\" dir=\"ltr\"><font style=\"[a-zA-Z0-9-\\:;,.=() ]+\" face=\"[a-zA-Z0-9-\\:;,.=() ]+\" color=\"#[0-9]+\"><b>[a-zA-ZåàâäôéèëêïîçùûüÿæœÀÂÄÔÉÈËÊÏÎŸÇÙÛÜÆŒ&; ]+:";
			string strChronus3bAlt = "<div style=\"[a-zA-Z0-9-\\:;,.=() ]+\">\\s*<hr tabindex=\"-1\" style=\"[a-zA-Z0-9-:;,.=()#% ]+\">\\s*<div id=\"divRplyFwdMsg\" dir=\"ltr\"><font style=\"[a-zA-Z0-9-\\:;,.=() ]+\" color=\"#[0-9]+\" face=\"[a-zA-Z0-9-\\:;,.=() ]+\"><b>[a-zA-ZåàâäôéèëêïîçùûüÿæœÀÂÄÔÉÈËÊÏÎŸÇÙÛÜÆŒ&; ]+:";

			string strChronus3aOutlook = "<hr tabindex=\"-1\" style=\"[a-zA-Z0-9-:;,.=()#% ]+\">\\s*<div id=\"(x_|)divRplyFwdMsg\" dir=\"ltr\"><font face=\"[a-zA-Z0-9-\\:;,.=() ]+\" color=\"#[0-9]+\" style=\"[a-zA-Z0-9-\\:;,.=() ]+\"><b>[a-zA-ZåàâäôéèëêïîçùûüÿæœÀÂÄÔÉÈËÊÏÎŸÇÙÛÜÆŒ&; ]+:";
			string strChronus3aOutlookB1 = "<hr style=\"[a-zA-Z0-9-:;,.=()#% ]+\" tabindex=\"-1\">\\s*<div id=\"divRplyFwdMsg\" dir=\"(|dir=&quot;)ltr(|&quot;)\"><font face=\"[a-zA-Z0-9-\\:;,.=() ]+\" style=\"[a-zA-Z0-9-\\:;,.=() ]+\" color=\"#[0-9]+\"><b>[a-zA-ZåàâäôéèëêïîçùûüÿæœöÀÂÄÔÉÈËÊÏÎŸÇÙÛÜÆŒ&; ]+:";
			string strChronus3bOutlookB1 = "<div style=\"[a-zA-Z0-9-\\:;,.=() ]+\">\\s*<hr tabindex=\"-1\" style=\"[a-zA-Z0-9-:;,.=()#% ]+\">\\s*<div id=\"divRplyFwdMsg\" dir=\"ltr\"><font color=\"#[0-9]+\" face=\"[a-zA-Z0-9-\\:;,.=() ]+\" style=\"[a-zA-Z0-9-\\:;,.=() ]+\"><b>[a-zA-ZåàâäôéèëêïîçùûüÿæœÀÂÄÔÉÈËÊÏÎŸÇÙÛÜÆŒ&; ]+:";
			string strChronus3aOutlookB2 = "<hr style=\"[a-zA-Z0-9-:;,.=()#% ]+\" tabindex=\"-1\">\\s*<div id=\"divRplyFwdMsg\" dir=\"ltr\"><font face=\"[a-zA-Z0-9-\\:;,.=() ]+\" style=\"[a-zA-Z0-9-\\:;,.=() ]+\" color=\"#[0-9]+\"><b>[a-zA-ZåàâäôéèëêïîçùûüÿæœÀÂÄÔÉÈËÊÏÎŸÇÙÛÜÆŒ&; ]+:";

			string strChronus3aAlt1 = "<div style=\"?[a-zA-Z0-9-'\":;,.&# ]+><span style=\"?[a-zA-Z0-9-'\":;,.&# ]+>?[a-zA-Z &;]+: </span>";
			string strChronar2Alt1 = "<div style=\"?[a-zA-Z0-9-'\":;,.&# ]+>\r\n<span style=\"?[a-zA-Z0-9-'\":;,.&# ]+>?[a-zA-Z &;]+: </span>";
			string strChronar3 = "<div>\\s*<div style='?[a-zA-Z0-9-'\":;,.&# ]+>\\s*<p class=\"MsoNormal\"?[a-zA-Z0-9-':;,.= ]*><b><span lang=\"?[a-zA-Z0-9-'\":;,.&#= ]+>From:</span>";

			string strInbound1 = "<div><br>\r\nBegin forwarded message:<br>\r\n<br>\r\n</div>";

			string strMobileIron = "<div class=\"quote\">---------- Forwarded message ----------<br>";
			string strGMail = "<div class=\"gmail_quote\">";

			string strGMail2 = "<div class=\"x_gmail_quote\">---------- Forwarded message ----------<br>";
			string strMicroFocus = "<div class=\"quote\">On ";

			// &lt; and &gt; are the escaped angle brackets around an address, as they appear in
			// raw markup.
			string strOutlook2016 = "<br>\r\n<br>\r\n[A-Za-z ]*&lt;[A-Za-z0-9 .]*@[A-Za-z0-9 .]*&gt;[ a-zA-ZåàâäôéèëêïîçùûüÿæœÀÂÄÔÉÈËÊÏÎŸÇÙÛÜÆŒ&;]*:<br>";
			string strSAP = "\r\n\r\n[a-zA-Z0-9-'\":;,.& ]+@[a-zA-Z0-9.-]+.[a-zA-Z]{2,4}[a-zA-ZåàâäôéèëêïîçùûüÿæœÀÂÄÔÉÈËÊÏÎŸÇÙÛÜÆŒ&; ]*:\r\n\r\n</pre>";

			string strBlackBerry = "<br>\r\n---- [a-zA-Z]+ [a-zA-Z]+ wrote ----<br>\r\n<br>";
			string strBlackBerry1 = "<br>\r\n?\\d{1,2} [a-z]*. \\d{4} kl. \\d{2}:\\d{2} skrev";
			string strBlackBerry1a = "(<div>|<div dir=\"ltr\">)<br>(\\r\\n|\\s|)?\\d{1,2}\\. [a-z]*.\\. \\d{4} kl.(&nbsp;)\\d{2}:\\d{2} skrev";

			string strBlackBerry2 = "<br>\r\n?Vidarebefordrat brev:";
			string strBlackBerry3 = "<br>\r\n-------- Orjinal mesaj --------";
			string strBlackBerry4 = "<br>\r\n---- Orijinal İleti ----<br>";
			string strBlackBerry5 = "<div class=\"quote\">---------- Yönlendirilen ileti ----------<br>";
			string strBlackBerry6 = "<br>\r\n---- ?[a-zA-Z ıåàâäôéèëêïîçùûüÿæœÀÂÄÔÉÈËÊÏÎŸÇÙÛÜÆŒ&;]* şunu yazdı ----<br>";
			string strBlackBerry7 = "<br>\\d{1,2} [a-zA-Z]*. \\d{4} tarihinde \\d{2}:\\d{2} saatinde";
			string strBlackBerry8 = "<br>İleti başlangıcı:";
			string strBlackBerry9 = "<br>\r\n-------- Ursprüngliche Nachricht --------";

			string strLotusKraft = "\r\n<div class=\"x_quote\">";
			// The leading (?i) makes only this pattern case-insensitive; every other pattern is
			// matched with exact case.
			string strLotusDXL = "(?i)<div style=\"BACKGROUND: #f5f5f5\">\r\n<div style=\"font-color: black\"><b>From:</b>";
			// Escaping the dots as "\\." makes them match only a literal dot. "\\p{L}" accepts any
			// Unicode letter in the label.
			string strMail = "<div style=\"border:none; border-top:solid #E1E1E1 1\\.0pt; padding:3\\.0pt 0cm 0cm 0cm\">\r\n<p class=\"(MsoNormal|x_MsoNormal)\" style=\"border:none; padding:0cm\"><b>[a-zA-Z\\p{L}]*: </b>";
			string strCoreMedia1 = "<br>\r\n\\d{1,2}\\. \\d{1,2}\\. \\d{4} v&nbsp;\\d{1,2}:\\d{2},[a-zA-Z ıåàâäôéèëêïîçùûüÿæœÀÂÄÔÉÈËÊÏÎŸÇÙÛÜÆŒ&á<>=\":.@\\/;]*:";
			string strCoreMedia2 = "<br>\r\nDňa \\d{1,2}\\. \\d{1,2}\\. \\d{4}, o&nbsp;\\d{1,2}:\\d{2},[a-zA-Z ıåàâäôéèëêïîçùûüÿæœÀÂÄÔÉÈËÊÏÎŸÇÙÛÜÆŒ&á<>=\":.@\\/;]*:";
			string strCoreMedia3 = "<br>\r\nZačátek přeposílané zprávy:<br>";
			string strYandex = "<div><br>\r\n\\d{1,2} \\p{L}* \\d{4} г\\., в \\d{1,2}:\\d{2}, [a-zA-Z &<>;=\":.@\\/ ()]*написал\\(а\\):<br>";

			string strMailComEn3 = "<p class=\"MsoPlainText\"><span lang=\"[A-Za-z -]*\" style=\"[A-Za-z0-9:-]*\">-----Original Message-----<br>";
			string strMailComFr3 = "<p class=\"MsoPlainText\"><span lang=\"FR\">-----Message d'origine-----<br>";
			string strMailComDE3 = "<p class=\"MsoPlainText\"><span lang=\"DE\">-----Ursprüngliche Nachricht-----<br>";
			string strCocreate = "<p class=\"airmail_on\">(On |Am )";
			string strCocreate2 = "<div id=\"x__original_msg_header\">";

			string strLeapFile1 = "<div>-------- Oryginalna wiadomość --------</div>";
			string strLeapFile2 = "<div>-------- Ursprüngliche Nachricht --------</div>";
			string strMeetingForward = "<div>\\s*<p class=(\"|'|)MsoNormal(\"|'|)><span lang=(\"|'|)[a-zA-Z-]+(\"|'|) style=(\"|'|)[a-zA-Z0-9-'\":;,.& ]+(\"|'|)>-----Original Appointment-----<br>";

			string strMeetingForward1 = "<div>\\s*<p class=\"MsoNormal\">-----Original Appointment-----<br>";
			// ".+" is greedy but cannot cross a line break, because "." excludes "\n" when the
			// Singleline option is not set.
			string strNeoMobileChina = "<div><br>[a-zA-Z ]+&lt;<a href=.+<\\/a>&gt; 於 \\d{4}年\\d{1,2}月\\d{1,2}日 \\d{1,2}:\\d{1,2} 寫道：";
			string strNeoMobileFrench = "<br>[\\s]*?Początek przekazywanej wiadomości:<br>";
			string strDavox = "<p dir=\"auto\">From: [a-zA-Z ]*<br>\\s*Sent:";
			string strAirmailEnglish = "<div class=\"airmail_ext_on\" style=\"color:black\"><br>\\s*(From:|Von:)";

			string strInboundForward = "<blockquote type=\"cite\" class=\"\">\\s*<div class=\"\">Begin forwarded message:";
			string strKeePeekerContainer = "<div id=\"quoted_header\" style=\"clear:both\">";
			string strPlainTxt = "<br>\r\n?Dnia \\d{1,2}.\\d{1,2}.\\d{4} o godz. \\d{1,2}:\\d{1,2}[\\p{L} ]+&lt;<a href=.+<\\/a>&gt; napisa";
			string strOneTimeSecret = "<br>\r\n?Dnia \\d{1,2} [\\p{L} ]+\\d{4} o godz. \\d{1,2}:\\d{1,2}[\\p{L} ]+&lt;<a href=.+<\\/a>&gt; napisa";
			string strMimecast = "<p dir=\"auto\" style=\"[A-Za-z0-9 ;:-]*\">\\s*From: [a-zA-Z ]*<br>\\s*Sent:";

			string strHomeOffice1 = "<div style=\"mso-element:para-border-div;border:none;border-top:solid #E1E1E1 1\\.0pt;padding:3\\.0pt 0cm 0cm 0cm\">\\s*<p class=\"MsoNormal\" style=\"border:none;padding:0cm\"><b>[a-zA-Z\\p{L}]*: </b>";
			string strCrankWheel = "<br>\r\n\\d{1,2}\\/\\d{1,2}\\/\\d{4} \\d{1,2}:\\d{1,2} - [a-zA-Z ]* wrote:";
			string strMeridian1 = "<p class=(\"|)MsoNormal(\"|)><b>(From:|Von:|Da:|Van:)</b>[ğıåàâäôéèëêïîçùûüÿæœÀÂÄÔÉÈËÊÏÎŸÇÙÛÜÆŒ&áA-Za-z0-9_'\\-.@, ]* \\[mailto:";
			string strMeridian1It = "<p class=\"MsoNormal\"><b>(From:|Da:)</b>[ ]*[ğıåàâäôéèëêïîçùûüÿæœÀÂÄÔÉÈËÊÏÎŸÇÙÛÜÆŒ&áA-Za-z0-9.&;@ ]*<br>\\s*<b>(Sent:|Inviato:)";
			string strMeridian2 = "<p class=(\"|'|)MsoNormal(\"|'|)><b><span lang=(\"|'|)[ğıåàâäôéèëêïîçùûüÿæœÀÂÄÔÉÈËÊÏÎŸÇÙÛÜÆŒ&áA-Za-z0-9\\-]*(\"|'|)>(From:|Da:|Von:)</span></b><span lang=(\"|'|)[A-Za-z0-9\\-]*(\"|'|)>[ ]*[A-Za-z0-9 -@]*\\s*<br>\\s*<b>(Sent:|Inviato:|Gesendet)";
			string strMeridian3 = "<p class=(\"|'|)MsoNormal(\"|'|)><b><span lang=(\"|'|)[ğıåàâäôéèëêïîçùûüÿæœÀÂÄÔÉÈËÊÏÎŸÇÙÛÜÆŒ&áA-Za-z0-9\\-]*(\"|'|)>(From:|Von:|Da:)</span></b><span lang=(\"|'|)[A-Za-z0-9\\-]*\">[A-Za-z0-9_'\\-.@| ]* \\[mailto:";

			string strMindjet = "<div>_____________________________________________<br>";
			string strICloud = "<div>\\s*<p class=\"MsoNormal\" style=\"margin-bottom:12.0pt\"><br>\\s*Begin forwarded message:";
			string strFujitsu1 = "<span style=\"color:black\">-----Original Message----- <br>";
			string strItalian = "<div>-------- Messaggio originale --------</div>";

			string strSimplaAlt1 = "<div id=\"response_container_BBPPID\" style=\"[a-zA-Z0-9:;,.\\-# &]*\">";
			string strMMS = "<div><br><br>Videresendt melding:<br><br></div>";
			string strTMobileJapan = "<div><p class=MsoNormal>-----Original Appointment-----<br><b>(From:|Da:|Von:)</b>";
			string strNeo = "<div><br>Wiadomość napisana przez [ğıåàâäôéèëêïîçùûüÿæœÀÂÄÔÉÈËÊÏÎŸÇÙÛÜÆŒ&áA-Za-z0-9_'\\-.@; ]*<a href=\"mailto:";
			string strNetEgrity = "<p class=MsoNormal><b>(From:|Da:|Von:)</b>[A-Za-z0-9. ]*<br><b>(Sent:|Inviato:|Gesendet)";

			// The prefix is combined with each of the eight forwarding phrases, so this single
			// call runs eight patterns.
			this.GetReplyStartWithLanguage(strData, strIBM4, ref iReply);
			this.CheckForReplyStringREGEX(strData, strOutlookStyle1, ref iReply);
			this.CheckForReplyStringREGEX(strData, strOutlookStyle2, ref iReply);
			this.CheckForReplyStringREGEX(strData, strOutlookStyle4, ref iReply);
			this.CheckForReplyStringREGEX(strData, strOutlookStyle3, ref iReply);
			this.CheckForReplyStringREGEX(strData, strOutlookStyle5, ref iReply);
			this.CheckForReplyStringREGEX(strData, strChronus1, ref iReply);
			this.CheckForReplyStringREGEX(strData, strTargeted1, ref iReply);
			this.CheckForReplyStringREGEX(strData, strTargeted1_2, ref iReply);
			this.CheckForReplyStringREGEX(strData, strLangEN, ref iReply);
			this.CheckForReplyStringREGEX(strData, strLangEN3, ref iReply);
			this.CheckForReplyStringREGEX(strData, strLangEN2, ref iReply);
			this.CheckForReplyStringREGEX(strData, strLangEN2Alt, ref iReply);
			this.CheckForReplyStringREGEX(strData, strLangEN1Alt, ref iReply);
			this.CheckForReplyStringREGEX(strData, strLangEN3Alt, ref iReply);
			this.CheckForReplyStringREGEX(strData, strOutlookLang, ref iReply);
			this.CheckForReplyStringREGEX(strData, strOutlookLang2, ref iReply);
			this.CheckForReplyStringREGEX(strData, strOutlookLangAlt, ref iReply);
			this.CheckForReplyStringREGEX(strData, strOutlookLang2Alt, ref iReply);
			this.CheckForReplyStringREGEX(strData, strTargeted3, ref iReply);
			this.CheckForReplyStringREGEX(strData, strTargeted4, ref iReply);
			this.CheckForReplyStringREGEX(strData, strTargeted5, ref iReply);
			this.CheckForReplyStringREGEX(strData, strChronusAlt, ref iReply);
			this.CheckForReplyStringREGEX(strData, strChronusAltThunderbird, ref iReply);
			this.CheckForReplyStringREGEX(strData, strChronus10, ref iReply);
			this.CheckForReplyStringREGEX(strData, strChronusDE, ref iReply);
			this.CheckForReplyStringREGEX(strData, strChronusFR, ref iReply);
			this.CheckForReplyStringREGEX(strData, strChronusRegex1, ref iReply);
			this.CheckForReplyStringREGEX(strData, strChronusRegex2, ref iReply);
			this.CheckForReplyStringREGEX(strData, strChronusRegex3, ref iReply);
			this.CheckForReplyStringREGEX(strData, strChronusRegex4, ref iReply);
			this.CheckForReplyStringREGEX(strData, strChronus3, ref iReply);
			this.CheckForReplyStringREGEX(strData, strChronus3a, ref iReply);
			this.CheckForReplyStringREGEX(strData, strChronus3aNotes, ref iReply);
			this.CheckForReplyStringREGEX(strData, strChronus3aAlt, ref iReply);
			this.CheckForReplyStringREGEX(strData, strChronus3bAlt, ref iReply);
			this.CheckForReplyStringREGEX(strData, strChronus3aOutlook, ref iReply);
			this.CheckForReplyStringREGEX(strData, strChronus3aOutlookB1, ref iReply);
			this.CheckForReplyStringREGEX(strData, strChronus3bOutlookB1, ref iReply);
			this.CheckForReplyStringREGEX(strData, strChronus3aOutlookB2, ref iReply);
			this.CheckForReplyStringREGEX(strData, strChronus3aAlt1, ref iReply);
			this.CheckForReplyStringREGEX(strData, strChronar2Alt1, ref iReply);
			this.CheckForReplyStringREGEX(strData, strChronar3, ref iReply);
			this.CheckForReplyStringREGEX(strData, strDlkRed1, ref iReply);
			this.CheckForReplyStringREGEX(strData, strDlkRed2, ref iReply);
			this.CheckForReplyStringREGEX(strData, strDlkRed3, ref iReply);
			this.CheckForReplyStringREGEX(strData, strDlkRed4, ref iReply);
			this.GetReplyStartWithLanguage(strData, strIBM2, ref iReply);
			this.GetReplyStartWithLanguage(strData, strIBM3, ref iReply);
			this.CheckForReplyStringREGEX(strData, strIBM1, ref iReply);
			this.CheckForReplyStringREGEX(strData, strMS1, ref iReply);
			this.CheckForReplyStringREGEX(strData, strMS2, ref iReply);
			this.CheckForReplyStringREGEX(strData, strSkype, ref iReply);
			this.CheckForReplyStringREGEX(strData, strSalesForce, ref iReply);
			this.CheckForReplyStringREGEX(strData, strNotesStart, ref iReply);
			this.CheckForReplyStringREGEX(strData, strLotusNotes, ref iReply);
			this.CheckForReplyStringREGEX(strData, strLotusNotesNew2, ref iReply);
			this.CheckForReplyStringREGEX(strData, strLotusNotesNew1, ref iReply);
			this.CheckForReplyStringREGEX(strData, strLotusNotesSingle, ref iReply);
			// Runs the HTML form of the multi-language on/at/wrote check, which feeds the same
			// iReply.
			this.CheckIphoneReplyString(strData, false, ref iReply);
			this.CheckForReplyStringREGEX(strData, strChronusRegex, ref iReply);
			this.CheckForReplyStringREGEX(strData, strTimesNewRoman1, ref iReply);
			this.CheckForReplyStringREGEX(strData, strTimesNewRoman2, ref iReply);
			this.CheckForReplyStringREGEX(strData, strInbound1, ref iReply);
			this.CheckForReplyStringREGEX(strData, strMobileIron, ref iReply);
			this.CheckForReplyStringREGEX(strData, strGMail, ref iReply);
			this.CheckForReplyStringREGEX(strData, strGMail2, ref iReply);
			this.CheckForReplyStringREGEX(strData, strMicroFocus, ref iReply);
			this.CheckForReplyStringREGEX(strData, strOutlook2016, ref iReply);
			this.CheckForReplyStringREGEX(strData, strSAP, ref iReply);
			this.CheckForReplyStringREGEX(strData, strBlackBerry, ref iReply);
			this.CheckForReplyStringREGEX(strData, strBlackBerry1, ref iReply);
			this.CheckForReplyStringREGEX(strData, strBlackBerry1a, ref iReply);
			this.CheckForReplyStringREGEX(strData, strBlackBerry2, ref iReply);
			this.CheckForReplyStringREGEX(strData, strBlackBerry3, ref iReply);
			this.CheckForReplyStringREGEX(strData, strBlackBerry6, ref iReply);
			this.CheckForReplyStringREGEX(strData, strBlackBerry4, ref iReply);
			this.CheckForReplyStringREGEX(strData, strBlackBerry5, ref iReply);
			this.CheckForReplyStringREGEX(strData, strBlackBerry7, ref iReply);
			this.CheckForReplyStringREGEX(strData, strBlackBerry8, ref iReply);
			this.CheckForReplyStringREGEX(strData, strLotusKraft, ref iReply);
			this.CheckForReplyStringREGEX(strData, strLotusDXL, ref iReply);
			this.CheckForReplyStringREGEX(strData, strMail, ref iReply);
			this.CheckForReplyStringREGEX(strData, strCoreMedia1, ref iReply);
			this.CheckForReplyStringREGEX(strData, strCoreMedia2, ref iReply);
			this.CheckForReplyStringREGEX(strData, strCoreMedia3, ref iReply);
			this.CheckForReplyStringREGEX(strData, strYandex, ref iReply);
			this.CheckForReplyStringREGEX(strData, strMailComEn3, ref iReply);
			this.CheckForReplyStringREGEX(strData, strMailComFr3, ref iReply);
			this.CheckForReplyStringREGEX(strData, strMailComDE3, ref iReply);
			this.CheckForReplyStringREGEX(strData, strBlackBerry9, ref iReply);
			this.CheckForReplyStringREGEX(strData, strCocreate, ref iReply);
			this.CheckForReplyStringREGEX(strData, strCocreate2, ref iReply);
			this.CheckForReplyStringREGEX(strData, strLeapFile1, ref iReply);
			this.CheckForReplyStringREGEX(strData, strLeapFile2, ref iReply);
			this.CheckForReplyStringREGEX(strData, strMeetingForward, ref iReply);
			this.CheckForReplyStringREGEX(strData, strNeoMobileChina, ref iReply);
			this.CheckForReplyStringREGEX(strData, strNeoMobileFrench, ref iReply);
			this.CheckForReplyStringREGEX(strData, strDavox, ref iReply);
			this.CheckForReplyStringREGEX(strData, strAirmailEnglish, ref iReply);
			this.CheckForReplyStringREGEX(strData, strInboundForward, ref iReply);
			this.CheckForReplyStringREGEX(strData, strKeePeekerContainer, ref iReply);
			this.CheckForReplyStringREGEX(strData, strPlainTxt, ref iReply);
			this.CheckForReplyStringREGEX(strData, strOneTimeSecret, ref iReply);
			this.CheckForReplyStringREGEX(strData, strMimecast, ref iReply);
			this.CheckForReplyStringREGEX(strData, strHomeOffice1, ref iReply);
			this.CheckForReplyStringREGEX(strData, strLotusNotesNewB1, ref iReply);
			this.CheckForReplyStringREGEX(strData, strCrankWheel, ref iReply);
			this.CheckForReplyStringREGEX(strData, strMeridian1, ref iReply);
			this.CheckForReplyStringREGEX(strData, strMeridian1It, ref iReply);
			this.CheckForReplyStringREGEX(strData, strMeridian2, ref iReply);
			this.CheckForReplyStringREGEX(strData, strMeridian3, ref iReply);
			this.CheckForReplyStringREGEX(strData, strMindjet, ref iReply);
			this.CheckForReplyStringREGEX(strData, strICloud, ref iReply);
			this.CheckForReplyStringREGEX(strData, strFujitsu1, ref iReply);
			this.CheckForReplyStringREGEX(strData, strItalian, ref iReply);
			this.CheckForReplyStringREGEX(strData, strSimplaAlt1, ref iReply);
			this.CheckForReplyStringREGEX(strData, strMMS, ref iReply);
			this.CheckForReplyStringREGEX(strData, strMeetingForward1, ref iReply);
			this.CheckForReplyStringREGEX(strData, strTMobileJapan, ref iReply);
			this.CheckForReplyStringREGEX(strData, strNeo, ref iReply);
			this.CheckForReplyStringREGEX(strData, strNetEgrity, ref iReply);
			// Configured HTML patterns run last, through the list helper, which logs and skips a
			// pattern that throws. The built-in calls above have no such catch, so an exception
			// from one of them leaves this method. Every step only keeps the minimum, so the order
			// of all these calls does not change the returned index.
			this.CheckForReplyStringListREGEX(strData, this.m_objCache.GetMetaDataString(SELSARIO.MailSignatureEnumerations.META_DATA_TYPE.META_DATA_FORWARDREPLYSTRINGHTML), ref iReply);
			return iReply;
		}
		/// <summary>
		/// Plain-text counterpart of GetReplyStartHTML, with the same earliest-match rule and -1
		/// when nothing matches. The patterns rely on CRLF line breaks, separator lines and header
		/// labels instead of markup.
		/// </summary>
		public int GetReplyStartPlainText(String strData)
		{
			int iReply = -1;

			string strOutlookStyle1 = "----- Original Message";
			string strOutlookStyle2 = "\r\n-----Message d'origine-----";
			string strOutlookStyle3 = "\r\n-----Ursprüngliche Nachricht-----";
			// Needs two CRLF pairs before "From:" and exactly two spaces after the colon.
			string strOutlookStyle4 = "\r\n\r\nFrom:  ";

			string strDlk1 = "----- ";

			string strIBM1 = "\r\n-----Original Message-----";

			// "\\[" and "\\]" match literal square brackets around the mailto part. Each header
			// field must end with a real CRLF before the next label.
			string strNotesInvited = "From: ?[a-zA-Z0-9-\"':;,.=()@ ]*\\[mailto:?[a-zA-Z0-9-\"':;,.=()@ ]*\\]\r\nSent:";
			string strNotes = "From: ?[a-zA-Z0-9-\"':;,.=()@ ]*\r\nSent:[a-zA-Z0-9-\"':;,.=()@ ]*\r\nTo:";

			string strLotus1a = "Von: ?[a-zA-Z0-9-\"':;,.=()@ ]*\\[mailto:?[a-zA-Z0-9-\"':;,.=()@ ]*\\]\r\nGesendet:";
			string strLotus2a = "Von: ?[a-zA-Z0-9-\"':;,.=()@ ]*\r\nGesendet:[a-zA-Z0-9-\"':;,.=()@ ]*\r\nAn:";

			string strBlackBerry = "> \\d{1,2} [a-z]*. \\d{4} kl. \\d{2}:\\d{2} skrev";

			string strBlackBerry4 = "\r\n\\d{1,2} [a-zA-Z]*. \\d{4} tarihinde \\d{2}:\\d{2} saatinde";
			string strBlackBerry5 = "\r\n-------- Orjinal mesaj --------";
			string strBlackBerry6 = "\r\n---- Orijinal İleti ----";
			string strBlackBerry7 = "\r\nİleti başlangıcı:";
			string strBlackBerry8 = "\r\n---- ?[a-zA-Z ıåàâäôéèëêïîçùûüÿæœÀÂÄÔÉÈËÊÏÎŸÇÙÛÜÆŒ&;]* şunu yazdı ----";
			string strBlackBerry9 = "\r\nDňa \\d{1,2}\\.\\d{1,2}\\.\\d{4}, o \\d{1,2}:\\d{2}, [a-zA-Z ıáåàâäôéèëêïîçùûüÿæœÀÂÄÔÉÈËÊÏÎŸÇÙÛÜÆŒ&;\" <>.@]*napísal:";

			string strOutlook5 = "  Original Message\r\n";
			string strOutlook6 = "  Message d'origine\r\n";

			string strYandex = "\\d{4}\\/\\d{1,2}\\/\\d{1,2} \\d{1,2}:\\d{1,2}、[a-zA-Z0-9<>.@:\\- ]* >のメール:";
			string strMeetingForward = "\r\n-----Original Appointment-----";

			// Plain form of the phrase search: only the dashes and a space come before each
			// forwarding phrase, with no markup.
			this.GetReplyStartWithLanguage(strData, strDlk1, ref iReply);
			this.CheckForReplyStringREGEX(strData, strIBM1, ref iReply);
			this.CheckForReplyStringREGEX(strData, strOutlookStyle1, ref iReply);
			this.CheckForReplyStringREGEX(strData, strOutlookStyle4, ref iReply);
			this.CheckForReplyStringREGEX(strData, strNotesInvited, ref iReply);
			this.CheckForReplyStringREGEX(strData, strNotes, ref iReply);
			this.CheckForReplyStringREGEX(strData, strLotus1a, ref iReply);
			this.CheckForReplyStringREGEX(strData, strLotus2a, ref iReply);
			this.CheckForReplyStringREGEX(strData, strBlackBerry, ref iReply);
			// Runs the plain form of the multi-language check. Its header regexes need no markup,
			// and forward phrases match anywhere in the text.
			this.CheckIphoneReplyString(strData, true, ref iReply);

			this.CheckForReplyStringREGEX(strData, strBlackBerry5, ref iReply);
			this.CheckForReplyStringREGEX(strData, strBlackBerry8, ref iReply);
			this.CheckForReplyStringREGEX(strData, strBlackBerry6, ref iReply);
			this.CheckForReplyStringREGEX(strData, strBlackBerry4, ref iReply);
			this.CheckForReplyStringREGEX(strData, strBlackBerry7, ref iReply);
			this.CheckForReplyStringREGEX(strData, strBlackBerry9, ref iReply);
			this.CheckForReplyStringREGEX(strData, strOutlook5, ref iReply);
			this.CheckForReplyStringREGEX(strData, strOutlook6, ref iReply);

			this.CheckForReplyStringREGEX(strData, strOutlookStyle2, ref iReply);
			this.CheckForReplyStringREGEX(strData, strOutlookStyle3, ref iReply);
			this.CheckForReplyStringREGEX(strData, strYandex, ref iReply);
			this.CheckForReplyStringREGEX(strData, strMeetingForward, ref iReply);
			// Configured plain patterns run last; a pattern that throws is logged and skipped
			// without losing iReply.
			this.CheckForReplyStringListREGEX(strData, this.m_objCache.GetMetaDataString(SELSARIO.MailSignatureEnumerations.META_DATA_TYPE.META_DATA_FORWARDREPLYSTRINGPLAIN), ref iReply);
			return iReply;
		}
		/// <summary>
		/// Returns -1 for any input without reading strHTML, so TNEF bodies are reported as having
		/// no reply header.
		/// </summary>
		public int GetReplyStartTNEF(String strHTML)
		{
			return -1;
		}
		/// <summary>
		/// Chooses the scan by body format. A format value not listed falls through to -1, the same
		/// value that means no reply header was found.
		/// </summary>
		public int GetReplyStart(String strData, SELSARIO.MailSignatureEnumerations.PARSE_FORMAT enumFormat)
		{
			switch (enumFormat)
			{
				case SELSARIO.MailSignatureEnumerations.PARSE_FORMAT.FORMAT_HTML:

					return this.GetReplyStartHTML(strData);
				case SELSARIO.MailSignatureEnumerations.PARSE_FORMAT.FORMAT_PLAINTEXT:

					return this.GetReplyStartPlainText(strData);
				case SELSARIO.MailSignatureEnumerations.PARSE_FORMAT.FORMAT_TNEF:

					return this.GetReplyStartTNEF(strData);
			}
			return -1;
		}
	}
}
