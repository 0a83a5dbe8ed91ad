/*
 * Turns raw sync log text into a compact XML-like diagnostic report with an analysis section. The
 * constructor cuts the error log into advanced-setup text, exceptions, errors, warnings and
 * conflicts, and passes a separate details log to SyncDetails. SyncDetails runs that string
 * through one nested part parser after another. Each parser cuts its own marker out of the shared
 * string, so parsers that run later never see it. Each part keeps integers and flags read with
 * ReadInt and writes itself back in ToString as single-quoted attributes. AsString emits the parts
 * in a fixed order, then appends tips and warnings whose thresholds live in the parts.
 */
using Renvaren.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml;

namespace MobileCrm.Data.Synchronization
{
	public class SyncLogParser
	{
		/// <summary>
		/// Source of the tip and of the foreground flag used by Analyze; the constructor
		/// dereferences it, so it must not be null.
		/// </summary>
		Summary m_summary;
		CustomizationInfo m_customizationInfo;
		SyncDetails m_syncDetails;
		/// <summary>
		/// Whole advanced-setup block, tags included, or null when the log has none; AsString
		/// copies it out unchanged.
		/// </summary>
		string AdvancedSetup;
		/// <summary>
		/// Fatal error text written as a FatalError element when not null; it is escaped on output,
		/// not on input.
		/// </summary>
		internal string m_syncError;

		/// <summary>
		/// Counts of conflict lines that were resolved automatically; such lines are removed from
		/// Conflicts, so only unresolved ones stay listed.
		/// </summary>
		int ConflictsResolvedAsDeviceWins;
		int ConflictsResolvedAsServerWins;

		#region Helpers
		/// <summary>
		/// Finds the first start_tag and the first end_tag after it, removes that span from str and
		/// returns it with both tags kept. Example: str "a&lt;X&gt;b&lt;/X&gt;c" with tags
		/// "&lt;X&gt;" and "&lt;/X&gt;" returns "&lt;X&gt;b&lt;/X&gt;" and leaves "ac". Returns
		/// null and leaves str unchanged when either tag is missing.
		/// </summary>
		static string ExtractNodeWithTags(ref string str, string start_tag, string end_tag)
		{
			int start = str.IndexOf(start_tag);
			if (start < 0)
				return null;
			int end = str.IndexOf(end_tag, start + start_tag.Length);
			if (end < 0)
				return null;
			end += end_tag.Length;
			string node = str.Substring(start, end - start);
			str = str.Remove(start, end - start);
			return node;
		}

		/// <summary>
		/// Like ExtractNodeWithTags, but returns only the trimmed text between the tags while still
		/// removing the tags too. Example: "a&lt;X&gt; b &lt;/X&gt;c" returns "b" and leaves "ac".
		/// Because the matched text is removed, calling it again returns the next occurrence, and
		/// later searches on the same string skip what was already taken.
		/// </summary>
		static string ExtractNode(ref string str, string start_tag, string end_tag)
		{
			int start = str.IndexOf(start_tag);
			if (start < 0)
				return null;
			start += start_tag.Length;
			int end = str.IndexOf(end_tag, start);
			if (end < 0)
				return null;
			string node = str.Substring(start, end - start).Trim();
			int removeFrom = start - start_tag.Length;
			str = str.Remove(removeFrom, end + end_tag.Length - removeFrom);
			return node;
		}

		/// <summary>
		/// Keeps calling ExtractNode until no complete start/end pair is left, adding each inner
		/// text to results in log order. It returns the string with all of them removed, and the
		/// caller must reassign it. A start tag with no end after it stops the loop and stays in
		/// the string.
		/// </summary>
		static string ExtractNodes(string str, string start_tag, string end_tag, List<string> results)
		{
			while (true)
			{
				string node = ExtractNode(ref str, start_tag, end_tag);
				if (node == null)
					break;
				results.Add(node);
			}
			return str;
		}

		/// <summary>
		/// Reads consecutive ASCII digits from ind and advances ind past them. There is no sign
		/// handling: a leading '-' or space yields 0 with ind unchanged. Example: "123x" from 0
		/// returns 123 and leaves ind at 3.
		/// </summary>
		static int ReadInt(string str, ref int ind)
		{
			int value = 0;
			char c;
			while (ind < str.Length && char.IsDigit(c = str[ind]))
			{
				value = value * 10 + (c - '0');
				ind++;
			}
			return value;
		}

		/// <summary>
		/// Reads the digits that follow the first occurrence of prefix. Returns 0 when the prefix
		/// is absent, so absence and a logged zero look the same to callers. Example: "Tim=44 x
		/// 2ms" with "Tim=" returns 44.
		/// </summary>
		static int ReadInt(string str, string prefix)
		{
			int p = str.IndexOf(prefix);
			if (p < 0)
				return 0;
			p += prefix.Length;
			return ReadInt(str, ref p);
		}

		/// <summary>
		/// Parses a call counter of the form label + "5x/1493ms": takes the text up to "ms" (here
		/// "5x/1493"), reads the leading count (5), then the digits after "x/" (1493). The matched
		/// text is cut out of log. Both outputs stay 0 when the label is missing.
		/// </summary>
		static void ReadCallStats(ref string log, string label, out int cnt, out int time)
		{
			cnt = time = 0;
			string s = ExtractNode(ref log, label, "ms");
			if (s != null)
			{
				int p = 0;
				cnt = ReadInt(s, ref p);
				time = ReadInt(s, "x/");
			}
		}

		/// <summary>
		/// Appends " label='val'" with the value unchanged between single quotes; no escaping is
		/// done here.
		/// </summary>
		static void AddAttrib(StringBuilder sb, string label, string val)
		{
			sb.Append(' ').Append(label).Append("='").Append(val).Append('\'');
		}

		static void AddAttrib(StringBuilder sb, string label, int val)
		{
			AddAttrib(sb, label, val.ToString(CultureInfo.InvariantCulture));
		}

		static void AddBoolAttrib(StringBuilder sb, string label, bool val)
		{
			AddAttrib(sb, label, val ? "true" : "false");
		}

		/// <summary>
		/// Like AddAttrib for an int, but appends an "ms" suffix inside the quotes, e.g. "
		/// TotalTim='250ms'".
		/// </summary>
		static void AddTimeAttrib(StringBuilder sb, string label, int ms)
		{
			sb.Append(' ').Append(label).Append("='").Append(ms).Append("ms'");
		}

		/// <summary>
		/// Escapes the XML special characters. '&amp;' is replaced first so the ampersands of the
		/// entities added afterwards are not escaped a second time: "a&lt;b&amp;c" becomes
		/// "a&amp;lt;b&amp;amp;c". Quotes are escaped only in attribute mode, because element text
		/// may contain them as they are. The Contains checks avoid creating a new string when the
		/// character is absent.
		/// </summary>
		internal static string EscapeXmlString(string str, bool asAttributeValue = false)
		{
			if (str.Contains('&'))
				str = str.Replace("&", "&amp;");
			if (str.Contains('<'))
				str = str.Replace("<", "&lt;");
			if (str.Contains('>'))
				str = str.Replace(">", "&gt;");
			if (asAttributeValue)
			{
				if (str.Contains('"'))
					str = str.Replace("\"", "&quot;");
				if (str.Contains('\''))
					str = str.Replace("'", "&apos;");
			}
			return str;
		}

		/// <summary>
		/// Reports whether txt loads as an XML document; null or empty text counts as valid.
		/// LoadXml needs a single root element, so several sibling elements fail just as malformed
		/// markup does.
		/// </summary>
		public static bool VerifyXml(string txt)
		{
			bool ok = true;
			if (!string.IsNullOrEmpty(txt))
			{
				var doc = new XmlDocument();
				// With no resolver, LoadXml does not fetch external DTDs or entities while it
				// checks the text.
				doc.XmlResolver = null;
				try
				{
					doc.LoadXml(txt);
				}
				catch
				{
					ok = false;
				}
			}
			return ok;
		}

		/// <summary>
		/// True only when obj renders exactly as result and that rendering is well-formed XML; the
		/// single '&amp;' evaluates both checks.
		/// </summary>
		static bool Verify(object obj, string result)
		{
			string s = obj.ToString();
			return result == s & VerifyXml(s);
		}
		#endregion

		/// <summary>
		/// Filled by _Create in log order; the Exceptions list is replaced afterwards by a list of
		/// simplified copies.
		/// </summary>
		internal List<string> Exceptions = new List<string>();
		internal List<string> Errors = new List<string>();
		internal List<string> Warnings = new List<string>();
		internal List<string> Conflicts = new List<string>();

		/// <summary>
		/// summary must be non-null because its foreground flag is read at once; a null details log
		/// in _Create means no SyncDetails and, later, no Analysis section.
		/// </summary>
		internal SyncLogParser(string errLog, string details, Summary summary, string syncError)
		{
			m_summary = summary;
			m_syncError = syncError;
			_Create(errLog, details, summary.IsForegoundSync);
		}

