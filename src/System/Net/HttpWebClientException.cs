/*
 * Exceptions for failed web requests that carry timing, network and HTTP response details.
 * WebRequestException holds duration and network info and joins them into ExtendedInfo.
 * HttpException takes its status, body text, content type, WWW-Authenticate header and response
 * URI either from a WebException or from values passed in, and reads the body at construction.
 * Message is rebuilt on each read from the stored web error plus the status text and code.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.IO;
using System.Text;

#pragma warning disable 0109

namespace System.Net {
	public class WebRequestException : Exception {

		public WebRequestException() { }
		public WebRequestException(string msg, Exception innerException) : base(msg, innerException) { }

		public int RequestDuration { get; set; }
		public string NetworkTypeInfo { get; set; }

		/// <summary>
		/// Example: NetworkTypeInfo "wifi" with a duration of 120 gives "NetInfo: wifi | Duration:
		/// 120ms". With neither value set, it returns null rather than an empty string.
		/// </summary>
		public string ExtendedInfo {
			get {
				string net = string.IsNullOrEmpty(NetworkTypeInfo) ? "" : "NetInfo: " + NetworkTypeInfo;
				if (RequestDuration > 0) {
					if (net.Length > 0) net += " | ";
					net += "Duration: " + RequestDuration + "ms";
				}
				return net.Length > 0 ? net : null;
			}
		}
	}

	public class HttpException : WebRequestException {

		private string m_webError;

		public int StatusCode { get; private set; }
		public string StatusDescription { get; private set; }
		public string WWWAuthenticate { get; private set; }
		public string ResponseText { get; private set; }
		public string ResponseType { get; set; }

		/// <summary>
		/// With no stored web error, status 404 "Not Found" gives "HTTP Error Not Found (404)".
		/// Otherwise the description and the code are appended only when the error text does not
		/// already contain them. Codes below 100 are left out.
		/// </summary>
		public override string Message {
			get {
				if (string.IsNullOrEmpty(m_webError)) {
					string error = "HTTP Error " + StatusDescription;
					if (StatusCode >= 100) error += " (" + StatusCode + ")";
					return error;
				} else {
					string error = m_webError;
					if (error.IndexOf(StatusDescription) < 0)
						error += Environment.NewLine + "HTTP Error " + StatusDescription;
					if (StatusCode >= 100) {
						string code = StatusCode.ToString();
						if (error.IndexOf(code) < 0)
							error += " (" + code + ")";
					}
					return error;
				}
			}
		}

		/// <summary>
		/// The WebException's Status enum seeds the code and description. An HttpWebResponse then
		/// replaces them with the real HTTP status. The body is read and the response is disposed
		/// here, so the caller cannot read it afterwards.
		/// </summary>
		public HttpException(WebException ex) {
			m_webError = ex.Message;
			StatusCode = (int)ex.Status;
			StatusDescription = ex.Status.ToString();
			var hwr = ex.Response as HttpWebResponse;
			if (hwr != null) {
				StatusCode = (int)hwr.StatusCode;
				StatusDescription = hwr.StatusDescription;
			}
			var response = ex.Response;
			if (response != null) {
				ResponseType = response.ContentType;
				ResponseText = GetResponseBodyText(response);
				WWWAuthenticate = response.Headers["WWW-Authenticate"];
				if (response != null) {
					ResponseUri = response.ResponseUri;
					response.Dispose();
				}
			}
		}

		/// <summary>
		/// Unlike the WebException constructor, this one reads the body but leaves the response
		/// undisposed.
		/// </summary>
		public HttpException(int statusCode, string statusDescription, WebResponse response, Exception innerException = null)
			: base("HTTP Error ", innerException) {
			StatusCode = statusCode;
			StatusDescription = statusDescription;
			if (response != null) {
				ResponseText = GetResponseBodyText(response);
				WWWAuthenticate = response.Headers["WWW-Authenticate"];
				ResponseType = response.ContentType;
				ResponseUri = response.ResponseUri;
			}
		}

		/// <summary>
		/// Response always returns null, and Status always returns ProtocolError, whatever the
		/// input was.
		/// </summary>
		public WebResponse Response { get { return null; } }
		public virtual Uri ResponseUri { get; private set; }
		public WebExceptionStatus Status { get { return WebExceptionStatus.ProtocolError; } }

		/// <summary>
		/// Reads the whole body as UTF-8. Any failure returns a marker string instead of throwing,
		/// so building the exception does not fail because of the body.
		/// </summary>
		private static string GetResponseBodyText(WebResponse response) {
			try {
				using (var r = response.GetResponseStream()) {
					return new StreamReader(r, Encoding.UTF8).ReadToEnd();
				}
			} catch {
				return "===error parsing response===";
			}
		}

		/// <summary>
		/// Compares the prefix char by char, with no string allocation.
		/// </summary>
		private static bool StartsWith(StringBuilder sb, string m) {
			if (sb.Length < m.Length) return false;
			for (int i = 0; i < m.Length; i++)
				if (sb[i] != m[i]) return false;
			return true;
		}
	}
}
