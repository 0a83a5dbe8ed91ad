/*
 * Talks to the Universign REST API over form-encoded and multipart HTTP requests: it builds the
 * OAuth sign-in URL, trades an authorization code for a bearer token, creates and starts a signing
 * transaction, and downloads the signed result. Each API call resolves its header in
 * GetAuthHeader, builds the request in CreateRequest (host picked by the sandbox setting,
 * Authorization header added) and, for JSON replies, goes through Send, which parses the body with
 * JsonFactory. CreateTransaction runs a fixed sequence: create the transaction, upload the file,
 * attach it, then for each signer add a field, a signature and a participant, and finally start
 * it. The attached document's id is kept in an instance field that RequestSignedDocument reads
 * later, so those two calls share state on one instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using MobileCrm.Data.Integration.eSignature;
using MobileCrm.Data.WebService;

namespace MobileCrm.Data.Integration.Universign
{
	/// <summary>
	/// Universign e-signature REST client (v1 API, OAuth bearer token of the "Universign" server account).
	/// </summary>
	public class UniversignService : WebServiceBase, IESignatureService
	{
		public const string RedirectUrl = @"https://www.crm-vendor.example/oauth.html";

		/// <summary>
		/// Id of the document attached to the transaction. CreateTransaction sets it and
		/// RequestSignedDocument reads it; while it is null, RequestSignedDocument looks it up from
		/// the transaction's first document.
		/// </summary>
		string m_documentId;

		public UniversignService()
		{
			// The account token is read once, at construction. GetAuthHeader throws when this is
			// null or empty and the caller passes no usable header.
			AccessToken = Configuration.Instance.GetServerAccountAccessToken("Universign");
		}

		public string AccessToken { get; set; }

		static string Host
		{
			// The host is read on every call, so a change to the sandbox setting affects the next
			// request and also the URL from CreateUrlForAuthorizationCode.
			get { return Configuration.Instance.Settings.IsUniversignSandbox ? @"https://api.alpha.universign.com" : @"https://api.universign.com"; }
		}

		static string ClientId
		{
			get { return Configuration.Instance.Settings.ProtectedSettings.Secrets.UniversignAppKey; }
		}

		static string ClientSecret
		{
			get { return Configuration.Instance.Settings.ProtectedSettings.Secrets.UniversignAppSecret; }
		}

		/// <summary>The URL of the sign-in page that hands an authorization code to RedirectUrl.</summary>
		public static string CreateUrlForAuthorizationCode()
		{
			// The redirect URI sent here is the same constant that GetAccessToken sends with the
			// code.
			var sb = new StringBuilder();
			AppendUrlEncoded(sb, "client_id", ClientId);
			AppendUrlEncoded(sb, "response_type", "code");
			AppendUrlEncoded(sb, "redirect_uri", RedirectUrl);
			return Host + "/oauth/authorize?" + sb;
		}

		/// <summary>Exchanges the authorization code for an access token (also kept in AccessToken) and returns it.</summary>
		public string GetAccessToken(string code, string clientId, string clientSecret, string redirectUri)
		{
			var sb = new StringBuilder();
			AppendUrlEncoded(sb, "grant_type", "authorization_code");
			AppendUrlEncoded(sb, "code", code);
			AppendUrlEncoded(sb, "redirect_uri", RedirectUrl);
			var req = CreateRequestForUri(new Uri(Host + "/oauth/token"));
			req.Method = "POST";
			req.ContentType = "application/x-www-form-urlencoded";
			// Client id and secret travel as base64 of "id:secret" in a Basic header. The code and
			// redirect URI go in the form body.
			req.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(ClientId + ":" + ClientSecret)));
			SetRequestData(req, Encoding.UTF8.GetBytes(sb.ToString()));
			// A reply without access_token leaves AccessToken null, and later calls that pass no
			// header then throw in GetAuthHeader.
			AccessToken = GetJsonResponse(req).GetStringProperty("access_token");
			return AccessToken;
		}

		public string GetUserName(string accessToken)
		{
			var json = Send("GET", "/v1/me", null, "Bearer " + accessToken);
			// Falls back to the e-mail when the profile has no name, and returns null when it has
			// neither.
			return json.GetStringProperty("name") ?? json.GetStringProperty("email");
		}

		/// <summary>
		/// Creates the transaction, uploads the document, adds its signature fields and signers, starts it and
		/// returns it with the first signer's signing URL.
		/// </summary>
		public Transaction CreateTransaction(Document document, List<Signer> signers, string language = null, string authHeader = null)
		{
			// This one resolved header is used for every request in the sequence below.
			authHeader = GetAuthHeader(authHeader);
			var p = new StringBuilder();
			AppendUrlEncoded(p, "name", string.IsNullOrEmpty(document.Name) ? Localization.GetTextOrDefault("eSignature.FallbackDocumentName", "Document for eSignature") : document.Name);
			if (!string.IsNullOrEmpty(language))
				AppendUrlEncoded(p, "language", language);
			// The returned id addresses every later request of this transaction.
			string transactionId = Send("POST", "/v1/transactions", p.ToString(), authHeader).GetStringProperty("id");

			// The file is uploaded first as a resource of its own, then attached by its id. The
			// attachment's id, not the file id, is what fields and the download refer to.
			string fileId = UploadFile(document, authHeader);
			p.Clear();
			AppendUrlEncoded(p, "document", fileId);
			m_documentId = Send("POST", "/v1/transactions/" + transactionId + "/documents", p.ToString(), authHeader).GetStringProperty("id");

			for (int i = 0; i < signers.Count; i++)
			{
				var signer = signers[i];
				// A signer without its own field gets the document's field of its index (an invisible one if none).
				var field = signer.SignatureField ?? (document.SignatureFields != null && i < document.SignatureFields.Count ? document.SignatureFields[i] : null);
				p.Clear();
				AppendUrlEncoded(p, "type", "signature");
				// For example, with three signers and a document holding two fields, signers 0 and
				// 1 without their own fields take fields 0 and 1, and signer 2 sends only
				// type=signature. Page is always sent with a field, x and y only when set, all
				// formatted in the invariant culture so decimals keep a dot.
				if (field != null)
				{
					AppendUrlEncoded(p, "page", field.Page.ToString(CultureInfo.InvariantCulture));
					if (field.X.HasValue)
						AppendUrlEncoded(p, "x", field.X.Value.ToString(CultureInfo.InvariantCulture));
					if (field.Y.HasValue)
						AppendUrlEncoded(p, "y", field.Y.Value.ToString(CultureInfo.InvariantCulture));
				}
				string fieldId = Send("POST", "/v1/transactions/" + transactionId + "/documents/" + m_documentId + "/fields", p.ToString(), authHeader).GetStringProperty("id");

				p.Clear();
				AppendUrlEncoded(p, "signer", signer.Email);
				AppendUrlEncoded(p, "field", fieldId);
				// The signature binds the signer's e-mail to the field just created. The
				// participant posted below adds the name, an optional phone and an optional order.
				Send("POST", "/v1/transactions/" + transactionId + "/signatures", p.ToString(), authHeader);

				p.Clear();
				AppendUrlEncoded(p, "email", signer.Email);
				AppendUrlEncoded(p, "first_name", signer.Firstname);
				AppendUrlEncoded(p, "last_name", signer.Lastname);
				var uniSigner = signer as UniversignSigner;
				if (uniSigner != null && !string.IsNullOrEmpty(uniSigner.PhoneNumber))
					AppendUrlEncoded(p, "phone_number", uniSigner.PhoneNumber);
				// The signer's Order is sent as schedule; a signer without Order sends none.
				if (signer.Order.HasValue)
					AppendUrlEncoded(p, "schedule", signer.Order.Value.ToString(CultureInfo.InvariantCulture));
				Send("POST", "/v1/transactions/" + transactionId + "/participants", p.ToString(), authHeader);
			}

			// Posting an empty string rather than null still sends a form content type. The reply
			// lists the pending actions that are searched for the signing URL.
			var started = Send("POST", "/v1/transactions/" + transactionId + "/start", "", authHeader);
			// Id and ServerId both hold the server's transaction id. With no signers the e-mail
			// passed is null, so an action without an e-mail, or else the first action, supplies
			// the URL.
			return new Transaction(document, signers)
			{
				Id = transactionId,
				ServerId = transactionId,
				SignatureProcessUrl = FindSigningUrl(started, signers.Count > 0 ? signers[0].Email : null),
			};
		}

		/// <summary>Downloads the signed document of the transaction (content as base64, like the sent one).</summary>
		public Document RequestSignedDocument(Transaction transaction, string authHeader = null)
		{
			authHeader = GetAuthHeader(authHeader);
			// The server id is used when set, else the local Id.
			string transactionId = transaction.ServerId ?? transaction.Id;
			if (m_documentId == null)
			{
				// Only the first document of the transaction is looked up. A missing or empty
				// documents array makes this code throw.
				var docs = Send("GET", "/v1/transactions/" + transactionId, null, authHeader).GetArrayProperty("documents");
				m_documentId = ((IDictionary<string, object>)docs[0]).GetStringProperty("id");
			}
			// The download returns raw bytes rather than JSON, so this call builds its own request
			// instead of using Send.
			var req = CreateRequest("GET", "/v1/transactions/" + transactionId + "/documents/" + m_documentId + "/download", authHeader);
			using (var resp = req.GetResponse())
			using (var stream = resp.GetResponseStream())
			using (var buffer = new MemoryStream())
			{
				stream.CopyTo(buffer);
				// Name and MIME type are copied from the first document sent, so
				// transaction.Documents must hold at least one entry.
				var sent = transaction.Documents[0];
				// The bytes are re-encoded as base64, the same form UploadFile expects in
				// Document.Content.
				return new Document(sent.Name, Convert.ToBase64String(buffer.ToArray()), sent.MimeType);
			}
		}

		string GetAuthHeader(string authHeader)
		{
			// Only a one-line Basic or Bearer header is taken from the caller; otherwise the account's token is used.
			if (authHeader != null && !authHeader.Contains("\n") && (authHeader.StartsWith("Basic ") || authHeader.StartsWith("Bearer ")))
				return authHeader;
			// Reached for a null header, a multi-line one or one with another scheme.
			if (string.IsNullOrEmpty(AccessToken))
				throw new System.Security.SecurityException("Universign: no access token");
			return "Bearer " + AccessToken;
		}

		HttpWebRequestSync CreateRequest(string method, string path, string authHeader)
		{
			var req = CreateRequestForUri(new Uri(Host + path));
			req.Method = method;
			req.Headers.Add("Authorization", authHeader);
			return req;
		}

		Dictionary<string, object> Send(string method, string path, string formData, string authHeader)
		{
			var req = CreateRequest(method, path, authHeader);
			// A null form sends no body and no content type, as for GET. An empty string still
			// posts an empty form.
			if (formData != null)
			{
				req.ContentType = "application/x-www-form-urlencoded";
				SetRequestData(req, Encoding.UTF8.GetBytes(formData));
			}
			using (var resp = req.GetResponse())
			using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
			{
				string text = reader.ReadToEnd();
				// An empty reply becomes an empty dictionary, so GetStringProperty on it returns
				// null instead of failing.
				return string.IsNullOrEmpty(text) ? new Dictionary<string, object>() : JsonFactory.ParseAsDictionary(text);
			}
		}

		string UploadFile(Document document, string authHeader)
		{
			// Each upload gets a new boundary made from the 32 hex digits of a fresh GUID.
			string boundary = "----" + Guid.NewGuid().ToString("N");
			string name = string.IsNullOrEmpty(document.Name) ? "document.pdf" : document.Name;
			var body = new MemoryStream();
			// Double quotes are removed so the name cannot end the quoted filename parameter. The
			// name defaults to document.pdf and the type to application/pdf.
			byte[] head = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + name.Replace("\"", "") +
				"\"\r\nContent-Type: " + (document.MimeType ?? "application/pdf") + "\r\n\r\n");
			// Content must be valid base64; otherwise Convert throws FormatException before any
			// request is sent.
			byte[] content = Convert.FromBase64String(document.Content);
			byte[] tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
			body.Write(head, 0, head.Length);
			body.Write(content, 0, content.Length);
			body.Write(tail, 0, tail.Length);

			var req = CreateRequest("POST", "/v1/files", authHeader);
			req.ContentType = "multipart/form-data; boundary=" + boundary;
			SetRequestData(req, body.ToArray());
			using (var resp = req.GetResponse())
			using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
				return JsonFactory.ParseAsDictionary(reader.ReadToEnd()).GetStringProperty("id");
		}

		static string FindSigningUrl(IDictionary<string, object> transaction, string email)
		{
			// The started transaction lists its pending actions, each with the signer's e-mail and signing URL.
			var actions = transaction.GetArrayProperty("actions");
			// A reply without an actions array yields no URL.
			if (actions == null)
				return null;
			string first = null;
			foreach (IDictionary<string, object> action in actions)
			{
				string url = action.GetStringProperty("url");
				if (string.Equals(action.GetStringProperty("email"), email, StringComparison.OrdinalIgnoreCase))
					return url;
				// For example, with actions for b@x then a@x and e-mail A@X, the second URL is
				// returned by a case-insensitive match. With no match, the first action's URL is
				// returned.
				first = first ?? url;
			}
			return first;
		}
	}
}
