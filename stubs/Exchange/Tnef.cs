// Stands in for the Microsoft Exchange SDK (Microsoft.Exchange.Data.ContentTypes.Tnef): TNEF reading handed to MimeKit.Tnef.
using System;
using System.IO;

namespace Microsoft.Exchange.Data.ContentTypes.Tnef
{
	public enum TnefPropertyId : short
	{
		RtfInSync = 0x0E1F,
		Body = 0x1000,
		RtfCompressed = 0x1009,
		BodyHtml = 0x1013,
		DisplayName = 0x3001,
		CreationTime = 0x3007,
		LastModificationTime = 0x3008,
		AttachData = 0x3701,
		AttachExtension = 0x3703,
		AttachFilename = 0x3704,
		AttachMethod = 0x3705,
		AttachLongFilename = 0x3707,
		RenderingPosition = 0x370B,
		AttachMimeTag = 0x370E,
		AttachContentId = 0x3712,
		AttachFlags = 0x3714,
		InternetCPID = 0x3FDE
	}

	public enum TnefPropertyType : short
	{
		Long = 0x0003,
		Boolean = 0x000B,
		String8 = 0x001E,
		Unicode = 0x001F,
		SysTime = 0x0040,
		Binary = 0x0102
	}

	public enum TnefAttributeTag
	{
		AttachTitle = 0x00018010,
		AttachData = 0x0006800F,
		AttachRenderData = 0x00069002,
		MapiProperties = 0x00069003,
		RecipientTable = 0x00069004,
		Attachment = 0x00069005
	}

	public enum TnefAttributeLevel
	{
		Message = 1,
		Attachment = 2
	}

	public struct TnefPropertyTag
	{
		private readonly TnefPropertyId m_id;
		private readonly TnefPropertyType m_type;

		public TnefPropertyTag(TnefPropertyId id, TnefPropertyType type)
		{
			m_id = id;
			m_type = type;
		}

		public TnefPropertyId Id { get { return m_id; } }

		public TnefPropertyType TnefType { get { return m_type; } }

		internal int ToInt32() { return ((ushort)m_id << 16) | (ushort)m_type; }

		public override string ToString() { return m_id + " (" + m_type + ")"; }
	}

	public class TnefReader
	{
		internal readonly MimeKit.Tnef.TnefReader m_reader;
		/// <summary>The whole TNEF, kept so that TnefWriter can copy multi-valued properties as stored.</summary>
		internal readonly byte[] m_data;
		private TnefPropertyReader m_propReader;

		public TnefReader(Stream inputStream)
		{
			MemoryStream ms = new MemoryStream();
			inputStream.CopyTo(ms);
			m_data = ms.ToArray();
			m_reader = new MimeKit.Tnef.TnefReader(new MemoryStream(m_data));
		}

		internal TnefReader(MimeKit.Tnef.TnefReader reader)
		{
			m_reader = reader;
		}

		public short AttachmentKey { get { return m_reader.AttachmentKey; } }

		public TnefAttributeTag AttributeTag { get { return (TnefAttributeTag)(int)m_reader.AttributeTag; } }

		public TnefAttributeLevel AttributeLevel { get { return (TnefAttributeLevel)(int)m_reader.AttributeLevel; } }

		public TnefPropertyReader PropertyReader
		{
			get
			{
				if (m_propReader == null)
					m_propReader = new TnefPropertyReader(this);
				return m_propReader;
			}
		}

		public bool ReadNextAttribute() { return m_reader.ReadNextAttribute(); }

		public void Close() { m_reader.Close(); }
	}

	public class TnefPropertyReader
	{
		internal readonly TnefReader m_owner;

		internal TnefPropertyReader(TnefReader owner)
		{
			m_owner = owner;
		}

		internal MimeKit.Tnef.TnefPropertyReader Inner { get { return m_owner.m_reader.TnefPropertyReader; } }

		public TnefPropertyTag PropertyTag
		{
			get
			{
				MimeKit.Tnef.TnefPropertyTag t = Inner.PropertyTag;
				return new TnefPropertyTag((TnefPropertyId)(short)t.Id, (TnefPropertyType)(short)t.TnefType);
			}
		}

		public bool IsEmbeddedMessage { get { return Inner.IsEmbeddedMessage; } }

		/// <summary>
		/// Always false in this stub, unlike the Exchange reader, which reports whether the current
		/// property is a computed one.
		/// </summary>
		public bool IsComputedProperty { get { return false; } }

		public bool ReadNextProperty() { return Inner.ReadNextProperty(); }

		public bool ReadNextRow() { return Inner.ReadNextRow(); }

		public long ReadValueAsInt64() { return Inner.ReadValueAsInt64(); }

		public string ReadValueAsString() { return Inner.ReadValueAsString(); }

		public bool ReadValueAsBoolean() { return Inner.ReadValueAsBoolean(); }

		public DateTime ReadValueAsDateTime() { return Inner.ReadValueAsDateTime(); }

		public TnefReader GetEmbeddedMessageReader() { return new TnefReader(Inner.GetEmbeddedMessageReader()); }

		/// <summary>The stored value bytes; a string's NUL terminator is left out.</summary>
		public Stream GetRawValueReadStream()
		{
			MemoryStream ms = new MemoryStream();
			using (Stream s = Inner.GetRawValueReadStream())
				s.CopyTo(ms);
			byte[] b = ms.ToArray();
			int n = b.Length;
			MimeKit.Tnef.TnefPropertyType t = Inner.PropertyTag.ValueTnefType;
			if (t == MimeKit.Tnef.TnefPropertyType.String8)
				while (n > 0 && b[n - 1] == 0) n--;
			else if (t == MimeKit.Tnef.TnefPropertyType.Unicode)
				while (n > 1 && b[n - 1] == 0 && b[n - 2] == 0) n -= 2;
			return new MemoryStream(b, 0, n);
		}
	}
}
