/*
 * Shared base for SharePoint list services. It turns a site URL into request endpoints and reads a
 * site's list collection over REST. SetSite must run before the other members because it fills
 * InternalUrl, Url and Host. Url goes through the HostMap prefix rewrite, while InternalUrl keeps
 * the site's own host. REST_GetListUrlMap calls REST_GetListCollection, which follows paging links
 * and passes each page to a JSON or Atom parser; both parsers append to one shared list. It then
 * maps each list's root-folder path to its Id and updates the caller's ListServiceStats.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using MobileCrm.Data.WebService;
using Renvaren.Data;

namespace MobileCrm.Data.SharePoint
{
	class ListServiceBase : WebServiceBase
	{
		public ListServiceBase (Configuration config, Dictionary<string, string> hostMap, Action CheckAbort)
		{
			this.m_config = config;
			this.CheckAbort = CheckAbort;
			this.HostMap = hostMap;
		}

		protected Configuration m_config;
		protected Action CheckAbort;
		protected string InternalUrl;
		public Dictionary<string, string> HostMap { get; private set; }
		public bool IsREST { get; set; }

		public static void CleanSharedCookies ()
		{
			SharePointAuthentication.CleanSharedCookies ();
		}

		internal string Host { get; set; }

		String MakeExternalUrl (string hostName)
		{
			if (this.HostMap != null && this.HostMap.Count > 0) {
				foreach (var item in this.HostMap) {
					if (hostName.StartsWith (item.Key, StringComparison.OrdinalIgnoreCase)) {
						hostName = item.Value + hostName.Substring (item.Key.Length);
						break;
					}
				}
			}
			return hostName;
		}

		/// <summary>
		/// A null isREST keeps the current IsREST, and IsRaw follows IsREST either way.
		/// </summary>
		public void SetSite (string siteUrl, bool? isREST = null)
		{
			if (isREST.HasValue)
				IsREST = isREST.Value;

			IsRaw = IsREST;

			Uri uri = new Uri (siteUrl);
			string internalURL = uri.GetUriSchemeAndAuthority ();
			// Only the scheme, authority and URL-encoded path of siteUrl reach the endpoints; any
			// query or fragment is dropped.
			string right = Renvaren.Data.HttpUtility.UrlPathEncode (uri.AbsolutePath);

			InternalUrl = BuildUrl (internalURL, right, IsREST);

			string externalURL = MakeExternalUrl (internalURL); 

			Url = BuildUrl (externalURL, right, IsREST);

			// Host comes from the mapped Url, so GetFullFileUrl with internalUrl false and the
			// token lookup in derived classes use the external host.
			Host = new Uri (Url).GetUriSchemeAndAuthority ();
		}

		static String BuildUrl (String left, String right, bool is_REST)
		{
			StringBuilder builder = new StringBuilder (left);

			if (!String.IsNullOrEmpty (right) && right [0] != '/')
				builder.Append ('/');

			builder.Append (right);

			if (builder [builder.Length - 1] != '/')
				builder.Append ('/');

			if (is_REST)
				builder.Append ("_api/web/");
			else
				builder.Append ("_vti_bin/Lists.asmx");

			return builder.ToString ();
		}

		/// <summary>
		/// Builds an absolute file URL from a server-relative path. The base is the scheme and
		/// authority of InternalUrl or the mapped Host. The path is URL-path-encoded, and a slash
		/// is inserted only when neither side supplies one.
		/// </summary>
		public String GetFullFileUrl (String serverPath, bool internalUrl)
		{
			String surl = internalUrl ? new Uri (this.InternalUrl).GetUriSchemeAndAuthority () : this.Host;
			if (surl[surl.Length - 1] != '/' && !string.IsNullOrEmpty (serverPath) && serverPath[0] != '/')
				surl = surl + "/";
			surl = surl + HttpUtility.UrlPathEncode (serverPath);
			return surl;
		}

		/// <summary>
		/// REST_GetListUrlMap treats these four statuses (401, 403, 404, 410) as a site to log and
		/// skip, not an error to rethrow.
		/// </summary>
		public static bool IsSoftHttpError (int statusCode)
		{
			switch (statusCode) {
			case 401:
			case 403:
			case 404:
			case 410:
				return true;
			default:
				return false;
			}
		}

		/// <summary>
		/// Pages through the site's lists. Each page's next link, made absolute against Url by
		/// CombineUrl, becomes the next query until a page has none. nExcludedLists stays zero
		/// here. parse_time counts only the milliseconds spent inside the parsers, since the
		/// stopwatch runs just around them and accumulates across pages.
		/// </summary>
		private List<SharePointListInfo> REST_GetListCollection (bool onlyNonEmptyLists, out int nExcludedLists, out int parse_time)
		{
			nExcludedLists = 0;
			parse_time = 0;
			List<SharePointListInfo> lists = new List<SharePointListInfo> ();

			// Both queries ask for visible, non-application lists of BaseType 1 with their root
			// folder expanded. The first also drops lists with no items.
			String queryUrlStart = onlyNonEmptyLists
				? "lists?$expand=RootFolder&$select=Id,Title,LastItemModifiedDate,LastItemUserModifiedDate,RootFolder/ServerRelativeUrl&$filter=BaseType%20eq%201%20and%20Hidden%20eq%20false%20and%20IsApplicationList%20eq%20false%20and%20ItemCount%20gt%200"
				: "lists?$expand=RootFolder&$select=Id,Title,LastItemModifiedDate,LastItemUserModifiedDate,RootFolder/ServerRelativeUrl&$filter=BaseType%20eq%201%20and%20Hidden%20eq%20false%20and%20IsApplicationList%20eq%20false";

			Stopwatch stopwatch = new Stopwatch ();

			string queryUrl = Url + queryUrlStart;

			while (queryUrl != null) {
				// Called before each page request, so an abort takes effect between pages.
				CheckAbort ();
				var request = CreateRequestForUri (new Uri (queryUrl));
				request.Method = WebRequestMethods.Http.Get;
				request.Accept = "application/json; odata=nometadata";

				// Cleared so the loop ends unless a parser returns a next link.
				queryUrl = null;

				bool isAtom = false;

				string text = null;
				using (WebResponse response = request.GetResponse ()) {
					// A ContentLength of -1 means the length is unknown, so the body is still
					// read. A zero-length body leaves text null, which ends the loop with what was
					// gathered so far.
					if (response.ContentLength > 0 || response.ContentLength == -1) {
						string type = response.Headers ["Content-Type"];
						if (type != null && type.IndexOf ("application/atom+xml") >= 0)
							isAtom = true;
						using (Stream inputStream = response.GetResponseStream ())
							text = new StreamReader (inputStream).ReadToEnd ();
						// An XML declaration marks the body as Atom even when the Content-Type
						// header did not, so XML is never handed to the JSON parser.
						if (text.StartsWith ("<?xml"))
							isAtom = true;
					}
				}
				if (!String.IsNullOrEmpty (text))
					try {
						stopwatch.Start ();
						if (isAtom)
							queryUrl = REST_GetListCollection_ParseAtom (text, lists);
						else
							queryUrl = REST_GetListCollection_ParseJson (text, lists);
						stopwatch.Stop ();
						if (queryUrl != null)
							queryUrl = CombineUrl (this.Url, queryUrl);
					} catch (Exception ex) {
						throw new Exception ("Failed to parse GetListCollection response", ex);
					}
			}

			parse_time = (int)stopwatch.ElapsedMilliseconds;
			return lists;
		}

		static String CombineUrl (String baseUrl, String url)
		{
			if (Uri.IsWellFormedUriString (url, UriKind.Absolute))
				return url;
			if (url.StartsWith ("/"))
				url = url.Substring (1);
			if (!baseUrl.EndsWith ("/") && !url.StartsWith ("/"))
				baseUrl = baseUrl + "/";
			return baseUrl + url;
		}

		static string REST_GetListCollection_ParseJson (string text, List<SharePointListInfo> lists)
		{
			string nextLink = null;
			IDictionary<string, object> odata = JsonParser.ParseAsDictionary (text);
			object value;
			if (!odata.TryGetValue ("value", out value))
				return null;
			object next;
			if (odata.TryGetValue ("odata.nextLink", out next))
				nextLink = next as String;
			else if (odata.TryGetValue ("@odata.nextLink", out next))
				nextLink = next as String;
			foreach (IDictionary<string, object> d in (List<object>)odata ["value"]) {
				string id = (string)d ["Id"];
				IDictionary<string, object> root = (IDictionary<string, object>)d ["RootFolder"];
				object modified;
				if (!d.TryGetValue ("LastItemUserModifiedDate", out modified))
					modified = d ["LastItemModifiedDate"];

				SharePointListInfo info = new SharePointListInfo ();
				info.Id = new Guid (id);
				info.Title = (string)d ["Title"];
				// Set to 1 because both collection queries filter on that base type.
				info.BaseType = 1;
				info.RootFolder = (string)root ["ServerRelativeUrl"];
				info.Modified = (string)modified;
				lists.Add (info);
			}
			return nextLink;
		}

		/// <summary>
		/// Scans the feed header for a link with rel="next" until the first entry is reached. It
		/// then walks each entry: the RootFolder link's inline content gives ServerRelativeUrl, and
		/// the content properties give Id, Title and the two modified dates. An entry without an Id
		/// is left out, and Modified prefers the user-modified date. The reader steps assume this
		/// exact nesting, so a different layout throws from the Read*Element calls.
		/// </summary>
		static string REST_GetListCollection_ParseAtom (string text, List<SharePointListInfo> lists)
		{
			string nextLink = null;
			using (StringReader strm = new StringReader (text)) {
				XmlReaderSettings settings = new XmlReaderSettings {
					IgnoreComments = true,
					IgnoreWhitespace = true,
					IgnoreProcessingInstructions = true
				};
				using (XmlReader reader = XmlReader.Create (strm, settings)) {
					while (reader.Read () && reader.LocalName != "entry") {
						if (reader.LocalName == "link" && "next" == reader.GetAttribute ("rel"))
							nextLink = reader.GetAttribute ("href");
					}
					// Each pass consumes one entry through its end tag, so the loop stops at the
					// first following node that is not an entry.
					while (reader.LocalName == "entry") {
						string listRootFolderServerRelativeUrl = null;

						reader.Read ();                                   // Read the start tag.
						while (reader.NodeType != XmlNodeType.EndElement) {

							string entryLocalName = reader.LocalName;
							if (entryLocalName == "link" && "RootFolder" == reader.GetAttribute ("title")) {
								// Enters the link and reads until the inline element's end tag.
								// The two ReadEndElement calls then close inline and link.
								reader.ReadStartElement ();
								while (reader.Read ()) {
									if (reader.LocalName == "ServerRelativeUrl")
										listRootFolderServerRelativeUrl = reader.ReadElementContentAsString ();
									if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "inline")
										break;
								}
								reader.ReadEndElement ();
								reader.ReadEndElement ();
							} else if (entryLocalName == "content") {
								// Two reads step past the content start tag and into the
								// properties element, landing on its first child.
								reader.Read ();
								reader.Read ();

								Guid listId = Guid.Empty;
								String listTitle = null;
								String lastItemModifiedDate = null;
								String lastItemUserModifiedDate = null;

								while (reader.NodeType != XmlNodeType.EndElement) {
									string elementName = reader.LocalName;
									string elementText = reader.ReadElementContentAsString ();

									switch (elementName) {
									case "Id":
										listId = new Guid (elementText);
										break;
									case "LastItemModifiedDate":
										lastItemModifiedDate = elementText;
										break;
									case "Title":
										listTitle = elementText;
										break;
									case "LastItemUserModifiedDate":
										lastItemUserModifiedDate = elementText;
										break;
									}
								}

								if (listId != Guid.Empty) {
									lists.Add (new SharePointListInfo {
										Id = listId,
										Title = listTitle,
										RootFolder = listRootFolderServerRelativeUrl,
										Modified = lastItemUserModifiedDate ?? lastItemModifiedDate
									});
								}

								// Closes the properties element, then the content element.
								reader.ReadEndElement ();
								reader.ReadEndElement ();
							} else
								reader.Skip ();
						}
						reader.ReadEndElement ();
					}
				}
			}
			return nextLink;
		}

		/// <summary>
		/// Returns null when the collection request fails with a soft HTTP error, which is logged.
		/// Returns an empty map when the site has no lists or every list was removed as unchanged.
		/// Otherwise it maps root-folder path to list Id. An anchor restricts the query to
		/// non-empty lists. Elapsed time goes into timGetListCollectionCalls even when the call
		/// fails softly.
		/// </summary>
		public Dictionary<string, Guid> REST_GetListUrlMap (Guid siteId, String siteUrl, ListServiceStats stats, SharePointAnchor anchor = null, bool excludeUnchangedLists = false)
		{
			int t0 = Environment.TickCount;

			Dictionary<string, Guid> listUrlMap = new Dictionary<string, Guid> ();

			List<SharePointListInfo> lists = null;
			try {
				stats.cntGetListCollectionCalls++;
				int nExcludedLists;
				int parseTime;
				lists = REST_GetListCollection (anchor != null, out nExcludedLists, out parseTime);
				stats.cntIgnoredLists += nExcludedLists;
				stats.timGetListCollectionParse += parseTime;
			} catch (HttpException ex) {
				if (ListServiceBase.IsSoftHttpError (ex.StatusCode)) {
					Log.Invoke ("SHAREPOINT: " + siteUrl + ": GetListCollection for this site failed with HTTP Error " + ex.StatusCode.ToString () + Environment.NewLine, null);
				} else
					throw;
			}
			stats.timGetListCollectionCalls += Environment.TickCount - t0;

			if (lists == null)
				return null;   // This siteUrl is not real a SharePoint site, skip

			if (lists.Count == 0)
				return listUrlMap;

			if (anchor != null & excludeUnchangedLists) {
				int nRemoved = anchor.ExcludeUnchangedLists (lists);
				stats.cntUnchangedLists += nRemoved;
				if (lists.Count == 0)
					return listUrlMap;
			}

			// A repeated RootFolder overwrites the earlier entry, so the last list with that path
			// wins.
			foreach (var l in lists)
				listUrlMap [l.RootFolder] = l.Id; 

			return listUrlMap;
		}

		[Conditional ("DEBUG")]
		static void LastItemUserModifiedDateMissing () { }

		/// <summary>
		/// Calls to this method are removed unless XDEBUG is defined, and so is the evaluation of
		/// their argument.
		/// </summary>
		[Conditional ("XDEBUG")]
		static void XDEBUG (String text)
		{
			Debug.WriteLine (text);
		}
	}
}
