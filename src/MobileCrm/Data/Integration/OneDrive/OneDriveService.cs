/*
 * Connects the app's file synchronization to a OneDrive drive through Microsoft Graph, and handles
 * both the OAuth 2.0 token exchange and the file operations. Tokens from GetAccessToken or
 * RefreshAccessToken are kept on the instance, and CreateRequest puts the current access token on
 * each request it builds. The private GetResponse wrapper refreshes that token once on a 401 and
 * turns Graph error bodies into readable exceptions. GetChanges pages through the drive's delta
 * feed: ParseFileObject parses each item, and SetObjPath fills in missing parent paths. The
 * query's Anchor carries the paging or delta token between calls. Uploads address a file by its
 * path under the drive root, and delete and download address it by item id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Net;
using MobileCrm.Data.WebService;
using Renvaren.Data;

namespace MobileCrm.Data.Integration.OneDrive
{
    public class OneDriveService : WebServiceBase, IFileSynchronizationService, IOAuthService
    {
        /// <summary>
        /// Backing field that the token methods write directly, so storing a new refresh token does
        /// not trigger the property setter's network refresh.
        /// </summary>
        private string m_refreshToken;

        /// <summary>
        /// Base address ending in a slash, chosen once in the constructor; item, delta and upload
        /// URLs are appended to it.
        /// </summary>
        private readonly string _apiUrl;

        private const string MyDriveUrl = "https://graph.microsoft.com/v1.0/me/drive";
        private const string DriveUrl = "https://graph.microsoft.com/v1.0/drives/{0}";

        private const string AuthBaseUrl = "https://login.microsoftonline.com/common/oauth2/v2.0/";

        public const string RedirectUrl = "https://login.live.com/oauth20_desktop.srf";


        public string AccessToken { get; set; }

        public string RefreshToken
        {
            get { return m_refreshToken; }
            // Assigning a refresh token at once exchanges it for a new access token with a
            // blocking POST to the token endpoint, so this setter can throw on network or auth
            // errors. The reply may also replace the stored refresh token.
            set
            {
                m_refreshToken = value;
                AccessToken = RefreshAccessToken();
            }
        }

        private static string AppKey => Configuration.Instance.Settings.ProtectedSettings.Secrets.OneDriveAppKey;

        private static string AppSecret => Configuration.Instance.Settings.ProtectedSettings.Secrets.OneDriveAppSecret;


        /// <summary>
        /// A stored drive id selects that drive, so id "abc" gives ".../drives/abc/"; otherwise the
        /// signed-in user's own drive is used.
        /// </summary>
        public OneDriveService()
        {
            string driveId = FileSynchronizationServiceEx.GetDriveId(this, Configuration.Instance);
            if (!string.IsNullOrEmpty(driveId))
            {
                _apiUrl = String.Format(DriveUrl, driveId) + "/";
            }
            else
            {
                _apiUrl = "https://graph.microsoft.com/v1.0/me/drive/";
            }
        }

        #region OAuth 2.0

        /// <summary>
        /// Builds the browser URL that starts the authorization-code flow; the code delivered to
        /// RedirectUrl is then passed to GetAccessToken. prompt=login makes the sign-in page ask
        /// for credentials even when a session already exists.
        /// </summary>
        public static string CreateUrlForAuthorizationCode(string scope)
        {
            var url = new StringBuilder(AuthBaseUrl + "authorize?");
            AppendUrlEncoded(url, "client_id", AppKey);
            AppendUrlEncoded(url, "scope", scope);
            AppendUrlEncoded(url, "response_type", "code");
            AppendUrlEncoded(url, "redirect_uri", RedirectUrl);
            AppendUrlEncoded(url, "prompt", "login"); 
            return url.ToString();
        }

        /// <summary>
        /// Exchanges an authorization code for tokens. The refresh token, when present, goes
        /// straight into the backing field. The access token is returned rather than stored, so the
        /// caller has to assign AccessToken. A reply without a string access_token yields null.
        /// </summary>
        public string GetAccessToken(string code)
        {
            var req = CreateRequestForUri(new Uri(AuthBaseUrl + "token"));
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";

            var sb = new StringBuilder();
            Append(sb, "client_id", AppKey);
            Append(sb, "redirect_uri", RedirectUrl);
            // Only the client secret is URL-encoded here, because Append copies values verbatim.
            Append(sb, "client_secret", HttpUtility.UrlEncode(AppSecret));
            Append(sb, "code", code);
            Append(sb, "grant_type", "authorization_code");
            var dataReq = sb.ToString();

            SetRequestData(req, Encoding.UTF8.GetBytes(dataReq));

            using (var resp = GetResponse(req))
            {
                using (var stream = resp.GetResponseStream())
                {
                    var reader = new StreamReader(stream);
                    var dataResp = reader.ReadToEnd();
                    var result = JsonFactory.ParseAsDictionary(dataResp);
                    result.TryGetValue("refresh_token", out object refrTok);
                    if (refrTok != null)
                        m_refreshToken = refrTok.ToString();
                    result.TryGetValue("access_token", out object acctok);
                    return acctok as string;
                }
            }
        }

        /// <summary>
        /// Sends the current RefreshToken to get a fresh access token. A new refresh token in the
        /// reply replaces the old one, written to the field so the setter does not start another
        /// refresh.
        /// </summary>
        public string RefreshAccessToken()
        {
            var req = CreateRequestForUri(new Uri(AuthBaseUrl + "token"));
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";

            var sb = new StringBuilder();
            Append(sb, "client_id", AppKey);
            Append(sb, "redirect_uri", RedirectUrl);
            Append(sb, "client_secret", HttpUtility.UrlEncode(AppSecret));
            Append(sb, "refresh_token", RefreshToken);
            Append(sb, "grant_type", "refresh_token");
            var dataReq = sb.ToString();

            SetRequestData(req, Encoding.UTF8.GetBytes(dataReq));

            using (var resp = GetResponse(req))
            {
                using (var stream = resp.GetResponseStream())
                {
                    var reader = new StreamReader(stream);
                    var dataResp = reader.ReadToEnd();
                    var result = JsonFactory.ParseAsDictionary(dataResp);
                    if (result.TryGetValue("refresh_token", out object refrTok))
                        m_refreshToken = refrTok.ToString();
                    result.TryGetValue("access_token", out object acctok);
                    return acctok as string;
                }
            }
        }

        /// <summary>
        /// Joins form fields as name=value with '&amp;' between them and without encoding; two
        /// calls give for example "client_id=x&amp;grant_type=y".
        /// </summary>
        private static void Append(StringBuilder sb, string param, string value)
        {
            if (sb.Length > 0)
                sb.Append('&');
            sb.Append(param);
            sb.Append('=');
            sb.Append(value);
        }

        /// <summary>
        /// Reads owner.user.displayName from the default drive, whichever drive _apiUrl points at.
        /// If owner or user is missing the result is an empty string; if displayName is missing or
        /// not a string the result is null.
        /// </summary>
        public string GetUserName()
        {
            var req = CreateRequest(MyDriveUrl);
            req.Method = "GET";
            // Calls the request directly rather than through GetResponse, so an expired token is
            // not refreshed here.
            using (var resp = req.GetResponse())
            {
                using (var stream = resp.GetResponseStream())
                {
                    var reader = new StreamReader(stream);
                    var respStr = reader.ReadToEnd();
                    var resultOuter = JsonFactory.ParseAsDictionary(respStr);
                    object userobj;
                    object userName = "";
                    if (resultOuter.TryGetValue("owner", out object owner))
                    {
                        if (owner is Dictionary<string, object> user1)
                        {
                            if (user1.TryGetValue("user", out userobj))
                            {
                                if (userobj is Dictionary<string, object> rescUser)
                                {
                                    rescUser.TryGetValue("displayName", out userName);
                                };
                            }
                        }
                    }
                    return userName as string;
                }
            }
        }

        /// <summary>
        /// Requests the sign-out endpoint with the given redirect and discards the reply; the
        /// tokens held on this instance stay unchanged.
        /// </summary>
        public void DisableAccessToken(string redirect_uri)
        {
            var logoutUrl = "https://login.microsoftonline.com/common/oauth2/v2.0/logout?post_logout_redirect_uri=" + redirect_uri;
            var req = CreateRequest(logoutUrl);
            req.Method = "GET";
            using (var resp = req.GetResponse())
            {
            }
        }

        /// <summary>
        /// Requests built here carry the bearer header that GetResponse checks before it refreshes
        /// the token and retries.
        /// </summary>
        private HttpWebRequestSync CreateRequest(string url)
        {
            var req = CreateRequestForUri(new Uri(url));
            req.Headers["Authorization"] = "bearer " + AccessToken;
            return req;
        }

        #endregion

        #region IFileSynchronizationService

        public CloudStorageSource SourceId => CloudStorageSource.OneDrive;

        public void DeleteFile(FileObject fobj)
        {
            // A file that was never uploaded has no item id and nothing on the server to delete.
            if (string.IsNullOrEmpty(fobj.UniqueId))
                return;

            var req = CreateRequest(_apiUrl + "items/" + fobj.UniqueId);
            req.Method = "DELETE";
            // ignoreNotFound lets an already deleted or foreign item pass; GetResponse then
            // returns null, which the using statement tolerates.
            using (var resp = GetResponse(req, true))
            {
            }
        }

        /// <summary>
        /// Items from GetChanges carry a download URL when the feed supplied one. Otherwise the
        /// content endpoint is requested and the address in its Location header is fetched instead.
        /// The bytes are written from the destination's current position onward.
        /// </summary>
        public void DownloadFile(FileObject fobj, Stream destination)
        {
            var url = fobj.DownloadUrl;
            if (string.IsNullOrEmpty(fobj.DownloadUrl))
            {
                var req = CreateRequest(_apiUrl + "items/" + fobj.UniqueId + "/content");
                req.Method = "GET";
                using (var resp = GetResponse(req))
                {
                    url = resp.Headers["Location"];
                }
            }

            var req2 = CreateRequest(url);
            req2.Method = "GET";

            using (var resp = GetResponse(req2))
            {
                using (var strm = resp.GetResponseStream())
                {
                    strm.CopyTo(destination);
                }
            }
        }

        /// <summary>
        /// A 401 on a request that carries a bearer token triggers one token refresh followed by a
        /// single retry; a 401 from the token endpoint is rethrown. With ignoreNotFound set, a
        /// 404 or an invalid-handle 400 returns null, so callers must accept a null response. Any
        /// other 400 with a JSON body is rethrown as a readable error.
        /// </summary>
        private WebResponse GetResponse(HttpWebRequestSync req, bool ignoreNotFound = false)
        {
            try
            {
                return req.GetResponse();
            }
            catch (HttpException ex)
            {
                if (ex.StatusCode == 400)
                {
                    // A 400 whose body is not JSON falls through to the final rethrow unchanged.
                    if (JsonFactory.TryParseAsDictionary(ex.ResponseText, out var result))
                    {
                        object code = null, message = null;
                        result.TryGetValue("error", out object err);
                        if (err is Dictionary<string, object> error)
                        {
                            error.TryGetValue("code", out code);
                            error.TryGetValue("message", out message);
                        }

                        // The code and the message both have to match exactly before the
                        // invalid-handle case is ignored.
                        if (ignoreNotFound && code as string == "invalidRequest" && message as string == "ObjectHandle is Invalid")
                        {
                            Log?.Invoke(@"WARN: OneDrive: The file handle is reported to be invalid. Probably trying to delete file coming from another account." + Environment.NewLine, null);
                            return null;
                        }

                        // For example, error code "invalidRequest" with message "Bad path" becomes
                        // "OneDrive: Bad path (invalidRequest)".
                        throw new System.Net.RenvarenSoapException($"OneDrive: {message ?? ex.Message} ({code ?? ex.StatusCode.ToString()})", ex);
                    }
                }
                else if (ex.StatusCode == 401 && req.Headers["Authorization"] != null)
                {
                    AccessToken = RefreshAccessToken();
                    req.Headers["Authorization"] = "bearer " + AccessToken;
                    // The retry calls the raw request, so a second 401 propagates instead of
                    // looping.
                    return req.GetResponse();
                }
                else if (ignoreNotFound && ex.StatusCode == 404)
                {
                    Log?.Invoke(@"OneDrive: The file has already been deleted on server." + Environment.NewLine, null);
                    return null;
                }

                throw;
            }
        }

        /// <summary>
        /// Lazily enumerates one page of the drive's delta feed; no request is sent until
        /// enumeration starts. With an Anchor the feed resumes from that token, otherwise it lists
        /// the whole drive. After enumeration, Anchor holds the next page's token when
        /// HasMoreChanges is true, or else the delta token to resume from later.
        /// </summary>
        public IEnumerable<FileObject> GetChanges(FileQuery query)
        {
            var nextUrl = _apiUrl + "root/delta";
            // Asking for each item's download URL lets DownloadFile skip its extra content
            // request; top=400 caps the items per page.
            nextUrl += "?select=name,folder,id,size,deleted,lastModifiedDateTime,parentReference,@content.downloadUrl";
            nextUrl += "&top=400";
            if (!string.IsNullOrEmpty(query.Anchor))
            {
                nextUrl += "&token=" + query.Anchor;
            }

            this.HasMoreChanges = false;
            var req = CreateRequest(nextUrl);
            req.Method = "GET";
            req.Accept = "application/json";

            WebResponse resp = null;
            bool reload = false;

            try
            {
                resp = GetResponse(req);
            }
            catch (HttpException ex)
            {
                if (ex.StatusCode == 404)
                    throw new InvalidOperationException("Given root folder does not exists...", ex);

                // A 410 asking for resync matters only when a token was sent. The stale token is
                // then dropped and the full feed is enumerated by the recursive call.
                if (ex.StatusCode == 410 && !string.IsNullOrEmpty(query.Anchor) && ex.ResponseText.Contains("\"resyncRequired\""))
                {
                    reload = true;
                }
                else
                {
                    throw;
                }
            }

            if (reload)
            {
                query.Anchor = null;
                foreach (var fobj in this.GetChanges(query))
                {
                    yield return fobj;
                }
                yield break;
            }

            try
            {
                using (var stream = resp.GetResponseStream())
                using (var reader = JsonReaderWriterFactory.CreateJsonReader(stream, XmlDictionaryReaderQuotas.Max))
                {
                    // The JSON reader maps the response object to a root element whose children
                    // are its properties.
                    reader.ReadStartElement();
                    while (reader.NodeType != XmlNodeType.EndElement)
                    {
                        string sName = reader.Name;
                        // Nameless nodes and empty elements are skipped, so the branches below see
                        // only properties with content.
                        if (string.IsNullOrEmpty(sName) || reader.IsEmptyElement)
                        {
                            reader.Skip();
                            continue;
                        }

                        // Keys that are not valid XML names, such as those starting with '@',
                        // arrive as a:item elements that hold the original key in an item
                        // attribute.
                        string sSubNode = "";
                        if (sName == "a:item")
                            sSubNode = reader.GetAttribute("item");
                        else
                            sSubNode = sName;

                        if (sSubNode == "@odata.nextLink")
                        {
                            this.HasMoreChanges = true;
                            nextUrl = reader.ReadElementContentAsString();
                        }
                        else if (sSubNode == "@odata.deltaLink")
                        {
                            // The delta link is skipped; the resume token is read from
                            // @delta.token instead.
                            reader.Skip();
                        }
                        else if (sSubNode == "@delta.token")
                        {
                            query.Anchor = reader.ReadElementContentAsString();
                        }
                        else if (sSubNode == "value")
                        {
                            reader.ReadStartElement();
                            // Each entry of the "value" array is an item element and is parsed
                            // into one FileObject.
                            while (reader.NodeType == XmlNodeType.Element && reader.Name == "item")
                            {
                                var fobj = new FileObject();
                                ParseFileObject(fobj, reader);

                                // A file that is neither deleted nor a folder and whose path has
                                // no '/' got no parent path from the feed, so its location is
                                // fetched separately. Deleted entries and folders keep the bare
                                // name.
                                if (fobj.ChangeType != FileChangeType.Delete && !fobj.IsFolder && fobj.Path.IndexOf('/') < 0)
                                    SetObjPath(fobj);

                                // RootFolder is a plain string prefix, so "/Docs" also matches
                                // "/Docs2/a.txt".
                                if (string.IsNullOrEmpty(query.RootFolder) || fobj.Path.StartsWith(query.RootFolder))
                                    yield return fobj;
                            }
                            reader.ReadEndElement();
                        }
                        else
                        {
                            reader.Skip();
                        }
                    }

                    reader.ReadEndElement();
                }

                // While a next page is waiting, Anchor is replaced by the token query parameter of
                // the next link, so the following call continues there.
                if (this.HasMoreChanges)
                {
                    int tokenIndex = nextUrl.IndexOf("&token=", StringComparison.OrdinalIgnoreCase);
                    if (tokenIndex >= 0)
                    {
                        int endOfTokenIndex = nextUrl.IndexOf('&', tokenIndex + 1);
                        if (endOfTokenIndex == -1)
                            endOfTokenIndex = nextUrl.Length - 1;

                        // Adding 7 skips the "&token=" prefix. When no later '&' exists the token
                        // runs to the end of the link, so a link ending in "&token=abc" yields
                        // "abc".
                        query.Anchor = nextUrl.Substring(tokenIndex + 7, endOfTokenIndex - (tokenIndex + 6)); /* encoded characters remains escaped */
                    }
                }
            }
            finally
            {
                // Also runs when the caller stops enumerating early, because disposing the
                // iterator executes this finally block.
                resp.Dispose();
            }
        }

        public bool HasMoreChanges { get; private set; }

        /// <summary>
        /// Fetches the item by id and puts the parent path from parentReference in front of its
        /// name: parent "/drive/root:/Docs" and name "a.txt" give "/Docs/a.txt". If no path is
        /// found the name is left as it is. The raw request bypasses GetResponse's token refresh.
        /// </summary>
        private void SetObjPath(FileObject fobj)
        {
            if (!string.IsNullOrEmpty(fobj.UniqueId))
            {
                var req = CreateRequest(_apiUrl + "items/" + fobj.UniqueId);
                req.Method = "GET";

                using (var resp = req.GetResponse())
                {
                    using (var stream = resp.GetResponseStream())
                    using (var reader = JsonReaderWriterFactory.CreateJsonReader(stream, XmlDictionaryReaderQuotas.Max))
                    {
                        string path = null;

                        reader.ReadStartElement();
                        while (reader.NodeType != XmlNodeType.EndElement)
                        {
                            string sName = reader.Name;
                            // Only parentReference matters, and the outer loop stops after it
                            // whether or not it held a path.
                            if (reader.IsEmptyElement || sName == null || (sName != "parentReference"))
                            {
                                reader.Skip();
                                continue;
                            }

                            reader.ReadStartElement();

                            while (reader.NodeType != XmlNodeType.EndElement)
                            {
                                if (reader.Name == "path")
                                {
                                    path = reader.ReadElementContentAsString();
                                    break;
                                }
                                else
                                {
                                    reader.Skip();
                                    continue;
                                }
                            }

                            break;
                        }

                        if (path != null)
                        {
                            path = path.Replace("/drive/root:", "");
                            path = path + "/" + fobj.Path;
                            fobj.Path = path;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills a FileObject from one delta item element and leaves the reader after the item's
        /// end tag. A non-empty item starts as an update and becomes a delete if a deleted facet
        /// appears; an empty item keeps the default change type.
        /// </summary>
        private static void ParseFileObject(FileObject fobj, XmlReader reader)
        {
            string parentRef = null;

            reader.ReadStartElement();
            if (reader.NodeType != XmlNodeType.EndElement)
            {
                fobj.ChangeType = FileChangeType.Update;
                while (reader.NodeType != XmlNodeType.EndElement)
                {
                    string sName = reader.Name;
                    if (sName == "a:item")
                        sName = reader.GetAttribute("item");
                    if (sName == "@content.downloadUrl")
                    {
                        fobj.DownloadUrl = reader.ReadElementContentAsString();
                    }
                    else if (sName == "lastModifiedDateTime")
                    {
                        fobj.ModifiedOn = ParseDateTime(reader.ReadElementContentAsString());
                    }
                    else if (sName == "size")
                    {
                        fobj.Size = reader.ReadElementContentAsLong();
                    }
                    else if (sName == "folder")
                    {
                        fobj.IsFolder = true;
                        reader.Skip();
                    }
                    else if (sName == "deleted")
                    {
                        fobj.ChangeType = FileChangeType.Delete;
                        reader.Skip();
                    }
                    else if (sName == "id")
                    {
                        fobj.UniqueId = reader.ReadElementContentAsString();
                    }
                    else if (sName == "name")
                    {
                        fobj.Path = reader.ReadElementContentAsString();
                    }
                    else if (sName == "parentReference")
                    {
                        reader.ReadStartElement();
                        while (reader.NodeType != XmlNodeType.EndElement)
                        {
                            if (reader.Name == "path")
                                parentRef = reader.ReadElementContentAsString();
                            else
                                reader.Skip();
                        }
                        reader.ReadEndElement();
                    }
                    else
                    {
                        reader.Skip();
                    }
                }
            }
            reader.ReadEndElement();

            // A root-level item has the parent path "/drive/root:", which shrinks to empty, so a
            // root file "a.txt" becomes "/a.txt". GetChanges looks a path up only when it has no
            // slash, so this leading slash counts.
            if (parentRef != null)
            {
                parentRef = parentRef.Replace("/drive/root:", "");
                parentRef = parentRef + "/" + fobj.Path;
                fobj.Path = parentRef;
            }
        }

        /// <summary>
        /// Buffers the whole source in memory so the same bytes can be sent again. A failure whose
        /// message mentions a closed connection is retried once; any other failure is wrapped with
        /// the message "OneDriveUploadFile".
        /// </summary>
        public void UploadFile(FileObject fobj, Stream source)
        {
            byte[] bytes = this.ReadToEnd(source);

            try
            {
                this.UploadBytes(fobj, bytes);
            }
            catch (Exception ex)
            {
                if (ex.Message != null && ex.Message.IndexOf("connection was closed", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    this.UploadBytes(fobj, bytes);
                }
                else
                {
                    throw new Exception("OneDriveUploadFile", ex);
                }
            }
        }

        private byte[] ReadToEnd(Stream stream)
        {
            using (var memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// Uploads by path under the drive root, which creates or replaces the file there, and
        /// records the returned item id on the FileObject; an empty path uploads nothing.
        /// </summary>
        private void UploadBytes(FileObject fobj, byte[] bytes)
        {
            if (string.IsNullOrEmpty(fobj.Path))
                return;

            var path = fobj.Path.TrimEnd('/').TrimStart('/');
            // Slashes are restored after encoding so each folder stays its own URL segment:
            // "/Docs/a.txt/" becomes "Docs/a.txt", and the URL ends in
            // "root:/Docs/a.txt:/content".
            path = HttpUtility.UrlEncode(path).Replace("%2F", "/");

            var url = _apiUrl + "root:/" + path + ":/content";

            var req = CreateRequest(url.ToString());
            req.Method = "PUT";
            req.ContentType = "text/plain";
            SetRequestData(req, bytes);

            // Sent without GetResponse, so a 401 here is neither refreshed nor retried.
            using (var resp = req.GetResponse())
            {
                using (var stream = resp.GetResponseStream())
                using (var reader = new StreamReader(stream))
                {
                    var respStr = reader.ReadToEnd();
                    var result = JsonFactory.ParseAsDictionary(respStr);
                    if (result.TryGetValue("id", out object id))
                        fobj.UniqueId = id.ToString();
                }
            }
        }

        /// <summary>
        /// The parsed time is converted to UTC; a time without a zone designator is taken as UTC.
        /// </summary>
        private static DateTime ParseDateTime(string dateString)
        {
            var dt = DateTime.Parse(dateString, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
        }

        #endregion
    }
}
