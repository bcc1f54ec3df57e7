// Stands in for the Microsoft Exchange SDK (Microsoft.Exchange.Data.Mime.Encoders): quoted-printable by MimeKit.
using System.IO;
using MimeKit;
using MimeKit.Encodings;
using MimeKit.IO;
using MimeKit.IO.Filters;

namespace Microsoft.Exchange.Data.Mime.Encoders
{
	public abstract class ByteEncoder
	{
		internal abstract byte[] Run(byte[] input);

		public void Convert(Stream input, Stream output)
		{
			MemoryStream ms = new MemoryStream();
			input.CopyTo(ms);
			byte[] bOut = Run(ms.ToArray());
			output.Write(bOut, 0, bOut.Length);
		}
	}

	public class QPEncoder : ByteEncoder
	{
		internal override byte[] Run(byte[] input)
		{
			// MimeKit ends encoded lines with LF; mail wants CRLF
			MemoryStream ms = new MemoryStream();
			using (FilteredStream fs = new FilteredStream(ms))
			{
				fs.Add(EncoderFilter.Create(ContentEncoding.QuotedPrintable));
				fs.Add(new Unix2DosFilter());
				fs.Write(input, 0, input.Length);
				fs.Flush();
			}
			return ms.ToArray();
		}
	}

	public class QPDecoder : ByteEncoder
	{
		internal override byte[] Run(byte[] input)
		{
			QuotedPrintableDecoder dec = new QuotedPrintableDecoder();
			byte[] bOut = new byte[dec.EstimateOutputLength(input.Length)];
			int n = dec.Decode(input, 0, input.Length, bOut);
			System.Array.Resize(ref bOut, n);
			return bOut;
		}
	}
}
