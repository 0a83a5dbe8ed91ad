using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using MobileCrm.Data.Synchronization;
using MobileCrm.Data.WebService;

namespace MobileCrm.Data
{
	/// <summary>
	/// Turns sync logs (as written by SyncStatus.WriteLog: a "Date:" header and a &lt;Summary&gt; block per
	/// sync) into CSV, one row per sync: the Summary's attributes as performance stats and the counts of
	/// its errors, exceptions, warnings and conflicts as problems summary. Returns null if no log is found.
	/// </summary>
	internal static class SyncStats
	{
		public static string ExtractCsvFromSyncLogs(string path, bool includeLegend)
		{
			return ExtractCsv(File.ReadAllText(path), includeLegend);
		}

		/// <summary>
		/// Reads the sync logs that Auditing sent to the server (mobile audit records of "synchronization_finish")
		/// for the last days, from the given device only unless deviceId is null.
		/// </summary>
		public static string ExtractCsvFromServerLogs(bool includeLegend, int days, string deviceId)
		{
			var fetch = new StringBuilder("<fetch><entity name='renvaren_mobileaudit'><attribute name='renvaren_description'/>")
				.Append("<order attribute='renvaren_loggedon'/><filter>")
				.Append("<condition attribute='renvaren_entityname' operator='eq' value='synchronization_finish'/>")
				.Append("<condition attribute='renvaren_loggedon' operator='last-x-days' value='").Append(days).Append("'/>");
			if (deviceId != null)
				fetch.Append("<condition attribute='renvaren_deviceid' operator='eq' value='").Append(SyncLogParser.EscapeXmlString(deviceId, true)).Append("'/>");
			fetch.Append("</filter></entity></fetch>");

			var logs = new StringBuilder();
			using (var svc = CrmServiceFactory.Connect(Configuration.Instance.Settings, (user, pass) => { }))
			{
				foreach (var e in svc.ExecuteFetch(fetch.ToString(), new FetchRequestParams()))
				{
					object log;
					if (e.TryGetValue("renvaren_description", out log) && log != null)
						logs.AppendLine(log.ToString());
				}
			}
			return ExtractCsv(logs.ToString(), includeLegend);
		}

		static string ExtractCsv(string text, bool includeLegend)
		{
			var columns = new List<string>();
			var rows = new List<Dictionary<string, string>>();
			int pos = 0, start;
			while ((start = text.IndexOf("<Summary>", pos, StringComparison.Ordinal)) >= 0)
			{
				int end = text.IndexOf("</Summary>", start, StringComparison.Ordinal);
				if (end < 0)
					break;
				end += "</Summary>".Length;
				var row = new Dictionary<string, string>();
				// The sync's date is on the last "Date:" header line before its summary.
				int date = start > pos ? text.LastIndexOf("Date:", start - 1, start - pos, StringComparison.Ordinal) : -1;
				if (date >= 0)
				{
					int eol = text.IndexOf('\n', date);
					Add(columns, row, "Date", text.Substring(date + 5, eol - date - 5).Trim());
				}
				var doc = new XmlDocument { XmlResolver = null };
				try
				{
					doc.LoadXml(text.Substring(start, end - start));
					foreach (var node in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
					{
						foreach (XmlAttribute a in node.Attributes)
							Add(columns, row, node.Name + "." + a.Name, TrimMs(a.Value));
					}
					Add(columns, row, "Errors", doc.GetElementsByTagName("Error").Count.ToString());
					Add(columns, row, "Exceptions", doc.GetElementsByTagName("Exception").Count.ToString());
					Add(columns, row, "Warnings", doc.GetElementsByTagName("Warning").Count.ToString());
					Add(columns, row, "Conflicts", doc.GetElementsByTagName("Conflict").Count.ToString());
					var fatal = doc.GetElementsByTagName("FatalError");
					Add(columns, row, "FatalError", fatal.Count > 0 ? fatal[0].InnerText.Trim() : "");
				}
				catch (XmlException ex)
				{
					Add(columns, row, "FatalError", "Invalid log: " + ex.Message);
				}
				rows.Add(row);
				pos = end;
			}
			if (rows.Count == 0)
				return null;

			var sb = new StringBuilder();
			if (includeLegend)
				sb.AppendLine("# One row per sync. Element.Attribute columns come from the log's <Summary>; times are in ms.")
				  .AppendLine("# Errors, Exceptions, Warnings and Conflicts count the problems the sync logged; FatalError is the error that ended it.");
			sb.AppendLine(string.Join(",", columns.Select(Quote)));
			foreach (var row in rows)
				sb.AppendLine(string.Join(",", columns.Select(c => { string v; return Quote(row.TryGetValue(c, out v) ? v : ""); })));
			return sb.ToString();
		}

		static void Add(List<string> columns, Dictionary<string, string> row, string name, string value)
		{
			if (!columns.Contains(name))
				columns.Add(name);
			row[name] = value;
		}

		// Times are written as e.g. '120ms'; the CSV keeps the number.
		static string TrimMs(string value)
		{
			return value.Length > 2 && value.EndsWith("ms") && char.IsDigit(value[value.Length - 3]) ? value.Substring(0, value.Length - 2) : value;
		}

		static string Quote(string value)
		{
			return value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
		}
	}
}
