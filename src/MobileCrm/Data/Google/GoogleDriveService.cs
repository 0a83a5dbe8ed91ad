/*
 * Synchronizes files with Google Drive through its v2 REST API, sending authorized requests built
 * by CreateRequest and reading JSON responses into dictionaries. GetChanges pages through the
 * change feed and stores its position in query.Anchor. Along the way it learns folder titles and
 * parents so it can give each changed file a full path, and it holds files whose folder path is
 * not yet known until a later page or the final one. UploadFile either replaces the content of a
 * known file or creates missing folders along the path and starts a resumable upload. Folder maps
 * and pending files live on the instance and persist between GetChanges calls, so paging relies on
 * reusing one instance.
 */
using MobileCrm.Data.Integration;
using MobileCrm.Data.WebService;
using Renvaren.Data;
using System;
using System.IO;
using System.Net;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Text;

namespace MobileCrm.Data.Google
{
    public class GoogleDriveService : GoogleServiceBase, IFileSynchronizationService
    {
        private const string BaseUrl = "https://www.googleapis.com/drive/v2/";
        private const string UploadUrl = "https://www.googleapis.com/upload/drive/v2/";
        /// <summary>
        /// Page size sent as maxResults on each changes request.
        /// </summary>
        private const int kMaxResults = 1000;

        /// <summary>
        /// Static, so it is shared by every instance; GetFileInfo increments it and it is reset to
        /// zero when the change feed has no more pages.
        /// </summary>
        private static int m_findLocationCallsCount;
        /// <summary>
        /// Static count of requests made through CreateRequest by any instance, reset together with
        /// m_findLocationCallsCount.
        /// </summary>
        private static int m_allWebCalls = 0;
        /// <summary>
        /// Raw change items for files whose parent folder had no known path when their page was
        /// read; GetChanges retries them after each page and empties the list after the last one.
        /// </summary>
        private List<Dictionary<string, object>> unresolvedFiles = new List<Dictionary<string, object>>();
        /// <summary>
        /// Folder id to parent folder id, or "*" when the parent is the Drive root; entries stay
        /// until BuildPaths resolves the folder's path.
        /// </summary>
        private Dictionary<string, string> m_foldersParents = new Dictionary<string, string>();
        /// <summary>
        /// Folder id to folder title, filled and emptied in step with m_foldersParents.
        /// </summary>
        private Dictionary<string, string> m_foldersTitles = new Dictionary<string, string>();
        /// <summary>
        /// Folder id to absolute path starting with "/", filled by BuildPaths and GetFolderPath and
        /// used as a cache by both.
        /// </summary>
        private Dictionary<string, string> m_parentPaths = new Dictionary<string, string>();


        public GoogleDriveService(string refreshToken)
            : base(refreshToken)
        {
        }


        /// <summary>
        /// Every request passes through here, so this is where calls are counted and the API key
        /// and bearer token are attached.
        /// </summary>
        private HttpWebRequestSync CreateRequest(string url)
        {
            m_allWebCalls++;

            // Runs before AccessToken is read for the Authorization header below.
            RefreshAccessToken();

            // Picks the separator for the key parameter, e.g. ".../about" becomes
            // ".../about?key=..." while ".../changes?includeDeleted=true" gets "&key=...".
            if (url.IndexOf("?") < 0)
            {
                url += "?";
            }
            else
            {
                url += "&";
            }
            url += "key=" + HttpUtility.UrlFormEncode(ClientId);

            HttpWebRequestSync req = CreateRequestForUri(new Uri(url));
            req.Headers["Authorization"] = "Bearer " + AccessToken;
            return req;
        }

        #region  Implementation of IFileSynchronizationService

        public CloudStorageSource SourceId { get { return CloudStorageSource.GoogleDrive; } }

        public bool UseUniqueId { get { return true; } }

        /// <summary>
        /// Reads the account's "about" resource and returns it as a dictionary.
        /// </summary>
        private object GetAbout()
        {
            string url = BaseUrl + "about";
            HttpWebRequestSync req = CreateRequest(url);
            req.Method = "GET";
            using (WebResponse response = req.GetResponse())
            {
                using (var stream = response.GetResponseStream())
                {
                    using (XmlDictionaryReader r = System.Runtime.Serialization.Json.JsonReaderWriterFactory.CreateJsonReader(stream, XmlDictionaryReaderQuotas.Max))
                    {
                        // JsonReaderWriterFactory exposes the JSON object as an XML element, so
                        // the reader steps into that element before parsing its members.
                        r.ReadStartElement();
                        return JsonFactory.ParseAsDictionary(r);
                    }
                }
            }
        }

