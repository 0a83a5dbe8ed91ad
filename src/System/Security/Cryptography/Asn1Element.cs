/*
 * Builds and parses ASN.1 tag-length-value encodings in DER style. Asn1Element holds one tag byte
 * and raw content, and the subclasses for sequences, sets, bit strings, null, object identifiers
 * and context tags change how the content length is computed and how tag, length and content are
 * written. Serialize calls the tag, length and content writers in that order, and the length bytes
 * come from GetDataLength, so each subclass's content writer must agree with its GetDataLength.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace System.Security.Cryptography
{
	public class Asn1Element
	{
		protected Byte Tag;
		byte[] Data;

		protected Asn1Element()
		{

		}

		public Asn1Element(byte[] asn1data)
		{
			Tag = asn1data[0];
			int lenSize = 0;
			// The second byte is the length. Above 0x80 its low bits count the big-endian length
			// bytes that follow, so 0x82 0x01 0x2C gives lenSize 2 and len 300, with content
			// starting at index 4.
			int len = asn1data[1];
			if (len > 0x80)
			{
				lenSize = len - 0x80;
				len = 0;
				for (int i = 0; i < lenSize; i++)
				{
					len *= 0x100;
					len += asn1data[i + 2];
				}
			}
			else if (len == 0x80)
			{
				throw new NotSupportedException("Undefined length.");
			}
			Data = new byte[len];
			Buffer.BlockCopy(asn1data, lenSize + 2, Data, 0, len);
		}

		public Asn1Element(byte tag, byte[] data)
		{
			Tag = tag;
			Data = data;
		}

		protected internal virtual int GetDataLength()
		{
			return Data.Length;
		}

		public void Serialize(Stream s)
		{
			SerializeTag(s);
			SerializeLength(s);
			SerializeData(s);
		}

		protected virtual void SerializeTag(Stream s)
		{
			s.WriteByte(Tag);
		}

		protected virtual void SerializeLength(Stream s)
		{
			byte[] len = Length;
			s.Write(len, 0, len.Length);
		}

		protected virtual void SerializeData(Stream s)
		{
			s.Write(Data, 0, Data.Length);
		}

		public byte[] Length
		{
			get
			{
				var length = GetDataLength();
				// Lengths below 128 use one byte; larger ones become big-endian bytes prefixed by
				// 0x80 plus their count, so 300 becomes 0x82 0x01 0x2C.
				if (length < 128)
					return new byte[] { (byte)length };

				var l = new System.Collections.Generic.List<byte>();
				while (length > 0)
				{
					l.Insert(0, (byte)(length & 0xff));
					length >>= 8;
				}
				l.Insert(0, (byte)(0x80 | l.Count));
				return l.ToArray();
			}
		}

		public int TotalLength
		{
			get
			{
				// One tag byte plus the length bytes plus the content, which Asn1Sequence sums
				// over its children to size its own content.
				return 1 + Length.Length + GetDataLength();
			}
		}


		public byte[] GetBytes()
		{
			using (var s = new MemoryStream())
			{
				Serialize(s);
				return s.ToArray();
			}
		}
	}

	public class Asn1Sequence : Asn1Element
	{
		public Asn1Sequence()
		{
			Tag = 0x30;
			Items = new List<Asn1Element>();
		}

		protected override void SerializeData(Stream s)
		{
			foreach (var i in Items)
				i.Serialize(s);
		}

		protected internal override int GetDataLength()
		{
			// Content is the children's encodings laid end to end, so its length is the sum of
			// their full sizes, computed recursively.
			return Items.Sum(x => x.TotalLength);
		}

		public List<Asn1Element> Items { get; set; }
	}

	public class Asn1BitString : Asn1Element
	{
		private Asn1Sequence m_child;
		public Asn1BitString(Asn1Sequence child)
		{
			Tag = 0x03;
			m_child = child;
		}

		protected override void SerializeData(Stream s)
		{
			// The leading zero is the DER unused-bits count, which GetDataLength counts as one
			// extra byte.
			s.WriteByte(0);
			m_child.Serialize(s);
		}

		protected internal override int GetDataLength()
		{
			return m_child.TotalLength + 1;
		}
	}

	public class Asn1Set : Asn1Sequence
	{
		public Asn1Set()
		{
			Tag = 0x31;
		}

		protected override void SerializeData(Stream s)
		{
			base.SerializeData(s);
		}
	}

	public class Asn1ObjectIdentifier : Asn1Element
	{
		/// <summary>
		/// EncodeOID returns a full encoding with tag and length, which the parsing constructor
		/// splits apart.
		/// </summary>
		public Asn1ObjectIdentifier(string identifier) : base(CryptoConfig.EncodeOID(identifier))
		{
		}
	}

	public class Asn1Null : Asn1Element
	{
		public Asn1Null() : base(0x05, new byte[] {})
		{
		}
	}

	public class Asn1Tagged : Asn1Element
	{
		private Asn1Element Object;
		private bool Explicitly;

		public Asn1Tagged(bool explicitly, byte tag, Asn1Element obj) : base(tag, new byte[] {})
		{
			Explicitly = explicitly;
			Object = obj;
		}

		protected internal override int GetDataLength()
		{
			// Explicit tagging wraps the whole inner encoding, so the content is the inner
			// TotalLength. Implicit tagging reuses the inner length and content, so only the inner
			// content length counts.
			if (Object == null)
				return base.GetDataLength();
			if (Explicitly)
				return Object.TotalLength;
			else
				return Object.GetDataLength();
		}

		protected override void SerializeTag(System.IO.Stream s)
		{
			// Implicit tagging writes no tag or length here; SerializeData writes the replaced tag
			// and then the inner length bytes.
			if (Object == null || Explicitly)
			{
				s.WriteByte((byte)(Tag | 0x20 /*structured*/ | 0x80 /*Context-specific*/));
			}
		}

		protected override void SerializeLength(Stream s)
		{
			if (Object == null || Explicitly)
				base.SerializeLength(s);
		}


		protected override void SerializeData(Stream s)
		{
			if (Object == null)
			{
				base.SerializeData(s);
			}
			else
			{
				byte[] data;
				using (var ms = new MemoryStream())
				{
					Object.Serialize(ms);
					data = ms.ToArray();
				}

				if (Explicitly)
				{
					s.Write(data, 0, data.Length);
				}
				else
				{
					// Keeps only the constructed bit of the inner tag and sets the
					// context-specific class, then copies the inner length and content unchanged.
					// The number bits come from Tag.
					byte tag = (byte)(Tag | (data[0] & 0x20) /*structured*/ | 0x80 /*Context-specific*/);
					s.WriteByte(tag);
					s.Write(data, 1, data.Length-1);
				}
			}
		}
	}
}
