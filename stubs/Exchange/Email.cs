// Stands in for the Microsoft Exchange SDK (Microsoft.Exchange.Data.Transport.Email): the message over MimeKit.
using System.IO;
using System.Linq;
using Microsoft.Exchange.Data.Mime;

namespace Microsoft.Exchange.Data.Transport.Email
{
	/// <summary>
	/// Only SmtpAddress is kept here, while the Exchange class also carries a DisplayName.
	/// </summary>
	public class EmailRecipient
	{
		public string SmtpAddress { get; internal set; }
	}

	public class EmailMessage
	{
		private readonly MimeKit.MimeMessage m_msg;

		private EmailMessage(MimeKit.MimeMessage msg)
		{
			m_msg = msg;
			// Only the top-level headers are carried over, as MimeKit's own list, so header edits
			// made through MimeDocument change the loaded message; the rest of the part tree that
			// an Exchange MimeDocument holds is not built here.
			MimeDocument = new MimeDocument { RootPart = new MimePart { Headers = new HeaderList(msg.Headers) } };
		}

		public static EmailMessage Create(Stream stream)
		{
			return new EmailMessage(MimeKit.MimeMessage.Load(stream));
		}

		public MimeDocument MimeDocument { get; private set; }

		public EmailRecipient From
		{
			get
			{
				MimeKit.MailboxAddress mb = m_msg.From.Mailboxes.FirstOrDefault();
				return mb == null ? null : new EmailRecipient { SmtpAddress = mb.Address };
			}
		}

		public string MessageId
		{
			get { return m_msg.MessageId ?? ""; }
		}

		/// <summary>The MAPI message class: TNEF's attMessageClass, else a calendar request, else IPM.Note.</summary>
		public string MapiMessageClass
		{
			get
			{
				foreach (MimeKit.MimeEntity e in m_msg.BodyParts)
				{
					MimeKit.Tnef.TnefPart tnef = e as MimeKit.Tnef.TnefPart;
					if (tnef != null)
					{
						using (MemoryStream ms = new MemoryStream())
						{
							tnef.Content.DecodeTo(ms);
							ms.Position = 0;
							using (MimeKit.Tnef.TnefReader r = new MimeKit.Tnef.TnefReader(ms))
							{
								while (r.ReadNextAttribute())
								{
									if (r.AttributeTag == MimeKit.Tnef.TnefAttributeTag.MessageClass)
										return r.TnefPropertyReader.ReadValueAsString().TrimEnd('\0');
								}
							}
						}
					}
					if (e.ContentType.IsMimeType("text", "calendar") && string.Equals(e.ContentType.Parameters["method"], "REQUEST", System.StringComparison.OrdinalIgnoreCase))
						return "IPM.Schedule.Meeting.Request";
				}
				return "IPM.Note";
			}
		}
	}
}
