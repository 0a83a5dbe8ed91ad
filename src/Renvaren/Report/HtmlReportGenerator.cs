/*
 * Renders a report as one HTML page by overriding the ReportGenerator hooks and writing straight
 * to a shared StreamWriter field. The static GenerateReport overloads create a generator and hand
 * the report to the inherited Generate entry point. Generate(stream, body) opens the writer,
 * writes the page head and calls GenerateBody. GenerateBody emits the header, content and footer,
 * and those reach GenerateGrid, GenerateRepeater and the block methods. Images are embedded inline
 * as base64 data URIs, so the output needs no side files. Every writing method depends on _writer
 * being set, which holds only while Generate(stream, body) is running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
namespace Renvaren.Report
{
    public class HtmlReportGenerator : ReportGenerator
    {
        /// <summary>
        /// Generates the HTML document for the report and writes it to the file with the specified path.
        /// </summary>
        /// <param name="path">The path of file to write to</param>
        public static void GenerateReport(Report report, string path)
        {
            // File.Create truncates an existing file. Disposing the StreamWriter inside Generate
            // already closes this stream, and the second dispose from this using block is
            // harmless.
            using(FileStream fileStream = File.Create(path))
            {
                GenerateReport(report, fileStream);
            }
            
        }

        /// <summary>
        /// Generates the HTML document for the report and writes it to the stream.
        /// </summary>
        /// <param name="stream">The stream to write to</param>
        public static void GenerateReport(Report report, Stream stream)
        {
            // Each call gets a fresh instance because _writer and _pageSize are per-run state.
            HtmlReportGenerator generator = new HtmlReportGenerator();
            generator.Generate(report, stream);
        }

        /// <summary>
        /// Set only for the duration of Generate(stream, body); every Generate* override writes
        /// through it.
        /// </summary>
        StreamWriter _writer;
        /// <summary>
        /// Page size in pixels, used as the outer container width and as the total width that
        /// ResolveColWidths splits among columns.
        /// </summary>
        System.Drawing.SizeF _pageSize;

        public HtmlReportGenerator() :base(1)
        {
        }

        /// <summary>
        /// Formats as 8 hex digits and keeps the last 6, dropping the top byte; for example
        /// 0xFF336699 gives "FF336699" and then "#336699".
        /// </summary>
        static string GetHexColor(int color)
        {
            var hex = color.ToString("X8");
            return "#" + hex.Substring(hex.Length - 6);
        }

        protected override Image GetImage(string name, string fetch, float? width = null, float? height = null)
        {
            // The requested width and height are not passed on; HTML sizes the image itself
            // through the img width attribute.
            Image image = base.GetImage(name, fetch, null, null);
            if (image != null && image.Stream != null)
            {
                // The stream is reset before copying so that CopyTo reads the image data into the
                // buffer.
                this.ResetStream(image.Stream, image.Filename, fetch);
                using (MemoryStream ms = new MemoryStream())
                {
                    image.Stream.CopyTo(ms);
                    byte[] data = ms.ToArray();
                    image.Base64Data = Convert.ToBase64String(data);
                    // The stream is disposed and cleared so that the image is carried only by
                    // Base64Data from here on.
                    image.Stream.Dispose();
                    image.Stream = null;
                }
            }
            return image;
        }

        protected override void Generate(Stream stream, Body body)
        {
            try
            {
                // Assigning the field and the using variable together makes the writer visible to
                // all Generate* methods, while the using block still flushes and closes it, along
                // with the underlying stream.
                using(StreamWriter sw = _writer = new StreamWriter(stream))
                {
                    this._pageSize = body.PageSize;
                    // A zero size falls back to a 596px width so that the container and the column
                    // widths have something to divide.
                    if(_pageSize.IsEmpty)
                        _pageSize.Width = 596;
                    DataProvider.CurrentPage = 1;
                    _writer.WriteLine("<html>");
                    _writer.WriteLine("<head>");
                    _writer.WriteLine("<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" />");
                    _writer.WriteLine("<meta name=\"viewport\" content=\"width=device-width, initial-scale=0.5\">");
                    _writer.WriteLine("</head>");
                    GenerateBody(body);
                    _writer.WriteLine("</html>");
                }
            }
            finally
            {
                // Clearing the field in finally means a stray call after an exception fails fast
                // instead of writing to a closed writer.
                _writer = null;
            }
        }

        protected override void GenerateBody(Body body)
        {
            var style = FindStyle(body.StyleName);
            _writer.WriteLine("<body>");
            // The fixed-width, auto-margined div centres the page and gives all tables the same
            // width that their columns were sized against.
            _writer.WriteLine("<div style=\"width: "+ this._pageSize.Width +"px; display: block; margin: 0 auto; \">");
            if(body.Header != null)
            {
                _writer.WriteLine("<div>");
                GenerateGrid(body.Header, style);
                _writer.WriteLine("</div>");
            }
            foreach(var item in GetVisibleContent(body))
            {
                _writer.WriteLine("<div>");
                GenerateContentObject(item, style);
                _writer.WriteLine("</div>");
            }

            if(body.Footer != null)
            {
                _writer.WriteLine("<div>");
                GenerateGrid(body.Footer, style);
                _writer.WriteLine("</div>");
            }
            _writer.WriteLine("</div>");
            _writer.WriteLine("</body>");
        }

        /// <summary>
        /// Renders a grid as a table by walking every row and column position in order while a
        /// single cursor moves over the visible cells sorted by row and then column. A cell is
        /// written only when the walk reaches its exact row and column, and only after that does
        /// the cursor advance. The spans array remembers active row and column spans per starting
        /// column, so covered slots are skipped rather than given their own td.
        /// </summary>
        protected override void GenerateGrid(Grid grid, Style parentStyle)
        {
            var cells = GetVisibleCells(grid);
            // A grid with no visible cells produces no table at all.
            if(cells.Count < 1)
                return;

            var style = FindStyle(grid.StyleName) ?? parentStyle;
            // A missing grid style becomes a default Style, so the zero checks below simply leave
            // out background and border colour.
            var gridStyle = FindStyle(grid.GridStyleName) ?? new Style();
            string background = string.Empty;
            if(gridStyle.Background != 0)
                background = "background-color:" + GetHexColor(gridStyle.Background) + ";";
            var gridBorderThickness = gridStyle.BorderThickness;
            
            string gridBorderColor = string.Empty;
            if(gridStyle.BorderColor != 0)
                gridBorderColor = "border:" + GetHexColor(gridStyle.BorderColor) + ";";
            _writer.WriteLine("<table style=\"border-collapse: collapse;" +
                "border-width: " + gridBorderThickness.Top + " " + gridBorderThickness.Right + " " + gridBorderThickness.Bottom + " "  + gridBorderThickness.Left + ";" + gridBorderColor + 
                "clear: left;table-layout: fixed;"+ background+"\">");

            // The sort must match the row-major walk below, or the cursor would never line up with
            // later cells.
            cells.Sort((a, b) =>
            {
                int value = a.Row - b.Row;
                if(value == 0)
                    value = a.Column - b.Column;
                return value;
            });
            var columnWidths = ResolveColWidths(grid, _pageSize.Width, UnitsMultiplier);

            int index = 0;
            var cell = cells[index++];
            var cellStyle = FindStyle(cell.StyleName) ?? style;
            int[,] spans = new int[grid.Columns.Count, 2];
            // [column, 0] == remaining rows, [column, 1] == remaining columns

            // for each row
            for(int row = 0; row < grid.Rows.Count; row++)
            {
                this._writer.Write("<tr ");
                if(grid.Rows[row].GridUnitType == GridUnitType.Pixel)
                    this._writer.Write("height =\"" + grid.Rows[row].Value + "\";");

                this._writer.Write(">");
                bool tdOpen = false;

                for(int col = 0; col < grid.Columns.Count; col++)
                {
                    string borderStyle = string.Empty;
                    if(cellStyle != null && cellStyle.BorderColor != 0)
                        borderStyle = string.Format("style=\"margin: {5} {6} {7} {8}; border-Top: {1}px solid {0}; border-right: {2}px solid {0};  border-bottom: {3}px solid {0}; border-left: {4}px solid {0};\"", new object[]
                    { GetHexColor(cellStyle.BorderColor),cellStyle.BorderThickness.Top, cellStyle.BorderThickness.Right, cellStyle.BorderThickness.Bottom, cellStyle.BorderThickness.Left, cellStyle.Margin.Top, cellStyle.Margin.Right, cellStyle.Margin.Bottom, cellStyle.Margin.Left});

                    bool cellsEq = col == cell.Column && row == cell.Row;
                    double columnWidth = columnWidths[col];
                    // A spanning cell's width is the sum of the columns it covers, capped at the
                    // last column; with widths 100 and 50 and ColSpan 2, it gets 150.
                    for(int i = 1; i < (cellsEq ? cell.ColSpan : spans[col, 1]) && i + col < columnWidths.Length; i++)
                        columnWidth += columnWidths[col + i];

                    string tdWidth;
                    // Widths of 1 or less write the literal "fixed" instead of a pixel value.
                    if(columnWidth > 1)
                        tdWidth = ((int)(columnWidth - ((cellStyle != null) ? (cellStyle.BorderThickness.Left - cellStyle.BorderThickness.Right) : 0))).ToString() + "px";
                    else
                        tdWidth = "fixed";

                    // A td is opened only where no row span from an earlier row still covers this
                    // column.
                    if(spans[col, 0] == 0)
                    {
                        tdOpen = true;
                        this._writer.WriteLine("<td  width=\"" + tdWidth + "\"");
                    }

                    if(cellsEq)
                    {
                        if(cell.ColSpan > 1 || cell.RowSpan > 1)
                        {
                            // Spans are recorded only for cells wider or taller than one slot;
                            // ordinary cells leave the counters at zero.
                            spans[col, 0] = cell.RowSpan;
                            spans[col, 1] = cell.ColSpan;
                        }
                    }

                    if(spans[col, 0] > 0)
                        spans[col, 0]--;

                    if(spans[col, 1] > 0)
                    {
                        // Advancing col past the covered columns keeps them from getting their own
                        // td. The column counter is cleared once the last spanned row has been
                        // passed.
                        int colsToSkip = spans[col, 1] - 1;
                        if(spans[col, 0] == 0)
                            spans[col, 1] = 0;
                        col += colsToSkip;
                    }

                    if(cellsEq)
                    {
                        if(!tdOpen)
                            this._writer.WriteLine("<td  width=\"" + tdWidth + "\"");
                        // This closes the open td tag with the border style, colspan and rowspan,
                        // and the cell content follows.
                        this._writer.WriteLine(" " + borderStyle + " colspan=\"" + cell.ColSpan + "\" rowspan=\"" + cell.RowSpan  + "\">");
                        GenerateObjectBlock(cell, style);

                        // The cursor stays on the last cell once the list is used up, and cellsEq
                        // still compares against it.
                        if(index < cells.Count)
                        {
                            cell = cells[index++];
                            cellStyle = FindStyle(cell.StyleName) ?? style;
                        }
                    }
                    else
                    {
                        if(tdOpen)
                        {
                            tdOpen = false;
                            // A position with no cell still gets its opening tag closed, which
                            // gives an empty td.
                            this._writer.Write(">");
                        }
                    }
                    if(spans[col, 0] == 0)
                        _writer.WriteLine("</td>");
                    tdOpen = false;
                    
                }
                this._writer.WriteLine("</tr>");
            }

            this._writer.WriteLine("</table>");
        }

        protected override void GenerateRepeater(Repeater repeater, Style parentStyle)
        {
            var style = FindStyle(repeater.StyleName) ?? parentStyle;
            if (repeater.Header != null)
                this.GenerateGrid(repeater.Header, style);
            // The repeater's header is a normal grid drawn once. The rows come from
            // GenerateRepeaterBody, which gets only the resolved style.
            GenerateRepeaterBody(repeater, style, null, null, null);
        }

        protected override void GenerateObjectBlock(ObjectBlock obj, params object[] parameters)
        {
            // parameters[0] must be a Style or null. When the block has no style and the inherited
            // one is null, nothing is written for the block.
            var style = FindStyle(obj.StyleName) ?? (Style)parameters[0];
            if(style != null)
                base.GenerateObjectBlock(obj, style);
        }

        protected override void GenerateTextBlock(TextBlock tBlock, params object[] parameters)
        {
            // The style comes from GenerateObjectBlock and is never null here.
            var style = (Style)parameters[0];
            string textWithTags = "<div style=\"";

            if(style.HorizontalAlignment == Alignment.Center)
                textWithTags += "text-align: center;";
            else if(style.HorizontalAlignment == Alignment.Far)
                textWithTags += "text-align: right;";
            else if(style.HorizontalAlignment == Alignment.Near)
                textWithTags += "text-align: left;";

            textWithTags += "font-size:" + style.FontSize + "pt;";
            textWithTags += "font-family:" + style.FontName + ";";
            // FontWeight is tested as flags, so bold, italic and underline can be combined.
            if((style.FontWeight & FontWeight.Bold) != 0)
                textWithTags += "font-weight: bold;";
            if((style.FontWeight & FontWeight.Italic) != 0)
                textWithTags += "font-style: italic;";
            if((style.FontWeight & FontWeight.Underlined) != 0)
                textWithTags += "text-decoration: underline;";
            textWithTags += "padding: "+style.Padding.Top+"px "+style.Padding.Right+"px "+style.Padding.Bottom+"px "+style.Padding.Left+"px;";
            if(style.Background != 0)
                textWithTags += "background-color:" + GetHexColor( style.Background) + ";";
            if(style.Foreground != 0)
                textWithTags += "color:" + GetHexColor(style.Foreground) + ";";
            textWithTags += "\">";
            // The text is HTML-encoded so that characters such as < and & in report data show as
            // text and are not read as markup.
            textWithTags += WebUtility.HtmlEncode(this.GetText(tBlock));
            _writer.Write(textWithTags + "</div>");
        }

        protected override void GenerateImageBlock(ImageBlock iBlock, params object[] parameters)
        {
            var image = GetImage(iBlock.ImageName, iBlock.ImageFetch);
            // Images that did not load, or that have no data, are skipped silently rather than
            // leaving a broken img tag.
            if(image != null && !string.IsNullOrEmpty(image.Base64Data))
            {
                var imageType = "Image/svg+xml";
                if(image.Type == Image.ImageType.Jpeg)
                    imageType = "image/jpeg";
                else if(image.Type == Image.ImageType.Png)
                    imageType = "image/png";
                else if(image.Type == Image.ImageType.Png)
                    imageType = "image/x-emf";
                // The image is embedded as a data URI, with width 100% so that it fills the td or
                // container it sits in.
                _writer.Write(string.Format("<img width =\"100%\"src=\"data:{0};base64, {1}\"/>",imageType, image.Base64Data));
            }
        }
    }
}