        // https://developers.google.com/drive/v2/reference/changes
        // Cannot use watchedFilesOnly, it only tells about newly added files and you must receive the notification at that time
        // If you don't receive it, you never know about it
        public IEnumerable<FileObject> GetChanges(FileQuery query)
        {
            // query.Anchor holds "startChangeId" or "startChangeId\npageToken"; e.g. "42\nabc"
            // gives startPageCookie "42" and pageCookie "abc".
            string startPageCookie =  null;
            string pageCookie = null;
            if (!string.IsNullOrEmpty(query.Anchor))
            {
                int i = query.Anchor.IndexOf('\n');
                if (i < 0)
                    startPageCookie = query.Anchor;
                else
                {
                    startPageCookie = query.Anchor.Substring(0, i);
                    pageCookie = query.Anchor.Substring(i + 1);
                }
            }

            string url = BaseUrl + "changes?includeDeleted=true&includeSubscribed=false&maxResults=" + kMaxResults;
            // Only the fields read below are requested: deletion flag, file metadata, parent
            // references, the largest change id and the next page token.
            url += "&fields=" + HttpUtility.UrlEncode("items(deleted,file(downloadUrl,explicitlyTrashed,fileSize,mimeType,modifiedDate,parents(id,isRoot,kind),title,version),fileId),largestChangeId,nextPageToken");
            if (!string.IsNullOrEmpty(startPageCookie))
                url += "&startChangeId=" + startPageCookie;
            if (!string.IsNullOrEmpty(pageCookie))
                url += "&pageToken=" + pageCookie;

            // This is an iterator, so no request is sent and query.Anchor and HasMoreChanges do
            // not change until the caller starts enumerating.
            HttpWebRequestSync req = CreateRequest(url);
            req.Method = "GET";

            using (WebResponse resp = req.GetResponse())
            {
                using (var stream =  resp.GetResponseStream())
                {
                    using (XmlDictionaryReader r = System.Runtime.Serialization.Json.JsonReaderWriterFactory.CreateJsonReader(stream, XmlDictionaryReaderQuotas.Max))
                    {
                        r.ReadStartElement();
                        IDictionary<string, object> res = JsonFactory.ParseAsDictionary(r);

                        object val;
                        // The next anchor starts after the largest change seen; e.g.
                        // largestChangeId 99 gives "100", and a nextPageToken "xyz" then makes it
                        // "100\nxyz".
                        if (res.TryGetValue("largestChangeId", out val) && val != null)
                            query.Anchor = (long.Parse(val.ToString()) + 1).ToString();

                        pageCookie = null;
                        if (res.TryGetValue("nextPageToken", out val) && val != null)
                            pageCookie = val.ToString();
                        if (pageCookie != null)
                            query.Anchor += "\n" + pageCookie;
    
                        if (res.TryGetValue("items", out val))
                        {
                            IList<object> items;
                            if ((items = val as IList<object>) != null)
                            {
                                List<object> sortedItems = items.ToList();
                                // Folders sort ahead of files, so every folder on this page is
                                // recorded in the maps before the first file asks for a path.
                                sortedItems.Sort(new FolderComparer());
                                bool firstFile = true;
                                foreach (Dictionary<string, object> iti in sortedItems)
                                {
                                    var f0 = CreateFileObject(iti);

                                    // Deleted changes need only the id, so they are yielded before
                                    // any file metadata is read.
                                    if (f0.ChangeType == FileChangeType.Delete)
                                    {
                                        yield return f0;
                                        continue;
                                    }

                                    var file = (Dictionary<string, object>)iti["file"];
                                    // Explicitly trashed files and files without a parent
                                    // reference are dropped and not yielded.
                                    if (file.TryGetValue("explicitlyTrashed", out val) && ("true").Equals(val))
                                        continue;
    
                                    var parent = GetParent(file);
                                    if (parent == null)
                                        continue;

                                    ParseFileObject(f0, file);

                                    var title = file["title"];
                                    // Folders are never yielded; they only feed the title and
                                    // parent maps used to build file paths.
                                    if (f0.IsFolder)
                                    {
                                        if (("true").Equals(parent["isRoot"]))
                                            m_foldersParents[f0.UniqueId] = "*";
                                        else
                                            m_foldersParents[f0.UniqueId] = (string)parent["id"];

                                        m_foldersTitles[f0.UniqueId] = (string)title;
                                    }
                                    else
                                    {
                                        // BuildPaths runs once per page, at the first file, after
                                        // all the page's folders have been recorded; a page with
                                        // no files leaves its folders waiting in the maps.
                                        if (firstFile)
                                        {
                                            firstFile = false;
                                            BuildPaths(m_foldersTitles, m_foldersParents);
                                        }

                                        // A file in the Drive root lands here too, since the root
                                        // has no entry in m_parentPaths; it is resolved in the
                                        // pass below as "/" plus its title.
                                        if (m_parentPaths.ContainsKey((string)parent["id"]))
                                        {
                                            string path = GetFolderPath(parent);
                                            f0.Path = path + "/" + title;
                                            yield return f0;
                                        }
                                        else
                                        {
                                            unresolvedFiles.Add(iti);
                                        }
                                    }
                                }
                            }
                        }
                    }   // using (XmlReader r = System.Runtime.Serialization.Json.JsonReaderWriterFactory.CreateJsonReader(stream, XmlDictionaryReaderQuotas.Max))
                }
    
                // More pages follow only when the response carried a nextPageToken.
                HasMoreChanges = !string.IsNullOrEmpty(pageCookie);
    
                #region Process unresolved files
                // Indexes are collected and removed after the loop because removing from a list
                // while enumerating it with foreach throws.
                List<int> indexesOfFilesToDelete = new List<int>();
                int counter = -1;
                foreach (var uf in unresolvedFiles)
                {
                    counter++;
                    var file = (Dictionary<string, object>)uf["file"];
                    var parent = GetParent(file);
                    // While pages remain, a file waits until its folder has a path; on the last
                    // page every pending file is resolved, and GetFolderPath fetches any missing
                    // ancestors from the server.
                    if (HasMoreChanges && !m_parentPaths.ContainsKey((string)parent["id"]))
                        continue;

                    var f0 = CreateFileObject(uf);

                    ParseFileObject(f0, file);
                    var title = file["title"];
                    string path = GetFolderPath(parent);
                    f0.Path = path + "/" + title;
                    indexesOfFilesToDelete.Add(counter);
                    yield return f0;
                }
                // Removing from the highest index down keeps the lower indexes still valid.
                indexesOfFilesToDelete.Sort((x, y) => (-1) * x.CompareTo(y));  // reverse order, to delete from the end
                foreach (int indx in indexesOfFilesToDelete)
                    unresolvedFiles.RemoveAt(indx);
                #endregion

                // After the last page, pending files are dropped and the static call counters are
                // reset; the folder maps are kept.
                if (HasMoreChanges == false)
                {
                    #region cleannup
                    unresolvedFiles.Clear();

                    m_findLocationCallsCount = m_allWebCalls = 0;
                    #endregion
                }
            }
        }

