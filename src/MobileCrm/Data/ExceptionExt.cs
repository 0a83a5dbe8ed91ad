using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Services.Protocols;
using System.Xml;

namespace MobileCrm.Data
{
	/// <summary>
	/// Extension helpers that turn exceptions into log text and user-facing messages, and pull
	/// readable text out of SOAP fault replies.
	/// </summary>
	public static class ExceptionExt
	{
		private static string _ExceptionToString(Exception ex)
		{
			bool slimStack = false;
			var httpException = ex as HttpException;
			var webException = ex as WebException;
			// A WebException is wrapped so its response body gets the same HTML/plain/long-text
			// handling as an HttpException.
			if (webException != null)
				httpException = new HttpException(webException);
			string result;
			if (webException != null)
				result = "WebException: " + webException.Status.ToString();
			else
				result = ex.GetType().ToString();
			string msg = ex.Message;
			if (!string.IsNullOrEmpty(msg))
				result += ": " + msg;

			if (httpException != null)
			{
				string responseText = httpException.ResponseText;
				// Response text already inside the message is not repeated.
				if (!string.IsNullOrEmpty(responseText) && !result.Contains(responseText))
				{
					if (responseText.StartsWith("<!DOCTYPE html")
						|| responseText.StartsWith("<!DOCTYPE HTML")
						|| responseText.Contains("<html") && responseText.Contains("</html>"))
					{
						result += Environment.NewLine + HtmlTools.RegexStripHTML(responseText) + Environment.NewLine;
					}
					else if (responseText.Length < 200)
					{
						result += responseText + Environment.NewLine;
					}
					else
					{
						result += Environment.NewLine + "HTTP BEGIN>" + Environment.NewLine;
						result += responseText + Environment.NewLine;
						result += "<HTTP END" + Environment.NewLine;
					}
				}
			}
			else
			{
				var renvarenSoap = ex as RenvarenSoapException;
				if (renvarenSoap != null)
				{
					if (!string.IsNullOrEmpty(renvarenSoap.ExtendedMessage))
					{
						result += Environment.NewLine + "<soap>" + renvarenSoap.ExtendedMessage + "</soap>";
					}
				}
				else
				{
					var webReqEx = ex as WebRequestException;
					if (webReqEx != null)
					{
						string ext = webReqEx.ExtendedInfo;
						if (ext != null)
							result += " | " + ext;

						// For timeouts the inner exception chain is left out, since it adds noise
						// without extra cause.
						if (!string.IsNullOrEmpty(msg) && msg.Contains("timed out"))
						{
							slimStack = true;
						}
					}
					else
					{
						var soap = ex as SoapException;
						if (soap != null && soap.Detail != null)
							result += Environment.NewLine + soap.Detail.InnerText + Environment.NewLine;
					}
				}
			}

			var aggreg = ex as AggregateException;
			// Every inner exception of an aggregate is printed, not just the first one that
			// InnerException exposes.
			if (aggreg != null && aggreg.InnerExceptions != null)
			{
				foreach (var inex in aggreg.InnerExceptions)
					result += " ---> " + Environment.NewLine + _ExceptionToString(inex) + Environment.NewLine + "   --- End of inner exception stack trace ---";
			}
			else if (ex.InnerException != null && !slimStack)
				result += " ---> " + Environment.NewLine + _ExceptionToString(ex.InnerException) + Environment.NewLine + "   --- End of inner exception stack trace ---";

			var stackTrace = ex.StackTrace;
			if (stackTrace != null)
				result += Environment.NewLine + stackTrace;
			return result;
		}

