/*
 * Builds report definitions in code, renders them with the PDF and HTML generators, and reads the
 * output back to check it. The nested Rows provider yields a chosen number of Row contexts and
 * registers each one under the repeater's alias while it is current, so "r.name" bindings resolve
 * to that row. The PDF test reads page content with PdfSharp and collects the text strings through
 * Texts to check paging, the header and the footer tokens. The HTML test checks the pixel widths
 * written for a spanning cell and a single-column cell.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using Renvaren.Report;
using Xunit;

namespace MobileCrm.Tests
{
    public class ReportTests
    {
        class Row : DataContext
        {
            public string Name;

            public override object GetValue(string binding, bool asText, string format, out object rawValue)
            {
                // Only the "name" binding has a value, so "rIndex" returns null here. The row
                // number that appears on the page must therefore come from the report engine, not
                // from this context.
                rawValue = binding == "name" ? Name : null;
                return rawValue;
            }
        }

        class Rows : DataProvider
        {
            public int Count;

            public override IEnumerable<DataContext> ExecuteFetch(string fetch, string alias)
            {
                for (int i = 1; i <= Count; i++)
                {
                    var row = new Row { Name = "Row " + i };
                    // Each row is registered under the alias before it is yielded, so bindings
                    // read the current row. The alias is removed once the loop ends, and that
                    // removal still runs when Count is 0.
                    DataContext[alias] = row;
                    yield return row;
                }
                DataContext.Remove(alias);
            }
        }

        /// <summary>
        /// Walks nested sequences recursively and keeps only string operands of operators, so a
        /// text drawn in several pieces appears as several entries.
        /// </summary>
        static IEnumerable<string> Texts(CSequence sequence)
        {
            foreach (var obj in sequence)
            {
                if (obj is COperator op)
                    foreach (var s in op.Operands.OfType<CString>())
                        yield return s.Value;
                if (obj is CSequence inner)
                    foreach (var s in Texts(inner))
                        yield return s;
            }
        }

        [Fact]
        public void PdfReportRepeatsRowsOverPagesWithHeaderAndPageCountFooter()
        {
            var header = new Grid { SerializedColumns = "*", SerializedRows = "Auto" };
            header.Cells.Add(new TextBlock { Binding = Binding.Constant, Content = "Title", StyleName = "text" });
            var footer = new Grid { SerializedColumns = "*", SerializedRows = "Auto" };
            footer.Cells.Add(new TextBlock { Binding = Binding.Constant, Content = "Page {PageNumber} of {PageCount}", StyleName = "text" });
            var row = new Grid { SerializedColumns = "*;*", SerializedRows = "Auto" };
            row.Cells.Add(new TextBlock { Binding = Binding.Value, Content = "r.name", StyleName = "text" });
            row.Cells.Add(new TextBlock { Binding = Binding.Value, Content = "rIndex", Column = 1, StyleName = "text" });
            var xml = @"<Report><Styles><Style Name='text' Foreground='#FF000000' FontSize='10' Padding='2' BorderColor='#FF000000' BorderThickness='1' /></Styles></Report>";
            // The style named "text" is read from XML, the same way a stored report declares its
            // styles.
            var report = (Report)new System.Xml.Serialization.XmlSerializer(typeof(Report)).Deserialize(new StringReader(xml));
            report.Body = new Body
            {
                PageMargin = new Thickness("20"),
                Header = header,
                Footer = footer,
                Content = new List<IContentObject> { new Repeater { Alias = "r", Fetch = "rows", Body = new List<IContentObject> { row } } },
            };
            // 120 rows at font size 10 with padding and borders are more than one page holds,
            // which makes the repeater continue onto further pages.
            report.DataProvider = new Rows { Count = 120 };

            var output = new MemoryStream();
            PdfReportGenerator.GenerateReport(report, output);

            var pdf = PdfReader.Open(new MemoryStream(output.ToArray()), PdfDocumentOpenMode.Import);
            Assert.True(pdf.PageCount > 1);
            var first = Texts(ContentReader.ReadContent(pdf.Pages[0])).ToList();
            var last = Texts(ContentReader.ReadContent(pdf.Pages[pdf.PageCount - 1])).ToList();
            // The header is drawn before the body, so its text is the first string on the page.
            Assert.Equal("Title", first[0]);
            Assert.Contains("Row 1", first);
            Assert.Contains("Row 120", last);
            // Assert.Contains on a list matches whole entries, so "120" must appear as its own
            // string, which is the rIndex cell of the last row.
            Assert.Contains("120", last);
            // PageCount is filled in with the final total, so the footer on the last page reads,
            // for example, "Page 3 of 3" when there are three pages.
            Assert.Contains("Page " + pdf.PageCount + " of " + pdf.PageCount, last);
        }

        [Fact]
        public void HtmlReportCellSpanningTwoColumnsIsAsWideAsBoth()
        {
            var grid = new Grid { SerializedColumns = "100;80;60", SerializedRows = "Auto" };
            grid.Cells.Add(new TextBlock { Binding = Binding.Constant, Content = "Wide", ColSpan = 2, StyleName = "text" });
            grid.Cells.Add(new TextBlock { Binding = Binding.Constant, Content = "Narrow", Column = 2, StyleName = "text" });
            var xml = @"<Report><Styles><Style Name='text' Foreground='#FF000000' FontSize='10' /></Styles></Report>";
            var report = (Report)new System.Xml.Serialization.XmlSerializer(typeof(Report)).Deserialize(new StringReader(xml));
            report.Body = new Body { Content = new List<IContentObject> { grid } };
            // With Count left at 0 the provider yields no rows; the cells here use constant
            // bindings and need no data.
            report.DataProvider = new Rows();

            var output = new MemoryStream();
            HtmlReportGenerator.GenerateReport(report, output);

            var html = System.Text.Encoding.UTF8.GetString(output.ToArray());
            // Columns are 100, 80 and 60: "Wide" starts at column 0 and spans two, so its width is
            // 100 + 80 = 180, while "Narrow" sits alone in column 2 at 60.
            Assert.Contains("width=\"180px\"", html);
            Assert.Contains("width=\"60px\"", html);
        }
    }
}
