using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Renvaren.Report;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;

namespace MobileCrm.UI.Report
{
	/// <summary>
	/// Exports the records of a fetch as a plain table: one column per fetched attribute with its
	/// label in the first row. Text is written as CSV; the other formats go through the report
	/// generator of that format with a generated table report.
	/// </summary>
	public class ExportGenerator
	{
		/// <summary>
		/// Localized label of a property; a given entity label is put in front of it.
		/// </summary>
		public static string GetPropertyLabel(MetaProperty property, string entityLabel)
		{
			string label = Localization.Get(property.Entity.Name, property.Name);
			return string.IsNullOrEmpty(entityLabel) ? label : entityLabel + " - " + label;
		}

		public void Execute(CrmDataProvider provider, string fetch, string outputFile, ReportFormat format)
		{
			var columns = new List<KeyValuePair<string, string>>();
			foreach (var a in new DynamicRepository(Fetch.Deserialize(fetch), null, false).Properties)
				columns.Add(new KeyValuePair<string, string>(a.FullName, GetPropertyLabel(a.MetaProperty, null)));

			if (format == ReportFormat.Text)
			{
				// The separator follows the culture, as the CSV import expects it: ';' where ',' is the decimal separator.
				string separator = CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalSeparator == "," ? ";" : ",";
				using (var writer = new StreamWriter(outputFile, false, Encoding.UTF8))
				{
					writer.WriteLine(string.Join(separator, columns.Select(c => Quote(c.Value, separator))));
					foreach (var context in provider.ExecuteFetch(fetch, "a"))
					{
						writer.WriteLine(string.Join(separator, columns.Select(c =>
						{
							object raw;
							return Quote(Convert.ToString(context.GetValue(c.Key, true, null, out raw)), separator);
						})));
					}
				}
				return;
			}

			var header = new Grid { SerializedRows = "*", SerializedColumns = string.Join(";", columns.Select(c => "*")) };
			var body = new Grid { SerializedRows = "*", SerializedColumns = header.SerializedColumns };
			for (int i = 0; i < columns.Count; i++)
			{
				header.Cells.Add(new TextBlock { Binding = Binding.Constant, Content = columns[i].Value, Column = i, StyleName = "header" });
				body.Cells.Add(new TextBlock { Binding = Binding.Value, Content = "a." + columns[i].Key, Column = i, StyleName = "text" });
			}
			var report = new Renvaren.Report.Report
			{
				DataProvider = provider,
				Styles = new List<Style>
				{
					new Style { Name = "text", Foreground = -16777216, SerializedPadding = "2", FontSize = 10, BorderColor = -16777216, SerializedBorderThickness = "1" },
					new Style { Name = "header", Foreground = -16777216, SerializedPadding = "2", FontSize = 10, BorderColor = -16777216, SerializedBorderThickness = "1", SerializedBackground = "#FFCCCCCC", FontWeight = FontWeight.Bold },
				},
				Body = new Body
				{
					PageMargin = new Thickness("10"),
					Content = new List<IContentObject> { new Repeater { Fetch = fetch, Alias = "a", Header = header, Body = new List<IContentObject> { body } } },
				},
			};
			switch (format)
			{
				case ReportFormat.Html:
					HtmlReportGenerator.GenerateReport(report, outputFile);
					break;
				case ReportFormat.Word:
					WordReportGenerator.GenerateReport(report, outputFile);
					break;
				case ReportFormat.Excel:
					ExcelReportGenerator.GenerateReport(report, outputFile);
					break;
				default:
					PdfReportGenerator.GenerateReport(report, outputFile);
					break;
			}
		}

		static string Quote(string value, string separator)
		{
			if (value == null)
				return string.Empty;
			if (value.Contains(separator) || value.Contains("\"") || value.Contains("\n") || value.Contains("\r"))
				return "\"" + value.Replace("\"", "\"\"") + "\"";
			return value;
		}
	}
}
