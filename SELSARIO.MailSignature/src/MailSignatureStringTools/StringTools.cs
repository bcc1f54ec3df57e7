using System;
using System.Collections.Generic;
using System.Data;
using SELSARIO.MailSignatureEmailHeaders;
using log4net;
using SELSARIO.MailSignatureEnumerations;
using System.Text;
using System.Text.RegularExpressions;

namespace SELSARIO.MailSignatureStringTools
{
    public static class StringTools
    {
        private static readonly ILog m_log = LogManager.GetLogger(typeof(StringTools));

        public static SOURCE_DIRECTORY GetDirFromString(string strIn)
        {

            if (strIn == "1")
                return SOURCE_DIRECTORY.SOURCE_DIRECTORY_ACTIVEDIRECTORY;
            if (strIn == "2")
                return SOURCE_DIRECTORY.SOURCE_DIRECTORY_GRAPHAPI;

            m_log.Warn("GetDirFromString: Unknown DirString returningf AD" + strIn);
            return SOURCE_DIRECTORY.SOURCE_DIRECTORY_ACTIVEDIRECTORY; // AD is Default
        }

        public static CHANGE_MONITOR_TYPE GetMonitorFromString(string strIn)
        {

            if (strIn == "1")
                return CHANGE_MONITOR_TYPE.CHANGE_MONITOR_TYPE_SQLBROKER;
            if (strIn == "2")
                return CHANGE_MONITOR_TYPE.CHANGE_MONITOR_TYPE_NONE;

            m_log.Warn("GetMonitorFromString: Unknown DirString returning SQLBroker" + strIn);
            return CHANGE_MONITOR_TYPE.CHANGE_MONITOR_TYPE_SQLBROKER; // SQLBroker is Default
        }

        public static GRAPH_CLIENTTYPE GetClientType(string strClientType)
        {
            switch(strClientType)
            {
                case "M":
                    return GRAPH_CLIENTTYPE.GRAPH_CLIENTTYPE_MULTITENANT_FROMCONFIGFILE;
                
                case "":
                    return GRAPH_CLIENTTYPE.GRAPH_CLIENTTYPE_OLD;
                default:
                    return GRAPH_CLIENTTYPE.GRAPH_CLIENTTYPE_OLD;
            }           
        }

        public static string GetImageExtention(string strData)
        {

            // Base 64 of files indicate the extention like.

            Dictionary<string, string> knownTypes = new Dictionary<string, string>();
            knownTypes.Add("/9J/4AA", "jpeg");
            knownTypes.Add("iVBORw0KGgoAAAANSUhE", "png");
            knownTypes.Add("R0LGOD", "gif");
            knownTypes.Add("424D", "bmp");
            knownTypes.Add("4949", "tiff");
            knownTypes.Add("4D4D", "tiff");

            // JPG: /9j/4AA
            // PNG: iVBORw0KGgoAAAANSUhE
            // GIF: R0lGOD
            // BMP: 424D
            // TIFF: 4949 or 4D4D

            foreach (KeyValuePair<string,string> tp in knownTypes)
            {
                if (strData.Length >= tp.Key.Length && strData.Substring(0,tp.Key.Length).ToUpper() == tp.Key.ToString().ToUpper())
                {
                    return tp.Value;
                }
            }

            return "jpeg"; // Default

        }

        public static string GetColumnDataString(DataRow row, string strColumn, string strDefault)
        {
            m_log.Debug("GetColumnDataString:Start:" + strColumn);

            string strOut = "";
            strOut = strDefault;

            if (row == null)
            {
                m_log.Warn("GetColumnDataString:Emprty Row looking for column:" + strColumn);

            }
            else
            {
                m_log.Debug("GetColumnDataString:Getting:" + strColumn + ": from" + row.Table.ToString());
                if (row.Table.Columns.Contains(strColumn))
                {

                    if (row.IsNull(strColumn))
                    {
                        m_log.Debug("GetColumnDataString:Emprty Row looking for column:" + strColumn);
                    }
                    else
                    {
                        strOut = row[strColumn].ToString();
                    }
                }
                else
                {
                    // we do not have this column

                    m_log.Warn("GetColumnDataString:Column does not exists:" + strColumn + ": from table:" + row.Table.ToString());

                }

            }

            m_log.Debug("GetColumnDataString:End:" + strOut);
            return strOut;

        }

