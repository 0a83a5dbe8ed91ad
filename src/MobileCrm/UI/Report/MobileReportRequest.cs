/*
 * Renders a report to OutputFile in the requested format, using a CrmDataProvider built from the
 * executing service and this request's online flag. For a PDF export-only request, it first
 * replaces the report body and styles with a generated table over the first source variable's
 * fetch: one header row of labels and a repeated row of values per record. Non-PDF export-only
 * requests skip the report layout and go through ExportGenerator. All other requests pass the
 * report to the generator matching Format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Renvaren.Report;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Online;
using MobileCrm.Data.WebService;
using System.Text;

namespace MobileCrm.UI.Report
{
	public class MobileReportRequest : LoadRequest
	{
		private Renvaren.Report.Report m_report;

		public MobileReportRequest(Renvaren.Report.Report report)
		{
			m_report = report;
		}

		public bool IsExportOnly { get; set; }

		public ReportFormat Format { get; set; }

		public string OutputFile { get; set; }

		public override void Execute(ICrmService service)
		{
			// The first variable marked as a source supplies the fetch for both export paths.
			var mainSource = m_report.Variables.FirstOrDefault(v => v.IsSource);
			if (IsExportOnly && Format == ReportFormat.Pdf)
			{
				// generate dynamic pdf export
				Grid header = new Grid(), body = new Grid();
				body.Cells = new List<ObjectBlock>();
				header.Cells = new List<ObjectBlock>();
				body.SerializedRows = "*";
				header.SerializedRows = "*";
				var columnsBuilder = new StringBuilder();
				var dr = new DynamicRepository(Fetch.Deserialize(mainSource.Fetch), null, false);
				// There is one column per fetched property, and memo columns get double width; for
				// example, text, memo and number give "*;2*;*".
				foreach (var a in dr.Properties)
				{
					if (columnsBuilder.Length > 0)
						columnsBuilder.Append(";");
					columnsBuilder.Append(a.MetaProperty.Type == CrmType.Memo ? "2*" : "*");
					
					// Value cells bind "a.<property>", matching the repeater alias set below.
					body.Cells.Add(new TextBlock { 
						Binding = Renvaren.Report.Binding.Value,
						Content = "a." + a.FullName, 
						Column = body.Cells.Count, 
						StyleName = "text"
					});

					// Header cells hold constant labels taken from property metadata.
					header.Cells.Add(new TextBlock
					{
						Binding = Renvaren.Report.Binding.Constant,
						Content = ExportGenerator.GetPropertyLabel(a.MetaProperty, null),
						Column = header.Cells.Count,
						StyleName = "header"
					});
				}
				body.SerializedColumns = header.SerializedColumns = columnsBuilder.ToString();

				Repeater repeater = new Repeater();
				repeater.Fetch = mainSource.Fetch;
				repeater.Alias = "a";
				repeater.Body = new List<IContentObject>(new IContentObject[] { body });
				repeater.Header = header;

				var style1 = new Renvaren.Report.Style { Name = "text", Foreground = -16777216, SerializedPadding = "2", HorizontalAlignment = Renvaren.Report.Alignment.Near, FontSize = 10, BorderColor = -16777216, SerializedBorderThickness = "1" };
				var style2 = new Renvaren.Report.Style { Name = "header", Foreground = -16777216, SerializedPadding = "2", HorizontalAlignment = Renvaren.Report.Alignment.Near, FontSize = 10, BorderColor = -16777216, SerializedBorderThickness = "1", SerializedBackground = "#FFCCCCCC", FontName = "LiberationSans-Bold" };

				var pageBody = new Body
				{
					Content = new List<IContentObject> { repeater },
					PageMargin = new Thickness("10"),
				};
				
				m_report.Body = pageBody;
				m_report.Styles = new List<Renvaren.Report.Style> { style1, style2 };
			}

			// The output folder is created before any generator writes the file.
			Directory.CreateDirectory(Path.GetDirectoryName(OutputFile));
			var provider = new CrmDataProvider(service);
			provider.IsOnline = IsOnline;
			if (IsExportOnly && Format != ReportFormat.Pdf)
			{
				var exp = new ExportGenerator();
				exp.Execute(provider, mainSource.Fetch, OutputFile, Format);
			}
			else
			{
				m_report.DataProvider = provider;
				// Formats other than these four produce no output.
				switch (Format)
				{
					case ReportFormat.Pdf:
						Renvaren.Report.PdfReportGenerator.GenerateReport(m_report, OutputFile);
						break;
					case ReportFormat.Word:
						Renvaren.Report.WordReportGenerator.GenerateReport(m_report, OutputFile);
						break;
					case ReportFormat.Excel:
						Renvaren.Report.ExcelReportGenerator.GenerateReport(m_report, OutputFile);
						break;
					case ReportFormat.Html:
						Renvaren.Report.HtmlReportGenerator.GenerateReport(m_report, OutputFile);
						break;
				}
			}
		}
	}
}