        /// <summary>
        /// Any "deleted" value other than the string "false" marks the change as a deletion.
        /// </summary>
        private FileObject CreateFileObject(Dictionary<string, object> item)
        {
            FileObject fo = new FileObject();
            fo.UniqueId = (string)item["fileId"];
            bool deleted = (string)item["deleted"] == "false" ? false : true;
            fo.ChangeType = deleted ? FileChangeType.Delete : FileChangeType.AddOrModify;
            return fo;
        }


        /// <summary>
        /// For each folder in titles, walks up the parents map joining titles until it reaches "*"
        /// (the root) or a parent id missing from titles. E.g. titles {A:"Docs", B:"Reports"} with
        /// parents {A:"*", B:A} gives B "Docs/Reports" and A "Docs", stored as "/Docs/Reports" and
        /// "/Docs". Resolved folders are removed from both maps, and unresolved ones remain for a
        /// later call.
        /// </summary>
        private void BuildPaths(Dictionary<string, string> titles, Dictionary<string, string> parents)
        {
            Dictionary<string, string> newPaths = new Dictionary<string, string>();
            foreach (var f in titles.Keys)
            {
                string path = titles[f];
                string curId = f;
                bool isOk = true;
                while (parents[curId] != "*")
                {
                    // A parent missing from titles is either already resolved on an earlier call,
                    // whose path then becomes the prefix, or unknown so far, and this folder waits.
                    if (!titles.ContainsKey(parents[curId]))
                    {
                        string knownPath;
                        if (m_parentPaths.TryGetValue(parents[curId], out knownPath))
                            path = knownPath + "/" + path;
                        else
                            isOk = false;
                        break;
                    }
                    else
                        path = titles[parents[curId]] + "/" + path;

                    curId = parents[curId];
                }
                if (isOk)
                    newPaths[f] = path;
            }
            foreach (var nf in newPaths.Keys)
            {
                string path = newPaths[nf];
                // A walk that reached the root has no leading slash, while a prefix taken from
                // m_parentPaths already has one.
                if (!path.StartsWith("/"))
                    path = "/" + path;

                // A folder id that already has a path, such as a renamed folder, gets the new one.
                m_parentPaths[nf] = path;
                titles.Remove(nf);
                parents.Remove(nf);
            }
        }

