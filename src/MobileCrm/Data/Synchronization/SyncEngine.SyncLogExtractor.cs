/*
 * Shrinks the stored sync log before it is kept. The log is split into records that start at
 * "Date:" and end at the end mark. The newest maxPreservedFullLogs records are kept whole, and the
 * older ones, back to maxPreservedLogs, are reduced to key lines inside a <History> block. Records
 * older than that are dropped. On a first sync it also sets the shared static
 * m_lastSyncExecutedCleanup from the newest record that is not a background restart. The SyncFlags
 * bit set is declared alongside.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Security.Cryptography;
using MobileCrm.DynamicsCrm;
using MobileCrm.Data.WebService;
using MobileCrm.Data.WebService.Salesforce;
using Renvaren;
using Renvaren.Data;
using Renvaren.Common;
using System.Text;
using System.Resources;
using System.Linq;

namespace MobileCrm.Data.Synchronization
{
    public partial class SyncEngine
    {
		private static partial class SyncLogExtractor
		{
			internal static string ExtractOldLog(Configuration config, int maxPreservedLogs, int maxPreservedFullLogs, bool firstSync)
			{
				// Reset first so that a null or failed extraction leaves the flag false.
				m_lastSyncExecutedCleanup = false;

				string log = GetWholeLog(config);
				if (log == null)
					return null;

				try
				{
					var records = new List<string>();

					int startIndex = 0;
					// Each record runs from "Date:" up to, but not including, the end mark.
					// Trailing text with no end mark is not kept.
					while ((startIndex = log.IndexOf("Date:", startIndex)) >= 0)
					{
						int endIndex = log.IndexOf(syncLogEndMark, startIndex);
						if (endIndex <= 0)
							break;

						string item = log.Substring(startIndex, endIndex - startIndex);
						startIndex = endIndex + syncLogEndMark.Length;

						records.Add(item);
					}

					int count = records.Count;
					if (count == 0)
						return null;

					// Scan from the newest record backwards, skipping background-restart records.
					// The cleanup mark counts only past position 0.
					if (firstSync)
						for (int i = count - 1; i >= 0; i--)
						{
							var item = records[i];
							if (!item.Contains("RestartSyncInBackground"))
							{
								m_lastSyncExecutedCleanup = (item.IndexOf(syncLogCleanupMark) > 0);
								break;
							}
						}

					// For example, with count 10, maxPreservedLogs 6 and maxPreservedFullLogs 2,
					// oldLogIndex is 4 and recentLogIndex is 8. Records 0–3 are dropped, 4–7 are
					// condensed and 8–9 are copied whole. If the full limit is not below the total
					// limit, no history is written.
					int oldLogIndex = Math.Max(count - maxPreservedLogs, 0);
					int recentLogIndex = Math.Max(count - maxPreservedFullLogs, 0);
					var sb = new StringBuilder();
					if (oldLogIndex < recentLogIndex)
					{
						sb.AppendLine("<History>");
						for (int i = oldLogIndex; i < recentLogIndex; i++)
						{
							ExtractOldSyncLog(records[i], sb);
							sb.AppendLine(syncLogEndMark);
						}
						sb.AppendLine("</History>").AppendLine();
					}

					for (int i = recentLogIndex; i < count; i++)
					{
						var item = records[i];
						sb.AppendLine(item);
						sb.AppendLine(syncLogEndMark);
					}

					return sb.ToString();
				}
				catch (Exception)
				{
					// Any parsing failure, such as a Substring past the end of a short record,
					// discards the whole result.
					return null;
				}
			}

			private static void ExtractOldSyncLog(string log, StringBuilder sb)
			{
				string notesSummary = null;
				string statisticsHistory = null;

				// A "<Summary " tag with attributes is split off so that chosen elements can be
				// copied later. A bare "<Summary>" part is copied whole.
				int notesIndex = log.IndexOf("<Summary ");
				if (notesIndex < 0)
				{
					notesIndex = log.IndexOf("<Summary>");
					if (notesIndex > 0)
					{
						statisticsHistory = log.Substring(notesIndex);
						log = log.Substring(0, notesIndex);
					}
				}
				else
				{
					notesSummary = log.Substring(notesIndex);
					log = log.Substring(0, notesIndex);
				}

				//start
				sb.Append("Date:").AppendLine(log.Substring(5, 19));

				//user
				int userIndex = log.IndexOf("User:", 24);
				string user;
				if (userIndex > 0)
				{
					userIndex += 5;
					// The user is either DEMO or exactly the 36 characters after "User:".
					user = string.Compare(log, userIndex, "DEMO", 0, 4) == 0 ? "DEMO" : log.Substring(userIndex, 36);
					sb.Append("User:").AppendLine(user);
				}
				else
				{
					sb.AppendLine("UnknownLogFormat");
					return;
				}

				// Copies the first line containing the key, from the key to the next newline.
				// Nothing is added if the key is at position 0 or has no newline after it.
				Action<string> addLine = (key) =>
				{
					int keyIndex = log.IndexOf(key);
					if (keyIndex > 0)
					{
						int index = log.IndexOf('\n', keyIndex);
						if (index > 0)
							sb.AppendLine(log.Substring(keyIndex, index - keyIndex).Trim());
					}
				};

				// The license line is copied only when the license is not reported valid.
				if (log.IndexOf("License: Valid") < 0)
					addLine("License: ");

				if (log.IndexOf("New Customization") > 0)
					addLine("New Customization ");
				else if (log.IndexOf("Customization NOT MODIFIED") < 0)
					addLine("Customization ");

				if (log.IndexOf("SomeChangesNotUploaded") > 0)
					sb.AppendLine("SomeChangesNotUploaded");

				//warnings
				for (int warnIndex = 0; (warnIndex = log.IndexOf("WARN: ", warnIndex)) > 0;)
				{
					// Each warning line is copied. A final warning with no newline after it ends
					// the loop.
					int index = log.IndexOf('\n', warnIndex);
					if (index < 0)
						break;

					sb.AppendLine(log.Substring(warnIndex, index - warnIndex).Trim());
					warnIndex = index;
				}

				// Copies only the first occurrence of the exception line, dropping the character
				// just before the newline. If the next non-blank text starts with "at ", that
				// first stack line is copied too.
				Action<string> addExceptionLines = (key) =>
				{
					int keyIndex = log.IndexOf(key);
					if (keyIndex > 0)
					{
						int index = log.IndexOf('\n', keyIndex);
						if (index > 0)
						{
							sb.AppendLine().AppendLine(log.Substring(keyIndex, index - 1 - keyIndex).Trim());

							while (index < log.Length && char.IsWhiteSpace(log[index]))
								index++;

							if (index < log.Length && string.Compare(log, index, "at ", 0, 3) == 0)
							{
								int atIndex = log.IndexOf('\n', index);
								if (atIndex > 0)
									sb.AppendLine(log.Substring(index, atIndex - index).Trim());
							}
						}
					}
				};
				addExceptionLines("WebRequestException: ");
				addExceptionLines("NullReferenceException: ");

				if (statisticsHistory != null)
				{
					sb.Append(statisticsHistory);
				}
				else if (notesSummary != null)
				{
					// Copies the first element from its start text through its closing text,
					// inclusive.
					Action<string, string> appendSummaryLine = (start, end) =>
					{
						int a = notesSummary.IndexOf(start);
						if (a >= 0)
						{
							int b = notesSummary.IndexOf(end, a);
							if (b > 0)
								sb.AppendLine(notesSummary.Substring(a, b - a + end.Length));
						}
					};
					appendSummaryLine("<Summary ", "/>");
					appendSummaryLine("<Times ", "/>");
					appendSummaryLine("<Error", "</Error>");
					appendSummaryLine("<UploadSync", "</UploadSync>");

					if (notesSummary.IndexOf("<IncSync>") > 0)
						sb.AppendLine("<IncSync/>");
					if (notesSummary.IndexOf("<FullSync>") > 0)
						sb.AppendLine("<FullSync/>");
				}
			}
		}

		/// <summary>
		/// Bits can be combined. NormalSync is zero, meaning no option is set.
		/// </summary>
		[Flags]
		public enum SyncFlags
		{
			NormalSync = 0,
			CrmOnlySync = 0x1,
			OmitCustomizationCheck = 0x2,
			OmitDeletePlugin = 0x4,
		}
	}
}
