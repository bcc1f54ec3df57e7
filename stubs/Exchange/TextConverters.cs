// Stands in for the Microsoft Exchange SDK (Microsoft.Exchange.Data.TextConverters).
// Compressed-RTF decompression is MimeKit's; compression, text to RTF and HTML/text out of RTF are written here (Rtf.cs).
using System;
using System.IO;
using System.Text;

namespace Microsoft.Exchange.Data.TextConverters
{
	public enum ConverterStreamAccess { Read, Write }

	public enum RtfCompressionMode { Compressed }

	public abstract class TextConverter
	{
		internal abstract byte[] Run(byte[] input);

		public void Convert(Stream sourceStream, Stream destinationStream)
		{
			MemoryStream ms = new MemoryStream();
			sourceStream.CopyTo(ms);
			byte[] b = Run(ms.ToArray());
			destinationStream.Write(b, 0, b.Length);
		}
	}

	/// <summary>
	/// Runs a converter over a stream. Read access converts the whole source on the first read.
	/// Write access gathers what is written and writes the converted output on Flush or Close.
	/// </summary>
	public class ConverterStream : Stream
	{
		private readonly TextConverter m_converter;
		private readonly Stream m_stream;
		private readonly TextWriter m_writer;
		private readonly bool m_read;
		private MemoryStream m_buffer = new MemoryStream();
		private MemoryStream m_output;

		public ConverterStream(Stream stream, TextConverter converter, ConverterStreamAccess access)
		{
			m_stream = stream;
			m_converter = converter;
			m_read = access == ConverterStreamAccess.Read;
		}

		public ConverterStream(TextWriter writer, TextConverter converter)
		{
			m_writer = writer;
			m_converter = converter;
		}

		public override bool CanRead { get { return m_read; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return !m_read; } }
		public override long Length { get { throw new NotSupportedException(); } }
		public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
		public override void SetLength(long value) { throw new NotSupportedException(); }

		public override int Read(byte[] buffer, int offset, int count)
		{
			if (m_output == null)
			{
				MemoryStream ms = new MemoryStream();
				m_stream.CopyTo(ms);
				m_output = new MemoryStream(m_converter.Run(ms.ToArray()));
			}
			return m_output.Read(buffer, offset, count);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			m_buffer.Write(buffer, offset, count);
		}

		public override void Flush()
		{
			if (m_read || m_buffer.Length == 0)
				return;
			byte[] b = m_converter.Run(m_buffer.ToArray());
			m_buffer = new MemoryStream();
			if (m_writer != null)
				m_writer.Write(Encoding.UTF8.GetString(b));
			else
				m_stream.Write(b, 0, b.Length);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				Flush();
			base.Dispose(disposing);
		}
	}

	public class RtfCompressedToRtf : TextConverter
	{
		internal override byte[] Run(byte[] input)
		{
			int index, length;
			byte[] b = new MimeKit.Tnef.RtfCompressedToRtf().Flush(input, 0, input.Length, out index, out length);
			byte[] ret = new byte[length];
			Array.Copy(b, index, ret, 0, length);
			return ret;
		}
	}

	public class RtfToRtfCompressed : TextConverter
	{
		public RtfCompressionMode CompressionMode { get; set; }

		/// <summary>
		/// CompressionMode is never read in this stub, and Run always compresses, unlike the
		/// Exchange class, where the mode chooses how the RTF is written.
		/// </summary>
		internal override byte[] Run(byte[] input) { return Rtf.Compress(input); }
	}

	/// <summary>HTML out of RTF; the flags come from the RTF header (\fromhtml1, \fromtext).</summary>
	public class RtfToHtml : TextConverter
	{
		public Encoding OutputEncoding { get; set; }
		public bool EnableHtmlDeencapsulation { get; set; }
		public bool EncapsulatedHtml { get; private set; }
		public bool ConvertedFromText { get; private set; }

		internal override byte[] Run(byte[] input)
		{
			EncapsulatedHtml = Rtf.HasControlWord(input, "fromhtml1");
			ConvertedFromText = Rtf.HasControlWord(input, "fromtext");
			string html;
			if (EnableHtmlDeencapsulation && EncapsulatedHtml)
				html = Rtf.Extract(input, true);
			else
				html = "<html><body>" + System.Net.WebUtility.HtmlEncode(Rtf.Extract(input, false)).Replace("\r\n", "<br>\r\n") + "</body></html>";
			return (OutputEncoding ?? Encoding.UTF8).GetBytes(html);
		}
	}

	public class RtfToText : TextConverter
	{
		public Encoding OutputEncoding { get; set; }

		internal override byte[] Run(byte[] input)
		{
			return (OutputEncoding ?? Encoding.UTF8).GetBytes(Rtf.Extract(input, false));
		}
	}

	public class TextToRtf : TextConverter
	{
		public Encoding InputEncoding { get; set; }

		internal override byte[] Run(byte[] input)
		{
			return Encoding.ASCII.GetBytes(Rtf.FromText((InputEncoding ?? Encoding.UTF8).GetString(input)));
		}
	}

	/// <summary>
	/// Unlike the Exchange class, this HtmlToRtf is not a TextConverter and converts nothing; it
	/// only holds InputEncoding.
	/// </summary>
	public class HtmlToRtf
	{
		public Encoding InputEncoding { get; set; }
	}
}
