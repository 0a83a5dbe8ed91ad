/*
 * Writes a report as an XLSX package: each part is streamed into a ZipStorer archive, and only one
 * XML part is buffered at a time through CreateXmlFile and Flush. Generate adds the fixed package
 * parts, then GenerateBody lays every grid and repeater onto a shared set of Excel columns before
 * writing the rows, merges and drawing reference of a single sheet. Styles deduplicated by
 * PrepareStyles into font, fill, border and cell-format lists keep growing while rows are written,
 * so WriteStyles must run after GenerateBody. Images are stored under xl/media as GetImage meets
 * them, and their anchors go into a separate drawing buffer that is written at the end.
 */
using System.Xml;
using System.Drawing;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System;

namespace Renvaren.Report
{
	/// <summary>
	/// Generates report in XLSX format
	/// </summary>
	public class ExcelReportGenerator : ReportGenerator
	{
		/// <summary>
		/// Horizontal alignments (left | right | center)
		/// </summary>
		public static readonly string[] ExcelHAlign = { "left", "right", "center" };

		/// <summary>
		/// Vertical alignments (top | bottom | center)
		/// </summary>
		public static readonly string[] ExcelVAlign = { "top", "bottom", "center" };

		/// <summary>
		/// Font key for _fonts; IndexOf in PrepareStyles finds an existing entry through the
		/// struct's default field-by-field equality, so two styles with the same size, color and
		/// weight share one font index.
		/// </summary>
		private struct FontDef
		{
			public double Size;
			public int Color;
			public FontWeight Weight;

			public FontDef(double size, int color, FontWeight weight)
			{
				Size = size;
				Color = color;
				Weight = weight;
			}
		}

		/// <summary>
		/// Opaque black as a signed ARGB int; fonts and borders of this color are written without a
		/// color element.
		/// </summary>
		private const int Black = unchecked((int)0xFF000000);
		/// <summary>
		/// Relationship id the sheet uses for its drawing; it must match the drawing relationship
		/// written into xl/worksheets/_rels/sheet1.xml.rels at the end of Generate.
		/// </summary>
		private const string ImagesRId = "rId2";
		private ZipStorer _zip;
		/// <summary>
		/// Target path, stream and writer of the one XML part being written; Flush adds it to _zip
		/// and clears all three.
		/// </summary>
		private string _xmlPath;
		private MemoryStream _xmlStream;
		private XmlWriter _xmlWriter;
		/// <summary>
		/// Drawing part buffer, kept apart from _xmlStream because image anchors are written while
		/// the sheet part is still open.
		/// </summary>
		private MemoryStream _xmlImgStream;
		private XmlWriter _xmlImgWriter;
		/// <summary>
		/// Last image relationship number handed out; reset to 0 per Generate, so the first image
		/// is rId1 in the drawing's relationships.
		/// </summary>
		private int _currentImgRelId;
		private List<FontDef> _fonts;
		private List<int> _fills;
		private List<KeyValuePair<Thickness, int>> _borders;
		/// <summary>
		/// Each entry is {font index, fill index, border index, horizontal alignment, vertical
		/// alignment, number format id or -1}; the list index is the value of a cell's s attribute.
		/// </summary>
		private List<int[]> _cellXfs;
		/// <summary>
		/// Top of the current grid row in points, summed across all grids; passed to blocks as the
		/// cell rectangle's Y.
		/// </summary>
		private float _y;
		/// <summary>
		/// Number of the last Excel row handed out by NextRow; 1-based once a row has been taken.
		/// </summary>
		private int _currentRow;
		/// <summary>
		/// Image relationship id mapped to its file name under xl/media, used to write the
		/// drawing's relationships.
		/// </summary>
		private Dictionary<string, string> _images;
		/// <summary>
		/// Sorted right edges of the columns of all grids, each more than 1 unit from its
		/// neighbours; consecutive stops bound one Excel column.
		/// </summary>
		private List<double> _columnStops;
		/// <summary>
		/// Merged ranges such as A1:B2, written after sheetData.
		/// </summary>
		private List<string> _mergeCells;

		/// <summary>
		/// Creates or overwrites the file at path and writes the package into it; the file is
		/// closed even if generation throws.
		/// </summary>
		public static void GenerateReport(Report report, string path)
		{
			using (var file = File.Create(path))
			{
				GenerateReport(report, file);
			}
		}

		public static void GenerateReport(Report report, Stream stream)
		{
			var generator = new ExcelReportGenerator();
			generator.Generate(report, stream);
		}

		public ExcelReportGenerator()
			: base(1d)
		{
		}

		/// <summary>
		/// Creates the drawing writer on first use and opens its root wsDr element with the a
		/// prefix declared; WriteImageXml closes that root, so the part stays open until the end of
		/// Generate.
		/// </summary>
		private XmlWriter ImageXml
		{
			get
			{
				if (_xmlImgWriter == null)
				{
					_xmlImgStream = new MemoryStream();
					_xmlImgWriter = XmlWriter.Create(_xmlImgStream);

					_xmlImgWriter.WriteStartElement("xdr", "wsDr", "http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing");
					_xmlImgWriter.WriteAttributeString("xmlns", "a", null, "http://schemas.openxmlformats.org/drawingml/2006/main");
				}
				return _xmlImgWriter;
			}
		}

		/// <summary>
		/// Closes the drawing root, disposes the writer so its buffered output reaches the stream,
		/// rewinds and adds the part at path. Clearing both fields means a later ImageXml call
		/// would start a new drawing.
		/// </summary>
		private void WriteImageXml(string path)
		{
			if (_xmlImgWriter != null)
			{
				_xmlImgWriter.WriteEndElement();
				_xmlImgWriter.Dispose();
			}
			if (_xmlImgStream != null)
			{
				_xmlImgStream.Position = 0;
				_zip.AddStream(ZipStorer.Compression.Deflate, path, _xmlImgStream, DateTime.Now, string.Empty);
				_xmlImgStream.Dispose();
			}
			_xmlImgWriter = null;
			_xmlImgStream = null;
		}

		/// <summary>
		/// Increments before formatting, so successive calls return rId1, rId2 and so on.
		/// </summary>
		private string NextImgRelId
		{
			get
			{
				_currentImgRelId++;
				return "rId" + _currentImgRelId.ToString();
			}
		}

