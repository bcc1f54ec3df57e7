// Stands in for the Microsoft Exchange SDK (Microsoft.Exchange.Data.ContentTypes.Tnef.TnefWriter).
// MimeKit reads TNEF but has no writer, so this one writes MS-OXTNEF: the signature and key, then each
// attribute as level, tag, length, data and checksum. An attribute started with StartAttribute is kept
// until the next attribute or Close, because its property count is known only then.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Microsoft.Exchange.Data.ContentTypes.Tnef
{
	public class TnefWriter
	{
		private const int TnefSignature = 0x223E9F78;
		private const int TypeString8 = 0x001E, TypeUnicode = 0x001F, TypeBinary = 0x0102, TypeObject = 0x000D, MultiValued = 0x1000;

		private class Property
		{
			public int Tag;
			public byte[] Name;
			public List<object> Values = new List<object>();
		}

		/// <summary>A value copied as stored in the source TNEF.</summary>
		private class RawValue
		{
			public byte[] Data;
		}

		private readonly BinaryWriter m_out;
		private int m_attrTag;
		private byte m_attrLevel;
		private List<Property> m_props;

		public TnefWriter(Stream outputStream, short attachmentKey)
		{
			m_out = new BinaryWriter(outputStream);
			m_out.Write(TnefSignature);
			m_out.Write(attachmentKey);
		}

		public void StartAttribute(TnefAttributeTag tag, TnefAttributeLevel level)
		{
			Flush();
			m_attrTag = (int)tag;
			m_attrLevel = (byte)level;
			m_props = new List<Property>();
		}

		/// <summary>Copies the reader's current attribute as it is.</summary>
		public void WriteAttribute(TnefReader reader)
		{
			Flush();
			MimeKit.Tnef.TnefReader r = reader.m_reader;
			MemoryStream ms = new MemoryStream();
			byte[] buffer = new byte[4096];
			int n;
			while ((n = r.ReadAttributeRawValue(buffer, 0, buffer.Length)) > 0)
				ms.Write(buffer, 0, n);
			WriteRawAttribute((byte)r.AttributeLevel, (int)r.AttributeTag, ms.ToArray());
		}

		public void StartProperty(TnefPropertyTag tag)
		{
			m_props.Add(new Property { Tag = tag.ToInt32() });
		}

		/// <summary>
		/// Does nothing in this stub: each WritePropertyValue call just appends another value to
		/// the last property started. The Exchange writer uses this call to begin each value of a
		/// multi-valued property.
		/// </summary>
		public void StartPropertyValue()
		{
		}

		public void WritePropertyValue(int value) { AddValue(value); }

		public void WritePropertyValue(bool value) { AddValue(value); }

		public void WritePropertyValue(string value) { AddValue(value); }

		public void WritePropertyValue(byte[] value) { AddValue(value); }

		public void WritePropertyValue(DateTime value) { AddValue(value); }

		public void WritePropertyValue(Stream value) { AddValue(ReadAll(value)); }

		public void WriteProperty(TnefPropertyTag tag, int value) { StartProperty(tag); AddValue(value); }

		public void WriteProperty(TnefPropertyTag tag, bool value) { StartProperty(tag); AddValue(value); }

		public void WriteProperty(TnefPropertyTag tag, string value) { StartProperty(tag); AddValue(value); }

		public void WriteProperty(TnefPropertyTag tag, Stream value) { StartProperty(tag); AddValue(ReadAll(value)); }

		/// <summary>Copies the reader's current property, its name and all its values as stored.</summary>
		public void WriteProperty(TnefPropertyReader reader)
		{
			MimeKit.Tnef.TnefPropertyReader r = reader.Inner;
			MimeKit.Tnef.TnefPropertyTag t = r.PropertyTag;
			Property p = new Property { Tag = ((ushort)t.Id << 16) | (ushort)t.TnefType };
			if (r.IsNamedProperty)
				p.Name = EncodeName(r.PropertyNameId);
			m_props.Add(p);
			if (!t.IsMultiValued)
			{
				p.Values.Add(new RawValue { Data = ReadAll(r.GetRawValueReadStream()) });
				return;
			}
			// MimeKit reads only the first value of a multi-valued property as raw bytes, so the values are taken from the stored TNEF
			byte[] data = reader.m_owner.m_data;
			int pos = r.RawValueStreamOffset;
			int valueType = (int)t.ValueTnefType;
			bool variable = valueType == TypeString8 || valueType == TypeUnicode || valueType == TypeBinary || valueType == TypeObject;
			for (int i = 0; i < r.ValueCount; i++)
			{
				int length = variable ? BitConverter.ToInt32(data, pos) : FixedSize(valueType);
				if (variable)
					pos += 4;
				byte[] value = new byte[length];
				Array.Copy(data, pos, value, 0, length);
				p.Values.Add(new RawValue { Data = value });
				pos += (length + 3) & ~3;
			}
		}

		private static int FixedSize(int valueType)
		{
			switch (valueType)
			{
				case 0x0002:
				case 0x000B:
					return 2;
				case 0x0005:
				case 0x0006:
				case 0x0007:
				case 0x0014:
				case 0x0040:
					return 8;
				case 0x0048:
					return 16;
				default:
					return 4;
			}
		}

		public void WriteAllProperties(TnefPropertyReader reader)
		{
			while (reader.ReadNextProperty())
				WriteProperty(reader);
		}

		public void Close()
		{
			Flush();
			m_out.Flush();
		}

		private void AddValue(object value)
		{
			m_props[m_props.Count - 1].Values.Add(value);
		}

		private static byte[] ReadAll(Stream s)
		{
			MemoryStream ms = new MemoryStream();
			s.CopyTo(ms);
			return ms.ToArray();
		}

		private static byte[] EncodeName(MimeKit.Tnef.TnefNameId name)
		{
			MemoryStream ms = new MemoryStream();
			BinaryWriter w = new BinaryWriter(ms);
			w.Write(name.PropertySetGuid.ToByteArray());
			if (name.Kind == MimeKit.Tnef.TnefNameIdKind.Name)
			{
				byte[] b = Encoding.Unicode.GetBytes(name.Name + "\0");
				w.Write(1);
				w.Write(b.Length);
				w.Write(b);
				Pad(w, b.Length);
			}
			else
			{
				w.Write(0);
				w.Write(name.Id);
			}
			return ms.ToArray();
		}

		private static void Pad(BinaryWriter w, int length)
		{
			for (int i = length; i % 4 != 0; i++)
				w.Write((byte)0);
		}

		/// <summary>Writes the attribute begun by StartAttribute, if any.</summary>
		private void Flush()
		{
			if (m_props == null)
				return;
			List<Property> props = m_props;
			m_props = null;
			byte[] data;
			switch ((TnefAttributeTag)m_attrTag)
			{
				case TnefAttributeTag.AttachRenderData:
					data = RenderData(props);
					break;
				case TnefAttributeTag.AttachTitle:
					data = Encoding.GetEncoding(1252).GetBytes(FirstValue(props, TnefPropertyId.AttachFilename) as string + "\0");
					break;
				case TnefAttributeTag.AttachData:
					data = FirstValue(props, TnefPropertyId.AttachData) as byte[] ?? new byte[0];
					break;
				default:
					data = EncodeProperties(props);
					break;
			}
			WriteRawAttribute(m_attrLevel, m_attrTag, data);
		}

		private static object FirstValue(List<Property> props, TnefPropertyId id)
		{
			foreach (Property p in props)
				if ((short)(p.Tag >> 16) == (short)id && p.Values.Count > 0)
					return p.Values[0];
			return null;
		}

		/// <summary>RENDDATA: attachment type, position, width, height, flags.</summary>
		private static byte[] RenderData(List<Property> props)
		{
			object method = FirstValue(props, TnefPropertyId.AttachMethod);
			object position = FirstValue(props, TnefPropertyId.RenderingPosition);
			MemoryStream ms = new MemoryStream();
			BinaryWriter w = new BinaryWriter(ms);
			w.Write((short)(method is int && (int)method == 6 ? 2 : 1));
			w.Write(position is int ? (int)position : -1);
			w.Write((short)-1);
			w.Write((short)-1);
			w.Write(0);
			return ms.ToArray();
		}

		private static byte[] EncodeProperties(List<Property> props)
		{
			int codePage = 1252;
			object cpid = FirstValue(props, TnefPropertyId.InternetCPID);
			if (cpid is int)
				codePage = (int)cpid;
			else if (cpid is RawValue && ((RawValue)cpid).Data.Length >= 4)
				codePage = BitConverter.ToInt32(((RawValue)cpid).Data, 0);
			MemoryStream ms = new MemoryStream();
			BinaryWriter w = new BinaryWriter(ms);
			w.Write(props.Count);
			foreach (Property p in props)
			{
				int type = p.Tag & 0xFFFF;
				int valueType = type & ~MultiValued;
				bool variable = valueType == TypeString8 || valueType == TypeUnicode || valueType == TypeBinary || valueType == TypeObject;
				w.Write(p.Tag);
				if (p.Name != null)
					w.Write(p.Name);
				if (variable || (type & MultiValued) != 0)
					w.Write(p.Values.Count);
				foreach (object v in p.Values)
				{
					byte[] b = EncodeValue(v, valueType, codePage);
					if (variable)
						w.Write(b.Length);
					w.Write(b);
					Pad(w, b.Length);
				}
			}
			return ms.ToArray();
		}

		private static byte[] EncodeValue(object v, int valueType, int codePage)
		{
			if (v is RawValue)
				return ((RawValue)v).Data;
			if (v is byte[])
				return (byte[])v;
			if (v is string)
			{
				Encoding enc = valueType == TypeUnicode ? Encoding.Unicode : Encoding.GetEncoding(codePage);
				return enc.GetBytes((string)v + "\0");
			}
			if (v is bool)
				return BitConverter.GetBytes((bool)v ? 1 : 0);
			if (v is DateTime)
				return BitConverter.GetBytes(((DateTime)v).ToFileTimeUtc());
			return BitConverter.GetBytes((int)v);
		}

		private void WriteRawAttribute(byte level, int tag, byte[] data)
		{
			ushort checksum = 0;
			foreach (byte b in data)
				checksum += b;
			m_out.Write(level);
			m_out.Write(tag);
			m_out.Write(data.Length);
			m_out.Write(data);
			m_out.Write(checksum);
		}
	}
}
