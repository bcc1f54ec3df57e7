using System;
using System.IO;
using System.Text;

namespace SELSARIO.MailSignature
{
    /// <summary>
    /// Reads a MIME stream line by line or as raw bytes, from the stream's current position.
    /// Lines come back without their CR/LF, bytes one to one (Latin-1), null at the end.
    /// The stream is read once into memory and is not closed.
    /// </summary>
    public class RawMimeReader
    {
        private static readonly Encoding m_encLine = Encoding.GetEncoding(28591);
        private readonly byte[] m_bData;
        private int m_iPos;

        public RawMimeReader(Stream stIn)
        {
            m_bData = EmailTools.ReadFully(stIn, 0);
            m_iPos = 0;
        }

        /// <summary>End of the line starting at iStart (index of its CR/LF), and the start of the next line.</summary>
        private int FindLineEnd(int iStart, out int iNext)
        {
            int i = iStart;
            while (i < m_bData.Length && m_bData[i] != '\n')
            {
                i++;
            }
            iNext = i < m_bData.Length ? i + 1 : i;
            if (i > iStart && m_bData[i - 1] == '\r')
            {
                i--;
            }
            return i;
        }

        public string ReadStringLine()
        {
            if (m_iPos >= m_bData.Length)
            {
                return null;
            }
            int iNext;
            int iEnd = FindLineEnd(m_iPos, out iNext);
            string strLine = m_encLine.GetString(m_bData, m_iPos, iEnd - m_iPos);
            m_iPos = iNext;
            return strLine;
        }

        /// <summary>
        /// The bytes up to the next line that is strBoundary or its closing form; the line break
        /// before that line is left out and the line itself stays unread. Without one, the rest.
        /// </summary>
        public byte[] GetRawDataTillBoundary(string strBoundary)
        {
            int iLine = m_iPos;
            while (iLine < m_bData.Length)
            {
                int iNext;
                int iEnd = FindLineEnd(iLine, out iNext);
                string strLine = m_encLine.GetString(m_bData, iLine, iEnd - iLine).TrimEnd();
                if (strLine == strBoundary || strLine == strBoundary + "--")
                {
                    int iDataEnd = iLine;
                    if (iDataEnd > m_iPos && m_bData[iDataEnd - 1] == '\n')
                    {
                        iDataEnd--;
                        if (iDataEnd > m_iPos && m_bData[iDataEnd - 1] == '\r')
                        {
                            iDataEnd--;
                        }
                    }
                    byte[] bRet = Take(m_iPos, iDataEnd);
                    m_iPos = iLine;
                    return bRet;
                }
                iLine = iNext;
            }
            return ReadToEnd();
        }

        public byte[] ReadToEnd()
        {
            byte[] bRet = Take(m_iPos, m_bData.Length);
            m_iPos = m_bData.Length;
            return bRet;
        }

        /// <summary>True when the next line starts with "--" + strBoundary; nothing is read.</summary>
        public bool IsNextLineBoundary(string strBoundary)
        {
            int iPos = m_iPos;
            string strLine = ReadStringLine();
            m_iPos = iPos;
            return strLine != null && strLine.StartsWith("--" + strBoundary, StringComparison.Ordinal);
        }

        /// <summary>The bytes up to the next empty line; the empty line is read too.</summary>
        public byte[] GetRawDataTillNextEmptyLine()
        {
            int iStart = m_iPos;
            int iEnd = m_iPos;
            string strLine = ReadStringLine();
            while (strLine != null && strLine != "")
            {
                iEnd = m_iPos;
                strLine = ReadStringLine();
            }
            return Take(iStart, iEnd);
        }

        private byte[] Take(int iStart, int iEnd)
        {
            byte[] bRet = new byte[iEnd - iStart];
            Array.Copy(m_bData, iStart, bRet, 0, bRet.Length);
            return bRet;
        }
    }
}