		/// <summary>
		/// Advances _currentRow first, so the first call returns 1 and _currentRow then holds the
		/// number of the row being written.
		/// </summary>
		private string NextRow
		{
			get
			{
				_currentRow++;
				return _currentRow.ToString();
			}
		}

		/// <summary>
		/// Adds a whole part from a string, encoded as UTF-8 bytes without a byte order mark.
		/// </summary>
		private void AddText(string fileName, string text)
		{
			using (var file = new MemoryStream(UTF8Encoding.UTF8.GetBytes(text)))
			{
				_zip.AddStream(ZipStorer.Compression.Deflate, fileName, file, DateTime.Now, string.Empty);
			}
		}

		/// <summary>
		/// Stores the image under xl/media with a name numbered from the images stored so far, so
		/// the third image, if PNG, becomes image3.png, and records rid so the drawing
		/// relationships can point at it.
		/// </summary>
		private void AddImage(Stream imgStream, Image.ImageType type, string rid)
		{
			string path = "image" + (_images.Count + 1).ToString();
			if (type == Image.ImageType.Jpeg)
				path += ".jpeg";
			else if (type == Image.ImageType.Png)
				path += ".png";
			else if (type == Image.ImageType.Emf)
				path += ".emf";
			// Dictionary.Add throws on a repeated rid; ids from NextImgRelId are unique within one
			// Generate.
			_images.Add(rid, path);

			_zip.AddStream(ZipStorer.Compression.Deflate, "xl/media/" + path, imgStream, DateTime.Now, string.Empty);
		}

		/// <summary>
		/// Commits any part still open before starting the next, so at most one part is buffered;
		/// the new part reaches the archive only at the next CreateXmlFile or Flush.
		/// </summary>
		private void CreateXmlFile(string path)
		{
            this.Flush();
			
			_xmlPath = path;
			_xmlStream = new MemoryStream();
			_xmlWriter = XmlWriter.Create(_xmlStream);
		}

		/// <summary>
		/// Disposing the writer pushes its pending output into the memory stream; XmlWriter.Create
		/// leaves the stream open by default, so it can still be rewound and copied into the
		/// archive.
		/// </summary>
		private void Flush()
		{
			if (_xmlWriter != null)
				_xmlWriter.Dispose();
			if (_xmlStream != null)
			{
				_xmlStream.Position = 0;
				_zip.AddStream(ZipStorer.Compression.Deflate, _xmlPath, _xmlStream, DateTime.Now, string.Empty);
				_xmlStream.Dispose();
			}
			_xmlPath = null;
			_xmlWriter = null;
			_xmlStream = null;
		}

		/// <summary>
		/// Always asks the base for the image without size hints. An image with an empty Id and a
		/// stream of a supported type gets the next relationship id, its stream is reset and stored
		/// once in the archive; a non-empty Id skips storing. Any stream is released afterwards, so
		/// callers only use the type, size and Id.
		/// </summary>
		protected override Image GetImage(string name, string fetch, float? width = null, float? height = null)
		{
			var img = base.GetImage(name, fetch, null, null);
			if (img != null)
			{
				if (string.IsNullOrEmpty(img.Id) && img.Stream != null)
				{
					if (img.Type == Image.ImageType.Jpeg || img.Type == Image.ImageType.Png || img.Type == Image.ImageType.Emf)
					{
						img.Id = NextImgRelId;
						ResetStream(img.Stream, img.Filename, fetch);
						AddImage(img.Stream, img.Type, img.Id);
					}
				}

				if (img.Stream != null)
				{
					img.Stream.Dispose();
					img.Stream = null;
				}
			}
			return img;
		}

		protected override bool Svg2Png
		{
			get { return true; }
		}

		/// <summary>
		/// Inserts val into the sorted stop list unless a stop within 1 unit already exists. With
		/// stops 100 and 200, adding 150 inserts it between them, 200.5 is dropped as a duplicate
		/// and 300 is appended.
		/// </summary>
		private void AddColumnStop(double val)
		{
			var colStops = _columnStops;
			if (colStops.Count > 0)
			{
				for (int i = 0; i < colStops.Count; i++)
				{
					double cur = colStops[i];
					if (Math.Abs(val - cur) < 1d)
						return;
					if (val < cur)
					{
						colStops.Insert(i, val);
						return;
					}
				}
			}
			colStops.Add(val);
		}

		/// <summary>
		/// Seeds the lists with the default entries (font 0, fills 0 and 1, border 0, cell format
		/// 0), then maps each style to an index into _cellXfs by reusing any identical font, fill,
		/// border and format entries. That index becomes style.Id and is later written as a cell's
		/// s attribute.
		/// </summary>
		protected override void PrepareStyles(List<Style> styles)
		{
			if (_fonts == null)
				_fonts = new List<FontDef>();
			if (_fills == null)
				_fills = new List<int>();
			if (_borders == null)
				_borders = new List<KeyValuePair<Thickness, int>>();
			if (_cellXfs == null)
				_cellXfs = new List<int[]>();

			_fonts.Add(new FontDef(11, Black, FontWeight.Normal));	// default font
			// Both reserved fills hold 0; WriteStyles turns the first into patternType none and
			// the second into gray125.
			_fills.Add(0);	// 0 and 1 are reserved
			_fills.Add(0);
			_borders.Add(new KeyValuePair<Thickness, int>(new Thickness("0"), 0));
			_cellXfs.Add(new[] { 0, 0, 0, 0, 0, -1 });		// default cell xf

			foreach (var style in styles)
			{
				var font = new FontDef(style.FontSize, style.Foreground, style.FontWeight);
				int fontId = _fonts.IndexOf(font);
				if (fontId == -1)
				{
					fontId = _fonts.Count;
					_fonts.Add(font);
				}

				// A background of -1 maps to 0, which IndexOf finds at reserved fill 0, so such
				// styles get no fill.
				int fillId = style.Background;
				if (fillId == -1)
					fillId = 0;
				int fillIndex = _fills.IndexOf(fillId);
				if (fillIndex == -1)
				{
					fillIndex = _fills.Count;
					_fills.Add(fillId);
				}

				var border = new KeyValuePair<Thickness, int>(style.BorderThickness, style.BorderColor);
				int borderId = _borders.IndexOf(border);
				if (borderId == -1)
				{
					borderId = _borders.Count;
					_borders.Add(border);
				}

				// Alignment enum values are stored as indexes into ExcelHAlign and ExcelVAlign, so
				// they must stay within 0 to 2; the trailing -1 means no number format.
				var xfIndex = new[] { fontId, fillIndex, borderId, (int)style.HorizontalAlignment, (int)style.VerticalAlignment, -1 };
				int ipos = _cellXfs.FindIndex(ar => ar.SequenceEqual(xfIndex));
				if (ipos == -1)
				{
					ipos = _cellXfs.Count;
					_cellXfs.Add(xfIndex);
				}
				style.Id = ipos;
			}
		}

