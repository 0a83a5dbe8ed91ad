/*
 * Hosts a local HTML page showing a Chatter-style feed for the loaded record and answers the
 * page's calls over a JavaScript bridge. Initialize stores the refresh mode that Load and IsOnline
 * later read, so it has to run first for the configured mode to apply. Load shows the view only
 * for records that already exist. It then creates the bridge, registers this object's callback
 * methods and loads the shared SalesforceChatterService with the record and its online state. The
 * page calls back to get config, load feed items and entities, save entities, attach files and
 * open detail forms, and most data work is handed to the service. Clear releases the document
 * service and resets the service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using MobileCrm.Data;
using MobileCrm.UI.Controllers;
using Renvaren.UI;

namespace MobileCrm.UI.Salesforce.Chatter
{
    internal class SalesforceChatterController : ViewController<IDocumentView>
    {
        /// <summary>
        /// Created in Load only when the view is visible, so it stays null for new records;
        /// OnRefresh and DocumentReady check it before use.
        /// </summary>
        private IJavascriptBridge bridge;
        private readonly IForm form;
        /// <summary>
        /// Created on the first attachment choice and reused afterwards; Clear unsubscribes,
        /// disposes and nulls it.
        /// </summary>
        private IDocumentService docService;
        /// <summary>
        /// The page's success callback for the attachment request still waiting on DocumentReady;
        /// cleared after one answer, so later DocumentReady events with no request waiting do
        /// nothing.
        /// </summary>
        private Action<string> documentServiceAction;
        private SalesforceChatterService service;
        /// <summary>
        /// Set only by Initialize, with OnClick as the fallback.
        /// </summary>
        private OnlineRefreshMode onlineRefresh;

        public SalesforceChatterController(IForm form)
        {
            this.form = form;
            service = new SalesforceChatterService();
        }

        /// <summary>
        /// Reads an optional onlineRefresh string naming an OnlineRefreshMode member. For example,
        /// {"onlineRefresh":"Always"} returns early with Always, while a missing key, an empty
        /// value or a name TryParse rejects reaches the OnClick fallback below.
        /// </summary>
        public override void Initialize(string configuration)
        {
            base.Initialize(configuration);
            if (!string.IsNullOrEmpty(configuration))
            {
                var dict = JsonParser.ParseAsDictionary(configuration);
                if (dict.ContainsKey("onlineRefresh"))
                {
                    var refreshMode = JsonFactory.GetStringProperty(dict, "onlineRefresh");
                    if (!string.IsNullOrEmpty(refreshMode))
                    {
                        // The early return skips the fallback; when the parse fails, the default
                        // value TryParse writes here is overwritten below.
                        if (Enum.TryParse(refreshMode, out this.onlineRefresh))
                            return;
                    }
                }
            }
            this.onlineRefresh = OnlineRefreshMode.OnClick;
        }

        protected override void Load(DynamicEntity entity)
        {
            base.Load(entity);
            // New, unsaved records hide the view and skip all further setup, including bridge
            // creation.
            this.View.IsVisible = !entity.IsNew;

            if (this.View.IsVisible)
            {
                bridge = View.CreateJavascriptBridge();
                // Registers the JavascriptCallback methods below before the page is loaded, so the
                // commands exist when the page starts calling.
                bridge.RegisterCommandsForObject(this);
                View.Load(WebController.MakeFullLocalOrContentUrl("/SalesforceChatter/index.html", bridge));
                // The online state is computed once here; forceOnline can change service.IsOnline
                // later.
                service.Load(entity, IsOnline(entity));

                // The same test is sent to the page as canRefreshEntityFeed, so the Sync command
                // and the page agree on whether refreshing is allowed.
                if (onlineRefresh != OnlineRefreshMode.OnClick || Configuration.Instance.IsOnline)
                {
                    this.PrimaryCommand = Command.Create(form, "Sync", x => OnRefresh(x));
                    this.OnCommandChanged();
                }
            }
        }

        /// <summary>
        /// Sync only asks the page to refresh by calling its OnRefreshFeed script function; the
        /// page then loads data through the callbacks below.
        /// </summary>
        private void OnRefresh(IForm x)
        {
            if (bridge != null)
                bridge.InvokeScript("OnRefreshFeed()");
        }

        /// <summary>
        /// A plain substring test for the Chatter page's content URL; listConfig must not be null.
        /// </summary>
        public static bool IsLegacyChatter(string listConfig)
        {
            return listConfig.Contains("content://www/SalesforceChatter/index.html");
        }

        /// <summary>
        /// Records without an id2 value are always offline. Otherwise the app being online wins; if
        /// it isn't, only Always mode falls back to the device network. For example, Always with a
        /// connected network gives true, while OnClick gives false whatever the network state.
        /// </summary>
        private bool IsOnline(DynamicEntity entity)
        {
            if (entity.TryGetValue<string>("id2") == null) 
            {
                return false;
            }

            if (Configuration.Instance.IsOnline)
            {
                return true;
            }
            else if (onlineRefresh != OnlineRefreshMode.Always)
            {
                return false;
            }

            // A missing network service counts as offline.
            var networkInfo = Platform.GetService<INetworkInfo>();
            if (networkInfo != null && networkInfo.IsConnected)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The handler is removed before disposing, so the document service can no longer call into
        /// this controller; then the service and base state are cleared.
        /// </summary>
        protected override void Clear()
        {
            View?.ExecuteAction(DocumentAction.ClearCache);

            if (docService != null)
            {
                docService.DocumentReady -= DocumentReady;
                docService.Dispose();
                docService = null;
            }
            service.Clear();
            base.Clear();
        }

        /// <summary>
        /// Sends the page one JSON object with its localized strings (only keys starting with
        /// "SalesforceChatter."), the theme colors, whether refreshing is allowed, the current user
        /// as an sf_user reference and the loaded language id.
        /// </summary>
        [JavascriptCallback("getConfig")]
        private void OnGetConfig(string request, Action<string> successCallback, Action<string> failureCallback)
        {
            var appStyle = Platform.Instance.AppStyle;

            var json = Json.Stringify(new Dictionary<string, object>()
            {
                { "localization", Localization.StringTable.Where(kv => kv.Key.StartsWith("SalesforceChatter.")).ToDictionary(k => k.Key, v => v.Value) },
                { "appStyle", GetAppStyle(appStyle) },
                { "canRefreshEntityFeed", onlineRefresh != OnlineRefreshMode.OnClick || Configuration.Instance.IsOnline },
                { "currentUser", new Reference(Configuration.Instance.Settings.SystemUserId, "sf_user", Configuration.Instance.Settings.SystemUserName) },
                { "loadedLangId", Localization.LoadedLangId }
            });

            successCallback.Invoke(json);
        }

        /// <summary>
        /// Maps eleven theme colors to CSS hex strings keyed by the matching style property name.
        /// </summary>
        Dictionary<string, string> GetAppStyle(IAppStyle appStyle)
        {
            return new Dictionary<string, string>()
            {
                { "TitleBackground", GetHexColorCode(appStyle.TitleBackground) },
                { "TitleForeground", GetHexColorCode(appStyle.TitleForeground) },
                { "FormBackground", GetHexColorCode(appStyle.FormBackground) },
                { "FormItemBackground", GetHexColorCode(appStyle.FormItemBackground) },
                { "FormItemForeground", GetHexColorCode(appStyle.FormItemForeground) },
                { "FormItemLabelForeground", GetHexColorCode(appStyle.FormItemLabelForeground) },
                { "FormItemDisabled", GetHexColorCode(appStyle.FormItemDisabled) },
                { "FormItemLink", GetHexColorCode(appStyle.FormItemLink) },
                { "GridBorder", GetHexColorCode(appStyle.GridBorder) },
                { "SearchBackground", GetHexColorCode(appStyle.SearchBackground) },
                { "SearchForeground", GetHexColorCode(appStyle.SearchForeground) }
            };
        }

        /// <summary>
        /// Keeps the low 24 bits and prints six uppercase, zero-padded hex digits. For example,
        /// 0xFF1A2B3C becomes #1A2B3C and 0xFF becomes #0000FF.
        /// </summary>
        string GetHexColorCode(uint appColor)
        {
            return string.Format("#{0:X6}", (appColor & 0xFFFFFF));
        }

        /// <summary>
        /// Offers the platform's supported subset of select photo, record video and capture photo.
        /// The chosen action runs on the document service, and the result reaches the page later
        /// through DocumentReady and the stored success callback.
        /// </summary>
        [JavascriptCallback("showNewAttachmentDialog")]
        private void OnShowNewAttachmentDialog(string request, Action<string> successCallback, Action<string> failureCallback)
        {
            var availableActions = Platform.Instance.QueryDocumentActions & (DocumentAction.SelectPhoto | DocumentAction.RecordVideo | DocumentAction.CapturePhoto);
            var actions = new List<DocumentAction>();
            // Splits the flag mask into single-bit actions in ascending bit order; the button
            // labels are built from this list in the same order, so the index the message box
            // returns selects from actions.
            for (int bit = 0; bit < 32; bit++)
            {
                int flag = 1 << bit;
                if (((int)availableActions & flag) != 0)
                    actions.Add((DocumentAction)flag);
            }
            if (actions.Count > 0)
            {
                // Stored before the dialog opens, so DocumentReady can answer this request.
                this.documentServiceAction = successCallback;
                var messageBox = actions.Select(a => Localization.Get("Cmd", a.ToString())).ToList();
                form.MessageBox((int index) =>
                {

                    var action = actions[index];
                    // The DocumentReady handler is attached only when the service is created, so
                    // repeated attachments don't subscribe it twice.
                    if (this.docService == null)
                    {
                        this.docService = Platform.GetService<IDocumentService>();
                        if (this.docService != null)
                        {
                            this.docService.AllowMultipleFiles = false;
                            this.docService.Form = this.form;
                            this.docService.DocumentReady += this.DocumentReady;
                        }
                    }

                    if (this.docService != null)
                    {
                        this.docService.ExecuteAction(action);
                    }
                    else
                    {
                        // Without a document service the page gets a failure and the waiting
                        // callback is dropped.
                        failureCallback.Invoke("Document service not available.");
                        this.documentServiceAction = null;
                    }

                }, Localization.Get("Cmd.Attach"), false, Localization.Get("Cmd.Cancel"), messageBox.ToArray());
            }
            else
            {
                failureCallback.Invoke("No documect action available.");
            }
        }

        /// <summary>
        /// Answers the waiting attachment request once. With a bridge and a file path, it reads the
        /// whole file and returns the path, the bridge URL, the MIME type and the base64 content as
        /// JSON. Otherwise it returns an empty string.
        /// </summary>
        void DocumentReady(object sender, DocumentReadyEventArgs e)
        {
            if (documentServiceAction != null)
            {
                if (bridge != null && !string.IsNullOrEmpty(e.FilePath))
                {
                    string base64 = null;
                    using (var stream = Configuration.Instance.OpenFile(e.FilePath, FileMode.Open))
                    {
                        // The whole file is held in memory and again as base64 text, which is
                        // about a third larger; for example, a 3 MB file gives about 4 MB of text.
                        var buffer = new byte[stream.Length];
                        stream.Read(buffer, 0, buffer.Length);
                        base64 = Convert.ToBase64String(buffer);
                    }

                    var json = Json.Stringify(new Dictionary<string, object>()
                    {
                        { "filePath", e.FilePath }, { "url", e.GetFileURL(bridge) }, { "mimeType", e.MimeType }, { "base64", base64 }
                    });
                    documentServiceAction.Invoke(json);
                    documentServiceAction = null;
                }
                else
                {
                    documentServiceAction.Invoke(string.Empty);
                    documentServiceAction = null;
                }
            }
        }

        /// <summary>
        /// The request is a serialized reference. A missing reference or entity name, or an entity
        /// without a detail form, fails with a message; otherwise the edit dialog opens and success
        /// is reported with null.
        /// </summary>
        [JavascriptCallback("showDetailDialog")]
        private void OnShowDetailDialog(string request, Action<string> successCallback, Action<string> failureCallback)
        {
            var reference = ReferenceJsonSerializer.DeserializeFromJSON(request);
            if (reference == null || string.IsNullOrEmpty(reference.EntityName))
            {
                failureCallback.Invoke("Invalid entity data.");
                return;
            }

            if (!ControllerFactory.Instance.HasDetail(reference.EntityName))
            {
                failureCallback.Invoke(reference.EntityName + " entity has no detail form");
                return;
            }

            // Passed as CommandsMask, combining Clear, AssignTo, CreateTask and AttachOptions for
            // the dialog.
            var commandsToExclude = new Dictionary<string, object>() { { "CommandsMask", DocumentAction.Clear | DocumentAction.AssignTo | DocumentAction.CreateTask | DocumentAction.AttachOptions } };
            FormManager.Instance.ShowEditDialog(reference, null, commandsToExclude, form);
            successCallback.Invoke(null);
        }

        [JavascriptCallback("forceOnline")]
        private void OnForceOnline(string request, Action<string> successCallback, Action<string> failureCallback)
        {
            // Records without id2 are forced offline whatever the page asks, matching IsOnline.
            bool isOnline = JsonFactory.GetPropertyValue<bool>(JsonParser.ParseAsDictionary(request), "online");
            if(Entity.TryGetValue<string>("id2") == null)
            {
                isOnline = false;
            }
            service.IsOnline = isOnline;
            bool hasPendingRecords = service.HasPengingRecords();

            // The user is asked only when going online with pending records; in every other case
            // the page gets success at once.
            if (!isOnline || !hasPendingRecords)
            {
                successCallback.Invoke(string.Empty);
            }
            else
            {
                // Index 0 is Yes, which awaits posting the pending records. Any exception is
                // turned into the failure message, so the page gets exactly one answer; No just
                // reports success.
                form.MessageBox(async index =>
                {
                    if (index == 0)
                    {
                        try
                        {
                            await service.PostPendingRecords();
                            successCallback.Invoke(string.Empty);
                        }
                        catch (Exception ex)
                        {
                            failureCallback.Invoke(ex.Message);
                        }
                    }
                    else
                    {
                        successCallback.Invoke(string.Empty);
                    }
                }, Localization.Get("SalesforceChatter.PostPending"), null, Localization.Get("Cmd.Yes"), Localization.Get("Cmd.No"));
            }
        }

        [JavascriptCallback("loadFeedItems")]
        private void OnLoadFeedItems(string request, Action<string> successCallback, Action<string> failureCallback)
        {
            var json = JsonParser.ParseAsDictionary(request);
            // Paging and the type filter come from the request unchecked; the service answers the
            // page's callbacks itself.
            var page = JsonFactory.GetPropertyValue<int>(json, "page");
            var pageSize = JsonFactory.GetPropertyValue<int>(json, "pageSize");
            var types = JsonFactory.GetPropertyValue<List<object>>(json, "types");
            service.FetchFeedItems(page, pageSize, types, successCallback, failureCallback);
        }

        [JavascriptCallback("loadEntity")]
        private void OnLoadEntity(string request, Action<string> successCallback, Action<string> failureCallback)
        {
            var json = JsonParser.ParseAsDictionary(request);
            var entityName = JsonFactory.GetPropertyValue<string>(json, "entityName");
            // Only a null entityName is rejected; an empty string is passed on to the service.
            if (entityName == null)
            {
                failureCallback.Invoke("Entity name cannot be empty.");
                return;
            }
            var filter = JsonFactory.GetObjectProperty(json, "filters");
            service.FetchEntity(entityName, filter, successCallback, failureCallback);
        }

        [JavascriptCallback("saveEntity")]
        private void OnSaveEntity(string request, Action<string> successCallback, Action<string> failureCallback)
        {
            string originalId;
            // The page's entity JSON is deserialized, then the callback saves it through the
            // service. It returns the saved entity serialized as MobileCRM.DynamicEntity, or the
            // exception message on failure.
            DynamicEntityJsonSerializer.DeserializeFromJSON(request, true, out originalId, async (entity, str) =>
            {
                try
                {
                    var entityResult = await service.SaveEntity(entity);
                    successCallback.Invoke(DynamicEntityJsonSerializer.SerializeToJSON(entityResult, "MobileCRM.DynamicEntity"));
                }
                catch (Exception ex)
                {
                    failureCallback.Invoke(ex.Message);
                }
            });
        }

        [JavascriptCallback("setDirty")]
        private void OnSetDirty(string request, Action<string> successCallback, Action<string> failureCallback)
        {
            // The page reports unsaved edits here, which sets the controller's dirty flag.
            bool isDirty = JsonFactory.GetPropertyValue<bool>(JsonParser.ParseAsDictionary(request), "dirty");
            this.IsDirty = isDirty;
            successCallback.Invoke("");
        }
    }
}
