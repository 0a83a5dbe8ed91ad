// Stands in for PDF Clown's content types (org.pdfclown.documents.contents.*): colors, line styles,
// alignments, fonts and external objects (images, form XObjects), kept as PDFsharp objects.
using System;
using System.Collections.Generic;
using System.Drawing;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using org.pdfclown.documents;
using org.pdfclown.objects;

namespace org.pdfclown.documents.contents
{
	public enum LineCapEnum
	{
		Butt,
		Round,
		Square
	}

	public enum LineJoinEnum
	{
		Miter,
		Round,
		Bevel
	}
}

namespace org.pdfclown.documents.contents.colorSpaces
{
	public abstract class Color
	{
		internal abstract XColor ToXColor();
	}

	public sealed class DeviceRGBColor : Color
	{
		readonly double m_r, m_g, m_b;

		/// <summary>
		/// Components from 0 to 1.
		/// </summary>
		public DeviceRGBColor(double r, double g, double b)
		{
			m_r = r; m_g = g; m_b = b;
		}

		internal override XColor ToXColor()
		{
			return XColor.FromArgb((int)Math.Round(m_r * 255), (int)Math.Round(m_g * 255), (int)Math.Round(m_b * 255));
		}
	}
}

namespace org.pdfclown.documents.contents.composition
{
	public enum XAlignmentEnum
	{
		Left,
		Center,
		Right,
		Justify
	}

	public enum YAlignmentEnum
	{
		Top,
		Middle,
		Bottom
	}

	public enum LineAlignmentEnum
	{
		Top,
		Middle,
		Bottom,
		BaseLine
	}
}

namespace org.pdfclown.documents.contents.fonts
{
	/// <summary>
	/// A TrueType font loaded from bytes; PDFsharp gets it through a font resolver under a private
	/// family name.
	/// </summary>
	public sealed class Font
	{
		static readonly Dictionary<string, byte[]> s_faces = new Dictionary<string, byte[]>();

		Font(string family) { Family = family; }

		internal string Family { get; }

		public static Font Get(Document context, org.pdfclown.bytes.Stream stream)
		{
			lock (s_faces)
			{
				if (GlobalFontSettings.FontResolver == null)
					GlobalFontSettings.FontResolver = new Resolver();
				// The same font data gets the same family name, so PDFsharp reuses what it loaded before.
				string family;
				using (var sha = System.Security.Cryptography.SHA1.Create())
					family = "pdfclown-" + BitConverter.ToString(sha.ComputeHash(stream.Bytes)).Replace("-", "");
				s_faces[family] = stream.Bytes;
				return new Font(family);
			}
		}

		internal XFont ToXFont(double size)
		{
			return new XFont(Family, size, XFontStyleEx.Regular);
		}

		sealed class Resolver : IFontResolver
		{
			public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
			{
				lock (s_faces)
					return s_faces.ContainsKey(familyName) ? new FontResolverInfo(familyName) : null;
			}

			public byte[] GetFont(string faceName)
			{
				lock (s_faces)
				{
					byte[] data;
					return s_faces.TryGetValue(faceName, out data) ? data : null;
				}
			}
		}
	}
}

namespace org.pdfclown.documents.contents.xObjects
{
	/// <summary>
	/// External object drawn by the composers: an image or a form.
	/// </summary>
	public abstract class XObject
	{
		internal abstract XImage Image { get; }
	}

	public sealed class ImageXObject : XObject
	{
		readonly XImage m_image;

		internal ImageXObject(XImage image) { m_image = image; }

		internal override XImage Image { get { return m_image; } }
	}

	/// <summary>
	/// Reusable content of the given size (points), with its own named XObject resources.
	/// </summary>
	public sealed class FormXObject : XObject
	{
		public FormXObject(Document context, SizeF size)
		{
			Form = new XForm(context.Pdf, new XSize(size.Width, size.Height));
			Size = size;
		}

		internal XForm Form { get; }

		internal override XImage Image { get { return Form; } }

		public SizeF Size { get; }

		/// <summary>
		/// Form matrix; the contents are drawn through it.
		/// </summary>
		public System.Drawing.Drawing2D.Matrix Matrix { get; set; }

		public Resources Resources { get; } = new Resources();
	}

	public sealed class Resources
	{
		public Dictionary<PdfName, XObject> XObjects { get; } = new Dictionary<PdfName, XObject>();
	}
}