		/// <summary>
		/// Writes the style sheet from the lists as they stand after the body, including formats
		/// added by CloneBorderStyle and GetStyleForType; the part is committed by the next
		/// CreateXmlFile or Flush. Each entry's position in its XML list is the index that cell
		/// formats refer to.
		/// </summary>
		private void WriteStyles(string filename)
		{
			CreateXmlFile(filename);
			var xml = _xmlWriter;
			const string ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
			xml.WriteStartElement("styleSheet", ns);

			// fonts
			xml.WriteStartElement("fonts", ns);
			xml.WriteAttributeString("count", _fonts.Count.ToString());
			xml.WriteAttributeString("x14ac", "knownFonts", "http://schemas.microsoft.com/office/spreadsheetml/2009/9/ac", "1");
			foreach (var font in _fonts)
			{
				xml.WriteStartElement("font", ns);
				if ((font.Weight & FontWeight.Bold) != 0)
				{
					xml.WriteStartElement("b", ns);
					xml.WriteEndElement();
				}
				if ((font.Weight & FontWeight.Italic) != 0)
				{
					xml.WriteStartElement("i", ns);
					xml.WriteEndElement();
				}
				if ((font.Weight & FontWeight.Underlined) != 0)
				{
					xml.WriteStartElement("u", ns);
					xml.WriteEndElement();
				}
				xml.WriteStartElement("sz", ns);
				// Invariant culture keeps a decimal point, such as 10.5, whatever the thread
				// culture.
				xml.WriteAttributeString("val", font.Size.ToString(System.Globalization.CultureInfo.InvariantCulture));
				xml.WriteEndElement();
				if (font.Color != Black)
				{
					xml.WriteStartElement("color", ns);
					// X8 writes the int as eight hex digits AARRGGBB, so 0xFF336699 becomes
					// FF336699.
					xml.WriteAttributeString("rgb", string.Format("{0:X8}", font.Color));
					xml.WriteEndElement();
				}
				xml.WriteRaw("<name val=\"Calibri\" /><family val=\"2\" /><scheme val=\"minor\" />");
				xml.WriteEndElement();
			}
			xml.WriteEndElement();

			// fills
			int c = 0;
			xml.WriteStartElement("fills", ns);
			xml.WriteAttributeString("count", _fills.Count.ToString());
			foreach (int fill in _fills)
			{
				xml.WriteStartElement("fill", ns);
				xml.WriteStartElement("patternFill", ns);
				if (fill != 0)
				{
					xml.WriteAttributeString("patternType", "solid");
					xml.WriteStartElement("fgColor", ns);
					xml.WriteAttributeString("rgb", string.Format("{0:X8}", fill));
					xml.WriteEndElement();
				}
				else
				{
					if (c == 0)
					{
						xml.WriteAttributeString("patternType", "none");
						c++;
					}
					else if (c == 1)
					{
						xml.WriteAttributeString("patternType", "gray125");
						c++;
					}
				}
				xml.WriteEndElement();
				xml.WriteEndElement();
			}
			xml.WriteEndElement();

			// borders
			xml.WriteStartElement("borders", ns);
			xml.WriteAttributeString("count", _borders.Count.ToString());
			foreach (var border in _borders)
			{
				xml.WriteStartElement("border", ns);
				WriteExcelBorder(xml, "left", border.Key.Left, border.Value);
				WriteExcelBorder(xml, "right", border.Key.Right, border.Value);
				WriteExcelBorder(xml, "top", border.Key.Top, border.Value);
				WriteExcelBorder(xml, "bottom", border.Key.Bottom, border.Value);
				// The diagonal edge is always written empty.
				WriteExcelBorder(xml, "diagonal", 0, 0);
				xml.WriteEndElement();
			}
			xml.WriteEndElement();

            xml.WriteRaw("<cellStyleXfs count=\"1\"><xf numFmtId=\"0\" fontId=\"0\" fillId=\"0\" borderId=\"0\"/></cellStyleXfs>");

			// cell styles
			xml.WriteStartElement("cellXfs", ns);
			xml.WriteAttributeString("count", _cellXfs.Count.ToString());
			foreach (var cellStyle in _cellXfs)
			{
				xml.WriteStartElement("xf", ns);

				// A number format of -1 becomes General (0) without applyNumberFormat.
				xml.WriteAttributeString("numFmtId", cellStyle[5] < 0 ? "0" : cellStyle[5].ToString());
				xml.WriteAttributeString("fontId", cellStyle[0].ToString());
				xml.WriteAttributeString("fillId", cellStyle[1].ToString());
				xml.WriteAttributeString("borderId", cellStyle[2].ToString());
				xml.WriteAttributeString("xfId", "0");

				// Apply flags are set only when an index differs from the default entry 0.
				if (cellStyle[0] > 0)
					xml.WriteAttributeString("applyFont", "1");
				if (cellStyle[1] > 0)
					xml.WriteAttributeString("applyFill", "1");
				if (cellStyle[2] > 0)
					xml.WriteAttributeString("applyBorder", "1");
				if (cellStyle[5] > -1)
					xml.WriteAttributeString("applyNumberFormat", "1");

				xml.WriteAttributeString("applyAlignment", "1");
				xml.WriteStartElement("alignment", ns);
				xml.WriteAttributeString("horizontal", ExcelHAlign[cellStyle[3]]);
				// Index 1 is bottom, the default vertical alignment, so it is left out.
				if (cellStyle[4] != 1)
					xml.WriteAttributeString("vertical", ExcelVAlign[cellStyle[4]]);
				xml.WriteEndElement();

				xml.WriteEndElement();
			}
			xml.WriteEndElement();

            xml.WriteRaw("<cellStyles count=\"1\"><cellStyle name=\"Normal\" xfId=\"0\" builtinId=\"0\"/></cellStyles>");

			xml.WriteEndElement();
		}

