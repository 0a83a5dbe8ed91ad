/*
 * Parses a JSON report configuration into read-only settings, and offers helpers that check
 * formats and commands against it and put entity values into strings. The constructor reads each
 * key through the local ParseCfgKey helper, which trims values and treats blank or non-string
 * entries as absent. Any failure other than an ArgumentException is wrapped in one. The filter
 * must target renvaren_mobilereport records. ExpandVariableInConditionValue handles one
 * {{Entity.x}} or {{Shared.x}} placeholder, while ExpandVariablesInName rewrites {field} and
 * {field:format} tokens into numbered string.Format items.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Online;
using Renvaren.Report;

namespace MobileCrm.UI.Report
{
	public sealed class MobileReportConfig
	{
		/// <summary>
		/// Throws ArgumentNullException for empty input and ArgumentException for a bad config;
		/// keys that are not set leave properties at their defaults, such as null Formats or a null
		/// DefaultReportId.
		/// </summary>
		public MobileReportConfig(string json)
		{
			if (string.IsNullOrEmpty(json)) {
				throw new ArgumentNullException("json", "The json report config is empty.");
			}
			IDictionary<string, object> dict;
			try {
				dict = JsonParser.ParseAsDictionary(json);

				{
					object val;
					int ver;
					// A missing or non-integer version falls back to 1; for example, " 2 " gives
					// 2.
					Version = dict.TryGetValue("version", out val) && int.TryParse(val.ToString().Trim(), out ver) ? ver : 1;
				}

				// A missing key or a non-array value yields null, which IsFormatAllowed treats as
				// allowing all; a non-string element makes the cast fail, and the whole config is
				// then rejected.
				Formats = (dict.TryGetValue("formats", out var formatsValues) && formatsValues is List<object> formatsList)
						  ? formatsList.Select(x => ((string)x).Trim()).ToArray()
						  : null;

				Commands = (dict.TryGetValue("commands", out var commandsValues) && commandsValues is List<object> commandsList)
						   ? commandsList.Select(x => ((string)x).Trim()).ToArray()
						   : null;

				#region Autorun
				// Only a case-insensitive "true" gives true; anything else, including a missing
				// key, gives false, so this nullable property is never null after construction.
				AutoRun = ParseCfgKey("autorun")?.ToLower() == "true";
				#endregion

				#region AutoSaveSignedDocument
				// Defaults to true: only an explicit "false", in any casing, turns it off.
				AutoSaveSignedDoc = !"false".Equals(ParseCfgKey("autosavesigneddoc"), StringComparison.OrdinalIgnoreCase);
				#endregion

				#region ImmediateAction
				string immediateAction = ParseCfgKey("immediateAction");
				if (!string.IsNullOrEmpty(immediateAction)
					&& Enum.TryParse(immediateAction, out ImmediateAction ia)) {
					ImmediateAction = ia;
				}
				#endregion

				#region Filter
				string strFilter = ParseCfgKey("filter");
				if (!string.IsNullOrEmpty(strFilter)) {
					Filter = Fetch.Deserialize(strFilter);
					// Filters for any other entity are rejected, since the filter is meant to
					// select renvaren_mobilereport records.
					if (Filter.Entity?.Name != "renvaren_mobilereport") {
						throw new ArgumentException("The configured report filter is not for renvaren_mobilereport entity.");
					}
				}
				#endregion

				#region DefaultReportId & DefaultReportName
				string idOrName = ParseCfgKey("reportId");
				if (!string.IsNullOrEmpty(idOrName)) {
					// A value that parses as a GUID selects the report by id; any other text is
					// kept as a report name, so at most one of the two is set.
					if (Guid.TryParse(idOrName, out var guid)) {
						DefaultReportId = guid;
					}
					else {
						DefaultReportName = idOrName;
					}
				}
				#endregion

				OutputReportFileName = ParseCfgKey("reportName");

				#region AttachmentModel
				string attachmentType = ParseCfgKey("attachmentType");
				if (!string.IsNullOrEmpty(attachmentType)) {
					AttachmentModel = Metadata.Models.GetAttachmentModel(attachmentType, true);
				}
				#endregion
			}
			catch (ArgumentException) {
				throw;
			}
			catch (Exception ex) {
				throw new ArgumentException("Failed to process report config.", ex);
			}

			// local function:
			string ParseCfgKey(string cfgKey)
			{
				// Returns the trimmed string, or null when the key is missing, the value is not a
				// string, or it is only whitespace.
				if (dict.TryGetValue(cfgKey, out var val)
					&& val is string strVal
					&& !string.IsNullOrEmpty(strVal.Trim())) {
					return strVal.Trim();
				}
				return null;
			}
		}

		public ImmediateAction ImmediateAction {get; }

		public int									  Version						{ get; }
		public string[]								  Formats						{ get; }
		public string[]								  Commands						{ get; } 
		public bool?								  AutoRun						{ get; }
		public bool?								  AutoSaveSignedDoc				{ get; set; }
		public Fetch								  Filter						{ get; }
		public Guid?								  DefaultReportId				{ get; }
		public string								  DefaultReportName				{ get; }
		public string								  OutputReportFileName			{ get; }
		public AttachmentModel						  AttachmentModel				{ get; }

		/// <summary>
		/// A null or empty format is never allowed; a null or empty list, or "*" as the first
		/// entry, allows every format; otherwise matching ignores case. A "*" in a later position
		/// counts only as a literal entry.
		/// </summary>
		public bool IsFormatAllowed(string format)
			=> !string.IsNullOrEmpty(format)
			   && (Formats == null
				   || Formats.Length == 0
				   || Formats[0] == "*"
				   || Formats.Contains(format, StringComparer.OrdinalIgnoreCase));

		/// <summary>
		/// Same rules as IsFormatAllowed, plus a command prefixed with "DocAction." passes when its
		/// bare name is listed: with Commands ["Print"], both "print" and "DocAction.Print" are
		/// allowed.
		/// </summary>
		public bool IsCommandAllowed(string command)
			=> !string.IsNullOrEmpty(command)
			   && (Commands == null
				   || Commands.Length == 0
				   || Commands[0] == "*"
				   || Commands.Contains(command, StringComparer.OrdinalIgnoreCase)
				   || (command.StartsWith("DocAction.")
					   && Commands.Contains(command.Substring("DocAction.".Length), StringComparer.OrdinalIgnoreCase)));

		/// <summary>
		/// Only the first {{...}} pair is expanded; text without one, or whose key lacks an Entity.
		/// or Shared. prefix, comes back unchanged.
		/// </summary>
		public object ExpandVariableInConditionValue(string strVal, DynamicEntity entity)
		{
			object ExpandedValue(string key, int start, int end, object knownValue)
			{
				// A placeholder spanning the whole string returns the raw value with its type
				// kept; otherwise its text is spliced in, so "id={{Entity.name}}" becomes "id="
				// plus the name, with null giving empty text.
				bool fullMatch = start == 0 && end == strVal.Length - 2;
				// Substring(7) drops the seven-character Entity. or Shared. prefix, so both kinds
				// read the remaining name from the entity.
				object expandedValue = knownValue ?? entity.TryGetValue<object>(key.Substring(7));
				return fullMatch
					? expandedValue
					: strVal
						.Remove(start, end + 2 - start)
						.Insert(start, expandedValue?.ToString() ?? string.Empty);
			}

			object expandedVal = strVal;
			if (!string.IsNullOrEmpty(strVal)) {
				int start = strVal.IndexOf("{{", StringComparison.OrdinalIgnoreCase);
				int end = start == -1 ? -1 : strVal.IndexOf("}}", start, StringComparison.OrdinalIgnoreCase);
				if (start >= 0 && end >= 0) {
					string key = strVal.Substring(start + 2, end - start - 2);
					if (key.StartsWith("Shared.")) {
						expandedVal = ExpandedValue(key, start, end, null);
					}
					else if (key.StartsWith("Entity.")) {
						key = key.Substring(7);
						if (key == "EntityName") {
							expandedVal = ExpandedValue(key, start, end, entity.EntityName);
						}
						else if (key == "IsNew") {
							expandedVal = ExpandedValue(key, start, end, entity.IsNew ? "true" : "false");
						}
						else {
							// The prefix is put back because ExpandedValue strips it again.
							expandedVal = ExpandedValue("Entity." + key, start, end, null);
						}
					}
				}
			}

			return expandedVal;
		}

		/// <summary>
		/// Errors are logged and the name is returned unchanged, since result is replaced only
		/// after string.Format succeeds.
		/// </summary>
		public string ExpandVariablesInName(string name, DynamicEntity entity)
		{
			if (string.IsNullOrEmpty(name)) {
				return name;
			}

			string result = name;

			try {
				// Use '{fieldname}' and '{fieldname:dateformat}' syntax
				List<Tuple<int, int, object>> formatFields = null;
				int index = string.IsNullOrEmpty(result) ? -1 : result.IndexOf('{');
				while (index != -1) {
					// Get the second index to define range
					int secondIndex = result.IndexOf('}', index);
					if (secondIndex != -1) {
						// The colon search stays inside the braces, so only a colon before '}'
						// starts a format.
						int colon = result.IndexOf(':', index, secondIndex - index);
						if (colon == -1) {
							colon = secondIndex;
						}

						string name1 = result.Substring(index + 1, colon - index - 1);
						// A missing attribute formats as empty text.
						object value = entity.TryGetValue<object>(name1) ?? string.Empty;
						formatFields = formatFields ?? new List<Tuple<int, int, object>>();
						// Stores the span of the field name alone, braces excluded, so any format
						// after the colon survives.
						formatFields.Add(new Tuple<int, int, object>(index + 1, colon - 1, value));
						index = result.IndexOf('{', colon);
					}
					else {
						index = -1;
					}
				}

				// Use standard format fields '{0} {1:MM/dd/yyyy HH:mm:ss} {2:C}'
				if (formatFields != null) {
					var indexOffset = 0;
					var indexed = 0;
					var normalized = new StringBuilder(result);
					foreach (var f in formatFields) {
						// Normalize value
						var format = indexed.ToString(CultureInfo.InvariantCulture);
						var startIndex = f.Item1 + indexOffset;
						var endIndex = f.Item2 + indexOffset;
						// For example, in "{name:d} {x}" the text "name" (positions 1-4) becomes
						// "0", which shortens the string by three, so the next span shifts left by
						// three.
						normalized.Remove(startIndex, endIndex - startIndex + 1);
						normalized.Insert(startIndex, format);

						// Save the next index offset
						indexOffset += -(endIndex - startIndex - 1 + format.Length);
						indexed++;
					}

					// Replace the full name '{fieldname}' with value
					result = string.Format(
						CultureInfo.CurrentUICulture,
						normalized.ToString(),
						formatFields.Select(x => x.Item3).ToArray()
					);
				}
			}
			catch (Exception ex) {
				ex.Log(false);
			}

			return result;
		}
	}
}