        public bool HasMoreChanges { get; private set; }

        /// <summary>
        /// Returns the cached path for the folder id, "" for the root, or fetches the folder's
        /// title and parent and recurses upward, caching each result. E.g. folder X titled "B"
        /// under Y titled "A" under the root gives Y "/A", then X "/A/B".
        /// </summary>
        private string GetFolderPath(Dictionary<string, object> folder)
        {
            string res;
            string fileId = (string)folder["id"];
            if (m_parentPaths.TryGetValue(fileId, out res))
                return res;

            if ((string)folder["isRoot"] == "true")
                return "";

            IDictionary<string, object> fileInfo = GetFileInfo(fileId);
            string title = (string)fileInfo["title"];
            string parentPath = "";
            var parent = GetParent(fileInfo);
            if (parent != null)
                parentPath = GetFolderPath(parent);
            res = parentPath + "/" + title;
            m_parentPaths[fileId] = res;
            return res;
        }

        /// <summary>
        /// Returns the first parent whose kind is "drive#parentReference", or null when there is no
        /// parents list or no such entry.
        /// </summary>
        private static Dictionary<string, object> GetParent(IDictionary<string, object> fileInfo)
        {
            object val;
            if (fileInfo.TryGetValue("parents", out val))
            {
                IList<object> items;
                if ((items = val as IList<object>) != null)
                    return items.OfType<Dictionary<string, object>>().FirstOrDefault(p => "drive#parentReference".Equals(p["kind"]));
            }
            return null;
        }

        public void DownloadFile(FileObject fobj, Stream destination)
        {
            // "alt=media" returns the file's content rather than its metadata, and the content is
            // copied straight into destination.
            string url = BaseUrl + "files/" + fobj.UniqueId + "?alt=media";
            HttpWebRequestSync req = CreateRequest(url);
            req.Method = "GET";
            using (WebResponse resp = req.GetResponse())
            {
                using (Stream s = resp.GetResponseStream())
                {
                    s.CopyTo(destination);
                }
            }
        }

        public void UploadFile(FileObject fobj, Stream source)
        {
            // A known id means the file exists, so its content is replaced in place with a single
            // media PUT; the source is buffered fully in memory first.
            if (!string.IsNullOrEmpty(fobj.UniqueId))
            {
                string url = UploadUrl + "files/" + fobj.UniqueId + "?uploadType=media";
                HttpWebRequestSync req = CreateRequest(url);
                req.Method = "PUT";
                req.ContentType = "";
                using (var ms = new MemoryStream())
                {
                    source.CopyTo(ms);
                    req.SetRequestData(ms.ToArray());
                }

                #region Reading response, it is needed to close response correctly
                // The response body is empty of interest, but it is opened and disposed so the
                // connection is released.
                using (WebResponse r = req.GetResponse())
                {
                }
                #endregion

                return;
            }

            string path = fobj.Path;
            // The parent folder id comes from CreatePath, which creates any folders along
            // fobj.Path that are missing.
            string parentId = CreatePath(path);

            HttpWebRequestSync req1 = CreateRequest(UploadUrl + "files?uploadType=resumable");
            req1.ContentType = "application/json; charset=UTF-8";
            req1.Method = "POST";

            StringBuilder result = new StringBuilder(1000);
            IDictionary<string, object> fileInfo = new Dictionary<string, object>();
            // The title is the text after the last "/", e.g. "/A/B/report.txt" gives "report.txt".
            fileInfo["title"] = path.Substring(path.LastIndexOf('/') + 1);
            fileInfo["parents"] = new object[] { new Dictionary<string, object>() { { "id", parentId } } };
            JsonFactory.StringifyDictionary(result, fileInfo, true);
            var request = result.ToString();
            req1.SetRequestData(Encoding.UTF8.GetBytes(request));

            string location;
            using (WebResponse resp = req1.GetResponse())
            {
                // The Location header of the resumable session is the URL that receives the
                // content; without it the upload cannot continue.
                location = resp.Headers["Location"];
            }

            if (string.IsNullOrEmpty(location))
                throw new Exception("GoogleDrive Cannot upload file:" + path);

            // The session URL already has a query string, so CreateRequest appends the key with
            // "&".
            req1 = CreateRequest(location);
            req1.Method = "PUT";
            req1.ContentType = "";
            using (var ms = new MemoryStream())
            {
                source.CopyTo(ms);
                req1.SetRequestData(ms.ToArray());
            }

            using (WebResponse resp = req1.GetResponse())
            {
                using (Stream str = resp.GetResponseStream())
                {
                    // The server returns the new file's resource, whose id and metadata are copied
                    // onto fobj so later calls can use its UniqueId.
                    var items = ParseFileInfo(str);
                    fobj.UniqueId = (string)items["id"];
                    ParseFileObject(fobj, items);
                }
            }
        }