		/// <summary>
		/// Writes one border edge. A color of 0 leaves the edge empty; otherwise a thickness of 2
		/// or more gives thick, above 0 gives thin, and 0 gives no style. The color element is
		/// omitted for black, so thickness 1 with 0xFFFF0000 gives style thin with rgb FFFF0000.
		/// </summary>
		private static void WriteExcelBorder(XmlWriter xml, string border, double thickness, int color)
		{
			const string ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
			xml.WriteStartElement(border, ns);
			if (color != 0)
			{
				if (thickness > 0)
					xml.WriteAttributeString("style", thickness >= 2 ? "thick" : "thin");
				if (color != Black)
				{
					xml.WriteStartElement("color", ns);
					xml.WriteAttributeString("rgb", string.Format("{0:X8}", color));
					xml.WriteEndElement();
				}
			}
			xml.WriteEndElement();
		}

		/// <summary>
		/// Returns a cell format equal to styleId except for its border, adding the border and
		/// format entries when no identical ones exist. GenerateGrid uses it to give each cell of a
		/// merged area its own border.
		/// </summary>
		private int CloneBorderStyle(int styleId, Thickness thickness, int color)
		{
			var border = new KeyValuePair<Thickness, int>(thickness, color);
			int ipos = _borders.IndexOf(border);
			if (ipos == -1)
			{
				ipos = _borders.Count;
				_borders.Add(border);
			}

			var xf0 = _cellXfs[styleId];
			var xfIndex = new[] { xf0[0], xf0[1], ipos, xf0[3], xf0[4], xf0[5] };
			ipos = _cellXfs.FindIndex(ar => ar.SequenceEqual(xfIndex));
			if (ipos == -1)
			{
				ipos = _cellXfs.Count;
				_cellXfs.Add(xfIndex);
			}
			return ipos;
		}

		/// <summary>
		/// Returns styleId unchanged for values other than float, double, decimal and DateTime;
		/// numbers get a copy with number format 0 (General) and dates one with built-in format 14,
		/// a short date. The number copy is a separate entry because its applyNumberFormat flag
		/// differs.
		/// </summary>
		private int GetStyleForType(int styleId, object rawObj)
		{
			int styleIndex = styleId;
			int numFormat = -1;
			if (rawObj is float || rawObj is double || rawObj is decimal)
				numFormat = 0;
			if (rawObj is DateTime)
				numFormat = 14;
			if (numFormat >= 0)
			{
				var xf0 = _cellXfs[styleId];
				var xfIndex = new[] { xf0[0], xf0[1], xf0[2], xf0[3], xf0[4], numFormat };
				styleIndex = _cellXfs.FindIndex(ar => ar.SequenceEqual(xfIndex));
				if (styleIndex == -1)
				{
					styleIndex = _cellXfs.Count;
					_cellXfs.Add(xfIndex);
				}
			}
			return styleIndex;
		}

		/// <summary>
		/// Writes the whole package. The try/finally closes the archive and drops every per-report
		/// field even when generation throws. Part order matters: the sheet stays open until
		/// WriteStyles flushes it, styles stay open until the drawing relationships or the final
		/// Flush, and the sheet relationships come last.
		/// </summary>
		protected override void Generate(Stream stream, Body body)
		{
			try
			{
				_zip = ZipStorer.Create(stream, string.Empty);
				_currentRow = 0;
				_currentImgRelId = 0;
				_y = 0;
				_images = new Dictionary<string, string>();
				_columnStops  = new List<double>();
				_mergeCells = new List<string>();

				// Page size is scaled by UnitsMultiplier; SizeF.IsEmpty holds only when both sides
				// are 0, and then only the width is set, to 595.
				SizeF pageSize = new SizeF(body.PageSize.Width * (float)UnitsMultiplier, body.PageSize.Height * (float)UnitsMultiplier);
				if (pageSize.IsEmpty)
					pageSize.Width = 595f;

				// Grid column widths are derived from this rectangle's width, so the margins
				// shrink every grid.
				ActualPageRect = new RectangleF((float)PageMargin.Left, (float)PageMargin.Top, pageSize.Width - (float)(PageMargin.Left + PageMargin.Right), pageSize.Height - (float)(PageMargin.Top + PageMargin.Bottom));

				if (_fonts == null)
					_fonts = new List<FontDef>();
				if (_fills == null)
					_fills = new List<int>();
				if (_borders == null)
					_borders = new List<KeyValuePair<Thickness, int>>();
				if (_cellXfs == null)
					_cellXfs = new List<int[]>();

				// The content types, relationships and workbook parts are fixed text for one sheet
				// named Sheet1; workbook.xml.rels gives the sheet rId1 and the styles rId2.
				AddText("[Content_Types].xml",
					"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n" +
					"<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">\r\n" +
					"<Default Extension=\"xml\" ContentType=\"application/xml\"/>\r\n" +
					"<Default Extension=\"jpg\" ContentType=\"image/jpeg\"/>\r\n" +
					"<Default Extension=\"jpeg\" ContentType=\"image/jpeg\"/>\r\n" +
					"<Default Extension=\"png\" ContentType=\"image/png\"/>\r\n" +
					"<Default Extension=\"emf\" ContentType=\"image/x-emf\"/>\r\n" +
					"<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>\r\n" +
					"<Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/>\r\n" +
					"<Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/>\r\n" +
					"<Override PartName=\"/xl/styles.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.styles+xml\"/>\r\n" +
					"<Override PartName=\"/xl/drawings/drawing1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.drawing+xml\"/>\r\n" +
					"<Override PartName=\"/xl/tables/table1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.table+xml\"/>\r\n" +
					"</Types>");

				AddText("_rels/.rels",
					"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n" +
					"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">\r\n" +
					"<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/>\r\n" +
					"</Relationships>");

				AddText("xl/_rels/workbook.xml.rels",
					"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n" +
					"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">\r\n" +
					"<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/>\r\n" +
					"<Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles\" Target=\"styles.xml\"/>\r\n" +
					"</Relationships>");

				AddText("xl/workbook.xml",
					"<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n" +
					"<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" >\r\n" +
					"\t<sheets>\r\n" +
					"\t\t<sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"rId1\"/>\r\n" +
					"\t</sheets>\r\n" +
					"</workbook>");

				// Writes sheet1.xml and collects the images, merges and extra cell formats that
				// the parts below depend on.
				GenerateBody(body);

				WriteStyles("xl/styles.xml");

				// The drawing and its relationships exist only when at least one image was stored.
				if (_images.Count > 0)
				{
					const string ns = "http://schemas.openxmlformats.org/package/2006/relationships";
					CreateXmlFile("xl/drawings/_rels/drawing1.xml.rels");
                    var xml = _xmlWriter;

					xml.WriteStartElement("Relationships", ns);
					foreach (var img in _images)
					{
						xml.WriteStartElement("Relationship");
						xml.WriteAttributeString("Id", img.Key);
						xml.WriteAttributeString("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/image");
						xml.WriteAttributeString("Target", "../media/" + img.Value);
						xml.WriteEndElement();
					}
					xml.WriteEndElement();

					WriteImageXml("xl/drawings/drawing1.xml");
				}

                // Commits whichever part is still open: the drawing relationships, or the style
                // sheet when no image was stored.
                this.Flush();

				// The sheet's drawing relationship id is fixed as rId2 to match ImagesRId.
				var sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>\r\n" +
					"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">");
				if (_images.Count > 0)
					sb.Append("<Relationship Id=\"rId2\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/drawing\" Target=\"../drawings/drawing1.xml\"/>");
				sb.Append("</Relationships>");
				AddText("xl/worksheets/_rels/sheet1.xml.rels", sb.ToString());
			}
			finally
			{
				_zip.Close(false);

				_zip = null;
				_xmlPath = null;
				if (_xmlWriter != null)
				{
					_xmlWriter.Dispose();
					_xmlWriter = null;
				}
				if (_xmlStream != null)
				{
					_xmlStream.Dispose();
					_xmlStream = null;
				}
				if (_xmlImgWriter != null)
				{
					_xmlImgWriter.Dispose();
					_xmlImgWriter = null;
				}
				if (_xmlImgStream != null)
				{
					_xmlImgStream.Dispose();
					_xmlImgStream = null;
				}

				_fonts = null;
				_fills = null;
				_borders = null;
				_cellXfs = null;
				_images = null;
				_columnStops = null;
				_mergeCells = null;
			}
		}

