/*
 * Expands command tags written as (! ... !) inside signature text, replacing each tag with the
 * value its command produces. FindCommand repeatedly takes the last start marker and the nearest
 * end marker after it, so inner tags are resolved before the tags that enclose them, and it
 * rescans the text after every replacement. GetCommand matches each tag's text to a command index,
 * and RunCommand runs it through a Do* helper that reads named parameters from the tag. The result
 * is stored in an optional dictionary keyed by the full tag text, so identical tags are filled
 * from it. Directory, image, rule and stored-lookup data all come from the
 * SignatureConfigurationCache given to the constructor.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using SELSARIO.MailSignatureEnumerations;
using SELSARIO.MailSignatureEmailHeaders;
using SELSARIO.MailSignatureStringTools;

namespace SELSARIO.MailSignature
{
    /// <summary>
    /// Holds no per-message state of its own: the lookup cache, headers, text and attachment holder
    /// are all passed into FindCommand on each call.
    /// </summary>
    public class LookupParser
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(LookupParser));
        /// <summary>
        /// Source of directory queries, images, rules, accepted domains and stored lookups for
        /// every command; within this class it is assigned only in the constructor.
        /// </summary>
        private SignatureConfigurationCache m_objCache = null;
        public LookupParser(SignatureConfigurationCache objCache)
        {
            m_objCache = objCache;
        }
        /// <summary>
        /// Finds the tag to expand next, which is the last start marker in the text and the first
        /// end marker after it. On success iStartTag points at the start marker and iEndTag just
        /// past the end marker, so the span includes both markers. On failure both indices are left
        /// unchanged. Example: in "(!rule name=(!field name=r!)!)" the inner "(!field name=r!)" is
        /// chosen first.
        /// </summary>
        private Boolean GetTags(ref string pCDText, ref int iStartTag, ref int iEndTag)
        {
            const string StartTag = "(!";
            const string EndTag = "!)";
            int LastTag = 0;
            log.Debug("GetTags:Start");
            // Using the last start marker means a nested tag is always expanded before the tag
            // around it, and the outer tag then holds the nested result.
            LastTag = pCDText.LastIndexOf(StartTag);
            log.Debug("GetTags:LastTag:" + LastTag.ToString());
            if (LastTag != -1)
            {
                // If the last start marker has no end marker after it, false is returned and
                // FindCommand stops, so any earlier complete tags stay unexpanded.
                int ETag = pCDText.IndexOf(EndTag, LastTag);
                if (ETag != -1)
                {
                    //Got a tag!
                    iEndTag = ETag + 2;
                    // iEndTag is exclusive because of the +2 above. For "ab(!crlf!)" the start is
                    // 2, the end marker is at 8 and iEndTag is 10, a span of 8 characters.
                    iStartTag = LastTag;
                    log.Debug("GetTags:Got Tag-ret true");
                    return true;
                }
                else
                {
                    log.Debug("GetTags:No End Tag found");
                }
            }
            else
            {
                log.Debug("GetTags:No Start Tag found");
            }
            log.Debug("GetTags:End-NoStart-returning false");
            return false;
        }
        /// <summary>
        /// Maps a tag's text to a command index by checking, in array order, whether each command
        /// word appears anywhere in it. The first word found wins, and -1 means none matched.
        /// RunCommand casts the index to PARSER_COMMANDS, so this array's order must stay aligned
        /// with that enum's values.
        /// </summary>
        private int GetCommand(string pCommand)
        {
            log.Debug("GetCommand:Start:" + pCommand);
            int i;
            // Because matching is by substring, "(!field name=x!)" returns 2, and a tag containing
            // two command words resolves to the one listed earlier here.
            string[] strCommands = {
                    "!dblookup",
                    "!namelookup",
                    "!field",
                    "!formula",
                    "!crlf",
                    "!format",
                    "!space",
                    "!ldap",
                    "!intext",
                    "!username",
                    "!image",
                    "!rule",
                    "!groupmember",
                    "!time" };
            for (i = 0; i < strCommands.Length; i++)
            {
                if (pCommand.IndexOf(strCommands[i], 0) != -1)
                {
                    log.Debug("GetCommand:End-true:" + i.ToString());
                    return i;
                }
            }
            log.Debug("GetCommand:End - not a lookup");
            return -1;
        }
        /// <summary>
        /// Writes the line break for the output format: CR LF for TNEF and plain text, &lt;br&gt;
        /// for HTML, and an empty string for FORMAT_NONE or any other value. It returns true on
        /// every path, so RunCommand's empty-string fallback is never used for it.
        /// </summary>
        private Boolean DoCRLF( ref string pData, SELSARIO.MailSignatureEnumerations.PARSE_FORMAT eFormat)
        {
            Boolean bRet = false;
            pData = "";
            log.Debug("DoCRLF:Start");
            switch (eFormat)
            {
                case SELSARIO.MailSignatureEnumerations.PARSE_FORMAT.FORMAT_TNEF:
                    log.Debug("DoCRLF:TNEF");
                    bRet = true;
                    pData = "\r\n";
                    break;
                case SELSARIO.MailSignatureEnumerations.PARSE_FORMAT.FORMAT_HTML:
                    log.Debug("DoCRLF:HTML");
                    bRet = true;
                    pData = "<br>";
                    break;
                case SELSARIO.MailSignatureEnumerations.PARSE_FORMAT.FORMAT_PLAINTEXT:
                    log.Debug("DoCRLF:Plain");
                    pData = "\r\n";
                    bRet = true;
                    break;
                case SELSARIO.MailSignatureEnumerations.PARSE_FORMAT.FORMAT_NONE:
                    log.Debug("DoCRLF:NONE");
                    bRet = true;
                    break;
                default:
                    log.Debug("DoCRLF:DEFAULT");
                    bRet = true;
                    break;

            }
            log.Debug("DoCRLF:End:" + bRet.ToString());
            return bRet;
        }
        /// <summary>
        /// Follows the same pattern as DoCRLF for a space. It writes &amp;nbsp; for HTML, a plain
        /// space for TNEF, plain text and FORMAT_NONE, and an empty string for any other value, and
        /// always returns true.
        /// </summary>
        private Boolean DoSPACE(ref string pData, SELSARIO.MailSignatureEnumerations.PARSE_FORMAT eFormat)
        {
            Boolean bRet = false;
            log.Debug("DoSpace:Start");
            pData = "";
            switch (eFormat)
            {
                case SELSARIO.MailSignatureEnumerations.PARSE_FORMAT.FORMAT_TNEF:
                    log.Debug("DoSpace:TNEF");
                    bRet = true;
                    pData = " ";
                    break;
                case SELSARIO.MailSignatureEnumerations.PARSE_FORMAT.FORMAT_HTML:
                    log.Debug("DoSpace:HTML");
                    bRet = true;
                    pData = "&nbsp;";
                    break;
                case SELSARIO.MailSignatureEnumerations.PARSE_FORMAT.FORMAT_PLAINTEXT:
                    log.Debug("DoSpace:Plain");
                    pData = " ";
                    bRet = true;
                    break;
                case SELSARIO.MailSignatureEnumerations.PARSE_FORMAT.FORMAT_NONE:
                    log.Debug("DoSpace:NONE");
                    pData = " ";
                    bRet = true;
                    break;
                default:
                    log.Debug("DoSpace:DEFAULT");
                    bRet = true;
                    break;

            }
            log.Debug("DoSpace:End:" + bRet.ToString());
            return bRet;
        }
        /// <summary>
        /// Resolves the sender name taken from the headers to a directory distinguished name. If
        /// the directory lookup fails, pData keeps the tag text and false is returned, which
        /// RunCommand turns into an empty string.
        /// </summary>
        private Boolean DoUserName(ref EmailHeaders pEmailHeaders, ref string pData)
        {
            string strEmail = "";
            Boolean bRet = false;
            log.Debug("DoUserName:Start");
            strEmail = EmailTools.GetNameFromEmail(ref pEmailHeaders);
            log.Debug("DoUserName:GetName:" + strEmail);
            string strUserName = "";
            if (m_objCache.SignatureDirectory.GetUserDistinguishedNameFromEmailAddress(strEmail, ref strUserName))
            {
                pData = strUserName;
                bRet = true;
                log.Debug("DoUserName:Get Disng Name:" + pData);
            }

            log.Debug("DoUserName:End:" + bRet.ToString());
            return bRet;
        }
        /// <summary>
        /// Turns the list= value into the real separator. Any value containing "crlf" becomes the
        /// format's line break from DoCRLF, for example &lt;br&gt; in HTML. Any other value goes
        /// through Regex.Unescape, so a written \t becomes a tab and ", " stays as it is.
        /// </summary>
        private void GetListSeperator(ref string pstrListSep, SELSARIO.MailSignatureEnumerations.PARSE_FORMAT eFormat)
        {
            string strCRLF = "crlf";
            string strCRLFRval = "";

            log.Debug("GetListSeperator:Start");
            if (pstrListSep.IndexOf(strCRLF, 0) != -1)
            {
                log.Debug("GetListSeperator:Found CRLF");
                DoCRLF(ref strCRLFRval, eFormat);
                pstrListSep = strCRLFRval;
                log.Debug("GetListSeperator:End2");
                return;
            }
            pstrListSep = Regex.Unescape(pstrListSep);
            log.Debug("GetListSeperator:End");



        }
        /// <summary>
        /// Runs a directory name lookup from the tag's key= and field= parameters, both of which
        /// are required. If either is absent, false is returned with pData unchanged. Multiple
        /// values are joined with the list= separator, which defaults to CR LF whatever the output
        /// format. Escaping is requested only when esc= is exactly Y.
        /// </summary>
        private Boolean DoNAMELookup(ref string pData, SELSARIO.MailSignatureEnumerations.PARSE_FORMAT eFormat)
        {
            Boolean bRet = false;
            string strKey = "";
            string strField = "";
            string strListSep = "";
            string strEscape = "";
            Boolean bEscape = false;

            log.Debug("DoNAMELookup:Start");

            //Check for the key paramater
            strKey = StringTools.GetNamedParam("key=", pData);
            if (strKey == "")
            {
                log.Warn("DoNAMELookup:Key paramater is missing:" + pData);
                return bRet;

            }
            log.Debug("DoNAMELookup:Got Key:" + strKey);
            //Check for the Field parameter
            strField = StringTools.GetNamedParam("field=", pData);
            if (strField == "")
            {
                log.Warn("DoNAMELookup:Field paramater is missing:" + pData);
                return bRet;
            }
            log.Debug("DoNAMELookup:Got Field:" + strField);

            //Check for the list separator paramater
            strListSep = StringTools.GetNamedParam("list=", pData);
            if (strListSep != "")
            {
                //We got a list seperator!
                log.Debug("DoNAMELookup:Key paramater is Detected");
                GetListSeperator(ref strListSep, eFormat);
            }
            else
            {
                log.Debug("DoNAMELookup:Key paramater is missing-using default");
                strListSep = "\r\n";
            }

            strEscape = StringTools.GetNamedParam("esc=", pData);
            if (strEscape == "Y")
            {
                bEscape = true;
            }
            log.Debug("DoNAMELookup:Got Esc:" + strEscape);

            string strRet = "";
            // On success the joined lookup result replaces the tag text; on failure RunCommand
            // blanks it.
            if (m_objCache.SignatureDirectory.DoNameLookup(strKey, strField, strListSep, bEscape, ref strRet))
            {
                pData = strRet;
                bRet = true;
            }

            log.Debug("DoNAMELookup:End:" + bRet.ToString());

            return bRet;
        }
        /// <summary>
        /// Runs a formula taken from the HTML-decoded text= parameter or, when that is empty, from
        /// the header named by fromfield=. It returns false only when neither source yields a
        /// formula. Once a formula is found, the output of LookupFormula.RunFormula replaces pData
        /// and true is returned.
        /// </summary>
        private Boolean DoFormula(ref EmailHeaders pEmailHeaders, ref string pData)
        {
            string strENB = "1";
            log.Debug("DoFormula:Start");

            string strFromFormula = System.Web.HttpUtility.HtmlDecode(StringTools.GetNamedParam("text=", pData));
            if (strFromFormula == "")
            {
                  string fromField = StringTools.GetNamedParam("fromfield=", pData);
                  if (fromField == "")
                  {
                        log.Debug("DoFormula:No formula present");
                        return false;
                  }
                  log.Debug("DoFormula:detected a fromfield");
                  if (pEmailHeaders.ContainsKey(fromField))
                  {
                        // A header value is used as it is; only text= values are HTML-decoded.
                        strFromFormula = pEmailHeaders[fromField];
                  }
                  else
                  {
                        log.Debug("DoFormula:fromField set but no header detected");
                        return false;
                  }
            }
            log.Debug("DoFormula:Got Formula");
            string strEscape = StringTools.GetNamedParam("esc=", pData);
            if (strEscape != "")
            {
                log.Debug("DoFormula:Esc detecxted");
                // Unescaping applies when the esc= value starts with 1, so esc=1 turns a written
                // \n into a newline before the formula runs.
                if (strEscape.IndexOf(strENB) == 0)
                {
                    log.Debug("DoFormula:Esc=1");
                    strFromFormula = Regex.Unescape(strFromFormula);
                }
            }
            log.Debug("DoFormula:Creating object");
            // A new LookupFormula is built for each formula tag and bound to the configured
            // directory's name.
            LookupFormula objFormula = new LookupFormula(m_objCache.SignatureDirectory.DirectoryName());
            log.Debug("DoFormula:Runninf formula");
            pData = objFormula.RunFormula(strFromFormula, ref pEmailHeaders);
            log.Debug("DoFormula:Returned data:" + pData);
            log.Debug("DoFormula:End");
            return true;
        }
        /// <summary>
        /// Produces an &lt;img&gt; element that refers to an inline attachment and registers the
        /// image in pBinaryData under its key. type=AD reads the picture from the directory
        /// attribute named by adfield= for the key= entry. type=SG reads it from the image library=
        /// in the cache by key=. Types are matched exactly, so any other value, or a missing
        /// parameter or image, returns false and RunCommand blanks the tag.
        /// </summary>
        private Boolean DoImageLookup(ref EmailHeaders pEmailHeaders, ref string pData, SELSARIO.MailSignatureEnumerations.PARSE_FORMAT eFormat, ref BinaryData pBinaryData)
        {

            Boolean bRet = false;

            log.Debug("DoImageLookup:Start");

            // Without an attachment holder no image can be registered, so the tag becomes an empty
            // string and true is returned.
            if( pBinaryData == null)
            {
                pData = "";
                log.Debug("DoImageLookup:END-null object - nothing to do");
                return true;
            }
            // Parameters are read from pData before it is overwritten, since pData carries the tag
            // text in. attributes= is HTML-decoded so that encoded characters reach the element as
            // real ones.
            string strAttributes = StringTools.GetNamedParam("attributes=", pData);
            log.Debug("DoImageLookup:Got Attributed:" + strAttributes);
            strAttributes = System.Web.HttpUtility.HtmlDecode(strAttributes);
            string strType = StringTools.GetNamedParam("type=", pData);
            if (strType == "AD")
            {
                log.Debug("DoImageLookup:Type=AD");

                string strKey = StringTools.GetNamedParam("key=", pData);
                if (strKey == "")
                {
                    log.Debug("DoImageLookup:No Key");
                    return bRet;

                }
                log.Debug("DoImageLookup:Got Key:" + strKey);
                string strAdField = StringTools.GetNamedParam("adfield=", pData);
                if (strAdField == "")
                {
                    log.Debug("DoImageLookup:No AdField");
                    return bRet;

                }
                log.Debug("DoImageLookup:Got AdField:" + strAdField);

                SignatureImage objImage = m_objCache.SignatureDirectory.GetImageFromAD(strKey, strAdField);
                if (objImage == null)
                {
                    log.Debug("DoImageLookup:END-Got NULL Image!");
                    return bRet;
                }
                // Example: ContentID abc with attributes width=80 gives "<img src=cid:abc width=80
                // >"; without attributes it gives "<img src=cid:abc >".
                pData = "<img src=cid:" + objImage.ContentID;
                if (strAttributes.Length > 0)
                {
                    pData = pData + " " + strAttributes;
                }
                pData = pData + " >";
                log.Debug("DoImageLookup:Set IMG:" + pData);
                pBinaryData.AddImage(strKey, objImage);

                bRet = true;
            }
            // This is a separate if rather than an else. The two type values exclude each other,
            // so at most one branch runs.
            if (strType == "SG")
            {
                log.Debug("DoImageLookup:Type=SG");

                string strLibrary = StringTools.GetNamedParam("library=", pData);
                if (strLibrary == "")
                {
                    log.Debug("DoImageLookup:No Library2");
                    return bRet;

                }
                log.Debug("DoImageLookup:Got Library2:" + strLibrary);
                string strKey = StringTools.GetNamedParam("key=", pData);
                if (strKey == "")
                {
                    log.Debug("DoImageLookup:No Key2");
                    return bRet;

                }
                log.Debug("DoImageLookup:Got Key2:" + strKey);
                SignatureImage objImage = m_objCache.GetImage(strLibrary, strKey);
                if (objImage == null)
                {
                    log.Debug("DoImageLookup:END-Got NULL Image From CACHE!");
                    return bRet;
                }
                pBinaryData.AddImage(strKey, objImage);
                pData = "<img src=cid:" + objImage.ContentID;
                if (strAttributes.Length > 0)
                {
                    pData = pData + " " + strAttributes;
                }
                pData = pData + " >";
                log.Debug("DoImageLookup:Set IMG2:" + pData);

                bRet = true;
            }


            log.Debug("DoImageLookup:End:" + bRet.ToString());
            return bRet;
        }
        /// <summary>
        /// Replaces the tag with "true" or "false" depending on whether the name= user belongs to
        /// group=. Parameters are read from an HTML-decoded copy of the tag. Every path returns
        /// true, so a missing parameter yields "false" directly rather than through RunCommand's
        /// fallback.
        /// </summary>
        private Boolean DoGroupMember(ref EmailHeaders pEmailHeaders, ref string pData)
        {
            Boolean bRet = false;

            string strTrue = "true";
            string strFalse = "false";

            log.Debug("DOGROUPMEMBER-Start");
            string strDecoded = System.Web.HttpUtility.HtmlDecode(pData);

            string strName = StringTools.GetNamedParam("name=", strDecoded);
            if (strName == "")
            {
                log.Warn("DOGROUPMEMBER-Param-name-FAILED returning false");
                pData = strFalse;
                return true;

            }

            string strGroup = StringTools.GetNamedParam("group=", strDecoded);
            if (strGroup == "")
            {
                log.Warn("DOGROUPMEMBER-Param-group-FAILED returning false");
                pData = strFalse;
                return true;

            }

            if (m_objCache.SignatureDirectory.IsUserMemberOfGroup(strName, strGroup))
            {
                log.Debug("DOGROUPMEMBER-ISMemer is true");
                pData = strTrue;
            }
            else
            {
                log.Debug("DOGROUPMEMBER-ISMemer is false");
                pData = strFalse;
            }
            bRet = true;
            log.Debug("DOGROUPMEMBER-End");
            return bRet;
        }
        /// <summary>
        /// Reports whether any recipient is internal (type=INT) or any is external (type=EXTL),
        /// writing "true" or "false". The type is upper-cased first, so int also works, but it must
        /// spell EXTL. EXT, any other value or no type at all clears pData and returns false, and
        /// RunCommand then writes "true".
        /// </summary>
        Boolean DoSubSigLookup(ref EmailHeaders pEmailHeaders, ref string pData)
        {
            Boolean bRet = false;

            log.Debug("DOSUBSIGLOOKUP-Start");


            string value = StringTools.GetNamedParam("type=", pData);
            if (value == "")
            {
                log.Warn("DoSubSigLookup-TYPE Param not found - setting external to true");
            }
            else
            {


                string strType = value.ToUpper();
                List<string> lstAcceptedDomains = m_objCache.AcceptedDomains;
                List<string> lstOtherDomains = m_objCache.GetMetaDataString(META_DATA_TYPE.META_DATA_OTHERDOMAINS);

               


                string INT = "INT";
                string EXT = "EXTL";
                
                if (strType == INT)
                {
                    bRet = true;
                   // Both types pass the same two domain lists; only the boolean argument differs,
                   // true for INT and false for EXTL.
                   bool bIsInternal = EmailTools.IsAnyRecipientInternalExternal(ref pEmailHeaders, true, lstAcceptedDomains, lstOtherDomains);

                    if (bIsInternal)
                    {
                        pData = "true";
                    }
                    else
                    {
                        pData = "false";
                    }

                }

                if (strType == EXT)
                {
                    bRet = true;
                 bool   bIsExternal =  EmailTools.IsAnyRecipientInternalExternal(ref pEmailHeaders, false, lstAcceptedDomains, lstOtherDomains);
                 if (bIsExternal)
                 {
                     pData = "true";
                 }
                 else
                 {
                     pData = "false";
                 }
                }
                if (!bRet)
                {
                    log.Warn("DoSubSigLookup-TYPE Param unknown value - setting external to true:" + strType);
                    
                }


            }
            if (!bRet)
            {
                pData = "";
            }


            log.Debug("DOSUBSIGLOOKUP-End");
            return bRet;
        }
        /// <summary>
        /// Handles a rule tag named by name=. With run=Y the rule is evaluated against the headers
        /// and the tag becomes "true" or "false"; otherwise the tag is replaced by the rule's
        /// stored text. Because FindCommand rescans after each replacement, any tags inside that
        /// text are expanded on later passes.
        /// </summary>
        Boolean DoRule(ref EmailHeaders pEmailHeaders, ref string pData)
        {
            string strTrue = "true";
            string strFalse = "false";

            log.Debug("DoRule:Start");
            Boolean bRun = false;
            Boolean bRet = false;
            string strRuleName = StringTools.GetNamedParam("name=", pData);
            if (strRuleName == "")
            {
                log.Debug("DoRule:Raram name failed");
                return bRet;
            }
            string strRun = StringTools.GetNamedParam("run=", pData);
            if (strRun == "Y")
            {
                bRun = true;
            }

            // An empty rule text counts as an unknown rule. It is logged as fatal and false is
            // returned, so the rule is not evaluated even with run=Y and RunCommand blanks the
            // tag.
            string strRuleText = m_objCache.GetRuleText(strRuleName);
            if (strRuleText == "")
            {
                log.Fatal("DoRule:Failed to get Rule text for rule:" + strRuleName);
            }
            else if (bRun)
            {
                log.Debug("DoRule:replacing stringEXE");
                //Get the rule
                if (m_objCache.DoesRuleEvaluateToTrue(strRuleName, ref pEmailHeaders))
                {
                    pData = strTrue;
                }
                else
                {
                    pData = strFalse;
                }
                bRet = true;

            }
            else
            {
                log.Debug("DoRule:replacing string");
                pData = strRuleText;
                bRet = true;
            }

            log.Debug("DoRule:End");
            return bRet;
        }
        /// <summary>
        /// Dispatches one tag: pData comes in holding the tag text and leaves holding its
        /// replacement. Each helper's failure maps to a fallback, usually an empty string but
        /// "true" for INTEXT and "false" for GROUPMEMBER. pbNoCache is raised when the result must
        /// not be stored. It returns false only in the default case, and FindCommand uses that
        /// value only for logging.
        /// </summary>
        private Boolean RunCommand(ref EmailHeaders pEmailHeaders, int iCommand, ref string pData, SELSARIO.MailSignatureEnumerations.PARSE_FORMAT eFormat, ref Boolean pbNoCache, ref BinaryData pBinaryData)
        {


            string strTrue = "1";

            log.Debug("RunCommand:Start");
            SELSARIO.MailSignatureEnumerations.PARSER_COMMANDS eCommand = (SELSARIO.MailSignatureEnumerations.PARSER_COMMANDS)iCommand;
            string strNoCache = StringTools.GetNamedParam("NoCache=", pData);
            // A NoCache= value beginning with 1 keeps this result out of the cache. This method
            // only sets the flag and never clears it.
            if (strNoCache.IndexOf(strTrue) == 0)
            {
                pbNoCache = true;
                log.Debug("RunCommand:NoCache Set");
            }
            switch (eCommand)
            {
                case PARSER_COMMANDS.DBLOOKUP:
                    log.Debug("RunCommand:DBLOOKUP");
                    pData = "Not implemented yet";
                    break;
                case PARSER_COMMANDS.FORMULA:
                    log.Debug("RunCommand:FORMULA");

                    if (!DoFormula(ref pEmailHeaders, ref pData))
                    {
                        pData = "";
                    }
                    break;
                case PARSER_COMMANDS.FIELD:
                    log.Debug("RunCommand:FIELD");
                    string strName = StringTools.GetNamedParam("name=", pData);
                    if (strName == "")
                    {
                        log.Debug("RunCommand:FIELD-Empty name param");
                        pData = "name Param Not found";
                    }
                    else
                    {
                        log.Debug("RunCommand:FIELD-got name:" + strName);
                        if (pEmailHeaders.ContainsKey(strName))
                        {
                            pData = pEmailHeaders[strName];
                            log.Debug("RunCommand:FIELD-found:" + pData);
                        }
                        else
                        {
                            log.Debug("RunCommand:FIELD-notfound:");
                            pData = "";
                        }
                    }
                    break;
                case PARSER_COMMANDS.GETTIME:
                    log.Debug("RunCommand:GETTIME");
                    pData = "GETTIME";
                    break;
                case PARSER_COMMANDS.NAMELOOKUP:
                    log.Debug("RunCommand:NAMELOOKUP");

                    if (!DoNAMELookup(ref pData, eFormat))
                    {
                        pData = "";
                    }
                    break;
                case PARSER_COMMANDS.CRLF:
                    log.Debug("RunCommand:CRLF");
                    // The lookup cache key is only the tag text, without the format, so
                    // format-dependent results such as line breaks, spaces and the format number
                    // are never cached.
                    pbNoCache = true;
                    if (!DoCRLF(ref pData, eFormat))
                    {
                        pData = "";
                    }
                    break;
                case PARSER_COMMANDS.SPACE:
                    log.Debug("RunCommand:SPACE");
                    pbNoCache = true;

                    if (!DoSPACE(ref pData, eFormat))
                    {
                        pData = "";
                    }
                    break;
                case PARSER_COMMANDS.FORMAT:
                    log.Debug("RunCommand:FORMAT");
                    pbNoCache = true;
                    //Always cast as format numbers must match enum values!
                    int iFormatNumber = (int)eFormat;
                    pData = iFormatNumber.ToString();
                    break;
                case PARSER_COMMANDS.LDAPLOOKUP:
                    log.Debug("RunCommand:LDAPLOOKUP");
                    pData = "Not implemented yet";
                    break;
                case PARSER_COMMANDS.INTEXT:
                    log.Debug("RunCommand:INTEXT");
                    if (!DoSubSigLookup(ref pEmailHeaders, ref pData))
                    {
                        // INTEXT defaults to "true" when the type is missing or unknown, matching
                        // the warning logged in DoSubSigLookup.
                        pData = "true";
                    }
                    break;
                case PARSER_COMMANDS.USERNAME:
                    log.Debug("RunCommand:USERNAME");
                    if (!DoUserName(ref pEmailHeaders, ref pData))
                    {
                        pData = "";
                    }
                    break;
                case PARSER_COMMANDS.IMAGE:
                    log.Debug("RunCommand:IMAGE");
                    pbNoCache = true; //We can't Cache these due to the fact that they hold pointers to image attachments
                    if (!DoImageLookup(ref pEmailHeaders, ref pData, eFormat,ref pBinaryData))
                    {
                        pData = "";
                    }
                    break;
                case PARSER_COMMANDS.RULE:
                    log.Debug("RunCommand:RULE");
                    if (!DoRule(ref pEmailHeaders, ref pData))
                    {
                        pData = "";
                    }
                    break;
                case PARSER_COMMANDS.GROUPMEMBER:
                    log.Debug("RunCommand:GROUPMEMBER");
                    if (!DoGroupMember(ref pEmailHeaders, ref pData))
                    {
                        pData = "false";
                    }
                    break;

                // Reached for tags with no command word (index -1) and for any index without a
                // case. The whole tag text is looked up among stored lookups, and if none matches
                // the tag becomes "command not present". pbNoCache is not raised here, so that
                // text is cached like any other result.
                default:
                    log.Debug("RunCommand:DEFAULT");
                    if (!RunLookupCommand(ref pData))
                    {
                        pData = "command not present";
                    }
                    log.Debug("RunCommand:End-false");
                    return false;
            }
            log.Debug("RunCommand:End-true");
            return true;
        }
        /// <summary>
        /// Expands every tag in pCDText in place. It returns true if the text held at least one
        /// complete tag at the start, whatever the commands produced. A null pLookupCache turns off
        /// both reading and writing the cache; otherwise entries are keyed by exact tag text and
        /// remain in the caller's dictionary after the call. Images from image tags are added to
        /// pBinaryData.
        /// </summary>
        public bool FindCommand(ref Dictionary<string, string> pLookupCache, ref EmailHeaders pEmailHeaders, ref string pCDText, SELSARIO.MailSignatureEnumerations.PARSE_FORMAT eFormat, ref BinaryData pBinaryData)
        {
            int iStartTag = 0;
            int iEndTag = 0;
            Boolean bFound = false;
            log.Debug("FindCommand:Start");
            if (GetTags(ref pCDText, ref iStartTag, ref iEndTag))
            {
                log.Debug("FindCommand:GotTags");
                bFound = true;
                int iLoopCount = 0;
         
                do
                {
                    iLoopCount++;
                    // A replacement can itself contain a start marker and form a new tag, so the
                    // loop is capped at 10000 passes. Going past the cap returns false and leaves
                    // the text partly expanded.
                    if (iLoopCount > 10000)
                    {
                        log.Fatal("FindCommand:Possible infinate loop.");
                        return false;
                    }
                    Boolean bFromCache = false;
                    // The full tag, markers included, is both the command text and the cache key,
                    // so two tags that differ only in spacing are cached separately.
                    string strCommand = pCDText.Substring(iStartTag, iEndTag - iStartTag);
                    log.Debug("FindCommand:Found command:" + strCommand);


                    if (pLookupCache != null)
                    {
                        log.Debug("FindCommand:Checing cache");
                        if (pLookupCache.ContainsKey(strCommand))
                        {
                            string strCache = pLookupCache[strCommand];
                            log.Debug("FindCommand:found in cache:" + strCache);
                            // A cached value is spliced in at the same position, and the while
                            // condition then rescans the whole modified text.
                            pCDText = pCDText.Remove(iStartTag, iEndTag - iStartTag);
                            pCDText = pCDText.Insert(iStartTag, strCache);
                            bFromCache = true;

                        }
                    }
                    if (!bFromCache)
                    {
                        log.Debug("FindCommand:Not found in cache:");
                        // The original tag text is kept as the key because RunCommand overwrites
                        // strCommand with the result.
                        string strCacheKey = strCommand;
                        Boolean bNoCache = false;
                        int iCommand = GetCommand(strCommand);
                        if (RunCommand(ref pEmailHeaders, iCommand, ref strCommand, eFormat, ref bNoCache, ref pBinaryData))
                        {
                            log.Debug("FindCommand:RunCommand returned true:");
                        }
                        else
                        {
                            log.Debug("FindCommand:RunCommand returned false:");
                        }
                        if (!bNoCache)
                        {
                            log.Debug("FindCommand:Ok To Cache:");
                            if (pLookupCache != null)
                            {
                                log.Debug("FindCommand:Valid cache adding");
                                // Caching happens whether or not RunCommand succeeded, so fallback
                                // strings are cached too.
                                AddLookupToCache(ref pLookupCache, strCacheKey, strCommand);
                            }
                        }
                        log.Debug("FindCommand:Replacing contents:");
                        // Removing and inserting at iStartTag works because nothing has changed
                        // pCDText since GetTags located the tag.
                        pCDText = pCDText.Remove(iStartTag, iEndTag - iStartTag);
                        pCDText = pCDText.Insert(iStartTag, strCommand);

                    }
                    log.Debug("FindCommand:End of Loop");
                }
                while (GetTags(ref pCDText, ref iStartTag, ref iEndTag));
            }
            else
            {
                log.Debug("FindCommand:No Tags Nothing to do:");
            }
            return bFound;

        }
        /// <summary>
        /// Adds a result only when the key is new, so the first value stored for a tag is kept.
        /// Errors are logged and swallowed, so a caching failure never stops expansion.
        /// </summary>
        private void AddLookupToCache(ref Dictionary<string, string> pLookupCache, string strKey, string strValue)
        {
            try
            {
                if (!pLookupCache.ContainsKey(strKey))
                {
                    pLookupCache.Add(strKey, strValue);
                }
            }
            catch (Exception e)
            {
                log.Error("AddLookupToCache:" + strKey + ":" + e.Message);
                log.Error(e.StackTrace.ToString());
            }
        }
        /// <summary>
        /// Fallback for unrecognised tags. It asks the cache for a stored value keyed by the full
        /// tag text and treats an empty result as not found. On success pCommand is replaced; on
        /// failure it is left unchanged.
        /// </summary>
        private Boolean RunLookupCommand(ref string pCommand)
        {
            Boolean bRet = false;
            string strRec = "";
            log.Debug("RunLookupCommand:Start:" + pCommand);
            strRec = m_objCache.GetLookup(pCommand);
            if (strRec != "")
            {
                log.Debug("RunLookupCommand:Found:" + strRec);
                bRet = true;
                pCommand = strRec;
            }
            else
            {
                log.Warn("RunLookupCommand:No Found in cache:" + pCommand);
            }

            log.Debug("RunLookupCommand:End:" + bRet.ToString());
            return bRet;
        }
    }
}