		/// <summary>
		/// Strips Mono debug suffixes such as " &lt;0x...&gt; in &lt;...&gt;" and " [0x...] in
		/// &lt;...&gt;" from each stack line, keeping the method name.
		/// </summary>
		private static string DropDebugInfo(string txt)
		{
			// Cheap pre-check: without "in " there is nothing to strip.
			if (txt.IndexOf("in ") < 0)
				return txt;
			char[] lines = new char[] { '\n', '\r' };
			try
			{
				int p = 0;
				while ((p = txt.IndexOf("> in <", p)) > 0)
				{
					var beg = txt.LastIndexOf(" <0x", p);
					if (beg > 0)
					{
						int end = txt.IndexOfAny(lines, beg);
						if (end > 0)
						{
							txt = txt.Substring(0, beg) + txt.Substring(end);
							// Moves the search position back by the removed length so it stays on
							// the shortened text.
							p -= end - beg;
						}
						else
						{
							// The last line has no line break, so everything from the marker to
							// the end is cut.
							txt = txt.Substring(0, beg);
							break;
						}
					}
					p++;
				}

				p = 0;
				while ((p = txt.IndexOf("] in <", p)) > 0)
				{
					var beg = txt.LastIndexOf(" [0x", p);
					if (beg > 0)
					{
						int end = txt.IndexOfAny(lines, beg);
						if (end > 0)
						{
							txt = txt.Substring(0, beg) + txt.Substring(end);
							p -= end - beg;
						}
						else
						{
							txt = txt.Substring(0, beg);
							break;
						}
					}
					p++;
				}
			}
			catch (Exception) { }
			return txt;
		}

		public static string ExceptionToString(this Exception ex)
		{
			var text = _ExceptionToString(ex);
			// Namespace prefixes are removed to keep the text short; DropDebugInfo runs last so
			// these replacements cannot bring back markers.
			text = text.Replace("System.", "");
			if (text.IndexOf("MobileCrm.Data.") >= 0)
			{
				text = text.Replace("MobileCrm.Data.Synchronization.", "");
				text = text.Replace("MobileCrm.Data.WebService.", "");
				text = text.Replace("MobileCrm.Data.SharePoint.", "SharePoint.");
			}
			text = text.Replace("Configuration ", "");
			text = text.Replace("IDatabase ", "");
			text = text.Replace("Mono.Data.Sqlite3.", "");
			text = DropDebugInfo(text);
			return text;
		}


		/// <summary>
		/// Builds a message for the user. With includeDetails false, a known HTTP status shows only
		/// its localized text.
		/// </summary>
		public static string GetExtendedMessage(this Exception exception, bool includeDetails = false)
		{
			// Java exceptions are answered only with their message or type name; the inner chain
			// is not followed.
#if __ANDROID__
			if (exception is Java.Lang.Exception ja)
			{
				var msg = ja.Message;
				if (string.IsNullOrEmpty(msg))
					msg = exception.GetType().Name;
				return msg;
			}
#endif
			var result = exception.Message;
			if (exception is WebException)
			{
				var webExc = exception as WebException;
				result = "HTTP Error " + webExc.Status.ToString();
				if (!string.IsNullOrEmpty(exception.Message))
					result += Environment.NewLine + exception.Message;
			}
			else if (exception is HttpException)
			{
				string processor = null;
				switch (((HttpException)exception).StatusCode)
				{
				case 401:
					processor = Localization.Get("ServerLoginFailed");
					break;
				case 403:
					processor = Localization.Get("HttpError403");
					break;
				case 404:
					processor = Localization.Get("HttpError404");
					break;
				case 408:
					processor = Localization.Get("HttpError408");
					break;
				}
				if (null != processor)
				{
					if (includeDetails)
						result = processor + Environment.NewLine + result;
					else
						result = processor;
				}
			}
			else if (exception is WebRequestException)
			{
				result = Localization.Get("WebRequestFailed") + ": " + result;
			}
			else if (includeDetails && exception is RenvarenSoapException)
			{
				string extended = ((RenvarenSoapException)exception).ExtendedMessage;
				if (!string.IsNullOrEmpty(extended))
				{
					result += Environment.NewLine + extended;
				}
			}
			//ok spearate cases done, now generalization for inner exception messages
			if (exception.InnerException != null)
			{
				// Inner messages are appended only when not already present, so repeated wrapping
				// does not duplicate text.
				string innerExc = GetExtendedMessage(exception.InnerException, false);
				if (string.IsNullOrEmpty(result))
				{
					result = innerExc;
				}
				else if (!result.Contains(innerExc))
				{
					result += Environment.NewLine + innerExc;
				}
			}
			if (string.IsNullOrEmpty(result))
				result = exception.GetType().Name;

			return result;
		}

