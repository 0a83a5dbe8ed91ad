/*
 * Turns a report definition into an output stream through a format-neutral base that concrete
 * generators subclass. The public Generate sets up per-run state (an image list, font cache, style
 * lookup, scaled margins and bound variables), calls the abstract Generate with the body, and
 * clears all of it in a finally block. Subclasses draw grids, repeaters and blocks, using shared
 * helpers for font loading, image loading, resizing and SVG measurement, column-width and
 * row-height layout, and repeater iteration over fetched data. Images, fonts and the lazily
 * created document service live only for one Generate call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Linq;
using MobileCrm;
using EnhancedMetafile;
using SVGParser;
using Renvaren.UI;
using Renvaren.Report;
using org.pdfclown.documents.contents.fonts;
using org.pdfclown.documents.contents.entities;
using org.pdfclown.documents.contents;

namespace Renvaren.Report
{
    /// <summary>
    /// Extension helpers that format a floating value as a whole number by casting to int, which
    /// truncates toward zero: 2.9 gives "2" and -2.9 gives "-2".
    /// </summary>
    public static class FloatingToIntString
    {
        public static string ToIntString(this float self)
        {
            return ((int)self).ToString();
        }

        public static string ToIntString(this double self)
        {
            return ((int)self).ToString();
        }
    }

    /// <summary>
    /// Holds the run state shared by all generation helpers, so one instance produces a single
    /// report at a time.
    /// </summary>
    public abstract class ReportGenerator
    {
        /// <summary>
        /// Filled from the report's image list at the start of a run; GetImage appends to it and
        /// caches decoded streams on its entries.
        /// </summary>
        private List<Image> _images = null;
        /// <summary>
        /// Font cache keyed by resolved font name, rebuilt empty at the start of every run.
        /// </summary>
        private Dictionary<string, object> _fonts = null;
        /// <summary>
        /// Created on the first image resize and disposed when the run ends.
        /// </summary>
        private IDocumentService _documentService;

        /// <summary>
        /// Fallback font names, used when a style gives no font name, chosen by the bold and italic
        /// flags.
        /// </summary>
        static readonly string DefaultFontName = "LiberationSans-Regular";
        static readonly string BoldFontName = "LiberationSans-Bold";
        static readonly string ItalicFontName = "LiberationSans-Italic";
        static readonly string BoldItalicFontName = "LiberationSans-BoldItalic";

        protected DataProvider DataProvider
        {
            get;
            private set;
        }

        protected Thickness PageMargin
        {
            get;
            private set;
        }

        /// <summary>
        /// Subclasses may set this while laying out pages; the base class never reads it.
        /// </summary>
        protected RectangleF ActualPageRect
        {
            get;
            set;
        }

        /// <summary>
        /// Factor from report units to output units, fixed at construction; it scales the page
        /// margin and, through the unitMult argument, pixel column widths.
        /// </summary>
        protected double UnitsMultiplier
        {
            get;
            private set;
        }

        /// <summary>
        /// Looks up a style by exact name among the current report's styles and yields null when
        /// none matches; it is null outside Generate.
        /// </summary>
        protected Func<string, Style> FindStyle
        {
            get;
            private set;
        }

        protected Dictionary<string, object> Fonts { get { return _fonts; } }
        protected List<Image> Images { get { return _images; } }

        protected ReportGenerator(double unitsMult)
        {
            UnitsMultiplier = unitsMult;
        }

        /// <summary>
        /// The order below matters: images, fonts and style lookup must exist before styles are
        /// prepared, and variables are bound before any content reads them.
        /// </summary>
        public void Generate(Report report, Stream stream)
        {
            try
            {
                if (report.Images != null)
                {
                    // Copies only name and filename, so streams and decoded data from an earlier
                    // run are not reused.
                    _images = report.Images.Select(c => new Image() { Name = c.Name, Filename = c.Filename }).ToList();
                }
                else
                {
                    _images = new List<Image>();
                }
                _fonts = new Dictionary<string, object>();
                FindStyle = (name) => report.Styles.FirstOrDefault(s => s.Name.Equals(name));
                DataProvider = report.DataProvider;
                Thickness pageMargin = report.Body.PageMargin;
                // The margin is scaled into output units before it is stored.
                pageMargin.Scale(UnitsMultiplier);
                PageMargin = pageMargin;
                DataProvider.BindVariables(report.Variables);
                PrepareStyles(report.Styles);
                Generate(stream, report.Body);
            }
            finally
            {
                // Keeps the list locally so its streams can be released after the fields are
                // cleared.
                List<Image> images = _images;
                _images = null;
                _fonts = null;
                if (_documentService != null)
                {
                    _documentService.Dispose();
                    _documentService = null;
                }
                FindStyle = null;
                DataProvider.ClearVariables(report.Variables);
                DataProvider = null;
                // Failures while closing image streams are swallowed so the cleanup steps above
                // still count as done.
                try
                {
                    if (images != null)
                    {
                        foreach (Image image in images)
                        {
                            if (image.Stream != null)
                            {
                                image.Stream.Dispose();
                                image.Stream = null;
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Subclass entry point that writes the whole document for the body to the stream.
        /// </summary>
        protected abstract void Generate(Stream stream, Body body);
        protected abstract void GenerateBody(Body body);
        protected abstract void GenerateGrid(Grid grid, Style parentStyle);
        protected abstract void GenerateRepeater(Repeater repeater, Style parentStyle);
        protected abstract void GenerateTextBlock(TextBlock tBlock, params object[] parameters);
        protected abstract void GenerateImageBlock(ImageBlock iBlock, params object[] parameters);
        protected virtual void PrepareStyles(List<Style> styles)
        {
        }

        /// <summary>
        /// An explicit name is returned unchanged whatever the weight; only an empty name is mapped
        /// by flags, and both bits must be set for bold italic.
        /// </summary>
        protected string GetFontName(string name, FontWeight weight)
        {
            if (string.IsNullOrEmpty(name))
            {
                if ((weight & (FontWeight.Bold | FontWeight.Italic)) == (FontWeight.Bold | FontWeight.Italic))
                {
                    name = BoldItalicFontName;
                }
                else if ((weight & FontWeight.Bold) != 0)
                {
                    name = BoldFontName;
                }
                else if ((weight & FontWeight.Italic) != 0)
                {
                    name = ItalicFontName;
                }
                else
                {
                    name = DefaultFontName;
                }
            }
            return name;
        }

        /// <summary>
        /// Resolves a font through the cache, then the data provider, then an embedded resource,
        /// then the default font. A cached default is returned directly when the named font can't
        /// be found.
        /// </summary>
        protected object GetFontObject(string name, FontWeight weight)
        {
            name = GetFontName(name, weight);
            object font;
            if (!_fonts.TryGetValue(name, out font))
            {
                Stream stream = DataProvider.GetFont(name);
                if (stream == null)
                {
                    stream = LoadFontFromResource(name);
                    if (stream == null)
                    {
                        if (_fonts.TryGetValue(DefaultFontName, out font))
                        {
                            return font;
                        }
                        name = DefaultFontName;
                        stream = LoadFontFromResource(name);
                    }
                }
                // CreateFont receives the cache itself and may add to it; the pair check skips Add
                // when that exact name and font are already stored. The base CreateFont returns
                // null, so nothing is cached unless a subclass builds fonts.
                font = CreateFont(stream, _fonts);
                if (font != null && !_fonts.Contains(new KeyValuePair<string, object>(name, font)))
                {
                    _fonts.Add(name, font);
                }
                stream.Dispose();
            }
            return font;
        }

        protected virtual object CreateFont(System.IO.Stream stream, Dictionary<string, object> fonts)
        {
            return null;
        }

        /// <summary>
        /// Looks up a TrueType font embedded in the PDF Clown assembly; for example
        /// "LiberationSans-Bold" becomes "PDFClownLib.ttf.LiberationSans-Bold.ttf". Returns null
        /// when no such resource exists.
        /// </summary>
        static Stream LoadFontFromResource(string name)
        {
            if (!name.EndsWith(".ttf"))
            {
                name += ".ttf";
            }
            return typeof(org.pdfclown.documents.contents.fonts.Font).Assembly.GetManifestResourceStream("PDFClownLib.ttf." + name);
        }

        /// <summary>
        /// Finds or registers an image by resolved name, loads its stream once, and records type,
        /// size and rotation. A fetched image is named "data:" plus its id and has no filename.
        /// </summary>
        protected virtual Image GetImage(string name, string fetch, float? width = null, float? height = null)
        {
            // Resizing applies only when both sizes are given and positive; comparisons with a
            // null nullable are false.
            bool resize = width > 0 && height > 0;
            // Targets three times the requested size; for example 100 by 50 gives a 300 by 150
            // target.
            float? resizeWidth = 3 * width;
            float? resizeHeight = 3 * height;
            if (!string.IsNullOrEmpty(fetch))
            {
                name = "data:" + DataProvider.GetImageId(fetch);
            }
            else
            {
                object value;
                name = DataProvider.GetContent(Binding.Constant, name, out value);
            }
            Image img = _images.FirstOrDefault(i => i.Name == name);
            if (img == null && !string.IsNullOrEmpty(name))
            {
                img = new Image() { Name = name };
                if (string.IsNullOrEmpty(fetch))
                {
                    img.Filename = name;
                }
                _images.Add(img);
            }
            if (img != null)
            {
                // An image already loaded without an XObject is marked unloaded so it is decoded
                // again and resized for this request.
                if (resize && img.Type != Image.ImageType.None && img.XObject == null)
                {
                    img.Type = Image.ImageType.None;
                }
                if (img.Type == Image.ImageType.None)
                {
                    Stream stream = DataProvider.GetImage(img.Filename, fetch);
                    if (stream != null)
                    {
                        org.pdfclown.documents.contents.entities.Image pdfImg = org.pdfclown.documents.contents.entities.Image.Get(stream);
                        if (resize && pdfImg != null)
                        {
                            // Only resized when both dimensions exceed the target; a 400 by 100
                            // image against a 300 by 150 target stays as it is.
                            if (pdfImg.Width > resizeWidth && pdfImg.Height > resizeHeight) // do not resize when no need to
                            {
                                if (stream.CanSeek)
                                {
                                    stream.Position = 0L;
                                }
                                // The copy goes to a uniquely named temp file because the document
                                // service resizes a file in place by path; PNG images get a .png
                                // extension and others get none.
                                string tmpFileName = "tmp_" + Guid.NewGuid();
                                if (pdfImg is PngImage)
                                {
                                    tmpFileName += ".png";
                                }
                                var tmpFilePath = MobileCrm.Configuration.GetTempFilePath(tmpFileName);
                                using (FileStream fileStream = File.Create(tmpFilePath))
                                {
                                    stream.CopyTo(fileStream);
                                    stream.Dispose();
                                }
                                if (_documentService == null)
                                    _documentService = Platform.GetDocumentService(null);
                                _documentService.ResizeImage(tmpFilePath, (int)resizeWidth.Value, (int)resizeHeight.Value);
                                stream = File.OpenRead(tmpFilePath);
                                pdfImg = org.pdfclown.documents.contents.entities.Image.Get(stream);
                            }
                        }
                        if (pdfImg != null)
                        {
                            // Only resized images are handed to ToXObject, which matches the check
                            // above that reloads images lacking an XObject.
                            if (resize && img.XObject == null)
                            {
                                ToXObject(img, pdfImg);
                            }
                            if (pdfImg is JpegImage)
                            {
                                img.Type = Image.ImageType.Jpeg;
                            }
                            else
                            {
                                img.Type = Image.ImageType.Png;
                            }
                            img.Size = new SizeF(pdfImg.Width, pdfImg.Height);
                            img.Rotation = pdfImg.Rotation;
                        }
                        else
                        {
                            // When the stream is not a raster image it is rewound and tried as
                            // SVG; any parse failure is swallowed, leaving the type as None.
                            ResetStream(stream, img.Filename, fetch);
                            try
                            {
                                var svgPaths = new List<SVGPathInfo>();
                                SVGParser.Parser.Load(stream, svgPaths);
                                if (svgPaths.Count > 0)
                                {
                                    img.SVGData = svgPaths;
                                    // Computes the bounding box of every path point and the widest
                                    // stroke, then pads each side so strokes at the edges fit.
                                    float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
                                    float maxWidth = 0;
                                    foreach (SVGPathInfo info in svgPaths)
                                    {
                                        if (info.Width > maxWidth)
                                        {
                                            maxWidth = info.Width;
                                        }
                                        foreach (SVGParser.PointF point in info.PathData)
                                        {
                                            if (point.X < minX)
                                            {
                                                minX = point.X;
                                            }
                                            if (point.X > maxX)
                                            {
                                                maxX = point.X;
                                            }
                                            if (point.Y < minY)
                                            {
                                                minY = point.Y;
                                            }
                                            if (point.Y > maxY)
                                            {
                                                maxY = point.Y;
                                            }
                                        }
                                    }
                                    // Padding is twice the widest stroke, at least 10. For points
                                    // spanning x 5 to 105 and y 0 to 50 with stroke 3, padding is
                                    // 10, size is 120 by 70 and offset is (5, 10).
                                    maxWidth = Math.Max(maxWidth * 2, 10);
                                    img.Size = new SizeF(maxX - minX + 2 * maxWidth, maxY - minY + 2 * maxWidth);
                                    img.SVGOffset = new System.Drawing.PointF(maxWidth - minX, maxWidth - minY);
                                    img.Type = Image.ImageType.Svg;
                                    // When the subclass asks for it, the SVG is redrawn as an
                                    // enhanced metafile in memory, which replaces the source
                                    // stream.
                                    if (Svg2Png)
                                    {
                                        MemoryStream ms = new MemoryStream();
                                        ConvertSvgToEmf(img, ms);
                                        ms.Position = 0;
                                        stream.Dispose();
                                        stream = ms;
                                        img.Type = Image.ImageType.Emf;
                                    }
                                }
                            }
                            catch { }
                        }
                        // The stream is kept open on the image, even after a failed SVG parse, and
                        // is closed when Generate finishes.
                        img.Stream = stream;
                    }
                }
            }
            return img;
        }

        /// <summary>
        /// Draws each SVG path as a polyline, shifted by the stored offset and truncated to integer
        /// coordinates, inside a saved device context that is restored at the end.
        /// </summary>
        void ConvertSvgToEmf(Image img, Stream output)
        {
            using (EnhancedMetafile.EnhancedMetafile metafile = new EnhancedMetafile.EnhancedMetafile(output))
            {
                metafile.SaveDC();
                metafile.SetICMode(1);
                metafile.SetMiterLimit(10);
                metafile.SelectObject(StockObject.NULL_BRUSH);
                // Tracks the current pen width; -1 means no pen has been created yet.
                int width = -1;
                foreach (SVGPathInfo info in img.SVGData)
                {
                    List<int> path = new List<int>();
                    foreach (SVGParser.PointF point in info.PathData)
                    {
                        path.Add((int)(point.X + img.SVGOffset.X));
                        path.Add((int)(point.Y + img.SVGOffset.Y));
                    }
                    int infoWidth = (int)info.Width;
                    // Pen object 1 is recreated only when the stroke width differs from the
                    // previous path, so runs of equal widths share one pen.
                    if (infoWidth != width)
                    {
                        if (width != -1)
                        {
                            // The stock pen is selected first so the custom pen is no longer in
                            // use when it is deleted.
                            metafile.SelectObject(StockObject.BLACK_PEN);
                            metafile.DeleteObject(1);
                        }
                        width = infoWidth;
                        metafile.ExtCreatePen(1, width, 0, PenStyle.PS_GEOMETRIC, 0);
                        metafile.SelectObject(1);
                    }
                    metafile.DrawPolyLine(path);
                }
                if (width != -1)
                {
                    metafile.SelectObject(StockObject.BLACK_PEN);
                    metafile.DeleteObject(1);
                }
                metafile.SelectObject(StockObject.WHITE_BRUSH);
                metafile.RestoreDC(-1);
            }
        }

        protected virtual void ToXObject(Image img, org.pdfclown.documents.contents.entities.Image pdfImg)
        {
        }

        /// <summary>
        /// Rewinds seekable streams only; the filename and fetch arguments are unused here.
        /// </summary>
        protected void ResetStream(Stream stream, string filename, string fetch)
        {
            if (stream.CanSeek)
            {
                stream.Position = 0L;
            }
        }

        /// <summary>
        /// Subclasses return true to have SVG images converted to metafiles in GetImage.
        /// </summary>
        protected virtual bool Svg2Png { get { return false; } }

        /// <summary>
        /// Yields body content lazily, skipping objects whose visibility function the data provider
        /// rejects.
        /// </summary>
        protected IEnumerable<IContentObject> GetVisibleContent(Renvaren.Report.Body body)
        {
            foreach (IContentObject obj in body.Content)
            {
                if (DataProvider.CheckVisible(obj.VisibleFunction))
                {
                    yield return obj;
                }
            }
        }

        /// <summary>
        /// Only grids and repeaters are dispatched; any other content object is ignored.
        /// </summary>
        protected virtual void GenerateContentObject(IContentObject obj, Style parentStyle)
        {
            var grid = obj as Grid;
            if (grid != null)
            {
                GenerateGrid(grid, parentStyle);
            }
            else
            {
                var repeater = obj as Repeater;
                if (repeater != null)
                {
                    GenerateRepeater(repeater, parentStyle);
                }
            }
        }

        /// <summary>
        /// Pixel columns get value times unitMult; the other columns share the remaining width in
        /// proportion to their values, with 0 counting as 1, and the last of them takes what is
        /// left to absorb rounding. For a page width of 500, Pixel 100, star 1 and star 2: the rest
        /// is 400, the star columns get floor(400/3)=133 and 267. When no width remains, those
        /// columns stay 0. An empty column list gives null.
        /// </summary>
        protected double[] ResolveColWidths(Grid/*!*/ grid, double pageWidth, double unitMult)
        {
            var columns = grid.Columns;
            int count = columns.Count;
            if (count == 0)
            {
                return null;
            }

            double[] result = new double[count];
            int colCnt = 0;
            double sumVal = 0;
            double sumAbs = 0;

            for (int i = 0; i < count; i++)
            {
                var col = columns[i];
                var type = col.GridUnitType;
                var val = col.Value;
                if (type == GridUnitType.Pixel)
                {
                    var w = val * unitMult;
                    sumAbs += w;
                    result[i] = w;
                }
                else
                {
                    sumVal += (val == 0) ? 1 : val;
                    ++colCnt;
                }
            }

            var rest = pageWidth - sumAbs;
            var remaining = rest;
            if (colCnt > 0 && remaining > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    var col = columns[i];
                    var type = col.GridUnitType;
                    if (type != GridUnitType.Pixel)
                    {
                        var val = col.Value;
                        double width;
                        if (--colCnt == 0)
                        {
                            width = remaining;
                        }
                        else
                        {
                            width = Math.Floor(((val == 0) ? 1 : val) * rest / sumVal);
                        }
                        result[i] = width;
                        remaining -= width;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Each result row holds the row's own height in column 0 and, in column 1, the combined
        /// height of the rows the row's widest cell spans.
        /// </summary>
        protected virtual double[,] ResolveRowHeights(Grid/*!*/ grid, double[] colWidths, Style parentStyle)
        {
            var rows = grid.Rows;
            int count = rows.Count;
            if (count == 0 || colWidths == null)
            {
                return null;
            }

            double[,] result = new double[count, 2];
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                if (row.GridUnitType == GridUnitType.Pixel)
                {
                    // Pixel rows start at their fixed height; other rows start at 0 and grow to
                    // fit their tallest cell.
                    result[i, 0] = row.Value;
                }
            }
            foreach (ObjectBlock obj in GetVisibleCells(grid))
            {
                int c = obj.Column;
                var width = colWidths[c];
                // A cell spanning columns is measured against the sum of those column widths,
                // stopping at the last column.
                for (int j = c + 1; j < colWidths.Length && j < c + obj.ColSpan; j++)
                {
                    width += colWidths[j];
                }
                int r = obj.Row;
                var row = grid.Rows[r];
                var height = (row.GridUnitType == GridUnitType.Pixel) ?
                    row.Value :
                    GetObjectHeight(obj, width, parentStyle);
                if (result[r, 0] < height)
                {
                    result[r, 0] = height;
                }
                if (result[r, 1] < obj.RowSpan)
                {
                    result[r, 1] = obj.RowSpan;
                }
            }
            // Column 1 holds the largest row span until this loop replaces it with summed heights.
            // For row 0 of height 20 with span 2 and row 1 of height 30, it becomes 50; spans past
            // the last row are cut off.
            for (int i = 0; i < count; i++)
            {
                int span = (int)result[i, 1];
                result[i, 1] = result[i, 0];
                while (--span > 0)
                {
                    if (i + span < count)
                    {
                        result[i, 1] += result[i + span, 0];
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Unlike GetVisibleContent, this builds a list at once, so visibility is checked when
        /// called.
        /// </summary>
        protected List<ObjectBlock> GetVisibleCells(Grid/*!*/ grid)
        {
            List<ObjectBlock> list = new List<ObjectBlock>();
            foreach (ObjectBlock obj in grid.Cells)
            {
                if (DataProvider.CheckVisible(obj.VisibleFunction))
                {
                    list.Add(obj);
                }
            }
            return list;
        }

        /// <summary>
        /// Runs the body once per fetched record, binding the repeater's variables per record and
        /// clearing them afterward. The callbacks let subclasses act before each record and before
        /// each visible object.
        /// </summary>
        protected virtual void GenerateRepeaterBody(Renvaren.Report.Repeater repeater, Style style,
            Action beforeLoopCallback = null, Action<IContentObject> inLoopCallback = null, Action afterLoopCallback = null)
        {
            var body = repeater.Body;
            if (body != null && body.Count > 0)
            {
                var provider = DataProvider;
                var fetch = repeater.Fetch;
                // The fetch comes from the variable when FetchVariable is set, else from Fetch,
                // else from DataSource.
                if (String.IsNullOrEmpty(fetch))
                {
                    fetch = repeater.DataSource;
                }
                if (!String.IsNullOrEmpty(repeater.FetchVariable))
                {
                    fetch = (string)provider.GetRawValue(repeater.FetchVariable);
                }
                var index = repeater.Alias + "Index";
                // The counter increases once per visible body object across all records and is not
                // reset per record. With two visible objects and two records, the alias Index
                // value runs 1, 2, 3, 4.
                int seq = 1;
                foreach (DataContext c in provider.ExecuteFetch(fetch, repeater.Alias))
                {
                    provider.BindVariables(repeater.Variables);
                    if (beforeLoopCallback != null)
                    {
                        beforeLoopCallback();
                    }
                    foreach (var obj in body)
                    {
                        if (provider.CheckVisible(obj.VisibleFunction))
                        {
                            if (inLoopCallback != null)
                            {
                                inLoopCallback(obj);
                            }
                            // The index is stored in the data context just before the object is
                            // generated, and it is removed after each record.
                            provider.DataContext[index] = seq++;
                            GenerateContentObject(obj, style);
                        }
                    }
                    provider.DataContext.Remove(index);
                    provider.ClearVariables(repeater.Variables);
                }
            }
        }

        /// <summary>
        /// SignatureBlock is tested before TextBlock because a signature block is passed on as a
        /// text block, so swapping the tests would route it as plain text.
        /// </summary>
        protected virtual void GenerateObjectBlock(ObjectBlock obj, params object[] parameters)
        {
            if (obj is SignatureBlock)
            {
                GenerateSignatureBlock((SignatureBlock)obj, parameters);
            }
            else if (obj is TextBlock)
            {
                GenerateTextBlock((TextBlock)obj, parameters);
            }
            else if (obj is ImageBlock)
            {
                GenerateImageBlock((ImageBlock)obj, parameters);
            }
        }

        /// <summary>
        /// Uses the same type order as GenerateObjectBlock; unknown block types measure 0.
        /// </summary>
        protected double GetObjectHeight(ObjectBlock obj, double width, Style parentStyle)
        {
            if (obj is SignatureBlock)
            {
                return GetSignatureHeight((SignatureBlock)obj, width, parentStyle);
            }
            if (obj is TextBlock)
            {
                return GetTextHeight((TextBlock)obj, width, parentStyle);
            }
            if (obj is ImageBlock)
            {
                return GetImageHeight((ImageBlock)obj, width, parentStyle);
            }
            return 0;
        }

        /// <summary>
        /// The base returns 0, so text cells add no height unless a subclass measures text.
        /// </summary>
        protected virtual double GetTextHeight(TextBlock tBlock, double width, Style parentStyle)
        {
            return 0;
        }

        protected string GetText(TextBlock tBlock)
        {
            return DataProvider.GetContent(tBlock.Binding, tBlock.Content);
        }

        protected virtual double GetImageHeight(ImageBlock iBlock, double width, Style parentStyle)
        {
            // No height limit applies here; only the width constrains the image.
            return GetImageHeight(iBlock, width, double.MaxValue);
        }

        /// <summary>
        /// Loads the image without resize sizes and fits it. An image of zero width is treated as a
        /// square of maxWidth. A wider image is scaled proportionally: 400 by 200 at maxWidth 100
        /// gives 50. The result is then capped at maxHeight, and a missing image gives 0.
        /// </summary>
        protected double GetImageHeight(ImageBlock iBlock, double maxWidth, double maxHeight)
        {
            double height = 0;
            var img = GetImage(iBlock.ImageName, iBlock.ImageFetch);
            if (img != null)
            {
                var size = img.Size;
                float imgWidth = size.Width;
                float imgHeight = size.Height;
                if (imgWidth == 0)
                {
                    imgWidth = (float)maxWidth;
                    imgHeight = (float)maxWidth;
                }
                if (imgWidth > maxWidth)
                {
                    height = (maxWidth * imgHeight) / imgWidth;
                }
                else
                {
                    height = imgHeight;
                }
                if (height > maxHeight)
                {
                    height = maxHeight;
                }
            }
            return height;
        }

        /// <summary>
        /// Signatures are drawn as text unless a subclass overrides this.
        /// </summary>
        protected virtual void GenerateSignatureBlock(SignatureBlock sBlock, params object[] parameters)
        {
            GenerateTextBlock(sBlock, parameters);
        }

        /// <summary>
        /// Signatures are measured as text unless a subclass overrides this.
        /// </summary>
        protected virtual double GetSignatureHeight(SignatureBlock sBlock, double width, Style parentStyle)
        {
            return GetTextHeight(sBlock, width, parentStyle);
        }
    }
}