        /// <summary>
        /// Returns the id of the folder that should hold the last path segment, starting from the
        /// "root" alias. E.g. "/A/B/report.txt" splits into "", "A", "B", "report.txt", and only
        /// "A" and "B" are looked up or created; a path with no folders returns "root".
        /// </summary>
        private string CreatePath(string path)
        {
            string curId = "root";

            string[] ar = path.Split('/');
            bool goDown = true;
            for (int i = 1; i < ar.Length - 1; i++)
            {
                string folder = ar[i];
                IDictionary<string, object> fileInfo = null;

                // Once a folder has to be created, folders below it cannot exist yet, so goDown
                // stops further searches and the rest are created directly.
                if (goDown)
                {
                    // Backslashes and single quotes are escaped for the query string literal, e.g.
                    // it's becomes it\'s.
                    string folderQ = folder.Replace(@"\", @"\\").Replace("'", @"\'");
                    string sq = "title='" + folderQ + "' and mimeType='" + mimeFolder + "' and trashed=false and '" + curId + "' in parents";
                    fileInfo = FindFile(sq);
                    goDown = fileInfo != null;
                }

                if (fileInfo == null)
                    fileInfo = CreateFolder(folder, curId);
                curId = (string)fileInfo["id"];
            }

            return curId;
        }

        /// <summary>
        /// Returns the first item matching the Drive query, or null when nothing matches.
        /// </summary>
        private IDictionary<string, object> FindFile(string query)
        {
            string url = BaseUrl + "files?q=" + HttpUtility.UrlFormEncode(query); // Must encode the query string
            IDictionary<string, object> res = null;
            var reqfile = CreateRequest(url);
            reqfile.Method = "GET";
            using (WebResponse resp = reqfile.GetResponse())
            {
                using (var stream = resp.GetResponseStream())
                {
                    using (XmlDictionaryReader r = System.Runtime.Serialization.Json.JsonReaderWriterFactory.CreateJsonReader(stream, XmlDictionaryReaderQuotas.Max))
                    {
                        r.ReadStartElement();
                        IDictionary<string, object> fileFound = JsonFactory.ParseAsDictionary(r);
                        object val;
                        if (fileFound.TryGetValue("items", out val))
                        {
                            IList<object> items;
                            if ((items = val as IList<object>) != null)
                                res = items.FirstOrDefault() as IDictionary<string, object>;
                        }
                        // Closes the JSON root element entered by ReadStartElement.
                        r.ReadEndElement();
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Fetches only a file's title and parent references, which is all GetFolderPath needs to
        /// climb one level.
        /// </summary>
        private IDictionary<string, object> GetFileInfo(string fileId)
        {
            m_findLocationCallsCount++;

            string url = BaseUrl + "files/" + HttpUtility.UrlFormEncode(fileId);
            url += "?fields=" + HttpUtility.UrlFormEncode("parents(id,isRoot,kind),title");

            var reqfile = CreateRequest(url);
            reqfile.Method = "GET";
            using (WebResponse resp = reqfile.GetResponse())
            {
                using (var stream = resp.GetResponseStream())
                {
                    return ParseFileInfo(stream);
                }
            }
        }

        private const string mimeFolder = "application/vnd.google-apps.folder";
        /// <summary>
        /// Creates a folder under parentId and returns the server's resource for it, whose "id"
        /// CreatePath uses as the next parent.
        /// </summary>
        private IDictionary<string, object> CreateFolder(string folderName, string parentId)
        {
            HttpWebRequestSync req = CreateRequest(BaseUrl + "files");
            req.Method = "POST";
            req.ContentType = "application/json";
            StringBuilder result = new StringBuilder(1000);
            IDictionary<string, object> folderInfo = new Dictionary<string, object>();
            folderInfo["title"] = folderName;
            folderInfo["mimeType"] = mimeFolder;
            folderInfo["parents"] = new object[] { new Dictionary<string, object>() { { "id", parentId } } };
            JsonFactory.StringifyDictionary(result, folderInfo, true);
            var request = result.ToString();
            req.SetRequestData(Encoding.UTF8.GetBytes(request));
            using (WebResponse resp = req.GetResponse())
            {
                using (var stream = resp.GetResponseStream())
                {
                    return ParseFileInfo(stream);
                }
            }
        }

        private IDictionary<string, object> ParseFileInfo(Stream stream)
        {
            using (XmlDictionaryReader r = System.Runtime.Serialization.Json.JsonReaderWriterFactory.CreateJsonReader(stream, XmlDictionaryReaderQuotas.Max))
            {
                r.ReadStartElement();
                IDictionary<string, object> fileInfo = JsonFactory.ParseAsDictionary(r);
                r.ReadEndElement();
                return fileInfo;
            }
        }


        /// <summary>
        /// Moves the file to the trash instead of deleting it permanently; a file with no UniqueId
        /// is left alone.
        /// </summary>
        public void DeleteFile(FileObject fobj)
        {
            if (!string.IsNullOrEmpty(fobj.UniqueId))
            {
                HttpWebRequestSync req = CreateRequest(BaseUrl + "files/" + HttpUtility.UrlFormEncode(fobj.UniqueId) + "/trash");
                req.Method = "POST";
                req.ContentType = "";
                req.SetRequestData(new byte[] { });
                using (WebResponse resp = req.GetResponse())
                {
                    using (Stream s = resp.GetResponseStream())
                    {
                    }
                }
            }
        }

        #endregion

        private static void ParseFileObject(FileObject fobj, IDictionary<string, object> fileInfo)
        {
            // modifiedDate is stored in UTC.
            fobj.ModifiedOn = Convert.ToDateTime(fileInfo["modifiedDate"]).ToUniversalTime();
            object val;
            // Entries without fileSize, such as folders, get size 0.
            if (fileInfo.TryGetValue("fileSize", out val))
                fobj.Size = Convert.ToInt64(val);
            else
                fobj.Size = 0;

            fobj.Revision = (string)fileInfo["version"];

            // IsFolder is only ever set to true here, never reset to false.
            if ((string)fileInfo["mimeType"] == mimeFolder)
                fobj.IsFolder = true;
        }

        [Conditional("_DUMP_")]
        private static void DumpRequest(HttpWebRequestSync req)
        {
        }

        [Conditional("_DUMP_")]
        private static void DumpPacket(string str, string action, bool bRequest)
        {
        }

        /// <summary>
        /// Orders change items so that folders come first; among the rest, mime types are compared
        /// as strings, and items without file metadata have mime type "", which places them ahead
        /// of other files.
        /// </summary>
        internal class FolderComparer : IComparer<object>
        {
            public int Compare(object x, object y)
            {
                string mx = GetMimeType(x);
                string my = GetMimeType(y);
                if (mx == my && mx == mimeFolder)
                    return 0;
                if (mx == mimeFolder)
                    return -1;
                if (my == mimeFolder)
                    return 1;
                return string.Compare(mx, my);
            }

            /// <summary>
            /// Returns "" for anything that is not a dictionary or has no "file" entry.
            /// </summary>
            public static string GetMimeType(object item)
            {
                Dictionary<string, object> dic = item as Dictionary<string, object>;
                if (dic == null)
                    return "";
                object val;
                if (!dic.TryGetValue("file", out val))
                    return "";
                return (string)((Dictionary<string, object>)val)["mimeType"];   // sure it's there as we know uniqueId exists
            }
        }
    }
}
