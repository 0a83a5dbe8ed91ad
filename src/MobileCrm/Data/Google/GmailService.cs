using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Renvaren.Data;

namespace MobileCrm.Data.Google
{
	/// <summary>
	/// The Gmail REST API (v1) of the signed-in user: listing, history, batched gets and label changes, sending.
	/// </summary>
	public class GmailService : GoogleServiceBase
	{
		const string ApiUrl = "https://www.googleapis.com/gmail/v1/users/me/";
		const string BatchUrl = "https://www.googleapis.com/batch/gmail/v1";
		// The most calls the Gmail batch endpoint takes in one request.
		const int MaxBatchSize = 100;

		public GmailService(string refreshToken)
			: base(refreshToken)
		{
		}

		/// <summary>
		/// The ids of the messages matching the search query, newest first, listed in pages of maxResults.
		/// </summary>
		public IEnumerable<Message> Fetch(string query, int maxResults)
		{
			string pageToken = null;
			do
			{
				var url = ApiUrl + "messages?maxResults=" + maxResults + "&q=" + HttpUtility.UrlEncode(query);
				if (pageToken != null)
					url += "&pageToken=" + HttpUtility.UrlEncode(pageToken);
				var page = GetJson(url);
				pageToken = page.GetStringProperty("nextPageToken");
				var messages = page.GetArrayProperty<Dictionary<string, object>>("messages");
				if (messages != null)
					foreach (var m in messages)
						yield return ToMessage(m);
			} while (pageToken != null);
		}

		/// <summary>
		/// The history records after query.StartHistoryId. When that history is no longer available (404) one
		/// record without messages is returned, which asks the caller for a full listing.
		/// </summary>
		public IEnumerable<History> FetchHistory(HistoryQuery query)
		{
			string pageToken = null;
			do
			{
				var url = ApiUrl + "history?startHistoryId=" + query.StartHistoryId;
				if (query.MaxResults > 0)
					url += "&maxResults=" + query.MaxResults;
				if (pageToken != null)
					url += "&pageToken=" + HttpUtility.UrlEncode(pageToken);
				var page = GetJsonOrNull(url);
				if (page == null)
				{
					yield return new History();
					yield break;
				}
				pageToken = page.GetStringProperty("nextPageToken");
				var records = page.GetArrayProperty<Dictionary<string, object>>("history");
				if (records != null)
				{
					foreach (var h in records)
					{
						var messages = h.GetArrayProperty<Dictionary<string, object>>("messages");
						yield return new History { Id = h.GetStringProperty("id"), Messages = messages != null ? messages.Select(ToMessage).ToList() : new List<Message>() };
					}
				}
			} while (pageToken != null);
		}

		public MessageResponse FetchContent(MessageRequest request)
		{
			return Execute<MessageResponse>(request);
		}

		/// <summary>
		/// The replies to the requests, in the order of the requests.
		/// </summary>
		public IEnumerable<MessageResponse> FetchContent(List<MessageRequest> requests)
		{
			return Batch<MessageResponse>(requests.Cast<BaseBatchRequest>().ToList());
		}

		public MessageResponse Modify(ModifyMessageRequest request)
		{
			return Execute<MessageResponse>(request);
		}

		/// <summary>
		/// The replies to the label changes, in the order of the requests.
		/// </summary>
		public IEnumerable<MessageResponse> Modify(List<ModifyMessageRequest> requests)
		{
			return Batch<MessageResponse>(requests.Cast<BaseBatchRequest>().ToList());
		}

		public MessagePartBody FetchAttachment(string messageId, string attachmentId)
		{
			var body = new MessagePartBody();
			body.Parse(GetJson(ApiUrl + "messages/" + messageId + "/attachments/" + attachmentId));
			return body;
		}

		/// <summary>
		/// Sends the message given as URL-safe base64 RFC 2822 text, in the thread when one is given.
		/// </summary>
		public Message Send(string threadId, string raw)
		{
			var body = new Dictionary<string, object> { { "raw", raw } };
			if (!string.IsNullOrEmpty(threadId))
				body["threadId"] = threadId;
			return ToMessage(SendJson(ApiUrl + "messages/send", "POST", body));
		}

		/// <summary>
		/// Sends the RFC 2822 message read from the stream (multipart upload: the thread id, then the message).
		/// </summary>
		public Message SendStream(string threadId, Stream stream)
		{
			var boundary = "part_" + Guid.NewGuid().ToString("N");
			var meta = new StringBuilder();
			JsonFactory.StringifyDictionary(meta, string.IsNullOrEmpty(threadId) ? new Dictionary<string, object>() : new Dictionary<string, object> { { "threadId", threadId } }, true);
			var data = new MemoryStream();
			var head = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Type: application/json; charset=UTF-8\r\n\r\n" + meta + "\r\n--" + boundary + "\r\nContent-Type: message/rfc822\r\n\r\n");
			data.Write(head, 0, head.Length);
			stream.CopyTo(data);
			var tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
			data.Write(tail, 0, tail.Length);

			var req = CreateRequest("https://www.googleapis.com/upload/gmail/v1/users/me/messages/send?uploadType=multipart");
			req.Method = "POST";
			req.ContentType = "multipart/related; boundary=" + boundary;
			SetRequestData(req, data.ToArray());
			return ToMessage(ReadJson(req));
		}

		static Message ToMessage(Dictionary<string, object> m)
		{
			return new Message { Id = m.GetStringProperty("id"), ThreadId = m.GetStringProperty("threadId") };
		}

