// Stands in for the Microsoft Exchange SDK (Microsoft.Exchange.Data.TextConverters): the RTF work MimeKit lacks.
// Reading: a small RTF tokenizer that gives back the text, or for \fromhtml1 RTF the HTML (MS-OXRTFEX de-encapsulation).
// Writing: RTF from text (\fromtext) and compressed RTF (MS-OXRTFCP, LZFu with CRC).
using System;
using System.Collections.Generic;
using System.Text;

namespace Microsoft.Exchange.Data.TextConverters
{
	internal static class Rtf
	{
		private class State
		{
			public bool Skip;
			public bool Suppress;
			public bool InTag;
			public int Uc = 1;
			public State Copy() { return (State)MemberwiseClone(); }
		}

		private static readonly HashSet<string> s_destinations = new HashSet<string> {
			"fonttbl", "colortbl", "stylesheet", "info", "pict", "object", "header", "footer", "headerl", "headerr",
			"footerl", "footerr", "listtable", "listoverridetable", "rsidtbl", "generator", "xmlnstbl", "themedata",
			"colorschememapping", "latentstyles", "datastore", "filetbl", "revtbl" };

		/// <summary>True when the RTF has the control word (not followed by more letters or digits).</summary>
		internal static bool HasControlWord(byte[] rtf, string word)
		{
			string s = Encoding.GetEncoding(28591).GetString(rtf);
			int i = -1;
			while ((i = s.IndexOf("\\" + word, i + 1, StringComparison.Ordinal)) >= 0)
			{
				int end = i + 1 + word.Length;
				if (end >= s.Length || !char.IsLetterOrDigit(s[end]))
					return true;
			}
			return false;
		}

		/// <summary>
		/// The text of the RTF; with bHtml, the encapsulated HTML: the contents of \*\htmltag groups and
		/// the text outside \htmlrtf runs.
		/// </summary>
		internal static string Extract(byte[] rtf, bool bHtml)
		{
			StringBuilder sb = new StringBuilder();
			List<byte> pending = new List<byte>();
			Encoding enc = Encoding.GetEncoding(1252);
			Stack<State> stack = new Stack<State>();
			State st = new State();
			bool star = false;
			int skipChars = 0;
			int i = 0;

			Func<bool> visible = () => !st.Skip && (!bHtml || st.InTag || !st.Suppress);
			Action flush = () => { if (pending.Count > 0) { sb.Append(enc.GetString(pending.ToArray())); pending.Clear(); } };
			Action<byte> emitByte = b => { if (skipChars > 0) skipChars--; else if (visible()) pending.Add(b); };
			Action<string> emit = s => { if (visible()) { flush(); sb.Append(s); } };

			while (i < rtf.Length)
			{
				byte c = rtf[i++];
				if (c == '{')
				{
					stack.Push(st);
					st = st.Copy();
					continue;
				}
				if (c == '}')
				{
					flush();
					if (stack.Count > 0)
						st = stack.Pop();
					star = false;
					continue;
				}
				if (c == '\r' || c == '\n')
					continue;
				if (c != '\\')
				{
					emitByte(c);
					continue;
				}
				if (i >= rtf.Length)
					break;
				c = rtf[i++];
				if (c == '\'')
				{
					if (i + 2 <= rtf.Length)
						emitByte(System.Convert.ToByte(Encoding.ASCII.GetString(rtf, i, 2), 16));
					i += 2;
					continue;
				}
				if (c == '*')
				{
					star = true;
					continue;
				}
				if (!IsLetter(c))
				{
					if (c == '\\' || c == '{' || c == '}')
						emitByte(c);
					else if (c == '~')
						emit("\u00A0");
					else if (c == '\r' || c == '\n')
						emit("\r\n");
					continue;
				}
				int start = i - 1;
				while (i < rtf.Length && IsLetter(rtf[i]))
					i++;
				string word = Encoding.ASCII.GetString(rtf, start, i - start);
				int pstart = i;
				if (i < rtf.Length && rtf[i] == '-')
					i++;
				while (i < rtf.Length && rtf[i] >= '0' && rtf[i] <= '9')
					i++;
				bool hasParam = i > pstart;
				int param = hasParam ? int.Parse(Encoding.ASCII.GetString(rtf, pstart, i - pstart)) : 0;
				if (i < rtf.Length && rtf[i] == ' ')
					i++;

				if (star)
				{
					star = false;
					flush();
					if (bHtml && word == "htmltag")
						st.InTag = true;
					else
						st.Skip = true;
					continue;
				}
				if (s_destinations.Contains(word))
				{
					flush();
					st.Skip = true;
					continue;
				}
				switch (word)
				{
					case "ansicpg":
						flush();
						enc = Encoding.GetEncoding(param);
						break;
					case "uc":
						st.Uc = param;
						break;
					case "u":
						emit(((char)(param < 0 ? param + 65536 : param)).ToString());
						skipChars = st.Uc;
						break;
					case "par":
					case "line":
						emit("\r\n");
						break;
					case "tab":
						emit("\t");
						break;
					case "htmlrtf":
						flush();
						st.Suppress = !hasParam || param != 0;
						break;
				}
			}
			flush();
			return sb.ToString();
		}