		/// <summary>
		/// The order of the extractions matters: each ExtractNodes call removes its matches from
		/// errLog, so later searches run on what is left. CustomizationInfo receives the full log
		/// first, because it needs the license and customization lines before anything is cut.
		/// </summary>
		void _Create(string errLog, string details, bool isFgSync = true)
		{
			// CustomizationInfo only cuts its own local copy, so errLog is unchanged after this
			// call.
			m_customizationInfo = new CustomizationInfo(errLog);
			if (details != null)
				m_syncDetails = new SyncDetails(details, isFgSync);

			// Removed before the exceptions and errors are scanned, so any tags inside the
			// advanced-setup block are not picked up as separate entries.
			AdvancedSetup = ExtractNodeWithTags(ref errLog, "<AdvancedSetup>", "</AdvancedSetup>");

			errLog = ExtractNodes(errLog, "<EXCEPTION>", "</EXCEPTION>", Exceptions);
			if (Exceptions.Count > 0)
			{
				var list = new List<string>();
				foreach (var ex in Exceptions)
					list.Add(SimplifyExceptionString(ex));
				Exceptions = list;
			}

			errLog = ExtractNodes(errLog, "<ERROR>", "</ERROR>", Errors);
			// Warnings and conflicts are line based and end at "\n"; a final "WARN:" or
			// "Conflict:" with no newline after it stops the loop and is not collected.
			errLog = ExtractNodes(errLog, "WARN:", "\n", Warnings);
			errLog = ExtractNodes(errLog, "Conflict:", "\n", Conflicts);
			// The loop runs backwards so RemoveAt does not shift entries that are still to be
			// checked; the unresolved conflicts keep their original order.
			for (int i = Conflicts.Count; --i >= 0;)
			{
				var cf = Conflicts[i];
				if (cf.Contains(" -> DeviceEntityWins"))
				{
					ConflictsResolvedAsDeviceWins++;
					Conflicts.RemoveAt(i);
				}
				else if (cf.Contains(" -> ServerEntityWins"))
				{
					ConflictsResolvedAsServerWins++;
					Conflicts.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Shortens an exception text for the report. A &lt;soap&gt; block is cut out. If the text
		/// contains stack-frame lines starting with "   at ", those lines are dropped, but only
		/// from the second line onward. Once either step has changed the text, it is trimmed.
		/// </summary>
		static string SimplifyExceptionString(string exceptionStr)
		{
			string s = exceptionStr;
			bool swashbuckled = false;
			// swashbuckled becomes true as soon as any part of the text was removed; it decides
			// later whether the lines are rejoined and trimmed.
			swashbuckled = ExtractNode(ref s, "<soap>", "</soap>") != null;

			const string at = "   at ";
			if (s.Contains(at))
			{
				// Splitting on both '\r' and '\n' with RemoveEmptyEntries also drops blank lines;
				// the kept lines are rejoined with AppendLine, so the line endings come out as
				// Environment.NewLine.
				var lines = s.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).ToList();
				// Stops before index 0, so the first line (the exception message) is kept even if
				// it starts with the frame prefix. Example: "Ex: boom", "   at A()", "   at B()"
				// leaves only "Ex: boom".
				for (int i = lines.Count - 1; i > 0; i--)
				{
					if (lines[i].StartsWith(at))
					{
						lines.RemoveAt(i);
						swashbuckled = true;
					}
				}

				// When the text had frame prefixes but no frame line was removed and no soap block
				// was found, s stays exactly as it came in.
				if (swashbuckled)
				{
					var sb = new StringBuilder();
					// Joins all lines but the last with line breaks and appends the last one
					// without a break, so no trailing newline is added.
					for (int i = 0; i < lines.Count - 1; i++)
						sb.AppendLine(lines[i]);
					if (lines.Count > 0)
						sb.Append(lines[lines.Count - 1]);
					s = sb.ToString();

					// The inner-exception marker is a line of its own that does not start with "
					// at ", so it is removed here by text.
					s = s.Replace("   --- End of inner exception stack trace ---", "");
				}
			}
			if (swashbuckled)
				s = s.Trim();
			return s;
		}

		/// <summary>
		/// Writes the report sections in a fixed order: advanced setup, errors, warnings,
		/// conflicts, details, fatal error, analysis. incompleteEntities is only passed on to
		/// Analyze.
		/// </summary>
		internal void AsString(System.Text.StringBuilder sb, List<string> incompleteEntities = null)
		{
			if (AdvancedSetup != null)
				sb.AppendLine(AdvancedSetup);

			int cntErrors = Exceptions.Count + Errors.Count;
			// A wrapper element is written only for two or more entries. A single exception or
			// error is written as a bare element, and none at all writes nothing.
			if (cntErrors > 1)
				sb.AppendLine("<Errors>");
			foreach (var s in Exceptions)
				sb.Append("<Exception>").AppendLine(EscapeXmlString(s)).AppendLine("</Exception>");
			foreach (var s in Errors)
				sb.Append("<Error>").AppendLine(EscapeXmlString(s)).AppendLine("</Error>");
			if (cntErrors > 1)
				sb.AppendLine("</Errors>");

			if (Warnings.Count > 1)
				sb.AppendLine("<Warnings>");
			foreach (var s in Warnings)
				sb.Append("<Warning>").AppendLine(EscapeXmlString(s)).AppendLine("</Warning>");
			if (Warnings.Count > 1)
				sb.AppendLine("</Warnings>");

			// The Conflicts element appears when anything was resolved or is left unresolved. With
			// only resolved counts it becomes a self-closing element holding the two attributes.
			if (ConflictsResolvedAsDeviceWins > 0 || ConflictsResolvedAsServerWins > 0 || Conflicts.Count > 0)
			{
				sb.Append("<Conflicts");
				AddAttrib(sb, "ResolvedAsDeviceWins", ConflictsResolvedAsDeviceWins);
				AddAttrib(sb, "ResolvedAsServerWins", ConflictsResolvedAsServerWins);
				if (Conflicts.Count > 0)
				{
					sb.AppendLine(">");
					foreach (var s in Conflicts)
						sb.Append("<Conflict>").Append(EscapeXmlString(s)).AppendLine("</Conflict>");
					sb.AppendLine("</Conflicts>");
				}
				else
					sb.AppendLine(" />");
			}

			if (m_syncDetails != null)
				sb.AppendLine(m_syncDetails.AsString(m_customizationInfo));

			if (m_syncError != null)
				sb.Append("<FatalError>").Append(EscapeXmlString(m_syncError)).AppendLine("</FatalError>");

			// Analysis is appended last and only when Analyze produced some text.
			string analysis = Analyze(incompleteEntities);
			if (analysis != null)
				sb.AppendLine("<Analysis>").Append(analysis).AppendLine("</Analysis>");
		}

		/// <summary>
		/// Builds the Analysis text from the summary tip, the customization warning, the detail
		/// checks and the incomplete-entity list, each on its own line. It returns null when
		/// nothing applies.
		/// </summary>
		string Analyze(List<string> incompleteEntities)
		{
			// SyncDetails always builds m_downloadDetails, so this returns null whenever no
			// details log was given.
			if (m_syncDetails == null || m_syncDetails.m_downloadDetails == null)
				return null;

			var sb = new StringBuilder();

			if (m_summary != null)
			{
				string tip = m_summary.Tip;
				if (tip != null)
					sb.AppendLine(tip);
			}

			if (m_customizationInfo != null && m_summary != null)
			{
				// GetWarning takes a background flag, so the stored foreground flag is negated
				// here.
				string cw = m_customizationInfo.GetWarning(!m_summary.IsForegoundSync);
				if (cw != null)
					sb.AppendLine(cw);
			}

			bool maxObjectsExceeded = false;

			// Case-sensitive text match; a warning that mentions "activityparty." does not count,
			// so an exceeded object limit on that entity alone does not switch the cleanup warning
			// to the incomplete-data form.
			foreach (var s in Warnings)
				if (s.Contains("max # of objects received") && !s.Contains("activityparty."))
				{
					maxObjectsExceeded = true;
					break;
				}

			// The shared StringBuilder receives performance text, tips and warnings directly from
			// SyncDetails and its parts.
			m_syncDetails.Analyze(sb, maxObjectsExceeded);

			// A non-null list, even an empty one, still writes the Warn013 element; the entity
			// names are separated by spaces.
			if (incompleteEntities != null)
			{
				sb.Append("<Warn013>Incomplete entities (MaxSyncCountExceeded): ");
				foreach (var s in incompleteEntities)
					sb.Append(' ').Append(s);
				sb.AppendLine("</Warn013>");
			}

			if (sb.Length > 0)
				return sb.ToString();
			return null;
		}

		#region Parts

		#region CustomizationInfo
		/// <summary>
		/// Reads the license and customization-download outcome from the full error log; used both
		/// as a report element and for the customization warning in Analyze.
		/// </summary>
		class CustomizationInfo
		{
			public enum LicenseStatus
			{
				Unknown,
				Valid,
				TrialExpired,
				Free,
				Licensed,
				Error,
			}

			/// <summary>
			/// Unknown stays when none of the status texts is found in the log.
			/// </summary>
			public enum CustomizationStatus
			{
				Unknown,
				NotFound,
				NotModified,
				Error,
				Unsupported,
				DownloadFailed,
				NewCustomization,
			}

			public LicenseStatus License;
			public string LicenseError;
			public CustomizationStatus Status;
			public int SizeWWW, SizeImages;
			public int DownloadTimeImages, DownloadTimeWWW, UnpackTime, TotalDownloadTime;

			/// <summary>
			/// NotFound warns only in a foreground sync; Error and DownloadFailed warn in both
			/// modes; every other status returns null.
			/// </summary>
			public string GetWarning(bool isBkSync)
			{
				if (Status == CustomizationStatus.NotFound && !isBkSync)
					return "<Warn001>DEMO customization used</Warn001>";
				if (Status == CustomizationStatus.Error || Status == CustomizationStatus.DownloadFailed)
					return "<Warn002>Old customization used</Warn002>";
				return null;
			}

			/// <summary>
			/// The license and status checks are case-sensitive Contains calls evaluated in a fixed
			/// order, and the first match wins.
			/// </summary>
			public CustomizationInfo(string log)
			{
				string s = log;

				if (s.Contains("License: Valid"))
					License = LicenseStatus.Valid;
				else if (s.Contains("License: Licensed"))
					License = LicenseStatus.Licensed;
				else if (s.Contains("License: TrialExpired"))
					License = LicenseStatus.TrialExpired;
				else if (s.Contains("License: Free"))
					License = LicenseStatus.Free;

				// The upper-case "LICENSE: " line overrides any status found above and keeps the
				// rest of that line as the error text.
				if (s.Contains("LICENSE: "))
				{
					License = LicenseStatus.Error;
					LicenseError = ExtractNode(ref s, "LICENSE: ", "\n");
				}

				// Only one status is kept; when several texts appear, the earliest test in this
				// chain decides.
				if (s.Contains("Customization NOT FOUND"))
					Status = CustomizationStatus.NotFound;
				else if (s.Contains("Customization NOT MODIFIED"))
					Status = CustomizationStatus.NotModified;
				else if (s.Contains("Customization ERROR"))
					Status = CustomizationStatus.Error;
				else if (s.Contains("UNSUPPORTED CUSTOMIZATION VERSION"))
					Status = CustomizationStatus.Unsupported;
				else if (s.Contains("Customization download failed"))
					Status = CustomizationStatus.DownloadFailed;
				else if (s.Contains("New Customization"))
					Status = CustomizationStatus.NewCustomization;
				//GetCustomization Tim=44 x 2ms; Unpack=88ms; WWW Size=100248 x 13ms | Img Size=51112 x 31ms|31ms
				TotalDownloadTime = ReadInt(s, "<GetCustomization Tim=");
				UnpackTime = ReadInt(s, "CustomizationUnpack=");

				// Each sub-element is cut out of the local copy and its Size= and Download= digits
				// are read; when the element is missing, the fields stay 0.
				string ss = ExtractNode(ref s, "<CustomizationWWW ", "/>");
				if (ss != null)
				{
					SizeWWW = ReadInt(ss, "Size=");
					DownloadTimeWWW = ReadInt(ss, "Download=");
				}
				ss = ExtractNode(ref s, "<CustomizationImages ", "/>");
				if (ss != null)
				{
					SizeImages = ReadInt(ss, "Size=");
					DownloadTimeImages = ReadInt(ss, "Download=");
				}
			}

			/// <summary>
			/// Returns null when no attribute was added, so callers can leave the element out
			/// entirely.
			/// </summary>
			public override string ToString()
			{
				var sb = new StringBuilder("<DownloadCustomization");
				// l is the length of the bare tag name; an unchanged length at the end means
				// nothing was worth reporting.
				int l = sb.Length;

				if (Status != CustomizationStatus.Unknown)
					AddAttrib(sb, "Status", Status.ToString());
				if (LicenseError != null)
					AddAttrib(sb, "LicenseError", LicenseError);
				else if (License != LicenseStatus.Unknown)
					AddAttrib(sb, "License", License.ToString());

				if (SizeWWW != 0)
					AddAttrib(sb, "WWWsize", SizeWWW);
				if (DownloadTimeWWW != 0)
					AddTimeAttrib(sb, "WWWdownloadTime", DownloadTimeWWW);

				if (SizeImages != 0)
					AddAttrib(sb, "ImagesSize", SizeImages);
				if (DownloadTimeImages != 0)
					AddTimeAttrib(sb, "ImagesDownloadTime", DownloadTimeImages);

				if (UnpackTime != 0)
					AddTimeAttrib(sb, "UnpackTime", UnpackTime);
				if (TotalDownloadTime != 0)
					AddTimeAttrib(sb, "TotalDownloadTime", TotalDownloadTime);

				// The project attribute is looked up only for a newly downloaded customization and
				// is skipped when the lookup gives null or empty text.
				if (Status == CustomizationStatus.NewCustomization)
				{
					var projectInfo = Customization.Service.GetProjectInfo(null);
					if (!string.IsNullOrEmpty(projectInfo))
						AddAttrib(sb, "Project", projectInfo);
				}

				if (sb.Length == l)
					return null;

				sb.Append(" />");
				return sb.ToString();
			}
		}
		#endregion

		#region Summary
		/// <summary>
		/// Sync settings and outcome counts, built either from live settings or from a text form,
		/// and written as a Settings element and a Results element.
		/// </summary>
		internal class Summary
		{
			public bool IsForegoundSync;
			public int Server;
			public string CrmWebServiceVersion;
			public int NumThreads;
			public int MaxExecMultiple;
			public bool NOLOCK;
			public int Sent;
			public int Recv;
			public bool IsManual;
			public SyncResult Result;

			/// <summary>
			/// Builds CrmWebServiceVersion as a short label from the service version number, the
			/// auth type and optional markers; unknown versions give "?".
			/// </summary>
			public Summary(LoginInfo settings, int cntThreads, bool isBkSync, int cntSent, int cntRecv, SyncResult r, bool isManual)
			{
				IsForegoundSync = !isBkSync;
				Server = settings.ServerVersion;
				IsManual = isManual;
				string vers;
				// Version 5 appends "/HomeRealm" and "/ADFSUser" only when those settings are
				// non-empty, so the label shows which sign-in options were set.
				switch (settings.CrmWebServiceVersion)
				{
					case 4:
						vers = "Crm4/" + settings.Crm2011AuthType;
						break;
					case 5:
						vers = "Crm2011." + settings.CrmWebServiceMinorVersion + "/" + settings.Crm2011AuthType;
						if (!string.IsNullOrEmpty(settings.HomeRealm))
							vers += "/HomeRealm";
						if (!string.IsNullOrEmpty(settings.ADFSUsername))
							vers += "/ADFSUser";
						break;
					case 1000:
						vers = settings.IsConnectedToSalesforce ? "Salesforce" : "Xrm";
						break;
					default:
						vers = "?";
						break;
				}

				CrmWebServiceVersion = vers;
				// When the connection failed, threads, batch size, NOLOCK and the counts keep
				// their default values, so the report does not show values from a sync that never
				// connected.
				if ((r & SyncResult.ConnectFailed) == 0)
				{
					NumThreads = cntThreads;
					MaxExecMultiple = SyncEngineSetup.MaxExecuteMultiple;
					NOLOCK = settings.SyncNoLock;
					Sent = cntSent;
					Recv = cntRecv;
				}
				Result = r;
			}

			/// <summary>
			/// Suggests a larger upload batch only at the exact batch size of 100 and at least 300
			/// records sent (three full batches).
			/// </summary>
			public string Tip
			{
				get
				{
					if (Sent >= MaxExecMultiple * 3 && MaxExecMultiple == 100)
						return "<Tip001>Woodford: Consider increase of '#Records / UploadRequest' to speed up the Upload.</Tip001>";
					return null;
				}
			}

			/// <summary>
			/// Parses the text form; the digits must follow "Server:" and "Threads:" directly,
			/// because ReadInt stops at a space.
			/// </summary>
			public Summary(string str)
			{
				IsForegoundSync = str.Contains("Foreground");
				// The 7 skips the length of "Server:"; p then marks where the version text starts.
				int p = str.IndexOf("Server:");
				if (p >= 0)
				{
					p += 7;
					Server = ReadInt(str, ref p);
				}

				// The version label is the trimmed text between the server number and "Threads:";
				// 8 is the length of "Threads:".
				int endS = str.IndexOf("Threads:");
				if (endS >= 0)
				{
					CrmWebServiceVersion = str.Substring(p, endS - p).Trim();
					endS += 8;
					NumThreads = ReadInt(str, ref endS);
				}

				// A missing or zero value falls back to the configured batch size, so Tip compares
				// against a real setting.
				MaxExecMultiple = ReadInt(str, "MaxExecMultiple:");
				if (MaxExecMultiple == 0)
					MaxExecMultiple = Configuration.Instance.Settings.MaxExecuteMultiple;
				NOLOCK = str.Contains("NOLOCK");

				Sent = ReadInt(str, "Sent=");
				Recv = ReadInt(str, "Recv=");
				// The text between "Result=" and "/>" is parsed as SyncResult names, ignoring
				// case; when it is missing, Result keeps its default.
				string txt = ExtractNode(ref str, "Result=", "/>");
				if (txt != null)
					Result = (SyncResult)Enum.Parse(typeof(SyncResult), txt, true);
			}

			/// <summary>
			/// Writes the Settings element on one line and the Results element on the next, with no
			/// trailing newline.
			/// </summary>
			public override string ToString()
			{
				// The ConnectFailed flag is masked out of the printed result.
				string sResult = (Result & ~SyncResult.ConnectFailed).ToString();

				var sb = new StringBuilder();
				sb.Append("<Settings App='").Append(Configuration.Instance.ApplicationVersion)
					.Append("' Server='").Append(CrmWebServiceVersion).Append('\'');
				AddAttrib(sb, "UserMode", Configuration.Instance.Settings.UserMode.ToString());
				AddAttrib(sb, "Threads", NumThreads);
				AddAttrib(sb, "MaxExecMultiple", MaxExecMultiple);
				if (NOLOCK)
					sb.Append(" NOLOCK='true'");
				AddBoolAttrib(sb, "Foreground", IsForegoundSync);
				AddAttrib(sb, "Launch", IsManual ? "Manual" : "Auto");

				sb.AppendLine("/>");

				sb.Append("<Results");
				AddAttrib(sb, "Sent", Sent);
				AddAttrib(sb, "Recv", Recv);
				AddAttrib(sb, "Result", sResult);
				sb.Append("/>");
				return sb.ToString();
			}
		}
		#endregion

		#region Attachments
		/// <summary>
		/// Attachment download statistics taken from the &lt;Attachments ... /&gt; block; the async
		/// variant carries error text instead of the empty-note counters.
		/// </summary>
		class Attachments
		{
			public int Recv;
			public int Failed;
			public int Skipped;
			public int Waiting;
			public int Cleaned;
			public int CleanedTime;
			public int TotalTim;
			public int DequeueEmptyNotesTime;
			public int DequeueEmptyNotesCount;
			public bool DequeueEmptyNotesFailed;
			public bool Aborted;
			public string Error;

			bool m_isAsync;
			bool m_isFgSync;

			/// <summary>
			/// Time spent on empty-note handling and cleanup is subtracted first. Example: TotalTim
			/// 8000, dequeue 1000, cleanup 1500 leaves 5500 ms, which is above 5000 and gives the
			/// tip for a foreground, non-async run.
			/// </summary>
			public string Tip
			{
				get
				{
					if (m_isFgSync && !m_isAsync && TotalTim - DequeueEmptyNotesTime - CleanedTime > 5000)
						return "<Tip003>Consider using 'Background File Sync' (Woodford); the user won't wait for attachments download.</Tip003>";
					return null;
				}
			}

			/// <summary>
			/// Order matters: the async error text and the dequeue counter are cut out of str
			/// before the generic counters are read, so their digits cannot be picked up as Recv or
			/// TotalTim.
			/// </summary>
			public Attachments(string str, bool isFgSync = true)
			{
				m_isFgSync = isFgSync;
				// Error is the text between the first '>' and the closing tag, so it stays null
				// when that closing tag is missing.
				if (str.Contains("<AsyncAttachments"))
				{
					m_isAsync = true;
					Error = ExtractNode(ref str, ">", "</AsyncAttachments>");
				}

				if (!m_isAsync)
				{
					// From the format "163x/103ms": the text up to "ms" is "163x/103", the count
					// is 163 and the time after '/' is 103.
					string dequeueEmptyNotes = ExtractNode(ref str, "DequeueEmptyNotes=", "ms");
					if (dequeueEmptyNotes != null)
					{
						//163x/103ms
						int q = 0;
						DequeueEmptyNotesCount = ReadInt(dequeueEmptyNotes, ref q);
						DequeueEmptyNotesTime = ReadInt(dequeueEmptyNotes, "/");
					}
					DequeueEmptyNotesFailed = str.Contains("<DequeueEmptyNotesError>");
				}

				// Each counter comes from the first match of its key in what is left of str; a
				// missing key gives 0.
				Recv = ReadInt(str, "Recv=");
				Failed = ReadInt(str, "Failed=");
				Skipped = ReadInt(str, "Skipped=");
				Waiting = ReadInt(str, "Waiting=");
				Cleaned = ReadInt(str, "Cleaned=");
				// The cleanup time is read from the digits after the first '|' left in the string.
				CleanedTime = ReadInt(str, "|");
				TotalTim = ReadInt(str, "TotalTim=");
				Aborted = str.Contains("Aborted");
			}

			/// <summary>
			/// Writes the element under the same name it was parsed from. Error text becomes
			/// element content with a matching closing tag; without an error the element closes
			/// itself.
			/// </summary>
			public override string ToString()
			{
				const string labelNotAsync = "Attachments";
				string label = m_isAsync ? "AsyncAttachments" : labelNotAsync;
				var sb = new StringBuilder();
				sb.Append('<').Append(label);
				// Empty-note handling is written only when something was dequeued or it took more
				// than 100 ms.
				if (DequeueEmptyNotesCount > 0 || DequeueEmptyNotesTime > 100)
					AddAttrib(sb, "DequeueEmptyNotes", DequeueEmptyNotesCount + ";" + DequeueEmptyNotesTime + "ms");
				AddAttrib(sb, "Recv", Recv);
				if (Failed > 0)
					AddAttrib(sb, "Failed", Failed);
				if (Skipped > 0)
					AddAttrib(sb, "Skipped", Skipped);
				if (Waiting > 0)
					AddAttrib(sb, "Waiting", Waiting);
				// Written as Cleaned='N|Tms', or just Cleaned='N' when no time was logged.
				if (Cleaned > 0 || CleanedTime > 0)
				{
					sb.Append(" Cleaned='").Append(Cleaned);
					if (CleanedTime > 0)
						sb.Append('|').Append(CleanedTime).Append("ms");
					sb.Append('\'');
				}
				AddTimeAttrib(sb, "TotalTim", TotalTim);
				if (Aborted)
					AddBoolAttrib(sb, "Aborted", Aborted);

				//empty tags <AsyncAttachments/> are not serialized properly
				if (Error != null)
				{
					string escapedErr = EscapeXmlString(Error);
					sb.Append('>').Append(escapedErr).Append("</").Append(label).Append('>');
				}
				else
					sb.Append(" />");

				return sb.ToString();
			}
		}
		#endregion

		#region UploadSync
		/// <summary>
		/// Upload statistics. All &lt;UploadSync&gt; blocks in the details log are summed into one
		/// object, and the sleep time is added from outside those blocks.
		/// </summary>
		class UploadSync
		{
			public int EntitysTime;
			public int ManyTime;
			public int Pass2Time;
			public int SharePointTime;
			public int FilesTime;
			public int Sent;
			public int SvrCalls;
			public int TotalTime;
			public int SleepTime;
			public bool AllChangesUploaded;
			public bool SharePointUploadFailed;
			public bool FileUploadFailed;

			/// <summary>
			/// Private, so instances come only from Create, which first checks that at least one
			/// block exists.
			/// </summary>
			private UploadSync(string str)
			{
				Add(str);
			}

			/// <summary>
			/// Adds one block's values to the running totals; the failure flags, once set, stay set
			/// for later blocks.
			/// </summary>
			private void Add(string str)
			{
				EntitysTime += ReadInt(str, "Entitys=");
				ManyTime += ReadInt(str, "Many=");
				Pass2Time += ReadInt(str, "Pass2=");
				SharePointTime += ReadInt(str, "SharePoint=");
				FilesTime += ReadInt(str, "Files=");
				Sent += ReadInt(str, "Sent=");
				SvrCalls += ReadInt(str, "SvrCalls=");
				TotalTime += ReadInt(str, "TotalTim=");
				if (str.Contains("SharePointUploadFailed"))
					SharePointUploadFailed = true;
				if (str.Contains("FileUploadFailed"))
					FileUploadFailed = true;
			}

			/// <summary>
			/// Cuts every UploadSync block out of details in turn. Example: two blocks with Sent=10
			/// and Sent=5 give Sent 15. Returns null when there is none.
			/// </summary>
			public static UploadSync Create(ref string details)
			{
				UploadSync us = null;
				string s = ExtractNode(ref details, "<UploadSync>", "</UploadSync>");
				if (s != null)
				{
					us = new UploadSync(s);
					// Because each block is cut out, this loop ends once the log holds no more
					// complete blocks.
					while ((s = ExtractNode(ref details, "<UploadSync>", "</UploadSync>")) != null)
						us.Add(s);
				}
				if (us != null)
				{
					// Sleep and the no-changes marker are read from what remains after all blocks
					// were removed, so they come from outside the blocks.
					us.SleepTime = ReadInt(details, "Sleep=");
					us.AllChangesUploaded = details.Contains("Upload:NoChangesLeft");
				}
				return us;
			}

			/// <summary>
			/// AllChangesUploaded and UploadTime are always written; the other values only when
			/// they are non-zero or set.
			/// </summary>
			public override string ToString()
			{
				var sb = new StringBuilder("<UploadSync");
				if (EntitysTime > 0)
					AddTimeAttrib(sb, "Entitys", EntitysTime);
				if (ManyTime > 0)
					AddTimeAttrib(sb, "Many", ManyTime);
				if (Pass2Time > 0)
					AddTimeAttrib(sb, "Pass2", Pass2Time);
				if (SharePointTime > 0)
					AddTimeAttrib(sb, "SharePoint", SharePointTime);
				if (SharePointUploadFailed)
					AddBoolAttrib(sb, "SharePointUploadFailed", SharePointUploadFailed);
				if (FilesTime > 0)
					AddTimeAttrib(sb, "Files", FilesTime);
				if (FileUploadFailed)
					AddBoolAttrib(sb, "FileUploadFailed", FileUploadFailed);
				if (Sent > 0)
					AddAttrib(sb, "Sent", Sent);
				if (SvrCalls > 0)
					AddAttrib(sb, "SvrCalls", SvrCalls);

				AddBoolAttrib(sb, "AllChangesUploaded", AllChangesUploaded);
				if (SleepTime > 0)
					AddTimeAttrib(sb, "SleepTime", SleepTime);
				AddTimeAttrib(sb, "UploadTime", TotalTime);
				// TotalTime adds the sleep to the upload time and appears only when there was
				// sleep. Example: UploadTime 400 and SleepTime 100 give TotalTime 500.
				if (SleepTime > 0)
					AddTimeAttrib(sb, "TotalTime", TotalTime + SleepTime);
				sb.Append(" />");
				return sb.ToString();
			}
		}
		#endregion

		#region UpdateCustomization
		/// <summary>
		/// Outcome of applying a downloaded customization to the local database, taken from the
		/// &lt;UpdateCustomization&gt; block.
		/// </summary>
		class UpdateCustomization
		{
			public enum Result
			{
				SchemaAndFilterUnchanged,
				CustomizationIgnored,
				DbUpdated,
				FullSyncForced,
			}

			public Result result;
			public string Error;
			public int AnalyzeTime;
			public int ApplyTime;
			public int TotalTime;

			/// <summary>
			/// Returns null when the details log has no such block; otherwise the block is cut out
			/// and parsed.
			/// </summary>
			public static UpdateCustomization Create(ref string details)
			{
				string s = ExtractNode(ref details, "<UpdateCustomization>", "</UpdateCustomization>");
				if (s == null)
					return null;
				return new UpdateCustomization(s);
			}

			private UpdateCustomization(string str)
			{
				// The unchanged case returns at once, with no error and every time left at 0.
				if (str.Contains("SchemaAndFilterUnchanged"))
				{
					result = Result.SchemaAndFilterUnchanged;
					return;
				}

				// Explicit error text wins; ChangeLogInvalidated is used as the error only when no
				// error element was present.
				Error = ExtractNode(ref str, "<error>", "</error>");
				if (Error == null && str.Contains("ChangeLogInvalidated"))
					Error = "ChangeLogInvalidated";

				// Ignored outranks the forced full sync; anything else counts as a database
				// update.
				if (str.Contains("CustomizationIgnored"))
					result = Result.CustomizationIgnored;
				else if (str.Contains("FallbackToFullSync:DbDeleted"))
					result = Result.FullSyncForced;
				else
					result = Result.DbUpdated;

				ApplyTime = ReadInt(str, "Apply=");
				AnalyzeTime = ReadInt(str, "Analyze=");
				TotalTime = ReadInt(str, "TotalTim=");
			}

			/// <summary>
			/// Error text becomes escaped element content with a closing tag; otherwise the element
			/// closes itself.
			/// </summary>
			public override string ToString()
			{
				var sb = new StringBuilder("<UpdateCustomization");
				AddAttrib(sb, "Result", result.ToString());
				if (AnalyzeTime > 0)
					AddTimeAttrib(sb, "AnalyzeTime", AnalyzeTime);
				if (ApplyTime > 0)
					AddTimeAttrib(sb, "ApplyTime", ApplyTime);
				if (TotalTime > 0)
					AddTimeAttrib(sb, "TotalTime", TotalTime);

				//empty tags <error/> are not serialized properly
				if (Error != null)
				{
					string escErr = EscapeXmlString(Error);
					sb.Append('>').Append(escErr).Append("</UpdateCustomization>");
				}
				else
					sb.Append(" />");
				return sb.ToString();
			}
		}
		#endregion

		#region SyncDeletes
		/// <summary>
		/// Delete-sync statistics made of up to four separate markers: table cleared, analyze,
		/// forced full sync and the main SyncDeletes element.
		/// </summary>
		class SyncDeletes
		{
			public int AnalyzeTime;
			public int TotalTime;
			public int nDeletes, nnDeletes, nFetches;
			public bool PartialFullSyncForced;
			public bool FullSyncForced;
			public bool NoSvrChanges; //some entities are without deletes => FullSync needed

			/// <summary>
			/// Returns null unless the main "&lt;SyncDeletes " marker is present. When it is, the
			/// helper markers are cut out first, before the main element.
			/// </summary>
			public static SyncDeletes Create(ref string log)
			{
				if (!log.Contains("<SyncDeletes "))
					return null;

				const string tblCleared = "<TblCleared";
				const string analyze = "<Analyze";
				const string syncDel = "<SyncDeletes ";
				const string forceFSync = "<ForceFullSync";
				var sd = new SyncDeletes();
				// A cleared table and a forced full sync both mark only a partial full sync; a
				// complete one is recognised from text inside the main element.
				if (ExtractNode(ref log, tblCleared, "/>") != null)
					sd.PartialFullSyncForced = true;
				// The analyze marker gives its own time and the NoSvrChanges flag.
				string ss = ExtractNode(ref log, analyze, "/>");
				if (ss != null)
				{
					sd.AnalyzeTime = ReadInt(ss, "Tim=");
					sd.NoSvrChanges = ss.Contains("NoSvrChanges");
				}
				if (ExtractNode(ref log, forceFSync, "/>") != null)
					sd.PartialFullSyncForced = true;

				// The main element carries the total time and the counters; keys missing from it
				// leave 0.
				ss = ExtractNode(ref log, syncDel, "/>");
				if (ss != null)
				{
					// The arrow form appears as text inside the element, so the earlier
					// "<ForceFullSync" cut does not remove it.
					if (ss.Contains("=> ForceFullSync"))
						sd.FullSyncForced = true;
					sd.TotalTime = ReadInt(ss, "Tim=");
					sd.nDeletes = ReadInt(ss, "Deletes=");
					sd.nnDeletes = ReadInt(ss, "nnDeletes=");
					sd.nFetches = ReadInt(ss, "Fetches=");
				}
				return sd;
			}

			private SyncDeletes()
			{
			}

			public override string ToString()
			{
				var sb = new StringBuilder("<SyncDeletes");
				if (AnalyzeTime > 0)
					AddTimeAttrib(sb, "AnalyzeTime", AnalyzeTime);
				if (PartialFullSyncForced)
					sb.Append(" PartialFullSyncForced='true'");
				if (FullSyncForced)
					sb.Append(" FullSyncForced='true'");
				if (nDeletes > 0)
					AddAttrib(sb, "nDeletes", nDeletes);
				if (nnDeletes > 0)
					AddAttrib(sb, "nnDeletes", nnDeletes);
				if (nFetches > 0)
					AddAttrib(sb, "nFetches", nFetches);
				if (NoSvrChanges)
					AddBoolAttrib(sb, "NoSvrChanges", true);
				if (TotalTime > 0)
					AddTimeAttrib(sb, "TotalTime", TotalTime);

				sb.Append("/>");
				return sb.ToString();
			}
		}
		#endregion

		#region SyncAnalyzer
		/// <summary>
		/// Sync analyzer summary: whether a partial full sync was marked, skipped entities, a
		/// broken-analysis flag and the time spent.
		/// </summary>
		class SyncAnalyzer
		{
			public bool PartialFullSyncForced;
			public int SkipEntitys;
			public bool AnalysisBroken;
			public int TotalTime;

			public static SyncAnalyzer Create(ref string log)
			{
				if (log.Contains("<SyncAnalyzer"))
					return new SyncAnalyzer(ref log);
				return null;
			}

			/// <summary>
			/// The "&lt;FullSync " marker (with its trailing space) is cut out here; the space
			/// keeps it from matching the "&lt;FullSync&gt;" marker that DownloadDetails reads
			/// later from the same string.
			/// </summary>
			private SyncAnalyzer(ref string log)
			{
				string s = ExtractNode(ref log, "<FullSync ", "/>");
				PartialFullSyncForced = (s != null);
				s = ExtractNode(ref log, "<SyncAnalyzer", "/>");
				AnalysisBroken = s.Contains("AnalysisBroken");
				TotalTime = ReadInt(s, "Tim=");
				SkipEntitys = ReadInt(s, "SkipEntitys=");
			}

			public override string ToString()
			{
				var sb = new StringBuilder("<SyncAnalyzer");
				if (PartialFullSyncForced)
					sb.Append(" PartialFullSyncForced='true'");
				if (AnalysisBroken)
					sb.Append(" AnalysisBroken='true'");
				if (SkipEntitys > 0)
					AddAttrib(sb, "SkipEntitys", SkipEntitys);
				if (TotalTime > 0)
					AddTimeAttrib(sb, "TotalTime", TotalTime);

				sb.Append("/>");
				return sb.ToString();
			}
		}
		#endregion

		#region SyncDownloader
		/// <summary>
		/// Download cache figures from the &lt;Downloader ... /&gt; element, reported with MB and %
		/// units.
		/// </summary>
		class SyncDownloader
		{
			public int CacheSize;
			public int UsedCache;
			public int PausedFor;

			public static SyncDownloader Create(ref string log)
			{
				string s = ExtractNode(ref log, "<Downloader", "/>");
				if (s == null)
					return null;
				return new SyncDownloader(s);
			}

			private SyncDownloader(string log)
			{
				CacheSize = ReadInt(log, "CacheSize=");
				UsedCache = ReadInt(log, "UsedCache=");
				PausedFor = ReadInt(log, "PausedFor=");
			}

			/// <summary>
			/// A pause share above 20 percent gives the cache-size tip; 20 or less gives none.
			/// </summary>
			public string Tip
			{
				get
				{
					if (PausedFor <= 20)
						return null;
					return "<Tip002>SyncDownloader paused for " + PausedFor + "%; consider cache size increase.</Tip002>";
				}
			}

			public override string ToString()
			{
				var sb = new StringBuilder("<SyncDownloader");
				if (CacheSize > 0)
					sb.Append(" CacheSize='").Append(CacheSize).Append("MB'");
				if (UsedCache > 0)
					sb.Append(" UsedCache='").Append(UsedCache).Append("MB'");
				if (PausedFor > 0)
					sb.Append(" PausedFor='").Append(PausedFor).Append("%'");

				sb.Append("/>");
				return sb.ToString();
			}
		}
		#endregion

		#region SyncShared
		/// <summary>
		/// Shared-entity sync figures, plus the names of shared entities with large counts or long
		/// times.
		/// </summary>
		class SyncShared
		{
			public int Recv;
			public int Del;
			public int Conflicts;
			public int TotalTime;
			public string SlowEntities;

			/// <summary>
			/// Either the &lt;SharedEntities ... /&gt; element supplies the counters, or, failing
			/// that, a "Shared=" time alone is used. With neither, the result is null and the
			/// per-entity markers are not scanned.
			/// </summary>
			public static SyncShared Create(ref string details)
			{
				//SharedEntities Sum=44156 Add=0 Del=6 Conflicts=6 Ok=2294
				//Shared: 1CRM_today:_SENT_Wo0:; FP; SD; .. ; .. Sum=203 Add=0 Del=0 Ok=200; {Upd=3 Dev=0 Srv=3}; Sh=78ms; TotalTim=16230ms
				string sharedNode = ExtractNode(ref details, "<SharedEntities ", " />");
				SyncShared ssh = null;
				if (sharedNode != null)
					ssh = new SyncShared(sharedNode);
				else
				{
					int n = ReadInt(details, "Shared=");
					if (n == 0)
						return null;
					ssh = new SyncShared() { TotalTime = n };
				}

				// Each per-entity marker is cut out with its tags, so the loop ends when none is
				// left.
				const string prefix = "<Shared:";
				while ((sharedNode = ExtractNodeWithTags(ref details, prefix, "/>")) != null)
				{
					// The name is the text between the prefix and the next space.
					string name = ExtractNode(ref sharedNode, prefix, " "); //<Shared: MyCustomEntityNameINSTANCE>
					int add = ReadInt(sharedNode, "Add:");
					int del = ReadInt(sharedNode, "Del:");
					int ok = ReadInt(sharedNode, "Ok:");
					// Added, deleted and unchanged records are summed. An entity is listed as slow
					// when either that sum or its Sum= time is above 10000.
					int sum = add + del + ok;
					int sumTim = ReadInt(sharedNode, "Sum=");

					if (sumTim > 10000 || sum > 10000)
					{
						if (ssh.SlowEntities == null)
							ssh.SlowEntities = name;
						else
							ssh.SlowEntities += "; " + name;
					}
				}
				return ssh;
			}

			private SyncShared()
			{
			}

			private SyncShared(string log)
			{
				Recv = ReadInt(log, "Recv=");
				Del = ReadInt(log, "Del=");
				Conflicts = ReadInt(log, "Conflicts=");
				TotalTime = ReadInt(log, "TotalTim=");
			}

			public override string ToString()
			{
				var sb = new StringBuilder();

				sb.Append("<SyncShared");
				if (Recv > 0)
					AddAttrib(sb, "Recv", Recv);
				if (Del > 0)
					AddAttrib(sb, "Del", Del);
				if (Conflicts > 0)
					AddAttrib(sb, "Conflicts", Conflicts);
				// Single quotes are removed from the names so they cannot end the attribute value
				// early; TotalTime is always written, even when 0.
				if (SlowEntities != null)
					AddAttrib(sb, "SlowEntities", SlowEntities.Replace("'", ""));
				AddTimeAttrib(sb, "TotalTime", TotalTime);
				sb.Append(" />");

				return sb.ToString();
			}
		}
		#endregion

		#region Cleanup
		/// <summary>
		/// Record and document cleanup figures, with the warnings they lead to.
		/// </summary>
		class Cleanup
		{
			public int CleanupDeleted;//when this big, there is probably a problem with distrib download
			public int CleanupNNDeleted;
			public int CleanupDeleted_AP;
			public int CleanupTime;
			public int DocCleanupDeleted;//when this big, there is probably a problem with docs download
			public int DocCleanupTime;

			private Cleanup()
			{
			}

			/// <summary>
			/// Each threshold is checked on its own, so one cleanup can give up to four warnings,
			/// in the order listed.
			/// </summary>
			public IEnumerable<string> Warnings
			{
				get
				{
					if (CleanupTime >= 4000)
						yield return "<Warn007>Long record cleanup</Warn007>";
					if (CleanupDeleted + CleanupNNDeleted >= 10000)
						yield return "<Warn008>Many deletes in record cleanup</Warn008>";
					if (DocCleanupTime >= 4000)
						yield return "<Warn009>Long documents cleanup</Warn009>";
					if (DocCleanupDeleted >= 100)
						yield return "<Warn010>Many deletes in documents cleanup</Warn010>";
				}
			}

			/// <summary>
			/// Only a full sync is judged. Example with cnt = deletes minus activity-party deletes:
			/// 3000 gives Minor (Warn004), 12000 gives Major (Warn005); with maxObjectsExceeded,
			/// any cnt above 2000 gives the incomplete-data warning (Warn006) instead.
			/// </summary>
			public string GetWarning(bool fullSync, bool maxObjectsExceeded)
			{
				if (fullSync)
				{
					int cnt = CleanupDeleted - CleanupDeleted_AP; //ignore ActivityParty.
					if (cnt > 2000)
					{
						if (maxObjectsExceeded)
						{
							return "<Warn006>Downloaded data are incomplete:" + "\n"
								+ "Download of some entities was interrupted (Warning 'max # of objects received')." + "\n"
								+ "Cleanup deleted additional " + cnt + " records which became orphaned (probably) due to missing records." + "</Warn006>";
						}
						else
						{
							return (cnt > 10000 ? "<Warn005>Major" : "<Warn004>Minor")
								+ " perf problem (unneeded downloads):" + "\n"
								+ cnt + " records were first downloaded, but they were later deleted as they did not match SyncFilter at the client." + "\n"
								+ "Problem is usually caused by inconsistent links in the SyncFilter definition."
								+ (cnt > 10000 ? "</Warn005>" : "</Warn004>");
						}
					}
				}
				return null;
			}

			/// <summary>
			/// Cuts both cleanup elements out of the log, tags included; returns null when neither
			/// exists or when every value read is zero.
			/// </summary>
			public static Cleanup Create(ref string log)
			{
				string s = ExtractNodeWithTags(ref log, "<Cleanup", "/>");
				string ss = ExtractNodeWithTags(ref log, "<DocCleanup", "/>");

				if (s == null && ss == null)
					return null;

				var cu = new Cleanup();
				if (s != null)
				{
					// The deleted count follows "Deleted " (8 characters); when its digits are
					// followed directly by '+', the digits after that are the NN count.
					int p = s.IndexOf("Deleted ");
					if (p >= 0)
					{
						p += 8;
						cu.CleanupDeleted = ReadInt(s, ref p);
						if (s[p] == '+')
						{
							p++;
							cu.CleanupNNDeleted = ReadInt(s, ref p);
						}
					}

					cu.CleanupDeleted_AP = ReadInt(s, "ActivityParty*");
					// The time comes from the digits right after "Sum:"; when those give 0, the
					// digits right after the element name are tried.
					cu.CleanupTime = ReadInt(s, "Sum:");
					if (cu.CleanupTime == 0)
						cu.CleanupTime = ReadInt(s, "<Cleanup ");
					// Times under 20 ms are set to 0, so neither the report nor the warnings show
					// them.
					if (cu.CleanupTime < 20)
						cu.CleanupTime = 0;
				}

				if (ss != null)
				{
					cu.DocCleanupTime = ReadInt(ss, "TotalTim=");
					if (cu.DocCleanupTime < 20)
						cu.DocCleanupTime = 0;

					// Skipped entirely when the text says Deleted=0. Otherwise the digits after
					// each '*' are summed, e.g. "a*3 b*4" gives 7; the search starts at 11, the
					// length of "<DocCleanup".
					if (!ss.Contains("Deleted=0"))
					{
						int p = 11;
						while ((p = ss.IndexOf('*', p)) > 0)
						{
							p++;
							cu.DocCleanupDeleted += ReadInt(ss, ref p);
						}
					}
				}

				// A cleanup with nothing non-zero is dropped, so neither its element nor its
				// warnings appear.
				if (cu.CleanupDeleted == 0 && cu.CleanupNNDeleted == 0
					&& cu.CleanupTime == 0 && cu.DocCleanupTime == 0
					&& cu.DocCleanupDeleted == 0)
				{
					cu = null;
				}
				return cu;
			}

			/// <summary>
			/// NNRecsDeleted appears only when non-zero; DocsDeleted and DocCleanup are written
			/// together whenever either is non-zero.
			/// </summary>
			public override string ToString()
			{
				var sb = new StringBuilder("<Cleanup");
				if (CleanupDeleted > 0 || CleanupTime > 0)
				{
					//Deleted 5015(+10); 4765x/657ms; Sum: 661ms
					sb.Append(" RecsDeleted='").Append(CleanupDeleted);
					if (CleanupNNDeleted > 0)
						sb.Append("' NNRecsDeleted='").Append(CleanupNNDeleted);
					sb.Append("' RecordCleanup='").Append(CleanupTime).Append("ms'");
				}

				if (DocCleanupDeleted > 0 || DocCleanupTime > 0)
					//DocCleanup Tim=136 Deleted=3
					sb.Append(" DocsDeleted='").Append(DocCleanupDeleted)
						.Append("' DocCleanup='").Append(DocCleanupTime).Append("ms'");
				sb.Append(" />");
				return sb.ToString();
			}
		}
		#endregion

		#region SharePoint
		/// <summary>
		/// SharePoint sync statistics for one direction; ForUpload decides which tag is parsed and
		/// written, and which counter group is filled.
		/// </summary>
		class SharePoint
		{
			public bool ForUpload;
			private bool UseREST;
			private bool UseOAuth;

			//Get*Calls=CNT x MSec
			//Common Statistics
			private int TotalTime;
			private int ParsingTime;
			private int SaveListItemsTime;
			//Download stats
			private int GetListCollectionCalls;
			private int GetListCollectionTime;
			private int GetListCalls;
			private int GetListTime;
			private int GetListItemsCalls;
			private int GetListItemsTime;
			private int IgnoredLists;
			private int UnchangedLists;
			private int FailedLists;
			private int UnresolvedMapLists;
			//Upload sent
			private int Uploaded;
			private int UploadFailures;
			private int Deleted;
			private int DeleteFailures;

			//Download received
			private int FileInfosSaved;
			private int NotDownloaded;
			private int Deletes;
			private int UnknownDeletes;


			/// <summary>
			/// Cuts out the upload or download element depending on forUpload; returns null when it
			/// is missing.
			/// </summary>
			public static SharePoint Create(ref string details, bool forUpload)
			{
				string s = ExtractNode(ref details, (forUpload ? "<SharePointUpload" : "<SharePointDownload"), "/>");
				if (s == null)
					return null;
				return new SharePoint(s, forUpload);
			}

			/// <summary>
			/// Returns null instead of an empty list when no tip applies; the site-count tip is
			/// checked only in a full sync.
			/// </summary>
			public List<string> GetTips(bool fullSync)
			{
				List<string> tips = new List<string>();

				if (GetListTime > 1000)
					tips.Add("<Tip004>Consider using 'SharePoint REST API' (Woodford); you will save GetList web calls.</Tip004>");
				if (fullSync && GetListCollectionCalls > 100)
					tips.Add("<Tip005>Do you need " + GetListCollectionCalls + " SharePoint sites? Each site requires at least 1 web call.</Tip005>");
				if (tips.Count <= 0)
					return null;
				return tips;
			}

			private SharePoint(string log, bool forUpload)
			{
				//30.3.15 Crm 2011/AD/SP OAuth  Server: 13570 Threads: 4+1 MaxExecMultiple: 100 < DataDomain="EV_Wo0:SP-SPIntegration" Foreground="True" SiteUrl="" AdfsUsername="" Launch="Manual"
				//<SharePointDownload Tim=0 REST=0 OAuth=1 Parsing=0
				//GetListCollection=1x/24ms GetList=5x/1493ms GetListItems=1x/53ms
				//Failed Lists=1 StatsFailures=0/0/0
				//<EntityNotations DataSource="EV_Wo0:SP-SPIntegr..." Downloaded="20" MarkedForDelete="0" Upload="" FileDownloadQueueDownload="" TotalTim="187"></EntityNotations>
				//</SharePointDownload>

				string s = log;
				ForUpload = forUpload;
				// Only the exact value 1 counts as true; a missing key reads as 0, which gives
				// false.
				UseREST = ReadInt(s, "REST=") == 1;
				UseOAuth = ReadInt(s, "OAuth=") == 1;

				TotalTime = ReadInt(s, "Tim=");
				ParsingTime = ReadInt(s, "Parsing=");
				SaveListItemsTime = ReadInt(s, "SaveListItems=");

				// Each call counter is cut out as it is read, e.g. "GetList=5x/1493ms" gives 5
				// calls and 1493 ms.
				ReadCallStats(ref s, "GetListCollection=", out GetListCollectionCalls, out GetListCollectionTime);
				ReadCallStats(ref s, "GetList=", out GetListCalls, out GetListTime);
				ReadCallStats(ref s, "GetListItems=", out GetListItemsCalls, out GetListItemsTime);

				IgnoredLists = ReadInt(s, "IgnoredLists=");
				UnchangedLists = ReadInt(s, "UnchangedLists=");
				FailedLists = ReadInt(s, "FailedLists=");
				UnresolvedMapLists = ReadInt(s, "UnresolvedMapLists=");

				// Only the group for this direction is read; the other one stays at 0 and is left
				// out of ToString.
				if (forUpload)
				{
					Uploaded = ReadInt(s, "Uploaded=");
					UploadFailures = ReadInt(s, "UploadFailures=");
					Deleted = ReadInt(s, "Deleted=");
					DeleteFailures = ReadInt(s, "DeleteFailures=");
				}
				else
				{
					FileInfosSaved = ReadInt(s, "#FileInfosSaved=");
					NotDownloaded = ReadInt(s, "#NotDownloaded=");
					Deletes = ReadInt(s, "#Deletes=");
					UnknownDeletes = ReadInt(s, "#UnknownDeletes=");
				}
			}

			public override string ToString()
			{
				// REST and OAuth are always written, as "True" or "False"; every counter only when
				// positive.
				var sb = new StringBuilder(ForUpload ? "<SharePointUpload" : "<SharePointDownload");
				AddAttrib(sb, "REST", UseREST.ToString());
				AddAttrib(sb, "OAuth", UseOAuth.ToString());

				if (TotalTime > 0)
					AddAttrib(sb, "TotalTime", TotalTime + "ms");
				if (ParsingTime > 0)
					AddAttrib(sb, "ParsingTime", ParsingTime + "ms");
				if (SaveListItemsTime > 0)
					AddAttrib(sb, "SaveListItemsTime", SaveListItemsTime + "ms");

				if (GetListCollectionCalls > 0)
					AddAttrib(sb, "GetListCollectionCalls", GetListCollectionCalls + "x;" + GetListCollectionTime + "ms");
				if (GetListCalls > 0)
					AddAttrib(sb, "GetListCalls", GetListCalls + "x;" + GetListTime + "ms");
				if (GetListItemsCalls > 0)
					AddAttrib(sb, "GetListItemsCalls", GetListItemsCalls + "x;" + GetListItemsTime + "ms");
				if (IgnoredLists > 0)
					AddAttrib(sb, "IgnoredLists", IgnoredLists.ToString());
				if (UnchangedLists > 0)
					AddAttrib(sb, "UnchangedLists", UnchangedLists.ToString());
				if (FailedLists > 0)
					AddAttrib(sb, "FailedLists", FailedLists.ToString());
				if (UnresolvedMapLists > 0)
					AddAttrib(sb, "UnresolvedMapLists", UnresolvedMapLists.ToString());

				if (Uploaded > 0)
					AddAttrib(sb, "Uploaded", Uploaded.ToString());
				if (UploadFailures > 0)
					AddAttrib(sb, "UploadFailures", UploadFailures.ToString());
				if (Deleted > 0)
					AddAttrib(sb, "Deleted", Deleted.ToString());
				if (DeleteFailures > 0)
					AddAttrib(sb, "DeleteFailures", DeleteFailures.ToString());
				if (FileInfosSaved > 0)
					AddAttrib(sb, "FileInfosSaved", FileInfosSaved.ToString());
				if (NotDownloaded > 0)
					AddAttrib(sb, "NotDownloaded", NotDownloaded.ToString());
				if (Deletes > 0)
					AddAttrib(sb, "Deletes", Deletes.ToString());
				if (UnknownDeletes > 0)
					AddAttrib(sb, "UnknownDeletes", UnknownDeletes.ToString());

				sb.Append(" />");
				return sb.ToString();
			}
		}
		#endregion

		#region FileEngine (non) Upload
		/// <summary>
		/// Upload counters for one file-storage engine; the engine name is the prefix of the
		/// element name both when parsing and when writing.
		/// </summary>
		class FileEngineUpload
		{
			string Engine;

			public int Uploaded;
			public int UploadFailures;
			public int Deleted;
			public int DeleteFailures;
			public int TotalTime;

			/// <summary>
			/// Looks for "&lt;" + engine + "Upload", e.g. "&lt;BoxUpload"; returns null when it is
			/// missing.
			/// </summary>
			public static FileEngineUpload Create(ref string log, string engine)
			{
				string s = ExtractNode(ref log, "<" + engine + "Upload", "/>");
				if (s == null)
					return null;
				return new FileEngineUpload(s, engine);
			}

			private FileEngineUpload(string log, string engine)
			{
				string s = log;
				Engine = engine;
				Uploaded = ReadInt(s, "Uploaded=");
				UploadFailures = ReadInt(s, "UploadFailures=");
				Deleted = ReadInt(s, "Deleted=");
				DeleteFailures = ReadInt(s, "DeleteFailures=");
				TotalTime = ReadInt(s, "Tim=");
			}

			public override string ToString()
			{
				var sb = new StringBuilder();
				sb.Append("<").Append(Engine).Append("Upload");
				if (Uploaded > 0)
					AddAttrib(sb, "Uploaded", Uploaded);
				if (UploadFailures > 0)
					AddAttrib(sb, "UploadFailures", UploadFailures);
				if (Deleted > 0)
					AddAttrib(sb, "Deleted", Deleted);
				if (DeleteFailures > 0)
					AddAttrib(sb, "DeleteFailures", DeleteFailures);
				if (TotalTime > 0)
					AddAttrib(sb, "TotalTime", TotalTime + "ms");

				sb.Append(" />");
				return sb.ToString();
			}
		}
		#endregion

		#region FileEngine Download
		/// <summary>
		/// Download counters for one file-storage engine, parsed from "&lt;" + engine + "Download"
		/// and written back under the same name.
		/// </summary>
		class FileEngineDownload
		{
			string Engine;

			public bool Aborted;
			public bool Failed;
			public int TotalTime;
			public int ForeignFiles;
			public int FileInfosSaved;
			public int NotDownloaded;
			public int Deletes;
			private int SaveChangesCalls;
			private int SaveChangesTime;


			public static FileEngineDownload Create(ref string log, string engine)
			{
				string s = ExtractNode(ref log, "<" + engine + "Download", "/>");
				if (s == null)
					return null;
				return new FileEngineDownload(s, engine);
			}

			private FileEngineDownload(string log, string engine)
			{
				string s = log;
				Engine = engine;
				// The flags are plain substring tests on the element text, so any word containing
				// "Aborted" or "Failed" sets them.
				Aborted = s.Contains("Aborted");
				Failed = s.Contains("Failed");
				TotalTime = ReadInt(s, "Tim=");
				ForeignFiles = ReadInt(s, "#ForeignFiles=");
				FileInfosSaved = ReadInt(s, "#FileInfosSaved=");
				NotDownloaded = ReadInt(s, "#NotDownloaded=");
				Deletes = ReadInt(s, "#Deletes=");
				// Read last because it cuts its counter out of s; e.g. "SaveChangesCalls=3x/120ms"
				// gives 3 calls and 120 ms.
				ReadCallStats(ref s, "SaveChangesCalls=", out SaveChangesCalls, out SaveChangesTime);
			}

			public override string ToString()
			{
				var sb = new StringBuilder();
				sb.Append("<").Append(Engine).Append("Download");
				if (Aborted)
					AddAttrib(sb, "Aborted", "True");
				if (Failed)
					AddAttrib(sb, "Failed", "True");
				if (TotalTime > 0)
					AddAttrib(sb, "TotalTime", TotalTime + "ms");
				if (ForeignFiles > 0)
					AddAttrib(sb, "ForeignFiles", ForeignFiles.ToString());
				if (FileInfosSaved > 0)
					AddAttrib(sb, "FileInfosSaved", FileInfosSaved.ToString());
				if (NotDownloaded > 0)
					AddAttrib(sb, "NotDownloaded", NotDownloaded.ToString());
				if (Deletes > 0)
					AddAttrib(sb, "Deletes", Deletes.ToString());
				if (SaveChangesCalls > 0)
					AddAttrib(sb, "SaveChangesCalls", SaveChangesCalls + "x;" + SaveChangesTime + "ms");
				sb.Append(" />");
				return sb.ToString();
			}
		}
		#endregion

		#region FileDownloadQueue
		/// <summary>
		/// File download queue statistics and its error text, which come from two separate
		/// elements.
		/// </summary>
		class FileDownloadQueue
		{
			public int Threads;
			public int TotalTime;
			public int Resumed;
			public int Discarded;
			public int RefusedForQuotaExceeded;
			public int Downloaded;
			public int Waiting;
			public int TotalDownloadSize;
			public double Speed;
			public string Error;
			public bool Aborted;


			/// <summary>
			/// Both elements are cut out before the check, so either one alone is enough to build
			/// the object.
			/// </summary>
			public static FileDownloadQueue Create(ref string detailsLog)
			{
				string queueStats = ExtractNode(ref detailsLog, "<FileDownloadQueue", "/>");
				string error = ExtractNode(ref detailsLog, "<FileDownloadQueueError>", "</FileDownloadQueueError>");
				if (queueStats == null && error == null)
					return null;
				return new FileDownloadQueue(queueStats, error);
			}

			private FileDownloadQueue(string queueStats, string error)
			{
				//<FileDownloadQueue Threads=4 Tim=42559ms Resumed=0 Discarded=0 RefusedForQuotaExceeded=0 Downloaded=0 Waiting=0 TotalDownloadSize=104224K Speed=19.6Mbps WorkItems=[0, 4, 0, 0, 0, 0, 0, 0, 0, 0] />
				//<FileDownloadQueueError>Aborted</FileDownloadQueueError>
				//<FileDownloadQueueError>Not all file download queue threads were stopped.</FileDownloadQueueError>	
				if (queueStats != null)
				{
					Threads = ReadInt(queueStats, "Threads=");
					TotalTime = ReadInt(queueStats, "Tim=");
					Resumed = ReadInt(queueStats, "Resumed=");
					Discarded = ReadInt(queueStats, "Discarded=");
					RefusedForQuotaExceeded = ReadInt(queueStats, "RefusedForQuotaExceeded=");
					Downloaded = ReadInt(queueStats, "Downloaded=");
					Waiting = ReadInt(queueStats, "Waiting=");
					TotalDownloadSize = ReadInt(queueStats, "TotalDownloadSize=");
					// The speed text between "Speed=" and "Mbps" is parsed with double.TryParse;
					// when parsing fails, Speed stays 0.
					string sSpeed = ExtractNode(ref queueStats, "Speed=", "Mbps");
					if (sSpeed != null)
						double.TryParse(sSpeed, out Speed);
				}

				// The exact text "Aborted" becomes a flag instead of error text; any other error,
				// or null, goes into Error as it is.
				if (error == "Aborted")
					Aborted = true;
				else
					Error = error;
			}

			/// <summary>
			/// Slow speed counts only when more than 2 files were downloaded. The size tip needs
			/// more than 1000000 in the K unit read from the log and no quota refusals. Returns
			/// null when neither applies.
			/// </summary>
			public List<string> GetTips(bool fullSync)
			{
				List<string> tips = new List<string>();

				if (Speed < 1.0 && Downloaded > 2)
					tips.Add("<Warn003>FileDownload: Slow.</Warn003>");
				if (TotalDownloadSize > 1000000 && RefusedForQuotaExceeded == 0)
					tips.Add("<Tip006>FileDownload: Over 1 GB of downloaded data. Consider using BlobStoreFilter to set up a data limit (quota).</Tip006>");

				if (tips.Count <= 0)
					return null;
				return tips;
			}

			public override string ToString()
			{
				var sb = new StringBuilder();
				sb.Append("<FileDownloadQueue");
				if (Threads > 0)
					AddAttrib(sb, "Threads", Threads.ToString());
				if (Aborted)
					sb.Append(" Aborted='True'");
				if (TotalTime > 0)
					AddAttrib(sb, "TotalTime", TotalTime + "ms");
				if (Resumed > 0)
					AddAttrib(sb, "Resumed", Resumed.ToString());
				if (Discarded > 0)
					AddAttrib(sb, "Discarded", Discarded.ToString());
				if (RefusedForQuotaExceeded > 0)
					AddAttrib(sb, "RefusedForQuotaExceeded", RefusedForQuotaExceeded.ToString());
				if (Downloaded > 0)
					AddAttrib(sb, "Downloaded", Downloaded.ToString());
				if (Waiting > 0)
					AddAttrib(sb, "Waiting", Waiting.ToString());
				if (TotalDownloadSize > 0)
					AddAttrib(sb, "TotalDownloadSize", TotalDownloadSize + "K");
				if (Speed > 0)
					AddAttrib(sb, "Speed", Speed + "Mbps");

				// Error text becomes escaped element content with a closing tag; otherwise the
				// element closes itself.
				if (Error != null)
				{
					string escErr = EscapeXmlString(Error);
					sb.Append(">").Append(escErr).Append("</FileDownloadQueue>");
				}
				else
					sb.Append(" />");

				return sb.ToString();
			}
		}
		#endregion

		#region DownloadDetails
		/// <summary>
		/// Main download summary, read from whatever remains of the details log after every other
		/// part has cut out its text.
		/// </summary>
		class DownloadDetails
		{
			public string SyncType;
			public int TimeEntitys;
			public int TimeManyToMany;
			public int TimeImgs;
			public int TimeShared;
			public int TotalTime;
			public int CntImgs;
			public int CntAttachments;
			public int Recv;
			public int ActivityPartyTime;
			public int MarketingListTime;

			/// <summary>
			/// cntAttachments comes from the attachments part so that performance per record can
			/// leave attachment records out.
			/// </summary>
			public DownloadDetails(string log, int cntAttachments = 0)
			{
				//FullSync
				//<FullSync>Entitys=2358ms  Many=0ms  Imgs: 0x/0ms  Shared=0ms Sum=2359ms Recv=217>
				//<ForceFullSync: 'DeviceEntity' SchemaIdChanged>
				//<FullSync>Entitys=58ms  Many=1ms  SharePointGetBatch=8ms  Imgs: 0x/0ms  Shared=0ms  TotalTim=67ms Recv=1512 
				//<IncSync>Entitys=30ms  Many=0ms  Imgs: 0x/0ms  Shared=0ms  TotalTim=34ms Recv=268>
				CntAttachments = cntAttachments;
				if (log.Contains("<FullSync>"))
					SyncType = "FullSync";
				else if (log.Contains("<IncSync>"))
					SyncType = "IncSync";
				// Checked after the full and incremental markers, so a forced full sync overrides
				// both.
				if (log.Contains("<ForcedFullSync:"))
					SyncType = "ForcedFullSync";
				TimeEntitys = ReadInt(log, "Entitys=");
				// The leading space in these keys means a key is matched only where it follows a
				// space.
				TimeManyToMany = ReadInt(log, " Many=");

				ReadCallStats(ref log, " Imgs=", out CntImgs, out TimeImgs);

				TimeShared = ReadInt(log, " Shared=");
				TotalTime = ReadInt(log, " TotalTim=");
				Recv = ReadInt(log, " Recv=");

				//<ActivityParty.MarketingList/; duration=46ms/>
				string s;
				// Each activity-party marker is cut out, and the digits right after its first ';'
				// are added up.
				while ((s = ExtractNode(ref log, "<ActivityParty.", "ms/>")) != null)
					ActivityPartyTime += ReadInt(s, ";");

				MarketingListTime = ReadInt(log, "<DownloadMarketingList: ");
			}

			/// <summary>
			/// True for both "FullSync" and "ForcedFullSync", since the check is a substring test;
			/// false when no type was found.
			/// </summary>
			public bool IsFullSync
			{
				get
				{
					if (SyncType == null)
						return false;
					return (SyncType.Contains("FullSync"));
				}
			}

			/// <summary>
			/// Judges download speed in milliseconds per record. Example: entity, many-to-many and
			/// marketing-list time 30000 over 20000 non-attachment records is 1.5, which is in the
			/// "good" band. Returns null with no time or fewer than 10000 records.
			/// </summary>
			public string GetDownloadPerformance()
			{
				int recs = Recv - CntAttachments;
				int tim = TimeEntitys + TimeManyToMany + MarketingListTime; //ignore time of attachment flow
				if (tim == 0 || recs < 10000)
					return null;
				double msplr = (double)tim / recs;
				string prf;

				if (msplr > 5)
					prf = "weak";
				else if (msplr > 2)
					prf = "a bit slow";
				else if (msplr > 0.6)
					prf = "good";
				else if (msplr > 0.3)
					prf = "very good";
				else
					prf = "exceptional";

				// Truncates to two decimals rather than rounding: 1.2345 becomes 1.23.
				return ((int)(msplr * 100) / 100.0) + " ms/rec (" + prf + ")";
			}

			/// <summary>
			/// Returns null without a sync type. Otherwise it writes the open tag with Recv and the
			/// non-zero times, either self-closed or left open so SyncDetails can put child
			/// elements inside.
			/// </summary>
			public string AsString(bool terminateXml = false)
			{
				if (string.IsNullOrEmpty(SyncType))
					return null;

				var sb = new StringBuilder();
				sb.Append('<').Append(SyncType);
				sb.Append(" Recv='").Append(Recv).Append("'");
				if (TotalTime > 0)
					sb.Append(" TotalTime='").Append(TotalTime).Append("ms'");
				if (TimeEntitys > 0)
					sb.Append(" Entitys='").Append(TimeEntitys).Append("ms'");
				if (TimeManyToMany > 0)
					sb.Append(" ManyToMany='").Append(TimeManyToMany).Append("ms'");
				if (TimeImgs > 0)
					sb.Append(" Imgs='").Append(TimeImgs).Append("ms'");
				if (TimeShared > 0)
					sb.Append(" Shared='").Append(TimeShared).Append("ms'");

				if (ActivityPartyTime > 0)
					sb.Append(" ActivityPartys='").Append(ActivityPartyTime).Append("ms'");
				if (MarketingListTime > 0)
					sb.Append(" MarketingLists='").Append(MarketingListTime).Append("ms'");
				sb.Append(terminateXml ? " />" : ">");
				return sb.ToString();
			}

			public override string ToString()
			{
				return AsString(true);
			}

			/// <summary>
			/// Image download is flagged above 3000 ms when no count was logged or when the images
			/// took over 5 ms each (integer division). Example: 4000 ms over 500 images is 8, which
			/// is flagged. Marketing-list time is checked only in an incremental sync.
			/// </summary>
			public IEnumerable<string> Warnings
			{
				get
				{
					if (TimeImgs > 3000)
					{
						if (CntImgs == 0 || (TimeImgs / CntImgs > 5))
							yield return "<Warn011>Slow entity image download</Warn011>";
					}

					if (SyncType == "IncSync")
					{
						if (MarketingListTime >= 10000)
							yield return "<Warn012>Long time spent in MarketingList download</Warn012>";
					}
				}
			}
		}
		#endregion

		#region SyncDetails
		/// <summary>
		/// Holds every part parsed from the details log and decides where each part is placed in
		/// the report and which checks it takes part in.
		/// </summary>
		class SyncDetails
		{
			private SharePoint m_SharePointUpload;
			private SharePoint m_SharePointDownload;
			private FileEngineDownload m_DropBoxDownload;
			private FileEngineDownload m_GoogleDriveDownload;
			private FileEngineDownload m_OneDriveDownload;
			private FileEngineDownload m_BoxDownload;
			private FileEngineUpload m_DropBoxUpload;
			private FileEngineUpload m_GoogleDriveUpload;
			private FileEngineUpload m_OneDriveUpload;
			private FileEngineUpload m_BoxUpload;
			private FileDownloadQueue m_fileDownloadQueue;
			private UploadSync m_uploadSync;
			private UpdateCustomization m_updateCustomization;
			private SyncDeletes m_syncDeletes;
			private SyncAnalyzer m_SyncAnalyzer;
			private SyncDownloader m_SyncDownloader;
			private SyncShared m_SyncShared;
			private Cleanup m_cleanup;
			public DownloadDetails m_downloadDetails;
			private Attachments m_attachments;

			/// <summary>
			/// Parser order matters. Each Create call cuts its element out of details, and
			/// DownloadDetails is built last from what is left, so text already taken by an earlier
			/// part is never read twice.
			/// </summary>
			public SyncDetails(string details, bool isFgSync)
			{
				m_uploadSync = UploadSync.Create(ref details);
				m_updateCustomization = UpdateCustomization.Create(ref details);
				m_syncDeletes = SyncDeletes.Create(ref details);
				m_SyncAnalyzer = SyncAnalyzer.Create(ref details);
				m_SyncDownloader = SyncDownloader.Create(ref details);
				m_SyncShared = SyncShared.Create(ref details);
				m_cleanup = Cleanup.Create(ref details);
				m_SharePointDownload = SharePoint.Create(ref details, false);
				m_SharePointUpload = SharePoint.Create(ref details, true);
				// DropBox is cut out before Box. "<BoxDownload" cannot match inside
				// "<DropBoxDownload", because the '<' comes before "Drop" there.
				m_DropBoxDownload = FileEngineDownload.Create(ref details, "DropBox");
				m_BoxDownload = FileEngineDownload.Create(ref details, "Box");
				m_GoogleDriveDownload = FileEngineDownload.Create(ref details, "GoogleDrive");
				m_OneDriveDownload = FileEngineDownload.Create(ref details, "OneDrive");
				m_DropBoxUpload = FileEngineUpload.Create(ref details, "DropBox");
				m_BoxUpload = FileEngineUpload.Create(ref details, "Box");
				m_GoogleDriveUpload = FileEngineUpload.Create(ref details, "GoogleDrive");
				m_OneDriveUpload = FileEngineUpload.Create(ref details, "OneDrive");
				m_fileDownloadQueue = FileDownloadQueue.Create(ref details);

				// The attachments block is cut out with its tags before DownloadDetails reads "
				// Recv=", and its own Recv count is passed on for the per-record figure.
				string s = ExtractNodeWithTags(ref details, "<Attachments", "/>");
				if (s != null)
					m_attachments = new Attachments(s, isFgSync);
				m_downloadDetails = new DownloadDetails(details, (m_attachments == null ? 0 : m_attachments.Recv));
			}

			/// <summary>
			/// Writes upload first, then customization, then the download type with its child
			/// elements inside, then the uploads per engine.
			/// </summary>
			public string AsString(CustomizationInfo ci)
			{
				var sb = new StringBuilder();
				if (m_uploadSync != null)
					sb.AppendLine(m_uploadSync.ToString());

				string sCustomization = ci?.ToString();
				string sUpdateCust = m_updateCustomization?.ToString();
				// When both customization elements exist they are grouped under a Customization
				// wrapper; when only one exists, it is written on its own.
				if (sCustomization != null && sUpdateCust != null)
					sb.AppendLine("<Customization>").AppendLine(sCustomization).AppendLine(sUpdateCust).AppendLine("</Customization>");
				else if (sCustomization != null)
					sb.AppendLine(sCustomization);
				else if (sUpdateCust != null)
					sb.AppendLine(sUpdateCust);

				// Download-phase elements are collected separately so they can be nested inside
				// the open download-type tag and closed with the sync type name.
				var sd = new StringBuilder();
				if (m_syncDeletes != null)
					sd.AppendLine(m_syncDeletes.ToString());
				if (m_SyncAnalyzer != null)
					sd.AppendLine(m_SyncAnalyzer.ToString());
				if (m_SyncDownloader != null)
					sd.AppendLine(m_SyncDownloader.ToString());
				if (m_SyncShared != null)
					sd.AppendLine(m_SyncShared.ToString());
				if (m_cleanup != null)
					sd.AppendLine(m_cleanup.ToString());
				if (m_attachments != null)
					sd.AppendLine(m_attachments.ToString());
				if (m_SharePointDownload != null)
					sd.AppendLine(m_SharePointDownload.ToString());
				if (m_BoxDownload != null)
					sd.AppendLine(m_BoxDownload.ToString());
				if (m_GoogleDriveDownload != null)
					sd.AppendLine(m_GoogleDriveDownload.ToString());
				if (m_DropBoxDownload != null)
					sd.AppendLine(m_DropBoxDownload.ToString());
				if (m_OneDriveDownload != null)
					sd.AppendLine(m_OneDriveDownload.ToString());
				if (m_fileDownloadQueue != null)
					sd.AppendLine(m_fileDownloadQueue.ToString());

				if (sd.Length > 0)
				{
					sb.AppendLine();
					string s = m_downloadDetails.AsString();
					if (s != null)
					{
						sb.AppendLine(s).Append(sd).Append("</").Append(m_downloadDetails.SyncType).AppendLine(">");
					}
				}
				else
					sb.AppendLine(m_downloadDetails.AsString(true));

				if (m_SharePointUpload != null)
					sb.AppendLine(m_SharePointUpload.ToString());
				if (m_BoxUpload != null)
					sb.AppendLine(m_BoxUpload.ToString());
				if (m_GoogleDriveUpload != null)
					sb.AppendLine(m_GoogleDriveUpload.ToString());
				if (m_DropBoxUpload != null)
					sb.AppendLine(m_DropBoxUpload.ToString());
				if (m_OneDriveUpload != null)
					sb.AppendLine(m_OneDriveUpload.ToString());
				return sb.ToString();
			}

			/// <summary>
			/// Adds performance, tips and warnings to the caller's builder in a fixed order;
			/// full-sync status is taken from DownloadDetails.
			/// </summary>
			public void Analyze(StringBuilder sb, bool maxObjectsExceeded)
			{
				if (m_downloadDetails == null)
					return;

				string perf = m_downloadDetails.GetDownloadPerformance();
				if (perf != null)
					sb.Append("<DownloadPerformance>").Append(perf).AppendLine("</DownloadPerformance>");

				if (m_SyncDownloader != null)
				{
					// The SyncDownloader tip already has its own tags and is wrapped once more in
					// a Tip element here.
					string tip = m_SyncDownloader.Tip;
					if (tip != null)
						sb.Append("<Tip>").Append(tip).AppendLine("</Tip>");
				}

				bool fs = m_downloadDetails.IsFullSync;
				if (m_cleanup != null)
				{
					string cf = m_cleanup.GetWarning(fs, maxObjectsExceeded);
					if (cf != null)
						sb.AppendLine(cf);
					foreach (var s in m_cleanup.Warnings)
						sb.AppendLine(s);
				}

				if (m_SharePointDownload != null)
				{
					var tips = m_SharePointDownload.GetTips(fs);
					if (tips != null)
						foreach (var t in tips)
							sb.AppendLine(t);
				}

				if (m_fileDownloadQueue != null)
				{
					var tips = m_fileDownloadQueue.GetTips(fs);
					if (tips != null)
						foreach (var t in tips)
							sb.AppendLine(t);
				}

				if (m_attachments != null)
				{
					string tip = m_attachments.Tip;
					if (tip != null)
						sb.AppendLine(tip);
				}

				foreach (var s in m_downloadDetails.Warnings)
					sb.AppendLine(s);
			}
		}
		#endregion
		#endregion
	}
}