		Dictionary<string, object> GetJson(string url)
		{
			var req = CreateRequest(url);
			req.Method = "GET";
			return ReadJson(req);
		}

		Dictionary<string, object> GetJsonOrNull(string url)
		{
			try
			{
				return GetJson(url);
			}
			catch (HttpException ex)
			{
				if (ex.StatusCode != 404)
					throw;
				return null;
			}
		}

		/// <summary>
		/// Sends one request; an HTTP error reply is returned as the response's code and content (401 throws).
		/// </summary>
		T Execute<T>(BaseBatchRequest request) where T : BaseBatchResponse, new()
		{
			var req = CreateRequest(request.Url);
			req.Method = request.Method;
			var body = new StringBuilder();
			request.WriteRequest(body);
			if (body.Length > 0)
			{
				req.ContentType = request.ContentType;
				SetRequestData(req, Encoding.UTF8.GetBytes(body.ToString()));
			}
			var result = new T();
			try
			{
				using (var resp = req.GetResponse())
				using (var stream = resp.GetResponseStream())
				{
					result.ResponseCode = (int)((resp as HttpWebResponse)?.StatusCode ?? HttpStatusCode.OK);
					result.ContentType = resp.ContentType;
					result.ReadResponse(stream);
				}
			}
			catch (HttpException ex)
			{
				if (ex.StatusCode == 401)
					throw new UnauthorizedException(ex.Message, ex);
				result.ResponseCode = ex.StatusCode;
				result.ContentType = ex.ResponseType;
				result.ReadResponse(ex.ResponseText ?? string.Empty);
			}
			return result;
		}

		/// <summary>
		/// Sends the requests as multipart/mixed batches of up to 100 calls and returns the replies in request
		/// order (matched by Content-ID); a call without a reply gets code 599.
		/// </summary>
		IEnumerable<T> Batch<T>(IList<BaseBatchRequest> requests) where T : BaseBatchResponse, new()
		{
			for (int start = 0; start < requests.Count; start += MaxBatchSize)
			{
				int count = Math.Min(MaxBatchSize, requests.Count - start);
				var boundary = "batch_" + Guid.NewGuid().ToString("N");
				var sb = new StringBuilder();
				for (int i = 0; i < count; i++)
				{
					var request = requests[start + i];
					var body = new StringBuilder();
					request.WriteRequest(body);
					sb.Append("--").Append(boundary).Append("\r\nContent-Type: application/http\r\nContent-ID: <item").Append(i).Append(">\r\n\r\n");
					sb.Append(request.Method).Append(' ').Append(new Uri(request.Url).PathAndQuery).Append(" HTTP/1.1\r\n");
					if (body.Length > 0)
						sb.Append("Content-Type: ").Append(request.ContentType).Append("\r\n");
					sb.Append("\r\n").Append(body).Append("\r\n");
				}
				sb.Append("--").Append(boundary).Append("--\r\n");

				var req = CreateRequest(BatchUrl);
				req.Method = "POST";
				req.ContentType = "multipart/mixed; boundary=" + boundary;
				SetRequestData(req, Encoding.UTF8.GetBytes(sb.ToString()));
				string content, contentType;
				try
				{
					using (var resp = req.GetResponse())
					using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
					{
						contentType = resp.ContentType;
						content = reader.ReadToEnd();
					}
				}
				catch (HttpException ex)
				{
					if (ex.StatusCode == 401)
						throw new UnauthorizedException(ex.Message, ex);
					throw;
				}

				var results = new T[count];
				foreach (var part in SplitParts(content, contentType))
				{
					// Outer headers (Content-ID: <response-itemN>), a blank line, then the HTTP reply: status line,
					// headers, blank line, body.
					int index = GetItemIndex(part);
					int split = part.IndexOf("\n\n", StringComparison.Ordinal);
					if (index < 0 || index >= count || split < 0)
						continue;
					var inner = part.Substring(split + 2);
					int headEnd = inner.IndexOf("\n\n", StringComparison.Ordinal);
					var head = (headEnd < 0 ? inner : inner.Substring(0, headEnd)).Split('\n');
					var statusLine = head[0].Split(' ');
					var response = new T();
					int code;
					response.ResponseCode = statusLine.Length > 1 && int.TryParse(statusLine[1], out code) ? code : 599;
					foreach (var h in head)
						if (h.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase))
							response.ContentType = h.Substring(13).Trim();
					response.ReadResponse(headEnd < 0 ? string.Empty : inner.Substring(headEnd + 2).Trim());
					results[index] = response;
				}
				for (int i = 0; i < count; i++)
				{
					if (results[i] == null)
					{
						results[i] = new T { ResponseCode = 599 };
						results[i].ReadResponse(string.Empty);
					}
					yield return results[i];
				}
			}
		}

		static IEnumerable<string> SplitParts(string content, string contentType)
		{
			int b = contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
			var boundary = "--" + contentType.Substring(b + 9).Split(';')[0].Trim('"', ' ');
			foreach (var part in content.Replace("\r\n", "\n").Split(new[] { boundary }, StringSplitOptions.None))
			{
				var p = part.Trim('\n');
				if (p.Length > 0 && !p.StartsWith("--", StringComparison.Ordinal))
					yield return p;
			}
		}

		static int GetItemIndex(string part)
		{
			int i = part.IndexOf("<response-item", StringComparison.OrdinalIgnoreCase);
			if (i < 0)
				return -1;
			i += 14;
			int end = part.IndexOf('>', i);
			int index;
			return end > i && int.TryParse(part.Substring(i, end - i), out index) ? index : -1;
		}
	}
}