		/// <summary>
		/// Finds the Fault element in an HTTP response body. If the body is not SOAP, fault gets
		/// the raw body cut to 500 chars plus " ..." and msg stays null.
		/// </summary>
		public static void AnalyzeSoapFault(this HttpException exception, out string msg, out string fault)
		{
			msg = null;
			fault = null;
			string response = exception.ResponseText;
			if (string.IsNullOrEmpty(response))
				return;

			try
			{   //maybe this is SOAP response ...
				using (StringReader sr = new StringReader(response))
				using (XmlReader reader = XmlReader.Create(sr, new XmlReaderSettings() { IgnoreComments = true, IgnoreProcessingInstructions = true, IgnoreWhitespace = true, CheckCharacters = false }))
				{
					do
					{
						if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "Fault")
						{
							AnalyzeSoapFault(reader, out msg, out fault);
							return;
						}
					} while (reader.Read());
				}
			}
			catch (Exception) { }
			//... or not.
			fault = response;
			if (fault.Length > 500)
			{
				fault = fault.Substring(0, 500) + " ...";
			}
		}

		/// <summary>
		/// Reads a Fault element from its start. fault gets a "| "-separated list of "path=value"
		/// entries; msg gets the best message found.
		/// </summary>
		public static void AnalyzeSoapFault(XmlReader xml, out string msg, out string fault)
		{
			msg = null;
			fault = null;
			List<string> raw = new List<string>();
			bool inst = false;
			int depth = 0;
			// msg priority: 3 for message/faultstring, 2 for detail.*.text, 1 for reason.*.text; a
			// lower source never replaces a higher one.
			int msg_prec = 0;
			Stack<string> el_stack = new Stack<string>();
			string keyValType = "KeyValuePairOfstringanyType";
			// Inside a KeyValuePairOfstringanyType, elements are not pushed, and the key becomes
			// the last part of the label.
			bool in_keyVal = false;
			string keyVal_key = null;
			string keyVal_val = null;
			string el_name = null;
			do
			{
				switch (xml.NodeType)
				{
				case XmlNodeType.Element:
					el_name = xml.LocalName;
					if (xml.LocalName == "StackTrace" || xml.LocalName == "TraceText")
					{
						// Stack traces are skipped whole; Skip leaves the reader on the next node,
						// so Read is not called here.
						xml.Skip();
						break;
					}
					if (!xml.IsEmptyElement)
					{
						++depth;
						if (xml.LocalName == keyValType)
						{
							in_keyVal = true;
						}
						else if (!in_keyVal)
						{
							el_stack.Push(xml.LocalName);
						}
					}
					xml.ReadStartElement();
					inst = true;
					break;
				case XmlNodeType.Text:
					string val = xml.Value;
					xml.Read();
					if (in_keyVal)
					{
						if (el_name == "key")
						{
							keyVal_key = val;
						}
						else if (el_name == "value")
						{
							keyVal_val = val;
						}
						// A pair is output only once both key and value are read. Call stacks and
						// Api* entries under ErrorDetails are dropped.
						if (keyVal_key == null || keyVal_val == null
							|| string.Compare(keyVal_key, "callstack", StringComparison.OrdinalIgnoreCase) == 0
							|| keyVal_key.StartsWith("Api") && el_stack.Contains("ErrorDetails"))
						{
							break;
						}
					}
					// Values already listed are not added twice.
					if (!raw.Contains(val))
					{
						if (inst)
						{
							inst = false;
							if (raw.Count > 0)
								raw.Add("| ");
							if (depth > 1)
							{
								string[] parents = el_stack.ToArray();
								int i = parents.Length - 1;
								// The outermost element (the Fault) is left out of the label; for
								// Fault/detail/text the label is "detail.text".
								string label = parents[--i];
								while (--i >= 0)
									label += "." + parents[i];
								if (in_keyVal)
									label += "." + keyVal_key;
								raw.Add(label + "=");
								label = label.ToLower();
								// && binds tighter than ||, so faultstring always takes the
								// message even if one was set before.
								if (msg_prec < 3 && label == "message" || label == "faultstring")
								{
									msg = val;
									msg_prec = 3;
								}
								else if (msg_prec < 2 && label.StartsWith("detail."))
								{
									if (label.EndsWith(".text"))
									{
										msg = val;
										msg_prec = 2;
									}
								}
								else if (msg_prec < 1 && label.StartsWith("reason.") && label.EndsWith(".text"))
								{
									msg = val;
									msg_prec = 1;
								}
							}
						}
						raw.Add(val);
					}
					break;
				case XmlNodeType.EndElement:
					if (in_keyVal)
					{
						if (xml.LocalName == keyValType)
						{
							in_keyVal = false;
							keyVal_val = null;
							keyVal_key = null;
						}
					}
					else
					{
						el_stack.Pop();
					}
					xml.ReadEndElement();
					--depth;
					break;
				default:
					xml.Skip();
					break;
				}
			} while (depth > 0);

			var sb = new StringBuilder();
			foreach (string part in raw)
			{
				string str = part;
				int i = str.IndexOf("ObjectTypeCode:");
				if (i >= 0)
				{
					i += "ObjectTypeCode:".Length;
					while (str.Length > i && char.IsWhiteSpace(str[i]))
						i++;
					int code = 0;
					// The digits after "ObjectTypeCode:" are parsed, e.g. "ObjectTypeCode: 2"
					// gives 2, and a matching entity name is inserted after them.
					while (str.Length > i && char.IsDigit(str[i]))
						code = code * 10 + (str[i++] - '0');
					if (code > 0)
					{
						MetaEntity me = Metadata.Entities.FirstOrDefault(ent => ent.Value.ObjectTypeCode == code).Value;
						if (me != null)
							str = str.Insert(i, "(" + me.Name + ")");
					}
				}
				// Parts longer than 400 chars are cut to 350 plus "...".
				if (str.Length > 400)
					str = str.Substring(0, 350) + "...";
				sb.Append(str);
			}
			fault = sb.ToString();
			if (msg != null)
			{
				int i = fault.IndexOf(msg);
				int j = i + msg.Length;
				// When msg first appears as a whole "label=value" entry, that entry is removed
				// from fault so the text is not shown twice.
				if (i > 0 && fault[i - 1] == '=')
				{   //msg pattern appears first and not in error message; better omit the faultstring
					if (j >= fault.Length || fault[j] == '|')
					{
						do
						{
							i--;
						} while (i > 0 && fault[i] != '|');
						fault = fault.Remove(i, j - i);
					}
				}
				msg = msg.Trim();
				// Messages longer than 250 chars are cut to 200 plus "...".
				if (msg.Length > 250)
				{
					msg = msg.Substring(0, 200) + "...";
				}
			}
		}

	}

	/// <summary>
	/// Enumerator that can report emptiness in advance by reading the first item and handing it
	/// back on the first MoveNext.
	/// </summary>
	public class CheckEmptyEnumerator<T> : IEnumerator<T>
	{
		private State state = State.Intact;
		private IEnumerator<T> m_enumerator;

		private enum State
		{
			Intact = 0,
			Tested = 1,
			Enumerating = 2,
			Empty = -1
		}

		public CheckEmptyEnumerator(IEnumerator<T> enumerator)
		{
			m_enumerator = enumerator;
		}

		public CheckEmptyEnumerator(IEnumerable<T> enumerable)
		{
			m_enumerator = enumerable.GetEnumerator();
		}

		public bool IsEmpty()
		{
			if (state == State.Intact)
				state = m_enumerator.MoveNext() ? State.Tested : State.Empty;
			return state == State.Empty;
		}

		public T Current
		{
			get
			{
				// After IsEmpty has moved to the first item, Current is invalid until MoveNext is
				// called, as for a new enumerator.
				if (state == State.Tested)
					throw new System.InvalidOperationException();
				return m_enumerator.Current;
			}
		}

		public bool MoveNext()
		{
			if (state != State.Enumerating)
			{
				if (state == State.Tested)
				{
					// The first item was already read by IsEmpty, so this step only changes state.
					state = State.Enumerating;
					return true;
				}
				else if (state == State.Empty)
				{
					return false;
				}
			}
			bool ret = m_enumerator.MoveNext();
			if (state == State.Intact)
				state = ret ? State.Enumerating : State.Empty;
			return ret;
		}

		public void Dispose()
		{
			if (m_enumerator != null)
			{
				m_enumerator.Dispose();
				m_enumerator = null;
			}
		}

		#region IEnumerator Members

		System.Object System.Collections.IEnumerator.Current
		{
			get { return Current; }
		}

		public void Reset()
		{
			throw new NotSupportedException();
		}

		#endregion
	}
}
