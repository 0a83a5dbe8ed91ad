/*
 * Maps SharePoint document libraries to their root folder URLs, pages through list items and
 * change tokens, and uploads or deletes files, mostly through SOAP list web service calls plus
 * plain HTTP verbs (DELETE, MKCOL, PUT, GET). GetListUrlMap either calls the REST variant or the
 * nested GetListUrlMap_Implementation. That implementation fetches the list collection, applies an
 * optional customization map file, reuses rows cached in the local rs_SharePointList table, and
 * fetches the remaining lists in parallel with GetList on worker threads. GetListItems is a lazy
 * iterator that changes its CamlQuery (MaxCount, PagingCookie, ChangeToken) as it pages. Two
 * static values are shared by every instance: the excluded-list counter and the set of lists whose
 * download failed.
 */
using Renvaren.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Net;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;


namespace MobileCrm.Data.SharePoint
{
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable")]
    internal partial class ListService : ListServiceBase, IListService, IDisposable
    {
        /// <summary>
        /// Local database handed to the SOAP path of GetListUrlMap, where it holds the
        /// rs_SharePointList cache of list metadata.
        /// </summary>
        Renvaren.Data.IDatabase m_db;
        /// <summary>
        /// Static, so every instance and thread shares it. ReadGetListCollectionResult resets and
        /// fills it while parsing, and GetListCollection copies it out right after Invoke returns.
        /// </summary>
        static int m_nExcludedLists = 0;
        /// <summary>
        /// Namespace for the operation and parameter elements written into each SOAP request body.
        /// </summary>
        private const string SharePointSoap = "http://schemas.microsoft.com/sharepoint/soap/";

        /// <summary>
        /// Passes config, hostMap and the abort callback to the base class, and keeps db for
        /// caching list metadata.
        /// </summary>
        public ListService(Configuration config, bool isOnline, bool isAdfs, Dictionary<string, string> hostMap, Renvaren.Data.IDatabase db, Action CheckAbort)
            : base(config, hostMap, CheckAbort)
        {
            this.IsOnline = isOnline;
            this.IsAdfs = isAdfs;
            m_db = db;
        }

        #region IListService Members

        /// <summary>
        /// Both flags are set only in the constructor, and their private setters keep them fixed
        /// for the life of the instance.
        /// </summary>
        public bool IsOnline { get; private set; }
        public bool IsAdfs { get; private set; }

        #region CustomHeaders

        /// <summary>
        /// The headers are the cookie set that SharePointAuthentication.GetCookies returns for this
        /// instance.
        /// </summary>
        protected override Dictionary<string, string> GetCustomHeaders()
        {
            return SharePointAuthentication.GetCookies(this);
        }

        #endregion CustomHeaders

        #region GetListUrlMap

        /// <summary>
        /// Returns a map from each document library's root folder URL to its list id. With
        /// UseRestApiForSharePoint set, the REST path is used and set_progress is ignored.
        /// Otherwise the SOAP implementation does the work, and it may also return null when the
        /// list collection fails with a soft HTTP error.
        /// </summary>
        public Dictionary<string, Guid> GetListUrlMap(Guid siteId, string siteUrl, Action<int, int> set_progress, ListServiceStats stats, SharePointAnchor anchor = null, bool excludeUnchangedLists = false)
        {
            Dictionary<string, Guid> ret;
            if (m_config.Settings.UseRestApiForSharePoint)
            {
                // SetSite(siteUrl, true) is paired with SetSite(siteUrl, false) in the finally
                // block, so the site switch is undone even when REST_GetListUrlMap throws.
                SetSite(siteUrl, true);
                try
                {
                    ret = REST_GetListUrlMap(siteId, siteUrl, stats, anchor, excludeUnchangedLists);
                }
                finally
                {
                    SetSite(siteUrl, false);
                }
            }
            else
                ret = GetListUrlMap_Implementation.GetListUrlMap(this, siteId, siteUrl, set_progress, CheckAbort, stats, m_db, m_config, Log, anchor, excludeUnchangedLists);
            return ret;
        }

        /// <summary>
        /// Sends an empty GetListCollection element and parses the reply with
        /// ReadGetListCollectionResult. The out count is read back from the static counter after
        /// the parse.
        /// </summary>
        private List<SharePointListInfo> GetListCollection(bool onlyNonEmptyLists, out int nExcludedLists)
        {
            nExcludedLists = 0;
            string action = "http://schemas.microsoft.com/sharepoint/soap/GetListCollection";
            var res = (List<SharePointListInfo>)Invoke(action, null,
                            (writer, param) =>
                            {
                                writer.WriteStartElement("GetListCollection", SharePointSoap);
                                writer.WriteEndElement();
                            },
                            r => ReadGetListCollectionResult(r, onlyNonEmptyLists));
            nExcludedLists = m_nExcludedLists;
            return res;
        }

