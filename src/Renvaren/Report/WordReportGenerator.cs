/*
 * Writes a report as a WordprocessingML (.docx) package, which is a ZIP archive built with
 * ZipStorer. Each part is either added directly as a string or written through an XmlWriter into a
 * memory buffer; that buffer is stored in the archive when the next part is opened. Generate
 * resets the counters and writes the fixed parts: content types, package relationships and styles.
 * It then calls GenerateBody, which lays the body out as a one-column table and writes
 * document.xml, its relationships, optional header and footer parts, the font table and settings.
 * The grid, repeater, text and image overrides all write into the shared _xmlWriter, so they only
 * work while a part is open. Fonts given to CreateFont are parsed from their TrueType tables and,
 * when they fill a free style slot, stored with their first 32 bytes XORed with a per-font GUID
 * that the font table records.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Drawing;

namespace Renvaren.Report
{
	/// <summary>
	/// All instance fields hold the state of one generation run, so two runs on the same instance
	/// at the same time would interleave their output.
	/// </summary>
	public class WordReportGenerator : ReportGenerator
	{
		/// <summary>
		/// Creates or truncates the file at path and writes the package into it; the using block
		/// closes the file even if generation throws.
		/// </summary>
		public static void GenerateReport(Report report, string path)
		{
			using (FileStream stream = File.Create(path))
			{
        GenerateReport(report, stream);
      }
    }

    /// <summary>
    /// Each call builds a new generator, so counters and open parts from earlier runs never carry
    /// over.
    /// </summary>
    public static void GenerateReport(Report report, Stream stream)
    {
      var g = new WordReportGenerator();
      g.Generate(report, stream);
		}

    /// <summary>
    /// Page size in the same units written to w:pgSz, used by Generate and GenerateBody when the
    /// body's page size is empty.
    /// </summary>
    private static readonly SizeF DefaultPageSize = new SizeF(11900.0f, 16840.0f);

    /// <summary>
    /// Values for w:jc and w:vAlign, looked up by the integer value of a style's alignment; a value
    /// outside 0 to 2 would throw IndexOutOfRangeException.
    /// </summary>
    static readonly string[] WordHAlign = new string[] { "start", "end", "center", };
    static readonly string[] WordVAlign = new string[] { "top", "bottom", "center", };

    /// <summary>
    /// Archive being written; set by Generate and cleared in its finally block, so the Add helpers
    /// only work during a run.
    /// </summary>
    ZipStorer _zip;
    /// <summary>
    /// Archive path of the XML part now being written through _xmlWriter into _xmlStream; all three
    /// are null between parts.
    /// </summary>
    string _xmlPath;
    MemoryStream _xmlStream;
    XmlWriter _xmlWriter;
    /// <summary>
    /// Last relationship number handed out by NextRelId. It is reset to 0 for the document and
    /// again before each header or footer part, because every part numbers its own relationships.
    /// </summary>
    int _currentRelId;
    /// <summary>
    /// Number of font files stored so far; each file's name and its rId in fontTable.xml.rels are
    /// both built from this count.
    /// </summary>
    int _embeddedFontCount;
    /// <summary>
    /// Counter for the drawing docPr id; it is not reset inside a run, so ids stay distinct across
    /// document, header and footer.
    /// </summary>
    int _pictureId;

    /// <summary>
    /// Pre-increments, so the first call after a reset returns "rId1" and the next "rId2".
    /// </summary>
    string NextRelId { get { return "rId" + (++_currentRelId).ToString(); } }

    public WordReportGenerator() : base(20.0)
    {
    }

    /// <summary>
    /// Stores a ready-made string as a UTF-8 part; used for parts whose text is fixed or built with
    /// a StringBuilder rather than an XmlWriter.
    /// </summary>
    void AddText(string fileName, string text)
    {
      using (var memory = new MemoryStream(Encoding.UTF8.GetBytes(text)))
      {
        _zip.AddStream(ZipStorer.Compression.Deflate, fileName, memory, DateTime.Now, string.Empty);
      }
    }

    /// <summary>
    /// Stores an image under word/media and returns its file name, which GenerateBody later writes
    /// as the relationship target. The name is numbered by the current size of Images, so with
    /// three images listed a PNG becomes image3.png. Other types would get no extension, but
    /// GetImage only calls this for JPEG, PNG and EMF.
    /// </summary>
    string AddImage(Stream imgStream, Image.ImageType type, string rid)
    {
      string extension = "image" + Images.Count;
      if (type == Image.ImageType.Jpeg)
        extension += ".jpeg";
      else if (type == Image.ImageType.Png)
        extension += ".png";
      else if (type == Image.ImageType.Emf)
        extension += ".emf";
      _zip.AddStream(ZipStorer.Compression.Deflate, "word/media/" + extension, imgStream, DateTime.Now, string.Empty);
      return extension;
    }

    /// <summary>
    /// Starts a new XML part, flushing the previous one first, so callers just open parts one after
    /// another and Generate flushes the last. Any writer reference taken before this call is stale
    /// afterwards, which is why GenerateBody reloads xml after each CreateXmlFile.
    /// </summary>
    void CreateXmlFile(string path)
    {
      Flush();

      _xmlPath = path;
      _xmlStream = new MemoryStream();
      _xmlWriter = XmlWriter.Create(_xmlStream);
    }

    /// <summary>
    /// Closes the current part. Disposing the writer pushes its buffered output into the memory
    /// stream, which is then copied into the archive. With nothing open it only clears the fields.
    /// </summary>
    void Flush()
    {
      if (_xmlWriter != null)
        _xmlWriter.Dispose();

      if (_xmlStream != null)
      { 
        // Without this rewind the archive would read from the end of the buffer and store an empty
        // part.
        _xmlStream.Position = 0;
        _zip.AddStream(ZipStorer.Compression.Deflate, _xmlPath, _xmlStream, DateTime.Now, string.Empty);
        _xmlStream.Dispose();
      }
      _xmlPath = null;
      _xmlWriter = null;
      _xmlStream = null;
    }

    /// <summary>
    /// Casts whatever the base lookup returns to FontDescription; BeginWordContent treats a null
    /// result as no font.
    /// </summary>
    FontDescription GetFont(string name, FontWeight weight)
    {
      return (FontDescription)GetFontObject(name, weight);
    }

    /// <summary>
    /// Parses a font file and merges it into the font list by family name. When a description with
    /// the same Name exists, the new file fills the first style slot (regular, bold, italic,
    /// bold-italic) that the existing one lacks, and the existing object is returned. Otherwise the
    /// parsed description is returned as a new entry. Only a file that fills a slot is stored in
    /// the package. Any exception, such as a missing name table or a repeated table tag, makes the
    /// method return null.
    /// </summary>
    protected override object CreateFont(Stream stream, Dictionary<string, object> fonts)
    {
      try
      {
        var font = ParseFont(stream);

        Guid? key = null;
        int keyIndex = -1;
        // pair is the default KeyValuePair, with a null Key, when no stored font has this name.
        var pair = fonts.FirstOrDefault(p => string.Equals(((FontDescription)p.Value).Name, font.Name));
        if (pair.Key != null && pair.Value != null)
        {
          FontDescription existing = (FontDescription)pair.Value;
          // ParseFont sets at most one key, so at most one slot moves across; if the existing font
          // already has that slot, key stays null and the file is not stored.
          for (int i = 0; i < (int)FontDescription.KeyId.Count; i++)
          {
            if (!existing.Keys[i].HasValue && font.Keys[i].HasValue)
            {
              key = font.Keys[i];
              existing.Keys[i] = key;
              keyIndex = i;
              break;
            }
          }
          font = existing;
        }
        else
          key = font.Keys.FirstOrDefault(g => { keyIndex++; return g.HasValue; });

        if (key.HasValue)
        {
          // The wrapper reads the file from position 0, so the position is saved here and restored
          // after the copy for whoever reads the stream next.
          long pos = stream.Position;
          stream.Position = 0;
          using (ObfuscatedFontStream odttf = new ObfuscatedFontStream(stream, key.Value))
          {
            // The count is bumped before use, so files are numbered from 1 and Ids[keyIndex]
            // matches the rId that GenerateBody writes into fontTable.xml.rels for the same
            // number.
            _embeddedFontCount++;
            _zip.AddStream(ZipStorer.Compression.Deflate, "word/fonts/font" + _embeddedFontCount + ".odttf", odttf, DateTime.Now, string.Empty);
            font.Ids[keyIndex] = "rId" + _embeddedFontCount;
          }
          stream.Position = pos;
        }
        return font;
      }
      catch
      {
      }

      return null;
    }

    /// <summary>
    /// Assigns a relationship id the first time an image is used within the current part, and
    /// stores its data in the package if the stream is still held. The stream is disposed
    /// afterwards, so the data is stored once per run. When the header and footer passes clear Id,
    /// the image gets a new id but keeps its earlier OfficeFilename.
    /// </summary>
    protected override Image GetImage(string name, string fetch, float? width = null, float? height = null)
    {
      var img = base.GetImage(name, fetch);
      if (img != null)
      {
        if (string.IsNullOrEmpty(img.Id))
        {
          // Other image types get no Id, so GenerateBody lists no relationship for them and
          // GenerateImageBlock writes nothing for them.
          if (img.Type == Image.ImageType.Jpeg || img.Type == Image.ImageType.Png || img.Type == Image.ImageType.Emf)
          {
            img.Id = NextRelId;
            if (img.Stream != null)
            {
              ResetStream(img.Stream, img.Filename, fetch);
              img.OfficeFilename = AddImage(img.Stream, img.Type, img.Id);
            }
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

    /// <summary>
    /// Always true; the picture code in this class handles only JPEG, PNG and EMF.
    /// </summary>
    protected override bool Svg2Png
    {
      get
      {
        return true;
      }
    }

    /// <summary>
    /// Writes one complete package to stream. The fixed parts go first, GenerateBody writes the
    /// rest, and the final Flush stores the last part it opened, settings.xml. The finally block
    /// closes the archive and drops any half-written part, so after an exception that part is not
    /// added.
    /// </summary>
    protected override void Generate(Stream stream, Body body)
    {
      try
      {
        _zip = ZipStorer.Create(stream, string.Empty);
        // Counters restart so that relationship, font and picture numbering begins at 1 for each
        // run.
        _currentRelId = 0;
        _embeddedFontCount = 0;
        _pictureId = 0;

        // pageSize falls back to DefaultPageSize when the scaled body size is empty.
        // ActualPageRect is the page minus PageMargin and gives the width of the body's single
        // table column.
        var pageSize = new SizeF((float)(body.PageSize.Width * UnitsMultiplier), (float)(body.PageSize.Height * UnitsMultiplier));
        if (pageSize.IsEmpty)
          pageSize = DefaultPageSize;
        ActualPageRect = new RectangleF((float)PageMargin.Left, (float)PageMargin.Top, pageSize.Width - (float)(PageMargin.Left + PageMargin.Right), pageSize.Height - (float)(PageMargin.Top + PageMargin.Bottom));

        StringBuilder sb = new StringBuilder();
        // The content-types list declares defaults by extension for every media and font file this
        // class writes, and overrides for each fixed part.
        sb.Append(@"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?>
<Types xmlns=""http://schemas.openxmlformats.org/package/2006/content-types"">
<Default Extension=""rels"" ContentType=""application/vnd.openxmlformats-package.relationships+xml""/>
<Default Extension=""xml"" ContentType=""application/xml""/>
<Default Extension=""jpg"" ContentType=""image/jpeg""/>
<Default Extension=""jpeg"" ContentType=""image/jpeg""/>
<Default Extension=""png"" ContentType=""image/png""/>
<Default Extension=""emf"" ContentType=""image/x-emf""/>
<Default Extension=""odttf"" ContentType=""application/vnd.openxmlformats-officedocument.obfuscatedFont""/>
<Override PartName=""/word/document.xml"" ContentType=""application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml""/>
<Override PartName=""/word/styles.xml"" ContentType=""application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml""/>
<Override PartName=""/word/fontTable.xml"" ContentType=""application/vnd.openxmlformats-officedocument.wordprocessingml.fontTable+xml""/>
<Override PartName=""/word/settings.xml"" ContentType=""application/vnd.openxmlformats-officedocument.wordprocessingml.settings+xml""/>");
        // Header and footer parts are declared under the same conditions that GenerateBody uses to
        // write them.
        if (body.Header != null)
          sb.Append(@"<Override PartName=""/word/header1.xml"" ContentType=""application/vnd.openxmlformats-officedocument.wordprocessingml.header+xml""/>");
        if (body.Footer != null)
          sb.Append(@"<Override PartName=""/word/footer1.xml"" ContentType=""application/vnd.openxmlformats-officedocument.wordprocessingml.footer+xml""/>");
        sb.Append(@"</Types>");
        AddText("[Content_Types].xml", sb.ToString());


        // Package-level relationships form their own part, so this rId1 does not clash with the
        // document's rId1 for styles.
        AddText("_rels/.rels", @"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?>
<Relationships xmlns=""http://schemas.openxmlformats.org/package/2006/relationships"">
<Relationship Id=""rId1"" Type=""http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument"" Target=""word/document.xml""/>
</Relationships>");

        // The only style is the default table style, with zero indent and zero cell margins; all
        // other formatting is written directly on each run, cell and table.
        AddText("word/styles.xml", @"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?>
<w:styles xmlns:mc=""http://schemas.openxmlformats.org/markup-compatibility/2006""
 xmlns:r=""http://schemas.openxmlformats.org/officeDocument/2006/relationships""
 xmlns:w=""http://schemas.openxmlformats.org/wordprocessingml/2006/main""
 xmlns:w14=""http://schemas.microsoft.com/office/word/2010/wordml""
 xmlns:w15=""http://schemas.microsoft.com/office/word/2012/wordml""
 xmlns:w16se=""http://schemas.microsoft.com/office/word/2015/wordml/symex""
 mc:Ignorable=""w14 w15 w16se"">
<w:style w:type=""table"" w:default=""1"" w:styleId=""TableNormal"">
<w:name w:val=""Normal Table""/>
<w:uiPriority w:val=""99""/>
<w:semiHidden/>
<w:unhideWhenUsed/>
<w:tblPr>
<w:tblInd w:w=""0"" w:type=""dxa""/>
<w:tblCellMar>
<w:top w:w=""0"" w:type=""dxa""/>
<w:left w:w=""0"" w:type=""dxa""/>
<w:bottom w:w=""0"" w:type=""dxa""/>
<w:right w:w=""0"" w:type=""dxa""/>
</w:tblCellMar>
</w:tblPr>
</w:style>
</w:styles>");

        GenerateBody(body);

        Flush();
      }
      finally
      {
        _zip.Close(false);
        _zip = null;
        _xmlPath = null;
        // Reached only if an exception left a part open; the writer and buffer are disposed
        // without storing the part.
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
      }
    }

    /// <summary>
    /// Writes the main document and the parts that depend on it. Ids for styles, fonts and settings
    /// are reserved first as rId1 to rId3, then header and footer ids if present, so image ids
    /// assigned during the content pass follow them. The body is a table with one full-width column
    /// and one row per visible content object. The document's relationships must be written before
    /// the header and footer passes, because those passes clear the image ids.
    /// </summary>
    protected override void GenerateBody(Body body)
    {
      string styleRelId = NextRelId;
      string fontsRelId = NextRelId;
      string settingsRelId = NextRelId;
      string headerRelId = null;
      string footerRelId = null;
      // The sectPr references, the relationship entries and the header and footer passes all test
      // these ids, which keeps them in agreement with the content-type overrides.
      if (body.Header != null)
        headerRelId = NextRelId;
      if (body.Footer != null)
        footerRelId = NextRelId;

      CreateXmlFile("word/document.xml");

      XmlWriter xml = _xmlWriter;
      xml.WriteStartElement("w", "document", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
      xml.WriteAttributeString("xmlns", "wpc", null, "http://schemas.microsoft.com/office/word/2010/wordprocessingCanvas");
      xml.WriteAttributeString("xmlns", "cx", null, "http://schemas.microsoft.com/office/drawing/2014/chartex");
      xml.WriteAttributeString("xmlns", "cx1", null, "http://schemas.microsoft.com/office/drawing/2015/9/8/chartex");
      xml.WriteAttributeString("xmlns", "cx2", null, "http://schemas.microsoft.com/office/drawing/2015/10/21/chartex");
      xml.WriteAttributeString("xmlns", "mc", null, "http://schemas.openxmlformats.org/markup-compatibility/2006");
      xml.WriteAttributeString("xmlns", "o", null, "urn:schemas-microsoft-com:office:office");
      xml.WriteAttributeString("xmlns", "r", null, "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
      xml.WriteAttributeString("xmlns", "m", null, "http://schemas.openxmlformats.org/officeDocument/2006/math");
      xml.WriteAttributeString("xmlns", "v", null, "urn:schemas-microsoft-com:vml");
      xml.WriteAttributeString("xmlns", "wp14", null, "http://schemas.microsoft.com/office/word/2010/wordprocessingDrawing");
      xml.WriteAttributeString("xmlns", "wp", null, "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing");
      xml.WriteAttributeString("xmlns", "w10", null, "urn:schemas-microsoft-com:office:word");
      xml.WriteAttributeString("xmlns", "w14", null, "http://schemas.microsoft.com/office/word/2010/wordml");
      xml.WriteAttributeString("xmlns", "w15", null, "http://schemas.microsoft.com/office/word/2012/wordml");
      xml.WriteAttributeString("xmlns", "w16se", null, "http://schemas.microsoft.com/office/word/2015/wordml/symex");
      xml.WriteAttributeString("xmlns", "wpg", null, "http://schemas.microsoft.com/office/word/2010/wordprocessingGroup");
      xml.WriteAttributeString("xmlns", "wpi", null, "http://schemas.microsoft.com/office/word/2010/wordprocessingInk");
      xml.WriteAttributeString("xmlns", "wne", null, "http://schemas.microsoft.com/office/word/2006/wordml");
      xml.WriteAttributeString("xmlns", "wps", null, "http://schemas.microsoft.com/office/word/2010/wordprocessingShape");
      xml.WriteAttributeString("mc", "Ignorable", null, "w14 w15 w16se wp14");

      // The outer table's tblW is 0 with type auto, so its width comes from the single gridCol and
      // the cell widths.
      xml.WriteStartElement("w", "body", null);
      xml.WriteStartElement("w", "tbl", null);
      xml.WriteStartElement("w", "tblPr", null);
      xml.WriteStartElement("w", "tblW", null);
      xml.WriteAttributeString("w", "w", null, "0");
      xml.WriteAttributeString("w", "type", null, "auto");
      xml.WriteEndElement();
      GenerateMargins("tblCellMar", 0.0, 0.0, 0.0, 0.0);
      xml.WriteEndElement();
      xml.WriteStartElement("w", "tblGrid", null);
      xml.WriteStartElement("w", "gridCol", null);
      xml.WriteAttributeString("w", "w", null, FloatingToIntString.ToIntString(ActualPageRect.Width));
      xml.WriteEndElement();
      xml.WriteEndElement();

      // The body style is the fallback for each content object; it is null if the name is not
      // found.
      var foundStyle = FindStyle(body.StyleName);

      foreach (IContentObject contentObject in GetVisibleContent(body))
      {
        xml.WriteStartElement("w", "tr", null);
        xml.WriteStartElement("w", "tc", null);
        xml.WriteStartElement("w", "tcPr", null);
        xml.WriteStartElement("w", "tcW", null);
        xml.WriteAttributeString("w", "w", null, FloatingToIntString.ToIntString(ActualPageRect.Width));
        xml.WriteAttributeString("w", "type", null, "dxa");
        xml.WriteEndElement();
        xml.WriteEndElement();

        // Writes the object's own markup inside the cell; images met here get rIds after the
        // reserved ones.
        GenerateContentObject(contentObject, foundStyle);

        // A table cell must contain a paragraph, so every row ends with one. When the object asks
        // for a page break, this paragraph carries pageBreakBefore, so the break falls after the
        // object's content.
        xml.WriteStartElement("w", "p", null);
        if (contentObject.PageBreak)
        {
          xml.WriteStartElement("w", "pPr", null);
          xml.WriteStartElement("w", "pageBreakBefore", null);
          xml.WriteEndElement();
          xml.WriteEndElement();
        }
        xml.WriteEndElement();

        xml.WriteEndElement();
        xml.WriteEndElement();
      }

      xml.WriteEndElement();

      // An empty paragraph between the table and sectPr, so the body does not end with the table.
      xml.WriteStartElement("w", "p", null);
      xml.WriteEndElement();

      xml.WriteStartElement("w", "sectPr", null);
      xml.WriteStartElement("w", "pgSz", null);
      // Page size uses the same scaled units as ActualPageRect, while PageMargin values are
      // written as they stand, as ActualPageRect also uses them.
      xml.WriteAttributeString("w", "w", null, FloatingToIntString.ToIntString(body.PageSize.IsEmpty ? DefaultPageSize.Width : (body.PageSize.Width * UnitsMultiplier)));
      xml.WriteAttributeString("w", "h", null, FloatingToIntString.ToIntString(body.PageSize.IsEmpty ? DefaultPageSize.Height : (body.PageSize.Height * UnitsMultiplier)));
      xml.WriteEndElement();
      xml.WriteStartElement("w", "pgMar", null);
      xml.WriteAttributeString("w", "top", null, FloatingToIntString.ToIntString(PageMargin.Top));
      xml.WriteAttributeString("w", "right", null, FloatingToIntString.ToIntString(PageMargin.Right));
      xml.WriteAttributeString("w", "bottom", null, FloatingToIntString.ToIntString(PageMargin.Bottom));
      xml.WriteAttributeString("w", "left", null, FloatingToIntString.ToIntString(PageMargin.Left));
      // Header and footer distances reuse the top and bottom margins.
      xml.WriteAttributeString("w", "header", null, FloatingToIntString.ToIntString(PageMargin.Top));
      xml.WriteAttributeString("w", "footer", null, FloatingToIntString.ToIntString(PageMargin.Bottom));
      xml.WriteAttributeString("w", "gutter", null, "0");
      xml.WriteEndElement();
      if (headerRelId != null)
      {
        xml.WriteStartElement("w", "headerReference", null);
        xml.WriteAttributeString("w", "type", null, "default");
        xml.WriteAttributeString("r", "id", null, headerRelId);
        xml.WriteEndElement();
      }
      if (footerRelId != null)
      {
        xml.WriteStartElement("w", "footerReference", null);
        xml.WriteAttributeString("w", "type", null, "default");
        xml.WriteAttributeString("r", "id", null, footerRelId);
        xml.WriteEndElement();
      }
            
      xml.WriteEndElement();
      xml.WriteEndElement();
      xml.WriteEndElement();

      // Flushes document.xml. Its relationships list every image that received an Id while the
      // body was written.
      CreateXmlFile("word/_rels/document.xml.rels");
      xml = _xmlWriter;
      xml.WriteStartElement("Relationships", "http://schemas.openxmlformats.org/package/2006/relationships");
      WriteWordRelationship(xml, styleRelId, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/styles", "styles.xml");
      WriteWordRelationship(xml, fontsRelId, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/fontTable", "fontTable.xml");
      WriteWordRelationship(xml, settingsRelId, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/settings", "settings.xml");
      if (headerRelId != null)
        WriteWordRelationship(xml, headerRelId, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/header", "header1.xml");
      if (footerRelId != null)
        WriteWordRelationship(xml, footerRelId, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/footer", "footer1.xml");
      foreach (Image img in Images)
      {
        if (!string.IsNullOrEmpty(img.Id))
          WriteWordRelationship(xml, img.Id, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/image", "media/" + img.OfficeFilename);
      }
      xml.WriteEndElement();

      if (body.Header != null)
      {
        // Clearing the ids makes GetImage give each image used in the header a fresh id numbered
        // from rId1, and header1.xml.rels lists exactly those.
        _currentRelId = 0;
        Images.ForEach((img) => { img.Id = null; });

        CreateXmlFile("word/header1.xml");
        xml = _xmlWriter;
        xml.WriteStartElement("w", "hdr", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
        xml.WriteAttributeString("xmlns", "wpc", null, "http://schemas.microsoft.com/office/word/2010/wordprocessingCanvas");
        xml.WriteAttributeString("xmlns", "mo", null, "http://schemas.microsoft.com/office/mac/office/2008/main");
        xml.WriteAttributeString("xmlns", "mc", null, "http://schemas.openxmlformats.org/markup-compatibility/2006");
        xml.WriteAttributeString("xmlns", "mv", null, "urn:schemas-microsoft-com:mac:vml");
        xml.WriteAttributeString("xmlns", "o", null, "urn:schemas-microsoft-com:office:office");
        xml.WriteAttributeString("xmlns", "r", null, "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
        xml.WriteAttributeString("xmlns", "m", null, "http://schemas.openxmlformats.org/officeDocument/2006/math");
        xml.WriteAttributeString("xmlns", "v", null, "urn:schemas-microsoft-com:vml");
        xml.WriteAttributeString("xmlns", "wp14", null, "http://schemas.microsoft.com/office/word/2010/wordprocessingDrawing");
        xml.WriteAttributeString("xmlns", "wp", null, "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing");
        xml.WriteAttributeString("xmlns", "w10", null, "urn:schemas-microsoft-com:office:word");
        xml.WriteAttributeString("xmlns", "w14", null, "http://schemas.microsoft.com/office/word/2010/wordml");
        xml.WriteAttributeString("xmlns", "w15", null, "http://schemas.microsoft.com/office/word/2012/wordml");
        xml.WriteAttributeString("xmlns", "wpg", null, "http://schemas.microsoft.com/office/word/2010/wordprocessingGroup");
        xml.WriteAttributeString("xmlns", "wpi", null, "http://schemas.microsoft.com/office/word/2010/wordprocessingInk");
        xml.WriteAttributeString("xmlns", "wne", null, "http://schemas.microsoft.com/office/word/2006/wordml");
        xml.WriteAttributeString("xmlns", "wps", null, "http://schemas.microsoft.com/office/word/2010/wordprocessingShape");
        xml.WriteAttributeString("mc", "Ignorable", null, "w14 w15 wp14");
        // The header is laid out as a grid; an empty grid writes nothing, leaving w:hdr empty.
        GenerateGrid(body.Header, foundStyle);
        xml.WriteEndElement();
        // The relationship part is written only when some image received an Id inside this header.
        if (Images.Count(a => !string.IsNullOrEmpty(a.Id)) > 0)
        {
          CreateXmlFile("word/_rels/header1.xml.rels");
          xml = _xmlWriter;
          xml.WriteStartElement("Relationships", "http://schemas.openxmlformats.org/package/2006/relationships");
          foreach (Image img in Images)
          {
            if (!string.IsNullOrEmpty(img.Id))
              WriteWordRelationship(xml, img.Id, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/image", "media/" + img.OfficeFilename);
          }
          xml.WriteEndElement();
        }
      }

      if (body.Footer != null)
      {
        // Same reset as for the header, so images used only in the header are not listed for the
        // footer.
        _currentRelId = 0;
        Images.ForEach((img) => { img.Id = null; });

        CreateXmlFile("word/footer1.xml");
        xml = _xmlWriter;
        xml.WriteStartElement("w", "ftr", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
        xml.WriteAttributeString("xmlns", "wpc", null, "http://schemas.microsoft.com/office/word/2010/wordprocessingCanvas");
        xml.WriteAttributeString("xmlns", "mo", null, "http://schemas.microsoft.com/office/mac/office/2008/main");
        xml.WriteAttributeString("xmlns", "mc", null, "http://schemas.openxmlformats.org/markup-compatibility/2006");
        xml.WriteAttributeString("xmlns", "mv", null, "urn:schemas-microsoft-com:mac:vml");
        xml.WriteAttributeString("xmlns", "o", null, "urn:schemas-microsoft-com:office:office");
        xml.WriteAttributeString("xmlns", "r", null, "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
        xml.WriteAttributeString("xmlns", "m", null, "http://schemas.openxmlformats.org/officeDocument/2006/math");
        xml.WriteAttributeString("xmlns", "v", null, "urn:schemas-microsoft-com:vml");
        xml.WriteAttributeString("xmlns", "wp14", null, "http://schemas.microsoft.com/office/word/2010/wordprocessingDrawing");
        xml.WriteAttributeString("xmlns", "wp", null, "http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing");
        xml.WriteAttributeString("xmlns", "w10", null, "urn:schemas-microsoft-com:office:word");
        xml.WriteAttributeString("xmlns", "w14", null, "http://schemas.microsoft.com/office/word/2010/wordml");
        xml.WriteAttributeString("xmlns", "w15", null, "http://schemas.microsoft.com/office/word/2012/wordml");
        xml.WriteAttributeString("xmlns", "wpg", null, "http://schemas.microsoft.com/office/word/2010/wordprocessingGroup");
        xml.WriteAttributeString("xmlns", "wpi", null, "http://schemas.microsoft.com/office/word/2010/wordprocessingInk");
        xml.WriteAttributeString("xmlns", "wne", null, "http://schemas.microsoft.com/office/word/2006/wordml");
        xml.WriteAttributeString("xmlns", "wps", null, "http://schemas.microsoft.com/office/word/2010/wordprocessingShape");
        xml.WriteAttributeString("mc", "Ignorable", null, "w14 w15 wp14");
        GenerateGrid(body.Footer, foundStyle);
        xml.WriteEndElement();
        if (Images.Count(a => !string.IsNullOrEmpty(a.Id)) > 0)
        {
          CreateXmlFile("word/_rels/footer1.xml.rels");
          xml = _xmlWriter;
          xml.WriteStartElement("Relationships", "http://schemas.openxmlformats.org/package/2006/relationships");
          foreach (Image img in Images)
          {
            if (!string.IsNullOrEmpty(img.Id))
              WriteWordRelationship(xml, img.Id, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/image", "media/" + img.OfficeFilename);
          }
          xml.WriteEndElement();
        }
      }

      // Font table: a fixed Calibri entry first, then each font the base class collected, in the
      // order of Fonts.
      CreateXmlFile("word/fontTable.xml");
      xml = _xmlWriter;
      xml.WriteStartElement("w", "fonts", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
      xml.WriteAttributeString("xmlns", "mc", null, "http://schemas.openxmlformats.org/markup-compatibility/2006");
      xml.WriteAttributeString("xmlns", "r", null, "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
      xml.WriteAttributeString("xmlns", "w14", null, "http://schemas.microsoft.com/office/word/2010/wordml");
      xml.WriteAttributeString("xmlns", "w15", null, "http://schemas.microsoft.com/office/word/2012/wordml");
      xml.WriteAttributeString("xmlns", "w16se", null, "http://schemas.microsoft.com/office/word/2015/wordml/symex");
      xml.WriteAttributeString("mc", "Ignorable", null, "w14 w15 w16se");
      var td = new FontDescription { 
        Name = "Calibri", Panose = "020F0502020204030204", Pitch = "variable", 
        Usb0 = "E00002FF", Usb1 = "4000ACFF", Usb2 = "00000001", Usb3 = "00000000", Csb0 = "0000019F", Csb1 = "00000000" };
      WriteFont(xml, td);
      foreach (var pair in Fonts)
      {
        WriteFont(xml, ((FontDescription)pair.Value));
      }
      xml.WriteEndElement();

      // Ids here are rebuilt from the count, so font N is rIdN and targets fonts/fontN.odttf,
      // matching the names and Ids set in CreateFont; with 3 fonts the ids run rId1 to rId3.
      if (_embeddedFontCount > 0)
      {
        StringBuilder rels = new StringBuilder();
        rels.Append(@"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes"" ?>"
                  + @"<Relationships xmlns=""http://schemas.openxmlformats.org/package/2006/relationships"">");
        for (int i = 0; i < _embeddedFontCount; i++)
        {
          rels.AppendFormat("<Relationship Id=\"rId{0}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/font\" Target = \"fonts/font{0}.odttf\"/>", (i + 1).ToString());
        }
        rels.Append(@"</Relationships>");
        AddText("word/_rels/fontTable.xml.rels", rels.ToString());
      }

      CreateXmlFile("word/settings.xml");
      xml = _xmlWriter;
      xml.WriteStartElement("w", "settings", "http://schemas.openxmlformats.org/wordprocessingml/2006/main");
      xml.WriteAttributeString("xmlns", "mc", null, "http://schemas.openxmlformats.org/markup-compatibility/2006");
      xml.WriteAttributeString("xmlns", "o", null, "urn:schemas-microsoft-com:office:office");
      xml.WriteAttributeString("xmlns", "r", null, "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
      xml.WriteAttributeString("xmlns", "m", null, "http://schemas.openxmlformats.org/officeDocument/2006/math");
      xml.WriteAttributeString("xmlns", "v", null, "urn:schemas-microsoft-com:vml");
      xml.WriteAttributeString("xmlns", "w10", null, "urn:schemas-microsoft-com:office:word");
      xml.WriteAttributeString("xmlns", "w14", null, "http://schemas.microsoft.com/office/word/2010/wordml");
      xml.WriteAttributeString("xmlns", "w15", null, "http://schemas.microsoft.com/office/word/2012/wordml");
      xml.WriteAttributeString("xmlns", "w16se", null, "http://schemas.microsoft.com/office/word/2015/wordml/symex");
      xml.WriteAttributeString("xmlns", "sl", null, "http://schemas.openxmlformats.org/schemaLibrary/2006/main");
      xml.WriteAttributeString("mc", "Ignorable", null, "w14 w15 w16se");
      // embedTrueTypeFonts is written only when at least one font file was stored.
      if (_embeddedFontCount > 0)
      {
        xml.WriteStartElement("w", "embedTrueTypeFonts", null);
        xml.WriteEndElement();
      }
      xml.WriteEndElement();
    }

    /// <summary>
    /// Writes one Relationship element. The caller has already opened Relationships with its
    /// namespace as the default, so these unprefixed elements inherit it.
    /// </summary>
    void WriteWordRelationship(XmlWriter xml, string id, string type, string target)
    {
      xml.WriteStartElement("Relationship");
      xml.WriteAttributeString("Id", id);
      xml.WriteAttributeString("Type", type);
      xml.WriteAttributeString("Target", target);
      xml.WriteEndElement();
    }

    /// <summary>
    /// Writes one w:font entry, with fixed defaults in place of empty fields, so a font whose OS/2
    /// table was not read still gets a complete entry. One embed element is written per filled key
    /// slot, named after the enum value, such as embedBold for KeyId.Bold.
    /// </summary>
    void WriteFont(XmlWriter xml, FontDescription font)
    {
      xml.WriteStartElement("w", "font", null);
      xml.WriteAttributeString("w", "name", null, font.Name);
      if (!string.IsNullOrEmpty(font.Panose))
      {
        xml.WriteStartElement("w", "panose1", null);
        xml.WriteAttributeString("w", "val", null, font.Panose);
        xml.WriteEndElement();
      }
      xml.WriteStartElement("w", "charset", null);
      xml.WriteAttributeString("w", "val", null, string.IsNullOrEmpty(font.Charset) ? "00" : font.Charset);
      xml.WriteEndElement();
      xml.WriteStartElement("w", "family", null);
      xml.WriteAttributeString("w", "val", null, string.IsNullOrEmpty(font.Family) ? "auto" : font.Family);
      xml.WriteEndElement();
      xml.WriteStartElement("w", "pitch", null);
      xml.WriteAttributeString("w", "val", null, string.IsNullOrEmpty(font.Pitch) ? "default" : font.Pitch);
      xml.WriteEndElement();
      xml.WriteStartElement("w", "sig", null);
      xml.WriteAttributeString("w", "usb0", null, string.IsNullOrEmpty(font.Usb0) ? "00000000" : font.Usb0);
      xml.WriteAttributeString("w", "usb1", null, string.IsNullOrEmpty(font.Usb1) ? "00000000" : font.Usb1);
      xml.WriteAttributeString("w", "usb2", null, string.IsNullOrEmpty(font.Usb2) ? "00000000" : font.Usb2);
      xml.WriteAttributeString("w", "usb3", null, string.IsNullOrEmpty(font.Usb3) ? "00000000" : font.Usb3);
      xml.WriteAttributeString("w", "csb0", null, string.IsNullOrEmpty(font.Csb0) ? "00000000" : font.Csb0);
      xml.WriteAttributeString("w", "csb1", null, string.IsNullOrEmpty(font.Csb1) ? "00000000" : font.Csb1);
      xml.WriteEndElement();
      for (int i = 0; i < (int)FontDescription.KeyId.Count; i++)
      {
        if (font.Keys[i].HasValue)
          WriteFontEmbedding(xml, ((FontDescription.KeyId)i).ToString(), font.Keys[i].Value, font.Ids[i]);
      }

      xml.WriteEndElement();
    }
    /// <summary>
    /// The GUID is written in braced upper-case form. It is the same value the stored font file was
    /// XORed with, and rId points into fontTable.xml.rels.
    /// </summary>
    void WriteFontEmbedding(XmlWriter xml, string suffix, Guid key, string rId)
    {
      xml.WriteStartElement("w", "embed" + suffix, null);
      xml.WriteAttributeString("r", "id", null, rId);
      xml.WriteAttributeString("w", "fontKey", null, key.ToString("B").ToUpper());
      xml.WriteEndElement();
    }

    /// <summary>
    /// Writes a grid as a Word table. Visible cells are sorted by row and then by column, and the
    /// loops walk every row and column while currentCell points at the next cell still to write.
    /// Four per-column arrays carry spans across rows: vmergeCount counts rows left in a vertical
    /// merge, hmergeCount holds the column span to repeat on those rows, vmergeRef the row where
    /// the merge started, and vRelativeIdx its column. A grid with no visible cells, rows or
    /// columns writes nothing.
    /// </summary>
    protected override void GenerateGrid(Grid grid, Style parentStyle)
    { 
      var visibleCells = GetVisibleCells(grid);
      if (visibleCells.Count <= 0 || grid.Rows.Count <= 0 || grid.Columns.Count <= 0)
        return;

      XmlWriter xml = _xmlWriter;

      xml.WriteStartElement("w", "tbl", null);

      // The cell style falls back to the parent. The table style falls back to an empty Style, so
      // the margin, border and background tests below see its default values.
      Style gridStyle = FindStyle(grid.StyleName) ?? parentStyle;
      Style tableStyle = FindStyle(grid.GridStyleName) ?? new Style();

      // Column widths are resolved against the page width less the table's own left and right
      // margins, scaled the same way.
      double availableWidth = ActualPageRect.Width - (tableStyle.Margin.Left + tableStyle.Margin.Right) * UnitsMultiplier;
      double[] colWidths = ResolveColWidths(grid, availableWidth, UnitsMultiplier);

      xml.WriteStartElement("w", "tblPr", null);
      // Only a positive left margin becomes a table indent.
      if (tableStyle.Margin.Left > 0.0)
      {
        xml.WriteStartElement("w", "tblInd", null);
        xml.WriteAttributeString("w", "w", null, FloatingToIntString.ToIntString(tableStyle.Margin.Left * UnitsMultiplier));
        xml.WriteAttributeString("w", "type", null, "dxa");
        xml.WriteEndElement();
      }

      if (tableStyle.BorderColor != 0)
        GenerateBorders(tableStyle, "tbl", true, true, true, true);

      if (tableStyle.Background != 0)
      {
        xml.WriteStartElement("w", "shd", null);
        xml.WriteAttributeString("w", "fill", null, Style.ColorToStringNoAlpha(tableStyle.Background));
        xml.WriteEndElement();
      }
      // Cell margins are zero at table level; each cell writes its own padding as tcMar.
      GenerateMargins("tblCellMar", 0.0, 0.0, 0.0, 0.0);
      xml.WriteEndElement();

      xml.WriteStartElement("w", "tblGrid", null);
      foreach (double w in colWidths)
      {
        xml.WriteStartElement("w", "gridCol", null);
        // The int cast truncates, so a width of 1499.7 gives a gridCol of 1499, while tcW below
        // goes through FloatingToIntString.
        xml.WriteAttributeString("w", "w", null, ((int)w).ToString());
        xml.WriteEndElement();
      }
      xml.WriteEndElement();

      // Row-major order lets one currentCell pointer be matched against (r, c) as the loops
      // advance; cells at (1,0), (0,2) and (0,0) are visited as (0,0), (0,2), (1,0).
      visibleCells.Sort((a, b) => {
        int val = a.Row - b.Row;
        if (val == 0)
          val = a.Column - b.Column;
        return val;
      });
      int cellIndex = 0;
      // visibleCells is not empty here, so the first cell exists.
      var currentCell = visibleCells[cellIndex++];

      Style childStyle = FindStyle(currentCell.StyleName) ?? gridStyle;

      int[] vmergeCount = new int[grid.Columns.Count];
      int[] hmergeCount = new int[grid.Columns.Count];
      int[] vmergeRef = new int[grid.Columns.Count];
      int[] vRelativeIdx = new int[grid.Columns.Count];

      for (int r = 0; r < grid.Rows.Count; r++)
      {
        // A row is skipped only when all three hold: the next cell to write is not in it, it is
        // not a Pixel row, and no vertical merge runs through it. After the last cell is written
        // currentCell stays on it, so later non-Pixel rows without merges are dropped.
        if (currentCell.Row != r && grid.Rows[r].GridUnitType != GridUnitType.Pixel)
        {
          bool needSkipRow = true;
          for (int j = 0; j < grid.Columns.Count; j++)
          {
            if (vmergeCount[j] > 0)
            {
              needSkipRow = false;
              break;
            }
          }
          if (needSkipRow)
            continue;
        }

        xml.WriteStartElement("w", "tr", null);

        double rowHeight = 0.0;
        // Only Pixel rows get an exact height and are kept from splitting across pages; other rows
        // pass height 0, which GenerateImageBlock reads as no height limit.
        if (grid.Rows[r].GridUnitType == GridUnitType.Pixel)
        {
          rowHeight = grid.Rows[r].Value * UnitsMultiplier;
          xml.WriteStartElement("w", "trPr", null);
          xml.WriteStartElement("w", "cantSplit", null);
          xml.WriteEndElement();
          xml.WriteStartElement("w", "trHeight", null);
          xml.WriteAttributeString("w", "hRule", null, "exact");
          xml.WriteAttributeString("w", "val", null, FloatingToIntString.ToIntString(rowHeight));
          xml.WriteEndElement();
          xml.WriteEndElement();
        }

        for (int c = 0; c < grid.Columns.Count; c++)
        {
          bool isCurrentCell = c == currentCell.Column && r == currentCell.Row;

          // A spanning cell records its spans in the column where it starts.
          if (isCurrentCell && (currentCell.ColSpan > 1 || currentCell.RowSpan > 1))
          {
            vmergeCount[c] = currentCell.RowSpan > 1 ? currentCell.RowSpan : 0;
            hmergeCount[c] = currentCell.ColSpan > 1 ? currentCell.ColSpan : 0;
            vmergeRef[c] = r;
            vRelativeIdx[c] = c;
          }

          xml.WriteStartElement("w", "tc", null);

          xml.WriteStartElement("w", "tcPr", null);
          xml.WriteStartElement("w", "tcW", null);
          double colWidth = colWidths[c];
          // A spanned cell's width is the sum of the columns it covers, stopping at the last
          // column; a span of 2 at column 1 with widths 2000 and 1500 gives a tcW of 3500.
          for (int h = 1; h < hmergeCount[c] && (h + c) < colWidths.Length; h++)
            colWidth += colWidths[c + h];
          xml.WriteAttributeString("w", "w", null, FloatingToIntString.ToIntString(colWidth));
          xml.WriteAttributeString("w", "type", null, "dxa");
          xml.WriteEndElement();

          // Cells covered by a merge but not holding its content get partial borders: the top edge
          // only on the merge's first row and the bottom edge only when one row is left in the
          // vertical merge. childStyle here is the style of the next cell to write.
          if (!isCurrentCell && childStyle != null && childStyle.BorderColor != 0)
          {
            if (vmergeCount[c] > 0 || hmergeCount[c] > 0)
            {
              GenerateBorders(childStyle, "tc", vRelativeIdx[c] == c, vmergeRef[c] == r, true, vmergeCount[c] == 1);
            }
          }

          // Example: a cell at row 0, column 1 with RowSpan 2 and ColSpan 2. On row 0, vMerge
          // restart is written, the count drops to 1, gridSpan 2 is written and c jumps past
          // column 2. On row 1, vMerge without a value continues it, the count drops to 0,
          // gridSpan 2 is written again and hmergeCount is then cleared.
          if (vmergeCount[c] > 0)
          {
            xml.WriteStartElement("w", "vMerge", null);
            if (isCurrentCell)
              xml.WriteAttributeString("w", "val", null, "restart");
            xml.WriteEndElement();

            vmergeCount[c]--;
          }
          if (hmergeCount[c] > 0)
          {
            xml.WriteStartElement("w", "gridSpan", null);
            xml.WriteAttributeString("w", "val", null, hmergeCount[c].ToString());
            xml.WriteEndElement();

            // c jumps over the covered columns and the loop's increment moves past the last of
            // them. hmergeCount is kept while the vertical merge continues so following rows
            // repeat the same gridSpan.
            int val = hmergeCount[c] - 1;
            if (vmergeCount[c] == 0)
              hmergeCount[c] = 0;
            c += val;
          }

          // Shading, vertical alignment and full borders are written only for the cell that holds
          // content.
          if (isCurrentCell && childStyle != null)
          {
            if (childStyle.Background != 0)
            {
              xml.WriteStartElement("w", "shd", null);
              xml.WriteAttributeString("w", "fill", null, Style.ColorToStringNoAlpha(childStyle.Background));
              xml.WriteEndElement();
            }

            xml.WriteStartElement("w", "vAlign", null);
            xml.WriteAttributeString("w", "val", null, WordVAlign[(int)childStyle.VerticalAlignment]);
            xml.WriteEndElement();

            if (childStyle.BorderColor != 0)
              GenerateBorders(childStyle, "tc", true, true, true, true);
          }

          // Padding falls back to zero when no style is found; every cell gets tcMar, merged
          // continuation cells included.
          var padding = childStyle?.Padding ?? new Thickness();
          GenerateMargins("tcMar", padding.Left * UnitsMultiplier, padding.Top * UnitsMultiplier, padding.Right * UnitsMultiplier, padding.Bottom * UnitsMultiplier);

          xml.WriteEndElement();

          // Every cell gets a paragraph, even an empty one; content goes inside it, with
          // horizontal alignment set by jc.
          xml.WriteStartElement("w", "p", null);
          if (isCurrentCell)
          {
            if (childStyle != null)
            {
              xml.WriteStartElement("w", "pPr", null);
              xml.WriteStartElement("w", "jc", null);
              xml.WriteAttributeString("w", "val", null, WordHAlign[(int)childStyle.HorizontalAlignment]);
              xml.WriteEndElement();
              xml.WriteEndElement();
            }
            // colWidth includes spanned columns, and rowHeight is 0 for non-Pixel rows, which the
            // image code treats as unlimited height.
            GenerateObjectBlock(currentCell, new SizeF((float)colWidth, (float)rowHeight), gridStyle);

            if (cellIndex < visibleCells.Count)
            {
              // Moves to the next entry, passing over further entries at this row and column c; if
              // the list runs out, currentCell stays on the last entry read.
              do
              {
                currentCell = visibleCells[cellIndex++];
              }
              while (currentCell.Column == c && currentCell.Row == r && cellIndex < visibleCells.Count);

              childStyle = FindStyle(currentCell.StyleName) ?? gridStyle;
            }
          }
          xml.WriteEndElement();

          xml.WriteEndElement();
        }

        xml.WriteEndElement();
      }

      xml.WriteEndElement();
    }

    /// <summary>
    /// Writes a Borders element with one single line for each side that its flag requests and that
    /// has a positive thickness. The size is thickness times 8, clamped to 2 to 96, as the sz
    /// attribute counts in eighths of a point: 1 gives 8, 0.1 gives 2 and 20 gives 96. If no side
    /// qualifies, an empty Borders element is still written.
    /// </summary>
    void GenerateBorders(Style cellStyle, string prefix, bool l, bool t, bool r, bool b)
    {
      XmlWriter xml = _xmlWriter;
      xml.WriteStartElement("w", prefix + "Borders", null);
      string color = Style.ColorToStringNoAlpha(cellStyle.BorderColor);
      if (t && cellStyle.BorderThickness.Top > 0.0)
      {
        xml.WriteStartElement("w", "top", null);
        xml.WriteAttributeString("w", "val", null, "single");
        xml.WriteAttributeString("w", "sz", null, FloatingToIntString.ToIntString(Math.Min(Math.Max(cellStyle.BorderThickness.Top * 8.0, 2.0), 96.0)));
        xml.WriteAttributeString("w", "space", null, "0");
        xml.WriteAttributeString("w", "color", null, color);
        xml.WriteEndElement();
      }
      if (l && cellStyle.BorderThickness.Left > 0.0)
      {
        xml.WriteStartElement("w", "left", null);
        xml.WriteAttributeString("w", "val", null, "single");
        xml.WriteAttributeString("w", "sz", null, FloatingToIntString.ToIntString(Math.Min(Math.Max(cellStyle.BorderThickness.Left * 8.0, 2.0), 96.0)));
        xml.WriteAttributeString("w", "space", null, "0");
        xml.WriteAttributeString("w", "color", null, color);
        xml.WriteEndElement();
      }
      if (b && cellStyle.BorderThickness.Bottom > 0.0)
      {
        xml.WriteStartElement("w", "bottom", null);
        xml.WriteAttributeString("w", "val", null, "single");
        xml.WriteAttributeString("w", "sz", null, FloatingToIntString.ToIntString(Math.Min(Math.Max(cellStyle.BorderThickness.Bottom * 8.0, 2.0), 96.0)));
        xml.WriteAttributeString("w", "space", null, "0");
        xml.WriteAttributeString("w", "color", null, color);
        xml.WriteEndElement();
      }

      if (r && cellStyle.BorderThickness.Right > 0.0)
      {
        xml.WriteStartElement("w", "right", null);
        xml.WriteAttributeString("w", "val", null, "single");
        xml.WriteAttributeString("w", "sz", null, FloatingToIntString.ToIntString(Math.Min(Math.Max(cellStyle.BorderThickness.Right * 8.0, 2.0), 96.0)));
        xml.WriteAttributeString("w", "space", null, "0");
        xml.WriteAttributeString("w", "color", null, color);
        xml.WriteEndElement();
      }
      xml.WriteEndElement();
    }

    /// <summary>
    /// Writes a margin element with all four sides in dxa, in the order left, top, right, bottom;
    /// callers pass values already scaled.
    /// </summary>
    void GenerateMargins(string elementName, double l, double t, double r, double b)
    {
      XmlWriter xml = _xmlWriter;
      xml.WriteStartElement("w", elementName, null);
      xml.WriteStartElement("w", "left", null);
      xml.WriteAttributeString("w", "w", null, FloatingToIntString.ToIntString(l));
      xml.WriteAttributeString("w", "type", null, "dxa");
      xml.WriteEndElement();
      xml.WriteStartElement("w", "top", null);
      xml.WriteAttributeString("w", "w", null, FloatingToIntString.ToIntString(t));
      xml.WriteAttributeString("w", "type", null, "dxa");
      xml.WriteEndElement();
      xml.WriteStartElement("w", "right", null);
      xml.WriteAttributeString("w", "w", null, FloatingToIntString.ToIntString(r));
      xml.WriteAttributeString("w", "type", null, "dxa");
      xml.WriteEndElement();
      xml.WriteStartElement("w", "bottom", null);
      xml.WriteAttributeString("w", "w", null, FloatingToIntString.ToIntString(b));
      xml.WriteAttributeString("w", "type", null, "dxa");
      xml.WriteEndElement();

      xml.WriteEndElement();
    }

    /// <summary>
    /// Writes a repeater's items with GenerateRepeaterBody. When the repeater has a header, the
    /// items are wrapped in a one-column table. Its first row holds the header grid and is marked
    /// tblHeader, so Word repeats it at the top of each page the table spans. The second row's cell
    /// stays open for the items and is closed after them.
    /// </summary>
    protected override void GenerateRepeater(Repeater repeater, Style parentStyle)
    {
      Style childStyle = FindStyle(repeater.StyleName) ?? parentStyle;

      var xml = _xmlWriter;

      if (repeater.Header != null)
      {
        // Formatted with the invariant culture, so a fractional width gets a decimal point rather
        // than a comma.
        string width = ActualPageRect.Width.ToString(CultureInfo.InvariantCulture);

        xml.WriteStartElement("w", "tbl", null);
        xml.WriteStartElement("w", "tblPr", null);
        xml.WriteStartElement("w", "tblW", null);
        xml.WriteAttributeString("w", "w", null, width);
        xml.WriteAttributeString("w", "type", null, "dxa");
        xml.WriteEndElement();
        GenerateMargins("tblCellMar", 0.0, 0.0, 0.0, 0.0);
        xml.WriteEndElement();
        xml.WriteStartElement("w", "tblGrid", null);
        xml.WriteStartElement("w", "gridCol", null);
        xml.WriteAttributeString("w", "w", null, width);
        xml.WriteEndElement();
        xml.WriteEndElement();

        xml.WriteStartElement("w", "tr", null);
        xml.WriteStartElement("w", "trPr", null);
        xml.WriteStartElement("w", "tblHeader", null);
        xml.WriteEndElement();
        xml.WriteEndElement();
        xml.WriteStartElement("w", "tc", null);
        xml.WriteStartElement("w", "tcPr", null);
        xml.WriteStartElement("w", "tcW", null);
        xml.WriteAttributeString("w", "w", null, width);
        xml.WriteAttributeString("w", "type", null, "dxa");
        xml.WriteEndElement();
        xml.WriteEndElement();
        GenerateGrid(repeater.Header, childStyle);
        // The header cell must end with a paragraph after its nested table.
        xml.WriteStartElement("w", "p", null);
        xml.WriteEndElement();
        xml.WriteEndElement();
        xml.WriteEndElement();

        // This row and its cell stay open; the block at the end of the method closes them.
        xml.WriteStartElement("w", "tr", null);
        xml.WriteStartElement("w", "tc", null);
        xml.WriteStartElement("w", "tcPr", null);
        xml.WriteStartElement("w", "tcW", null);
        xml.WriteAttributeString("w", "w", null, width);
        xml.WriteAttributeString("w", "type", null, "dxa");
        xml.WriteEndElement();
        xml.WriteEndElement();
      }

      // Between two consecutive Repeater items a separator paragraph is written, so their tables
      // are kept apart instead of following each other directly.
      bool wasRepeater = false;
      GenerateRepeaterBody(repeater, childStyle, null, (b) =>
      {
        bool isRepeater = b is Repeater;
        if (wasRepeater && isRepeater)
          GenerateTableSeparator(xml);
        wasRepeater = isRepeater;
      });

      // Closes the trailing paragraph, then the cell, row and table opened above.
      if (repeater.Header != null)
      {
        xml.WriteStartElement("w", "p", null);
        xml.WriteEndElement();
        xml.WriteEndElement();
        xml.WriteEndElement();
        xml.WriteEndElement();
      }
    }

    /// <summary>
    /// An empty paragraph with a small exact line height, used as a thin gap between two tables.
    /// </summary>
    static void GenerateTableSeparator(XmlWriter xml)
    {
      xml.WriteStartElement("w", "p", null);
      xml.WriteStartElement("w", "pPr", null);
      xml.WriteStartElement("w", "spacing", null);
      xml.WriteAttributeString("w", "line", null, "14");
      xml.WriteAttributeString("w", "lineRule", null, "exact");
      xml.WriteEndElement();
      xml.WriteEndElement();
      xml.WriteEndElement();
    }

    /// <summary>
    /// parameters[0] is the available size and parameters[1] the fallback style, as GenerateGrid
    /// passes them; with neither a named style nor a fallback, the block is not written.
    /// </summary>
    protected override void GenerateObjectBlock(ObjectBlock obj, params object[] parameters)
    {
      var foundStyle = FindStyle(obj.StyleName) ?? (Style)parameters[1];
      if (foundStyle != null)
        base.GenerateObjectBlock(obj, parameters[0], foundStyle);
    }

    /// <summary>
    /// Writes a text block as runs, turning each {PageNumber} and {PageCount} tag into a Word
    /// field. Nothing is written when there is no style, a zero foreground, a non-positive font
    /// size or empty content. Only text with no tags at all is passed through
    /// DataProvider.GetContent with the block's binding; text with tags is written literally
    /// between the fields.
    /// </summary>
    protected override void GenerateTextBlock(TextBlock tBlock, params object[] parameters)
    {
      var foundStyle = (Style)parameters[1];
      if (foundStyle == null || foundStyle.Foreground == 0 || foundStyle.FontSize <= 0 || string.IsNullOrEmpty(tBlock.Content))
        return;

      string pageNumberTag = '{' + "PageNumber" + '}';
      string pageCountTag = '{' + "PageCount" + '}';
      string tbText = tBlock.Content;
      int currPos = 0;
      // Both tag positions stay at or ahead of currPos; each is searched again after its tag is
      // consumed and becomes -1 when none remain.
      int nextPageNumberPos = tbText.IndexOf(pageNumberTag);
      int nextPageCountPos = tbText.IndexOf(pageCountTag);
      while (currPos < tbText.Length)
      {
        // The PAGE field is written as three runs: a begin marker, the instruction text and an end
        // marker. Each BeginWordContent opens a run that the second WriteEndElement after it
        // closes.
        if (nextPageNumberPos == currPos)
        {
          XmlWriter xml = _xmlWriter;
          BeginWordContent(foundStyle);
          xml.WriteStartElement("w", "fldChar", null);
          xml.WriteAttributeString("w", "fldCharType", null, "begin");
          xml.WriteEndElement();
          xml.WriteEndElement();
          BeginWordContent(foundStyle);
          xml.WriteStartElement("w", "instrText", null);
          xml.WriteAttributeString("xml", "space", null, "preserve");
          xml.WriteString("PAGE  ");
          xml.WriteEndElement();
          xml.WriteEndElement();
          BeginWordContent(foundStyle);
          xml.WriteStartElement("w", "fldChar", null);
          xml.WriteAttributeString("w", "fldCharType", null, "end");
          xml.WriteEndElement();
          xml.WriteEndElement();
          currPos += pageNumberTag.Length;
          nextPageNumberPos = tbText.IndexOf(pageNumberTag, currPos);
          continue;
        }
        if (nextPageCountPos == currPos)
        {
          XmlWriter xml = _xmlWriter;
          // NUMPAGES is written as a simple field with no cached result run.
          xml.WriteStartElement("w", "fldSimple", null);
          xml.WriteAttributeString("w", "instr", null, "NUMPAGES  ");
          xml.WriteEndElement();

          currPos += pageCountTag.Length;
          nextPageCountPos = tbText.IndexOf(pageCountTag, currPos);
          continue;
        }

        // Picks the nearest tag at or after currPos, or -1 if none. For "Page {PageNumber} of
        // {PageCount}", the first pass finds tags at 5 and 21 and writes "Page ". The PAGE field
        // then moves currPos to 17, and the page-number search gives -1, so the count tag at 21 is
        // used and " of " is written. NUMPAGES ends the text at 32.
        int nextTagPos = nextPageNumberPos;
        if (nextTagPos < currPos)
          nextTagPos = nextPageCountPos;
        else if (nextPageCountPos > currPos)
          nextTagPos = Math.Min(nextPageNumberPos, nextPageCountPos);

        // With no tag ahead, the rest of the text is taken.
        int contentLen = (nextTagPos > currPos ? nextTagPos : tbText.Length) - currPos;
        string fixedContent;
        // Only the whole text with no tags, starting at 0, goes through the data provider.
        if (currPos == 0 && nextTagPos < 0)
          fixedContent = DataProvider.GetContent(tBlock.Binding, tbText);
        else
          fixedContent = tbText.Substring(currPos, contentLen);

        if (!string.IsNullOrEmpty(fixedContent))
        {
          BeginWordContent(foundStyle);
          XmlWriter xml = _xmlWriter;
          xml.WriteStartElement("w", "t", null);
          xml.WriteAttributeString("xml", "space", null, "preserve");
          xml.WriteString(fixedContent);
          xml.WriteEndElement();
          xml.WriteEndElement();
        }

        currPos += contentLen;
      }

    }

    /// <summary>
    /// Opens w:r and writes its w:rPr, then closes only rPr, so the caller writes the run content
    /// and must end the run itself. Size is in half-points, so 11 becomes 22. Bold, italic and
    /// underline come from FontWeight flags, and rFonts is written only when the font lookup finds
    /// a description.
    /// </summary>
    void BeginWordContent(Style style)
    {
      var font = GetFont(style.FontName, style.FontWeight);

      XmlWriter xml = _xmlWriter;
      xml.WriteStartElement("w", "r", null);
      xml.WriteStartElement("w", "rPr", null);
      xml.WriteStartElement("w", "color", null);
      xml.WriteAttributeString("w", "val", null, Style.ColorToStringNoAlpha(style.Foreground));
      xml.WriteEndElement();
      xml.WriteStartElement("w", "sz", null);
      xml.WriteAttributeString("w", "val", null, FloatingToIntString.ToIntString(style.FontSize * 2));
      xml.WriteEndElement();
      if ((style.FontWeight & FontWeight.Bold) != 0)
      {
        xml.WriteStartElement("w", "b", null);
        xml.WriteEndElement();
      }
      if ((style.FontWeight & FontWeight.Italic) != 0)
      {
        xml.WriteStartElement("w", "i", null);
        xml.WriteEndElement();
      }
      if ((style.FontWeight & FontWeight.Underlined) != 0)
      {
        xml.WriteStartElement("w", "u", null);
        xml.WriteAttributeString("w", "val", null, "single");
        xml.WriteEndElement();
      }
      if (font != null)
      {
        xml.WriteStartElement("w", "rFonts", null);
        xml.WriteAttributeString("w", "ascii", null, font.Name);
        xml.WriteAttributeString("w", "cs", null, font.Name);
        xml.WriteAttributeString("w", "eastAsia", null, font.Name);
        xml.WriteAttributeString("w", "hAnsi", null, font.Name);
        xml.WriteEndElement();
      }

      xml.WriteEndElement();
    }

    /// <summary>
    /// Writes an inline picture for JPEG, PNG and EMF images; other types and images that are not
    /// found write nothing. GetImage must run first because it assigns img.Id, the relationship id
    /// that a:blip refers to.
    /// </summary>
    protected override void GenerateImageBlock(ImageBlock iBlock, params object[] parameters)
    {
      var img = GetImage(iBlock.ImageName, iBlock.ImageFetch);
      if (img == null)
        return;

      if (img.Type == Image.ImageType.Jpeg || img.Type == Image.ImageType.Png || img.Type == Image.ImageType.Emf)
      {
        XmlWriter xml = _xmlWriter;

        {
          // Scales the image to fit the cell while keeping its aspect ratio: first to the width,
          // then to the height if a height limit is set. Example: 4000 by 2000 into a cell 3000
          // wide with height 0 gives 3000 by 1500.
          SizeF size = (SizeF)parameters[0];
          double width = img.Size.Width * UnitsMultiplier;
          double height = img.Size.Height * UnitsMultiplier;
          if (width > size.Width)
          {
            height = (height * size.Width) / width;
            width = size.Width;
          }
          if (size.Height > 0 && height > size.Height)
          {
            width = (width * size.Height) / height;
            height = size.Height;
          }
          // Converts to EMUs, the unit of wp:extent and a:ext, at 635 per twentieth of a point.
          width *= 635;
          height *= 635;

          xml.WriteStartElement("w", "r", null);
          xml.WriteStartElement("w", "drawing", null);
          xml.WriteStartElement("wp", "inline", null);
          xml.WriteStartElement("wp", "extent", null);
          xml.WriteAttributeString("cx", FloatingToIntString.ToIntString(width));
          xml.WriteAttributeString("cy", FloatingToIntString.ToIntString(height));
          xml.WriteEndElement();
          xml.WriteStartElement("wp", "docPr", null);
          // docPr ids run across the whole package because _pictureId is not reset during a run.
          string pictureId = (++_pictureId).ToString();
          xml.WriteAttributeString("id", pictureId);
          xml.WriteAttributeString("name", "Picture " + pictureId);
          xml.WriteEndElement();
          xml.WriteStartElement("a", "graphic", "http://schemas.openxmlformats.org/drawingml/2006/main");
          xml.WriteStartElement("a", "graphicData", null);
          xml.WriteAttributeString("uri", "http://schemas.openxmlformats.org/drawingml/2006/picture");
          xml.WriteStartElement("pic", "pic", "http://schemas.openxmlformats.org/drawingml/2006/picture");
          xml.WriteStartElement("pic", "nvPicPr", null);
          xml.WriteStartElement("pic", "cNvPr", null);
          // The cNvPr id is the image's position in Images plus 1, so the same image used twice
          // repeats this id.
          xml.WriteAttributeString("id", (Images.IndexOf(img) + 1).ToString());
          xml.WriteAttributeString("name", img.OfficeFilename);
          xml.WriteEndElement();
          xml.WriteStartElement("pic", "cNvPicPr", null);
          xml.WriteEndElement();
          xml.WriteEndElement();
          xml.WriteStartElement("pic", "blipFill", null);
          xml.WriteStartElement("a", "blip", null);
          xml.WriteAttributeString("r", "embed", null, img.Id);
          xml.WriteEndElement();
          xml.WriteStartElement("a", "stretch", null);
          xml.WriteStartElement("a", "fillRect", null);
          xml.WriteEndElement();
          xml.WriteEndElement();
          xml.WriteEndElement();
          xml.WriteStartElement("pic", "spPr", null);
          xml.WriteAttributeString("bwMode", "auto");
          xml.WriteStartElement("a", "xfrm", null);
          xml.WriteStartElement("a", "off", null);
          xml.WriteAttributeString("x", "0");
          xml.WriteAttributeString("y", "0");
          xml.WriteEndElement();
          xml.WriteStartElement("a", "ext", null);
          xml.WriteAttributeString("cx", FloatingToIntString.ToIntString(width));
          xml.WriteAttributeString("cy", FloatingToIntString.ToIntString(height));
          xml.WriteEndElement();
          xml.WriteEndElement();
          xml.WriteStartElement("a", "prstGeom", null);
          xml.WriteAttributeString("prst", "rect");
          xml.WriteEndElement();
          xml.WriteEndElement();
          xml.WriteEndElement();
          xml.WriteEndElement();
          xml.WriteEndElement();
          xml.WriteEndElement();
          xml.WriteEndElement();
          xml.WriteEndElement();
        }
      }
    }

    /// <summary>
    /// Reads the family name and the OS/2 fields the font table needs from a TrueType or OpenType
    /// file, all stored big-endian. It walks the table directory, then the name table, then the
    /// OS/2 table, and restores the stream position at the end. A file without a name table throws.
    /// A file without an OS/2 table returns a description with only Name set and no key.
    /// </summary>
    FontDescription ParseFont(Stream stream)
    {
      FontDescription fd = new FontDescription();

      long originalPosition = stream.Position;
      stream.Position = 0;

      // Skips the 4-byte version, reads the table count, then skips the 6 bytes that follow it in
      // the offset table.
      ReadUInt32(stream); 
      var numTables = ReadUInt16(stream);
      stream.Seek(6, SeekOrigin.Current);

      var tableDir = new Dictionary<string, uint>();

      // Each directory record is 16 bytes: tag, checksum (skipped), offset and length (skipped).
      // Dictionary.Add throws on a repeated tag.
      for (int i = 0; i < numTables; ++i)
      {
        string tag = ReadTag(stream);

        stream.Seek(4, SeekOrigin.Current);
        uint offsetStart = ReadUInt32(stream);
        stream.Seek(4, SeekOrigin.Current);
        tableDir.Add(tag, offsetStart);
      }
      uint nameOffsetStartPos;
      if (tableDir.TryGetValue("name", out nameOffsetStartPos))
      {
        stream.Seek(nameOffsetStartPos, SeekOrigin.Begin);
        // Name table header: a format field (skipped), the record count, and the offset from the
        // table start to the string storage.
        ReadUInt16(stream);
        ushort nameCount = ReadUInt16(stream);
        ushort stringOffsetStart = ReadUInt16(stream);

        for (int i = 0; i < nameCount; i++)
        {
          ushort platformID = ReadUInt16(stream);
          ushort platformSpecificEncodingID = ReadUInt16(stream);
          ushort languageID = ReadUInt16(stream);
          ushort nameID = ReadUInt16(stream);
          ushort length = ReadUInt16(stream);
          ushort stringOffset = ReadUInt16(stream);

          long cur = stream.Position;
          // A record's string lies at table start plus storage offset plus its own offset; the
          // reader jumps there and then returns to cur for the next record.
          stream.Seek((long)(nameOffsetStartPos + stringOffsetStart + stringOffset), SeekOrigin.Begin);
          string name = ReadString(stream, length, platformID);

          // Every name ID 1 record overwrites Name, and the search stops at the first one with
          // language ID 1033; without such a record, the last name ID 1 record read wins.
          if (nameID == 1)
          {
            fd.Name = name;
            if (languageID == 1033)
              break;
          }
          stream.Position = cur;
        }
      }
      else
      {
        throw new Exception("'name' table not found.");
      }

      uint os2OffsetStartPos;
      if (tableDir.TryGetValue("OS/2", out os2OffsetStartPos))
      {
        // Skips 30 bytes into OS/2 and then 2 more, then reads the 10 PANOSE bytes as 20 hex
        // digits and the four Unicode range words as 8-digit hex.
        stream.Seek(os2OffsetStartPos + 30, SeekOrigin.Begin);
        stream.ReadByte();
        stream.ReadByte();
        byte[] panose = new byte[10];
        stream.Read(panose, 0, 10);
        fd.Panose = string.Concat(panose.Select(b => b.ToString("X2")));

        fd.Usb0 = ReadUInt32(stream).ToString("X8");
        fd.Usb1 = ReadUInt32(stream).ToString("X8");
        fd.Usb2 = ReadUInt32(stream).ToString("X8");
        fd.Usb3 = ReadUInt32(stream).ToString("X8");

        // Skips the 4-byte vendor tag to reach fsSelection.
        stream.Seek(4, SeekOrigin.Current);
        ushort fsSelection = ReadUInt16(stream);

        // One new random key per parsed file goes into a single slot chosen from fsSelection. The
        // regular bit (bit 6) wins, then bold and italic together, then bold (bit 5), then italic
        // (bit 0); a file with none of these counts as regular.
        var key = Guid.NewGuid();
        if ((fsSelection & (1 << 6)) != 0)
        {
          fd.Keys[(int)FontDescription.KeyId.Regular] = key;
        }
        else if ((fsSelection & ((1 << 5) | 1)) == ((1 << 5) | 1))
        {
          fd.Keys[(int)FontDescription.KeyId.BoldItalic] = key;
        }
        else if ((fsSelection & (1 << 5)) != 0)
        {
          fd.Keys[(int)FontDescription.KeyId.Bold] = key;
        }
        else if ((fsSelection & 1) != 0)
        {
          fd.Keys[(int)FontDescription.KeyId.Italic] = key;
        }
        else
        {
          fd.Keys[(int)FontDescription.KeyId.Regular] = key;
        }

        // Skips seven 16-bit fields to reach the code page ranges. Each is masked to its low 16
        // bits, so 0x2000019F is written as 0000019F.
        stream.Seek(14, SeekOrigin.Current);
        fd.Csb0 = (ReadUInt32(stream) & 0xFFFF).ToString("X8");
        fd.Csb1 = (ReadUInt32(stream) & 0xFFFF).ToString("X8");
      }
      stream.Position = originalPosition;

      return fd;
    }

    /// <summary>
    /// Big-endian read. At end of stream ReadByte returns -1, which makes the result 0xFFFF rather
    /// than throwing.
    /// </summary>
    ushort ReadUInt16(Stream stream)
    {
      return (ushort)((stream.ReadByte() << 8) | stream.ReadByte());
    }

    /// <summary>
    /// Four bytes taken as one char each, such as "name" or "OS/2".
    /// </summary>
    string ReadTag(Stream stream)
    {
      string tag = string.Empty;
      for (int i = 0; i < 4; ++i)
      {
        tag += ((char)stream.ReadByte()).ToString();
      }
      return tag;
    }

    /// <summary>
    /// Big-endian 32-bit read, built the same way as ReadUInt16; at end of stream the result is
    /// 0xFFFFFFFF.
    /// </summary>
    uint ReadUInt32(Stream stream)
    {
      return (uint)((stream.ReadByte() << 24) | (stream.ReadByte() << 16) | (stream.ReadByte() << 8) | stream.ReadByte());
    }

    /// <summary>
    /// Platform IDs 0 and 3 store names as UTF-16 big-endian; other platforms are read as
    /// single-byte Latin-1.
    /// </summary>
    string ReadString(Stream stream, int length, int platformID)
    {
      Encoding enc;
      if (platformID == 0 || platformID == 3)
      {
        enc = Encoding.BigEndianUnicode;
      }
      else
      {
        enc = Encoding.GetEncoding("ISO-8859-1");
      }

      byte[] buffer = new byte[length];
      stream.Read(buffer, 0, length);
      return enc.GetString(buffer, 0, buffer.Length);
    }

    /// <summary>
    /// Holds what the font table needs about one family: the w:font fields as strings ready to
    /// write, plus one key and one relationship id per style slot. Keys and Ids are indexed by
    /// KeyId, and Count serves only as the array length.
    /// </summary>
    class FontDescription
    {
      public enum KeyId
      {
        Regular,
        Bold,
        Italic,
        BoldItalic,
        Count,
      }

      public string Name;
      public string Family;
      public string Pitch;
      public string Charset;

      public string Panose;
      public string Usb0;
      public string Usb1;
      public string Usb2;
      public string Usb3;
      public string Csb0;
      public string Csb1;

      /// <summary>
      /// A set Keys entry means a file for that style was parsed; Ids holds its rId once CreateFont
      /// has stored the file.
      /// </summary>
      public Guid?[] Keys;
      public string[] Ids;
      public FontDescription()
      {
        Keys = new Guid?[(int)KeyId.Count];
        Ids = new string[(int)KeyId.Count];
      }
    }

    /// <summary>
    /// Read-only stream over a font file that XORs the first 32 bytes with a 16-byte key built from
    /// a GUID, so the archive stores the altered bytes while the wrapped stream is left unchanged.
    /// Disposing it only drops the reference and leaves the wrapped stream open, so CreateFont can
    /// restore its position.
    /// </summary>
    class ObfuscatedFontStream : Stream
    {
      Stream _stream;
      byte[] _key;

      public override bool CanRead             { get { return _stream != null ? _stream.CanRead : false; } }
      public override bool CanSeek             { get { return _stream != null ? _stream.CanSeek : false; } }
      public override bool CanWrite            { get { return false; } }
      public override long Length              { get { if (_stream != null) return _stream.Length; else throw new ObjectDisposedException("ObfuscatedFontStream"); } }
      public override long Position            { get { if (_stream != null) return _stream.Position; else throw new ObjectDisposedException("ObfuscatedFontStream"); } set { if (_stream != null) _stream.Position = value; else throw new ObjectDisposedException("ObfuscatedFontStream"); } }

      /// <summary>
      /// The key is the GUID's bytes in the order they appear in its braced string form, taken from
      /// last to first. Guid.ToByteArray stores the first three groups little-endian and the last
      /// eight bytes in order. So the last eight are reversed directly, and the first three groups
      /// are picked so that their written order also comes out reversed.
      /// </summary>
      public ObfuscatedFontStream(Stream stream, Guid key)
      {
        _stream = stream;
        _key = new byte[16];
        byte[] keyBytes = key.ToByteArray();
        for (int i = 0; i < 8; i++)
          _key[i] = keyBytes[15 - i];
        _key[8] = keyBytes[6];
        _key[9] = keyBytes[7];
        _key[10] = keyBytes[4];
        _key[11] = keyBytes[5];
        _key[12] = keyBytes[0];
        _key[13] = keyBytes[1];
        _key[14] = keyBytes[2];
        _key[15] = keyBytes[3];
      }

      protected override void Dispose(bool disposing)
      {
        _stream = null;
        base.Dispose(disposing);
      }

      public override void Flush()
      {
      }

      /// <summary>
      /// Reads from the wrapped stream, then XORs every byte whose stream position is below 32 with
      /// key byte (position mod 16), so bytes 16 to 31 reuse the key. Positions map to the buffer
      /// from index 0. A read that starts at 40 changes nothing; one that starts at 0 covers bytes
      /// 0 to 31, applying the key twice over.
      /// </summary>
      public override int Read(byte[] buffer, int offset, int count)
      {
        if (_stream != null)
        {
          long pos = _stream.Position;
          int res = _stream.Read(buffer, offset, count);
          for (long i = pos; i < 32; i++)
          {
            buffer[i - pos] = (byte)(buffer[i - pos] ^ _key[i % 16]);
          }
          return res;
        }
        else
          throw new ObjectDisposedException("ObfuscatedFontStream");
      }

      public override long Seek(long offset, SeekOrigin origin)
      {
        if (_stream != null)
          return _stream.Seek(offset, origin);
        else
          throw new ObjectDisposedException("ObfuscatedFontStream");
      }

      public override void SetLength(long value)
      {
        if (_stream != null)
          _stream.SetLength(value);
        else
          throw new ObjectDisposedException("ObfuscatedFontStream");
      }

      /// <summary>
      /// Writing always throws, in line with CanWrite returning false.
      /// </summary>
      public override void Write(byte[] buffer, int offset, int count)
      {
        throw new IOException("Stream is read only.");
      }
    }
  }
}
