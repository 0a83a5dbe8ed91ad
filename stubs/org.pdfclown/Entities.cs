// Stands in for PDF Clown's image entities (org.pdfclown.documents.contents.entities): JPEG and PNG
// images read from a stream, turned into PDFsharp images.
using System.IO;
using PdfSharp.Drawing;
using org.pdfclown.documents;
using org.pdfclown.documents.contents.xObjects;

namespace org.pdfclown.documents.contents.entities
{
	public abstract class Image
	{
		readonly byte[] m_data;

		protected Image(byte[] data)
		{
			m_data = data;
			using (var image = XImage.FromStream(new MemoryStream(data)))
			{
				Width = image.PixelWidth;
				Height = image.PixelHeight;
			}
		}

		public float Width { get; }

		public float Height { get; }

		/// <summary>
		/// EXIF orientation (1 = upright; 3, 6 and 8 are turned); 0 when the image has none.
		/// </summary>
		public int Rotation { get; protected set; }

		/// <summary>
		/// Reads a JPEG or PNG image; null for any other data (the stream is then left read).
		/// </summary>
		public static Image Get(Stream stream)
		{
			var ms = new MemoryStream();
			stream.CopyTo(ms);
			byte[] data = ms.ToArray();
			if (data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8)
				return new JpegImage(data);
			if (data.Length > 8 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
				return new PngImage(data);
			return null;
		}

		public XObject ToXObject(Document context)
		{
			return new ImageXObject(XImage.FromStream(new MemoryStream(m_data)));
		}
	}

	public sealed class PngImage : Image
	{
		internal PngImage(byte[] data) : base(data) { }
	}

	public sealed class JpegImage : Image
	{
		internal JpegImage(byte[] data) : base(data)
		{
			Rotation = ReadOrientation(data);
		}

		/// <summary>
		/// Orientation tag (0x0112) of the first IFD of the EXIF (APP1) segment.
		/// </summary>
		static int ReadOrientation(byte[] d)
		{
			int pos = 2;
			while (pos + 4 < d.Length && d[pos] == 0xFF)
			{
				int marker = d[pos + 1];
				int len = (d[pos + 2] << 8) | d[pos + 3];
				if (marker == 0xE1 && pos + 10 < d.Length && d[pos + 4] == 'E' && d[pos + 5] == 'x' && d[pos + 6] == 'i' && d[pos + 7] == 'f')
				{
					int tiff = pos + 10;
					bool le = d[tiff] == 'I';
					System.Func<int, int, int> read = (at, size) =>
					{
						int v = 0;
						for (int i = 0; i < size; i++)
							v |= d[at + i] << (8 * (le ? i : size - 1 - i));
						return v;
					};
					int ifd = tiff + read(tiff + 4, 4);
					int count = read(ifd, 2);
					for (int i = 0; i < count; i++)
					{
						int entry = ifd + 2 + i * 12;
						if (entry + 12 > d.Length)
							break;
						if (read(entry, 2) == 0x0112)
							return read(entry + 8, 2);
					}
					return 0;
				}
				if (marker == 0xDA)
					break;
				pos += 2 + len;
			}
			return 0;
		}
	}
}