        public static bool GetColumnBoolFromBit(DataRow row, string strColumn, bool bDefault)
        {
            m_log.Debug("GetColumnBoolFromBit:Start:" + strColumn);

            bool boOut = bDefault;

            if (row == null)
            {
                m_log.Warn("GetColumnBoolFromBit:Emprty Row looking for column:" + strColumn);

            }
            else
            {
                m_log.Debug("GetColumnBoolFromBit:Getting:" + strColumn + ": from" + row.Table.ToString());
                if (row.Table.Columns.Contains(strColumn))
                {

                    if (row.IsNull(strColumn))
                    {
                        m_log.Debug("GetColumnBoolFromBit:Emprty Row looking for column:" + strColumn);
                    }
                    else
                    {
                        boOut = Convert.ToBoolean(row[strColumn]);
                    }
                }
                else
                {
                    // we do not have this column

                    m_log.Warn("GetColumnBoolFromBit:Column does not exists:" + strColumn + ": from table:" + row.Table.ToString());

                }

            }

            m_log.Debug("GetColumnBoolFromBit:End:" + boOut.ToString());
            return boOut;
        }

        public static DateTime GetColumnDataDateTime(DataRow row, string strColumn, DateTime dDefault)
        {
            m_log.Debug("GetColumnDataString:Start:" + strColumn);

            DateTime dtOut = dDefault;

            if (row == null)
            {
                m_log.Warn("GetColumnDataString:Emprty Row looking for column:" + strColumn);

            }
            else
            {
                m_log.Debug("GetColumnDataString:Getting:" + strColumn + ": from" + row.Table.ToString());
                if (row.Table.Columns.Contains(strColumn))
                {

                    if (row.IsNull(strColumn))
                    {
                        m_log.Debug("GetColumnDataString:Emprty Row looking for column:" + strColumn);
                    }
                    else
                    {
                        dtOut = (DateTime)row[strColumn];
                    }
                }
                else
                {
                    // we do not have this column

                    m_log.Warn("GetColumnDataString:Column does not exists:" + strColumn + ": from table:" + row.Table.ToString());

                }

            }

            m_log.Debug("GetColumnDataString:End:" + dtOut);
            return dtOut;
        }

        // This is going to get a string from the deictionary
        // handling the null value.
        public static string GetHeaderWithCheck(ref EmailHeaders pEmailHeaders, string strHeader)
        {
            if (pEmailHeaders.ContainsKey(strHeader))
            {
                return pEmailHeaders[strHeader];
            }

            return "<unknown>";
        }

        public static string GetHeaderWithCheckEmptyReply(ref EmailHeaders pEmailHeaders, string strHeader)
        {
            // Returns an empty string when the header is missing
            if (pEmailHeaders.ContainsKey(strHeader))
            {
                return pEmailHeaders[strHeader];
            }

            return "";
        }

        public static int SetLowest(ref int pLimit, ref int pCurrent, ref int pTest)
        {
            // pTest is the inbound to test
            // pLimit is the bottom limit regex where we start.

            if(pTest == -1)
            { 
                // Not found
                return pCurrent;
            }
            if (pTest > pCurrent)
            {
                // We have an inbound that is higher than
                // Current
               if (pCurrent == 0)
                    { 
                    // nothing set, that make this lower :)
                    return pTest;
                } 

                // we need the lowest match because
                // we could match a ';' a "'" or a '\n' 
                return pCurrent;
            }
            // OK, pTest should now be lower, but it could fail
            // due to a lower then recognised start point
            if (pTest < pLimit)
            {
                return pCurrent;
                // was -1 and beyond our limit
            }
            return pTest;

        }

        public static int GetNextQuote(int iStartQuote, string strData)
        {
            int iBackslash = (int)'\\';

            while (true)
            {
                int iNewQuote = strData.IndexOf("\"", iStartQuote);
                if (iNewQuote == -1)
                {
                    // No closing quote
                    return -1;
                }
                if (strData[iNewQuote - 1] == iBackslash)
                {
                    // Quote is escaped no good...
                    iStartQuote = iNewQuote + 1;
                } else
                {
                    // Found we hope
                    return iNewQuote;
                }
                // OK so we had a match, but it was escaped, so we want to start searching from the next one.
            }
                        
        }

