/*
 * Implements the list-service operations over SharePoint's REST API on top of ListServiceBase:
 * listing libraries, paging list-item changes, and downloading, deleting and uploading files.
 * GetListItems is an iterator that posts one change query per page, parses the XML answer, and
 * writes the change token and paging cookie back into the caller's CamlQuery. Every non-GET
 * request built by CreateSPRequest carries a form digest fetched from contextinfo and cached until
 * it expires. When OAuth mode applies, GetCustomHeaders adds a Bearer token obtained for Host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Xml;
using MobileCrm.Data.WebService;
using Renvaren.Data;

namespace MobileCrm.Data.SharePoint
{
	class ListServiceREST : ListServiceBase, IListService
	{
		/// <summary>
		/// IsREST is set here, so a later SetSite without an isREST argument builds the _api/web/
		/// endpoints.
		/// </summary>
		public ListServiceREST (Configuration config, SharePointAccount account, Dictionary<string, string> hostMap, Action CheckAbort)
			: base (config, hostMap, CheckAbort)
		{
			this.m_account = account;
			this.IsREST = true;
		}

		public Dictionary<String, Guid> GetListUrlMap (Guid siteId, String siteUrl, Action<int, int> progress, ListServiceStats stats, SharePointAnchor anchor = null, bool excludeUnchangedLists = false)
		{
			return REST_GetListUrlMap (siteId, siteUrl, stats, anchor, excludeUnchangedLists);
		}

		private SharePointAccount m_account;

		#region GetListItems

		/// <summary>
		/// Builds the JSON body for GetListItemChangesSinceToken as text. The CAML QueryOptions ask
		/// for UTC dates and a recursive scope, and the paging cookie is XML-encoded because it
		/// sits inside an attribute. RowLimit is PageSize, or 5000 when PageSize is zero or less,
		/// capped at MaxCount. For example, PageSize 0 with MaxCount 300 gives 300.
		/// </summary>
		static String GetListItems_RequestData (CamlQuery camlQuery)
		{
			StringBuilder builder = new StringBuilder ();

			builder.AppendLine ("{\"query\": { \"__metadata\": { \"type\": \"SP.ChangeLogItemQuery\" },");
			builder.AppendLine ("\"ViewName\" : \"\",");
			if (!String.IsNullOrEmpty (camlQuery.Query))
				builder.Append ("\"Query\": \"").Append (camlQuery.Query).AppendLine ("\",");
			builder.Append ("\"QueryOptions\": \"");
			builder.Append ("\r\n<QueryOptions>\r\n")
				.Append ("\t<IncludeMandatoryColumns>FALSE</IncludeMandatoryColumns>\r\n")
				.Append ("\t<DateInUtc>TRUE</DateInUtc>\r\n")
				.Append ("\t<ExpandUserField>FALSE</ExpandUserField>\r\n")
				.Append ("\t<IncludePermissions>FALSE</IncludePermissions>\r\n")
				.Append ("\t<IncludeAttachmentUrls>FALSE</IncludeAttachmentUrls>\r\n")
				.Append ("\t<IncludeAttachmentVersion>FALSE</IncludeAttachmentVersion>\r\n")
				.Append ("\t<RecurrenceOrderBy>FALSE</RecurrenceOrderBy>\r\n")
				.Append ("\t<ViewAttributes Scope='RecursiveAll'/>\r\n");
			if (!String.IsNullOrEmpty (camlQuery.PagingCookie)) {
				builder.Append ("\t<Paging ListItemCollectionPositionNext='")
					.Append (HttpUtility.XmlEncode (camlQuery.PagingCookie))
					.AppendLine ("'/>");
			}
			builder.AppendLine ("</QueryOptions >\",");
			if (camlQuery.ChangeToken != null) {
				builder.Append ("\"ChangeToken\":\"").Append (camlQuery.ChangeToken).AppendLine ("\", ");
			}
			if (camlQuery.Fields != null) {
				builder.Append ("\"ViewFields\": \"<ViewFields>");
				foreach (String fieldName in camlQuery.Fields) {
					builder.Append ("<FieldRef Name='").Append (fieldName).Append ("'/> ");
				}
				builder.AppendLine ("</ViewFields>\",");
			}
			int count = camlQuery.PageSize;
			if (count <= 0)
				count = 5000;
			if (count > camlQuery.MaxCount)
				count = camlQuery.MaxCount;
			builder.Append ("\"RowLimit\":\"").Append (count).AppendLine ("\"");

			builder.Append ("} }");

			return builder.ToString ();
		}

		/// <summary>
		/// A null ChangeToken means full sync. Pages are fetched until neither a paging cookie nor
		/// MoreChanges remains, and only then is the first page's token stored, so an enumeration
		/// abandoned early leaves ChangeToken null. In incremental mode the token is updated after
		/// every page. The loop depends on ReadGetListItemsResponse_Xml changing PagingCookie and
		/// MaxCount in camlQuery between pages. Nothing is requested until enumeration starts.
		/// </summary>
		public IEnumerable<SharePointListItem> GetListItems (CamlQuery camlQuery)
		{
			string query = "lists(guid'" + camlQuery.ListId.ToString () + "')/GetListItemChangesSinceToken";

			bool fullSync = camlQuery.ChangeToken == null;
			string firstChangeToken = null;
			int pageIndex = 0;
			while (true) {
				string requestData = GetListItems_RequestData (camlQuery);
				CheckAbort ();
				string url = Url + query;
				HttpWebRequestSync request = CreateSPRequest (url, WebRequestMethods.Http.Post);
				request.ContentType = "application/json;odata=verbose";
				request.Accept = "application/xml; odata=verbose";
				WebServiceBase.SetRequestData (request, Encoding.UTF8.GetBytes (requestData));

				// From the second page on, the caller receives a null element here, after the
				// request is built but before it is sent.
				if (pageIndex > 0) {
					// logical thread task separation
					// if one logical thread requests continuation, yield will allows other logical threads to execute
					// even if whole execution is executed on the same thread
					yield return null;
				}

				string text = null;
				using (WebResponse response = request.GetResponse ()) {
					// A zero ContentLength throws, while -1 (unknown length) is read.
					if (response.ContentLength > 0 || response.ContentLength == -1) {
						using (Stream inputStream = response.GetResponseStream ())
							text = new StreamReader (inputStream).ReadToEnd ();
					} else
						throw new Exception ("Unexpected empty response");
				}

				string changeToken;
				bool finished;
				List<SharePointListItem> items = ReadGetListItemsResponse_Xml (text, camlQuery, out changeToken, out finished);
				foreach (SharePointListItem it in items)
					yield return it;

				if (firstChangeToken == null)
					firstChangeToken = changeToken;
				if (!fullSync)
					camlQuery.ChangeToken = changeToken;

				if (finished)
					break;

				changeToken = null;
				pageIndex++;
			}

			if (fullSync)
				camlQuery.ChangeToken = firstChangeToken;
		}

		/// <summary>
		/// Expects response, then listitems, then an optional Changes element and an optional
		/// rowset data element. Changes supplies LastChangeToken and the MoreChanges flag, and its
		/// Id children with ChangeType Delete become Delete items keyed by UniqueId. Each data row
		/// becomes an Update item whose attributes are copied as field values, and MaxCount drops
		/// by one per row. finished is true only when neither more changes nor a paging cookie
		/// remain.
		/// </summary>
		static List<SharePointListItem> ReadGetListItemsResponse_Xml (String text, CamlQuery camlQuery, out String changeToken, out bool finished)
		{
			changeToken = null;
			finished = false;
			var remoteItems = new List<SharePointListItem> ();
			bool moreChanges = false;

			using (var strReader = new StringReader (text)) {
				XmlReaderSettings settings = new XmlReaderSettings {
					IgnoreComments = true,
					IgnoreProcessingInstructions = true,
					IgnoreWhitespace = true,
					CheckCharacters = false
				};

				using (var reader = XmlReader.Create (strReader, settings)) {
					reader.ReadStartElement ();      // response
					reader.ReadStartElement ("listitems");
					if (reader.LocalName == "Changes") {
						changeToken = reader.GetAttribute ("LastChangeToken");
						moreChanges = reader.GetAttribute ("MoreChanges") == "TRUE";

						if (!reader.IsEmptyElement) {
							reader.ReadStartElement ();                                   // update | error
							while (reader.NodeType != XmlNodeType.EndElement) {
								if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "Id" && reader.GetAttribute ("ChangeType") == "Delete") {
									SharePointListItem delItem = new SharePointListItem {
										Type = UpdateItemRequestType.Delete,
									};
									delItem.SetId (reader.GetAttribute ("UniqueId"));
									remoteItems.Add (delItem);
								}
								reader.Skip ();
							}
							reader.ReadEndElement ();
						}
						else
							reader.Skip ();
					}
					if (reader.LocalName == "data") {
						// GetAttribute gives null when the attribute is absent, which clears the
						// cookie and lets finished become true.
						camlQuery.PagingCookie = reader.GetAttribute ("ListItemCollectionPositionNext");
						if (!reader.IsEmptyElement) {
							reader.ReadStartElement ("data", "urn:schemas-microsoft-com:rowset");                                   // update | error
							while (reader.NodeType != XmlNodeType.EndElement) {
								SharePointListItem item = new SharePointListItem {
									Type = UpdateItemRequestType.Update,
								};
								// Attributes are read first. MoveToElement then returns from the
								// last attribute so Skip moves past the whole row.
								while (reader.MoveToNextAttribute ())
									item.SetValue (reader.LocalName, reader.Value);
								reader.MoveToElement ();
								reader.Skip ();
								camlQuery.MaxCount--;
								remoteItems.Add (item);
							}
							reader.ReadEndElement ();
						}
						else
							reader.Skip ();
					}
				}
			}
			finished = !moreChanges && String.IsNullOrEmpty (camlQuery.PagingCookie);
			return remoteItems;
		}

		#endregion

		#region Various People

		/// <summary>
		/// Doubles apostrophes, both literal and percent-encoded, so the path fits inside a
		/// single-quoted OData string literal. For example, "a'b" becomes "a''b".
		/// </summary>
		static String EscapeApostrophe (String path)
		{
			path = path.Replace ("'", "''");
			path = path.Replace ("%27", "%27%27");
			return path;
		}

		/// <summary>
		/// fileUrl must begin with Host, since that prefix is cut off by length and the remainder
		/// is used as the server-relative path. The raw handler copies the $value body into target.
		/// </summary>
		public void DownloadFullFileUrl (String fileUrl, Stream target)
		{
			string serverPath = fileUrl.Substring (this.Host.Length);
			var request = CreateRequestForUri (new Uri (this.Url + "GetFileByServerRelativePath(decodedurl='" + EscapeApostrophe (serverPath) + "')/$value"));
			request.Method = WebRequestMethods.Http.Get;

			InvokeRawHandler (true, request, (s) => s.CopyTo (target));
		}

		/// <summary>
		/// Deletes the file with a POST that carries an X-HTTP-Method DELETE override and an empty
		/// body. A 404 is swallowed as already gone, and error stays null.
		/// </summary>
		public void DeleteListItem (Guid listId, String serverPath, out string error)
		{
			error = null;
			string path = HttpUtility.UrlPathEncode (serverPath);

			var request = CreateSPRequest (this.Url + "GetFileByServerRelativePath(decodedurl='" + EscapeApostrophe (path) + "')", WebRequestMethods.Http.Post);
			request.Headers.Add ("X-HTTP-Method", "DELETE");
			WebServiceBase.SetRequestData (request, new byte [] { });

			try {
				using (request.GetResponse ()) {
				}
			} catch (HttpException ex) {
				if (ex.StatusCode != 404)
					throw;
			}
		}

		/// <summary>
		/// Strips the site path from listPath and serverPath, using the length of Url's path minus
		/// "_api/web/". For example, with Url path "/s/_api/web/", serverPath "/s/Docs/A/B/f.txt"
		/// gives endpoint "Docs/A/B" and name "f.txt". Folders are created before the file is
		/// posted with overwrite=true. An unparsable response only sets warn.
		/// </summary>
		public void UploadListItem (Guid listId, String listPath, String serverPath, Func<Stream> GetInputStream, out Guid? listItemId, out DateTime? listItemModifiedOn, out String error, out String warn)
		{
			error = null;
			warn = null;
			listItemId = Guid.Empty;
			listItemModifiedOn = DateTime.Now;

			Uri url = new Uri (this.Url);
			listPath = listPath.Substring (url.AbsolutePath.Length - "_api/web/".Length);
			var serverArr = serverPath.Substring (url.AbsolutePath.Length - "_api/web/".Length).Split ('/');
			string endpoint = string.Join ("/", serverArr.Take (serverArr.Length - 1).ToArray ());
			var name = serverArr.Last ();
			int pos = listPath.Length;
			if (!listPath.EndsWith ("/"))
				++pos;

			#region create folder
			// Posts one folder per path level below the list root. For example, listPath "/s/Docs"
			// with endpoint "Docs/A/B" starts pos at 5 and posts "Docs/A", then "Docs/A/B". The
			// final pass, where no further slash is found, posts the full endpoint.
			do {
				pos = pos < endpoint.Length ? endpoint.IndexOf ('/', pos + 1) : -1;
				string path = endpoint;
				if (pos < 0) {
					path = endpoint;
				} else {
					path = endpoint.Substring (0, pos);
				}
				//try creating folder
				var req = CreateSPRequest (this.Url + "folders", WebRequestMethods.Http.Post);
				req.ContentType = "application/json;odata=verbose";
				req.Accept = "application/json;odata=verbose";
				var content = "{ \"__metadata\": { \"type\": \"SP.Folder\" }, \"ServerRelativeUrl\": \"" + path + "\"}";
				WebServiceBase.SetRequestData (req, System.Text.Encoding.UTF8.GetBytes (content));
				using (var resp = req.GetResponse ()) {
				}
				CheckAbort ();
			} while (pos >= 0);
			#endregion

			// upload
			string reqUrl = Url + "getfolderbyserverrelativeurl('" + EscapeApostrophe (HttpUtility.UrlPathEncode (endpoint)) + "')/files/add(overwrite=true,url='" + EscapeApostrophe (HttpUtility.UrlPathEncode (name)) + "')";
			// Folder and file name are URL-encoded and apostrophe-escaped for the quoted OData
			// arguments. The input stream is disposed once SetRequestData returns.
			var request = CreateSPRequest (reqUrl, WebRequestMethods.Http.Post);
			request.ContentType = "application/json;odata=verbose";
			request.Accept = "application/xml; odata=verbose";
			using (var inStream = GetInputStream ())
				WebServiceBase.SetRequestData (request, inStream, false);

			string text = null;
			using (WebResponse response = request.GetResponse ()) {
				if (response.ContentLength > 0 || response.ContentLength == -1) {
					using (Stream inputStream = response.GetResponseStream ())
						text = new StreamReader (inputStream).ReadToEnd ();
				}
				else
					throw new Exception ("Unexpected empty response");
			}

			if (!ParseUploadListItemResponse (text, out listItemId, out listItemModifiedOn))
				warn = "ListService2.UpdateListItem: unable to parse Server response for '" + serverPath + "'";
		}

		/// <summary>
		/// Reads the Atom entry returned by files/add. Inside content and properties, UniqueId
		/// becomes the item id and TimeLastModified is parsed with DateTime.Parse; other properties
		/// are skipped. Returns true only when both values were found.
		/// </summary>
		static bool ParseUploadListItemResponse (String text, out Guid? listItemId, out DateTime? listItemModifiedOn)
		{
			listItemId = null;
			listItemModifiedOn = null;

			using (var strReader = new StringReader (text)) {
				XmlReaderSettings settings = new XmlReaderSettings {
					IgnoreComments = true,
					IgnoreProcessingInstructions = true,
					IgnoreWhitespace = true,
					CheckCharacters = false
				};

				using (var reader = XmlReader.Create (strReader, settings)) {
					reader.ReadStartElement ();      // response

					if (reader.ReadToNextSibling ("content")) {
						reader.ReadStartElement ();              // content
						if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "properties") {
							reader.ReadStartElement ();
							while (reader.NodeType != XmlNodeType.EndElement) {
								if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "UniqueId")
									listItemId = new Guid (reader.ReadElementContentAsString ());
								else if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "TimeLastModified")
									listItemModifiedOn = DateTime.Parse (reader.ReadElementContentAsString ());
								else
									reader.Skip ();
							}
						}
						reader.Skip ();                                   // error or update
					}
				}
			}
			return listItemId != null && listItemModifiedOn != null;
		}
		#endregion

		#region RequestFormDigest
		/// <summary>
		/// Cached form digest and its UTC expiry; RequestFormDigest replaces both once the expiry
		/// has passed.
		/// </summary>
		private string m_requestFormDigest;
		private DateTime m_requestFormDigestExpires;

		/// <summary>
		/// Returns the cached digest while UtcNow is before the expiry. Otherwise it posts an empty
		/// body to _api/contextinfo. The timeout defaults to 1800 seconds when the response lacks
		/// FormDigestTimeoutSeconds, or when the XML form holds a non-integer there.
		/// </summary>
		private string RequestFormDigest ()
		{
			if (m_requestFormDigest != null) {
				if (DateTime.UtcNow < m_requestFormDigestExpires) {
					return m_requestFormDigest;
				} else {
					m_requestFormDigest = null;
				}
			}

			// Derives the contextinfo address by replacing the _api/web/ suffix that SetSite
			// appended.
			string url = Url.Replace ("_api/web/", "_api/contextinfo");
			var request = CreateRequestForUri (new Uri (url));
			request.Method = WebRequestMethods.Http.Post;
			request.AllowAutoRedirect = false;
			request.Accept = "application/json;odata=verbose";
			WebServiceBase.SetRequestData (request, new byte [0]);
			string text;
			using (WebResponse response = WebServiceBase.GetWebResponse (request)) {
				using (Stream inputStream = response.GetResponseStream ())
					text = new StreamReader (inputStream).ReadToEnd ();

				// XML answers are scanned as text. 15 and 24 are the lengths of "FormDigestValue"
				// and "FormDigestTimeoutSeconds", so each index moves past the name to the closing
				// '>' and the value runs to the next '<'.
				if (text.StartsWith ("<?xml")) {
					// In the XML document we can find this <d:FormDigestValue>0x...  2014-03-03T11:35:09.5536331Z</d:FormDigestValue><d:FormDigestTimeoutSeconds>1800</d:FormDigestTimeoutSeconds>
					int i = text.IndexOf ("FormDigestValue");
					if (i > 0) {
						i += 15;
						i = text.IndexOf ('>', i);
						if (i > 0) {
							i++;
							int j = text.IndexOf ('<', i);
							if (j > 0) {
								m_requestFormDigest = text.Substring (i, j - i);
								int seconds = 1800;
								i = text.IndexOf ("FormDigestTimeoutSeconds");
								if (i > 0) {
									i += 24;
									i = text.IndexOf ('>', i);
									if (i > 0) {
										i++;
										j = text.IndexOf ('<', i);
										if (j > 0) {
											if (!Int32.TryParse (text.Substring (i, j - i), out seconds))
												seconds = 1800;
										}
									}
								}
								m_requestFormDigestExpires = DateTime.UtcNow.AddSeconds (seconds);
								return m_requestFormDigest;
							}
						}
					}
					throw new Exception ("Can't get FormDigest\n" + text);
				}

				// JSON answers use the verbose d.GetContextWebInformation shape. The timeout here
				// goes through Int32.Parse, so a non-numeric value throws.
				IDictionary<string, object> json = JsonParser.ParseAsDictionary (text);
				Dictionary<string, object> d = json ["d"] as Dictionary<string, object>;
				Dictionary<string, object> GetContextWebInformation = d ["GetContextWebInformation"] as Dictionary<string, object>;
				m_requestFormDigest = GetContextWebInformation ["FormDigestValue"].ToString ();
				int iTO;
				object valTO;
				iTO = GetContextWebInformation.TryGetValue ("FormDigestTimeoutSeconds", out valTO) ? Int32.Parse ((string)valTO) : 1800;
				m_requestFormDigestExpires = DateTime.UtcNow.AddSeconds (iTO);
				return m_requestFormDigest;
			}
		}
		#endregion

		/// <summary>
		/// GET requests go without a digest. Any other method first calls RequestFormDigest, whose
		/// contextinfo request is built directly with CreateRequestForUri, so this method never
		/// recurses.
		/// </summary>
		internal HttpWebRequestSync CreateSPRequest (string url, String method)
		{
			var request = CreateRequestForUri (new Uri (url));
			request.Method = method;
			if (method != WebRequestMethods.Http.Get) {
				string formDigest = this.RequestFormDigest ();
				request.Headers.Add ("X-RequestDigest", formDigest);
			}
			return request;
		}

		/// <summary>
		/// When GetAccessToken yields a token for Host, the only custom header is Authorization
		/// with a Bearer value. Otherwise the base class headers are used.
		/// </summary>
		protected override Dictionary<string, string> GetCustomHeaders ()
		{
			string authToken = GetAccessToken (m_config, m_account, this.Host);

			if (authToken != null) {
				var headers = new Dictionary<string, string> {
					{ "Authorization", "Bearer " + authToken },
				};
				return headers;
			}

			return base.GetCustomHeaders ();
		}

		private static readonly Object OAuthToken_lock = new Object ();

		/// <summary>
		/// Returns null when ValidateOAuthMode rejects the settings. Online accounts get a token
		/// from the account for the SharePoint scopes of resource. Otherwise the stored
		/// SharePointOAuthToken is reused until AccessExpireDate passes. A missing token is cloned
		/// from the service token, and a missing or expired one is refreshed for resource and saved
		/// back into the login settings.
		/// </summary>
		static String GetAccessToken (Configuration config, SharePointAccount account, String resource)
		{
			LoginInfo login = config.Settings;
			if (!SharePointTools.ValidateOAuthMode (login, account))
				return null;
			if (account?.ServerType == SharePointAccountType.Online) {
				return account.GetAccessToken (config, OAuthClient.GetScopes (OAuthResource.SharePoint, resource)).AccessToken;
			}

			// The static lock stops concurrent callers from refreshing and storing the shared
			// token at the same time.
			lock (OAuthToken_lock) {
				var token = account?.ServerType == SharePointAccountType.Online ? account.Token : login.SharePointOAuthToken;
				if (token == null || token.AccessExpireDate < DateTime.UtcNow) {
					if (token == null)
						token = login.ProtectedSettings.ServiceToken.Clone ();
					WebService.Crm2011.CrmService2011.RefreshAccessToken (token, resource);
					login.SharePointOAuthToken = token;
				}
				return token != null ? token.AccessToken : null;
			}
		}
	}
}