		/// <summary>
		/// Writes the single worksheet in two passes over the visible content: the first collects
		/// column stops from grids and repeaters so cols can be written ahead of sheetData, as the
		/// schema's element order requires, and the second writes the rows. mergeCells and drawing
		/// follow sheetData in that same fixed order.
		/// </summary>
		protected override void GenerateBody(Body body)
		{
			CreateXmlFile("xl/worksheets/sheet1.xml");
			var xml = _xmlWriter;
			const string ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
			xml.WriteStartElement("worksheet", ns);
			xml.WriteAttributeString("xmlns", "r", null, "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
			xml.WriteStartElement("sheetFormatPr", ns);
			xml.WriteAttributeString("defaultRowHeight", "16");
			xml.WriteEndElement();

			Style defaultStyle = FindStyle(body.StyleName);

			var checkContent = GetVisibleContent(body);
			foreach (var obj in checkContent)
			{
				ResolveExcelColumnWidths(obj, defaultStyle);
			}

			xml.WriteStartElement("cols", ns);

			{
				// Each col spans one gap between consecutive stops; stops 100 and 250 give widths
				// computed from 100 and 150.
				double prevWidth = 0;
				for (int n = 0; n < _columnStops.Count; n++)
				{
					xml.WriteStartElement("col", ns);
					string colIndex = (n + 1).ToString();
					xml.WriteAttributeString("min", colIndex);
					xml.WriteAttributeString("max", colIndex);
					xml.WriteAttributeString("width", ExcelColumnWidth((double)(_columnStops[n] - prevWidth)).ToString(System.Globalization.CultureInfo.InvariantCulture));
					xml.WriteAttributeString("customWidth", "1");
					xml.WriteEndElement();

					prevWidth = _columnStops[n];
				}
			}

			xml.WriteEndElement();

			xml.WriteStartElement("sheetData", ns);

			foreach (var obj in checkContent)
			{
				GenerateContentObject(obj, defaultStyle);
			}

			xml.WriteEndElement();

			if (_mergeCells.Count > 0)
			{
				xml.WriteStartElement("mergeCells", ns);
				xml.WriteAttributeString("count", _mergeCells.Count.ToString());
				foreach (string merge in _mergeCells)
				{
					xml.WriteStartElement("mergeCell", ns);
					xml.WriteAttributeString("ref", merge);
					xml.WriteEndElement();
				}
				xml.WriteEndElement();
			}

			// The r:id refers to the relationship written to sheet1.xml.rels by Generate.
			if (_images.Count > 0)
			{
				xml.WriteStartElement("drawing", ns);
				xml.WriteAttributeString("r", "id", null, ImagesRId);
				xml.WriteEndElement();
			}

			xml.WriteEndElement();
		}

		/// <summary>
		/// Only grids and repeaters add column stops; other content leaves the Excel columns
		/// unchanged.
		/// </summary>
		private void ResolveExcelColumnWidths(IContentObject obj, Style parentStyle)
		{
			{
				var grid = obj as Grid;
				if (grid != null)
				{
					ResolveGridColumnWidths(grid, parentStyle);
					return;
				}
			}

			{
				var rep = obj as Repeater;
				if (rep != null)
				{
					ResolveRepeaterColumnWidths(rep, parentStyle);
					return;
				}
			}
		}

		/// <summary>
		/// Converts a width in pixels at 96 dpi to character units for a 7-pixel digit: it rounds
		/// to a hundredth of a digit past a 5-pixel padding, then truncates to 1/256 of a
		/// character. For w = 100, 95 / 7 * 100 + 0.5 truncates to 1357, giving 99.99 pixels, then
		/// 99.99 / 7 * 256 truncates to 3656, so 14.28125.
		/// </summary>
		private double ExcelColumnWidth(double w)
		{
			const double maxDigitWidth = 7;
			const double truncMultiplier = 256;
			var pixels = System.Math.Truncate((double)((w - 5) / maxDigitWidth * 100 + 0.5)) / 100 * maxDigitWidth + 5; /* pixels based on 96 dpi */
			return System.Math.Truncate((double)(pixels / maxDigitWidth * truncMultiplier)) / truncMultiplier;
		}

		/// <summary>
		/// Writes a grid as Excel rows. Cells are visited in row then column order through one
		/// cursor, cell, which holds the next unwritten block while cellIndex points past it. Grid
		/// columns map to Excel columns through the stops, so one grid column can cover several
		/// Excel cells, and any block covering more than one Excel cell becomes a merge whose other
		/// cells are written as empty bordered cells in this and later rows.
		/// </summary>
		protected override void GenerateGrid(Grid grid, Style parentStyle)
		{
			List<ObjectBlock> cells = GetVisibleCells(grid);
			// Nothing is written, and no row number is taken, for a grid without visible cells,
			// rows or columns.
			if (cells.Count <= 0 || grid.Rows.Count <= 0 || grid.Columns.Count <= 0)
				return;

			var xml = _xmlWriter;
			const string ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
			Style gridStyle = FindStyle(grid.StyleName) ?? parentStyle;
			Style gridBackStyle = FindStyle(grid.GridStyleName) ?? new Style();

			double gridWidth = ActualPageRect.Width - gridBackStyle.Margin.Left - gridBackStyle.Margin.Right;
			var colWidths = ResolveColWidths(grid, gridWidth, UnitsMultiplier);
			// map[i, 0] is the height of row i; a null map skips the grid.
			double[,] map = ResolveRowHeights(grid, colWidths, gridStyle);
			if (map == null)
				return;

			// Sorting lets the loops below advance one cursor instead of searching for each
			// position.
			cells.Sort((a, b) =>
			{
				int result = a.Row - b.Row;
				if (result == 0)
					result = a.Column - b.Column;
				return result;
			});

			int cellIndex = 0;
			var cell = cells[cellIndex++];
			Style cellStyle = FindStyle(cell.StyleName) ?? gridStyle;
			// Per grid column, sm holds the state of a span starting there: rows still covered,
			// grid columns spanned, Excel columns spanned, style id and border color; bm holds its
			// border thickness.
			int[,] sm = new int[grid.Columns.Count, 5];
			Thickness[] bm = new Thickness[grid.Columns.Count];
			// skipRows keeps row elements coming while a row span lasts, even when no block starts
			// in that row.
			int skipRows = 0;
			string row = string.Empty;
			for (int i = 0; i < grid.Rows.Count; i++)
			{
				// A row number is taken for every grid row, written or not, so row numbers and _y
				// stay aligned with the grid.
				row = NextRow;
				double rowHeight = map[i, 0];

				// A row element is written only when the next block starts in this row or a span
				// is active.
				if (i == cell.Row || skipRows > 0)
				{
					xml.WriteStartElement("row", ns);
					xml.WriteAttributeString("r", row);
					if (rowHeight > 0)
					{
						xml.WriteAttributeString("ht", rowHeight.ToString(System.Globalization.CultureInfo.InvariantCulture));
						xml.WriteAttributeString("customHeight", "1");
					}

					double left = 0;
					int excelCol = 0;
					for (int j = 0; j < grid.Columns.Count; j++)
					{
						bool cellObjAvailable = j == cell.Column && i == cell.Row;

						if (cellObjAvailable)
						{
							// A block starting at a position already covered by an earlier span is
							// skipped, along with any further blocks at the same position.
							var sm0 = sm[j, 0];
							if (sm0 > 0)
							{
								if (cellIndex < cells.Count)
								{
									do
									{
										cell = cells[cellIndex++];
									}
									while (cell.Column == j && cell.Row == i && cellIndex < cells.Count);
									cellStyle = FindStyle(cell.StyleName) ?? gridStyle;
								}

								cellObjAvailable = false;
							}
						}

						int styleId = cellStyle == null ? 0 : cellStyle.Id;
						// The Excel column is found from the left edge within the stops, searching
						// on from the last one used in this row.
						excelCol = GetExcelColumnIndex(excelCol, _columnStops, left);
						string excelColName = GetExcelColumnName(excelCol + 1);
						string cr = excelColName + row;

						if (cellObjAvailable)
						{
							// Spans are clipped to the grid: in a 4-column grid a block at j = 3
							// with ColSpan 3 keeps 3 - (3 + 3 - 4) = 1.
							int colSpan = cell.ColSpan - Math.Max(0, j + cell.ColSpan - grid.Columns.Count);
							int rowSpan = cell.RowSpan - Math.Max(0, i + cell.RowSpan - grid.Rows.Count);
							double cellWidth = colWidths[j];
							for (int n = 1; n < colSpan && j + n < colWidths.Length; n++)
							{
								cellWidth += colWidths[j + n];
							}

							// newExcelCol is the index of the stop right of the block's right
							// edge, which read as a 1-based name is the last Excel column covered.
							// With stops 100, 200, 300, a block from 0 to 200 gives excelCol 0 (A)
							// and newExcelCol 2 (B), so A1:B1 is merged and excelColSpan is 2.
							int newExcelCol = GetExcelColumnIndex(excelCol, _columnStops, left + cellWidth);
							string newExcelColName = GetExcelColumnName(newExcelCol);
							// _currentRow is already this row's number, so a row span of 3 ends
							// two rows lower.
							int newExcelRow = _currentRow + Math.Max(0, rowSpan - 1);
							string cr2 = newExcelColName + newExcelRow;
							if (cr != cr2)
								_mergeCells.Add(cr + ":" + cr2);
							int excelColSpan = newExcelCol - excelCol;

							// Span state is recorded for later rows, and the top-left cell gets a
							// border cloned with flags set by whether the area is one Excel column
							// wide and one row tall.
							if (excelColSpan > 1 || rowSpan > 1)
							{
								skipRows = Math.Max(skipRows, rowSpan);
								sm[j, 0] = rowSpan;
								sm[j, 1] = colSpan;
								sm[j, 2] = excelColSpan;
								sm[j, 3] = styleId;
								sm[j, 4] = cellStyle == null ? 0 : cellStyle.BorderColor;
								bm[j] = cellStyle == null ? new Thickness("0") : cellStyle.BorderThickness;
								styleId = CloneBorderStyle(styleId, bm[j].Clone(true, true, excelColSpan < 2, rowSpan < 2), sm[j, 4]);
							}

							// Rows without a height count as 16 points, matching defaultRowHeight.
							double totalHeight = rowHeight;
							for (int m = 1; m < rowSpan; m++)
							{
								double h = map[i + m, 0];
								totalHeight += (h > 0) ? h : 16d;
							}

							// Parameters read by the block writers: [0] position and size in
							// points, [1] zero-based Excel column and row with the spans, [2] cell
							// reference, [3] style id.
							GenerateObjectBlock(cell, new object[] {
								new RectangleF((float)left, _y, (float)cellWidth, (float)totalHeight),
								new RectangleF((float)excelCol, _currentRow - 1, (float)excelColSpan, (float)rowSpan),
								cr,
								styleId
							});

							// Moves the cursor past this block and any duplicates at the same
							// position.
							if (cellIndex < cells.Count)
							{
								do
								{
									cell = cells[cellIndex++];
								}
								while (cell.Column == j && cell.Row == i && cellIndex < cells.Count);
								cellStyle = FindStyle(cell.StyleName) ?? gridStyle;
							}
						}

						left += colWidths[j];
						// cs counts Excel cells still owed by an active span in this column; on
						// the starting row the block itself already filled the first one.
						int cs = sm[j, 2];
						if (cs > 0)
						{
							styleId = sm[j, 3];
							Thickness bt = bm[j];
							int bc = sm[j, 4];
							bool first = true;
							bool last = sm[j, 0] < 2;

							if (cellObjAvailable)
							{
								cs--;
								excelCol++;
								first = false;
							}

							while (cs-- > 0)
							{
								// The clone flags depend on whether this is the starting row,
								// whether the cell is the span's last Excel column (cs == 0) and
								// whether this is its last covered row.
								int styleId0 = CloneBorderStyle(styleId, bt.Clone(first, cellObjAvailable, cs == 0, last), bc);
								excelColName = GetExcelColumnName(excelCol + 1);
								excelCol++;
								xml.WriteStartElement("c", ns);
								xml.WriteAttributeString("r", excelColName + row);
								xml.WriteAttributeString("s", styleId0.ToString());
								xml.WriteEndElement();
							}

							// On the starting row, blocks lying inside the other grid columns of
							// the span are passed over so they are not written into merged cells.
							if (sm[j, 1] > 1 && cell.Row == i && cellIndex < cells.Count)
							{
								cs = j + sm[j, 1];
								for (int x = j; x < cs; x++)
								{
									if (cell.Column == x)
									{
										cell = cells[cellIndex++];
										cellStyle = FindStyle(cell.StyleName) ?? gridStyle;
									}

									if (cell.Row != i || cellIndex >= cells.Count)
										break;
								}
							}
						}

						{
							// Every written row, the starting row included, uses up one covered
							// row; rowSpan 2 writes placeholders on exactly one more row before
							// the state clears.
							int covered = sm[j, 0];
							if (covered > 0)
							{
								covered--;
								sm[j, 0] = covered;
								if (covered == 0)
								{
									sm[j, 1] = 0;
									sm[j, 2] = 0;
									sm[j, 3] = 0;
									sm[j, 4] = 0;
									bm[j] = default(Thickness);
								}
							}
						}
					}

					xml.WriteEndElement();
				}

				// _y advances for every grid row, by 16 when the row has no height.
				_y += (rowHeight > 0) ? (float)rowHeight : 16f;
				if (skipRows > 1)
					skipRows--;
			}
		}

		/// <summary>
		/// Adds the right edge of each grid column as a column stop, using the same width
		/// calculation as GenerateGrid so edges line up. Widths 100, 100 in one grid and 150, 50 in
		/// another give stops 100, 150 and 200, so the second grid's first column spans two Excel
		/// columns.
		/// </summary>
		private void ResolveGridColumnWidths(Grid grid, Style parentStyle)
		{
			List<ObjectBlock> cells = GetVisibleCells(grid);
			if (cells.Count <= 0 || grid.Rows.Count <= 0 || grid.Columns.Count <= 0)
				return;

			Style gridBackStyle = FindStyle(grid.GridStyleName) ?? new Style();

			double gridWidth = ActualPageRect.Width - gridBackStyle.Margin.Left - gridBackStyle.Margin.Right;
			var colWidths = ResolveColWidths(grid, gridWidth, UnitsMultiplier);

			if (colWidths.Length > 0)
			{
				double colWidth = 0;
				foreach (var cw in colWidths)
				{
					colWidth += cw;
					AddColumnStop(colWidth);
				}
			}
		}

		/// <summary>
		/// Returns the first index from start whose stop lies more than 1 unit right of colStop, or
		/// colStops.Count when none does; the 1-unit tolerance matches AddColumnStop.
		/// </summary>
		private static int GetExcelColumnIndex(int start, IList<double> colStops, double colStop)
		{
			int i;
			for (i = start; i < colStops.Count; i++)
			{
				var colW = colStops[i];
				if (colStop < colW && Math.Abs(colW - colStop) > 1)
					break;
			}
			return i;
		}

		/// <summary>
		/// Turns a 1-based column number into letters in bijective base 26: 28 gives AB (27 % 26 is
		/// B, then 0 is A), and 0 gives an empty string.
		/// </summary>
		private static string GetExcelColumnName(int col)
		{
			string s = string.Empty;
			for (; col > 0; col /= 26)
			{
				col--;
				s = ((char)('A' + (col % 26))).ToString() + s;
			}
			return s;
		}

		/// <summary>
		/// A repeater's header is written as an ordinary grid before its body.
		/// </summary>
		protected override void GenerateRepeater(Repeater repeater, Style parentStyle)
		{
			Style repeaterStyle = FindStyle(repeater.StyleName) ?? parentStyle;
			if (repeater.Header != null)
				GenerateGrid(repeater.Header, repeaterStyle);
			GenerateRepeaterBody(repeater, repeaterStyle, null, null, null);
		}

		/// <summary>
		/// Mirrors GenerateRepeater for the first pass, adding stops for the header and recursing
		/// into the body objects.
		/// </summary>
		private void ResolveRepeaterColumnWidths(Repeater repeater, Style parentStyle)
		{
			Style repeaterStyle = FindStyle(repeater.StyleName) ?? parentStyle;
			if (repeater.Header != null)
				ResolveGridColumnWidths(repeater.Header, repeaterStyle);
			if (repeater.Body != null)
			{
				foreach (var obj in repeater.Body)
				{
					ResolveExcelColumnWidths(obj, repeaterStyle);
				}
			}
		}

		/// <summary>
		/// parameters come from GenerateGrid: [2] is the cell reference and [3] the style id, which
		/// GetStyleForType may replace with a number or date format.
		/// </summary>
		protected override void GenerateTextBlock(TextBlock tBlock, params object[] parameters)
		{
			object rawObj;
			string text = DataProvider.GetContent(tBlock.Binding, tBlock.Content, out rawObj) ?? string.Empty;

            var isNumber = (rawObj is float || rawObj is double || rawObj is decimal);
			int styleIndex = GetStyleForType((int)parameters[3], rawObj);

			var xml = _xmlWriter;
			const string ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
			xml.WriteStartElement("c", ns);
			xml.WriteAttributeString("r", (string)parameters[2]);
			xml.WriteAttributeString("s", styleIndex.ToString());

            // Numbers are written with invariant culture so a decimal point is used.
            if (isNumber)
                xml.WriteElementString("v", ns, Convert.ToString(rawObj, System.Globalization.CultureInfo.InvariantCulture));
			else if (rawObj is DateTime)
			{
				// Dates become whole days since the base date, so the base day itself is 0; the
				// time of day is dropped because only Days is kept.
				int dd = (((DateTime)rawObj) - new DateTime(1899, 12, 30, 0, 0, 0, DateTimeKind.Utc)).Days;
				xml.WriteElementString("v", ns, Convert.ToString(dd, System.Globalization.CultureInfo.InvariantCulture));
			}
			else
			{
				// Anything else, including null content as an empty string, is written inline
				// rather than into a shared string table.
				xml.WriteAttributeString("t", "inlineStr");
				xml.WriteStartElement("is", ns);
				xml.WriteElementString("t", ns, text);
				xml.WriteEndElement();
			}

			xml.WriteEndElement();
		}

		/// <summary>
		/// Writes an empty styled cell at the reference, then, for a JPEG, PNG or EMF image, adds a
		/// two-cell anchor to the drawing spanning the block's Excel area, with the picture scaled
		/// to fit the cell rectangle.
		/// </summary>
		protected override void GenerateImageBlock(ImageBlock iBlock, params object[] parameters)
		{
			var xml = _xmlWriter;
			const string ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
			xml.WriteStartElement("c", ns);

			xml.WriteAttributeString("r", (string)parameters[2]);
			xml.WriteAttributeString("s", parameters[3].ToString());
			xml.WriteEndElement();

			{
				Image image = GetImage(iBlock.ImageName, iBlock.ImageFetch);
				if (image != null)
				{
					if (image.Type == Image.ImageType.Jpeg || image.Type == Image.ImageType.Png || image.Type == Image.ImageType.Emf)
					{
						var imgXml = ImageXml;
						double w = image.Size.Width * UnitsMultiplier;
						double h = image.Size.Height * UnitsMultiplier;
						var cr = (RectangleF)parameters[0];
						// Fits the picture into the rectangle keeping its aspect: 200 by 100 into
						// 100 by 80 becomes 100 by 50. A height of 0 skips the height limit.
						if (w > cr.Width)
						{
							h = h * cr.Width / w;
							w = cr.Width;
						}
						if (cr.Height > 0 && h > cr.Height)
						{
							w = w * cr.Height / h;
							h = cr.Height;
						}
						// One point is 12700 EMU, the unit of DrawingML sizes and offsets.
						w *= 12700; // 12700 EMU
						h *= 12700; // 12700 EMU

						// r is the Excel area from GenerateGrid; its right and bottom give the
						// anchor's end cell.
						var r = (RectangleF)parameters[1];

						imgXml.WriteStartElement("xdr", "twoCellAnchor", null);

						imgXml.WriteStartElement("xdr", "from", null);
						imgXml.WriteElementString("xdr", "col", null, (r.Left.ToIntString()));
						imgXml.WriteElementString("xdr", "colOff", null, (0).ToString());
						imgXml.WriteElementString("xdr", "row", null, (r.Top.ToIntString()));
						imgXml.WriteElementString("xdr", "rowOff", null, (0).ToString());
						imgXml.WriteEndElement();

						imgXml.WriteStartElement("xdr", "to", null);
						imgXml.WriteElementString("xdr", "col", null, (r.Right.ToIntString()));
						imgXml.WriteElementString("xdr", "colOff", null, (0).ToString());
						imgXml.WriteElementString("xdr", "row", null, (r.Bottom.ToIntString()));
						imgXml.WriteElementString("xdr", "rowOff", null, (0).ToString());
						imgXml.WriteEndElement();

						imgXml.WriteStartElement("xdr", "pic", null);
						imgXml.WriteStartElement("xdr", "nvPicPr", null);
						imgXml.WriteStartElement("xdr", "cNvPr", null);
						// Every picture gets id 0 and the same name.
						imgXml.WriteAttributeString("id", "0");
						imgXml.WriteAttributeString("name", "Picture 1");
						imgXml.WriteEndElement();
						imgXml.WriteStartElement("xdr", "cNvPicPr", null);
						imgXml.WriteStartElement("a", "picLocks", null);
						imgXml.WriteAttributeString("noChangeAspect", "1");
						imgXml.WriteEndElement();
						imgXml.WriteEndElement();
						imgXml.WriteEndElement();
						imgXml.WriteStartElement("xdr", "blipFill", null);
						imgXml.WriteStartElement("a", "blip", null);
						imgXml.WriteAttributeString("xmlns", "r", null, "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
						// Links the picture to its entry in the drawing relationships written by
						// Generate.
						imgXml.WriteAttributeString("r", "embed", null, image.Id);
						imgXml.WriteEndElement();
						imgXml.WriteStartElement("a", "stretch", null);
						imgXml.WriteStartElement("a", "fillRect", null);
						imgXml.WriteEndElement();
						imgXml.WriteEndElement();
						imgXml.WriteEndElement();
						imgXml.WriteStartElement("xdr", "spPr", null);
						imgXml.WriteStartElement("a", "xfrm", null);
						imgXml.WriteStartElement("a", "off", null);
						imgXml.WriteAttributeString("x", (cr.Left * 12700f).ToIntString());
						imgXml.WriteAttributeString("y", (cr.Top * 12700f).ToIntString());
						imgXml.WriteEndElement();
						imgXml.WriteStartElement("a", "ext", null);
						imgXml.WriteAttributeString("cx", w.ToIntString());
						imgXml.WriteAttributeString("cy", h.ToIntString());
						imgXml.WriteEndElement();
						imgXml.WriteEndElement();
						imgXml.WriteStartElement("a", "prstGeom", null);
						imgXml.WriteAttributeString("prst", "rect");
						imgXml.WriteEndElement();
						imgXml.WriteEndElement();
						imgXml.WriteEndElement();
						imgXml.WriteStartElement("xdr", "clientData", null);
						imgXml.WriteEndElement();

						imgXml.WriteEndElement();
					}
				}
			}
		}
	}
}