        // Contentype params stuff
        public static string GetNamedParam(string strParamOrig, string strDataOrig)
        { 
            string strParam = strParamOrig;
            string strData = strDataOrig;

            strParam = strParam.ToLower();
            strData = strData.ToLower();

            // Get the ' start index
            int iStartParam = strData.IndexOf(strParam);
            if (iStartParam == -1)
            {
                // could not find the parameter
                // return empty string
                return "";
            } else
            {
                // We have found the parameter
                // we need to move past it
                // move '
                iStartParam = iStartParam + strParam.Length;

                // Check for Quoted '
                int iStartQuote = strData.IndexOf("\"", iStartParam);
                bool bIsQuoted = false;
                if (iStartQuote == iStartParam)
                {
                    // Found " - adject parameters
                    iStartParam = iStartParam + 1;
                    bIsQuoted = true;
                }

                // We expect this to end with a terminator
                // if it is quoted pTerm wil be $
                // $	("	$	(space)	$	;	 $ 0x0a <--- 0x0a is for rule testers :)               
                string strTermNext;

                if (bIsQuoted == true)
                {
                    // We have a quote were expecting the next to be the terminator
                    // Can't rely on a standard last qte
                    int iEndQuote = GetNextQuote(iStartParam, strData);

                    if(iEndQuote == -1)
                    {
                        // not found must be end of charaters
                        return "";
                    }

                    if (iEndQuote - iStartQuote == 1)
                    {
                        // edge case - it's an empty string?
                        return "";

                    }

                    // So long as iEndQuote is greater than iStartParam
                    // we are OK
                    strTermNext = strDataOrig.Substring(iStartQuote + 1, iEndQuote - iStartQuote - 1);
      
                }
                else
                { 
                    int iPossEnd;
                    iPossEnd = 0;

                    // start of the terminator
                    int iTermSpace;
                    int iTermCR;
                    int iTermSemi;
                    int iTermLF;
                    int iTermLength;
                    iTermSpace = strData.IndexOf(" ", iStartParam + 1);

                    iTermCR = strData.IndexOf("\r", iStartParam + 1);
                    iTermSemi = strData.IndexOf(";", iStartParam + 1);
                    iTermLF = strData.IndexOf("\n", iStartParam + 1);

                    iTermLength = strData.Length;

                    iPossEnd = SetLowest(ref iStartParam, ref iPossEnd, ref iTermSpace);
                    iPossEnd = SetLowest(ref iStartParam, ref iPossEnd, ref iTermCR);
                    iPossEnd = SetLowest(ref iStartParam, ref iPossEnd, ref iTermLF);
                    iPossEnd = SetLowest(ref iStartParam, ref iPossEnd, ref iTermSemi);
                    iPossEnd = SetLowest(ref iStartParam, ref iPossEnd, ref iTermLength);

                    if (iPossEnd < iStartParam)
                    {
                        // no term
                        return "";
                    }

                    strTermNext = strDataOrig.Substring(iStartParam, iPossEnd - iStartParam);
                }

                return strTermNext;
            }

        }

        public static string EncodeQuotedPrintable(byte[] bIn)
        {
            // Need to make this acceptable for emails
            int iLen = 0;
            int iMaxLen = 72;
            int iLineLen = 0;
            string strOut = "";

            for (int iB = 0; iB < bIn.Length; iB++)
            {
                int iC = bIn[iB];

                if ((iC < 33) || (iC == 61) || (iC >= 127) || ((iLineLen == 0) && (iC == 46)))
                {
                    // Encode them
                    strOut = strOut + "=";
                    strOut = strOut + BitConverter.ToString(bIn, iB, 1);
                    iLineLen = iLineLen + 3;
                    iLen += 3;

                } else
                {
                    strOut = strOut + Encoding.ASCII.GetString(bIn, iB, 1);
                    iLineLen++;
                    iLen++;
                }

                if (iLineLen > iMaxLen)
                {
                    // Fire new CRLF
                    strOut = strOut + "=\r\n";
                    iLineLen = 0;
                    iLen += 3;

                }
            }

            if (iLineLen != 0)
            {
                // Fire new CRLF
                strOut = strOut + "=\r\n";

            }

            return strOut;
        }

        public static string DecodeQuotedPrintable(string input, Encoding enc)
        {
            input = input.Replace("=\r\n", string.Empty);
            string pattern = @"(=[0-9A-Z][0-9A-Z])+";
            Regex regex = new Regex(pattern, RegexOptions.Multiline);

            // One pass over the encoded text: decoded characters are neither matched again nor read
            // as substitution syntax.
            return regex.Replace(input, m =>
            {
                byte[] b = new byte[m.Value.Length / 3];
                for (int i = 0; i < b.Length; i++)
                {
                    int x = Convert.ToInt32(m.Value.Substring(i * 3 + 1, 2), 16);
                    b[i] = Convert.ToByte(x);
                }
                return enc.GetString(b);
            });
        }


    }
}