		private static bool IsLetter(byte c)
		{
			return (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z');
		}

		/// <summary>RTF for plain text, marked \fromtext.</summary>
		internal static string FromText(string text)
		{
			StringBuilder sb = new StringBuilder("{\\rtf1\\ansi\\ansicpg1252\\fromtext \\deff0{\\fonttbl{\\f0\\fswiss Arial;}}\r\n\\uc1\\pard\\plain\\f0\\fs20 ");
			for (int i = 0; i < text.Length; i++)
			{
				char ch = text[i];
				if (ch == '\\' || ch == '{' || ch == '}')
					sb.Append('\\').Append(ch);
				else if (ch == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
					continue;
				else if (ch == '\n' || ch == '\r')
					sb.Append("\\par\r\n");
				else if (ch == '\t')
					sb.Append("\\tab ");
				else if (ch > 127)
					sb.Append("\\u").Append((short)ch).Append('?');
				else if (ch >= 32)
					sb.Append(ch);
			}
			return sb.Append('}').ToString();
		}

		private const string Prebuffer = "{\\rtf1\\ansi\\mac\\deff0\\deftab720{\\fonttbl;}{\\f0\\fnil \\froman \\fswiss \\fmodern \\fscript \\fdecor MS Sans SerifSymbolArialTimes New RomanCourier{\\colortbl\\red0\\green0\\blue0\r\n\\par \\pard\\plain\\f0\\fs20\\b\\i\\u\\tab\\tx";

		/// <summary>Compressed RTF (MS-OXRTFCP): the LZFu header, CRC-32 of the compressed bytes, greedy longest matches.</summary>
		internal static byte[] Compress(byte[] input)
		{
			byte[] dict = new byte[4096];
			int pre = Encoding.ASCII.GetBytes(Prebuffer, 0, Prebuffer.Length, dict, 0);
			int writePos = pre;
			bool wrapped = false;
			List<byte> outp = new List<byte>();
			int inPos = 0;
			bool done = false;
			while (!done)
			{
				int controlPos = outp.Count;
				outp.Add(0);
				int control = 0;
				for (int bit = 0; bit < 8; bit++)
				{
					if (inPos >= input.Length)
					{
						control |= 1 << bit;
						outp.Add((byte)(writePos >> 4));
						outp.Add((byte)((writePos & 0xF) << 4));
						done = true;
						break;
					}
					int bestLen = 0, bestOff = 0;
					int limit = wrapped ? 4096 : writePos;
					for (int p = 0; p < limit; p++)
					{
						if (p == writePos)
							continue;
						int k = 0;
						while (k < 17 && inPos + k < input.Length)
						{
							int q = (p + k) & 0xFFF;
							int back = (q - writePos) & 0xFFF;
							byte b = back < k ? input[inPos + back] : dict[q];
							if (b != input[inPos + k])
								break;
							k++;
						}
						if (k > bestLen)
						{
							bestLen = k;
							bestOff = p;
							if (k == 17)
								break;
						}
					}
					int n = 1;
					if (bestLen >= 2)
					{
						control |= 1 << bit;
						outp.Add((byte)(bestOff >> 4));
						outp.Add((byte)(((bestOff & 0xF) << 4) | (bestLen - 2)));
						n = bestLen;
					}
					else
					{
						outp.Add(input[inPos]);
					}
					for (int k = 0; k < n; k++)
					{
						dict[writePos] = input[inPos++];
						writePos = (writePos + 1) & 0xFFF;
						if (writePos == 0)
							wrapped = true;
					}
				}
				outp[controlPos] = (byte)control;
			}
			byte[] body = outp.ToArray();
			byte[] ret = new byte[body.Length + 16];
			BitConverter.GetBytes(body.Length + 12).CopyTo(ret, 0);
			BitConverter.GetBytes(input.Length).CopyTo(ret, 4);
			BitConverter.GetBytes(0x75465A4C).CopyTo(ret, 8);
			BitConverter.GetBytes(Crc32(body)).CopyTo(ret, 12);
			body.CopyTo(ret, 16);
			return ret;
		}

		private static uint Crc32(byte[] data)
		{
			uint crc = 0;
			foreach (byte b in data)
			{
				crc ^= b;
				for (int k = 0; k < 8; k++)
					crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
			}
			return crc;
		}
	}
}
