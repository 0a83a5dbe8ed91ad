/*
 * Parses a Gmail message resource from JSON, given either as a stream or as a string; both entry
 * points build an XmlReader and share one private parser. The parser first checks the status code
 * inherited from the batch response: a non-2xx response leaves every message field unset. On
 * success it reads the top-level fields and hands the "payload" dictionary to MessagePart, which
 * parses headers, body and nested parts recursively. The label and header helpers then read that
 * parsed state, so they give false or null until parsing has filled it.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;

namespace MobileCrm.Data.Google
{
	public class MessageResponse : BaseBatchResponse
	{
		public sealed override void ReadResponse(Stream stream)
		{
			using (XmlReader reader = JsonReaderWriterFactory.CreateJsonReader(stream, XmlDictionaryReaderQuotas.Max))
				ReadResponse(reader);
		}

		public sealed override void ReadResponse(string content)
		{
			using (XmlReader reader = JsonFactory.CreateReader(content))
				ReadResponse(reader);
		}

		void ReadResponse(XmlReader reader)
		{
			// For a non-2xx response, a JSON error body keeps its code, and Error is not set here.
			// Any other body, including one with no ContentType, becomes 599 "Invalid Response";
			// for example, a 404 with "text/html" is reported as 599.
			if (ResponseCode < 200 || ResponseCode >= 300)
			{
				if (string.IsNullOrEmpty(ContentType) || ContentType.IndexOf("json") < 0)
				{
					ResponseCode = 599;
					Error = "Invalid Response";
				}

				return;
			}

			try
			{
				// The JSON reader wraps the object in a root element, so that element is entered
				// before the dictionary parse and closed after it.
				reader.ReadStartElement();
				var d = JsonFactory.ParseAsDictionary(reader);
				reader.ReadEndElement();

				Id = GetValue(d, "id");
				ThreadId = GetValue(d, "threadId");
				Snippet = GetValue(d, "snippet");

				// historyId arrives as a string and is converted only when it is present and
				// non-empty.
				var historyId = GetValue(d, "historyId");
				if (!string.IsNullOrEmpty(historyId))
					HistoryId = ulong.Parse(historyId);

				LabelIds = GetValueOrDefault<IList<object>>(d, "labelIds");

				var pload = GetValueOrDefault<IDictionary<string, object>>(d, "payload");
				if (pload != null)
				{
					Payload = new MessagePart();
					Payload.Parse(pload);
				}
			}
			catch (Exception ex)
			{
				// Any parse failure, such as a non-numeric historyId, is stored as the full
				// exception text with code 598, which keeps it apart from the 599 used for
				// non-JSON errors.
				Error = ex.ToString();
				ResponseCode = 598;
			}
		}

		internal static string GetValue(IDictionary<string, object> d, string name)
		{
			return GetValueOrDefault<string>(d, name);
		}

		/// <summary>
		/// Returns the stored value only when the key exists and holds a T. A value of another type
		/// falls back to defaultValue, so a number stored under "id" gives null from GetValue.
		/// </summary>
		internal static T GetValueOrDefault<T>(IDictionary<string, object> d, string name, T defaultValue = null) where T : class
		{
			object value;
			if (d.TryGetValue(name, out value))
			{
				T v = value as T;
				if (v != null)
					return v;
			}

			return defaultValue;
		}

		public string Error { get; set; }

		public string Id { get; set; }
		public string ThreadId { get; set; }
		public IList<object> LabelIds { get; set; }
		public string Snippet { get; set; }
		public ulong? HistoryId { get; set; }
		public MessagePart Payload { get; set; }

		/// <summary>
		/// Null when there is no payload or the Date header is missing or empty; otherwise the
		/// header is converted by Rfc2822DateTime.
		/// </summary>
		public DateTime? Date()
		{
			var date = Header("Date");
			if (!string.IsNullOrEmpty(date))
				return Rfc2822DateTime.StringToDate(date);

			return null;
		}

		public bool IsTrash()
		{
			return ContainsLabel("TRASH");
		}

		public bool IsUnread()
		{
			return ContainsLabel("UNREAD");
		}

		/// <summary>
		/// True only when the payload has exactly one header and that header is "From" in any
		/// letter case; zero headers or several headers give false.
		/// </summary>
		public bool IsConversation()
		{
			if (this.Payload == null || this.Payload.Headers == null)
				return false;

			var h = this.Payload.Headers;
			if (h.Count == 1)
				return h[0].Key.Equals("From", StringComparison.OrdinalIgnoreCase);

			return false;
		}

		public bool IsSent()
		{
			return ContainsLabel("SENT");
		}

		/// <summary>
		/// Uses object equality on the raw label list, so the match is exact and case-sensitive.
		/// </summary>
		internal bool ContainsLabel(string labelId)
		{
			return LabelIds != null && LabelIds.Contains(labelId);
		}

		public bool HasHeaders()
		{
			return Payload != null && Payload.Headers != null;
		}

		public string Header(string headerName)
		{
			return Payload != null ? Payload.Header(headerName) : null;
		}
	}

	public class MessagePart
	{
		/// <summary>
		/// Returns the first header whose name matches ignoring case, so a later duplicate of that
		/// header is never returned.
		/// </summary>
		public string Header(string headerName)
		{
			if (this.Headers != null)
			{
				foreach (var h in Headers)
					if (string.Compare(h.Key, headerName, StringComparison.OrdinalIgnoreCase) == 0)
						return h.Value;
			}

			return null;
		}

		public List<KeyValuePair<string, string>> Headers { get; set; }
		public string FileName { get; set; }
		public string MimeType { get; set; }
		public MessagePartBody Body { get; set; }
		public List<MessagePart> Parts { get; set; }
		
		/// <summary>
		/// Headers is always created, even when empty, so HasHeaders is true for any parsed
		/// payload. Body and Parts stay null when those keys are absent.
		/// </summary>
		public void Parse(IDictionary<string, object> p)
		{
			this.MimeType = MessageResponse.GetValue(p, "mimeType");
			this.FileName = MessageResponse.GetValue(p, "filename");

			this.Headers = new List<KeyValuePair<string, string>>();
			var hl = MessageResponse.GetValueOrDefault<IList<object>>(p, "headers");
			if (hl != null)
			{
				// Each header entry is read through its "name" and "value" keys as strings.
				foreach (IDictionary<string, object> h in hl)
					this.Headers.Add(new KeyValuePair<string, string>((string)h["name"], (string) h["value"]));
			}

			var body = MessageResponse.GetValueOrDefault<IDictionary<string, object>>(p, "body");
			if (body != null)
			{
				this.Body = new MessagePartBody();
				this.Body.Parse(body);
			}

			var pl = MessageResponse.GetValueOrDefault<IList<object>>(p, "parts");
			if (pl != null)
			{
				this.Parts = new List<MessagePart>();
				foreach (Dictionary<string, object> pd in pl)
				{
					var np = new MessagePart();
					np.Parse(pd);
					this.Parts.Add(np);
				}
			}
		}
	}

	public class MessagePartBody
	{
		public string AttachmentId { get; set; }
		public string Data { get; set; }
		public int? Size { get; set; }

		public void Parse(IDictionary<string, object> p)
		{
			this.AttachmentId = MessageResponse.GetValue(p, "attachmentId");
			this.Data = MessageResponse.GetValue(p, "data");
			var sizeString = MessageResponse.GetValue(p, "size");
			// Size stays null when "size" is missing or empty.
			if (!string.IsNullOrEmpty(sizeString))
				this.Size = int.Parse(sizeString);
		}
	}
}
