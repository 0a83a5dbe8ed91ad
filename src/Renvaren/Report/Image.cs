/*
 * Holds one image of a report. Only Name and Filename are read from and written to XML attributes.
 * Every other member is ignored by the serializer and carries runtime data: size, SVG paths and
 * offset, stream, type, rotation, and values used by the exporter.
 */
using System.Drawing;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.IO;
using SVGParser;

using Image = Renvaren.Report.Image;

using XObject = org.pdfclown.documents.contents.xObjects.XObject;
using PdfImageFile = System.String;

namespace Renvaren.Report {
	public class Image {
		/// <summary>
		/// Members carry explicit numbers with None at 0, so a Type field left at its default reads
		/// as None.
		/// </summary>
		public enum ImageType {
			None = 0,
			Jpeg = 1,
			Png = 2,
			Svg = 3,
			Emf = 4
		}

		[XmlAttribute]
		public string Name { get; set; }

		[XmlAttribute]
		public string Filename { get; set; }

		[XmlIgnore]
		public XObject XObject { get; set; }

		[XmlIgnore]
		public IList<SVGPathInfo> SVGData;

		[XmlIgnore]
		public SizeF Size;

		// for SVG images
		[XmlIgnore]
		public System.Drawing.PointF SVGOffset;

		[XmlIgnore]
		public Stream Stream;

		[XmlIgnore]
		public Image.ImageType Type;

		[XmlIgnore]
		public int Rotation;

		// props for exporter
		[XmlIgnore]
		public string Id;

		[XmlIgnore]
		public string Base64Data;

		[XmlIgnore]
		public PdfImageFile OfficeFilename;
	}
}