        /// <summary>
        /// Walks the children of Lists. Only ReadListInfo moves the reader forward, because it
        /// skips each element it reads. A null from it means the list was filtered out and is
        /// counted in m_nExcludedLists. If GetListCollectionResult is an empty element, the result
        /// is an empty list.
        /// </summary>
        private static object ReadGetListCollectionResult(XmlReader reader, bool onlyNonEmptyLists)
        {
            m_nExcludedLists = 0;
            var list = new List<SharePointListInfo>();
            reader.ReadStartElement("GetListCollectionResponse");
            reader.ReadStartElement("GetListCollectionResult");
            if (!reader.IsEmptyElement)
            {
                reader.ReadStartElement("Lists");
                while (reader.NodeType != XmlNodeType.EndElement && reader.NodeType != XmlNodeType.None)
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        var item = ReadListInfo(reader, true, onlyNonEmptyLists);
                        if (item != null)
                            list.Add(item);
                        else
                            m_nExcludedLists++;
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Asks for one list by its GUID string. The reply is parsed with onlyDocLibs false, so
        /// title, base type and root folder are always read and nothing is filtered out.
        /// </summary>
        private SharePointListInfo GetList(Guid listId)
        {
            string action = "http://schemas.microsoft.com/sharepoint/soap/GetList";
            return (SharePointListInfo)Invoke(action, listId,
                            (writer, param) =>
                            {
                                writer.WriteStartElement("GetList", SharePointSoap);
                                writer.WriteElementString("listName", SharePointSoap, param.ToString());
                                writer.WriteEndElement();
                            },
                            reader =>
                            {
                                reader.ReadStartElement("GetListResponse");
                                reader.ReadStartElement("GetListResult");
                                return ReadListInfo(reader, false, false);
                            });
        }

        /// <summary>
        /// Reads the attributes of the current list element and then skips the whole element, so
        /// the caller's loop moves on. Returns null when the element is filtered out. With
        /// onlyDocLibs set, RootFolder stays an empty string. The caller has to resolve it later
        /// through the map file or GetList.
        /// </summary>
        private static SharePointListInfo ReadListInfo(XmlReader reader, bool onlyDocLibs = false, bool onlyNonEmptyLists = false)
        {
            string str;
            // A missing ID gives Guid.Empty. A malformed ID makes the Guid constructor throw
            // FormatException.
            Guid id = (str = reader.GetAttribute("ID")) != null ? new Guid(str) : Guid.Empty;
            string title = null;
            // The default of 1 is what onlyDocLibs entries keep, since only lists with BaseType
            // "1" get past the filter there.
            int baseType = 1;
            string rootFolder = string.Empty;
            SharePointListInfo list = null;
            bool include = true;
            if (onlyDocLibs)
            {
                // Conditions are tested in order and the first match excludes the list. For
                // example, BaseType "0" is dropped at once, and ItemCount "0" drops a list only
                // when onlyNonEmptyLists is true.
                if ((str = reader.GetAttribute("BaseType")) != "1" ||                             // only document libraries
                    (str = reader.GetAttribute("Hidden")) == "True" ||                            // ignore link lists and document templates
                    (str = reader.GetAttribute("IsApplicationList")) == "True" ||                 // ignore pages and non-customizable libs
                    onlyNonEmptyLists && (str = reader.GetAttribute("ItemCount")) == "0")         // no point in keeping that
                    include = false;
                else
                {
                    // Templates 102 to 125, except 109, are excluded. So 101 and 109 are kept, 110
                    // is dropped, and 126 or above is kept. A value that can't be parsed hits the
                    // empty catch, and the list stays included.
                    var serverTemplate = reader.GetAttribute("ServerTemplate");
                    if (serverTemplate != null)
                        try
                        {
                            var nTemplate = Int32.Parse(serverTemplate);
                            if (nTemplate > 101 && nTemplate <= 125 && nTemplate != 109)    // ignore all templates except document libraries
                                include = false;
                        }
                        catch { }

                    // Title is read here only when no earlier check excluded the list. An excluded
                    // list needs no title because no SharePointListInfo is built for it.
                    if (include && (title = reader.GetAttribute("Title")) == "Style Library")   // known built-in document library
                        include = false;
                }
            }
            else
            {
                // A non-numeric BaseType makes Int32.Parse throw. A missing one keeps the default
                // of 1.
                if ((str = reader.GetAttribute("BaseType")) != null)
                    baseType = Int32.Parse(str);
                rootFolder = reader.GetAttribute("RootFolder");
                title = reader.GetAttribute("Title");
            }

            if (include)
            {
                list = new SharePointListInfo
                {
                    Id = id,
                    Title = title,
                    BaseType = baseType,
                    RootFolder = rootFolder,
                };
                // Modified is kept as the raw attribute string. GetListUrlMap compares it as text
                // against the cached value to decide whether the list must be fetched again.
                list.Modified = reader.GetAttribute("Modified");
            }

            // Returns to the element node and skips it together with any child content, leaving
            // the reader on the next sibling or the parent's end tag.
            reader.MoveToElement();
            reader.Skip();
            return list;
        }

        #endregion GetListUrlMap


        #region GetListItems

        /// <summary>
        /// Lazy iterator. Nothing is sent until the first MoveNext, and each later page is
        /// requested only when the consumer reaches it. Consumers must accept null items, because
        /// one is yielded before every page after the first. The query object is changed as paging
        /// goes on: PagingCookie, MaxCount and ChangeToken are all rewritten.
        /// </summary>
        public IEnumerable<SharePointListItem> GetListItems(CamlQuery query)
        {
            string action = "http://schemas.microsoft.com/sharepoint/soap/GetListItems";
            // The SOAPAction is picked once, with the same test that WriteGetListItemsRequest
            // applies to each body it writes.
            if (query.RequestChangeToken || !String.IsNullOrEmpty(query.ChangeToken))
                action = "http://schemas.microsoft.com/sharepoint/soap/GetListItemChangesSinceToken";

            // With whitespace and comments ignored, the NodeType checks below see only elements
            // and end tags. CheckCharacters false lets values containing characters invalid in XML
            // be read.
            XmlReaderSettings xmlSettings = new XmlReaderSettings() { IgnoreComments = true, IgnoreProcessingInstructions = true, IgnoreWhitespace = true, CheckCharacters = false };
            string changeToken = null;
            // MaxCount is a row budget checked only between pages. For example, with MaxCount 3
            // and a page that returns 5 rows, all 5 are yielded, MaxCount ends at -2, and no
            // further page is requested.
            for (int pageIndex = 0; query.MaxCount > 0; pageIndex++)
            {
                // Gives the consumer a point between requests to check for cancellation and stop
                // enumerating.
                if (pageIndex > 0)
                    yield return null;	// the Cancel check point
                bool moreChanges = false;
                var bres = this.InternalBeginInvoke(action, query, WriteGetListItemsRequest);
                // Because the using block sits inside the iterator, the response is also disposed
                // when the consumer stops early and disposes the enumerator.
                using (var response = new XmlResponse(bres, setDefaults: true, service: this, settings: xmlSettings, storeXml: false))
                {
                    var reader = response.Reader;

                    // Envelope and Body are entered by position, without checking their names.
                    reader.ReadStartElement();                      // Envelope
                    reader.ReadStartElement();                      // Body
                    reader.ReadStartElement("listitems");           // .GetListItems[Response]
                    // The Changes element comes only from GetListItemChangesSinceToken. It carries
                    // the new token and the MoreChanges flag.
                    if (reader.LocalName == "Changes")
                    {
                        changeToken = reader.GetAttribute("LastChangeToken");
                        moreChanges = reader.GetAttribute("MoreChanges") == "TRUE";
                        if (!reader.IsEmptyElement)
                        {
                            reader.ReadStartElement();
                            while (reader.NodeType != XmlNodeType.EndElement)
                            {
                                // Only Delete changes become items, typed Delete and keyed by
                                // UniqueId. Added or updated items arrive as rows in the data
                                // section instead.
                                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "Id" && reader.GetAttribute("ChangeType") == "Delete")
                                {
                                    var item = new SharePointListItem();
                                    item.Type = UpdateItemRequestType.Delete;
                                    item.SetId(reader.GetAttribute("UniqueId"));
                                    yield return item;
                                }
                                // Runs after the consumer asks for the next item, then moves past
                                // the change element whether or not it was yielded.
                                reader.Skip();
                            }
                            reader.ReadEndElement();
                        }
                        else
                            reader.Skip();
                    }
                    else
                        query.ChangeToken = null;

                    if (reader.LocalName == "data")
                    {
                        // Overwritten on every page. A missing attribute leaves it null, and that
                        // ends paging below unless more changes are pending.
                        query.PagingCookie = reader.GetAttribute("ListItemCollectionPositionNext");
                        if (!reader.IsEmptyElement)
                        {
                            reader.ReadStartElement("data", "urn:schemas-microsoft-com:rowset");
                            while (reader.NodeType != XmlNodeType.EndElement)
                            {
                                var item = new SharePointListItem();
                                item.Type = UpdateItemRequestType.Update;
                                // Every attribute of the row element is stored on the item under
                                // its attribute name.
                                while (reader.MoveToNextAttribute())
                                    item.SetValue(reader.LocalName, reader.Value);
                                reader.MoveToElement();
                                reader.Skip();
                                query.MaxCount--;
                                yield return item;
                            }
                            reader.ReadEndElement();
                        }
                        else
                            reader.Skip();
                    }
                }

                // Continuation rule: if MoreChanges is set and a token came back, the next page
                // goes out with that token. Otherwise paging continues only while a paging cookie
                // exists. For example, with no Changes and an empty cookie, the loop ends after
                // one page.
                if (moreChanges && !String.IsNullOrEmpty(changeToken))
                    query.ChangeToken = changeToken;
                else if (String.IsNullOrEmpty(query.PagingCookie))
                    break;
            }

            // Stores the last token seen so the caller can keep it for the next sync. If MaxCount
            // starts at zero or below, no request is sent and ChangeToken is reset to null.
            query.ChangeToken = changeToken;

            yield break;    // no further results
        }

