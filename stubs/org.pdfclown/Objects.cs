// Stands in for PDF Clown's object model (org.pdfclown.objects, org.pdfclown.bytes): names, integers,
// the signature dictionary parts and the byte stream wrapper.
using System.Collections.Generic;

namespace org.pdfclown.objects
{
	public abstract class PdfDirectObject
	{
		internal abstract PdfSharp.Pdf.PdfItem ToPdfSharp();
	}

	public sealed class PdfName : PdfDirectObject
	{
		public PdfName(string value) { Value = value; }

		public string Value { get; }

		internal override PdfSharp.Pdf.PdfItem ToPdfSharp() { return new PdfSharp.Pdf.PdfName("/" + Value); }

		public override bool Equals(object obj) { return obj is PdfName n && n.Value == Value; }

		public override int GetHashCode() { return Value == null ? 0 : Value.GetHashCode(); }
	}

	public sealed class PdfInteger : PdfDirectObject
	{
		PdfInteger(int value) { Value = value; }

		public int Value { get; }

		public static PdfInteger Get(int value) { return new PdfInteger(value); }

		internal override PdfSharp.Pdf.PdfItem ToPdfSharp() { return new PdfSharp.Pdf.PdfInteger(Value); }
	}

	/// <summary>
	/// Dictionary of a PDF object, written out with the object it belongs to.
	/// </summary>
	public sealed class PdfDictionary : Dictionary<PdfName, PdfDirectObject>
	{
	}

	/// <summary>
	/// The /ByteRange entry of a signature: the signed parts of the file around the contents.
	/// </summary>
	public sealed class PdfSignatureByteRange
	{
		public long HeaderLength { get; set; }
		public long TrailerPosition { get; set; }
		public long TrailerLength { get; set; }
		public long Position { get; set; }

		/// <summary>
		/// Writes the range values in place, at Position, padded to the reserved width.
		/// </summary>
		public void Rewrite(System.IO.Stream stream)
		{
			long pos = stream.Position;
			stream.Position = Position;
			var text = System.Text.Encoding.ASCII.GetBytes(string.Format("[0 {0,10} {1,10} {2,10}]", HeaderLength, TrailerPosition, TrailerLength));
			stream.Write(text, 0, text.Length);
			stream.Position = pos;
		}
	}

	/// <summary>
	/// The /Contents entry of a signature: a reserved hex string filled in after the file is saved.
	/// </summary>
	public sealed class PdfSignatureContents
	{
		byte[] m_data;

		public long StartPosition { get; set; }
		public long EndPosition { get; set; }
		public int Size { get; set; }

		public void SetData(byte[] data) { m_data = data; }

		public void Rewrite(System.IO.Stream stream)
		{
			long pos = stream.Position;
			stream.Position = StartPosition + 1;
			var hex = new System.Text.StringBuilder();
			foreach (byte b in m_data)
				hex.Append(b.ToString("X2"));
			var bytes = System.Text.Encoding.ASCII.GetBytes(hex.ToString());
			stream.Write(bytes, 0, bytes.Length);
			stream.Position = pos;
		}
	}

	public sealed class PdfSignature
	{
		public PdfSignatureByteRange ByteRange { get; } = new PdfSignatureByteRange();
		public PdfSignatureContents Contents { get; } = new PdfSignatureContents();
	}
}

namespace org.pdfclown.bytes
{
	/// <summary>
	/// Byte stream over a .NET stream.
	/// </summary>
	public class Stream
	{
		public Stream(System.IO.Stream stream)
		{
			using (var ms = new System.IO.MemoryStream())
			{
				stream.CopyTo(ms);
				Bytes = ms.ToArray();
			}
		}

		internal byte[] Bytes { get; }
	}
}
