using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace MobileCrm.Data.WebService
{
	/// <summary>
	/// Base of the HTTP web-service clients. A call writes its request as XML, either raw (POSTed to Url + action)
	/// or wrapped in a SOAP 1.1 envelope (POSTed to Url with the action as SOAPAction), and reads the XML reply
	/// (for SOAP, from inside the Body); a SOAP fault or a Fault element becomes a RenvarenSoapException.
	/// </summary>
	public class WebServiceBase : IDisposable
	{
		const string SoapEnvelopeNs = "http://schemas.xmlsoap.org/soap/envelope/";
		const string Soap12EnvelopeNs = "http://www.w3.org/2003/05/soap-envelope";

		/// <summary>Settings for reading replies (null: the defaults of XmlResponse).</summary>
		protected XmlReaderSettings m_xmlReaderSettings;
		/// <summary>Settings for writing requests by hand (UTF-8 without a byte order mark).</summary>
		protected XmlWriterSettings m_xmlWriterSettings = new XmlWriterSettings { Encoding = new UTF8Encoding(false) };

		/// <summary>Called once per request with the kind of service it went to.</summary>
		public static Action<WebServiceKind> ApiCallLogger;

		public WebServiceBase()
		{
			Timeout = 100000;
			PreAuthenticate = true;
		}

		public string Url { get; set; }
		/// <summary>Plain XML over HTTP instead of SOAP.</summary>
		public bool IsRaw { get; set; }
		public string UserAgent { get; set; }
		public int Timeout { get; set; }
		public ICredentials Credentials { get; set; }
		public bool PreAuthenticate { get; set; }
		/// <summary>SOAP 1.2 envelope (the action goes into the Content-Type) instead of SOAP 1.1.</summary>
		public bool Version12 { get; set; }
		public bool AllowAutoRedirect { get; set; }
		/// <summary>Asks for gzip/deflate replies and unpacks them.</summary>
		public bool EnableDecompression { get; set; }
		/// <summary>Server clock minus device clock, in seconds, from the Date header of the last reply.</summary>
		public double ServerTimeDiff { get; protected set; }
		/// <summary>UTC time the last request was sent.</summary>
		public DateTime RequestSentDate { get; protected set; }
		/// <summary>Requests sent by this service.</summary>
		public int NumApiCalls { get; private set; }
		/// <summary>The Date header of the last reply, as the server sent it (RFC 1123).</summary>
		public string ResponseServerDate { get; protected set; }
		/// <summary>Log of the sync run using this service: message (a format with one argument) and argument.</summary>
		public Action<string, string> Log { get; set; }

		/// <summary>Extra HTTP headers sent with every request.</summary>
		protected virtual Dictionary<string, string> GetCustomHeaders()
		{
			return null;
		}

		#region Requests

		public HttpWebRequestSync CreateRequest(string action = null)
		{
			string url = Url;
			if (!string.IsNullOrEmpty(action))
				url = action.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? action : (url ?? "") + action;
			return CreateRequestForUri(new Uri(url));
		}

		public HttpWebRequestSync CreateRequestForUri(Uri uri)
		{
			var req = HttpRequestFactory.Create(uri);
			req.Timeout = Timeout;
			req.Credentials = Credentials;
			req.PreAuthenticate = PreAuthenticate && Credentials != null;
			req.AllowAutoRedirect = AllowAutoRedirect;
			if (EnableDecompression)
				req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
			if (UserAgent != null)
				req.UserAgent = UserAgent;
			var headers = GetCustomHeaders();
			if (headers != null)
				foreach (var h in headers)
				{
					if (string.Equals(h.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
						req.ContentType = h.Value;
					else
						req.Headers[h.Key] = h.Value;
				}
			return req;
		}

		/// <summary>Adds "param=value" (value URL-encoded) to a query or form body, with '&' between pairs.</summary>
		protected static void AppendUrlEncoded(StringBuilder sb, string param, string value)
		{
			if (sb.Length > 0 && sb[sb.Length - 1] != '?')
				sb.Append('&');
			sb.Append(param).Append('=').Append(Uri.EscapeDataString(value ?? ""));
		}

		public static void SetRequestData(HttpWebRequestSync request, byte[] data)
		{
			request.SetBody(data);
		}

		/// <summary>Sends the rest of the stream as the body; closeStream closes it afterwards.</summary>
		public static void SetRequestData(HttpWebRequestSync request, Stream data, bool closeStream)
		{
			var buffer = new MemoryStream();
			data.CopyTo(buffer);
			if (closeStream)
				data.Close();
			request.SetBody(buffer.ToArray());
		}

		public static void SetCookies(HttpWebRequestSync request, string cookies)
		{
			request.SetCookies(cookies);
		}

		/// <summary>Sends the request; an HTTP error with a reply body comes back as that reply.</summary>
		public static WebResponse GetWebResponse(object request)
		{
			try
			{
				return ((HttpWebRequestSync)request).GetResponse();
			}
			catch (WebException ex)
			{
				if (ex.Response == null)
					throw;
				return ex.Response;
			}
		}

		/// <summary>Cookies set by the reply (Set-Cookie), by name.</summary>
		public static Dictionary<string, string> GetCookies(WebResponse response)
		{
			var cookies = new Dictionary<string, string>();
			string[] values = response.Headers.GetValues("Set-Cookie");
			if (values == null)
				return cookies;
			foreach (var header in values)
			{
				// Several cookies may share one header, separated by commas that are not inside an Expires date.
				foreach (var cookie in System.Text.RegularExpressions.Regex.Split(header, @",(?=\s*[^;=\s]+=)"))
				{
					string pair = cookie.Split(';')[0];
					int eq = pair.IndexOf('=');
					if (eq > 0)
						cookies[pair.Substring(0, eq).Trim()] = pair.Substring(eq + 1).Trim();
				}
			}
			return cookies;
		}

		/// <summary>Sends the request and reads a JSON object reply; plain values come back as strings.</summary>
		public static Dictionary<string, object> GetJsonResponse(HttpWebRequestSync request)
		{
			using (var response = request.GetResponse())
			using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
			{
				var json = JObject.Parse(reader.ReadToEnd());
				var result = new Dictionary<string, object>();
				foreach (var p in json.Properties())
				{
					if (p.Value is JValue v)
						result[p.Name] = v.Value == null ? null : Convert.ToString(v.Value, CultureInfo.InvariantCulture);
					else
						result[p.Name] = p.Value.ToString(Newtonsoft.Json.Formatting.None);
				}
				return result;
			}
		}

		/// <summary>Writes the calling application's identification (name, version, platform).</summary>
		public static void WriteMobileClient(XmlWriter writer)
		{
			writer.WriteStartElement("MobileClient");
			var config = Configuration.Instance;
			if (config != null)
			{
				writer.WriteElementString("Application", config.AssemblyName);
				writer.WriteElementString("Version", config.ApplicationVersion);
				writer.WriteElementString("Platform", config.GetPlatform());
			}
			writer.WriteElementString("Language", CultureInfo.CurrentUICulture.Name);
			writer.WriteEndElement();
		}

		/// <summary>Trims the URL and its trailing '/', adding https:// (or http:// when not secure) when it has no scheme.</summary>
		public static string FixUrl(string url, bool secure)
		{
			if (string.IsNullOrEmpty(url))
				return url;
			url = url.Trim().TrimEnd('/');
			if (url.IndexOf("://", StringComparison.Ordinal) < 0)
				url = (secure ? "https://" : "http://") + url;
			return url;
		}

		/// <summary>With false, server certificates are accepted without validation.</summary>
		public static void EnableCertificateValidation(bool enable)
		{
			ServicePointManager.ServerCertificateValidationCallback = enable ? null : (RemoteCertificateValidationCallback)((s, c, ch, e) => true);
		}

		/// <summary>Chooses the HTTP stack; this build has one (HttpWebRequest based), used in both modes.</summary>
		public static void SetWebRequestFactory(bool native)
		{
			HttpRequestFactory.SetWebRequestFactory(Renvaren.Data.DotNetHttpWebRequest.Create, Renvaren.Data.DotNetHttpWebRequest.Create);
		}

		static WebServiceKind KindOf(Uri uri)
		{
			string host = uri.Host.ToLowerInvariant();
			if (host.Contains("dynamics.com") || host.Contains("crm"))
				return WebServiceKind.Dynamics;
			if (host.Contains("salesforce.com") || host.Contains("force.com"))
				return WebServiceKind.Salesforce;
			if (host.Contains("sharepoint.com"))
				return WebServiceKind.SharePoint;
			if (host.Contains("box.com"))
				return WebServiceKind.BoxDrive;
			if (host.Contains("dropbox"))
				return WebServiceKind.DropBox;
			if (host.Contains("onedrive") || host.Contains("graph.microsoft.com"))
				return WebServiceKind.OneDrive;
			if (host.Contains("googleapis.com"))
				return WebServiceKind.GoogleService;
			if (host.Contains("docusign"))
				return WebServiceKind.Docusign;
			if (host.Contains("universign"))
				return WebServiceKind.Universign;
			return WebServiceKind.Unknown;
		}

		#endregion

		#region Invoke

		/// <summary>
		/// Builds and starts a call: writes the body (and SOAP headers) and returns the request, which
		/// InternalEndInvoke, XmlResponse or InvokeRawHandler then send.
		/// </summary>
		protected object InternalBeginInvoke(string action, object context, Action<XmlWriter, object> writeBody, Action<XmlWriter> writeHeaders = null)
		{
			HttpWebRequestSync request = IsRaw ? CreateRequest(action) : CreateRequest(null);
			request.Method = "POST";
			var buffer = new MemoryStream();
			string text = null;
			using (var w = XmlWriter.Create(buffer, new XmlWriterSettings { Encoding = new UTF8Encoding(false), OmitXmlDeclaration = IsRaw }))
			{
				if (IsRaw)
				{
					text = WriteRawRequest(w, action, context, writeBody);
				}
				else
				{
					string ns = Version12 ? Soap12EnvelopeNs : SoapEnvelopeNs;
					w.WriteStartElement("s", "Envelope", ns);
					if (writeHeaders != null)
					{
						w.WriteStartElement("s", "Header", ns);
						writeHeaders(w);
						w.WriteEndElement();
					}
					w.WriteStartElement("s", "Body", ns);
					writeBody?.Invoke(w, context);
					w.WriteEndElement();
					w.WriteEndElement();
				}
			}
			if (!IsRaw && Version12)
				request.ContentType = "application/soap+xml; charset=utf-8; action=\"" + action + "\"";
			if (request.ContentType == null)
				request.ContentType = "text/xml; charset=utf-8";
			if (!IsRaw && !Version12)
				request.Headers["SOAPAction"] = "\"" + action + "\"";
			request.SetBody(text != null ? Encoding.UTF8.GetBytes(text) : buffer.ToArray());
			return request;
		}

		/// <summary>
		/// Writes the body of a raw request (by default what writeRequest writes). A non-null result is sent
		/// as the body text instead of the XML written.
		/// </summary>
		protected virtual string WriteRawRequest(XmlWriter writer, string action, object context, Action<XmlWriter, object> writeRequest)
		{
			writeRequest?.Invoke(writer, context);
			return null;
		}

		/// <summary>Reads the result of a raw reply (by default with readResponse).</summary>
		protected virtual object ReadRawResponse(XmlReader reader, Func<XmlReader, object> readResponse)
		{
			return readResponse(reader);
		}

		/// <summary>Sends the request and reads the reply with readResult.</summary>
		protected object InternalEndInvoke(object request, Func<XmlReader, object> readResult)
		{
			using (var response = new XmlResponse(request, !IsRaw, this, m_xmlReaderSettings))
			{
				if (readResult == null)
					return null;
				return IsRaw ? ReadRawResponse(response.Reader, readResult) : readResult(response.Reader);
			}
		}

		/// <summary>Sends the request and hands the reply stream to handler (a SOAP fault is thrown first).</summary>
		protected void InvokeRawHandler(bool isRaw, object request, Action<Stream> handler)
		{
			using (var response = Send((HttpWebRequestSync)request))
			{
				if (IsError(response))
				{
					using (var xml = new XmlResponse(response, !isRaw, this, null, false))
					{
					}
				}
				using (var stream = response.GetResponseStream())
					handler(stream);
			}
		}

		public object Invoke(string action, object context, Action<XmlWriter, object> writeBody, Func<XmlReader, object> readResult)
		{
			return Invoke(action, context, writeBody, null, readResult);
		}

		public object Invoke(string action, object context, Action<XmlWriter, object> writeBody, Action<XmlWriter> writeHeaders, Func<XmlReader, object> readResult)
		{
			return InternalEndInvoke(InternalBeginInvoke(action, context, writeBody, writeHeaders), readResult);
		}

		WebResponse Send(HttpWebRequestSync request)
		{
			RequestSentDate = DateTime.UtcNow;
			NumApiCalls++;
			var logger = ApiCallLogger;
			if (logger != null)
				logger(KindOf(request.RequestUri));
			var response = GetWebResponse(request);
			DateTime serverDate;
			string date = response.Headers["Date"];
			ResponseServerDate = date;
			if (date != null && DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out serverDate))
				ServerTimeDiff = (serverDate - DateTime.UtcNow).TotalSeconds;
			return response;
		}

		static bool IsError(WebResponse response)
		{
			int code = HttpRequestFactory.GetResponseCode(response);
			return code >= 400;
		}

		/// <summary>Reads a Fault element (SOAP 1.1, SOAP 1.2 or plain) into an exception carrying the fault XML.</summary>
		public static Exception ParseException(XmlReader reader, string extendedMessage = null)
		{
			var fault = (XElement)XNode.ReadFrom(reader);
			string message = fault.Descendants().Where(e => e.Name.LocalName == "faultstring" || e.Name.LocalName == "Text" || e.Name.LocalName == "Message")
				.Select(e => e.Value).FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? fault.Value;
			return new RenvarenSoapException(message) { ExtendedMessage = extendedMessage ?? fault.ToString() };
		}

		#endregion

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
		}

		/// <summary>
		/// The XML reply of a request. With setDefaults (SOAP) the reader is placed on the first element inside the
		/// Body, and a SOAP fault is thrown; an HTTP error reply without XML becomes a WebException.
		/// With storeXml the reply text is kept in Xml.
		/// </summary>
		public class XmlResponse : IDisposable
		{
			WebResponse m_response;

			public XmlResponse(object request, bool setDefaults, WebServiceBase service, XmlReaderSettings settings = null, bool storeXml = false)
			{
				try
				{
					m_response = request as WebResponse ?? service.Send((HttpWebRequestSync)request);
				}
				catch (HttpException ex)
				{
					ThrowFault(ex.ResponseText, setDefaults);
					throw;
				}
				settings = settings ?? new XmlReaderSettings { IgnoreComments = true, IgnoreProcessingInstructions = true, IgnoreWhitespace = true };
				Stream stream = m_response.GetResponseStream();
				bool error = IsError(m_response);
				if (storeXml || error)
				{
					using (var r = new StreamReader(stream, Encoding.UTF8))
						Xml = r.ReadToEnd();
					stream = new MemoryStream(Encoding.UTF8.GetBytes(Xml));
					if (error && !Xml.TrimStart().StartsWith("<"))
						throw new WebException(HttpRequestFactory.GetResponseCode(m_response) + " " + Xml, null, WebExceptionStatus.ProtocolError, m_response);
				}
				Reader = XmlReader.Create(stream, settings);
				Reader.MoveToContent();
				if (setDefaults && Reader.LocalName == "Envelope")
				{
					Reader.ReadStartElement();
					if (Reader.LocalName == "Header")
						Reader.Skip();
					Reader.ReadStartElement("Body", Reader.NamespaceURI);
					Reader.MoveToContent();
				}
				if (Reader.NodeType == XmlNodeType.Element && Reader.LocalName == "Fault")
					throw ParseException(Reader, Xml);
				if (error)
					throw new WebException(HttpRequestFactory.GetResponseCode(m_response) + " " + Xml, null, WebExceptionStatus.ProtocolError, m_response);
			}

			public XmlReader Reader { get; private set; }
			public string Xml { get; private set; }
			public WebResponse WebResponse { get { return m_response; } }

			/// <summary>Throws the fault an HTTP error reply carries, if it is one.</summary>
			static void ThrowFault(string text, bool soap)
			{
				if (string.IsNullOrEmpty(text) || !text.TrimStart().StartsWith("<"))
					return;
				try
				{
					var doc = XElement.Parse(text);
					var fault = doc.DescendantsAndSelf().FirstOrDefault(e => e.Name.LocalName == "Fault");
					if (fault == null)
						return;
					using (var r = fault.CreateReader())
					{
						r.MoveToContent();
						throw ParseException(r, text);
					}
				}
				catch (XmlException)
				{
				}
			}

			public void Dispose()
			{
				if (Reader != null)
					Reader.Close();
				if (m_response != null)
					m_response.Close();
				m_response = null;
			}
		}
	}
}
