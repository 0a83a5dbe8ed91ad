/*
 * Connects the app's file synchronization to Box through its REST API, covering OAuth token
 * exchange and refresh, folder listing, the change event stream, and file upload, download and
 * delete. Every API call except the token exchange and refresh goes through CreateRequest, which
 * renews an empty AccessToken from RefreshToken. Responses pass through GetResponse, which clears
 * AccessToken on a 401 so that the next call refreshes it. JSON is streamed through the
 * JSON-to-XML reader and parsed by ParseFileObject, with paging driven by next_marker for folders
 * and next_stream_position for events. Slash paths are resolved to Box ids by walking folders from
 * the root id "0".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using MobileCrm.Data.WebService;

namespace MobileCrm.Data.Integration.Box
{
	public class BoxService : WebServiceBase, IFileSynchronizationService, IDisposable, IOAuthService
	{
		const string DateFormat = "yyyy-MM-ddTHH:mm:ssZ";
		const string AppName = "Sample Mobile CRM";
		/// <summary>
		/// Sent unchanged in the authorize URL, the code exchange and the refresh request, so all
		/// three stay equal as OAuth requires.
		/// </summary>
		public const string RedirectUrl = "https://www.app.example/oauth.html";

		public static string ClientId { get { return Configuration.Instance.Settings.ProtectedSettings.Secrets.BoxClientId; } }
		public static string ClientSecret { get { return Configuration.Instance.Settings.ProtectedSettings.Secrets.BoxClientSecret; } }


		/// <summary>
		/// Builds the browser authorization URL from client_id, state, response_type=code and
		/// redirect_uri, each written by AppendUrlEncoded. The code delivered to RedirectUrl is
		/// then passed to GetRefreshToken.
		/// </summary>
		public static string CreateUrlForAuthorizationCode()
		{
			var res = "https://account.box.com/api/oauth2/authorize?";
			var sb = new StringBuilder();
			AppendUrlEncoded(sb, "client_id", ClientId);
			AppendUrlEncoded(sb, "state", "seurity_token");
			AppendUrlEncoded(sb, "response_type", "code");
			AppendUrlEncoded(sb, "redirect_uri", RedirectUrl);
			return res += sb;
		}

		/// <summary>
		/// Root of the synced tree as used by CorrectPath; MakePathPrefix maps null, empty and "/"
		/// all to the Box root.
		/// </summary>
		public string RootFolder { get; set; }

		/// <summary>
		/// Bearer token for API calls; when it is null or empty, the next CreateRequest refreshes
		/// it from RefreshToken.
		/// </summary>
		public string AccessToken { get; set; }

		public string RefreshToken { get; set; }

		/// <summary>
		/// Exchanges an authorization code for tokens using the authorization_code grant and stores
		/// both. A missing key leaves val null, so the matching property becomes null rather than
		/// throwing.
		/// </summary>
		public string GetRefreshToken(string code)
		{
			// Built without CreateRequest, because CreateRequest would try to refresh the
			// still-empty AccessToken first.
			var req = CreateRequestForUri(new Uri("https://api.box.com/oauth2/token"));
			req.Method = "POST";
			req.ContentType = "application/x-www-form-urlencoded";
			var urlForm = new StringBuilder();
			AppendUrlEncoded(urlForm, "code", code);
			AppendUrlEncoded(urlForm, "client_id", ClientId);
			AppendUrlEncoded(urlForm, "client_secret", ClientSecret);
			AppendUrlEncoded(urlForm, "grant_type", "authorization_code");
			AppendUrlEncoded(urlForm, "redirect_uri", RedirectUrl);
			var formStr = urlForm.ToString();
			SetRequestData(req, Encoding.UTF8.GetBytes(formStr));

			var resp = ParseJsonResponse(req);
			object val;
			resp.TryGetValue("access_token", out val);
			AccessToken = (string) val;
			resp.TryGetValue("refresh_token", out val);
			RefreshToken = (string) val;
			return AccessToken;
		}

		/// <summary>
		/// Trades RefreshToken for a new access token. The refresh token is replaced only when the
		/// response carries one; otherwise the old one is kept for the next refresh.
		/// </summary>
		public string RefreshAccessToken()
		{
			// Built without CreateRequest, because CreateRequest calls this method when
			// AccessToken is empty and would recurse.
			var req = CreateRequestForUri(new Uri("https://api.box.com/oauth2/token"));
			req.Method = "POST";
			req.ContentType = "application/x-www-form-urlencoded";
			var urlForm = new StringBuilder();
			AppendUrlEncoded(urlForm, "client_id", ClientId);
			AppendUrlEncoded(urlForm, "redirect_uri", RedirectUrl);
			AppendUrlEncoded(urlForm, "client_secret", ClientSecret);
			AppendUrlEncoded(urlForm, "refresh_token", RefreshToken);
			AppendUrlEncoded(urlForm, "grant_type", "refresh_token");
			var formStr = urlForm.ToString();
			SetRequestData(req, Encoding.UTF8.GetBytes(formStr));

			var resp = ParseJsonResponse(req);
			object val;
			if (resp.TryGetValue("refresh_token", out val))
				RefreshToken = (string) val;
			resp.TryGetValue("access_token", out val);
			AccessToken = (string) val;

			return AccessToken;
		}

		/// <summary>
		/// Revokes RefreshToken. The response body is not read, but HTTP failures still throw
		/// through GetResponse.
		/// </summary>
		public void DisableAccessToken()
		{
			var req = CreateRequest("https://api.box.com/oauth2/revoke");
			req.Method = "POST";
			req.ContentType = "application/x-www-form-urlencoded";
			var urlForm = new StringBuilder();
			AppendUrlEncoded(urlForm, "client_id", ClientId);
			AppendUrlEncoded(urlForm, "client_secret", ClientSecret);
			AppendUrlEncoded(urlForm, "token", RefreshToken);
			var formStr = urlForm.ToString();
			SetRequestData(req, Encoding.UTF8.GetBytes(formStr));

			using (var resp = GetResponse(req))
			{
			}
		}

		/// <summary>
		/// Returns the current user's name field, or null when it is absent or not a string.
		/// </summary>
		public string GetUserName()
		{
			var req = CreateRequest("https://api.box.com/2.0/users/me");
			req.Method = "GET";
			var resp = ParseJsonResponse(req);
			object name;
			resp.TryGetValue("name", out name);
			return name as string;
		}

		/// <summary>
		/// Per-item data from a folder listing or an event source. Path is set by
		/// EnumerateFolderRecursive or, when path_collection is present, by ParseFileObject.
		/// </summary>
		private struct BoxFileInfo
		{
			public bool IsFolder;
			public string Id;

			public string Name;
			public DateTime Modified;
			public long Size;
			public string Path;	// created on enumerate
		}

		/// <summary>
		/// Breadth-first walk: dirs starts with the resolved folder and grows while the index loop
		/// runs, so every subfolder found is visited later and only files are yielded. Nothing is
		/// yielded when the path does not resolve. Example: from "/", a folder "Docs" becomes
		/// "/Docs" and its file "a.txt" becomes "/Docs/a.txt".
		/// </summary>
		private IEnumerable<BoxFileInfo> EnumerateFolderRecursive(string path, bool recursive)
		{
			var id = GetIdFromPath(path);
			if (id != null)
			{
				var dirs = new List<BoxFileInfo>	{
					new BoxFileInfo{Id = id, Path = path}
				};

				for (var i = 0; i < dirs.Count; i++)
				{
					var dir = dirs[i];
					var parentPath = dir.Path;
					if (parentPath == "/")
						parentPath = "";

					foreach (var file in EnumerateFolder(dir.Id))
					{
						// BoxFileInfo is a struct and foreach variables are read-only, so a copy
						// is taken before setting Path.
						var f = file;
						f.Path = parentPath + "/" + file.Name;

						if (f.IsFolder)
							dirs.Add(f);
						else
							yield return f;
					}
				}
			}
		}

		/// <summary>
		/// Resolves a slash path to a folder id by matching each segment case-insensitively among
		/// the children of the previous one, starting at "0". Example: "/Docs/Sub" splits into "",
		/// "Docs" and "Sub"; the leading empty part is skipped and Docs, then Sub, are looked up.
		/// Without create, an unmatched non-empty segment returns null, while an unmatched empty
		/// one, as after a trailing slash, is passed over, so "" and "/" give "0".
		/// </summary>
		private string GetIdFromPath(string path, bool create = false)
		{
			var pathParts = path.Split('/');
			var id = "0";

			for (var i = 0; i < pathParts.Length; i++)
			{
				if (i == 0 && pathParts[0] == "")
					continue;
				string childId = null;
				foreach (var file in EnumerateFolder(id))
				{
					if (string.Compare(file.Name, pathParts[i], StringComparison.OrdinalIgnoreCase) == 0)
					{
						childId = file.Id;
						id = file.Id;
						// Leaving the foreach early disposes the EnumerateFolder iterator, which
						// closes its open response.
						break;
					}
				}
				// With create, the first missing segment and every later one are made as a chain
				// of new folders, each inside the one just made, and the last id is returned.
				if (create && string.IsNullOrEmpty(childId))
				{
					for (var j = i; j < pathParts.Length; j++)
						id = CreateFolder(id, pathParts[j]);
					return id;
				}
				if (string.IsNullOrEmpty(childId) && pathParts[i].Length > 0)
					return null;
			}
			return id;
		}

		/// <summary>
		/// Lazily lists a folder's direct children, up to 500 per request, following next_marker
		/// until a page has none. In the JSON-to-XML reader, the top object is the root element,
		/// each property is an element named after it and array members are item elements. The
		/// response stays open while the caller handles each yielded entry.
		/// </summary>
		private IEnumerable<BoxFileInfo> EnumerateFolder(string id)
		{
			string baseUrl = string.Concat("https://api.box.com/2.0/folders/", id,
					"/items?limit=500&usemarker=true&fields=name,id,type,modified_at,size");
			string marker = null;
			do
			{
				var url = baseUrl;
				if (!string.IsNullOrEmpty(marker))
					url += "&marker=" + marker;
				var req = CreateRequest(url);
				req.Method = "GET";
				using (var resp = GetResponse(req))
				using (Stream stream = resp.GetResponseStream())
				{
					// Cleared before parsing, so the loop ends when this page carries no
					// next_marker.
					marker = null;
					using (XmlDictionaryReader reader = JsonReaderWriterFactory.CreateJsonReader(stream, XmlDictionaryReaderQuotas.Max))
					{
						reader.ReadStartElement();
						while (reader.NodeType != XmlNodeType.EndElement)
						{
							var s = reader.Name;
							reader.ReadStartElement();
							if (string.IsNullOrEmpty(s))
							{
								reader.Skip();
							}
							else if (reader.IsEmptyElement)
							{
							}
							else if (s == "next_marker")
							{
								marker = reader.ReadContentAsString();
							}
							else if (s == "entries")
							{
								// ParseFileObject consumes each item fully, leaving the reader at
								// the next item or at the array's end.
								while (reader.NodeType == XmlNodeType.Element && reader.Name == "item")
								{
									var entry = ParseFileObject(reader);
									yield return entry;
								}
							}
							else
							{
								reader.Skip();
							}

							reader.ReadEndElement();
						}
						reader.ReadEndElement();
					}
				}
			} while (!string.IsNullOrEmpty(marker));
		}

		/// <summary>
		/// Any empty AccessToken, including one cleared after a 401, is renewed here before the
		/// bearer header is set.
		/// </summary>
		private HttpWebRequestSync CreateRequest(string url)
		{
			if (string.IsNullOrEmpty(AccessToken))
				RefreshAccessToken();
			var req = CreateRequestForUri(new Uri(url));
			req.Headers["Authorization"] = "Bearer " + AccessToken;
			return req;
		}

		/// <summary>
		/// Disposes the response when it is disposable; a null, as GetResponse returns for an
		/// ignored 409, is passed over.
		/// </summary>
		private static void DisposeResponse(object resp)
		{
			var dipsable = resp as IDisposable;
			dipsable?.Dispose();
		}

		public CloudStorageSource SourceId { get  { return CloudStorageSource.Box; } }

		/// <summary>
		/// Gives a leading slash and no trailing slash. Examples: null, "" or "/" give "/"; "crm/"
		/// gives "/crm"; "/crm//" gives "/crm".
		/// </summary>
		private static string MakePathPrefix(string path)
		{
			if (string.IsNullOrEmpty(path) || path == "/")
				return "/";

			if (path[0] != '/')
				path = "/" + path;
			path = path.TrimEnd('/');
			return path;
		}

		/// <summary>
		/// A 401 clears AccessToken and throws a request to log in again; a 409 returns null when
		/// ignoreConflict is set. A JSON body with type "error" and a non-empty message becomes an
		/// exception carrying that message, and anything else rethrows the original HttpException.
		/// </summary>
		WebResponse GetResponse(HttpWebRequestSync req, bool ignoreConflict = false)            
		{
			try
			{
				return req.GetResponse();
			}
			catch (HttpException ex)
			{
				if (ex.StatusCode == 401)
				{
					AccessToken = null;
					throw new Exception("Box: Reauthentication is required. Please log into Box again!");
				}
				if (ignoreConflict && ex.StatusCode == 409)
					return null;

				var respText = ex.ResponseText;
				if (!string.IsNullOrEmpty(respText))
				{
					IDictionary<string, object> js = null;
					// A body that is not JSON leaves js null and falls through to the rethrow.
					try { js = JsonParser.ParseAsDictionary(respText); }
					catch { }

					object val;
					if (js != null && js.TryGetValue("type", out val) && ("error".Equals(val)) && js.TryGetValue("message", out val) && !string.IsNullOrEmpty(val as string))
						throw new Exception("Box Service Error: " + (string) val);
				}
				throw;
			}
		}

		/// <summary>
		/// Reads the whole body as text and parses it into a dictionary; the response is disposed
		/// before returning.
		/// </summary>
		private IDictionary<string, object> ParseJsonResponse(HttpWebRequestSync req)
		{
			using (var resp = GetResponse(req))
			using (var stream = resp.GetResponseStream())
			{
				var txt = new StreamReader(stream).ReadToEnd();
				return JsonParser.ParseAsDictionary(txt);
			}
		}

		/// <summary>
		/// Without an anchor, reports every file under the root as an update and then stores the
		/// stream position in query.Anchor. With an anchor, it reads events from that position,
		/// yielding uploads as updates and trashed files as deletes. Being an iterator, it advances
		/// query.Anchor only as far as the caller enumerates.
		/// </summary>
		public IEnumerable<FileObject> GetChanges(FileQuery query)
		{
			var rootPath = MakePathPrefix(query.RootFolder);
			if (string.IsNullOrEmpty(query.Anchor))
			{
				// The position is taken before the listing, so changes made during the listing are
				// reported by the next call.
				var req = CreateRequest("https://api.box.com/2.0/events?stream_type=changes&stream_position=now");
				req.Method = "GET";
				var evtResp = ParseJsonResponse(req);

				foreach (var file in EnumerateFolderRecursive(rootPath, true))
				{
					var f = new FileObject(file.Path, file.IsFolder, file.Modified, file.Size, FileChangeType.Update);
					f.UniqueId = file.Id;
					yield return f;
				}
				// Set only after the whole listing has been enumerated.
				query.Anchor = (string) evtResp["next_stream_position"];
			}
			else
			{
				var hasResult = true;
				// Loops until a page has no entries; each page moves query.Anchor to its
				// next_stream_position, which the next request uses.
				while (hasResult)
				{
					var req = CreateRequest("https://api.box.com/2.0/events?stream_type=changes&limit=500&stream_position=" + query.Anchor);
					req.Method = "GET";
					using (var resp = GetResponse(req))
					using (Stream stream = resp.GetResponseStream())
					{
						using (XmlDictionaryReader reader = JsonReaderWriterFactory.CreateJsonReader(stream, XmlDictionaryReaderQuotas.Max))
						{
							hasResult = false;
							reader.ReadStartElement();
							while (reader.NodeType != XmlNodeType.EndElement)
							{
								var s = reader.Name;
								reader.ReadStartElement();
								if (string.IsNullOrEmpty(s))
								{
									reader.Skip();
								}
								else if (reader.IsEmptyElement)
								{
								}
								else if (s == "next_stream_position")
								{
									query.Anchor = reader.ReadContentAsString();
								}
								else if (s == "entries")
								{
									while (reader.NodeType == XmlNodeType.Element && reader.Name == "item")
									{
										hasResult = true;
										reader.ReadStartElement();
										string eventType = null;

										while (reader.NodeType != XmlNodeType.EndElement)
										{
											s = reader.Name;
											if (string.IsNullOrEmpty(s))
											{
												reader.Skip();
											}
											else if (reader.IsEmptyElement)
											{
											}
											else if (s == "event_type")
											{
												// event_type must precede source in the event
												// object, because the source is classified by the
												// type read so far; a source that comes first is
												// skipped.
												eventType = reader.ReadElementContentAsString();
											}
											else if (s == "source")
											{
												// Only ITEM_UPLOAD and ITEM_TRASH are kept; the
												// sources of other event types are skipped.
												var changeType = FileChangeType.None;
												switch (eventType)
												{
													case "ITEM_UPLOAD": changeType = FileChangeType.Update; break;
													case "ITEM_TRASH": changeType = FileChangeType.Delete; break;
												}
												if (changeType == FileChangeType.None)
													reader.Skip();
												else
												{
													var file = ParseFileObject(reader);
													// Folder events are dropped; only files are
													// reported.
													if (!file.IsFolder)
													{
														if (changeType == FileChangeType.Delete)
															file.Path = null;
														var f = new FileObject(file.Path, file.IsFolder, file.Modified, file.Size, changeType);
														f.UniqueId = file.Id;
														yield return f;
													}
												}
											}
											else
											{
												reader.Skip();
											}
										}

										reader.ReadEndElement();
										eventType = null;
									}
								}
								else
								{
									reader.Skip();
								}

								reader.ReadEndElement();
							}
							reader.ReadEndElement();
						}
					}
				}
			}
		}

		public bool HasMoreChanges { get; private set; }

		/// <summary>
		/// Prefixes the normalized RootFolder unless path already starts with it. Example:
		/// RootFolder "crm" gives "/crm", so "/a.txt" becomes "/crm/a.txt".
		/// </summary>
		private string CorrectPath(string path)
		{
			var root = MakePathPrefix(RootFolder);
			if (!path.StartsWith(root))
				path = root + path;
			return path;
		}

		/// <summary>
		/// Copies a file's content, looked up by UniqueId, into destination, following redirects to
		/// the data. The request is sent directly rather than through GetResponse, so the 401 and
		/// error-message handling there does not apply.
		/// </summary>
		public void DownloadFile(FileObject fobj, Stream destination)
		{
			var req = CreateRequest("https://api.box.com/2.0/files/" + fobj.UniqueId + "/content");
			req.AllowAutoRedirect = true;
			req.Method = "GET";
			using (var resp = req.GetResponse())
			using (var s = resp.GetResponseStream())
				s.CopyTo(destination);
		}

		/// <summary>
		/// Replaces the content of an existing file when UniqueId is set, sending empty attributes.
		/// Otherwise it resolves the parent folder from fobj.Path, creating it if missing, and
		/// sends the name and parent id as attributes. The returned id and modified time are
		/// written back to fobj.
		/// </summary>
		public void UploadFile(FileObject fobj, Stream source)
		{
			HttpWebRequestSync req;
			var createParams = "{}";
			if (!string.IsNullOrEmpty(fobj.UniqueId))
				req = CreateRequest("https://upload.box.com/api/2.0/files/" + fobj.UniqueId + "/content");
			else
			{
				var id = "0";
				var path = fobj.Path;
				// Example: "/Docs/a.txt" gives ss 5, dir "/Docs" and name "a.txt"; "/a.txt" gives
				// ss 0, so the file goes to "0". A path with no slash gives -1 and keeps the whole
				// path as the name.
				var ss = path.LastIndexOf('/');
				if (ss > 0)
				{
					var dir = path.Substring(0, ss);
					id = GetIdFromPath(dir, true);
				}
				var name = path.Substring(ss + 1);
				req = CreateRequest("https://upload.box.com/api/2.0/files/content");
				createParams = MakeCreateParams(id, name);
			}

			string boundary = "----------" + DateTime.Now.Ticks.ToString("x");
			req.ContentType = "multipart/form-data; boundary=" + boundary;

			var formStream = new MemoryStream();
			var data = new Dictionary<string, string>
			{
				{ "attributes", createParams},
			};
			WriteMultipartForm(formStream, boundary, data, "file", "application/octetstream", source);

			// Rewound so that the form is sent from its start.
			formStream.Position = 0;
			SetRequestData(req, formStream, false);

			object c;
			var respData = ParseJsonResponse(req);
			if (respData.TryGetValue("entries", out c))
			{
				var arr = c as IList<object>;
				if (arr != null)
				{
					// Only the first entry is read.
					var dir = (Dictionary<string, object>)arr[0];
					fobj.UniqueId = (string)dir["id"];
					fobj.ModifiedOn = ParseDate(dir);
				}
			}
		}

		/// <summary>
		/// Consumes one JSON object from its start tag through its end tag. When path_collection is
		/// present, the first entry name only starts the builder with "/", and each later name is
		/// appended followed by "/", with Name added last. Example: entries root, Docs and Sub with
		/// name a.txt give "/Docs/Sub/a.txt".
		/// </summary>
		private static BoxFileInfo ParseFileObject(XmlReader reader)
		{
			StringBuilder path = null;
			BoxFileInfo fi;
			fi = default(BoxFileInfo);
			reader.ReadStartElement();
			while (reader.NodeType != XmlNodeType.EndElement)
			{
				var n = reader.Name;
				if (n == "type")
				{
					fi.IsFolder = (reader.ReadElementContentAsString() == "folder");
				}
				else if (n == "modified_at")
				{
					// A time without an offset is taken as UTC, and any offset is converted to
					// UTC.
					var t = DateTime.Parse(reader.ReadElementContentAsString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
					fi.Modified = DateTime.SpecifyKind(t, DateTimeKind.Utc);
				}
				else if (n == "size")
				{
					fi.Size = reader.ReadElementContentAsLong();
				}
				else if (n == "id")
				{
					fi.Id = reader.ReadElementContentAsString();
				}
				else if (n == "name")
				{
					fi.Name = reader.ReadElementContentAsString();
				}
				else if (n == "path_collection")
				{
					reader.ReadStartElement();
					while (reader.NodeType != XmlNodeType.EndElement)
					{
						if (reader.Name != "entries")
						{
							reader.Skip();
							continue;
						}
						reader.ReadStartElement();
						while (reader.NodeType == XmlNodeType.Element && reader.Name == "item")
						{
							reader.ReadStartElement();
							while (reader.NodeType != XmlNodeType.EndElement)
							{
								if (reader.Name == "name")
								{
									var name = reader.ReadElementContentAsString();
									if (path == null)
										path = new StringBuilder();
									else
										path.Append(name);
									path.Append('/');
								}
								else
									reader.Skip();
							}
							reader.ReadEndElement();
						}
						reader.ReadEndElement();
					}
					reader.ReadEndElement();
				}
				else
				{
					reader.Skip();
				}
			}
			reader.ReadEndElement();

			if (path != null)
				fi.Path = path.Append(fi.Name).ToString();

			return fi;
		}

		/// <summary>
		/// Reads modified_at from a parsed response entry with the same UTC rules as
		/// ParseFileObject.
		/// </summary>
		private static DateTime ParseDate(Dictionary<string, object> entry)
		{
			return DateTime.SpecifyKind(DateTime.Parse((string) entry["modified_at"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal), DateTimeKind.Utc);
		}

		/// <summary>
		/// Creates a folder inside parentId and returns the new folder's id from the response.
		/// </summary>
		private string CreateFolder(string parentId, string name)
		{
			var req = CreateRequest("https://api.box.com/2.0/folders");
			req.ContentType = "application/json; charset=UTF-8";
			req.Method = "POST";
			var txt = MakeCreateParams(parentId, name);
			SetRequestData(req, Encoding.UTF8.GetBytes(txt));
			return (string)ParseJsonResponse(req)["id"];
		}

		/// <summary>
		/// Builds the name and parent.id object used both as the folder creation body and as the
		/// upload attributes.
		/// </summary>
		string MakeCreateParams(string parentId, string name)
		{
			var sb = new StringBuilder(1000);
			IDictionary<string, object> retVal = new Dictionary<string, object>();
			retVal["name"] = name;
			retVal["parent"] = new Dictionary<string, object> {
				{"id", parentId}
			};
			JsonFactory.StringifyDictionary(sb, retVal, new StringifyOptions(addIndent: true, tryObjToString: true));
			return sb.ToString();
		}

		/// <summary>
		/// Writes one part per data entry with its value as JSON, then the file part, then the
		/// closing boundary, putting a CRLF before each later boundary. The file part's form name
		/// is fixed to "file", with fileName as its filename, and fileData is copied from its
		/// current position.
		/// </summary>
		void WriteMultipartForm(Stream s, string boundary, Dictionary<string, string> data, string fileName, string fileContentType, Stream fileData)
		{
			byte[] boundarybytes = Encoding.UTF8.GetBytes("--" + boundary + "\r\n");
			byte[] trailer = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");

			const string formdataTemplate = "Content-Disposition: form-data; name=\"{0}\"\r\nContent-Type:application/json\r\n\r\n{1}";
			const string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\";\r\nContent-Type: {2}\r\n\r\n";

			var newLine = new byte[2] { 13, 10 };
			var hasData = false;
			if (data != null)
				foreach (var key in data.Keys)
				{
					if (hasData)
						WriteData(s, newLine);
					hasData = true;
					WriteData(s, boundarybytes);
					WriteData(s, string.Format(formdataTemplate, key, data[key]));
				}
			if (hasData)
				WriteData(s, newLine);

			WriteData(s, boundarybytes);
			WriteData(s, string.Format(headerTemplate, "file", fileName, fileContentType));

			fileData.CopyTo(s);
			// The trailer's leading CRLF ends the file content before the final boundary.
			WriteData(s, trailer);
		}

		void WriteData(Stream s, string txt)
		{
			var bytes = Encoding.UTF8.GetBytes(txt);
			s.Write(bytes, 0, bytes.Length);
		}

		void WriteData(Stream s, byte[] bytes)
		{
			s.Write(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// Deletes a file by UniqueId; the response is disposed without being read.
		/// </summary>
		public void DeleteFile(FileObject fobj)
		{
			var req = CreateRequest("https://api.box.com/2.0/files/" + fobj.UniqueId);
			req.Method = "DELETE";
			DisposeResponse(GetResponse(req));
		}
	}
}
