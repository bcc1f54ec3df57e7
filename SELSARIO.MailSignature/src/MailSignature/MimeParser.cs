/*
 * Reads a raw MIME message into an ordered list of parts, merges an HTML and a plain-text
 * signature into the message bodies, and writes the message back out byte by byte.
 * ParseInputStream keeps the lines before the first Content-Type line as a preamble and hands the
 * rest to LoadContentType, which recurses through nested boundaries and appends one MimeParts
 * entry per part and per closing delimiter. AddSignatureToMime then runs Configure to record which
 * multipart kinds, text bodies and TNEF parts exist. When signature images must be embedded,
 * Configure also wraps the HTML body in a new multipart/related level. Plain MIME bodies go
 * through GetData, MergeData and WriteRawData, and TNEF bodies go through GetTNEFData, MergeData
 * and WriteRawTNEFData. WriteToStream emits the list in its current order, and the flags,
 * boundaries and positions that Configure sets are shared state that later steps read, so the list
 * and flags belong to one message and are not reset.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Net;
using log4net;
using SELSARIO.Exceptions;

using Microsoft.Exchange.Data.ContentTypes.Tnef;
using Microsoft.Exchange.Data.TextConverters;
using Microsoft.Exchange.Data.Mime.Encoders;

using SELSARIO.MailSignatureEnumerations;
using SELSARIO.MailSignatureEmailHeaders;
using SELSARIO.MailSignatureStringTools;

namespace SELSARIO.MailSignature
{
    public class MimeParser
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(MimeParser));
        /// <summary>
        /// Every part of the message in output order: header-only multipart entries, body parts and
        /// bare closing-delimiter entries all live here. WriteToStream walks it front to back, so
        /// the index at which AddRelatedBoundary or AddMimeImage inserts an entry decides where
        /// that text lands in the written message.
        /// </summary>
        private List<MimeParts> objMimePart = new List<MimeParts>();

        /// <summary>
        /// Top-level header lines that came before the first Content-Type line, joined with CRLF
        /// and with no trailing CRLF. CopyHeadersToPreamble appends the headers it moves out of
        /// parts, and only the TNEF output layouts of WriteToStream write this text.
        /// </summary>
        private string m_strPreamble;
        /// <summary>
        /// Set by any read, decode or encode step that fails and never cleared, so one failure
        /// marks the whole message; LoadContentType stops descending as soon as it sees the flag,
        /// and callers read it through InError.
        /// </summary>
        private bool m_bErrorState = false;
        /// <summary>
        /// The three multipart flags are set by Configure when a part header names
        /// multipart/related, multipart/mixed or multipart/alternative; the matching boundary
        /// strings are kept below, without their leading dashes.
        /// </summary>
        private bool m_bRelated = false;
        private bool m_bMixed = false;
        private bool m_bAlt = false;
        /// <summary>
        /// Set by Configure for a text/html part of any disposition, and for a text/plain part only
        /// when it is not an attachment; the positions of those parts are kept in m_iRelPosHTML and
        /// m_iRelPosPlain.
        /// </summary>
        private bool m_bHTMLFieldExist = false;
        private bool m_bPlainFieldExist = false;
        /// <summary>
        /// Marks a message whose body travels in a TNEF part; it switches AddSignatureToMime to the
        /// TNEF path and WriteToStream to its TNEF layouts.
        /// </summary>
        private bool m_bTNefExist = false;
        /// <summary>
        /// Shared between the HTML and plain TNEF passes: it tells WriteRawTNEFData whether to
        /// rewrite the RtfCompressed property or the BodyHtml/Body property, and the plain pass,
        /// which runs second, sets it again from what it finds.
        /// </summary>
        private bool m_bCompressedRTFAdded = false;

        /// <summary>
        /// When true, Configure rewrites a message that has only a plain body as HTML, for plain
        /// MIME parts through RunConvertPlainTextToHTML and for TNEF through WriteTNEFBodyToHTML.
        /// </summary>
        private bool m_bConvertPlainToHTML = false;

        /// <summary>
        /// Indexes into objMimePart as they stood when Configure scanned it; Configure does the
        /// plain-to-HTML rewrite, which reads m_iRelPosPlain, before it inserts any
        /// related-boundary entries that would shift the indexes. When several parts match, the
        /// last one wins.
        /// </summary>
        private int m_iRelPosPlain = 0;
        private int m_iRelPosHTML = 0;

        private SignatureConfigurationCache m_objCache;

        /// <summary>
        /// Boundary values as they appear after boundary= in the headers, without the leading "--";
        /// callers add the dashes themselves, and Configure sets m_strRelatedBoundary to a fixed
        /// value when it creates the related level.
        /// </summary>
        private string m_strRelatedBoundary = "";
        private string m_strMixedBoundary = "";
        private string m_strAltBoundary = "";
        /// <summary>
        /// Web name of the TNEF code page, filled by the first GetTNEFData call that finds an
        /// InternetCPID while it is still empty, for example "windows-1252" for code page 1252.
        /// GetConvertTNefData encodes new TNEF text in it and switches it to "UTF-8" for good when
        /// the text does not fit.
        /// </summary>
        private string m_strTNefCharset = "";

        private bool m_bIsMeetings = false;
        /// <summary>
        /// Receives the final merged HTML and plain bodies and every embedded image;
        /// AddImageToTNEF, AddImageToTNEFNEW, AddMimeImage and the signature methods dereference it
        /// directly, so SentRequest must be set before AddSignatureToMime runs.
        /// </summary>
        private SentItem m_objSentItem;
        /// <summary>
        /// Header-name prefixes that CopyHeadersToPreamble leaves on a part; they are matched
        /// case-insensitively as prefixes, so "Content" keeps Content-Type,
        /// Content-Transfer-Encoding, Content-ID and every other Content- header.
        /// </summary>
        private List<string> m_lstCheck = new List<string>();

        /// <summary>
        /// The cache is passed on to the LookupParser and EmailReply instances created while
        /// signatures are added, and supplies the body modifier for each signature.
        /// </summary>
        public MimeParser(SignatureConfigurationCache objCache)
        {
            log.Debug("MimeParser:Start");
            m_objCache = objCache;
            m_lstCheck.Add("X-Microsoft-Exchange-Diagnostics");
            m_lstCheck.Add("Content");
            log.Debug("MimeParser:End");
        }

        /// <summary>
        /// True once any step has set the error state; nothing in the class clears it, so it
        /// reports on everything done with this instance so far.
        /// </summary>
        public bool InError
        {
            get
            {
                return m_bErrorState;
            }
        }

        /// <summary>
        /// Must be assigned before signatures or images are added, because those paths write
        /// FinalHTML, FinalPlain and image entries into it without checking for null.
        /// </summary>
        public SentItem SentRequest
        {
            get
            {
                return m_objSentItem;
            }
            set
            {
                m_objSentItem = value;
            }
        }

        /// <summary>
        /// When true, AddHTMLSignatureToTNEF removes every CRLF and tab from the HTML signature
        /// before merging it into the TNEF body.
        /// </summary>
        public bool IsMeeting
        {
            get
            {
                return m_bIsMeetings;

            }
            set
            {
                m_bIsMeetings = value;
            }
        }

        /// <summary>
        /// Read only by Configure, so it has to be set before AddSignatureToMime to have any
        /// effect.
        /// </summary>
        public bool ConvertPlainTextToHTML
        {
            get
            {
                return m_bConvertPlainToHTML;

            }
            set
            {
                m_bConvertPlainToHTML = value;
            }
        }

        /// <summary>
        /// Reads header lines up to the next empty line and returns them joined, each followed by
        /// CRLF; the empty line is consumed but not returned. If the first line read is already
        /// empty the result is "". Hitting end of data before an empty line sets the error state
        /// and returns what was gathered.
        /// </summary>
        private string ReadDataTillNextEmptyLine(RawMimeReader reader)
        {

            string strLine = "";
            string strData = "";
            log.Debug("ReadDataTillNextEmptyLine:Start");
            // The first line is read before the loop so that a header block which is just an empty
            // line gives an empty result.
            strLine = reader.ReadStringLine();
            while (strLine != "")
            {
                strData = strData + strLine + "\r\n";
                strLine = reader.ReadStringLine();
                log.Debug("ReadDataTillNextEmptyLine:Read line:" + strLine);
                // ReadStringLine returns null at end of data, so a header block that runs to the
                // end without a blank line lands here.
                if (strLine == null)
                {
                    m_bErrorState = true;
                    log.Error("ReadDataTillNextEmptyLine:Read line returned unexpected null - cannot safely continue");
                    // Forcing the line to empty ends the loop on the next test while keeping the
                    // lines already collected.
                    strLine = "";
                }
            }
            log.Debug("ReadDataTillNextEmptyLine:Returning line:" + strData);
            log.Debug("ReadDataTillNextEmptyLine:End");
            return strData;
        }

        //find the source image from the content id 
        public MimeParts GetImageDataByCID(string strContentID)
        {
            // Finds the first part whose header contains "Content-ID: <" followed by the id. The
            // match is on the start of the id only and is case-sensitive, so "img1" also matches a
            // part with id "img10"; null is returned when no part matches.
            String strCIDCheck;
            foreach (MimeParts objTemp in objMimePart)
            {
                string strHeader = objTemp.Header;
                strCIDCheck = "Content-ID: <" + strContentID;
                // No closing ">" is required after the id, which is what makes this a prefix
                // match.
                if (strHeader.IndexOf(strCIDCheck) != -1)
                {
                    return objTemp;
                }
            }
            return null;
        }
        #region easyParse
        #region Parse


        /// <summary>
        /// Flat, line-driven alternative to LoadContentType that fills the same part list. A line
        /// starting and ending with "--" becomes a closing-delimiter entry, a line starting with
        /// "--" opens a part whose header and body follow, and a Content-Type line outside a
        /// delimiter becomes a header part; every other line is skipped. strBoundary keeps the last
        /// boundary= value seen and is "" until one is found.
        /// </summary>
        public void ParseMimeContent(RawMimeReader reader, string strContent)
        {
            String strBoundary = "";
            string strCurrentLine = "";
            string strTemp = "";
            string strTempBoundary = "";
            string strContentCheck = "Content-Type";
            string strBCheck = "--";

            log.Debug("ParseMimeContent:Start");

            // Parsing starts with a line the caller has already read, and the loop runs until
            // ReadStringLine returns null at end of data.
            strCurrentLine = strContent;


            while (strCurrentLine != null)
            {
                log.Debug("ParseMimeContent:Starting Line:" + strCurrentLine);
                // Testing for "--" at both ends first matters: a closing delimiter such as
                // "--abc--" also starts with "--" and would otherwise be handled as an opening
                // one.
                if (strCurrentLine.StartsWith(strBCheck, System.StringComparison.OrdinalIgnoreCase)
                    && strCurrentLine.EndsWith(strBCheck, System.StringComparison.OrdinalIgnoreCase))
                {
                    log.Debug("ParseMimeContent:Found End Boundary:" + strCurrentLine);
                    //end boundary

                    MimeParts objTemp = new MimeParts();
                    objTemp.Boundary = strCurrentLine;
                    objMimePart.Add(objTemp);
                    strCurrentLine = reader.ReadStringLine();
                    log.Debug("ParseMimeContent:Starting Line2:" + strCurrentLine);
                }
                else if (strCurrentLine.StartsWith(strBCheck, System.StringComparison.OrdinalIgnoreCase))
                {
                    log.Debug("ParseMimeContent:Found Start Boundary:" + strCurrentLine);
                    //start boundary
                    MimeParts objTemp = new MimeParts();

                    // Stays null when the part has no body, so WriteToStream writes no raw data
                    // for it.
                    byte[] bytes = null;
                    strTempBoundary = strCurrentLine;
                    strTemp = ReadDataTillNextEmptyLine(reader);
                    log.Debug("ParseMimeContent:Got Header:" + strTemp);
                    
                    // If the line right after the header is already the current boundary the part
                    // is empty and no body bytes are read.
                    if (!reader.IsNextLineBoundary(strBoundary))
                    {
                        log.Debug("ParseMimeContent:IsNextLineBoundary = FALSE:");
                        bytes = reader.GetRawDataTillNextEmptyLine();
                        // The ASCII text is built only for the debug log; the part keeps the raw
                        // bytes.
                        string teste = new ASCIIEncoding().GetString(bytes);
                        log.Debug("ParseMimeContent:ReadData:" + teste);
                    }

                    objTemp.Boundary = strTempBoundary;
                    objTemp.Header = strTemp;
                    objTemp.RawData = bytes;
                    objMimePart.Add(objTemp);
                    strCurrentLine = reader.ReadStringLine();
                    log.Debug("ParseMimeContent:Starting Line3:" + strCurrentLine);
                }
                else
                {
                    log.Debug("ParseMimeContent:Line is not a boundary");
                    // A Content-Type line outside any delimiter is a header of its own, normally
                    // the top-level one.
                    if (strCurrentLine.StartsWith(strContentCheck, System.StringComparison.OrdinalIgnoreCase))
                    {
                        log.Debug("ParseMimeContent:Found Content Type:" + strCurrentLine);

                        
                        strTemp = strCurrentLine + "\r\n";
                        strTemp = strTemp + ReadDataTillNextEmptyLine(reader);
                        // The boundary= parameter, if any, becomes the delimiter used for the
                        // IsNextLineBoundary tests that follow.
                        strBoundary = StringTools.GetNamedParam("boundary=", strTemp);
                        log.Debug("ParseMimeContent:Got Header2:" + strTemp);

                        byte[] bytes = null;
                        // With no boundary the part is single-part, so everything left in the
                        // stream is its body and the outer loop ends at the next read.
                        if (strBoundary.Length == 0)
                        {
                            bytes = reader.ReadToEnd();
                        }
                        else
                        {
                            // For a multipart header, bytes before the first delimiter are kept as
                            // that part's body, and none are read when the delimiter follows at
                            // once.
                            if (!reader.IsNextLineBoundary(strBoundary))
                            {
                                bytes = reader.GetRawDataTillNextEmptyLine();
                                string teste = new ASCIIEncoding().GetString(bytes);
                                // The decoded string is discarded; nothing is kept from this call.
                                Encoding encSet = Encoding.Default;
                                encSet.GetString(bytes);
                                log.Debug("ParseMimeContent:ReadData2:" + teste);
                            }
                        }

                        MimeParts objTemp = new MimeParts();
                        objTemp.Header = strTemp;
                        objTemp.RawData = bytes;
                        objMimePart.Add(objTemp);
                        strCurrentLine = reader.ReadStringLine();
                        log.Debug("ParseMimeContent:Starting Line4:" + strCurrentLine);
                    }
                    else
                    {
                        // Empty lines and any other non-delimiter text are skipped the same way;
                        // only the line is advanced.
                        if (strCurrentLine == "")
                        {
                            strCurrentLine = reader.ReadStringLine();
                            log.Debug("ParseMimeContent:Starting Line5:" + strCurrentLine);
                        }
                        else
                        {
                            strCurrentLine = reader.ReadStringLine();
                            log.Debug("ParseMimeContent:Starting Line6:" + strCurrentLine);
                        }
                    }



                }
            }

            log.Debug("ParseMimeContent:End");
        }

        #endregion
        #endregion
        #region Utility Functions
        /// <summary>
        /// Resolves a charset name to an Encoding. An empty name means US-ASCII. With bCheck true
        /// the encoding throws on characters or bytes it cannot map instead of putting '?' in their
        /// place, which is how callers detect text that does not fit a charset. Returns false for a
        /// name the platform does not know, and wraps any other failure in a
        /// MailSignatureException.
        /// </summary>
        private bool GetEncoder(string strCharset, ref Encoding encSet, bool bCheck)
        {
            log.Debug("GetEncoder:Start");
            bool bTemp = false;
            string strTem2;
            // An empty charset comes from a header with no charset= parameter, so plain ASCII is
            // assumed.
            if (strCharset.Length == 0)
            {
                log.Debug("GetEncoder:No Charset - assume ascii");
                encSet = bCheck ? Encoding.GetEncoding("us-ascii", EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback) : Encoding.ASCII;
                bTemp = true;
            }
            else
            {

                string strCompareGB2312 = "GB2312";
                if (strCharset.ToUpper() == strCompareGB2312)
                {
                    strTem2 = "GB18030";
                    strTem2 = strCharset;
                }
                else
                {
                    strTem2 = strCharset;
                }
                try
                {
                    // The checked form is used when encoding new text, so a lossy conversion shows
                    // up as an EncoderFallbackException in the caller rather than as silent '?'
                    // characters.
                    if (bCheck)
                    {
                        log.Debug("GetEncoder:Getting with check:" + strTem2);
                        encSet = Encoding.GetEncoding(strTem2, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
                    }
                    else
                    {
                        log.Debug("GetEncoder:Getting without check" + strTem2);
                        encSet = Encoding.GetEncoding(strTem2);
                    }

                    bTemp = true;
                }
                catch (Exception notSupportedExc) when (notSupportedExc is NotSupportedException || notSupportedExc is ArgumentException)
                {
                    // Unknown or malformed charset names end here as a false result, which callers
                    // treat as "try another charset" or as an error.
                    log.Debug("GetEncoder:Error getting encoder:" + strCharset + ":" + strTem2);
                    log.Debug(notSupportedExc.StackTrace);
                    return (false);
                }
                catch (Exception excCharEncoder)
                {
                    // Any other failure is not expected here and is raised to the caller as a
                    // MailSignatureException carrying the original message.
                    throw new MailSignatureException("GetEncoderError:" + excCharEncoder.Message);
                }
            }
            log.Debug("GetEncoder:End:" + bTemp.ToString());
            return bTemp;
        }

        /// <summary>
        /// Decodes bytes with the named charset using the lenient fallback, so undecodable bytes
        /// become replacement characters rather than errors; an empty charset decodes as ASCII,
        /// which turns every byte above 127 into '?'. Returns false only for an unknown charset
        /// name, leaving strData unchanged.
        /// </summary>
        private bool ConvertUnencodedDataToUnicode2(string strCharset, ref string strData, byte[] bytes)
        {
            Encoding encSet = null;
            log.Debug("ConvertUnencodedDataToUnicode:Start");
            if (GetEncoder(strCharset, ref encSet, false))
            {
                strData = encSet.GetString(bytes);
                log.Debug("ConvertUnencodedDataToUnicode:End(true)");
                return true;
            }
            log.Debug("ConvertUnencodedDataToUnicode:End(false)");
            return false;
        }

        /// <summary>
        /// Same decoding as ConvertUnencodedDataToUnicode2, used by GetDataold and
        /// ConvertToUnicode.
        /// </summary>
        private bool ConvertUnencodedDataToUnicode(string strCharset, ref string strData, byte[] bRawData)
        {
            Encoding encSet = null;
            log.Debug("ConvertUnencodedDataToUnicode:Start");
            if (GetEncoder(strCharset, ref encSet, false))
            {
                strData = encSet.GetString(bRawData);
                log.Debug("ConvertUnencodedDataToUnicode:End(true)");
                return true;
            }
            log.Debug("ConvertUnencodedDataToUnicode:End(false)");
            return false;
        }
        #endregion


        #region RAW->DATA->Stream Functions

        /// <summary>
        /// Turns a string into body bytes: first the charset encoding, then the transfer encoding
        /// found by a case-insensitive substring match on strEncoding. Returns null when the
        /// charset is unknown or, with bCheck, when the text has characters the charset cannot
        /// hold, which makes WriteRawData fall back to UTF-8 and base64. For example "café" with
        /// charset us-ascii and bCheck true throws on 'é' and yields null.
        /// </summary>
        private byte[] ConvertToCharset(string strHTML, string strCharset, string strEncoding, bool bCheck)
        {
            Encoding encSet = null;
            log.Debug("ConvertToCharset:Start");

            log.Debug("ConvertToCharset:Encoding DataStart-");
            log.Debug(strHTML);
            log.Debug("ConvertToCharset:Encoding DataEnd-");
            // Null here means the charset name itself could not be resolved.
            if (!GetEncoder(strCharset, ref encSet, bCheck))
            {
                log.Debug("ConvertToCharset:End-null");
                return null;
            }

            byte[] bTestBytes;
            // With a checked encoding this is where unrepresentable text is caught.
            try
            {
                bTestBytes = encSet.GetBytes(strHTML);
            }
            catch (EncoderFallbackException efex)
            {
                log.Debug("ConvertToCharset:End-null2");
                log.Debug(efex.StackTrace);
                return null;
            }
            log.Debug("ConvertToCharset:GotData");

            // The encodings are tested in this order and the first match wins, so a value naming
            // several takes the earlier one; an empty or unknown value falls through to the raw
            // bytes at the end.
            if (strEncoding.IndexOf("quoted-printable", System.StringComparison.OrdinalIgnoreCase) != -1)
            {
                log.Debug("ConvertToCharset:Data is QP");

                ASCIIEncoding a = new ASCIIEncoding();
                MemoryStream stQuoted;
                MemoryStream stTest = new MemoryStream(bTestBytes);
                stQuoted = new MemoryStream();
                // The Exchange QP encoder streams the charset bytes into quoted-printable form,
                // which is plain ASCII; the ASCII decode that follows only builds a string that is
                // thrown away.
                ByteEncoder bEncoder = new QPEncoder();
                bEncoder.Convert(stTest, stQuoted);

                byte[] bRetTemp = stQuoted.ToArray();
                a.GetString(bRetTemp);
                log.Debug("ConvertToCharset:End-QP");
                return bRetTemp;

            }


            if (strEncoding.IndexOf("base64", System.StringComparison.OrdinalIgnoreCase) != -1)
            {
                log.Debug("ConvertToCharset:Data is BASE64");

                ASCIIEncoding a = new ASCIIEncoding();
                // InsertLineBreaks wraps the base64 text every 76 characters, and the extra CRLF
                // ends the last line so the following delimiter starts on a new line.
                string strBaseTemp = Convert.ToBase64String(bTestBytes, Base64FormattingOptions.InsertLineBreaks);
                strBaseTemp = strBaseTemp + "\r\n";

                byte[] bRetTemp = a.GetBytes(strBaseTemp);
                log.Debug("ConvertToCharset:End-Base64");
                return bRetTemp;
            }

            // 8bit needs no transfer encoding, so the charset bytes are returned as they are.
            if (strEncoding.IndexOf("8bit", System.StringComparison.OrdinalIgnoreCase) != -1)
            {
                log.Debug("ConvertToCharset:Data is 8bit");
                log.Debug("ConvertToCharset:End-8bit");
                return bTestBytes;
            }

            // For 7bit the charset bytes are read back as UTF-8 and re-encoded as strict ASCII.
            // Pure ASCII text comes back unchanged; any byte at or above 0x80 becomes a non-ASCII
            // character, the encoder throws and null is returned, which sends WriteRawData to its
            // UTF-8 and base64 fallback.
            if (strEncoding.IndexOf("7bit", System.StringComparison.OrdinalIgnoreCase) != -1)
            {
                String strTempUTF8 = Encoding.UTF8.GetString(bTestBytes);
                log.Debug("ConvertToCharset:Data is 7bit");
                Encoding encSet7 = Encoding.GetEncoding("ASCII", EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
                try
                {
                    bTestBytes = encSet7.GetBytes(strTempUTF8);
                }
                catch (EncoderFallbackException efex)
                {
                    log.Info("ConvertToCharset:Unable to convert back to 7bit falling back");
                    log.Debug(efex.StackTrace);
                    return null;
                }

                log.Debug("ConvertToCharset:End-7bit");
                return bTestBytes;
            }

            // Reached for an empty encoding, "binary" or any unrecognised value: the charset bytes
            // are used as the body unchanged.
            log.Debug("ConvertToCharset:End-RAW");
            return bTestBytes;
        }


        /// <summary>
        /// Re-applies a transfer encoding to a rebuilt TNEF stream. Only base64 is handled, with
        /// 76-character lines and a closing CRLF; any other value, quoted-printable included,
        /// returns the bytes unchanged. It never returns null, so the null checks in its callers
        /// are never true.
        /// </summary>
        private byte[] EncodeByteArray(byte[] bRetDataTnef, string strEncoding)
        {
            log.Debug("EncodeByteArray:Start");


            if (strEncoding.IndexOf("base64", System.StringComparison.OrdinalIgnoreCase) != -1)
            {
                log.Debug("EncodeByteArray:Data is BASE64");

                ASCIIEncoding a = new ASCIIEncoding();
                string strBaseTemp = Convert.ToBase64String(bRetDataTnef, Base64FormattingOptions.InsertLineBreaks);
                strBaseTemp = strBaseTemp + "\r\n";

                byte[] bRetTemp = a.GetBytes(strBaseTemp);
                log.Debug("EncodeByteArray:End-Base64");
                return bRetTemp;
            }
            log.Debug("EncodeByteArray:End-RAW");
            return bRetDataTnef;
        }
        #endregion
        #region TNEF

        public string RTFEncode(string strIn)
        {
            // Only CRLF pairs become \par; a lone CR or LF is left as it is.
            String strRet=strIn.Replace("\\", "\\\\").Replace("\t","\\tab ").Replace("\r\n", "\\par ").Replace("{","\\{").Replace("}","\\}");
            strRet = Regex.Replace(strRet, "[^\\x00-\\x7F]", m => "\\u" + (short)m.Value[0] + "?");
            return strRet;
        }

        /// <summary>
        /// Wraps HTML in RTF using the \fromhtml1 encapsulation form, so an RTF-to-HTML converter
        /// with de-encapsulation can rebuild the HTML. After a fixed header with font and colour
        /// tables, each tag is copied inside an \htmltag group and the text between tags inside an
        /// \htmlrtf group. Inputs over 20480 characters throw a MailSignatureException. The result
        /// is used by HandleMAPIProperty to build compressed RTF that carries HTML.
        /// </summary>
        public string EncapsulateHTMLtoRTF(string strHTMLIn)
        {
            
            int ifi, ifis;
            int itagend = 0;

            // Length is measured in UTF-16 characters of the HTML before escaping.
            if (strHTMLIn.Length > 20480)
            {
                log.Error("EncapsulateHTMLtoRTF:TEMP FIX ERROR: Field to large:" + strHTMLIn.Length);
                throw new MailSignatureException("HTML to Large");
            }


            bool bstyle;

            string strTagTest = "";
            string strTagEncapLeft="";
            string strRet = "";
            strRet = "{\\rtf1\\ansi\\ansicpg1252\\fromhtml1 \\fbidis \\deff0{\\fonttbl\r\n";
            strRet += "{\\f0\\fswiss\\fcharset0 Arial;}\r\n";
            strRet += "{\\f1\\fmodern Courier New;}\r\n";
            strRet += "{\\f2\\fnil\\fcharset2 Symbol;}\r\n";
            strRet += "{\\f3\\fmodern\\fcharset0 Courier New;}}\r\n";
            strRet += "{\\colortbl\\red0\\green0\\blue0;\\red0\\green0\\blue255;}\r\n";
            strRet += "\\uc1\\pard\\plain\\deftab360 \\f0\\fs24 \r\n";


            //Encode for RTF

            string strWorkingCopy = strHTMLIn;
            // Escaping happens before tag scanning, so braces and backslashes inside tags are
            // already escaped when the tags are copied out.
            strWorkingCopy = RTFEncode(strWorkingCopy);

            // Each pass takes the next tag off the front of strWorkingCopy, emits it, then emits
            // the text up to the following '<'. Trace for "<p>Hi</p>": "<p>" becomes {\*\htmltag0
            // <p>}, "Hi" becomes \htmlrtf {\htmlrtf0 Hi}\htmlrtf0, "</p>" becomes {\*\htmltag8
            // </p>}, and the next pass finds no '<' and ends.
            do
            {
                bstyle = false;
                // IndexOf(string) is culture-sensitive, but "<" and ">" have no culture-specific
                // forms.
                ifi = strWorkingCopy.IndexOf("<");
                if (ifi != -1)
                {
                    ifis = strWorkingCopy.IndexOf(">", ifi);
                    // A '<' with no later '>' stops the scan; nothing after it is emitted.
                    if (ifis == -1)
                    {
                        break;
                    }
                    strTagTest = strWorkingCopy.Substring(ifi, (ifis - ifi) + 1);
                    // The shortest tag is two characters, "<>", since '>' is searched from the
                    // position of '<'; the length test guards the four-character comment check.
                    if (strTagTest.Length > 3)
                    {
                        // Comments are taken up to "-->", so a '>' inside a comment does not end
                        // it early.
                        if (strTagTest.Substring(0, 4) == "<!--")
                        {
                            bstyle = true;
                            ifis = strWorkingCopy.IndexOf("-->", ifi);
                            if (ifis == -1)
                            {
                                break;
                            }
                            // IndexOf gives the start of "-->", and adding 2 moves to its '>' so
                            // the whole closing marker is included.
                            ifis = ifis + 2;
                            strTagTest = strWorkingCopy.Substring(ifi, (ifis - ifi) + 1);

                            strRet = strRet + "{\\*\\htmltag0 " + strTagTest + "}";
                            strRet += "\r\n";

                            strWorkingCopy = strWorkingCopy.Substring(ifis + 1);
                        }
                    }

                    // bstyle is true only when a comment was just emitted, and a comment skips the
                    // text-run handling below.
                    if (bstyle == false)
                    {
                        // Closing tags go into htmltag8 groups and every other tag into htmltag0
                        // groups.
                        if (strTagTest.Substring(1, 1) == "/")
                        {
                            strRet = strRet + "{\\*\\htmltag8 " + strTagTest + "}";
                        }
                        else
                        {
                            strRet = strRet + "{\\*\\htmltag0 " + strTagTest + "}";
                        }

                        // The consumed tag is removed so the next search starts after it.
                        strWorkingCopy = strWorkingCopy.Substring(ifis + 1);

                        // A value of 0 means the next character is already '<', so no text run is
                        // emitted; -1 means no further tag, and the loop test then ends the scan
                        // on the next pass.
                        itagend = strWorkingCopy.IndexOf("<");
                        if (itagend > 0)
                        {
                            strTagEncapLeft = strWorkingCopy.Substring(0, itagend);
                            if (strTagEncapLeft.Length > 0)
                            {
                                // \htmlrtf marks what RTF readers show, and the inner \htmlrtf0
                                // text is what de-encapsulation keeps as HTML text.
                                strRet = strRet + "\\htmlrtf {\\htmlrtf0 " + strTagEncapLeft + "}\\htmlrtf0 ";
                            }
                            strWorkingCopy = strWorkingCopy.Substring(itagend);
                        }

                        strRet += "\r\n";
                    }
                }
            } while (ifi >= 0);

            // The final brace closes the group opened by {\rtf1 at the top of the header.
            return strRet + "}";
        }

        /// <summary>
        /// Copies one MapiProperties attribute from reader to writer, replacing the iNumber-th
        /// occurrence (counted from 0) of property tFormat with the new body in bRetDataTnef. It
        /// also sets InternetCPID to iCodePage, clears RtfInSync when compressed RTF is written,
        /// and replaces Body with the new plain text when plain text goes into compressed RTF. Any
        /// other property is copied unchanged. Returns true only when the wanted occurrence was
        /// found.
        /// </summary>
        private bool HandleMAPIProperty(ref byte[] bRetDataTnef, TnefReader      reader, TnefWriter      writer,
            int iNumber,
            PARSE_FORMAT eFormat,
            TNEF_FORMAT tnefFormat,
            TnefPropertyId tFormat,
            int iCodePage)
        {
            bool bRet = false;
            int iNumRet = 0;

            // The new attribute is opened here so that every property written below, replaced or
            // copied, belongs to it.
            writer.StartAttribute(TnefAttributeTag.MapiProperties, TnefAttributeLevel.Message);

            TnefPropertyReader propReader = reader.PropertyReader;
            bool bWrittenAlready = false;
            while (propReader.ReadNextProperty())
            {
                bWrittenAlready = false;

               
                // The code page property is rewritten with the code page the new body bytes were
                // encoded in, so readers decode the new body correctly.
                if (propReader.PropertyTag.Id == TnefPropertyId.InternetCPID)
                {
                    log.Debug("GetTNEFData:found codepage");
                    int iInter = (int)propReader.ReadValueAsInt64();

                    if (iInter != iCodePage)
                    {
                        log.Debug("GetTNEFData:updating codepage");
                    }

                    writer.WriteProperty(propReader.PropertyTag, iCodePage);
                    bWrittenAlready = true;
                }

                // Clearing RtfInSync tells readers that the compressed RTF and the plain Body are
                // not in sync, so they should derive the body again rather than trust the stored
                // pairing.
                if (propReader.PropertyTag.Id == TnefPropertyId.RtfInSync && tnefFormat == TNEF_FORMAT.TNEF_FORMAT_RTFCOMPRESSED)
                {
                    writer.WriteProperty(propReader.PropertyTag, false);
                    bWrittenAlready = true;

                }

                // When a plain signature is written into compressed RTF, the Body property is
                // rewritten with the same new text so both forms carry the signature.
                if (propReader.PropertyTag.Id == TnefPropertyId.Body && tnefFormat == TNEF_FORMAT.TNEF_FORMAT_RTFCOMPRESSED && eFormat == PARSE_FORMAT.FORMAT_PLAINTEXT)
                {
                    log.Debug("GetTNEFData:Write Compress DATABODY");
                    MemoryStream ms = new MemoryStream(bRetDataTnef);
                    Encoding encSet = Encoding.GetEncoding(iCodePage);

                    string strFinal = "";
                    
                        strFinal = encSet.GetString(ms.ToArray());
                    writer.WriteProperty(propReader.PropertyTag, strFinal);
                    ms.Close();
                    bWrittenAlready = true;
                }

                // iNumRet counts every occurrence of tFormat in the attribute, so iNumber selects
                // the same body index that GetTNEFData returned in its list.
                if (propReader.PropertyTag.Id == tFormat)
                {
                    if (iNumber == iNumRet)
                    {
                        // The compressed path builds RTF from the new text, compresses it and
                        // writes the compressed stream as the property value.
                        if (tnefFormat == TNEF_FORMAT.TNEF_FORMAT_RTFCOMPRESSED)
                        {
                            log.Debug("GetTNEFData:Write Compressed DATA");
                            MemoryStream ms = new MemoryStream(bRetDataTnef);
                            Stream ms2 = new MemoryStream();
                            // TextToRtf reads the new text in the message code page for the plain
                            // branch; the HtmlToRtf instance with UTF-8 input is created but not
                            // passed to any stream.
                            TextToRtf c1 = new TextToRtf();
                            HtmlToRtf h1 = new HtmlToRtf();
                            c1.InputEncoding = Encoding.GetEncoding(iCodePage);
                            h1.InputEncoding = Encoding.UTF8;

                            if (eFormat == PARSE_FORMAT.FORMAT_PLAINTEXT)
                            {
                                // For plain text the Exchange TextToRtf converter writes RTF into
                                // ms2 as the bytes pass through the write stream; the Flush pushes
                                // the converted tail into ms2.
                                Stream cWriter1 = new ConverterStream(ms2, c1, ConverterStreamAccess.Write);
                                cWriter1.Write(bRetDataTnef, 0, bRetDataTnef.Length);
                                cWriter1.Flush();
                            }
                            else
                            {
                                string strTemp = "";
                                // The new bytes are turned back into a string with the same code
                                // page GetConvertTNefData encoded them in, then wrapped in
                                // encapsulating RTF.
                                string strInput1 = Encoding.GetEncoding(iCodePage).GetString(bRetDataTnef);

                                // Throws for HTML over 20480 characters, and nothing here catches
                                // it.
                                strTemp = EncapsulateHTMLtoRTF(strInput1);

                                RtfToHtml r1 = new RtfToHtml();
                                r1.OutputEncoding = Encoding.UTF8;
                                r1.EnableHtmlDeencapsulation = true;
                                MemoryStream mye2 = new MemoryStream();

                                ConverterStream c1e = new ConverterStream(mye2, r1, ConverterStreamAccess.Write);
                                byte[] bIn = Encoding.UTF8.GetBytes(strTemp);
                                c1e.Write(bIn, 0, bIn.Length);
                                mye2.Position = 0;
                                StreamReader sr2 = new StreamReader(mye2);
                                string strOut2 = sr2.ReadToEnd();

                                // The RTF that gets compressed is the encapsulated text from
                                // EncapsulateHTMLtoRTF, encoded with Encoding.Default; since that
                                // text is pure ASCII any ASCII-compatible default gives the same
                                // bytes. The RtfToHtml conversion just above only produces
                                // strOut2.
                                ms2 = new MemoryStream(Encoding.Default.GetBytes(strTemp));
                            }
                            ms2.Position = 0;
                            StreamReader sr1 = new StreamReader(ms2);
                            string strOut1 = sr1.ReadToEnd();

                            // RtfToRtfCompressed in Compressed mode turns plain RTF bytes into the
                            // compressed form the RtfCompressed property holds; ms2 is rewound
                            // first because the converter reads from its current position.
                            RtfToRtfCompressed c2 = new RtfToRtfCompressed();
                            c2.CompressionMode = RtfCompressionMode.Compressed;
                            log.Debug("GetTNEFData:BodyHTML:Added");
                            MemoryStream endStream = new MemoryStream();

                            ms2.Position = 0;
                            c2.Convert(ms2, endStream);
                            endStream.Position = 0;

                            // The stream is written as the property value before being closed.
                            writer.WriteProperty(propReader.PropertyTag, endStream);
                            endStream.Close();
                            bWrittenAlready = true;
                        }
                        else if (tnefFormat == TNEF_FORMAT.TNEF_FORMAT_NONE)
                        {
                            // Without compressed RTF the new body goes straight into the BodyHtml
                            // or Body property.
                            switch (eFormat)
                            {
                                case PARSE_FORMAT.FORMAT_HTML:
                                    log.Debug("GetTNEFData:Write HTML DATA");
                                    MemoryStream ms = new MemoryStream(bRetDataTnef);
                                    // BodyHtml is binary, so the charset-encoded bytes go in as
                                    // they are; InternetCPID was set to their code page above.
                                    writer.WriteProperty(propReader.PropertyTag, ms);
                                    ms.Close();
                                    bWrittenAlready = true;

                                    break;
                                case PARSE_FORMAT.FORMAT_PLAINTEXT:
                                    log.Debug("GetTNEFData:Write Plain DATA");
                                    MemoryStream ms1 = new MemoryStream(bRetDataTnef);
                                    // Body is a string property, so the bytes are decoded back to
                                    // text with the same code page and the writer stores it in the
                                    // property's own string type.
                                    Encoding encSet = Encoding.GetEncoding(iCodePage);
                                    string strFinal = "";
                                    strFinal = encSet.GetString(ms1.ToArray());
                                    writer.WriteProperty(propReader.PropertyTag, strFinal);
                                    ms1.Close();
                                    bWrittenAlready = true;
                                    break;
                            }

                        }
                        // bRet is set only for the selected occurrence; other occurrences of
                        // tFormat fall through and are copied unchanged.
                        bRet = true;
                    }
                    iNumRet++;
                }
                // Any property not written by a case above is copied through unchanged, which
                // keeps the rest of the message intact.
                if (!bWrittenAlready)
                {
                    writer.WriteProperty(propReader);
                }
            }
            return bRet;
        }

        //if we do not query the data we must stream it into the writer

        private void HandleAttachmentData(TnefReader reader, TnefWriter writer, ref int attachmentCount, ref int foundFile)
        {
            // Copies every property of the current attachment attribute to the writer, printing
            // attribute and property ids to the console. An AttachData holding an embedded message
            // is read attribute by attribute through its own reader, recursing for
            // attachment-level attributes; the two counters are passed along unchanged.
            TnefPropertyReader propReader = reader.PropertyReader;

            // Output goes to the console, not to the log.
            Console.WriteLine(reader.AttributeLevel.ToString() + ":" + reader.AttributeTag.ToString());

            while (propReader.ReadNextProperty())
            {
                Console.WriteLine("                 :" + propReader.PropertyTag.Id.ToString());
                if (propReader.PropertyTag.Id == TnefPropertyId.AttachData)
                {
                    // An embedded message is a TNEF stream of its own, so its attributes are
                    // written out one by one instead of as one opaque value.
                    if (propReader.IsEmbeddedMessage)
                    {
                        // The embedded message has its own attributes and properties; read 
                        // and write them out from the embedded message reader:
                        TnefReader embeddedReader = propReader.GetEmbeddedMessageReader();
                        while (embeddedReader.ReadNextAttribute())
                        {
                            Console.WriteLine("EMB:" + embeddedReader.AttributeLevel.ToString() + ":" + embeddedReader.AttributeTag.ToString());
                            if (embeddedReader.AttributeLevel == TnefAttributeLevel.Attachment)
                            {
                                // Attachments inside the embedded message are handled by the same
                                // method, so nesting of any depth is walked.
                                HandleAttachmentData(embeddedReader, writer,
                                    ref attachmentCount, ref foundFile);
                            }
                            else if (embeddedReader.AttributeTag == TnefAttributeTag.MapiProperties)
                            {
                                TnefPropertyReader mapiPropReader = embeddedReader.PropertyReader;
                                // Message-level properties of the embedded message are written as
                                // a new message-level MAPI attribute in the output.
                                writer.StartAttribute(TnefAttributeTag.MapiProperties, TnefAttributeLevel.Message);
                                writer.WriteAllProperties(mapiPropReader);
                            }
                            else
                            {
                                writer.WriteAttribute(embeddedReader);
                            }
                        }
                    }
                    else
                    {
                        // Copy the current AttachData property to the new file 
                        // as is, without extracting its data separately into a 
                        // stream.
                        writer.WriteProperty(propReader);
                    }
                }
                else
                {
                    // For all other properties, just copy them to the new TNEF file
                    // without reading their values explicitly.
                    writer.WriteProperty(propReader);
                }
            }
        }

        /// <summary>
        /// Returns the value of the InternetCPID property from the message's MAPI attributes, or 0
        /// when there is none. If the property appears more than once the last value wins.
        /// Encoding.GetEncoding throws for a code page the platform does not support, so such a
        /// value ends the method with an exception instead of being returned.
        /// </summary>
        private int GetInternetCPID(MemoryStream stRaw)
        {
            int iRet = 0;
            TnefReader reader1 = new TnefReader(stRaw);



            // Every attribute is scanned, attachment-level ones included.
            while (reader1.ReadNextAttribute())
            {
                if (reader1.AttributeTag == TnefAttributeTag.MapiProperties)
                {
                    TnefPropertyReader propReader = reader1.PropertyReader;
                    while (propReader.ReadNextProperty())
                    {
                        if (propReader.PropertyTag.Id == TnefPropertyId.InternetCPID)
                        {
                            // The code page is stored as a long property and narrowed to int here.
                            int iInter = (int)propReader.ReadValueAsInt64();
                            Encoding encSet = Encoding.GetEncoding(iInter);
                            iRet = iInter;
                        }
                    }
                }
            }
            // The reader is closed after the scan, so callers wrap a fresh stream over the same
            // bytes for the next read.
            reader1.Close();
            return iRet;
        }

        /// <summary>
        /// Rewrites the TNEF part so its message properties gain an HTML body built from the plain
        /// text, via ConvertPlainMAPIProperty, then re-applies the part's transfer encoding into
        /// RawData. Returns false, leaving RawData untouched, if the part cannot be decoded or the
        /// conversion finds no usable body; tTest is not read.
        /// </summary>
        public bool WriteTNEFBodyToHTML(MimeParts objTemp, PARSE_FORMAT tTest)
        {
            log.Debug("WriteRawTNEFData:Start");
            MemoryStream msOut = new MemoryStream();
            TnefReader reader;
            bool bRet = false;

            // Undoes the part's Content-Transfer-Encoding so the TNEF reader sees raw TNEF bytes.
            byte[] bTest = GetDecodedTNEFDATA(objTemp);
            if (bTest==null)
            {
                log.Fatal("GetTNEFData:Failed to get decoded RAWDATA");
                return false;
            }
            int iCodePage;

            MemoryStream stTest = new MemoryStream(bTest);

            // The code page is read in a separate pass because the rewriting pass below needs it
            // before it meets the property.
            iCodePage = GetInternetCPID(stTest);

            // A new stream over the same bytes is needed because GetInternetCPID consumed the
            // first one.
            reader = new TnefReader(new MemoryStream(bTest));

            // The writer reuses the reader's attachment key so the rebuilt stream carries the same
            // key as the original.
            TnefWriter writer = new TnefWriter(msOut, reader.AttachmentKey);
            while (reader.ReadNextAttribute())
            {
                log.Debug("WriteRawTNEFData:Got Attribute:" + reader.AttributeTag.ToString());
                if (reader.AttributeTag == TnefAttributeTag.MapiProperties)
                {
                     // Only the message-level MAPI properties are rewritten; every other attribute
                     // is copied unchanged below.
                     bRet = ConvertPlainMAPIProperty(reader, writer, iCodePage);
                    if (!bRet)
                    {
                        log.Warn("WriteRawTNEFData:Failed to convert plain to HTML in MAPI");
                        return false;
                    }
                }
                else
                {
                    writer.WriteAttribute(reader);
                }
            }

            // The writer must be closed before msOut is read, so the stream is complete.
            writer.Close();

            reader.Close();

            string strHeader = objTemp.Header;
            log.Debug("WriteRawTNEFData:getting details from:" + strHeader);

            // The transfer encoding is looked up in the part header only.
            string strEncoding = StringTools.GetNamedParam("Content-Transfer-Encoding: ", strHeader);
            byte[] bFinal = EncodeByteArray(msOut.ToArray(), strEncoding);
            if (bFinal == null)
            {
                log.Fatal("WriteRawTNEFData:Failed to write encoded RAW:" + strHeader);
            }
            else
            {
                // RawData now holds the re-encoded TNEF; the header is not changed.
                objTemp.RawData = bFinal;
            }
            log.Debug("WriteRawTNEFData:End");
            // The result is that of the last MapiProperties attribute, so a stream without one is
            // rewritten but reported as false.
            return bRet;
        }



        /// <summary>
        /// Adds a BodyHtml property built from the plain body and forces the code page to 65001
        /// (UTF-8), which is what the new HTML bytes are encoded in. The original Body property is
        /// also kept; a compressed RTF is replaced by the HTML made from it, or dropped when it
        /// follows a Body property.
        /// </summary>
        private bool ConvertPlainMAPIProperty(TnefReader reader,
                                                TnefWriter writer,
                                                int iCodePage
            )
        {
            // bRet turns true once any BodyHtml property has been written.
            bool bRet = false;
            int iNumRet = 0;

            writer.StartAttribute(TnefAttributeTag.MapiProperties, TnefAttributeLevel.Message);

            TnefPropertyReader propReader = reader.PropertyReader;
            bool bWrittenAlready = false;
            // Set when a Body property is seen, so an RtfCompressed property that comes after the
            // Body is dropped instead of being turned into a second HTML body.
            bool bComp = false;
            while (propReader.ReadNextProperty())
            {
                bWrittenAlready = false;
                switch (propReader.PropertyTag.Id)
                {
                    // An RtfCompressed property is never copied through: it is replaced by an HTML
                    // body or, after a Body, dropped.
                    case TnefPropertyId.RtfCompressed:
                        log.Debug("ConvertPlainMAPIPropertya:BodyCompressed RTF");
                        // Marking it written without writing anything is what drops the property.
                        if (bComp)
                        {
                            bWrittenAlready = true;
                            break;
                        }

                        PARSE_FORMAT eFormat = PARSE_FORMAT.FORMAT_PLAINTEXT;
                        log.Debug("GetTNEFData:Write Plain DATA");
                        Stream st1 = propReader.GetRawValueReadStream();
                        MemoryStream st2 = new MemoryStream();
                        EmailTools.CopyStream(st1, st2);
                        st2.Seek(0, SeekOrigin.Begin);

                        // Returns text only when the compressed RTF was itself made from plain
                        // text; RTF that wraps HTML or native RTF gives null.
                        MemoryStream ms = GetTNEFCompressedData(st2, eFormat);
                        // Returning in the middle leaves the writer with a half-written attribute;
                        // WriteTNEFBodyToHTML then returns without using the output.
                        if (ms == null)
                        {
                            log.Warn("WConvertPlainMAPIProperty: Faile dto get the Plain Text from MAPI");
                            return false;
                        }
                        ms.Seek(0, SeekOrigin.Begin);
                        string strTemp = new StreamReader(ms).ReadToEnd();

                        // Escapes HTML characters, links URLs and turns line breaks into <br>
                        // before the text is wrapped in a font tag.
                        RewriteTextToHTML(ref strTemp);
                        string strFinal = "<font size=2 face=\"sans-serif\">";
                        strFinal += strTemp;
                        strFinal += "</font>";

                        TnefPropertyTag t3 = new TnefPropertyTag(TnefPropertyId.BodyHtml, TnefPropertyType.Binary);
                        writer.StartProperty(t3);
                        writer.StartPropertyValue();
                        Encoding encSet = Encoding.GetEncoding(iCodePage);
                        // The HTML bytes are UTF-8, which is why the InternetCPID case forces code
                        // page 65001.
                        MemoryStream ms1 = new MemoryStream(Encoding.UTF8.GetBytes(strFinal));
                        writer.WritePropertyValue(ms1);
                        st1.Close();
                        bWrittenAlready = true;
                        bRet = true;
                        break;
                    case TnefPropertyId.InternetCPID:
                        // 65001 is the Windows code page number for UTF-8, matching the encoding
                        // of the BodyHtml bytes written by this method.
                        int iTamperCP = 65001;
                        int iInter = (int)propReader.ReadValueAsInt64();

                        if (iInter != iTamperCP)
                        {
                            log.Debug("GetTNEFData:updating codepage");
                        }

                        // The old value is read only so it can be compared; the new value is
                        // always 65001.
                        writer.WriteProperty(propReader.PropertyTag, iTamperCP);
                        bWrittenAlready = true;
                        break;
                    case TnefPropertyId.Body:
                        // Marks that a plain Body exists so a later RtfCompressed property is
                        // dropped rather than converted again.
                        bComp = true;
                        log.Debug("GetTNEFData:Write Compress DATABODY");
                        log.Debug("GetTNEFData:Write Plain DATA");
                        Stream st11 = propReader.GetRawValueReadStream();
                        MemoryStream st21 = new MemoryStream();
                        EmailTools.CopyStream(st11, st21);
                        byte[] b31 = EmailTools.ByteArrayFromStream(st21);
                        // A Unicode-typed Body is UTF-16, a String8 Body is in the TNEF code page.
                        // The plain text is kept as the Body and written in the new code page.
                        string strTemp1 = propReader.PropertyTag.TnefType == TnefPropertyType.Unicode ? Encoding.Unicode.GetString(b31) : Encoding.GetEncoding(iCodePage).GetString(b31);
                        // The Body is written back as a string so the writer stores it again in
                        // the property's own string type.
                        writer.WriteProperty(propReader.PropertyTag, strTemp1);

                        RewriteTextToHTML(ref strTemp1);
                        string strFinal1 = "<font size=2 face=\"sans-serif\">";
                        strFinal1 += strTemp1;
                        strFinal1 += "</font>";
                        TnefPropertyTag t31 = new TnefPropertyTag(TnefPropertyId.BodyHtml, TnefPropertyType.Binary);

                        // A Body always yields a new BodyHtml as well; with a preceding
                        // RtfCompressed property there is already one, and this writes a second.
                        writer.StartProperty(t31);
                        writer.StartPropertyValue();
                        MemoryStream ms11 = new MemoryStream(Encoding.UTF8.GetBytes(strFinal1));
                        writer.WritePropertyValue(ms11);
                        st11.Close();
                        bWrittenAlready = true;
                        bRet = true;
                        break;
                }//switch

                // iNumRet is counted but not read.
                iNumRet++;
                if (!bWrittenAlready)
                {
                    writer.WriteProperty(propReader);
                }
            }
            return bRet;
        }

        /// <summary>
        /// Merges new body text back into the TNEF part. GetConvertTNefData encodes the text in the
        /// TNEF code page, or UTF-8 if it does not fit; the property to replace is chosen from
        /// eFormat and tnefFormat; every message-level MAPI attribute goes through
        /// HandleMAPIProperty. The result is re-encoded with the part's transfer encoding into
        /// RawData. Run GetTNEFData first so m_strTNefCharset holds the message code page.
        /// </summary>
        public bool WriteRawTNEFData(MimeParts objTemp, string strNewData, int iNumber, PARSE_FORMAT eFormat, TNEF_FORMAT tnefFormat)
        {
            log.Debug("WriteRawTNEFData:Start");
            MemoryStream msOut = new MemoryStream();
            TnefReader reader;
            bool bRet = false;

            // Reading always starts from the current RawData, so each call builds on any earlier
            // rewrite of the same part.
            byte[] bTest = GetDecodedTNEFDATA(objTemp);
            if (bTest == null)
            {
                log.Fatal("GetTNEFData:Failed to get decoded RAWDATA");
                return false;
            }

            reader = new TnefReader(new MemoryStream(bTest));

            byte[] bRetDataTnef = new byte[0];
            int iCodePage = 0;
            TnefPropertyId tFormat;
            log.Debug("WriteRawTNEFData:Getting byte data");
            // Fails when the text fits neither the TNEF charset nor UTF-8; that also leaves the
            // error state set.
            if (GetConvertTNefData(ref bRetDataTnef, ref iCodePage, strNewData))
            {
                log.Debug("WriteRawTNEFData:Got bytedata");
            }
            else
            {
                log.Debug("WriteRawTNEFData:Got bytedata failed");
                return false;
            }
            // The writer is created before the format check, so the unsupported-format return
            // below leaves it open and RawData unchanged.
            TnefWriter writer = new TnefWriter(msOut, reader.AttachmentKey);
            // Compressed RTF holds both HTML and plain text, so both formats map to RtfCompressed
            // there; otherwise BodyHtml or Body is replaced.
            switch (eFormat)
            {
                case PARSE_FORMAT.FORMAT_HTML:
                    if (tnefFormat == TNEF_FORMAT.TNEF_FORMAT_RTFCOMPRESSED)
                    {
                        log.Debug("GetTNEFData:Start HTML DATA - RTFCompress");
                        tFormat = TnefPropertyId.RtfCompressed;
                    }
                    else
                    {
                        log.Debug("GetTNEFData:Start HTML DATA");
                        tFormat = TnefPropertyId.BodyHtml;
                    }
                    break;
                case PARSE_FORMAT.FORMAT_PLAINTEXT:
                    if (tnefFormat == TNEF_FORMAT.TNEF_FORMAT_RTFCOMPRESSED)
                    {
                        log.Debug("GetTNEFData:Start Plain DATA - RTFCompress");
                        tFormat = TnefPropertyId.RtfCompressed;
                    }
                    else
                    {
                        log.Debug("GetTNEFData:Start Plain DATA");
                        tFormat = TnefPropertyId.Body;
                    }
                    break;
                default:
                    log.Debug("GetTNEFData:unsupported type");
                    return false;
            }
            // All attributes are walked, attachments included, so attachments are copied through
            // unchanged.
            while (reader.ReadNextAttribute())
            {
                log.Debug("WriteRawTNEFData:Got Attribute:" + reader.AttributeTag.ToString());
                if (reader.AttributeTag == TnefAttributeTag.MapiProperties)
                {
                    // A stream with several message-level MAPI attributes passes each of them
                    // through and keeps the result of the last one.
                    bRet = HandleMAPIProperty(ref bRetDataTnef, reader, writer, iNumber, eFormat, tnefFormat, tFormat, iCodePage);
                }
                else
                {
                    writer.WriteAttribute(reader);
                }
            }

            writer.Close();

            reader.Close();

            string strHeader = objTemp.Header;
            log.Debug("WriteRawTNEFData:getting details from:" + strHeader);

            string strEncoding = StringTools.GetNamedParam("Content-Transfer-Encoding: ", strHeader);
            // Re-encodes the rebuilt TNEF with base64 if the part header asks for it; other
            // encodings leave the bytes as they are.
            byte[] bFinal = EncodeByteArray(msOut.ToArray(), strEncoding);
            if (bFinal == null)
            {
                log.Fatal("WriteRawTNEFData:Failed to write encoded RAW:" + strHeader);
            }
            else
            {
                objTemp.RawData = bFinal;
            }

            log.Debug("WriteRawTNEFData:End");
            // True only if HandleMAPIProperty found the wanted occurrence of the target property.
            return bRet;
        }


        /// <summary>
        /// Appends the signature image as a new attachment at the end of the TNEF stream, after
        /// copying every existing attribute, then re-encodes RawData and registers the image with
        /// the sent item. Same attachment as AddImageToTNEF with a different set and order of MAPI
        /// properties; AddTNefSignature calls AddImageToTNEF.
        /// </summary>
        public bool AddImageToTNEFNEW(MimeParts objTemp, SignatureImage objImage)
        {
            byte[] bTest = GetDecodedTNEFDATA(objTemp);
            if (bTest == null)
            {
                log.Fatal("AddImageToTNEF:Failed to get decoded RAWDATA");
                return false;
            }
            MemoryStream ms1 = new MemoryStream(bTest);
            ms1.Seek(0, SeekOrigin.Begin);

            TnefReader reader = new TnefReader(ms1);
            MemoryStream msOut = new MemoryStream();

            TnefWriter writer = new TnefWriter(msOut, reader.AttachmentKey);
            DateTime dt = System.DateTime.Now;
            // Counts existing attachments by their AttachTitle attribute so the new image gets a
            // name distinct from earlier added images.
            int iCount = 0;
            // Every attribute is copied before anything is added, so the new attachment follows
            // all existing ones.
            while (reader.ReadNextAttribute())
            {
                if (reader.AttributeLevel == TnefAttributeLevel.Attachment && reader.AttributeTag == TnefAttributeTag.AttachTitle)
                {
                    iCount++;
                }
                writer.WriteAttribute(reader);
            }


            // For example, with two attachments already present the name is "IMG2" followed by the
            // image's TNEFFullImageName.
            string strImageName = "IMG" + iCount.ToString() + objImage.TNEFFullImageName;

            // In TNEF each attachment starts with an AttachRenderData attribute, so this opens the
            // new attachment; the attributes that follow belong to it.
            writer.StartAttribute(TnefAttributeTag.AttachRenderData, TnefAttributeLevel.Attachment);

            TnefPropertyTag atRenderPosition = new TnefPropertyTag(TnefPropertyId.RenderingPosition, TnefPropertyType.Long);
            writer.StartProperty(atRenderPosition);
            writer.StartPropertyValue();
            writer.WritePropertyValue(-1);


            TnefPropertyTag metnum = new TnefPropertyTag(TnefPropertyId.AttachMethod, TnefPropertyType.Long);
            writer.StartProperty(metnum);
            writer.StartPropertyValue();
            writer.WritePropertyValue(1);

            // AttachTitle carries the 8-bit file name; the Unicode names are written again as MAPI
            // properties in the final attribute.
            writer.StartAttribute(TnefAttributeTag.AttachTitle, TnefAttributeLevel.Attachment);

            TnefPropertyTag atTitle = new TnefPropertyTag(TnefPropertyId.AttachFilename, TnefPropertyType.String8);
            writer.StartProperty(atTitle);
            writer.StartPropertyValue();
            writer.WritePropertyValue(strImageName);

            // The image bytes themselves go into AttachData as binary.
            writer.StartAttribute(TnefAttributeTag.AttachData, TnefAttributeLevel.Attachment);
            TnefPropertyTag atAttachData = new TnefPropertyTag(TnefPropertyId.AttachData, TnefPropertyType.Binary);
            writer.StartProperty(atAttachData);
            writer.StartPropertyValue();
            writer.WritePropertyValue(objImage.RawData);

            // The Attachment attribute holds the MAPI properties of the new attachment; every
            // StartProperty up to Close adds to it.
            writer.StartAttribute(TnefAttributeTag.Attachment, TnefAttributeLevel.Attachment);
            TnefPropertyTag atAttachFlags = new TnefPropertyTag(TnefPropertyId.AttachFlags, TnefPropertyType.Long);
            writer.StartProperty(atAttachFlags);
            writer.StartPropertyValue();
            writer.WritePropertyValue(4);


            TnefPropertyTag atAttachMethod = new TnefPropertyTag(TnefPropertyId.AttachMethod, TnefPropertyType.Long);
            writer.StartProperty(atAttachMethod);
            writer.StartPropertyValue();
            writer.WritePropertyValue(1);

            // Properties named by a bare numeric id are written with fixed values exactly as given
            // here.
            TnefPropertyTag atValue2 = new TnefPropertyTag((TnefPropertyId)32765, TnefPropertyType.Long);
            writer.StartProperty(atValue2);
            writer.StartPropertyValue();
            writer.WritePropertyValue(8);

            TnefPropertyTag atOvernode = new TnefPropertyTag((TnefPropertyId)32766, TnefPropertyType.Boolean);
            writer.StartProperty(atOvernode);
            writer.StartPropertyValue();
            writer.WritePropertyValue(true);

            TnefPropertyTag atAttachCharset = new TnefPropertyTag((TnefPropertyId)32762, TnefPropertyType.Long);
            writer.StartProperty(atAttachCharset);
            writer.StartPropertyValue();
            writer.WritePropertyValue(0);

            TnefPropertyTag atAttachExtension = new TnefPropertyTag(TnefPropertyId.AttachExtension, TnefPropertyType.Unicode);
            writer.StartProperty(atAttachExtension);
            writer.StartPropertyValue();
            writer.WritePropertyValue(objImage.Extention);

            TnefPropertyTag atAttachFilename = new TnefPropertyTag(TnefPropertyId.AttachFilename, TnefPropertyType.Unicode);
            writer.StartProperty(atAttachFilename);
            writer.StartPropertyValue();
            writer.WritePropertyValue(strImageName);

            TnefPropertyTag atAttachLongFilename = new TnefPropertyTag(TnefPropertyId.AttachLongFilename, TnefPropertyType.Unicode);
            writer.StartProperty(atAttachLongFilename);
            writer.StartPropertyValue();
            writer.WritePropertyValue(strImageName);

            TnefPropertyTag atHidden = new TnefPropertyTag((TnefPropertyId)32767, TnefPropertyType.Boolean);
            writer.StartProperty(atHidden);
            writer.StartPropertyValue();
            writer.WritePropertyValue(false);

            TnefPropertyTag atAttachCreationTime = new TnefPropertyTag(TnefPropertyId.CreationTime, TnefPropertyType.SysTime);
            writer.StartProperty(atAttachCreationTime);
            writer.StartPropertyValue();
            writer.WritePropertyValue(dt);

            TnefPropertyTag atDisplayName = new TnefPropertyTag(TnefPropertyId.DisplayName, TnefPropertyType.Unicode);
            writer.StartProperty(atDisplayName);
            writer.StartPropertyValue();
            writer.WritePropertyValue(strImageName);

            TnefPropertyTag atAttachModifyDate = new TnefPropertyTag(TnefPropertyId.LastModificationTime, TnefPropertyType.SysTime);
            writer.StartProperty(atAttachModifyDate);
            writer.StartPropertyValue();
            writer.WritePropertyValue(dt);

            TnefPropertyTag atAttachContentId = new TnefPropertyTag(TnefPropertyId.AttachContentId, TnefPropertyType.Unicode);
            writer.StartProperty(atAttachContentId);
            writer.StartPropertyValue();
            writer.WritePropertyValue(objImage.ContentID);

            TnefPropertyTag atAttachMimeTag = new TnefPropertyTag(TnefPropertyId.AttachMimeTag, TnefPropertyType.Unicode);
            writer.StartProperty(atAttachMimeTag);
            writer.StartPropertyValue();
            writer.WritePropertyValue(objImage.MimeTag);

            TnefPropertyTag atfRenderingPosition1 = new TnefPropertyTag(TnefPropertyId.RenderingPosition, TnefPropertyType.Long);
            writer.StartProperty(atfRenderingPosition1);
            writer.StartPropertyValue();
            writer.WritePropertyValue(-1);

            TnefPropertyTag at12 = new TnefPropertyTag(TnefPropertyId.AttachMimeTag, TnefPropertyType.Unicode);
            writer.StartProperty(at12);
            writer.StartPropertyValue();
            writer.WritePropertyValue("EnUs");

            // Closing the writer completes the attachment, so msOut holds the whole new stream.
            writer.Close();

            reader.Close();

            string strHeader = objTemp.Header;
            log.Debug("AddImageToTNEF:getting details from:" + strHeader);

            string strEncoding = StringTools.GetNamedParam("Content-Transfer-Encoding: ", strHeader);
            byte[] bFinal = EncodeByteArray(msOut.ToArray(), strEncoding);
            if (bFinal == null)
            {
                log.Fatal("AddImageToTNEF:Failed to write encoded RAW:" + strHeader);
                return false;
            }
            objTemp.RawData = bFinal;
            // The sent item gets the image only after RawData has been replaced.
            m_objSentItem.AddImageToSentCache(objImage);
            return true;

        }

        /// <summary>
        /// Appends the signature image as a new TNEF attachment, the version AddTNefSignature uses.
        /// Existing attributes are copied, the new attachment is written as render data, title,
        /// data and MAPI properties in that order, and RawData is replaced with the re-encoded
        /// result. Returns false without changing anything if the part cannot be decoded.
        /// </summary>
        public bool AddImageToTNEF(MimeParts objTemp, SignatureImage objImage)
        {

            byte[] bTest = GetDecodedTNEFDATA(objTemp);
            if (bTest == null)
            {
                log.Fatal("AddImageToTNEF:Failed to get decoded RAWDATA");
                return false;
            }
            MemoryStream ms1 = new MemoryStream(bTest);
            ms1.Seek(0, SeekOrigin.Begin);

            TnefReader reader = new TnefReader(ms1);
            MemoryStream msOut = new MemoryStream();

            TnefWriter writer = new TnefWriter(msOut, reader.AttachmentKey);
            DateTime dt = System.DateTime.Now;
            int iCount = 0;
            // Each call reads the current RawData, so images added one after another each see the
            // attachments added before them, and the counter keeps growing.
            while (reader.ReadNextAttribute())
            {
                if (reader.AttributeLevel == TnefAttributeLevel.Attachment && reader.AttributeTag == TnefAttributeTag.AttachTitle)
                {
                    iCount++;
                }
                writer.WriteAttribute(reader);
            }


            // The name is used for the title, display name and both file-name properties, and the
            // content id comes from the image so the HTML body's cid: reference can find it.
            string strImageName = "IMG" + iCount.ToString() + objImage.TNEFFullImageName;

            // AttachRenderData is the attribute that starts a new attachment in TNEF, so it must
            // come before the title and data.
            writer.StartAttribute(TnefAttributeTag.AttachRenderData, TnefAttributeLevel.Attachment);

            TnefPropertyTag aaRenderPosition = new TnefPropertyTag(TnefPropertyId.RenderingPosition, TnefPropertyType.Long);
            writer.StartProperty(aaRenderPosition);
            writer.StartPropertyValue();
            writer.WritePropertyValue(-1);


            TnefPropertyTag metnum = new TnefPropertyTag(TnefPropertyId.AttachMethod, TnefPropertyType.Long);
            writer.StartProperty(metnum);
            writer.StartPropertyValue();
            writer.WritePropertyValue(1);

            writer.StartAttribute(TnefAttributeTag.AttachTitle, TnefAttributeLevel.Attachment);

            TnefPropertyTag atFileName = new TnefPropertyTag(TnefPropertyId.AttachFilename, TnefPropertyType.String8);
            writer.StartProperty(atFileName);
            writer.StartPropertyValue();
            writer.WritePropertyValue(strImageName);

            writer.StartAttribute(TnefAttributeTag.AttachData, TnefAttributeLevel.Attachment);

            TnefPropertyTag atData = new TnefPropertyTag(TnefPropertyId.AttachData, TnefPropertyType.Binary);
            writer.StartProperty(atData);
            writer.StartPropertyValue();
            writer.WritePropertyValue(objImage.RawData);

            // All MAPI properties of the attachment go into this one attribute; each StartProperty
            // call adds another property to it.
            writer.StartAttribute(TnefAttributeTag.Attachment, TnefAttributeLevel.Attachment);

            TnefPropertyTag atDisplayName = new TnefPropertyTag(TnefPropertyId.DisplayName, TnefPropertyType.Unicode);
            writer.StartProperty(atDisplayName);
            writer.StartPropertyValue();
            writer.WritePropertyValue(strImageName);

            TnefPropertyTag atAttachCreationTime = new TnefPropertyTag(TnefPropertyId.CreationTime, TnefPropertyType.SysTime);
            writer.StartProperty(atAttachCreationTime);
            writer.StartPropertyValue();
            writer.WritePropertyValue(dt);

            TnefPropertyTag atAttachModifyDate = new TnefPropertyTag(TnefPropertyId.LastModificationTime, TnefPropertyType.SysTime);
            writer.StartProperty(atAttachModifyDate);
            writer.StartPropertyValue();
            writer.WritePropertyValue(dt);

            TnefPropertyTag atAttachExtension = new TnefPropertyTag(TnefPropertyId.AttachExtension, TnefPropertyType.Unicode);
            writer.StartProperty(atAttachExtension);
            writer.StartPropertyValue();
            writer.WritePropertyValue(objImage.Extention);

            TnefPropertyTag atAttachFilename = new TnefPropertyTag(TnefPropertyId.AttachFilename, TnefPropertyType.Unicode);
            writer.StartProperty(atAttachFilename);
            writer.StartPropertyValue();
            writer.WritePropertyValue(strImageName);

            TnefPropertyTag atAttachMethod = new TnefPropertyTag(TnefPropertyId.AttachMethod, TnefPropertyType.Long);
            writer.StartProperty(atAttachMethod);
            writer.StartPropertyValue();
            writer.WritePropertyValue(1);

            TnefPropertyTag atAttachLongFilename = new TnefPropertyTag(TnefPropertyId.AttachLongFilename, TnefPropertyType.Unicode);
            writer.StartProperty(atAttachLongFilename);
            writer.StartPropertyValue();
            writer.WritePropertyValue(strImageName);

            TnefPropertyTag atfRenderingPosition1 = new TnefPropertyTag(TnefPropertyId.RenderingPosition, TnefPropertyType.Long);
            writer.StartProperty(atfRenderingPosition1);
            writer.StartPropertyValue();
            writer.WritePropertyValue(-1);

            TnefPropertyTag atAttachMimeTag = new TnefPropertyTag(TnefPropertyId.AttachMimeTag, TnefPropertyType.Unicode);
            writer.StartProperty(atAttachMimeTag);
            writer.StartPropertyValue();
            writer.WritePropertyValue(objImage.MimeTag);

            TnefPropertyTag atAttachContentId = new TnefPropertyTag(TnefPropertyId.AttachContentId, TnefPropertyType.Unicode);
            writer.StartProperty(atAttachContentId);
            writer.StartPropertyValue();
            writer.WritePropertyValue(objImage.ContentID);

            TnefPropertyTag atAttachFlags = new TnefPropertyTag(TnefPropertyId.AttachFlags, TnefPropertyType.Long);
            writer.StartProperty(atAttachFlags);
            writer.StartPropertyValue();
            writer.WritePropertyValue(4);

            TnefPropertyTag atValue2 = new TnefPropertyTag((TnefPropertyId)32765, TnefPropertyType.Long);
            writer.StartProperty(atValue2);
            writer.StartPropertyValue();
            writer.WritePropertyValue(8);

            TnefPropertyTag atOvernode = new TnefPropertyTag((TnefPropertyId)32766, TnefPropertyType.Boolean);
            writer.StartProperty(atOvernode);
            writer.StartPropertyValue();
            writer.WritePropertyValue(true);

            // Closing completes the stream before msOut is read; the reader is closed afterwards
            // because the copy loop has finished with it.
            writer.Close();

            reader.Close();

            string strHeader = objTemp.Header;
            log.Debug("AddImageToTNEF:getting details from:" + strHeader);

            string strEncoding = StringTools.GetNamedParam("Content-Transfer-Encoding: ", strHeader);
            byte[] bFinal = EncodeByteArray(msOut.ToArray(), strEncoding);
            if (bFinal == null)
            {
                log.Fatal("AddImageToTNEF:Failed to write encoded RAW:" + strHeader);
                return false;
            }
            objTemp.RawData = bFinal;
            // The image goes to the sent item only when the part was rewritten.
            m_objSentItem.AddImageToSentCache(objImage);
            return true;

        }
        #endregion
        #region Functions\Methods
        #region Functions - RAW DATA->conv->RAWTEXT





        /// <summary>
        /// Encodes new TNEF body text in m_strTNefCharset with a strict check. If the charset is
        /// unknown or cannot hold the text, m_strTNefCharset is switched to "UTF-8" for the rest of
        /// this instance and the text is encoded again. iCodePage gets the code page of the charset
        /// used, for example 1252 for "windows-1252" or 65001 for "UTF-8". Returns false, with the
        /// error state set, only if UTF-8 fails too.
        /// </summary>
        public bool GetConvertTNefData(ref byte[] bRetDataTnef, ref int iCodePage, string strDataIn)
        {
            bool bRet = false;
            log.Debug("GetConvertTNefData:Start");
            // An empty transfer encoding makes ConvertToCharset return plain charset bytes.
            bRetDataTnef = ConvertToCharset(strDataIn, this.m_strTNefCharset, "", true);

            if (bRetDataTnef == null)
            {
                // The switch persists, so later writes into the same TNEF part use UTF-8 as well
                // and stay consistent with the code page written into InternetCPID.
                this.m_strTNefCharset = "UTF-8";

                bRetDataTnef = ConvertToCharset(strDataIn, this.m_strTNefCharset, "", true);

                if (bRetDataTnef == null)
                {
                    m_bErrorState = true;
                }
                else
                {
                    Encoding encSet = Encoding.GetEncoding(this.m_strTNefCharset);
                    // The code page goes to HandleMAPIProperty, which writes it as the new
                    // InternetCPID.
                    iCodePage = encSet.CodePage;
                    log.Debug("GetConvertTNefData:Got data with new UTF8");
                    bRet = true;
                }
            }
            else
            {
                Encoding encSet = Encoding.GetEncoding(this.m_strTNefCharset);
                iCodePage = encSet.CodePage;
                log.Debug("GetConvertTNefData:GetData with charset:" + this.m_strTNefCharset);
                bRet = true;
            }
            log.Debug("GetConvertTNefData:End");
            return bRet;
        }




        /// <summary>
        /// Writes new body text into a MIME part using the part's own charset and transfer
        /// encoding. If the text does not fit that charset, it falls back to UTF-8 with base64 and
        /// edits the part header to match. A transfer encoding taken from the message headers is
        /// moved into the part header when needed. Returns false, with the error state set, only if
        /// UTF-8 encoding fails as well.
        /// </summary>
        public bool WriteRawData(MimeParts objTemp, string strNewData, ref EmailHeaders pEmailHeaders)
        {
            string strHeader;
            string strCharset, strEncoding;
            log.Debug("WriteRawData:Start");
            strHeader = objTemp.Header;
            log.Debug("WriteRawData:getting details from:" + strHeader);
            string strConvertCharset = "UTF-8";
            string strConvertEncoding = "base64";
            bool bHeaderAdded = false;
            bool bEncodingHeaderAdded = false;
            strCharset = StringTools.GetNamedParam("charset=", strHeader);
            // The part header is searched first; a part without its own Content-Transfer-Encoding
            // inherits the message-level one.
            strEncoding = StringTools.GetNamedParam("Content-Transfer-Encoding: ", strHeader);
            // bHeaderAdded records that the encoding came from the message headers, which decides
            // below whether that header must move into the part.
            if (strEncoding == "")
            {

                strEncoding = StringTools.GetHeaderWithCheckEmptyReply(ref pEmailHeaders, "Content-Transfer-Encoding");
                bHeaderAdded = true;
            }
            // Checked encoding makes text that the original charset cannot hold fail here instead
            // of being written with '?' in its place.
            byte[] bFinal = ConvertToCharset(strNewData, strCharset, strEncoding, true);
            // Null means the charset is unknown, the text does not fit it, or 7bit was asked for
            // with non-ASCII text.
            if (bFinal == null)
            {
                log.Debug("WriteRawData:COnvert To Charset return null dataset - trying UTF8 and base64");
                bFinal = ConvertToCharset(strNewData, strConvertCharset, strConvertEncoding, false);
                if (bFinal == null)
                {
                    m_bErrorState = true;
                    log.Debug("WriteRawData:End-false - COnvert To Charset return null dataset");
                    return false;
                }
                else
                {
                    log.Debug("WriteRawData:Got BASE64 and UTF8");
                    // Replace changes every occurrence of the old charset text anywhere in the
                    // header, for example each "iso-8859-1" becomes "UTF-8".
                    if (strCharset.Length > 0)
                    {
                        log.Debug("WriteRawData:Replacing chatset");
                        strHeader = strHeader.Replace(strCharset, strConvertCharset);
                    }
                    else
                    {
                        log.Debug("WriteRawData:Setting charset");
                        // The parameter goes at the end of the Content-Type header, after any
                        // folded continuation lines.
                        int iEnd = strHeader.IndexOf("\r\n", strHeader.IndexOf("Content-Type:", StringComparison.OrdinalIgnoreCase));
                        // Steps past folded continuation lines, those whose next line starts with
                        // a space or tab, so the parameter lands at the end of the whole
                        // Content-Type value. With "Content-Type:
                        // text/html;\r\n\tformat=flowed\r\n" the first CRLF is followed by a tab,
                        // so the insert goes before the second CRLF, giving "format=flowed;
                        // charset=UTF-8".
                        while (iEnd != -1 && iEnd + 2 < strHeader.Length && (strHeader[iEnd + 2] == ' ' || strHeader[iEnd + 2] == '\t'))
                        {
                            iEnd = strHeader.IndexOf("\r\n", iEnd + 2);
                        }
                        // With no CRLF after Content-Type the header ends there, and the parameter
                        // is appended at the end.
                        strHeader = strHeader.Insert(iEnd == -1 ? strHeader.Length : iEnd, "; charset=" + strConvertCharset);
                    }

                    // After the fallback the body is base64 whatever the old encoding was, so the
                    // header must now say base64.
                    if (strEncoding.Length > 0)
                    {
                        // When the encoding came from the message headers, the part gets its own
                        // base64 line and the message-level header is removed, so the two cannot
                        // disagree.
                        if (bHeaderAdded)
                        {
                            if (!strHeader.EndsWith("\r\n"))
                            {
                                strHeader += "\r\n";
                            }
                            // Adds a CRLF first if needed so the new line does not join the last
                            // header line.
                            strHeader = strHeader + "Content-Transfer-Encoding: " + strConvertEncoding + "\r\n";
                            if (pEmailHeaders.ContainsKey("Content-Transfer-Encoding"))
                            {
                                pEmailHeaders.RawHeaders.Remove("Content-Transfer-Encoding");
                            }
                            bEncodingHeaderAdded = true;
                        }
                        else
                        {
                            // The old encoding text is replaced wherever it appears in the header.
                            log.Debug("WriteRawData:Replacing encoding");
                            strHeader = strHeader.Replace(strEncoding, strConvertEncoding);
                        }
                    }
                    else
                    {
                        log.Debug("WriteRawData:Setting encoding");
                        if (!strHeader.EndsWith("\r\n"))
                        {
                            strHeader += "\r\n";
                        }
                        strHeader = strHeader + "Content-Transfer-Encoding: " + strConvertEncoding + "\r\n";
                        bEncodingHeaderAdded = true;
                    }

                    log.Debug("WriteRawData:New Header:" + strHeader);
                    objTemp.Header = strHeader;
                }
            }
            else
            {
                log.Debug("WriteRawData:Got converted data:" + strCharset + ":" + strEncoding);
            }
            // This runs when the original charset worked but the encoding came from the message
            // headers: in a message with more than one part the inherited encoding is copied into
            // this part's header and removed from the message headers. A single-part message keeps
            // it at message level.
            if (bHeaderAdded && !bEncodingHeaderAdded)
            {
                // strHeader here is the part header as read at the start, since only the fallback
                // path edits it.
                if (objMimePart.Count > 1 && strEncoding != "")
                {

                    if (!strHeader.EndsWith("\r\n"))
                    {
                        strHeader += "\r\n";
                    }
                    strHeader = strHeader + "Content-Transfer-Encoding: " + strEncoding + "\r\n";
                    if (pEmailHeaders.ContainsKey("Content-Transfer-Encoding"))
                    {
                        pEmailHeaders.RawHeaders.Remove("Content-Transfer-Encoding");
                    }


                    objTemp.Header = strHeader;
                }
            }

            // The new bytes replace the body whether or not the header changed.
            objTemp.RawData = bFinal;
            log.Debug("WriteRawData:End");
            return true;
        }

        /// <summary>
        /// Prints every attribute's properties to the console for diagnosis: recipient tables row
        /// by row with ids only, and other attributes with their values read by type for system
        /// time, long, String8, boolean and Unicode.
        /// </summary>
        private void DumpTNEFDatax(MimeParts objTemp)
        {
            TnefReader reader = new TnefReader(new MemoryStream(objTemp.RawData));

            while (reader.ReadNextAttribute())
            {
                TnefPropertyReader propReader = reader.PropertyReader;

                // Recipient tables hold rows of properties, so they need ReadNextRow before
                // ReadNextProperty.
                if (reader.AttributeTag == TnefAttributeTag.RecipientTable)
                {
                    while (propReader.ReadNextRow())
                    {
                        while (propReader.ReadNextProperty())
                        {
                            Console.WriteLine("RECPropertyTag: " + propReader.PropertyTag.Id.ToString());
                        }
                    }
                }
                else
                {
                    while (propReader.ReadNextProperty())
                    {
                        string strT3 = reader.AttributeLevel.ToString() + ":" + reader.AttributeTag.ToString() + ":PROP:";
                        if (propReader.IsComputedProperty)
                        {
                            strT3 += "Computed:";
                        }
                        strT3 += propReader.PropertyTag.Id.ToString() + ":" + propReader.PropertyTag.TnefType.ToString() + ":";

                        // Only the listed property types have their values printed; others show
                        // just their id and type.
                        if (propReader.PropertyTag.TnefType == TnefPropertyType.SysTime)
                        {
                            strT3 += propReader.ReadValueAsDateTime().ToShortTimeString();
                        }
                        if (propReader.PropertyTag.TnefType == TnefPropertyType.Long)
                        {
                            strT3 += propReader.ReadValueAsInt64().ToString();
                        }
                        if (propReader.PropertyTag.TnefType == TnefPropertyType.String8)
                        {
                            strT3 += propReader.ReadValueAsString();
                        }
                        if (propReader.PropertyTag.TnefType == TnefPropertyType.Boolean)
                        {
                            strT3 += propReader.ReadValueAsBoolean().ToString();
                        }
                        // Unicode values are read through a StreamReader, which by default decodes
                        // UTF-8 unless a byte-order mark says otherwise.
                        if (propReader.PropertyTag.TnefType == TnefPropertyType.Unicode)
                        {
                            Stream st1 = propReader.GetRawValueReadStream();
                            string strData1 = new StreamReader(st1).ReadToEnd();
                            st1.Close();
                            strT3 += strData1;
                        }

                        Console.WriteLine(strT3);
                    }
                }
            }
            reader.Close();
        }


        /// <summary>
        /// Decompresses a compressed-RTF stream and returns its content as UTF-8 text:
        /// de-encapsulated HTML when the RTF wraps HTML and HTML is wanted, or plain text when the
        /// RTF was made from text and plain is wanted. Any other pairing, including native RTF, and
        /// an empty stream give null. The stream is read from its current position, so callers
        /// rewind it first.
        /// </summary>
        private MemoryStream GetTNEFCompressedData(Stream stIn, PARSE_FORMAT eFormat)
        {
            log.Debug("GetTNEFCompressedData-Start");
            MemoryStream msRetData = new MemoryStream();

            // Decompression happens while reading, so the rest of the method pulls decompressed
            // RTF in 4096-byte chunks.
            ConverterStream stDecompressed = new ConverterStream(stIn, new RtfCompressedToRtf(), ConverterStreamAccess.Read);

            byte[] buffer1 = new byte[4096];
            // The first chunk serves both to probe the RTF kind and as the first piece of the real
            // conversion below.
            int iRead = stDecompressed.Read(buffer1, 0, buffer1.Length);
            if (iRead != 0)
            {
                log.Debug("GetTNEFCompressedData-Read Compredded-" + iRead);
                // This conversion writes to a null sink only so that EncapsulatedHtml and
                // ConvertedFromText get set; those flags come from the RTF header, which sits at
                // the start of the first chunk.
                RtfToHtml r1 = new RtfToHtml();
                Stream cWriter1 = new ConverterStream(TextWriter.Null, r1);
                cWriter1.Write(buffer1, 0, iRead);
                cWriter1.Dispose();

                // HTML wrapped in RTF is de-encapsulated back to HTML with UTF-8 output.
                if (r1.EncapsulatedHtml && (eFormat == PARSE_FORMAT.FORMAT_HTML))
                {
                    MemoryStream msTemp1 = new MemoryStream();
                    RtfToHtml objRtfToHtml = new RtfToHtml();
                    objRtfToHtml.OutputEncoding = Encoding.UTF8;
                    objRtfToHtml.EnableHtmlDeencapsulation = true;
                    Stream stConverter = new ConverterStream(msTemp1, objRtfToHtml, ConverterStreamAccess.Write);
                    string strHtmlOut = "";

                    do
                    {
                        strHtmlOut += Encoding.Default.GetString(buffer1);

                        // The probed first chunk is written first, then the loop keeps reading
                        // until the decompressor returns 0.
                        stConverter.Write(buffer1, 0, iRead);
                        iRead = stDecompressed.Read(buffer1, 0, buffer1.Length);
                    }
                    while (iRead != 0);

                    stConverter.Flush();
                    msTemp1.Position = 0;
                    EmailTools.CopyStream(msTemp1, msRetData);
                    stConverter.Close();
                    return msRetData;
                }

                // RTF made from plain text is turned back into text, again as UTF-8 bytes.
                if (r1.ConvertedFromText && (eFormat == PARSE_FORMAT.FORMAT_PLAINTEXT))
                {
                    log.Debug("GetTNEFData:BodyCompressed RTF-From Text");
                    MemoryStream msTemp = new MemoryStream();
                    RtfToText objRtfToText = new RtfToText();
                    objRtfToText.OutputEncoding = Encoding.UTF8;

                    Stream stConverter = new ConverterStream(msTemp, objRtfToText, ConverterStreamAccess.Write);

                    do
                    {
                        stConverter.Write(buffer1, 0, iRead);
                        iRead = stDecompressed.Read(buffer1, 0, buffer1.Length);
                    }
                    while (iRead != 0);

                    stConverter.Flush();
                    msTemp.Position = 0;

                    EmailTools.CopyStream(msTemp, msRetData);
                    stConverter.Close();
                    return msRetData;
                }
                // Native RTF has no HTML or text source to recover, so it only logs here and the
                // method returns null.
                if (r1.ConvertedFromText == false && (eFormat == PARSE_FORMAT.FORMAT_HTML))
                {
                    log.Warn("GetTNEFData:BodyCompressed RTF-Native Is Unsuported at this time");

                }
            }
            else
            {
                log.Warn("GetTNEFCompressedData-Attempt to get RTF Compressed data but 0 bytes return");
            }

            log.Debug("GetTNEFCompressedData-No data founf returning null streaj=m");
            // Callers treat null as "no body of this kind in compressed RTF" and fall back to the
            // BodyHtml or Body property.
            return null;
        }
        /// <summary>
        /// Check if RTFCo9mrpessed was originally PT
        /// </summary>
        /// <param name="stIn"></param>
        /// <returns></returns>
        private bool IsConvertedFromText(Stream stIn)
        {
            log.Debug("GetTNEFCompressedData-Start");
            // Decompresses only the first 4096-byte chunk and runs it through an RTF-to-HTML probe
            // that writes nowhere; the result is true only if the RTF was made from plain text. An
            // empty stream gives false, and the stream is read from its current position.
            bool bRet = false;
            MemoryStream msRetData = new MemoryStream();

            ConverterStream stDecompressed = new ConverterStream(stIn, new RtfCompressedToRtf(), ConverterStreamAccess.Read);

            byte[] buffer1 = new byte[4096];
            // Only the RTF header is needed for the probe, so one chunk is enough.
            int iRead = stDecompressed.Read(buffer1, 0, buffer1.Length);
            if (iRead != 0)
            {
                log.Debug("GetTNEFCompressedData-Read Compredded-" + iRead);
                RtfToHtml r1 = new RtfToHtml();
                Stream cWriter1 = new ConverterStream(TextWriter.Null, r1);
                cWriter1.Write(buffer1, 0, iRead);
                cWriter1.Dispose();

                if (r1.ConvertedFromText)
                {
                    log.Debug("GetTNEFData:BodyCompressed RTF-From Text");
                    bRet = true;
                }
            }
            else
            {
                log.Warn("GetTNEFCompressedData-Attempt to get RTF Compressed data but 0 bytes return");
            }
            return bRet;
        }

        #endregion

        #region TNEF Data Processing
        /// <summary>
        /// This method gets the format the tnef encoded data is in 
        /// </summary>
        /// <param name="objTemp"></param>
        /// <returns></returns>
        public PARSE_FORMAT GetTNEFFormat(MimeParts objTemp)
        {
            // Reports the body format of a TNEF part from the first body property in the
            // message-level MAPI data: RtfCompressed gives HTML unless its RTF was made from text,
            // which gives FORMAT_PLAINTEXT_FROM_CRTF, BodyHtml gives HTML and Body gives plain.
            // Property order decides, so a Body ahead of an RtfCompressed gives plain. A part that
            // cannot be decoded, or has no body property, gives FORMAT_NONE.
            log.Debug("GetTNEFFormat:Start");

            TnefReader reader;
            List<Stream> lstBodyStreams = new List<Stream>();
            List<string> lstBodies = new List<string>();
            byte[] bTest = GetDecodedTNEFDATA(objTemp);
            if (bTest == null)
            {
                log.Fatal("GetTNEFFormat:Failed to get decoded RAWDATA");
                return PARSE_FORMAT.FORMAT_NONE;
            }

            // Decoded bytes are read directly from memory; the early returns inside the loop end
            // the method before the reader is closed.
            reader = new TnefReader(new MemoryStream(bTest));
            while (reader.ReadNextAttribute())
            {
                // Attachment attributes follow the message attributes in TNEF, so the first one
                // ends the search for message bodies.
                if (reader.AttributeLevel == TnefAttributeLevel.Attachment)
                {
                    break;
                }
                log.Debug("GetTNEFData:Start Attribute:" + reader.AttributeTag);
                if (reader.AttributeTag == TnefAttributeTag.MapiProperties)
                {
                    TnefPropertyReader propReader = reader.PropertyReader;

                    log.Debug("GetTNEFData:Mapi Attribute");
                    while (propReader.ReadNextProperty())
                    {
                        log.Debug("GetTNEFData:Property:" + propReader.PropertyTag);
                        switch (propReader.PropertyTag.Id)
                        {
                            // Native RTF also counts as HTML here, because only the made-from-text
                            // case is told apart.
                            case TnefPropertyId.RtfCompressed:
                                log.Debug("GetTNEFData:BodyCompressed RTF");
                                Stream st5a = propReader.GetRawValueReadStream();
                                MemoryStream ms2 = new MemoryStream();
                                EmailTools.CopyStream(st5a, ms2);
                                ms2.Seek(0, SeekOrigin.Begin);
                                // The copied stream was rewound above because IsConvertedFromText
                                // reads from the current position.
                                if (!IsConvertedFromText(ms2))
                                {
                                    return PARSE_FORMAT.FORMAT_HTML;
                                }
                                lstBodyStreams.Add(ms2);
                                st5a.Close();
                                return PARSE_FORMAT.FORMAT_PLAINTEXT_FROM_CRTF;
                            // The value is copied but not returned; only the format matters to the
                            // caller.
                            case TnefPropertyId.BodyHtml:
                                log.Debug("GetTNEFData:BodyHTML");
                                Stream st5 = propReader.GetRawValueReadStream();
                                MemoryStream ms1 = new MemoryStream();
                                EmailTools.CopyStream(st5, ms1);
                                log.Debug("GetTNEFData:BodyHTML:Added");
                                st5.Close();
                                return PARSE_FORMAT.FORMAT_HTML;
                            // Plain text is reported as soon as a Body property appears, whatever
                            // follows it.
                            case TnefPropertyId.Body:
                                Stream st6 = propReader.GetRawValueReadStream();
                                log.Debug("GetTNEFData:Write Plain DATA");
                                MemoryStream ms3 = new MemoryStream();
                                EmailTools.CopyStream(st6, ms3);
                                lstBodyStreams.Add(ms3);
                                log.Debug("GetTNEFData:BodyHTML:Added");
                                st6.Close();
                                return PARSE_FORMAT.FORMAT_PLAINTEXT;
                        }
                    }
                }
            }
            reader.Close();

            log.Debug("GetTNEFData:End");



            // Also reached when the message attributes hold no MapiProperties attribute at all.
            return PARSE_FORMAT.FORMAT_NONE;

        }

        public List<string> GetTNEFData(MimeParts objTemp, PARSE_FORMAT eFormat, TNEF_FORMAT tnefFormat)
        {
            // Returns every body of the asked format from the message-level MAPI data, decoded to
            // strings, in stream order; the list index is the occurrence number WriteRawTNEFData
            // takes. It also records the message code page and fills m_strTNefCharset the first
            // time. An empty list means the part could not be decoded, the format is unsupported,
            // no such body exists, or no InternetCPID was found.
            log.Debug("GetTNEFData:Start");

            Encoding encSet = null;
            TnefReader reader;
            List<Stream> lstBodyStreams = new List<Stream>();
            List<string> lstBodies = new List<string>();
            List<Stream> lstUnicode = new List<Stream>();
            bool bCompressedRTF = false;

            // Decode failures already set the error state inside GetDecodedTNEFDATA.
            byte[] bTest = GetDecodedTNEFDATA(objTemp);
            if (bTest == null)
            {
                log.Fatal("GetTNEFData:Failed to get decoded RAWDATA");
                return lstBodies;
            }

            reader = new TnefReader(new MemoryStream(bTest));

            TnefPropertyId tFormat;
            // Compressed RTF serves both formats; without it HTML comes from BodyHtml and plain
            // text from Body.
            switch (eFormat)
            {
                case PARSE_FORMAT.FORMAT_HTML:
                    if (tnefFormat == TNEF_FORMAT.TNEF_FORMAT_RTFCOMPRESSED)
                    {
                        log.Debug("GetTNEFData:Start HTML DATA in RTFCompressed");
                        tFormat = TnefPropertyId.RtfCompressed;
                    }
                    else
                    {
                        log.Debug("GetTNEFData:Start HTML DATA");
                        tFormat = TnefPropertyId.BodyHtml;
                    }
                    break;
                case PARSE_FORMAT.FORMAT_PLAINTEXT:
                    if (tnefFormat == TNEF_FORMAT.TNEF_FORMAT_RTFCOMPRESSED)
                    {
                        log.Debug("GetTNEFData:Start HTML DATA in RTFCompressed");
                        tFormat = TnefPropertyId.RtfCompressed;
                    }
                    else
                    {
                        log.Debug("GetTNEFData:Start Plain DATA");
                        tFormat = TnefPropertyId.Body;
                    }
                    break;
                default:
                    log.Debug("GetTNEFData:unsupported type");
                    return lstBodies;
            }
            // The first attachment-level attribute ends the scan, so bodies of embedded or
            // attached messages are never returned.
            while (reader.ReadNextAttribute() && reader.AttributeLevel != TnefAttributeLevel.Attachment)
            {
                log.Debug("GetTNEFData:Start Attribute:" + reader.AttributeTag);
                if (reader.AttributeTag == TnefAttributeTag.MapiProperties)
                {
                    log.Debug("GetTNEFData:Mapi Attribute");
                    TnefPropertyReader propReader = reader.PropertyReader;
                    while (propReader.ReadNextProperty())
                    {

                        log.Debug("GetTNEFData:Property:" + propReader.PropertyTag);
                        // The code page is recorded wherever the property appears, because
                        // decoding happens only after the scan.
                        if (propReader.PropertyTag.Id == TnefPropertyId.InternetCPID)
                        {
                            int iCodePage = (int)propReader.ReadValueAsInt64();

                            encSet = Encoding.GetEncoding(iCodePage);
                            // Only the first code page seen is kept for writing, so
                            // GetConvertTNefData encodes new text in the message's own charset,
                            // for example "windows-1252" for 1252.
                            if (m_strTNefCharset == "")
                            {
                                m_strTNefCharset = encSet.WebName;
                            }
                        }
                        // Every property except the chosen body property is skipped.
                        if (propReader.PropertyTag.Id != tFormat)
                        {
                            continue;
                        }
                        // Compressed bodies are decompressed and converted here; a null result,
                        // for example native RTF or HTML-wrapping RTF asked for as plain, is not
                        // added.
                        if (tnefFormat == TNEF_FORMAT.TNEF_FORMAT_RTFCOMPRESSED)
                        {
                            log.Debug("GetTNEFData:BodyCompressed RTF");
                            Stream st5a = propReader.GetRawValueReadStream();

                            MemoryStream ms2a = GetTNEFCompressedData(st5a, eFormat);
                            // bCompressedRTF makes all streams of this call decode as UTF-8, which
                            // is what GetTNEFCompressedData produces.
                            if (ms2a != null)
                            {
                                bCompressedRTF = true;
                                lstBodyStreams.Add(ms2a);
                            }

                            st5a.Close();
                        }
                        else if (tnefFormat == TNEF_FORMAT.TNEF_FORMAT_NONE)
                        {
                            switch (eFormat)
                            {
                                case PARSE_FORMAT.FORMAT_HTML:
                                    log.Debug("GetTNEFData:BodyHTML");
                                    Stream st5 = propReader.GetRawValueReadStream();
                                    MemoryStream ms1 = new MemoryStream();
                                    EmailTools.CopyStream(st5, ms1);
                                    lstBodyStreams.Add(ms1);
                                    log.Debug("GetTNEFData:BodyHTML:Added");
                                    st5.Close();
                                    break;
                                case PARSE_FORMAT.FORMAT_PLAINTEXT:
                                    log.Debug("GetTNEFData:Write Plain DATA");
                                    Stream st6 = propReader.GetRawValueReadStream();

                                    MemoryStream ms3 = new MemoryStream();
                                    EmailTools.CopyStream(st6, ms3);
                                    lstBodyStreams.Add(ms3);
                                    // A Body stored as a Unicode property holds UTF-16 bytes and
                                    // has to be decoded differently from an 8-bit one.
                                    if (propReader.PropertyTag.TnefType == TnefPropertyType.Unicode)
                                    {
                                        lstUnicode.Add(ms3);
                                    }
                                    log.Debug("GetTNEFData:BodyHTML:Added");
                                    st6.Close();
                                    break;
                            }
                        }
                    }
                }
            }
            reader.Close();

            // Without a code page the bodies cannot be decoded, so even bodies already found are
            // dropped and the error state is set.
            if (encSet == null)
            {
                m_bErrorState = true;
                log.Fatal("GetTNEFData:Failed to get an encoder from the TNEF DATA");
                log.Debug("GetTNEFData:End");
                return lstBodies;
            }

            // One decoded string per stream, in the order found.
            foreach (Stream s in lstBodyStreams)
            {
                byte[] bRawBytes = EmailTools.ByteArrayFromStream(s);
                string strData1;

                // Text taken from compressed RTF was converted to UTF-8 above. A Unicode-typed
                // Body is UTF-16; other direct properties are still in the message code page.
                if (bCompressedRTF)
                {
                    strData1 = Encoding.UTF8.GetString(bRawBytes);
                }
                else if (lstUnicode.Contains(s))
                {
                    strData1 = Encoding.Unicode.GetString(bRawBytes);
                }
                else
                {
                    strData1 = encSet.GetString(bRawBytes);
                }

                lstBodies.Add(strData1);

            }
            log.Debug("GetTNEFData:End");
            return lstBodies;
        }

        /// <summary>
        /// Gets the encoded TNEF RAWDATA so you can parse it with the stream classes
        /// </summary>
        /// <param name="objTemp"></param>
        /// <returns></returns>
        public byte[] GetDecodedTNEFDATA(MimeParts objTemp)
        {
            // Undoes the part's Content-Transfer-Encoding so the TNEF classes see raw TNEF.
            // "binary", compared exactly and in lower case, and a missing encoding return RawData
            // itself; any other value goes through UnencodeRawMIMEData. An encoding it does not
            // recognise sets the error state and returns null.
            log.Debug("GetDecodedTNEFDATAa:Start");
            string strHeader;
            strHeader = objTemp.Header;
            log.Debug("GetDecodedTNEFDATA:Processing header:" + strHeader);
            string strEncoding = StringTools.GetNamedParam("Content-Transfer-Encoding: ", strHeader);
            log.Debug("GetDecodedTNEFDATAa:Got Encoding:" + strEncoding);
            // The returned array is RawData itself, not a copy.
            if (strEncoding == "binary")
            {
                return objTemp.RawData;
            }
            // Only the part header is checked; a message-level encoding is not consulted for TNEF
            // parts.
            if (strEncoding != "")
            {
                byte[] bytes = new byte[0];
                // Returns false only when the value names none of base64, quoted-printable, 8bit
                // or 7bit.
                if (!UnencodeRawMIMEData(strEncoding, ref bytes, objTemp.RawData))
                {
                    log.Fatal("GetData:Failed to decode encode email message: strEncoding =" + strEncoding);
                    m_bErrorState = true;
                }
                else
                {
                    return bytes;
                }
            }
            else
            {
                log.Debug("GetDecodedTNEFDATA:no encoding found");
                return objTemp.RawData;
            }
            // Reached only after a failed decode.
            m_bErrorState = true;
            log.Debug("GetDecodedTNEFDATA:returning error and null");
            return null;
        }
        #endregion
        #region RAWTEXT processing

        /// <summary>
        /// Returns the body of a text part as a string: the transfer encoding is undone, then the
        /// bytes are decoded with the charset from the part header, ASCII when none is given. The
        /// transfer encoding falls back to the message-level header when the part has none. On
        /// failure the error state is set and "" is returned.
        /// </summary>
        public string GetData(MimeParts objTemp, ref EmailHeaders pEmailHeaders)
        {
            string ret = "";
            log.Debug("GetData:Start");
            string strCharset, strEncoding;
            string strHeader = objTemp.Header;
            log.Debug("GetData:Processing header:" + strHeader);
            // Parameter values are taken from the part header text; ASCII decoding is used when
            // charset= is missing.
            strCharset = StringTools.GetNamedParam("charset=", strHeader);
            strEncoding = StringTools.GetNamedParam("Content-Transfer-Encoding: ", strHeader);
            // A single-part message keeps its Content-Transfer-Encoding among the message headers,
            // so that is where it is found.
            if (strEncoding == "")
            {
                strEncoding = StringTools.GetHeaderWithCheckEmptyReply(ref pEmailHeaders, "Content-Transfer-Encoding");
            }
            log.Debug("GetData:Got Charset:" + strCharset);
            log.Debug("GetData:Got Encoding:" + strEncoding);

            // With an encoding the body is first turned back into raw charset bytes, then decoded.
            if (strEncoding != "")
            {
                byte[] bytes = new byte[0];
                if (!UnencodeRawMIMEData(strEncoding, ref bytes, objTemp.RawData))
                {
                    log.Fatal("GetData:Failed to decode encode email message: strEncoding =" + strEncoding);
                    m_bErrorState = true;
                }
                else if (!ConvertUnencodedDataToUnicode2(strCharset, ref ret, bytes))
                {
                    m_bErrorState = true;
                    log.Fatal("GetData:Failed to decode encode email message2: strEncoding =" + strEncoding + ":" + strCharset);
                }
            }
            else
            {
                log.Debug("GetData:no encoding found");
                // Without any transfer encoding the raw bytes are decoded directly.
                if (!ConvertUnencodedDataToUnicode2(strCharset, ref ret, objTemp.RawData))
                {
                    m_bErrorState = true;
                    log.Fatal("GetData:Failed to decode encode email message3: strEncoding =" + strEncoding + ":" + strCharset);
                }
            }

            log.Debug("GetData:End");
            return ret;
        }
        /// <summary>
        /// An older decoding path that picks a branch by searching the whole part header text for
        /// "binary", "7bit" and "8bit". UTF-8 with "binary" returns "" and prints a console
        /// message. Other "binary" parts decode with their charset, 7bit or unencoded parts decode
        /// with their charset or as Windows-1252 for us-ascii, and 8bit parts decode as
        /// Windows-1252. Anything else goes to ConvertToUnicode.
        /// </summary>
        public string GetDataold(MimeParts objTemp)
        {
            string strCharset, strEncoding, strHeader;
            string strData = "";

            int iBinaryPos;
            log.Debug("GetData:Start");
            strHeader = objTemp.Header;
            log.Debug("GetData:Processing header:" + strHeader);
            strCharset = StringTools.GetNamedParam("charset=", strHeader);
            strEncoding = StringTools.GetNamedParam("Content-Transfer-Encoding: ", strHeader);
            log.Debug("GetData:Got Charset:" + strCharset);
            log.Debug("GetData:Got Encoding:" + strEncoding);

            // The search covers the whole header, so "binary" anywhere in it, such as in a file
            // name, also selects this branch.
            iBinaryPos = strHeader.IndexOf("binary", 0);
            log.Debug("GetData:Binary Check:" + iBinaryPos);


            // The charset comparison ignores case, so "utf-8" matches as well.
            if ((strCharset.Equals("UTF-8", StringComparison.OrdinalIgnoreCase)) && (iBinaryPos != -1))
            {
                log.Debug("GetData:Charset = UTF8 detected - NOT IMPLEMENTED!!!");
                Console.WriteLine("Need to implement!");
            }//if utf8
            else
            {
                log.Debug("GetData:NOT UTF8");
                // Here "binary" was found and the charset is not UTF-8, so the bytes are decoded
                // with the stated charset.
                if (iBinaryPos != -1)
                {
                    log.Debug("GetData:NOT BINARY");
                    //convert from ascii/8Bit/7bit to unicode
                    if (!ConvertUnencodedDataToUnicode(strCharset, ref strData, objTemp.RawData))
                    {
                        m_bErrorState = true;
                    }
                }//if iBinaryPos!=-1
                else
                {
                    log.Debug("GetData:BINARY");
                    iBinaryPos = strHeader.IndexOf("7bit");
                    log.Debug("GetData:7Bit Check:" + iBinaryPos);
                    // Reached only when "binary" is absent; an empty encoding or "7bit" anywhere
                    // in the header leads here.
                    if ((strEncoding.Length == 0) ||
                        (iBinaryPos != -1)
                        )
                    {
                        log.Debug("GetData:No Encoding and 7bit");
                        string strDefaultCharSet = "Windows-1252";
                        string useasciicharset = "us-ascii";

                        // A us-ascii label is decoded as Windows-1252, so stray 8-bit bytes come
                        // out as accented letters instead of '?'.
                        if (strCharset.Equals(useasciicharset, StringComparison.OrdinalIgnoreCase))
                        {
                            log.Debug("GetData:us-ascii");
                            if (ConvertUnencodedDataToUnicode(strDefaultCharSet, ref strData, objTemp.RawData))
                            {
                                log.Debug("GetData:Converted to UNICODE1");
                            }
                            else
                            {

                                log.Debug("GetData:Set in Error1");
                                m_bErrorState = true;
                            }
                        }
                        else
                        {
                            log.Debug("GetData:NOT us-ascii");
                            if (ConvertUnencodedDataToUnicode(strCharset, ref strData, objTemp.RawData))
                            {
                                log.Debug("GetData:Converted to UNICODE2");
                            }
                            else
                            {
                                log.Debug("GetData:Set in Error2");
                                m_bErrorState = true;
                            }
                        }
                    }
                    else
                    {
                        // 8bit bodies are decoded as Windows-1252 whatever charset the header
                        // names.
                        iBinaryPos = strHeader.IndexOf("8bit", 0);
                        log.Debug("GetData:8Bit Check:" + iBinaryPos);
                        if ((strEncoding.Length == 0) ||
                            (iBinaryPos != -1)
                            )
                        {
                            log.Debug("GetData:NO Encoding and 8bit");
                            string strDefaultCharSet8 = "Windows-1252";
                            if (ConvertUnencodedDataToUnicode(strDefaultCharSet8, ref strData, objTemp.RawData))
                            {
                                log.Debug("GetData:Converted to UNICODE3");
                            }
                            else
                            {
                                log.Debug("GetData:Set in Error3");
                                m_bErrorState = true;
                            }
                        }
                        else
                        {
                            // The remaining cases, such as base64 and quoted-printable, decode the
                            // transfer encoding inside ConvertToUnicode.
                            log.Debug("GetData:ConvertToUnicode FINAL");
                            if (ConvertToUnicode(strCharset, strEncoding, ref strData, objTemp.RawData))
                            {
                                log.Debug("GetData:Converted to UNICODE4");
                            }
                            else
                            {
                                log.Debug("GetData:Set in Error4");
                                m_bErrorState = true;
                            }
                        }
                    }//End else if we have encoding
                }
            }//else it is not utf8
            log.Debug("GetData:End");
            return strData;
        }
        /// <summary>
        /// Turns an encoded body back into raw bytes. The encoding value is matched as a lower-case
        /// substring, in the order base64, quoted-printable, 8bit, 7bit, and any other value
        /// returns false. base64 under 4 bytes gives an empty body. 7bit bytes are read as UTF-8
        /// and written as ASCII, so any byte at or above 0x80 becomes '?'; for example Latin-1
        /// "café" comes back as "caf?".
        /// </summary>
        private bool UnencodeRawMIMEData(string strEncoding, ref byte[] bytes, byte[] bRawData)
        {
            if (strEncoding.IndexOf("base64") != -1)
            {
                log.Debug("ConvertToUnicode:BASE64 detected");
                // Fewer than four characters cannot hold a base64 group, so the body is treated as
                // empty instead of being decoded.
                if (bRawData.Length < 4)
                {
                    log.Warn("UnencodeRawMIMEData:Base64 string less that 4 chares - assuming empty string.");
                    bytes = new Byte[0];
                }
                else
                {

                    // FromBase64CharArray skips whitespace, so the CRLF line breaks in MIME base64
                    // need no stripping; any other character outside the base64 alphabet throws a
                    // FormatException, which this method does not catch.
                    char[] chBase64 = Encoding.UTF8.GetString(bRawData).ToCharArray();
                    bytes = Convert.FromBase64CharArray(chBase64, 0, chBase64.Length);

                }

                log.Debug("ConvertToUnicode:End-true1");

                return true;
            }
            // The Exchange QP decoder turns =XX escapes back into bytes and removes soft line
            // breaks.
            if (strEncoding.IndexOf("quoted-printable") != -1)
            {
                log.Debug("ConvertToUnicode:QP Detected");

                //convert from QP to 8bit
                MemoryStream msQ = new MemoryStream(bRawData);
                MemoryStream msT = new MemoryStream();
                ByteEncoder enc = new QPDecoder();
                enc.Convert(msQ, msT);
                msT.Seek(0, SeekOrigin.Begin);
                bytes = msT.ToArray();
                log.Debug("ConvertToUnicode:End-true2");
                return true;

            }
            // 8bit bodies are already raw bytes and are returned as they are.
            if (strEncoding.IndexOf("8bit") != -1)
            {
                log.Debug("ConvertToUnicode:8bit Detected");
                String sr89 = System.Text.Encoding.UTF8.GetString(bRawData);
                bytes = bRawData;
                log.Debug("ConvertToUnicode:End-true3");
                return true;

            }
            if (strEncoding.IndexOf("7bit") != -1)
            {
                log.Debug("ConvertToUnicode:7bit Detected");
                string strUTF8 = Encoding.UTF8.GetString(bRawData);
                // Every character above 127 from the UTF-8 decode, including the replacement
                // character for invalid bytes, becomes '?' in ASCII.
                bytes = System.Text.Encoding.ASCII.GetBytes(strUTF8);
                log.Debug("ConvertToUnicode:End-true4");
                return true;
            }
            // Any unrecognised value ends here, and callers treat false as a decode failure.
            log.Debug("ConvertToUnicode:End-true3");
            return false;
        }



        /// <summary>
        /// Decodes the raw bytes with the charset first, then undoes base64 or quoted-printable on
        /// that text. The decoded bytes are read back through a StreamReader, which takes them as
        /// UTF-8 unless a byte-order mark says otherwise, so the final text is UTF-8 whatever the
        /// charset was. Other encodings return the charset-decoded text. Returns false only for an
        /// unknown charset.
        /// </summary>
        private bool ConvertToUnicode(string strCharset,
            string strEncoding,
            ref string strData,


            byte[] bRawData
            )
        {
            string strDataTemp = "";
            log.Debug("ConvertToUnicode:Start");

            log.Debug("ConvertToUnicode:Charset-Encoding:" + strCharset + ":" + strEncoding);
            //First convert from UTF-F \ ANSI etc to a string
            if (ConvertUnencodedDataToUnicode(strCharset, ref strDataTemp, bRawData))
            {
                log.Debug("ConvertToUnicode:Converted OK");
                // The encoding tests here are case-sensitive substring matches, as in
                // UnencodeRawMIMEData.
                if (strEncoding.IndexOf("base64") != -1)
                {
                    log.Debug("ConvertToUnicode:BASE64 detected");

                    // Convert.FromBase64String throws a FormatException on characters outside the
                    // base64 alphabet; nothing here catches it.
                    Stream stTemp = new MemoryStream(Convert.FromBase64String(strDataTemp));
                    StreamReader sr = new StreamReader(stTemp);

                    strData = sr.ReadToEnd();
                    log.Debug("ConvertToUnicode:End-true1");
                    return true;

                }
                if (strEncoding.IndexOf("quoted-printable") != -1)
                {
                    log.Debug("ConvertToUnicode:QP Detected");

                    // QP text is ASCII, so encoding it back to ASCII gives the original encoded
                    // bytes for the decoder.
                    MemoryStream msQ = new MemoryStream((ASCIIEncoding.ASCII.GetBytes(strDataTemp)));
                    MemoryStream msT = new MemoryStream();
                    ByteEncoder enc = new QPDecoder();
                    enc.Convert(msQ, msT);
                    msT.Seek(0, SeekOrigin.Begin);
                    StreamReader sr1 = new StreamReader(msT);

                    strData = sr1.ReadToEnd();
                    log.Debug("ConvertToUnicode:End-true2");
                    return true;

                }
                // Any other encoding, such as 7bit or 8bit, needs no further step after the
                // charset decode.
                strData = strDataTemp;
                log.Debug("ConvertToUnicode:End-true3");
                return true;
            }
            log.Debug("ConvertToUnicode:ConvertUnencodedDataToUnicode Failed");
            log.Debug("ConvertToUnicode:End-false");
            return false;
        }

        /// <summary>
        /// Puts the signature just before the first "&lt;/BODY&gt;", found case-insensitively, or
        /// appends it when there is none, which is the plain-text case. For
        /// "&lt;html&gt;&lt;body&gt;Hi&lt;/body&gt;&lt;/html&gt;" the signature lands between "Hi"
        /// and "&lt;/body&gt;".
        /// </summary>
        private void AddedHTMLWithBodyCheck(ref string pstrFinal, string strSignature, string strData)
        {
            string strFindToken = "</BODY>";
            log.Debug("AddedHTMLWithBodyCheck:Start");
            // ToUpper keeps the string length, so the index found in the upper-cased copy points
            // at the same place in the original.
            int i = strData.ToUpper().IndexOf(strFindToken);
            if (i == -1)
            {
                log.Debug("AddedHTMLWithBodyCheck:No Body");
                pstrFinal = strData + strSignature;
            }
            else
            {
                log.Debug("AddedHTMLWithBodyCheck:With Body");
                // Only the first closing body tag is used.
                pstrFinal = strData.Insert(i, strSignature);
            }
            log.Debug("AddedHTMLWithBodyCheck:End");
        }

        /// <summary>
        /// Puts the signature right after the first "&lt;BODY&gt;", found case-insensitively, or in
        /// front of everything when there is none. Only the bare tag matches, so "&lt;body
        /// bgcolor=white&gt;" is not found and the signature goes in front of the whole text.
        /// </summary>
        private void AddedHTMLWithStartBodyCheck(ref string pstrFinal, string strSignature, string strData)
        {
            string strFindToken = "<BODY>";
            log.Debug("AddedHTMLWithStartBodyCheck:Start");
            // The same upper-case search as the footer version, so the index is valid in the
            // original text.
            int i = strData.ToUpper().IndexOf(strFindToken);
            if (i == -1)
            {
                log.Debug("AddedHTMLWithStartBodyCheck:No Body");
                pstrFinal = strSignature + strData;
            }
            else
            {
                log.Debug("AddedHTMLWithStartBodyCheck:With Body");
                // The insert point is just past the tag, so the signature comes first inside the
                // body.
                pstrFinal = strData.Insert(i + strFindToken.Length, strSignature);
            }
            log.Debug("AddedHTMLWithStartBodyCheck:End");
        }

        /// <summary>
        /// Null-tolerant wrapper: without a modifier the body is returned unchanged.
        /// </summary>
        private string ApplyModifiers(EmailModifier objModifier, string strData)
        {
            if (objModifier == null)
            {
                return strData;
            }
            return objModifier.ApplyBodyModifiers(strData);

        }

        /// <summary>
        /// Applies the body modifiers only to the text before iPos, normally the reply start, so
        /// quoted earlier messages after that point are left untouched. iPos must lie between 0 and
        /// the length of strData.
        /// </summary>
        private string ApplyModifiers(EmailModifier objModifier, string strData, int iPos)
        {
            if (objModifier == null)
            {
                return strData;
            }
            // The text is split at the reply start; only the new part above it is modified, then
            // the two halves are joined again.
            string strStart = strData.Substring(0, iPos);
            string strFinish = strData.Substring(iPos);
            string strWithMod = objModifier.ApplyBodyModifiers(strStart);
            strWithMod = strWithMod + strFinish;


            return strWithMod;

        }

        /// <summary>
        /// Inserts extra markup just before the first "&lt;/HEAD&gt;", matched case-insensitively.
        /// An empty header, a body without "&lt;/HEAD&gt;" or any exception leaves the input
        /// unchanged.
        /// </summary>
        private string ApplyHeader(string strDataIn, string strHeader)
        {
            string strToken = "</HEAD>";
            try
            {
                if (strHeader == "")
                {
                    return strDataIn;
                }

                // The insert goes before the closing tag, so the markup ends up inside the head.
                int iHeadEndPos = strDataIn.IndexOf(strToken, System.StringComparison.OrdinalIgnoreCase);
                if (iHeadEndPos == -1)
                {
                    log.Warn("ApplyHeader:Cannot apply header- there is no end head tag");
                }
                else
                {
                    log.Debug("AddedHTMLWithBodyCheck:With Body");
                    // Returning here skips the unchanged return at the end.
                    return strDataIn.Insert(iHeadEndPos, strHeader);
                }
            }
            catch (Exception exA)
            {
                log.Error("ApplyHeader:" + exA.Message);
                log.Fatal(exA.StackTrace.ToString());
            }
            return strDataIn;
        }

        /// <summary>
        /// Merges a signature into one body and returns whether it was inserted. Header markup goes
        /// in first, then the reply start is found. Without a reply, REPLYONLY returns the body
        /// unchanged and false; otherwise the signature goes at the top of the body for
        /// INSERT_HEADER and at the end in every other case. With a reply, ALL and REPLYONLY insert
        /// it, and any other insert type returns false. Modifiers apply to the whole text without a
        /// reply, and only above the reply with one.
        /// </summary>
        private bool MergeData(ref string pstrFinal,
            string strSignature,
            string strData,
            PARSE_FORMAT eFormat,
            EMAIL_INSERT_TYPE eEmailInsertType,
            EMAIL_INSERT_POSITION eEmailInsertPosition,
            EmailModifier objModifier,
            string strHeader,
            ref BinaryData pBinaryData
            )
        {
            EmailReply objReply = new EmailReply(this.m_objCache);
            log.Debug("MergeData:Start");
            pstrFinal = "";

            // Header markup is added before the reply search, so the reply position is measured on
            // text that already contains it.
            strData = ApplyHeader(strData, strHeader);

            // -1 from GetReplyStart means no reply was found; any other value is an index into
            // strData.
            int iReplyPosition = objReply.GetReplyStart(strData, eFormat);
            log.Debug("MergeData:Reply Position:" + iReplyPosition);
            // A body that is not a reply.
            if (iReplyPosition == -1)
            {
                // With no reply, the modifiers cover the whole text.
                strData = ApplyModifiers(objModifier, strData);
                // REPLYONLY signatures are never added to a new message; pstrFinal still gets the
                // modified text, but the false result keeps callers from writing it.
                if (eEmailInsertType == EMAIL_INSERT_TYPE.EMAIL_INSERT_TYPE_REPLYONLY)
                {
                    pstrFinal = strData;
                    log.Debug("MergeData:End-false-INSERT-REPLYONLY");
                    return false;
                }
                else if (eEmailInsertPosition == EMAIL_INSERT_POSITION.INSERT_FOOTER)
                {
                    // A footer goes before </BODY> or at the end.
                    AddedHTMLWithBodyCheck(ref pstrFinal, strSignature, strData);
                    log.Debug("MergeData:End-true-INSERT-FOOTER2");
                    return true;
                }
                else if (eEmailInsertPosition == EMAIL_INSERT_POSITION.INSERT_HEADER)
                {
                    // A header signature goes after <BODY> or in front of the whole text.
                    AddedHTMLWithStartBodyCheck(ref pstrFinal, strSignature, strData);
                    log.Debug("MergeData:End-true-INSERT-HEADER2");
                    return true;
                }
                else
                {
                    // Any other position on a message without a reply is treated as a footer.
                    AddedHTMLWithBodyCheck(ref pstrFinal, strSignature, strData);
                    log.Debug("MergeData:End-true-INSERT-REPLYONLY");

                    return true;
                }
            }
            else
            {
                // A reply gets a signature only for these two insert types.
                if ((eEmailInsertType == EMAIL_INSERT_TYPE.EMAIL_INSERT_TYPE_ALL) ||
                    (eEmailInsertType == EMAIL_INSERT_TYPE.EMAIL_INSERT_TYPE_REPLYONLY)
                    )
                {
                    if (eEmailInsertPosition == EMAIL_INSERT_POSITION.INSERT_FOOTER)
                    {
                        // The modifiers touch only the new text above the reply, while the
                        // signature still goes at the very end of the body.
                        strData = ApplyModifiers(objModifier, strData, iReplyPosition);
                        AddedHTMLWithBodyCheck(ref pstrFinal, strSignature, strData);
                        log.Debug("MergeData:End-true-INSERT-FOOTER");
                        return true;
                    }
                    else if (eEmailInsertPosition == EMAIL_INSERT_POSITION.INSERT_HEADER)
                    {
                        strData = ApplyModifiers(objModifier, strData, iReplyPosition);
                        AddedHTMLWithStartBodyCheck(ref pstrFinal, strSignature, strData);
                        log.Debug("MergeData:End-true-INSERT-HEADER");
                        return true;
                    }
                    else
                    {
                        // Any other position places the signature at the reply start, between the
                        // new text and the quoted message. If GetReplyStart returns 8 for
                        // "Thanks\r\n> old", the result is "Thanks\r\n", the signature, then ">
                        // old".
                        string s1, s2;
                        s1 = strData.Substring(0, iReplyPosition);
                        s2 = strData.Substring(iReplyPosition);
                        if (objModifier != null)
                        {
                            s1 = objModifier.ApplyBodyModifiers(s1);
                        }
                        // s1 gets the modifiers before the join; the quoted part s2 is untouched.
                        pstrFinal = s1 + strSignature + s2;
                        log.Debug("MergeData:End-true1-INSERT-REPLYONLY");
                        return true;
                    }
                }
                else
                {
                    // The modified text is handed back, but the false result means callers leave
                    // the body as it was.
                    strData = ApplyModifiers(objModifier, strData, iReplyPosition);
                    pstrFinal = strData;
                    log.Debug("MergeData:End-false1-INSERT-REPLYONLY");
                    return false;
                }
            }

        }

        /// <summary>
        /// Takes the boundary= value from a header, searching for the marker in the lower-cased
        /// copy and reading the value from the original text. When a double quote follows the
        /// marker, the value between it and the next quote is used. Otherwise the text from after
        /// '=' to the next CRLF or the end of the header is used. For example boundary="abc" and
        /// boundary=abc followed by CRLF both give abc.
        /// </summary>
        private void GetBoundaryFromHeader(string strTemp, string strTempLower, ref string strBoundary)
        {
            int ibound;
            int istart;
            int iend;
            string strToken = "\r\n";
            log.Debug("GetBoundaryFromHeader:Start:" + strTemp);
            // The marker is found in the lower-case copy so "Boundary=" also matches; the two
            // strings have the same length, so the index fits the original.
            ibound = strTempLower.IndexOf("boundary=");
            if (ibound != -1)
            {
                log.Debug("GetBoundaryFromHeader:Found marker");
                //we have boundary
                istart = strTemp.IndexOf("\"", ibound);
                // The first quote anywhere after the marker is used.
                if (istart != -1)
                {
                    log.Debug("GetBoundaryFromHeader:Found double quote");
                    iend = strTemp.IndexOf("\"", istart + 1);
                    if (iend != -1)
                    {
                        log.Debug("GetBoundaryFromHeader:Found double quote2");
                        strBoundary = "";
                        // strBoundary is changed only when both quotes are found; a missing
                        // closing quote leaves the caller's value as it was.
                        strBoundary = strTemp.Substring(istart + 1, iend - istart - 1);
                        log.Debug("GetBoundaryFromHeader:ret:" + strBoundary);
                    }
                    else
                    {
                        log.Debug("GetBoundaryFromHeader:No End double quote!");
                    }
                }
                else
                {
                    log.Debug("GetBoundaryFromHeader:start wirth no quote");
                    // boundary= is nine characters, so ibound + 8 is the '=' and the value starts
                    // one character later.
                    istart = ibound + 8;
                    iend = strTemp.IndexOf(strToken, istart + 1);
                    // Without a CRLF the value runs to the end of the header.
                    if (iend == -1)
                    {
                        log.Debug("GetBoundaryFromHeader:Found end crlf");
                        iend = strTemp.Length;
                    }

                    strBoundary = "";
                    strBoundary = strTemp.Substring(istart + 1, iend - istart - 1);
                    log.Debug("GetBoundaryFromHeader:ret2:" + strBoundary);
                }
            }
            else
            {
                log.Debug("GetBoundaryFromHeader:No Boudary found");
                strBoundary = "";
            }
            log.Debug("GetBoundaryFromHeader:End");
        }

        /// <summary>
        /// Adds one entry of a new multipart/related level. The opening entry is a header-only part
        /// that names the related boundary, inserted at iInsertPos when the message is mixed and at
        /// the front otherwise. The closing entry carries the "--boundary--" delimiter and goes
        /// after the alternative's closing delimiter, two places after the first mixed delimiter,
        /// or at the end when the message is not mixed. Configure adds both and then assigns the
        /// related boundary to the parts that belong inside.
        /// </summary>
        private void AddRelatedBoundary(bool bProlog, int iInsertPos)
        {
            string strHeader = "";
            string strBoundary = "";
            MimeParts newPart = new MimeParts();
            log.Debug("AddRelatedBoundary:Start");
            // Call with true first: the closing entry's position does not depend on the opening
            // one.
            if (bProlog)
            {

                log.Debug("AddRelatedBoundary:Start-prolog");
                // The boundary value is quoted in the new header.
                strHeader = "Content-Type: multipart/related; boundary=\"" + m_strRelatedBoundary + "\"";
                log.Debug("AddRelatedBoundary:TempRelated:" + strHeader);
                // Inside a mixed message the new level is a child of the mixed part, so it is
                // preceded by the mixed delimiter; otherwise it is top-level and has no delimiter
                // line.
                if (m_bMixed)
                {
                    strBoundary = "--" + m_strMixedBoundary;
                    log.Debug("AddRelatedBoundary:Temp Mixed:" + strBoundary);
                }

            }
            else
            {
                log.Debug("AddRelatedBoundary:Start-NOTprolog");
                // The closing delimiter already ends in CRLF, and WriteToStream adds another after
                // it.
                strBoundary = "--" + m_strRelatedBoundary + "--\r\n";
                log.Debug("AddRelatedBoundary:Temp Mixed2:" + strBoundary);


            }
            newPart.Header = strHeader;
            newPart.Boundary = strBoundary;

            log.Debug("AddRelatedBoundary:New Header:" + newPart.Header);

            if (bProlog)
            {
                log.Debug("AddRelatedBoundary:Start-prolog2");

                if (m_bMixed)
                {
                    log.Debug("AddRelatedBoundary:Added MIXED in Pos:" + iInsertPos);
                    // For a mixed message Configure passes 1, placing the new header right after
                    // the mixed header entry.
                    objMimePart.Insert(iInsertPos, newPart);
                }
                else
                {
                    log.Debug("AddRelatedBoundary:Added NON Mixed in Pos 0");
                    // At index 0 the new related header becomes the top-level header block.
                    objMimePart.Insert(0, newPart);
                }
            }
            else
            {
                log.Debug("AddRelatedBoundary:Start-NOTprolog2");
                if (m_bMixed)
                {
                    int iMixedEnd = 0;
                    // With an alternative level the related level has to close after the
                    // alternative's closing delimiter.
                    if (m_bAlt)
                    {
                        string strTest = "--" + m_strAltBoundary + "--";
                        bool bTestFound=false;
                        // iMixedEnd is incremented before the test, so a match at index k leaves
                        // it at k + 1, right after the closing delimiter.
                        foreach (MimeParts objTest in objMimePart)
                        {
                            iMixedEnd++;
                            if (objTest.Boundary == strTest)
                            {
                                bTestFound = true;
                                break;
                            }
                        }
                        if (bTestFound == false)
                        {
                            log.Warn("AddRelatedBoundary:Failed to find end ALT Boundary - defaulting to old way");
                            // When the closing delimiter is not found, the insert falls back to
                            // two places before the end.
                            iMixedEnd = objMimePart.Count - 2;
                        }
                    }
                    else
                    {
                        // Without an alternative level, the mixed delimiter line that opens the
                        // first child is looked for.
                        string strTest = "--" + m_strMixedBoundary ;
                        bool bTestFound = false;
                        foreach (MimeParts objTest in objMimePart)
                        {
                            iMixedEnd++;
                            if (objTest.Boundary == strTest)
                            {
                                bTestFound = true;
                                // The extra step moves past the first child too: a match at index
                                // k gives k + 2, closing the related level right after the body
                                // that follows the delimiter.
                                iMixedEnd++;
                                break;
                            }
                        }
                        if (bTestFound == false) 
                        {
                            log.Warn("AddRelatedBoundary:Failed to find start MIXED Boundary - defaulting to old way");
                            iMixedEnd = objMimePart.Count - 2;
                        }
                    }
                    log.Debug("AddRelatedBoundary:Added MIXED(2) in Pos:" + iMixedEnd);
                    objMimePart.Insert(iMixedEnd, newPart);
                }
                else
                {
                    log.Debug("AddRelatedBoundary:Added NON Mixed");
                    // Not mixed: the related level wraps the whole body, so it closes at the very
                    // end.
                    objMimePart.Add(newPart);
                }
            }
            log.Debug("AddRelatedBoundary:End");
        }
        /// <summary>
        /// Sets m_bTNefExist if any part is an ms-tnef part whose header has no attachment
        /// disposition, and stops at the first one found. The headers are compared in lower case.
        /// </summary>
        public void CheckforTNEF()
        {
            int iLoop = 0;
            log.Debug("CheckforTNEF:Start");

            string strHeader, strHeaderL;
            foreach (MimeParts objTemp in objMimePart)
            {
                if (objTemp.Header != null)
                {
                    strHeader = objTemp.Header;
                    strHeaderL = strHeader.ToLower();
                    log.Debug("CheckforTNEF:Loop:" + iLoop + ":" + strHeader);
                    // The attachment test matches only the exact text "content-disposition:
                    // attachment;", so a TNEF part sent as an attachment is not treated as the
                    // body.
                    if ((strHeaderL.IndexOf("content-type: application/ms-tnef") != -1) &&
                        (strHeaderL.IndexOf("content-disposition: attachment;") == -1))
                    {
                        log.Debug("CheckforTNEF:found tnef-END");
                        m_bTNefExist = true;
                        return;
                    }
                }
            }
            log.Debug("CheckforTNEF:End");
        }

        /// <summary>
        /// Empty strings, which occur for the first header line and for empty headers, are not
        /// added.
        /// </summary>
        private void AddHeaderToStringList(string strTemp, List<string> lstHeader)
        {
            if (strTemp != "")
            {
                lstHeader.Add(strTemp);
            }
        }

        /// <summary>
        /// True when the header starts, case-insensitively, with any entry of m_lstCheck.
        /// </summary>
        private bool HeaderStartsWithList(string strHeader)
        {

            foreach (string strTemp in m_lstCheck)
            {
                if (strHeader.StartsWith(strTemp, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Splits each part header into logical header lines, joining folded lines to the line they
        /// continue. Lines that start with a kept prefix stay on the part. Every other line moves
        /// to the message headers, unfolded, and to m_strPreamble in its original folded form. A
        /// part header is replaced only when at least one line moved. Configure runs this after
        /// inserting the related level.
        /// </summary>
        private void CopyHeadersToPreamble(ref EmailHeaders pEmailHeaders)
        {
            string strPreamble2 = "";
            bool bModHeader;
            int iPos;
            foreach (MimeParts objTemp in objMimePart)
            {
                bModHeader = false;
                strPreamble2 = "";
                if (objTemp.Header != null)
                {
                    List<string> lstHeader = new List<string>();
                    string strTemp = "";
                    // Splitting on CRLF, CR and LF in turn covers each line-ending style; the CRLF
                    // joins rebuild folded lines in CRLF form.
                    foreach (string strIn in objTemp.Header.Split(new string[] { "\r\n", "\r", "\n" }, StringSplitOptions.None))
                    {
                        iPos = strIn.IndexOf(" ");
                        int iPos2 = strIn.IndexOf("\t");
                        // A line starting with a space or tab continues the previous header line.
                        if (iPos == 0 | iPos2 == 0)
                        {
                            strTemp = strTemp + "\r\n" + strIn;
                        }
                        else
                        {
                            //new tag - save old tag
                            AddHeaderToStringList(strTemp, lstHeader);
                            strTemp=strIn;
                        }
                    }
                    // The last collected header line has no later line to flush it, so it is added
                    // after the loop.
                    AddHeaderToStringList(strTemp, lstHeader);
                    foreach (string strTempX in lstHeader)
                    {
                        // Content headers and the diagnostics header stay with the part, so the
                        // part keeps describing its own body.
                        if (HeaderStartsWithList(strTempX))
                        {
                            if (strPreamble2 == "")
                            {
                                strPreamble2 = strTempX;
                            }
                            else
                            {
                                strPreamble2 = strPreamble2 + "\r\n" + strTempX;
                            }
                        }
                        else
                        {
                            bModHeader = true;
                            // Folding is removed for the header list: CRLFs are dropped and tabs
                            // become spaces, giving one long line.
                            string strTempY = strTempX.Replace("\r\n", "");
                            strTempY = strTempY.Replace("\t", " ");
                            EmailHeaders.AddHeaderToList(ref pEmailHeaders, strTempY);

                            // m_strPreamble keeps the original folded lines, CRLF-joined.
                            if (m_strPreamble == "")
                            {
                                m_strPreamble = strTempX;
                            }
                            else
                            {
                                m_strPreamble = m_strPreamble + "\r\n" + strTempX;
                            }
                        }
                    }
                    // Parts made only of kept lines keep their full original header.
                    if (bModHeader)
                    {
                        objTemp.Header = strPreamble2;
                    }
                }
            }
        }

        /// <summary>
        /// Scans every part once, recording which multipart levels, text bodies and TNEF bodies
        /// exist, with their boundaries and positions, and then reshapes the message. A plain-only
        /// message can be rewritten as HTML. When images are needed, the HTML body is wrapped in a
        /// new multipart/related level. It runs again when AddSignatureToMime meets lookup images;
        /// the second scan finds the related header added the first time and does not add another.
        /// </summary>
        private void Configure(bool bHasImages, ref EmailHeaders pEmailHeaders)
        {

            int iLoop = 0;
            log.Debug("Configure:Start:HasImages:" + bHasImages);

            string strHeader, strHeaderLower;
            foreach (MimeParts objTemp in objMimePart)
            {
                if (objTemp.Header != null)
                {
                    strHeader = objTemp.Header;
                    strHeaderLower = strHeader.ToLower();
                    log.Debug("Configure:Loop:" + iLoop + ":" + strHeader);
                    // TNEF parts are matched by content type in lower case.
                    if (strHeaderLower.IndexOf("content-type: application/ms-tnef") != -1)
                    {
                        // An attached TNEF part counts as the body only when a multipart/mixed
                        // header has already been seen earlier in the list, since m_bMixed is read
                        // as the scan goes.
                        if (strHeaderLower.IndexOf("content-disposition: attachment;") == -1 || m_bMixed)
                        {
                            // The format probe only feeds the optional plain-to-HTML rewrite of
                            // the TNEF body.
                            PARSE_FORMAT eFormat = GetTNEFFormat(objTemp);
                            if ((eFormat == PARSE_FORMAT.FORMAT_PLAINTEXT) ||
                                (eFormat == PARSE_FORMAT.FORMAT_PLAINTEXT_FROM_CRTF))
                            {
                                // WriteTNEFBodyToHTML rewrites the TNEF part's RawData in place,
                                // adding an HTML body made from the plain text.
                                if (m_bConvertPlainToHTML)
                                {
                                    WriteTNEFBodyToHTML(objTemp, eFormat);
                                }
                            }
                            log.Debug("Configure:found tnef");
                            m_bTNefExist = true;
                        }
                    }
                    // The boundary value is stored for each multipart kind; when several parts of
                    // one kind exist, the last one wins.
                    if ((strHeaderLower.IndexOf("content-type: multipart/related") != -1))
                    {
                        log.Debug("Configure:found related");
                        m_bRelated = true;
                        GetBoundaryFromHeader(strHeader, strHeaderLower, ref m_strRelatedBoundary);
                    }
                    if ((strHeaderLower.IndexOf("content-type: multipart/mixed") != -1))
                    {
                        log.Debug("Configure:found mixed");
                        m_bMixed = true;
                        GetBoundaryFromHeader(strHeader, strHeaderLower, ref m_strMixedBoundary);
                    }
                    if ((strHeaderLower.IndexOf("content-type: multipart/alternative") != -1))
                    {
                        log.Debug("Configure:found alternative");
                        m_bAlt = true;
                        GetBoundaryFromHeader(strHeader, strHeaderLower, ref m_strAltBoundary);
                    }
                    // This branch only logs; it sets no state.
                    if ((strHeaderLower.IndexOf("content-disposition: attachment;") != -1))
                    {
                        log.Debug("Configure:found attachment");
                        if ((strHeaderLower.IndexOf("content-id") != -1))
                        {
                            log.Debug("Configure:found attachmenbt without content-id");
                        }
                        else
                        {
                            log.Debug("Configure:found attachment(2)");
                        }
                    }
                    // Only inline plain-text parts count as the plain body.
                    if (strHeaderLower.IndexOf("content-type: text/plain") != -1)
                    {
                        log.Debug("Configure:found Plain text");
                        // An attached .txt file is not signed.
                        if (strHeaderLower.IndexOf("content-disposition: attachment;") == -1)
                        {
                            m_bPlainFieldExist = true;
                            m_iRelPosPlain = iLoop;
                        }
                    }
                    // Unlike plain text, an attached HTML file also counts as the HTML body.
                    if (strHeaderLower.IndexOf("content-type: text/html") != -1)
                    {
                        log.Debug("Configure:found html");
                        m_bHTMLFieldExist = true;
                        m_iRelPosHTML = iLoop;
                    }
                    log.Debug("Configure:End Loop");
                }
                // iLoop counts every part, including header-less ones, so it matches the list
                // index.
                iLoop++;
            }
            // The plain body is turned into HTML only for a non-TNEF message with no HTML part;
            // TNEF bodies were handled in the loop above.
            if (m_bHTMLFieldExist == false && m_bPlainFieldExist == true && this.m_bConvertPlainToHTML)
            {
                if (m_bTNefExist == false)
                {
                    RunConvertPlainTextToHTML(ref pEmailHeaders);
                }
            }
            // Images are embedded only as a multipart/related level around an HTML body, so
            // nothing is done for a plain-only message or one that already has a related level.
            if (bHasImages)
            {
                if (m_bRelated == false)
                {
                    if (m_bHTMLFieldExist == true)
                    {
                        log.Debug("Configure:HasImages no reletaed and HTML Exists");
                        // A fixed boundary string is used for the new related level.
                        m_strRelatedBoundary = "RelBound12345678901234567890";
                        // Index 1 puts the new related header right after the mixed header when
                        // the message is mixed; without mixed, AddRelatedBoundary ignores it.
                        int iInsertPos = 1;
                        log.Debug("Configure:Adding related vboubndariesa");
                        // The opening entry must go in before the closing one so the second search
                        // sees the first insert in the list.
                        AddRelatedBoundary(true, iInsertPos);
                        AddRelatedBoundary(false, iInsertPos);
                        // Header lines that ended up in the now-nested part headers move out to
                        // the message headers.
                        CopyHeadersToPreamble(ref pEmailHeaders);
                        // The alternative level, or else the HTML and plain parts, are given the
                        // related boundary so they are written inside the new level.
                        if (m_bAlt)
                        {
                            log.Debug("Configure:Calling AddRelatedToAlt");
                            AddRelatedToAlt();
                        }
                        else
                        {
                            log.Debug("Configure:Calling AddRelatedToHTMLPLain");
                            AddRelatedToHTMLPlain();
                        }
                    }
                }

            }
            log.Debug("Configure:End");
        }

        /// <summary>
        /// Turns plain text into HTML in place. '&amp;' is escaped first so the entities added
        /// after it are not escaped again; then &lt;, &gt; and double quotes are escaped. URL-like
        /// runs become links, and line breaks become &lt;br&gt;. For example "a &amp; b\r\nc"
        /// becomes "a &amp;amp; b&lt;br&gt;c".
        /// </summary>
        private void RewriteTextToHTML(ref string pstrIN)
        {
            string strCR = "\r";
            string strLF = "\n";
            string strCRLF = "\r\n";
            string strReplace = "<br>";
            string strQuotReplace = "&quot;";
            string strAmpReplace = "&amp;";
            string strLTReplace = "&lt;";
            string strGTReplace = "&gt;";
            //Encoding & before and when ;
            pstrIN = pstrIN.Replace("&", strAmpReplace);
            // Escaping runs before the link step, so an escaped quote or angle bracket right after
            // a URL becomes part of the link text, because \S+ takes every non-space character.
            pstrIN = pstrIN.Replace("<", strLTReplace);
            pstrIN = pstrIN.Replace(">", strGTReplace);
            pstrIN = pstrIN.Replace("\"", strQuotReplace);

            //Encode http and mailto inputs with href
            string strLinkPattern;
            string strLinkReplace = "<a href=\"$1\">$1</a>";
            strLinkPattern = @"((mailto\:|(news|(ht|f)tp(s?))\://|www.[a-zA-Z0-9].[a-zA-Z0-9]){1}\S+)";

            Match m = Regex.Match(pstrIN, strLinkPattern, RegexOptions.None);
            if (m.Success)
            {
                int iChar = m.Index;
            }
            // Every match is replaced, not only the first.
            pstrIN = Regex.Replace(pstrIN, strLinkPattern, strLinkReplace);

            // CRLF is replaced first so a pair gives one <br>, and lone CR or LF each give one as
            // well.
            pstrIN = pstrIN.Replace(strCRLF, strReplace);
            pstrIN = pstrIN.Replace(strCR, strReplace);
            pstrIN = pstrIN.Replace(strLF, strReplace);
        }

        /// <summary>
        /// Rewrites the plain body part as an HTML part in place: decodes it, relabels its header,
        /// escapes the text and wraps it in a font tag, and re-encodes it with WriteRawData. The
        /// flags then show an HTML body at the same index and no plain body. Every inline
        /// disposition in the message is also changed to attachment. Configure calls this before
        /// inserting any parts, so m_iRelPosPlain is still valid.
        /// </summary>
        private void RunConvertPlainTextToHTML(ref EmailHeaders pEmailHeaders)
        {
            // The part index comes from the Configure scan that just ran.
            string strData = GetData(objMimePart[m_iRelPosPlain], ref pEmailHeaders);
            string strBoundaryPart = objMimePart[m_iRelPosPlain].Boundary;
            string strCharset = StringTools.GetNamedParam("charset=", objMimePart[m_iRelPosPlain].Header);
            string strHeader = objMimePart[m_iRelPosPlain].Header;
            // Only the lower-case text "text/plain" is replaced.
            string strNewHeader = strHeader.Replace("text/plain", "text/html");
            // The escaped text plus the font wrapper form the new HTML body.
            RewriteTextToHTML(ref strData);
            string strFinalData = "<font size=2 face=\"sans-serif\">";
            strFinalData += strData;
            strFinalData += "</font>";

            objMimePart[m_iRelPosPlain].Header = strNewHeader;
            // The header is updated first, so WriteRawData reads the same charset from it and may
            // switch it to UTF-8 with base64 if the text no longer fits.
            WriteRawData(objMimePart[m_iRelPosPlain],
                            strFinalData,
                            ref pEmailHeaders);
            // With the flags flipped, AddSignatureToMime signs this part as HTML and skips the
            // plain signature.
            m_bHTMLFieldExist = true;
            m_bPlainFieldExist = false;
            m_iRelPosHTML = m_iRelPosPlain;
            m_iRelPosPlain = 0;
            // Only the two spellings shown, all lower case and title case, are changed.
            foreach (MimeParts objTemp in objMimePart)
            {
                if (objTemp.Header != null)
                {
                    if (objTemp.Header.ToLower().IndexOf("content-disposition: inline;") != -1)
                    {
                        strNewHeader = objTemp.Header.Replace("content-disposition: inline;", "content-disposition: attachment;");
                        strNewHeader = strNewHeader.Replace("Content-Disposition: inline;", "Content-Disposition: attachment;");
                        objTemp.Header = strNewHeader;
                    }
                }

            }
        }


        /// <summary>
        /// Gives the multipart/alternative part the related boundary as its delimiter line, which
        /// places it inside the new related level.
        /// </summary>
        private void AddRelatedToAlt()
        {
            log.Debug("AddRelatedToAlt:Start");
            string useToken;
            useToken = "content-type: multipart/alternative";

            // The token is lower case because AddBoundaryToContentType compares it with the
            // lower-cased header.
            AddBoundaryToContentType(useToken, m_strRelatedBoundary);
            log.Debug("AddRelatedToAlt:End");
        }

        /// <summary>
        /// Without an alternative level, the HTML and plain parts themselves become children of the
        /// related level.
        /// </summary>
        private void AddRelatedToHTMLPlain()
        {
            log.Debug("AddRelatedToHTMLPlain:Start");
            string useToken;
            useToken = "content-type: text/html";
            AddBoundaryToContentType(useToken, m_strRelatedBoundary);
            useToken = "content-type: text/plain";
            AddBoundaryToContentType(useToken, m_strRelatedBoundary);

            log.Debug("AddRelatedToHTMLPlain:End");

        }

        /// <summary>
        /// Sets the delimiter line of every non-attachment part whose lower-cased header contains
        /// strContentType to "--" plus strBoundary, which makes WriteToStream open those parts with
        /// the new boundary. The boundary read from each header is only logged.
        /// </summary>
        private void AddBoundaryToContentType(string strContentType, string strBoundary)
        {
            string strContentHeader;
            string strTemp1L;
            string strDummyBoundary = "";

            log.Debug("AddBoundaryToContentType:Start-" + strContentType);
            foreach (MimeParts objTemp in objMimePart)
            {
                log.Debug("AddBoundaryToContentType:Loop:");
                if (objTemp.Header != null)
                {

                    strContentHeader = objTemp.Header;
                    log.Debug("AddBoundaryToContentType:Loop:" + strContentHeader);
                    strTemp1L = strContentHeader.ToLower();
                    // The value read here only feeds the log line.
                    GetBoundaryFromHeader(strContentHeader, strTemp1L, ref strDummyBoundary);
                    log.Debug("AddBoundaryToContentType:Loop:Got Bondary:" + strDummyBoundary);
                    // The match is a substring test on the lower-case header, so the token must be
                    // lower case.
                    if (strTemp1L.IndexOf(strContentType) != -1)
                    {
                        if (strTemp1L.IndexOf("content-disposition: attachment;") == -1)
                        {
                            // The old delimiter line is replaced, moving the part under the new
                            // parent.
                            objTemp.Boundary = "--" + strBoundary;
                            log.Debug("AddBoundaryToContentType:Added:" + strContentHeader);
                        }
                    }
                    else
                    {
                        log.Debug("AddBoundaryToContentType: NOT Added:");
                    }


                }

            }

            log.Debug("AddBoundaryToContentType:End");
        }
        /// <summary>
        /// Returns the index of the first entry whose delimiter line starts with the related
        /// closing delimiter, or the list count when there is none, which appends. Inserting at
        /// that index puts a new part just before the closing line.
        /// </summary>
        private int GetRelatedEndBoundary()
        {
            int iLoop = 0;
            string strRelBoundary;
            log.Debug("GetRelatedEndBoundary:Start");
            strRelBoundary = "--" + m_strRelatedBoundary + "--";

            foreach (MimeParts objTemp in objMimePart)
            {
                if (objTemp.Boundary != null)
                {
                    // Only delimiters that start with the closing form count, so opening
                    // "--boundary" lines without the trailing dashes are skipped.
                    if (objTemp.Boundary.IndexOf(strRelBoundary) == 0)
                    {
                        log.Debug("GetRelatedEndBoundary:End:" + iLoop.ToString());
                        return iLoop;
                    }
                }
                iLoop++;
            }
            log.Debug("GetRelatedEndBoundary:End2:" + iLoop.ToString());
            // The count is a valid Insert index, which means "add at the end".
            return iLoop;
        }

        /// <summary>
        /// Adds an image as a new part of the related level, just before its closing delimiter, and
        /// registers it with the sent item. The opening delimiter line is written as the first line
        /// of the part header. ImageData must already be base64 text; its ASCII bytes become the
        /// part body.
        /// </summary>
        private void AddMimeImage(SignatureImage objImage)
        {
            string strHeader;
            MimeParts objImagePart = new MimeParts();
            ASCIIEncoding encASCII = new ASCIIEncoding();
            log.Debug("AddMimeImage:Start");
            log.Debug("AddMimeImage:Adding Image" + objImage.ImageName);
            // ImageData is treated as already base64-encoded text, matching the base64 encoding
            // named in the header below.
            byte[] bImageData = encASCII.GetBytes(objImage.ImageData);

            // The Content-ID value is what a cid: reference in the HTML signature resolves to.
            strHeader = "--" + m_strRelatedBoundary + "\r\nContent-Type: image/" + objImage.ImageType + "\r\nContent-ID" +
            ": <" + objImage.ContentID + ">\r\nContent-Transfer-Encoding: base64\r\n";
            objImagePart.Header = strHeader;

            objImagePart.RawData = bImageData;

            log.Debug("AddMimeImage:Header:" + strHeader);
            // Inserting before the closing delimiter keeps the image inside the related level;
            // each later image goes after the previous one.
            int iBoundPos = GetRelatedEndBoundary();
            log.Debug("AddMimeImage:Adding to Pos:" + iBoundPos);
            objMimePart.Insert(iBoundPos, objImagePart);
            // SentRequest must be set, as the sent item is used without a null check.
            this.m_objSentItem.AddImageToSentCache(objImage);
            log.Debug("AddMimeImage:End");
        }

        /// <summary>
        /// Returns the first part labelled application/ms-tnef, attachment or not, or null when
        /// there is none.
        /// </summary>
        private MimeParts GetTNEFDataMimePart()
        {
            int iLoop = 0;
            
            log.Debug("GetTNEFDataMimePart:Start");

            string strHeader, strHeaderL;
            // iLoop is logged but never advanced, so it always shows 0.
            foreach (MimeParts objTemp in objMimePart)
            {
                if (objTemp.Header != null)
                {
                    strHeader = objTemp.Header;
                    strHeaderL = strHeader.ToLower();
                    log.Debug("GetTNEFDataMimePart:Loop:" + iLoop + ":" + strHeader);
                    if ((strHeaderL.IndexOf("content-type: application/ms-tnef") != -1))
                    {
                        return objTemp;
                    }
                }
            }
            log.Debug("GetTNEFDataMimePart:End");
            return null;
        }
        #endregion
        #region SignatureHandler
        /// <summary>
        /// Signs a TNEF message. The HTML signature goes into the first TNEF body. Only when that
        /// succeeds are the images from message properties gathered and every signature image and
        /// lookup image appended as a TNEF attachment. The plain signature is added afterwards in
        /// every case. The plain pass re-reads the TNEF as the HTML pass left it.
        /// </summary>
        private void AddTNefSignature(MailSignature objSignatureObject,
            ref Dictionary<string, string> pLookupCache,
            ref EmailHeaders pEmailHeaders,
            ref BinaryData pBinaryData)
        {
            log.Debug("AddSignatureToMime:Processing tnef email");
            // A false result means no HTML body was found or no merge happened, so no images are
            // added.
            if (AddHTMLSignatureToTNEF(objSignatureObject,
                            ref pLookupCache, ref pEmailHeaders, ref pBinaryData))
            {
                // Images carried in message properties are added to pBinaryData before the loop
                // over pBinaryData.Images below.
                AddEmailPropBinaryData(ref  pEmailHeaders, ref pBinaryData);
                log.Debug("AddSignatureToMime:HTML Sigb Added");
                foreach (SignatureImage objImage in objSignatureObject.Images)
                {
                    log.Debug("AddSignatureToMime:Adding tnef image:" + objImage.ImageName);
                    // The part is looked up for each image, and each AddImageToTNEF rewrites its
                    // RawData, so images are appended one after another.
                    MimeParts objTemp = GetTNEFDataMimePart();
                    AddImageToTNEF(objTemp, objImage);
                }
                foreach (SignatureImage objImage in pBinaryData.Images.Values)
                {
                    log.Debug("AddSignatureToMime:Adding tnef image(lookp):" + objImage.ImageName);
                    MimeParts objTemp = GetTNEFDataMimePart();
                    AddImageToTNEF(objTemp, objImage);
                }
            }
            else
            {
                log.Debug("AddSignatureToMime:No HTML Signature added as returned false");
            }
            // The plain pass runs after the HTML pass, so it sees the compressed RTF the HTML pass
            // may have rewritten.
            AddPlainSignatureToTNEF(objSignatureObject, ref pLookupCache, ref pEmailHeaders);
            log.Debug("AddSignatureToMime:Plain Added");
        }
        /// <summary>
        /// Wraps AddEmailPropBinaryDataHandled and logs any exception rather than raising it, so a
        /// bad image property does not stop the signing.
        /// </summary>
        public void AddEmailPropBinaryData(ref EmailHeaders pEmailHeaders, ref BinaryData pBinaryData)
        {
            try
            {
                AddEmailPropBinaryDataHandled(ref pEmailHeaders, ref pBinaryData);
            }
            catch (Exception exA)
            {
                log.Error("AddEmailPropBinaryData:" + exA.Message);
                log.Info(exA.StackTrace.ToString());
            }
        }
        /// <summary>
        /// Turns images carried as message properties into SignatureImage entries in pBinaryData.
        /// The "XWAREIMG" property lists image ids separated by ';'. For each id, "XWAREIMG-id-CID"
        /// holds the content id and "XWAREIMG-id-BASE64" the base64 data, so "a;b" looks for
        /// "XWAREIMG-a-CID" and "XWAREIMG-a-BASE64", then the same for b. Properties used are
        /// removed, and so is the list at the end.
        /// </summary>
        public void AddEmailPropBinaryDataHandled(ref EmailHeaders pEmailHeaders, ref BinaryData pBinaryData)
        {
            // Without the list property nothing changes.
            if (pEmailHeaders.EmailProperties.ContainsKey("XWAREIMG"))
            {
                string strContentID;
                string strBase64Data;
                string strImageExt;
                // An empty entry, for example from a trailing ';', looks for "XWAREIMG--CID" and
                // is logged as missing.
                foreach (string strImageId in pEmailHeaders.EmailProperties["XWAREIMG"].Split(new char[] { ';' }))
                {
                    string strNameCheck = "XWAREIMG-" + strImageId + "-CID";
                    string strDataCheck = "XWAREIMG-" + strImageId + "-BASE64";

                    // The content id property is removed even when the data property turns out to
                    // be missing.
                    if (pEmailHeaders.EmailProperties.ContainsKey(strNameCheck))
                    {
                        strContentID = pEmailHeaders.EmailProperties[strNameCheck];
                        pEmailHeaders.EmailProperties.Remove(strNameCheck);
                        if (pEmailHeaders.EmailProperties.ContainsKey(strDataCheck))
                        {
                            strBase64Data = pEmailHeaders.EmailProperties[strDataCheck];
                            pEmailHeaders.EmailProperties.Remove(strDataCheck);
                            // The image type is worked out from the base64 data itself, not from a
                            // header.
                            strImageExt = StringTools.GetImageExtention(strBase64Data);
                            SignatureImage objImage = new SignatureImage();
                            objImage.ContentRAW = strContentID;
                            objImage.ImageType = strImageExt;
                            objImage.ImageData = strBase64Data;
                            // Images are keyed by their id in pBinaryData.
                            pBinaryData.AddImage(strImageId, objImage);

                        }
                        else
                        {
                            log.Error("AddEmailPropBinaryData:Failed to find property(DATA):" + strDataCheck);
                        }
                    }
                    else
                    {
                        log.Error("AddEmailPropBinaryData:Failed to find property(CID):" + strNameCheck);
                    }
                }
                // The list property is removed once all its ids have been processed.
                pEmailHeaders.EmailProperties.Remove("XWAREIMG");
            }
        }

        /// <summary>
        /// Downloads an image with an HTTP/1.1 GET, returning up to 500000 bytes of the body, or
        /// null on any exception. A status other than 200 that does not throw is logged and the
        /// body is still read.
        /// </summary>
        private byte[] GetRemoteImageData(string strURL)
        {
            try
            {
                HttpWebRequest objRequest = (HttpWebRequest)WebRequest.Create(strURL);
                objRequest.ProtocolVersion = HttpVersion.Version11;
                objRequest.Method = "GET";
                // The timeout is 1000 ms, so a slow host returns null instead of holding up the
                // signing.
                objRequest.Timeout = 1000;

                // HttpWebRequest throws a WebException for error statuses, so those end in the
                // catch below.
                HttpWebResponse objResponse = (HttpWebResponse)objRequest.GetResponse();
                if (objResponse.StatusCode != HttpStatusCode.OK)
                {
                    log.Warn("GetJSONRequest request returned following error code:" + objResponse.StatusCode);
                }
                byte[] val = null;

                using (BinaryReader reader = new BinaryReader(objResponse.GetResponseStream()))
                {
                    // ReadBytes stops at 500000 bytes, so a larger image comes back cut short.
                    val = reader.ReadBytes(500000);
                    reader.Close();
                }

                return val;
            }
            catch (Exception exA)
            {
                // Any failure, timeout included, is logged and gives null.
                log.Error("GetRemoteImageData:" + exA.Message + ":" + strURL);
                log.Info(exA.StackTrace.ToString());
            }
            log.Debug("GetJSONRequest-End:");
            return null;
        }

        /// <summary>
        /// Finds image tags of one fixed form pointing at a fixed image host, downloads each image
        /// and rewrites the tag to a cid: reference to the image, which is added to pBinaryData
        /// under its file name. Only a tag that is exactly &lt;img src="..."&gt; with nothing else
        /// in it matches. Images that fail to download keep their URL.
        /// </summary>
        private string ProcessLocalSignatureMIME(string strData, ref BinaryData pBinaryData)
        {
            List<SignatureImage> lstImages = new List<SignatureImage>();
            SignatureImage objImage;
            byte[] bImageData = null;
            // The groups are the full URL, the host label, one digit and the file name.
            Regex ImgExtractorL = new Regex("<img src=\"(https://(ls|ls-trial).sighost.example/LocalSignatures/ImagesEx/(\\d{1})/([a-z-A-Z0-9_]*.[a-z-A-Z]*))\">", RegexOptions.Compiled);
            string strNA, strFullURL, strHost, strNumber, strName;
            // Each match is handled on its own; strData is changed inside the loop, but the
            // matches come from the original text.
            foreach (Match ImageMatchL in ImgExtractorL.Matches(strData))
            {
                strNA = ImageMatchL.Groups[0].Value;
                strFullURL = ImageMatchL.Groups[1].Value;
                strHost = ImageMatchL.Groups[2].Value;
                strNumber = ImageMatchL.Groups[3].Value;
                strName = ImageMatchL.Groups[4].Value;
                {
                    bImageData = GetRemoteImageData(strFullURL);
                    
                    // A failed download skips the image and leaves its URL in the signature.
                    if (bImageData == null)
                    {
                        log.Warn("GetLSImages:Failed to get Image Date?:" + strFullURL);
                        continue;
                    }
                    objImage = new SignatureImage();
                    // The base64 form with line breaks is what AddMimeImage writes as the part
                    // body; RawData keeps the raw bytes for TNEF attachments.
                    objImage.ImageData = Convert.ToBase64String(bImageData, Base64FormattingOptions.InsertLineBreaks);
                    objImage.ImageName = strName;
                    objImage.ImageType = StringTools.GetImageExtention(objImage.ImageData);
                    // For example millisecond 345, file "logo.png" and type "png" give
                    // "345_ADImagelogo.png.png"; the millisecond is 0 to 999, so two downloads in
                    // the same millisecond of different seconds can share a prefix.
                    objImage.ContentID = DateTime.Now.Millisecond + "_ADImage" + strName + "." + objImage.ImageType;
                    objImage.RawData = bImageData;
                    pBinaryData.AddImage(strName, objImage);
                    // Every occurrence of the URL is replaced, so repeated references all point at
                    // the same content id.
                    strData = strData.Replace(strFullURL, "cid:" + objImage.ContentID);
                }
            }
            return strData;
        }


        /// <summary>
        /// Wraps ProcessLocalSignatureMIME so that any exception leaves the signature text
        /// unchanged and is logged instead of raised.
        /// </summary>
        public string ProcessLocalSignatureImages(string strData, ref BinaryData pBinaryData)
        {
            string strRetData;

            try
            {
                strRetData = ProcessLocalSignatureMIME(strData, ref pBinaryData);

            }
            catch (Exception exA)
            {
                // Images added to pBinaryData before the exception stay there even though the text
                // is not rewritten.
                strRetData = strData;
                log.Fatal("ProcessLocalSignatureImages:Exception:" + exA.Message.ToString());
                log.Info(exA.ToString());
            }
            return strRetData;
        }





        /// <summary>
        /// Main entry for signing a parsed message; call ParseInputStream and set SentRequest
        /// first. Configure runs with images requested when the signature has images. TNEF bodies
        /// are signed next. The HTML MIME body is then signed and its images added, followed by the
        /// plain MIME body. A TNEF message still goes through the MIME steps if Configure found
        /// text parts too.
        /// </summary>
        public void AddSignatureToMime(MailSignature objSignatureObject,
                                        ref Dictionary<string, string> pLookupCache,
                                        ref EmailHeaders pEmailHeaders,
                                        ref BinaryData pBinaryData)
        {
            bool bConfigured = false;
            log.Debug("AddSignatureToMime:Start");
            // Only the signature's own images are known before the merge; images from lookups
            // appear during it.
            if (objSignatureObject.Images.Count > 0)
            {
                log.Debug("AddSignatureToMime:Calling configue(true):Images:" + objSignatureObject.Images.Count);

                Configure(true, ref pEmailHeaders);
                bConfigured = true;
            }
            else
            {
                log.Debug("AddSignatureToMime:Calling Configure(false)");
                Configure(false, ref pEmailHeaders);
            }
            // TNEF signing runs before the MIME steps.
            if (m_bTNefExist)
            {

                AddTNefSignature(objSignatureObject,
                                 ref pLookupCache, ref pEmailHeaders, ref pBinaryData);
            }
            log.Debug("AddSignatureToMime:Processing MIME email");
            // Images are added only after the HTML signature was merged and written.
            if (m_bHTMLFieldExist)
            {
                if (AddHTMLSignature(objSignatureObject,
                                     ref pLookupCache, ref pEmailHeaders, ref pBinaryData))
                {
                    AddEmailPropBinaryData(ref  pEmailHeaders, ref pBinaryData);

                    // These images were planned for by Configure(true) above, so the related level
                    // already exists.
                    foreach (SignatureImage objImage in objSignatureObject.Images)
                    {
                        log.Debug("AddSignatureToMime:Adding Mime image:" + objImage.ImageName);
                        AddMimeImage(objImage);
                    }
                    // Images that appeared only during the lookups need the related level too, so
                    // Configure is run again with images before the first of them is inserted.
                    foreach (SignatureImage objImage in pBinaryData.Images.Values)
                    {
                        // The second Configure finds any related header it added earlier and does
                        // not add another.
                        if (bConfigured == false)
                        {
                             Configure(true, ref pEmailHeaders);
                             bConfigured = true;
                        
                        }
                        log.Debug("AddSignatureToMime:Adding Mime image(lookup):" + objImage.ImageName);
                        AddMimeImage(objImage);
                    }
                }
                else
                {
                    log.Debug("AddSignatureToMime:AddHTMLSignature returned false");
                }
            }
            else
            {
                log.Debug("AddSignatureToMime:AddHTMLSignature No HTML Detected");
            }
            // The plain signature is added whatever happened to the HTML one, but after a
            // plain-to-HTML rewrite there is no plain body left.
            if (m_bPlainFieldExist)
            {
                AddPlainSignature(objSignatureObject, ref pLookupCache, ref pEmailHeaders);
            }
            else
            {
                log.Debug("AddSignatureToMime:AddPlainSignature No Plain Detected");
            }
            log.Debug("AddSignatureToMime:Plain Added(2)");
            log.Debug("AddSignatureToMime:END");
        }
        /// <summary>
        /// Merges the HTML signature into the HTML bodies of the first TNEF part, attachments
        /// included. Bodies come from compressed RTF that wraps HTML if there is any, otherwise
        /// from BodyHtml properties. Each body is merged and written back by its index, and the
        /// result is whether at least one write succeeded; a failed write sets the error state and
        /// returns false. Later TNEF parts are not looked at.
        /// </summary>
        private bool AddHTMLSignatureToTNEF(MailSignature objConfigObject,
                                            ref Dictionary<string, string> pLookupCache,
                                            ref  EmailHeaders pEmailHeaders,
                                            ref BinaryData pBinaryData)
        {
            string strContentTypeToken = "content-type: application/ms-tnef";
            string strTempData = "";
            string strTempSig;
            LookupParser objParser = new LookupParser(m_objCache);
            List<string> lstData = null;
            int iTnefCounter = 0;
            bool bWrittenWorked = false;
            strTempSig = objConfigObject.HTMLSignature;
            // Meeting bodies get the signature without line breaks or tabs.
            if (m_bIsMeetings)
            {
                strTempSig = strTempSig.Replace("\r\n", "");
                strTempSig = strTempSig.Replace("\t", "");
            }
            log.Debug("AddHTMLSignatureToTNEF:Start");
            log.Debug("AddHTMLSignatureToTNEF:Parsed");


            foreach (MimeParts objTemp in objMimePart)
            {
                log.Debug("AddHTMLSignatureToTNEF:Loop:");
                if (objTemp.Header != null)
                {
                    log.Debug("AddHTMLSignatureToTNEF:Look - not null:" + objTemp.Header);
                    // The match ignores case and covers any header containing the content type.
                    if (objTemp.Header.IndexOf(strContentTypeToken, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        log.Debug("AddHTMLSignatureToTNEF:found ns-tnef");

                        // The compressed probe returns HTML only when the RTF wraps HTML;
                        // plain-text and native RTF give an empty list here.
                        lstData = GetTNEFData(objTemp, PARSE_FORMAT.FORMAT_HTML, TNEF_FORMAT.TNEF_FORMAT_RTFCOMPRESSED);
                        if (lstData.Count == 0)
                        {
                            // m_bCompressedRTFAdded is left as it was on this path; it starts
                            // false.
                            lstData = GetTNEFData(objTemp, PARSE_FORMAT.FORMAT_HTML, TNEF_FORMAT.TNEF_FORMAT_NONE);
                            if (lstData.Count == 0)
                            {
                                log.Debug("AddHTMLSignatureToTNEF:found ns-tnef - NO HTML - nothing to do");
                                return false;
                            }
                        }
                        else
                        {
                            log.Debug("AddHTMLSignatureToTNEF:found ns-tnef compressed");
                            // Tells the write step to rebuild the RtfCompressed property rather
                            // than BodyHtml.
                            m_bCompressedRTFAdded = true;
                        }
                        log.Debug("AddHTMLSignatureToTNEF:Got Data");
                        // Lookups in the signature are resolved once, before any body is merged.
                        objParser.FindCommand(ref pLookupCache, ref pEmailHeaders, ref strTempSig, PARSE_FORMAT.FORMAT_HTML, ref pBinaryData);

                        // iTnefCounter follows the list index, which is the occurrence number
                        // WriteRawTNEFData replaces.
                        foreach (string strData in lstData)
                        {
                            log.Debug("AddHTMLSignatureToTNEF:LSDataLoop:" + iTnefCounter);
                            // No existing BinaryData images are used by the merge; the header code
                            // from the configuration goes into the HTML head.
                            if (MergeData(ref strTempData,
                                                strTempSig,
                                                strData,
                                                PARSE_FORMAT.FORMAT_HTML,
                                                objConfigObject.InsertType,
                                                objConfigObject.InsertPosition,
                                                m_objCache.GetModifierFromName(objConfigObject),
                                                objConfigObject.HeaderCode,
                                                ref pBinaryData))
                            {
                                // Only the last merged body is kept as the final HTML when there
                                // are several.
                                m_objSentItem.FinalHTML = strTempData;
                                log.Debug("AddHTMLSignatureToTNEF:Got Merged data");
                                // The flag stays set unless the later plain pass finds no
                                // compressed RTF and takes the plain body instead.
                                if (m_bCompressedRTFAdded)
                                {
                                    // Each write re-reads the part's current RawData, so several
                                    // bodies are written into the same stream one after another.
                                    if (!WriteRawTNEFData(objTemp, strTempData, iTnefCounter, PARSE_FORMAT.FORMAT_HTML, TNEF_FORMAT.TNEF_FORMAT_RTFCOMPRESSED))
                                    {
                                        log.Debug("AddHTMLSignatureToTNEF:WriteRaw FORMAT_RTFCOMPRESSEDPLAIN faiuled - rteuning false");
                                        m_bErrorState = true;
                                        return false;
                                    }
                                }
                                else if (!WriteRawTNEFData(objTemp, strTempData, iTnefCounter, PARSE_FORMAT.FORMAT_HTML, TNEF_FORMAT.TNEF_FORMAT_NONE))
                                {
                                    log.Debug("AddHTMLSignatureToTNEF:RawData failed return false");
                                    m_bErrorState = true;
                                    return false;
                                }
                                log.Debug("AddHTMLSignatureToTNEF:Raw Data written OK");
                                bWrittenWorked = true;
                            }
                            else
                            {
                                log.Debug("AddHTMLSignatureToTNEF:MergeData returned false");
                            }
                            // The counter moves on whether or not this body was merged, so indexes
                            // stay aligned with the list.
                            iTnefCounter++;
                            log.Debug("AddHTMLSignatureToTNEF:LSDataLoop=END");
                        }
                        log.Debug("AddHTMLSignatureToTNEF:End-true");
                        // Returns as soon as the first TNEF part has been handled.
                        return bWrittenWorked;
                    }
                }//if (objTemp.Header != null)
            }
            log.Debug("AddHTMLSignatureToTNEF:End-false-no sig added");
            return false;
        }
        /// <summary>
        /// Merges the plain signature into the plain bodies of the first TNEF part. Bodies come
        /// from compressed RTF made from text if there is any, otherwise from Body properties.
        /// m_bCompressedRTFAdded is set from what was found, so the write step targets the right
        /// property. Returns true once a TNEF part with plain bodies is found, even if no merge
        /// happened; a failed write sets the error state and returns false.
        /// </summary>
        private bool AddPlainSignatureToTNEF(MailSignature objConfigObject, ref Dictionary<string, string> pLookupCache, ref EmailHeaders pEmailHeaders)
        {
            string strContentTypeToken = "content-type: application/ms-tnef";
            string strTempData = "";
            String strTempSig;
            LookupParser objParser = new LookupParser(m_objCache);
            List<string> lstData = null;
            int iTnefCounter = 0;

            // Plain signatures carry no images, so the merge and lookups get null.
            BinaryData bdJunk = null; //we dont use images

            strTempSig = objConfigObject.PlainSignature;
            log.Debug("AddPlainSignatureToTNEF:Start");


            log.Debug("AddPlainSignatureToTNEF:Parsed");
            foreach (MimeParts objTemp in objMimePart)
            {
                log.Debug("AddPlainSignatureToTNEF:loop");
                if (objTemp.Header != null)
                {
                    log.Debug("AddPlainSignatureToTNEF:Not Null:" + objTemp.Header);
                    if (objTemp.Header.IndexOf(strContentTypeToken, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        log.Debug("AddPlainSignatureToTNEF:found ms-tnef");
                        // After the HTML pass has written HTML-wrapping compressed RTF, this probe
                        // finds no text-made RTF and the Body path below is used.
                        lstData = GetTNEFData(objTemp, PARSE_FORMAT.FORMAT_PLAINTEXT, TNEF_FORMAT.TNEF_FORMAT_RTFCOMPRESSED);
                        if (lstData.Count == 0)
                        {
                            // Clearing the flag makes the write step target the Body property.
                            m_bCompressedRTFAdded = false;
                            lstData = GetTNEFData(objTemp, PARSE_FORMAT.FORMAT_PLAINTEXT, TNEF_FORMAT.TNEF_FORMAT_NONE);
                            if (lstData.Count == 0)
                            {
                                log.Debug("AddPlainSignatureToTNEF:GetTNefData return no HTML DATA");
                                return false;
                            }
                            else
                            {
                                log.Debug("AddPlainSignatureToTNEF:GetTNefData returned  PLAIN Text DATA");
                            }
                        }
                        else
                        {
                            // The RTF was made from text, so the new plain text is written back as
                            // compressed RTF, and HandleMAPIProperty also refreshes Body.
                            m_bCompressedRTFAdded = true;
                        }
                        log.Debug("AddPlainSignatureToTNEF:Got Data");
                        // Lookups are resolved once for plain text, without images.
                        objParser.FindCommand(ref pLookupCache, ref pEmailHeaders, ref strTempSig, PARSE_FORMAT.FORMAT_PLAINTEXT, ref bdJunk);
                        foreach (string strData in lstData)
                        {
                            log.Debug("AddPlainSignatureToTNEF:LSDataLoop:" + iTnefCounter);

                            // No header markup is passed for plain text.
                            if (MergeData(ref strTempData,
                                                strTempSig,
                                                strData,
                                                PARSE_FORMAT.FORMAT_PLAINTEXT,
                                                objConfigObject.InsertType,
                                                objConfigObject.InsertPosition,
                                                m_objCache.GetModifierFromName(objConfigObject),
                                                "",
                                                ref bdJunk))
                            {
                                this.m_objSentItem.FinalPlain = strTempData;
                                log.Debug("AddPlainSignatureToTNEF:Merged");
                                // The flag set above chooses which property WriteRawTNEFData
                                // replaces.
                                if (m_bCompressedRTFAdded)
                                {
                                    if (!WriteRawTNEFData(objTemp,
                                            strTempData,
                                            iTnefCounter,
                                            PARSE_FORMAT.FORMAT_PLAINTEXT, TNEF_FORMAT.TNEF_FORMAT_RTFCOMPRESSED))
                                    {
                                        log.Debug("AddPlainSignatureToTNEF:WriteRaw FORMAT_RTFCOMPRESSEDPLAIN faiuled - rteuning false");
                                        m_bErrorState = true;
                                        return false;
                                    }
                                }
                                else if (!WriteRawTNEFData(objTemp,
                                                strTempData,
                                                iTnefCounter,
                                                PARSE_FORMAT.FORMAT_PLAINTEXT, TNEF_FORMAT.TNEF_FORMAT_NONE))
                                {
                                    log.Debug("AddPlainSignatureToTNEF:WriteRaw faiuled - rteuning false");
                                    m_bErrorState = true;
                                    return false;
                                }
                                log.Debug("AddPlainSignatureToTNEF:SWriteRaw OK");
                            }
                            else
                            {
                                log.Debug("AddPlainSignatureToTNEF:MERGEDATA Failed");
                            }
                            iTnefCounter++;
                        }
                        log.Debug("AddPlainSignatureToTNEF:End-true");
                        // True means a TNEF part with plain bodies was found, not that a signature
                        // was added.
                        return true;
                    }
                } //if (objTemp.Header != null)
            }
            log.Debug("AddPlainSignatureToTNEF:End-false = no sig");
            return false;
        }
        /// <summary>
        /// Returns the HTML body of the first part in list order that is either a TNEF part or a
        /// text/html part. TNEF bodies come from HTML-wrapping compressed RTF or BodyHtml and are
        /// joined with CRLF. A TNEF part with no HTML ends the search with "". No part of either
        /// kind also gives "".
        /// </summary>
        public string GetHTMLBodyCommon(ref EmailHeaders pEmailHeaders)
        {
            string strContentTypeToken = "content-type: application/ms-tnef";
            String strHTMLToken = "content-type: text/html";

            List<string> lstData = null;
            string strRetVal = "";
            // Parts are taken in list order, and the first matching one decides the result.
            foreach (MimeParts objTemp in objMimePart)
            {
                if (objTemp.Header != null)
                {
                    // The TNEF test comes first, so a TNEF header is never treated as text/html.
                    if (objTemp.Header.IndexOf(strContentTypeToken, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        lstData = GetTNEFData(objTemp, PARSE_FORMAT.FORMAT_HTML, TNEF_FORMAT.TNEF_FORMAT_RTFCOMPRESSED);
                        // Compressed RTF is tried before BodyHtml, the same order the signing
                        // uses.
                        if (lstData.Count == 0)
                        {
                            lstData = GetTNEFData(objTemp, PARSE_FORMAT.FORMAT_HTML, TNEF_FORMAT.TNEF_FORMAT_NONE);
                            if (lstData.Count == 0)
                            {
                                // The search stops here; text/html parts later in the list are not
                                // checked.
                                return "";
                            }
                            else
                            {
                                // Several bodies become one string separated by CRLF.
                                strRetVal = String.Join("\r\n", lstData.ToArray());
                                break;
                            }
                        }
                        else
                        {
                            strRetVal = String.Join("\r\n", lstData.ToArray());
                            break;
                        }
                    }
                    else if (objTemp.Header.IndexOf(strHTMLToken, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // GetData also sets the error state if the body cannot be decoded.
                        strRetVal = GetData(objTemp, ref pEmailHeaders);
                        break;
                    }
                }
            }
            return strRetVal;
        }
        /// <summary>
        /// Plain-text counterpart of GetHTMLBodyCommon: the first TNEF or text/plain part decides.
        /// A TNEF part gives its text-made compressed RTF or Body contents joined with CRLF, or ""
        /// if it has neither. Attached text parts count as well.
        /// </summary>
        public string GetPlainBodyCommon(ref EmailHeaders pEmailHeaders)
        {
            string strContentTypeToken = "content-type: application/ms-tnef";
            String strPlainToken = "content-type: text/plain";

            List<string> lstData = null;
            string strRetVal = "";
            foreach (MimeParts objTemp in objMimePart)
            {
                if (objTemp.Header != null)
                {
                    if (objTemp.Header.IndexOf(strContentTypeToken, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        log.Debug("AddPlainSignatureToTNEF:found ms-tnef");
                        lstData = GetTNEFData(objTemp, PARSE_FORMAT.FORMAT_PLAINTEXT, TNEF_FORMAT.TNEF_FORMAT_RTFCOMPRESSED);
                        if (lstData.Count == 0)
                        {
                            lstData = GetTNEFData(objTemp, PARSE_FORMAT.FORMAT_PLAINTEXT, TNEF_FORMAT.TNEF_FORMAT_NONE);
                            if (lstData.Count == 0)
                            {
                                return "";
                            }
                            else
                            {
                                strRetVal = String.Join("\r\n", lstData.ToArray());
                                break;
                            }
                        }
                        else
                        {
                            strRetVal = String.Join("\r\n", lstData.ToArray());
                            break;
                        }

                    }
                    else if (objTemp.Header.IndexOf(strPlainToken, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        strRetVal = GetData(objTemp, ref pEmailHeaders);
                        break;
                    }
                }
            }
            return strRetVal;
        }
        /// <summary>
        /// Resolves lookups in the HTML signature, then merges it into the first text/html part for
        /// which MergeData returns true and writes that part back. Parts where the merge returns
        /// false keep their body and the search goes on. Attached HTML parts are included. Returns
        /// false when no part merged, or with the error state set when the write failed.
        /// </summary>
        private bool AddHTMLSignature(MailSignature objConfigObject, ref Dictionary<string, string> pLookupCache, ref EmailHeaders pEmailHeaders, ref BinaryData pBinaryData)
        {
            string strContentTypeToken = "content-type: text/html";
            string strTempData;
            string strTempSig;
            LookupParser objParser = new LookupParser(m_objCache);
            // The signature is copied to a local so the lookups resolved below do not change the
            // configuration object.
            strTempSig = objConfigObject.HTMLSignature;
            log.Debug("AddHTMLSignature:Start");

            //find the label/command in the signature
            objParser.FindCommand(ref pLookupCache, ref pEmailHeaders, ref strTempSig, PARSE_FORMAT.FORMAT_HTML, ref pBinaryData);

            log.Debug("AddHTMLSignature:Parsed");
            // Parts are tried in list order; only the first successful merge is written.
            foreach (MimeParts objTemp in objMimePart)
            {
                log.Debug("AddHTMLSignature:Loop");
                if (objTemp.Header != null)
                {
                    log.Debug("AddHTMLSignature:Loop - not null:" + objTemp.Header);
                    if (objTemp.Header.IndexOf(strContentTypeToken, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        log.Debug("AddHTMLSignature:Loop-founf text/html");
                        // Decode failures give "" and set the error state, but the merge still
                        // runs on that text.
                        strTempData = GetData(objTemp, ref pEmailHeaders);
                        log.Debug("AddHTMLSignature:Got Data");
                        // strTempData is both input and output: the input goes by value, and
                        // pstrFinal receives the merged text.
                        if (MergeData(ref strTempData,
                                            strTempSig,
                                            strTempData,
                                            PARSE_FORMAT.FORMAT_HTML,
                                            objConfigObject.InsertType,
                                            objConfigObject.InsertPosition,
                                            m_objCache.GetModifierFromName(objConfigObject),
                                            objConfigObject.HeaderCode,
                                            ref pBinaryData))
                        {
                            m_objSentItem.FinalHTML = strTempData;

                            log.Debug("AddHTMLSignature:Merged data");
                            // WriteRawData may switch the part to UTF-8 and base64 when the merged
                            // text does not fit its charset.
                            if (!WriteRawData(objTemp, strTempData, ref pEmailHeaders))
                            {
                                log.Debug("AddHTMLSignature:WriteRaw FAILED - returning false");
                                m_bErrorState = true;
                                return false;
                            }

                            log.Debug("AddHTMLSignature:WriteRaw OK - returning true");
                            // Only one HTML part is signed.
                            return true;
                        }
                        // A false merge, for example no signature for a new message under
                        // REPLYONLY, leaves the part untouched.
                        log.Debug("AddHTMLSignature:MergeData retunred false");
                    }
                }//if (objTemp.Header != null)
            }
            log.Debug("AddHTMLSignature:End-false-no html");
            return false;
        }


        /// <summary>
        /// Plain-text counterpart of AddHTMLSignature: lookups are resolved without images, and the
        /// first text/plain part for which MergeData returns true is merged, written and recorded
        /// as the final plain body. No header markup is used.
        /// </summary>
        private bool AddPlainSignature(MailSignature objConfigObject, ref Dictionary<string, string> pLookupCache, ref EmailHeaders pEmailHeaders)
        {
            string strContentTypeToken = "content-type: text/plain";
            string strTempData;
            String strTempSig;

            LookupParser objParser = new LookupParser(m_objCache);
            log.Debug("AddPlainSignature:Start");

            strTempSig = objConfigObject.PlainSignature;
            BinaryData bdJunk = null; //we dont use images
            // BinaryData is null here, so lookups in plain signatures cannot add images.
            objParser.FindCommand(ref pLookupCache, ref pEmailHeaders, ref strTempSig, PARSE_FORMAT.FORMAT_PLAINTEXT, ref bdJunk);

            log.Debug("AddPlainSignature:Parsed");
            foreach (MimeParts objTemp in objMimePart)
            {
                log.Debug("AddPlainSignature:Loop");
                if (objTemp.Header != null)
                {
                    log.Debug("AddPlainSignature:Loop-not null:" + objTemp.Header);
                    if (objTemp.Header.IndexOf(strContentTypeToken, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        log.Debug("AddPlainSignature:Found plain text");
                        // Attached text parts are not skipped here; the first text/plain header in
                        // list order is used.
                        strTempData = GetData(objTemp, ref pEmailHeaders);
                        log.Debug("AddPlainSignature:Got data");
                        if (MergeData(ref strTempData,
                                        strTempSig,
                                        strTempData,
                                        PARSE_FORMAT.FORMAT_PLAINTEXT,
                                        objConfigObject.InsertType,
                                        objConfigObject.InsertPosition,
                                        m_objCache.GetModifierFromName(objConfigObject),
                                        "",
                                        ref bdJunk))
                        {
                            this.m_objSentItem.FinalPlain = strTempData;
                            log.Debug("AddPlainSignature:Merged");
                            if (!WriteRawData(objTemp, strTempData, ref pEmailHeaders))
                            {
                                log.Debug("AddPlainSignature:WriteRaw failed - returning false");
                                m_bErrorState = true;
                                return false;
                            }

                            log.Debug("AddPlainSignature:WriteRaw OK - returning true");
                            return true;
                        }
                        log.Debug("AddPlainSignature:MergeDatas returned false");
                    }
                }//if (objTemp.Header != null)
            }
            log.Debug("AddPlainSignature:End-false-no plain");
            return false;
        }
        #endregion


        #region Writestuff
        /// <summary>
        /// Writes the two-byte CR LF line ending used between header lines, delimiters and bodies.
        /// </summary>
        private void WriteCRLFToStream(Stream stOut)
        {
            log.Debug(" WriteCRLFToStream:Start");
            byte b13 = 0x0d;
            byte b10 = 0x0a;
            stOut.WriteByte(b13);
            stOut.WriteByte(b10);
            log.Debug(" WriteCRLFToStream:End");
        }

        /// <summary>
        /// Trims the header and, when it is 76 characters or longer, folds it by putting CRLF
        /// before spaces so each space starts a continuation line. The first break is at the first
        /// space at or after index 60; each later search starts 60 characters past the previous
        /// space's original index. A line with no space after that point is left long.
        /// </summary>
        public string MakeMIMEHeader(string strIn)
        {
            int ipos = 60;
            int iSpacePos = 0;

            bool bFinish = false;
            // Trimming first stops a leading or trailing space from producing an empty folded
            // line.
            strIn = strIn.Trim();
            log.Debug("MakeMIMEHeader:Start:" + strIn);
            iSpacePos = strIn.Length;
            // Shorter headers already fit the 76-character limit and are returned as they are.
            if (strIn.Length < 76)
            {
                log.Debug("MakeMIMEHeader:<76:");
                return strIn;

            }
            do
            {
                log.Debug("MakeMIMEHeader:<76:");
                // The space stays and becomes the first character of the next line, which is what
                // marks it as a continuation.
                iSpacePos = strIn.IndexOf(" ", ipos);
                if (iSpacePos == -1)
                {
                    bFinish = true;
                }
                else
                {
                    // For a 100-character header with spaces at 65 and 80, CRLF goes in at 65; the
                    // next start is 125, past the new length of 102, so folding stops.
                    strIn = strIn.Insert(iSpacePos, "\r\n");
                    // The search start is counted from the space's index before the insert, so the
                    // next line is searched from about 58 characters in.
                    ipos = iSpacePos + 60;
                    // Once the string is shorter than the next start, no further fold is needed.
                    if (strIn.Length < ipos)
                    {
                        bFinish = true;
                    }
                }
            }
            while (!bFinish);
            log.Debug("MakeMIMEHeader:End");
            return strIn;
        }

        /// <summary>
        /// Writes every value of every message header as "Name: value", folded by MakeMIMEHeader
        /// and ended with CRLF, in the order the collection gives. Text is written as ASCII, so
        /// non-ASCII characters become '?'.
        /// </summary>
        private void WriteAllHeaders(Stream stOut, ref EmailHeaders pEmailHeaders)
        {
            string strInter;
            byte[] b;
            ASCIIEncoding encASCII = new ASCIIEncoding();

            // A header name with several values is written once per value.
            foreach (KeyValuePair<string, List<string>> pEntry in pEmailHeaders)
            {
                strInter = "";
                foreach (string s in pEntry.Value)
                {

                    // Unlike the TNEF layout in WriteToStream, an empty value is written as "Name:
                    // " with a space, which MakeMIMEHeader then trims.
                    strInter = MakeMIMEHeader(pEntry.Key + ": " + s) + "\r\n";

                    b = encASCII.GetBytes(strInter);
                    stOut.Write(b, 0, b.Length);

                }
            }
        }

        /// <summary>
        /// Writes the whole message. A TNEF message without a mixed level uses a fixed layout:
        /// preamble, an ms-tnef Content-Type line, the message headers, a blank line and the first
        /// part's body. Any other message is written as headers, or preamble for TNEF, followed by
        /// each part's delimiter, header and body in list order. For TNEF inside mixed, the first
        /// part contributes only its first header line and its continuations, followed by the
        /// message headers.
        /// </summary>
        public void WriteToStream(Stream stOut, ref EmailHeaders pEmailHeaders)
        {
            ASCIIEncoding encASCII = new ASCIIEncoding();
            log.Debug("WriteToStream:Start");
            byte[] btemp;
            // The single-TNEF layout writes only objMimePart[0], so the TNEF part must be the
            // first entry.
            if (m_bTNefExist && m_bMixed == false)
            {
                log.Debug("WriteToStream:Start-ntef");
                string strTemp;
                // The TNEF Content-Type is written with a fixed file name, whatever the original
                // header said.
                string strNef = "Content-Type: application/ms-tnef; name=\"winmail.dat\"\r\n";
                // The preamble is written without a trailing CRLF, so one is added after it.
                btemp = encASCII.GetBytes(m_strPreamble);
                stOut.Write(btemp, 0, btemp.Length);
                log.Debug("WriteToStream:preamble writtem");
                WriteCRLFToStream(stOut);
                //write tnef prolog
                btemp = encASCII.GetBytes(strNef);
                stOut.Write(btemp, 0, btemp.Length);
                log.Debug("WriteToStream:ntef written");

                //write tnef headers
                foreach (KeyValuePair<string, List<string>> pEntry in pEmailHeaders)
                {
                    strTemp = "";
                    foreach (string s in pEntry.Value)
                    {
                        // Empty header values are written as "Name:" with no space.
                        if (s.Length != 0)
                        {
                            strTemp = MakeMIMEHeader(pEntry.Key + ": " + s) + "\r\n";
                        }
                        else
                        {
                            strTemp = MakeMIMEHeader(pEntry.Key + ":") + "\r\n";
                        }
                        btemp = encASCII.GetBytes(strTemp);
                        stOut.Write(btemp, 0, btemp.Length);
                    }
                }
                log.Debug("WriteToStream:Headers written");
                // The blank line separates the headers from the TNEF body.
                WriteCRLFToStream(stOut);
                // The first part's RawData, already re-encoded by the TNEF write steps, is the
                // whole body.
                stOut.Write(objMimePart[0].RawData, 0, objMimePart[0].RawData.Length);
                log.Debug("WriteToStream:Mimepart written");
                WriteCRLFToStream(stOut);

            }
            else
            {

                
                log.Debug("WriteToStream:Start-mime");
                // TNEF inside a mixed message still writes the preamble first, and the message
                // headers are written later with the first part.
                if (m_bTNefExist)
                { //write tnef body
                    btemp = encASCII.GetBytes(m_strPreamble);
                    stOut.Write(btemp, 0, btemp.Length);
                    log.Debug("WriteToStream:preamble writtem");
                    WriteCRLFToStream(stOut);
                }
                else
                {
                    //write all headers
                    WriteAllHeaders(stOut, ref pEmailHeaders);
                    log.Debug("WriteToStream:Headers writtem");
                }

                // Only the first part is treated specially, and only when TNEF was found.
                bool bFirstTnefPart;
                bFirstTnefPart = true;
                foreach (MimeParts objTemp in objMimePart)
                {
                    // The first part's own delimiter and body are not written; only its leading
                    // header line is, ahead of the message headers.
                    if (m_bTNefExist && bFirstTnefPart)
                    {
                        string strHeaderX = objTemp.Header;
                        string strHeader = "";
                        // RemoveEmptyEntries drops the blank entries left by consecutive or
                        // trailing CRLFs.
                        foreach (string strTemp1 in strHeaderX.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (strHeader == "")
                            {
                                strHeader = strTemp1 + "\r\n";
                            }
                            else
                            {
                                int iPos = strTemp1.IndexOf(" ");
                                int iPos2 = strTemp1.IndexOf("\t");
                                // Lines starting with a space or tab continue the first header
                                // line and are kept with it.
                                if (iPos == 0 || iPos2 == 0)
                                {

                                    strHeader = strHeader + strTemp1 + "\r\n";
                                }
                                else
                                {
                                    // The first non-continuation line ends the copy; later header
                                    // lines of the first part are not written.
                                    break;
                                }
                            }
                        }
                        btemp = encASCII.GetBytes(strHeader);
                        stOut.Write(btemp, 0, btemp.Length);
                        // The message headers follow straight after, and the blank line then ends
                        // the header block.
                        WriteAllHeaders(stOut, ref pEmailHeaders);
                        WriteCRLFToStream(stOut);
                        bFirstTnefPart = false;
                    }
                    else
                    {
                        log.Debug("WriteToStream:Loop Mime parts");
                        // Parts without a delimiter, such as a top-level header or the opening
                        // related header in a non-mixed message, are written without one.
                        if (objTemp.Boundary != "")
                        {
                            log.Debug("WriteToStream:Loop Mime parts=Added boundary");
                            btemp = encASCII.GetBytes(objTemp.Boundary);
                            stOut.Write(btemp, 0, btemp.Length);
                            WriteCRLFToStream(stOut);
                        }
                        // Closing-delimiter entries have an empty header and write only their
                        // delimiter.
                        if (objTemp.Header != "")
                        {
                            log.Debug("WriteToStream:Loop Mime parts=Added Header");
                            btemp = encASCII.GetBytes(objTemp.Header);
                            stOut.Write(btemp, 0, btemp.Length);
                            // A header ending in CRLF needs one more CRLF for the blank line; one
                            // without needs two, one to end its last line and one for the blank
                            // line.
                            if (objTemp.Header.EndsWith("\r\n"))
                            {
                                WriteCRLFToStream(stOut);
                            }
                            else
                            {
                                WriteCRLFToStream(stOut);
                                WriteCRLFToStream(stOut);
                            }
                        }
                        // A null body means a header-only entry.
                        if (objTemp.RawData != null)
                        {
                            log.Debug("WriteToStream:Loop Mime parts=Added Raw");
                            stOut.Write(objTemp.RawData, 0, objTemp.RawData.Length);
                            WriteCRLFToStream(stOut);
                        }
                    }
                    log.Debug("WriteToStream:Loop Mime parts-END");
                }
            }
            log.Debug("WriteToStream:End");
        }


        /// <summary>
        /// Builds the delimiter line that opens a child of a part with the given boundary: "" for a
        /// top-level part, otherwise "--" plus the boundary.
        /// </summary>
        private string MakeBoundary(string strParentBoundary)
        {
            log.Debug("MakeBoundary:Start");
            // An empty parent means the part is at the top level, and no delimiter line goes
            // before it.
            if (strParentBoundary == "")
            {
                log.Debug("MakeBoundary:End-Empty");
                return "";
            }
            else
            {
                log.Debug("MakeBoundary:End");
                return ("--" + strParentBoundary);
            }
        }

        /// <summary>
        /// Parses one part and, for a multipart, its children, appending entries in document order.
        /// The header is strLine plus the lines up to the next blank line. A part without boundary=
        /// is a leaf whose body runs to the parent's delimiter, or to the end at top level. A
        /// multipart keeps its own preamble bytes as its body, then each child's bytes are parsed
        /// by a nested call on its own reader until the closing "--boundary--" line. For mixed text
        /// plus attachment the entries are: mixed header, text part, attachment part, then "--m--".
        /// </summary>
        public void LoadContentType(string strParentBoundary, RawMimeReader reader, string strLine, ref int iCounter)
        {
            string strTemp = "";
            string strBoundary;
            byte[] bytes;
            bool bExitParentBoundary = false;
            // A failure anywhere earlier stops all further parsing.
            if (m_bErrorState)
            {
                log.Warn("LoadContentType:Detected error state: exiting....");
                return;
            }
            log.Debug("LoadContentType:Start:" + iCounter);
            // iCounter rises on entry and falls on exit, so it measures nesting depth; more than
            // 1000 levels throws an ArgumentException.
            iCounter++;
            if (iCounter > 1000)
            {
                log.Fatal("LoadContentType:Possible infinite loop counter=" + iCounter);
                throw new ArgumentException("iCounter exceeded limit");
            }

            // Children are called with "" because their first header line has not been read yet.
            if (strLine == "")
            {
                log.Debug("LoadContentType:Empty input line");
                strTemp = ReadDataTillNextEmptyLine(reader);
            }
            else
            {
                strTemp = strLine + "\r\n" + ReadDataTillNextEmptyLine(reader);
            }
            log.Debug("LoadContentType:Got Header:" + strTemp);

            // The boundary= parameter, if present, makes this a multipart part.
            strBoundary = StringTools.GetNamedParam("boundary=", strTemp);
            log.Debug("LoadContentType:Got boundary:" + strBoundary);
            // A leaf part: its body is everything up to the parent's next delimiter.
            if (strBoundary == "")
            {
                log.Debug("LoadContentType:Empty boundary");
                string strBoundary1 = "";
                // A top-level leaf is a single-part message, so its body is the rest of the
                // stream.
                if (strParentBoundary == "")
                {
                    log.Debug("LoadContentType:Empty boundary -no parent reading till end of stream");
                    bytes = reader.ReadToEnd();
                }
                else
                {
                    log.Debug("LoadContentType:Empty boundary - with parent");
                    strBoundary1 = "--" + strParentBoundary;
                    log.Debug("LoadContentType:lookup for boundary:" + strBoundary1);
                    // A child reader holds only its own bytes, so this read normally ends at the
                    // end of that buffer.
                    bytes = reader.GetRawDataTillBoundary(strBoundary1);
                }
                log.Debug("LoadContentType:Got buffer:" + bytes.Length);
                new ASCIIEncoding().GetString(bytes);

                MimeParts objTemp = new MimeParts();
                // The delimiter recorded for a leaf is the one that opens it in the parent, so
                // WriteToStream writes it before the part.
                objTemp.Boundary = strBoundary1;
                objTemp.Header = strTemp;
                objTemp.RawData = bytes;
                objMimePart.Add(objTemp);
                log.Debug("LoadContentType:Empty boundary-added mime part");




            }
            else
            {
                log.Debug("LoadContentType:With boundary");
                // The opening and closing delimiter lines of this part's children.
                string strBoundWithDash = "--" + strBoundary;
                string strEndBoundary = "--" + strBoundary + "--";
                log.Debug("LoadContentType:With boundary-read till start B:" + strBoundWithDash);

                // Bytes before the first child delimiter are the multipart's own preamble and are
                // kept as its body.
                bytes = reader.GetRawDataTillBoundary(strBoundWithDash);

                log.Debug("LoadContentType:With boundary-got buffer:" + bytes.Length);
                new ASCIIEncoding().GetString(bytes);
                MimeParts objTemp = new MimeParts();
                // The multipart entry records its parent's delimiter, or none at top level.
                objTemp.Boundary = MakeBoundary(strParentBoundary);
                objTemp.Header = strTemp;
                // An empty preamble leaves RawData null, so WriteToStream writes no body line for
                // it.
                if (bytes.Length != 0)
                {
                    log.Debug("LoadContentType:With boundary - added RAW");
                    objTemp.RawData = bytes;
                }


                objMimePart.Add(objTemp);
                log.Debug("LoadContentType:With boundary - added mime part");
                // The loop handles one child per pass until the closing delimiter is read.
                bExitParentBoundary = false;
                //start to embed
                do
                {
                    if (m_bErrorState)
                    {
                        log.Warn("LoadContentType:Detected error state(2): exiting....");
                        return;
                    }
                    string strTempX;
                    // The line read here is compared with the closing delimiter; any other line,
                    // the opening delimiter of the next child, is dropped, and the child's bytes
                    // are read after it.
                    strTempX = reader.ReadStringLine();
                    // Running out of data before the closing delimiter marks the message as
                    // invalid and stops parsing.
                    if (strTempX == null)
                    {
                        log.Fatal("LoadContentType:SanityCheck Failure - invalid MIME: got null when expecting string");
                        m_bErrorState = true;
                        return;
                    }
                    log.Debug("LoadContentType:With boundary-read current:" + strTempX);
                    // The closing delimiter is recorded as its own entry with an empty header so
                    // WriteToStream writes it back.
                    if (strTempX == strEndBoundary)
                    {
                        log.Debug("LoadContentType:With boundary-current=endB");
                        bExitParentBoundary = true;
                        objTemp = new MimeParts();

                        objTemp.Boundary = strEndBoundary;
                        objTemp.Header = "";
                        objMimePart.Add(objTemp);
                        log.Debug("LoadContentType:With boundary - added mime part ENDB");
                    }
                    else
                    {
                        log.Debug("LoadContentType:With boundary - not ENDB");
                        // The child's bytes run up to the next delimiter of this part, so a nested
                        // call never reads past its own child.
                        bytes = reader.GetRawDataTillBoundary(strBoundWithDash);

                        log.Debug("LoadContentType:With boundary - not ENDB: read buffer:" + bytes.Length);
                        new ASCIIEncoding().GetString(bytes);
                        // A separate reader over just these bytes keeps the nested parse inside
                        // the child.
                        RawMimeReader obj = new RawMimeReader(new MemoryStream(bytes));
                        log.Debug("LoadContentType:With boundary - not ENDB: calling LOAD with counter:" + iCounter);
                        // This part's boundary becomes the child's parent boundary, so each child
                        // entry records "--" plus this boundary as its opening line.
                        LoadContentType(strBoundary, obj, "", ref iCounter);

                    }
                    log.Debug("LoadContentType:With boundary-read current END LOOP:" + strTempX);
                } while (!bExitParentBoundary);
                log.Debug("LoadContentType:With boundary: END");
            }
            // Depth goes back down on a normal return; the early returns on error leave it raised,
            // but the error state stops parsing anyway.
            iCounter--;
            log.Debug("LoadContentType:END:" + iCounter);
        }

        /// <summary>
        /// Parses a whole message from the start of stIn. Lines up to the first line starting with
        /// "Content-Type", ignoring case, become m_strPreamble, and LoadContentType parses the rest
        /// as the single top-level part. A stream with no such line ends up entirely in the
        /// preamble with no parts. pEmailHeaders is not touched here.
        /// </summary>
        public void ParseInputStream(Stream stIn, ref EmailHeaders pEmailHeaders)
        {
            // Only the preamble is reset; parts from an earlier call stay in the list.
            m_strPreamble = "";
            string strCurrentLine;
            string strContentCheck = "Content-Type";
            // The stream must be seekable, since reading always starts from position 0.
            stIn.Position = 0;
            log.Debug("ParseInputStream:Start");
            RawMimeReader reader = new RawMimeReader(stIn);

            strCurrentLine = reader.ReadStringLine();

            // The loop ends at end of data, or after the top-level part has been parsed.
            while (strCurrentLine != null)
            {
                // The first Content-Type line starts the top-level part, and it is passed on so
                // LoadContentType can add the lines that follow it.
                if (strCurrentLine.StartsWith(strContentCheck, System.StringComparison.OrdinalIgnoreCase))
                {
                    int iCounter = 0;
                    // The depth counter starts at 0 for the top-level part.
                    LoadContentType("", reader, strCurrentLine, ref iCounter);
                    break;
                }
                else
                {
                    // Header lines are joined with CRLF and have no trailing CRLF, which
                    // WriteToStream adds when it writes them.
                    if (m_strPreamble == "")
                    {
                        m_strPreamble = strCurrentLine;
                    }
                    else
                    {
                        m_strPreamble = m_strPreamble + "\r\n" + strCurrentLine;
                    }

                    strCurrentLine = reader.ReadStringLine();


                }
            }
            log.Debug("ParseInputStream:End");
        }



        #endregion
        #endregion

    }
}
