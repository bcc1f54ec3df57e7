// Stands in for the Microsoft Exchange SDK (Microsoft.Exchange.Data.Mime): header list and headers over MimeKit.
namespace Microsoft.Exchange.Data.Mime
{
	public abstract class MimeNode
	{
	}

	public class TextHeader : MimeNode
	{
		internal readonly MimeKit.Header m_header;

		public TextHeader(string name, string value)
		{
			m_header = new MimeKit.Header(name, value);
		}

		internal TextHeader(MimeKit.Header header)
		{
			m_header = header;
		}
	}

	public class HeaderList : MimeNode
	{
		private readonly MimeKit.HeaderList m_list;

		internal HeaderList(MimeKit.HeaderList list)
		{
			m_list = list;
		}

		public MimeNode FindFirst(string name)
		{
			int i = m_list.IndexOf(name);
			// Each call wraps the header in a new TextHeader, so two lookups of one header give
			// different objects, whereas Exchange hands back the node held in its tree.
			return i < 0 ? null : new TextHeader(m_list[i]);
		}

		public MimeNode LastChild
		{
			get { return m_list.Count == 0 ? null : new TextHeader(m_list[m_list.Count - 1]); }
		}

		public void InsertBefore(MimeNode newChild, MimeNode refChild)
		{
			int i = refChild == null ? -1 : m_list.IndexOf(((TextHeader)refChild).m_header);
			if (i < 0)
				m_list.Add(((TextHeader)newChild).m_header);
			else
				m_list.Insert(i, ((TextHeader)newChild).m_header);
		}
	}

	public class MimePart
	{
		public HeaderList Headers { get; internal set; }
	}

	public class MimeDocument
	{
		public MimePart RootPart { get; internal set; }
	}
}