        /// <summary>
        /// Writes the SOAP body for one page. The element name depends on whether a change token is
        /// requested or held. query.Query is written raw, so it must already be well-formed CAML.
        /// An empty viewName selects the list's default view.
        /// </summary>
        public static void WriteGetListItemsRequest(XmlWriter writer, object context)
        {
            string nsUrn = string.Empty;
            CamlQuery query = (CamlQuery)context;
            bool synchronize = query.RequestChangeToken || !String.IsNullOrEmpty(query.ChangeToken);
            writer.WriteStartElement(synchronize ? "GetListItemChangesSinceToken" : "GetListItems", SharePointSoap);
            writer.WriteElementString("listName", SharePointSoap, query.ListId.ToString());
            writer.WriteElementString("viewName", SharePointSoap, string.Empty);
            if (!string.IsNullOrEmpty(query.Query))
            {
                writer.WriteStartElement("query");
                writer.WriteRaw(query.Query);
                writer.WriteEndElement();
            }
            if (synchronize)
            {
                // When only RequestChangeToken is set, an empty changeToken is sent.
                writer.WriteElementString("changeToken", SharePointSoap, query.ChangeToken ?? string.Empty);
            }
            // With Fields null, no viewFields element is written.
            if (query.Fields != null)
            {
                writer.WriteStartElement("viewFields");
                writer.WriteStartElement("ViewFields", nsUrn);
                foreach (string field in query.Fields)
                {
                    writer.WriteStartElement("FieldRef", nsUrn);
                    writer.WriteAttributeString("Name", field);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            // The page size is capped at the remaining budget. For example, PageSize 100 with
            // MaxCount 30 writes a rowLimit of 30.
            if (query.PageSize > 0)
            {
                int nPageSize = query.PageSize > 0 ? query.PageSize : 5000;
                if (nPageSize > query.MaxCount)
                    nPageSize = query.MaxCount;
                writer.WriteElementString("rowLimit", SharePointSoap, nPageSize.ToString());
            }
            // DateInUtc asks for UTC times. ViewAttributes Scope RecursiveAll covers items in
            // subfolders as well as at the library root.
            writer.WriteStartElement("queryOptions", SharePointSoap);
            writer.WriteStartElement("QueryOptions", nsUrn);
            WriteBoolElement(writer, "IncludeMandatoryColumns", false);
            WriteBoolElement(writer, "DateInUtc", true);
            WriteBoolElement(writer, "ExpandUserField", false);
            WriteBoolElement(writer, "IncludePermissions", false);
            WriteBoolElement(writer, "IncludeAttachmentUrls", false);
            WriteBoolElement(writer, "IncludeAttachmentVersion", false);
            WriteBoolElement(writer, "RecurrenceOrderBy", false);
            writer.WriteStartElement("ViewAttributes", nsUrn);
            writer.WriteAttributeString("Scope", "RecursiveAll");
            writer.WriteEndElement();
            // Passes the previous page's position so the server continues after it.
            if (!string.IsNullOrEmpty(query.PagingCookie))
            {
                writer.WriteStartElement("Paging", nsUrn);
                writer.WriteAttributeString("ListItemCollectionPositionNext", query.PagingCookie);
                writer.WriteEndElement();
            }
            // These three calls close QueryOptions, queryOptions and the operation element, in
            // that order.
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes the value as uppercase TRUE or FALSE in the empty namespace, inside QueryOptions.
        /// </summary>
        static void WriteBoolElement(XmlWriter writer, string elementName, bool value)
        {
            writer.WriteElementString(elementName, string.Empty, value ? "TRUE" : "FALSE");
        }

        #endregion GetListItems

        #region ModifyListItem

        /// <summary>
        /// Deletes in two steps: an HTTP DELETE on the file URL, then an UpdateListItems Delete
        /// command identified by FileRef. Only the second step reports through error, and the
        /// DELETE request must complete first. CheckAbort runs between the two steps.
        /// </summary>
        public void DeleteListItem(Guid listId, string serverPath, out string error)
        {
            error = null;
            Uri uri = new Uri(GetFullFileUrl(serverPath, false));
            var request = CreateRequestForUri(uri);
            request.Method = "DELETE";
            this.InvokeRawHandler(true, request, s => { });
            this.CheckAbort();
            _UpdateListItem(this, UpdateItemRequestType.Delete, 0, serverPath, listId, out error);
            if (error != null && error.Contains("0x80070005"))  // ACCESS_DENIED can happen when the folder has already been deleted
                error = null;
        }

        /// <summary>
        /// Creates any missing intermediate folders, PUTs the file, and then looks the new item up
        /// by FileRef to fill listItemId and listItemModifiedOn. Only a failed lookup sets error. A
        /// failure in the following UpdateListItems call is reported through warn, and otherwise
        /// its returned time replaces listItemModifiedOn.
        /// </summary>
        public void UploadListItem(Guid listId, string listPath, string serverPath, Func<Stream> GetInputStream, out Guid? listItemId, out DateTime? listItemModifiedOn, out string error, out string warn)
        {
            error = warn = null;
            listItemModifiedOn = null;
            listItemId = null;

            // assure the target folder structure exists
            for (int index = listPath.Length + (listPath.EndsWith("/") ? 0 : 1); (index = serverPath.IndexOf('/', index + 1)) > 0;)
            {
                try
                {
                    // Folder prefixes start just past listPath, so the library itself and the file
                    // are never sent MKCOL. For example, with listPath "/sites/a/Docs" and
                    // serverPath "/sites/a/Docs/x/y/f.txt", the loop creates "/sites/a/Docs/x" and
                    // then "/sites/a/Docs/x/y".
                    string pathElem = serverPath.Substring(0, index);
                    Uri uri = new Uri(GetFullFileUrl(pathElem, false));
                    var request = CreateRequestForUri(uri);
                    request.Method = "MKCOL";
                    this.InvokeRawHandler(true, request, s => { });
                }
                catch
                { }
                // A folder-creation failure is swallowed by the empty catch, but the abort check
                // still runs after every folder.
                this.CheckAbort();
            }

            // upload the file
            using (var stream = GetInputStream())
            {
                Uri uri = new Uri(GetFullFileUrl(serverPath, false));
                var request = CreateRequestForUri(uri);
                request.Method = "PUT";
                // The content type is set to an empty string.
                request.ContentType = "";
                using (var memStm = new MemoryStream())
                {
                    // The whole input is buffered in memory before it is attached to the request,
                    // so memory use grows with the size of the file.
                    stream.CopyTo(memStm);
                    MobileCrm.Data.WebService.WebServiceBase.SetRequestData(request, memStm.ToArray());
                }
                this.InvokeRawHandler(true, request, s => { });
            }
            this.CheckAbort();
            // update resulting file information

            int listItemIndex = 0;
            // Preset, and cleared only when the lookup below returns an item with a valid id and a
            // valid modified time.
            error = "Failed to download info about created file";
            CamlQuery query = new CamlQuery()
            {
                ListId = listId,
                Fields = new List<string> { "UniqueId", "Last_x0020_Modified", "ID" },
            };
            // SecurityElement.Escape turns characters such as &, < and ' in the path into
            // entities, so the path can't break the CAML XML.
            query.Query = "<Query xmlns=''><Where><Eq><FieldRef Name='FileRef'/><Value Type='Lookup'>" + System.Security.SecurityElement.Escape(serverPath) + "</Value></Eq></Where></Query>";
            // FirstOrDefault stops after the first yielded element and disposes the iterator. A
            // null returned from the cancel checkpoint is handled the same as no match.
            var item = GetListItems(query).FirstOrDefault();
            if (item != null && item.IsValidId() && item.IsValidModifiedTime())
            {
                listItemIndex = item.ows_ID;
                listItemId = item.ows_UniqueId;
                listItemModifiedOn = item.ows_Last_x0020_Modified;
                error = null;
            }
            if (error == null)
            { //the update is not essential
                this.CheckAbort();
                var modifiedOn = _UpdateListItem(this, UpdateItemRequestType.Update, listItemIndex, serverPath, listId, out warn);
                if (modifiedOn != null)
                    listItemModifiedOn = modifiedOn.Value;
            }
        }

        /// <summary>
        /// Sends a batch of one item. Delete commands and new items (index 0) send an empty ID.
        /// Title is the text after the last '/', so "/a/b/f.txt" gives "f.txt", and a path with no
        /// slash gives the whole path. Returns the server's ModifiedOn only for an Update that
        /// succeeded, and null otherwise.
        /// </summary>
        private static DateTime? _UpdateListItem(ListService service, UpdateItemRequestType op, int listItemIndex, string serverPath, Guid listId, out string error)
        {
            var item = new SharePointListItemRequest
            {
                Type = op,
            };
            if (listItemIndex == 0 || op == UpdateItemRequestType.Delete)
                item["ID"] = null;                   // new
            else
                item["ID"] = listItemIndex;          // existing
            item["FileRef"] = serverPath;
            item["Title"] = serverPath.Substring(1 + serverPath.LastIndexOf('/'));
            var list = new List<SharePointListItemRequest> { item };
            string action = "http://schemas.microsoft.com/sharepoint/soap/UpdateListItems";
            // The object array matches the casts in WriteUpdateListItemsRequest: element 0 is the
            // list id string and element 1 is the item list.
            var results = (List<UpdateItemResult>)service.Invoke(action, new object[] { listId.ToString(), list }, WriteUpdateListItemsRequest, ReadUpdateListItemResponse);
            // An empty result set passes null to GetError.
            UpdateItemResult result = (results.Count > 0) ? results[0] : null;
            error = UpdateItemResult.GetError(item, result);
            DateTime? modifiedOn = null;
            if (error == null && op == UpdateItemRequestType.Update)
                modifiedOn = result.ModifiedOn;
            return modifiedOn;
        }

        /// <summary>
        /// OnError Continue lets the server go on after a failed method. Method IDs are numbered 1,
        /// 2, … in list order, and Cmd is the enum name, such as Update or Delete. Values are
        /// formatted with the invariant culture, so numbers don't depend on the device locale. A
        /// null value writes an empty Field element.
        /// </summary>
        static void WriteUpdateListItemsRequest(XmlWriter writer, object context)
        {
            string nsUrn = string.Empty;
            object[] param = (object[])context;
            string listName = (string)param[0];
            IList<SharePointListItemRequest> list = (IList<SharePointListItemRequest>)param[1];
            writer.WriteStartElement("UpdateListItems", SharePointSoap);
            writer.WriteElementString("listName", SharePointSoap, listName);
            writer.WriteStartElement("updates");
            writer.WriteStartElement("Batch", nsUrn);
            writer.WriteAttributeString("OnError", nsUrn, "Continue");
            writer.WriteAttributeString("PreCalc", nsUrn, "TRUE");
            writer.WriteAttributeString("DateInUtc", nsUrn, "TRUE");
            int index = 1;
            foreach (var item in list)
            {
                writer.WriteStartElement("Method", nsUrn);
                writer.WriteAttributeString("ID", nsUrn, index++.ToString());
                writer.WriteAttributeString("Cmd", nsUrn, item.Type.ToString());
                foreach (var pair in item)
                {
                    writer.WriteStartElement("Field", nsUrn);
                    writer.WriteAttributeString("Name", nsUrn, pair.Key);
                    if (pair.Value != null)
                        writer.WriteValue(String.Format(CultureInfo.InvariantCulture, "{0}", pair.Value));
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// Each Result element becomes one UpdateItemResult, kept in response order. The attributes
        /// of a row element are copied into result.Item, ErrorCode is read as text, and any other
        /// child element is skipped.
        /// </summary>
        private static object ReadUpdateListItemResponse(XmlReader reader)
        {
            var list = new List<UpdateItemResult>();
            reader.ReadStartElement("UpdateListItemsResponse");
            reader.ReadStartElement("UpdateListItemsResult");
            reader.ReadStartElement("Results");
            if (!reader.IsEmptyElement)
            {
                while (reader.NodeType != XmlNodeType.EndElement)
                {
                    var result = new UpdateItemResult();
                    result.Item = new SharePointListItemRequest();
                    list.Add(result);
                    reader.ReadStartElement("Result");
                    while (reader.NodeType != XmlNodeType.EndElement)
                    {
                        if (reader.LocalName == "row")
                        {
                            while (reader.MoveToNextAttribute())
                                result.Item[reader.LocalName] = reader.Value;
                            reader.MoveToElement();
                            reader.Skip();
                        }
                        else if (reader.LocalName == "ErrorCode")
                            result.ErrorCode = reader.ReadElementContentAsString();
                        else
                            reader.Skip();
                    }
                    reader.ReadEndElement();
                }
            }
            // Closes the Results element. The two outer end tags are not consumed.
            reader.ReadEndElement();
            return list;
        }

        #endregion ModifyListItem

        /// <summary>
        /// Sends a GET to an absolute URL and copies the body into target. The caller owns target
        /// and must position and dispose it.
        /// </summary>
        public void DownloadFullFileUrl(string fileUrl, Stream target)
        {
            var request = CreateRequestForUri(new Uri(fileUrl));
            request.Method = "GET";
            this.InvokeRawHandler(true, request, s => { s.CopyTo(target); });
        }

        #endregion IListService Members

        /// <summary>
        /// Because of the Conditional attribute, calls to this method, including the evaluation of
        /// their arguments, are compiled in only when the XDEBUG symbol is defined.
        /// </summary>
        [Conditional("XDEBUG")]
        public static void XDEBUG(string text)
        {
            Debug.WriteLine(text);
        }
        /// <summary>
        /// Parses with the current culture. A string without zone information comes back
        /// Unspecified and is marked as UTC without shifting. A string with an offset or a trailing
        /// Z is converted to UTC.
        /// </summary>
        public static DateTime ParseWebTime(string str)
        {
            var result = DateTime.Parse(str);
            if (result.Kind == DateTimeKind.Unspecified)
                result = DateTime.SpecifyKind(result, DateTimeKind.Utc);
            else
                result = result.ToUniversalTime();
            return result;
        }

        #region Implementation (nested classes)

        /// <summary>
        /// The GetListUrlMap functionality. It implies persistent data in a local database.
        /// </summary>
        internal static class GetListUrlMap_Implementation
        {
            #region Implementation (variables)
            /// <summary>
            /// Name of the optional map file looked up through config.GetCustomDataConfigPath.
            /// </summary>
            private const string m_mapFile = "SharePointListMap.txt";

            /// <summary>
            /// Ids whose GetList failed with a soft HTTP error. Being static, the list lasts for
            /// the whole process, so later calls skip these lists and count them in
            /// cntFailedIgnoredLists instead of retrying.
            /// </summary>
            static List<Guid> failedLists = new List<Guid>();
            #endregion Implementation (variables)

            #region Plumbing

            /// <summary>
            /// Returns null only when GetListCollection failed with a soft HTTP error. Returns an
            /// early, possibly empty, map when no lists are left after a filtering step. Cached
            /// lists are resolved from the database, and every other list is fetched with GetList
            /// and written back to the cache in one transaction.
            /// </summary>
            public static Dictionary<string, Guid> GetListUrlMap(ListService service, Guid siteId, string siteUrl, Action<int, int> set_progress, Action CheckAbort, ListServiceStats stats, IDatabase db, Configuration config, Action<string, string> Log, SharePointAnchor anchor = null, bool excludeUnchangedLists = false)
            {
                int tickStart = Environment.TickCount;
                Dictionary<string, Guid> urlMap = new Dictionary<string, Guid>();
                List<SharePointListInfo> allLists = null;

                #region fetch the list of all document lists

                try
                {
                    ++stats.cntGetListCollectionCalls;
                    int nExcludedLists;
                    // Empty libraries are filtered out only when an anchor is given.
                    allLists = service.GetListCollection(anchor != null, out nExcludedLists);
                    stats.cntIgnoredLists += nExcludedLists;
                }
                catch (HttpException ex)
                {
                    // Soft status codes are logged and leave allLists null, so the method returns
                    // null. Any other HttpException propagates.
                    if (IsSoftHttpError(ex.StatusCode))
                    {
                        Log("SHAREPOINT: " + siteUrl + ": GetListCollection for this site failed with HTTP Error " + ex.StatusCode + Environment.NewLine, null);
                    }
                    else
                        throw;
                }
                // The time is added on both the success path and the soft-failure path.
                stats.timGetListCollectionCalls += Environment.TickCount - tickStart;
                CheckAbort();
                if (allLists == null)
                    return null;

                if (allLists.Count == 0)
                    return urlMap;

                // allLists.Count is checked again afterwards, because the anchor call can shrink
                // the list.
                if (anchor != null && excludeUnchangedLists)
                {
                    int cntExcluded = anchor.ExcludeUnchangedLists(allLists);
                    stats.cntUnchangedLists += cntExcluded;
                    if (allLists.Count == 0)
                        return urlMap;
                }
                #endregion fetch the list of all document lists

                #region optionally use a local host URL to list ID map provided by a customizer

                // Lists whose root folder the map file resolves are moved into urlMap. Only the
                // rest are returned for further work.
                allLists = ApplySharePointListMap(siteId, allLists, urlMap, config, Log, stats);

                if (allLists.Count == 0)
                    return urlMap;

                #endregion optionally use a local host URL to list ID map provided by a customizer

                #region cross-check from existing database and exclude unchanged lists from the loop
                
                // firstly, take all lists with matching id + title + modified and put them under the result urlMap

                List<SharePointListInfo> listsForDownload = null;
                // A cached row with the same title and the same Modified text supplies the root
                // folder without a network call. Any mismatch, or no row at all, sends the list to
                // download unless it has failed before.
                if (db.TableExists("rs_SharePointList"))
                {
                    listsForDownload = new List<SharePointListInfo>();
                    foreach (var item in allLists)
                    {
                        var id = item.Id;
                        using (System.Data.IDataReader dr = db.ExecuteReader("SELECT title, rootfolder, modified FROM rs_SharePointList WHERE id=?", id))
                        {
                            if (dr.Read())
                            {
                                var title = dr.GetString(0);
                                var rootfolder = dr.GetString(1);
                                var modified = dr.GetString(2);
                                if (title == item.Title && modified == item.Modified)
                                {
                                    urlMap[rootfolder] = id;
                                    continue;
                                }
                            }
                        }
                        if (failedLists.Contains(id))
                            stats.cntFailedIgnoredLists++;
                        else
                            listsForDownload.Add(item);
                    }
                }
                else
                {
                    // Creates the cache table. With no cached rows, every list is downloaded.
                    listsForDownload = allLists;    // no point in comparing to an empty table
                    db.ExecuteSingleNonQuery("CREATE TABLE IF NOT EXISTS rs_SharePointList(id UNIQUEIDENTIFIER PRIMARY KEY, siteid UNIQUEIDENTIFIER, title TEXT, basetype INT, rootfolder TEXT, modified TEXT)");
                }
                #endregion

                #region load relevant SharePointList files from the site and update urlMap

                if (listsForDownload.Count > 0)
                {
                    tickStart = Environment.TickCount;
                    // The constructor starts the worker threads immediately.
                    SharePointListInfoDownloader downloader = new SharePointListInfoDownloader(service, listsForDownload);
                    // Blocks until the workers finish or one fails hard, and returns the first
                    // hard failure. Results that completed before the failure are still stored
                    // below.
                    var exception = downloader.ExecuteSync(set_progress, CheckAbort);
                    stats.timGetListCalls += Environment.TickCount - tickStart;
                    stats.cntGetListCalls += downloader.cntGetListCalls;

                    StringBuilder failedListsLog = null;
                    // Successful lists are written and failed ones are logged in a single
                    // transaction. It commits before a hard failure is rethrown, so rows fetched
                    // before the failure are kept. Lists with no result are neither cached nor
                    // marked failed, so they are tried again next time.
                    using (ITransaction trans = db.BeginTransaction())
                    {
                        foreach (var item in listsForDownload)
                        {
                            var id = item.Id;
                            var res = downloader.GetResult(id);
                            if (res != null)
                            {
                                var list = res as SharePointListInfo;
                                if (list == null)   // error on async processing
                                {
                                    if (failedListsLog == null)
                                        failedListsLog = new StringBuilder("<SharePointFailedLists site=").Append(service.Url).AppendLine(">");
                                    var title = String.IsNullOrEmpty(item.Title) ? item.Id.ToString("D") : item.Title;
                                    failedListsLog.Append("  ").Append(title);
                                    if (res is HttpException)
                                        failedListsLog.AppendLine(": HTTP Error " + ((HttpException)res).StatusCode);
                                    else
                                        failedListsLog.AppendLine(": " + ((Exception)res).Message);
                                    failedLists.Add(id);
                                }
                                else
                                {
                                    urlMap[list.RootFolder] = id;
                                    // The basetype column is always written as 1, because only
                                    // document libraries get this far.
                                    db.ExecuteSingleNonQuery("INSERT OR REPLACE INTO rs_SharePointList VALUES(?,?,?,?,?,?)",
                                        id, siteId, list.Title, 1 /* document library */, list.RootFolder, list.Modified);
                                }
                                CheckAbort();
                            }
                        }
                        if (failedListsLog != null)
                        {
                            failedListsLog.AppendLine("</SharePointFailedLists>");
                            Log(failedListsLog.ToString(), (string)null);
                        }
                        trans.Commit();
                    }
                    // Thrown after the commit, with the first hard worker failure as the inner
                    // exception.
                    if (exception != null)
                        throw new Exception("GetList failure", exception);
                }
                #endregion load relevant SharePointList files from the site and update urlMap

                return urlMap;
            }

            /// <summary>
            /// Up to five threads drain a shared queue of list ids and call GetList for each one.
            /// m_results maps each id to either a SharePointListInfo or the soft HttpException it
            /// failed with. A hard failure stores the exception and sets m_bStop. Otherwise the
            /// last thread to finish sets m_bStop, and that ends ExecuteSync's polling.
            /// </summary>
            private class SharePointListInfoDownloader
            {
                const int CNT_DOWNLOADER_THREADS = 5;

                [SuppressMessage("Microsoft.Reliability", "CA2009:DoNotCallToImplementations", Justification = "Implementations of IList are 100% safe")]
                public SharePointListInfoDownloader(ListService service, List<SharePointListInfo> lists)
                {
                    m_service = service;
                    foreach (var item in lists)
                        m_ids.Enqueue(item.Id);

                    // The thread count is the smaller of 5 and the number of lists: 3 lists give 3
                    // threads, 12 give 5. Callers must pass a non-empty list. With zero lists no
                    // thread starts, m_bStop is never set, and ExecuteSync waits until CheckAbort
                    // throws.
                    m_threadCounter = CNT_DOWNLOADER_THREADS;
                    m_listCount = lists.Count;
                    if (m_threadCounter > m_listCount)
                        m_threadCounter = m_listCount;
                    for (int index = 0; index < m_threadCounter; index++)
                        new Thread(SharePointListInfoLoader).Start();
                }


                /// <summary>
                /// Waits until all lists are processed or the processing stops, and returns the first hard failure, if any.
                /// </summary>
                public Exception ExecuteSync(Action<int, int> set_progress, Action CheckAbort)
                {
                    // The callback is assigned under the same lock SetResult takes, so a result
                    // stored by a running thread sees either no callback or the complete one.
                    // Results stored before this point report no progress.
                    if (set_progress != null)
                        lock (m_results)
                            this.set_progress = set_progress;
                    // Polls every 100 ms. If CheckAbort throws, m_bStop is set so workers stop
                    // after their current GetList, and the exception is rethrown to the caller.
                    while (!m_bStop)
                    {
                        Thread.Sleep(100);
                        try
                        {
                            CheckAbort.Invoke();
                        }
                        catch
                        {
                            m_bStop = true;
                            throw;
                        }
                    }
                    return m_exception;
                }

                /// <summary>
                /// Returns null for an id that was never processed, for example after an early
                /// stop.
                /// </summary>
                public object GetResult(Guid listId)
                {
                    object res;
                    m_results.TryGetValue(listId, out res);
                    return res;
                }

                /// <summary>
                /// Progress is reported as (results + 1, (lists + 1) * 2). With 4 lists, the first
                /// result reports (2, 10) and the last reports (5, 10).
                /// </summary>
                void SetResult(Guid listId, object res)
                {
                    lock (m_results)
                    {
                        m_results[listId] = res;
                        if (set_progress != null)
                            set_progress.Invoke(m_results.Count + 1, (m_listCount + 1) * 2);
                    }
                }

                /// <summary>
                /// Each iteration dequeues one id under the queue lock and counts the call. A soft
                /// HTTP error is stored as the result and the loop moves on. Any other exception is
                /// stored in m_exception, overwriting an earlier one, and stops every worker.
                /// </summary>
                void SharePointListInfoLoader()
                {
                    while (!m_bStop)
                    {
                        Guid id = Guid.Empty;
                        lock (m_ids)
                        {
                            // The thread exits once the queue is empty.
                            if (m_ids.Count == 0)
                                break;
                            id = m_ids.Dequeue();
                            ++this.cntGetListCalls;
                        }
                        try
                        {
                            var list = m_service.GetList(id);
                            SetResult(id, list);
                        }
                        catch (Exception ex)
                        {
                            var httpEx = ex as HttpException;
                            if (httpEx != null && IsSoftHttpError(httpEx.StatusCode))
                            {
                                SetResult(id, httpEx);
                                continue;
                            }
                            m_exception = ex;
                            m_bStop = true;
                        }
                    }
                    // Decrements under a lock so that exactly one thread sees the count reach zero
                    // and sets m_bStop.
                    lock (this)
                    {
                        if (--m_threadCounter == 0)
                            m_bStop = true;
                    }
                }

                Queue<Guid> m_ids = new Queue<Guid>();
                Dictionary<Guid, object> m_results = new Dictionary<Guid, object>();
                Action<int, int> set_progress;
                /// <summary>
                /// Incremented only under the m_ids lock.
                /// </summary>
                volatile public int cntGetListCalls;

                int m_listCount;
                Exception m_exception;
                bool m_bStop;
                ListService m_service;
                /// <summary>
                /// Set in the constructor and decremented by each worker as it exits.
                /// </summary>
                volatile int m_threadCounter;
            }

            #region SharePoint List Maps

            /// <summary>
            /// File format: optional blank or "//" lines, then a line starting with "V1", then
            /// sections that each begin "#Site &lt;siteGuid&gt;" followed by
            /// "&lt;listGuid&gt;=&lt;rootFolder&gt;" lines up to the next line starting with "#".
            /// The original list is returned when no customization directory is set, when the file
            /// is missing, when it is badly formatted, or when it has no section for this site.
            /// When at least one entry matches, every list with a non-empty RootFolder moves into
            /// dict and only the rest are returned.
            /// </summary>
            private static List<SharePointListInfo> ApplySharePointListMap(Guid siteId, List<SharePointListInfo> lists, Dictionary<string, Guid> dict, Configuration config, Action<string, string> Log, ListServiceStats stats)
            {
                if (String.IsNullOrEmpty(config.CustomizationDirectory))
                    return lists;

                string path = config.GetCustomDataConfigPath(m_mapFile);
                if (!config.FileExists(path))
                    return lists;

                // read the file

                Func<string, bool> IsCommentLine = (line =>
                {
                    // A comment line is one that starts with "//" or holds nothing but whitespace,
                    // which includes an empty line.
                    if (line.StartsWith("//"))
                        return true;
                    foreach (char ch in line)
                        if (!Char.IsWhiteSpace(ch))
                            return false;
                    return true;
                });

                using (StreamReader stm = config.OpenStorageReader(path))
                {

                    string line;
                    while ((line = stm.ReadLine()) != null)
                    {
                        // The first line that isn't a comment must start with V1. Any other such
                        // line is logged as invalid.
                        if (line.StartsWith("V1"))                 // ignore the determinant
                            break;
                        if (IsCommentLine(line))                    // ignore typical comments
                            continue;
                        Log("WARN: SharePointListMap.txt has invalid content\n", null);
                        return lists;    // looks like wrong file format
                    }
                    // The file ended before a V1 line was found.
                    if (line == null)
                    {
                        Log("WARN: SharePointListMap.txt has invalid content\n", null);
                        return lists;    // looks like wrong file format
                    }

                    // Leaves line on the first non-comment line after V1, or null when none
                    // follows.
                    while ((line = stm.ReadLine()) != null)
                    {
                        if (!IsCommentLine(line))      // ignore typical comments
                            break;
                    }

                    while (line != null)
                    {
                        // Reads lines until the header for this site. A malformed GUID after
                        // "#Site " makes the Guid constructor throw. Entries belonging to other
                        // sites are passed over here.
                        if (line.StartsWith("#Site ") && siteId == new Guid(line.Substring(6)))     // site ID
                            break;
                        line = stm.ReadLine();
                    }
                    // No section for this site, so every list is counted as unresolved and none is
                    // mapped.
                    if (line == null)
                    {
                        stats.cntUnresolvedMapLists += lists.Count;
                        return lists;
                    }


                    // Add throws if lists contains the same id twice.
                    Dictionary<Guid, SharePointListInfo> listById = new Dictionary<Guid, SharePointListInfo>();
                    foreach (SharePointListInfo item in lists)
                        listById.Add(item.Id, item);

                    bool madeUse = false;
                    while ((line = stm.ReadLine()) != null)
                    {
                        if (IsCommentLine(line))      // ignore typical comments
                            continue;
                        // A header for another site ends this site's section.
                        if (line.StartsWith("#"))    // another site
                            break;
                        var xpos = line.IndexOf('=');
                        if (xpos < 0)
                        {
                            Log("WARN: SharePointListMap.txt has invalid content\n", null);
                            return lists;    // looks like wrong file format
                        }

                        // The root folder is everything after the first '='. A malformed id makes
                        // the Guid constructor throw. Ids that aren't in lists are ignored.
                        Guid id = new Guid(line.Substring(0, xpos));
                        SharePointListInfo final;
                        if (listById.TryGetValue(id, out final))
                        {
                            final.RootFolder = line.Substring(xpos + 1);
                            madeUse = true;
                        }
                    }
                    List<SharePointListInfo> newLists = lists;
                    // The list is rebuilt only when at least one entry matched. Otherwise the
                    // original list is returned unchanged.
                    if (madeUse)
                    {
                        newLists = new List<SharePointListInfo>();
                        foreach (SharePointListInfo item in lists)
                        {
                            // A list with an empty RootFolder stays in the returned list, so it is
                            // still fetched with GetList.
                            if (!String.IsNullOrEmpty(item.RootFolder))
                                dict[item.RootFolder] = item.Id;
                            else
                                newLists.Add(item);
                        }
                    }
                    // Remaining lists are added to cntUnresolvedMapLists only when more than 10
                    // are left.
                    if (newLists.Count > 10)
                        stats.cntUnresolvedMapLists += newLists.Count;

                    return newLists;
                }
            }
            #endregion SharePoint List Maps
            #endregion Plumbing
        }

        #endregion Implementation (nested classes)
    }
}
