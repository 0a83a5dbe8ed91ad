/*
 * Shows and edits an email activity by swapping the detail view's description item for an HTML
 * editor page in a web view, which talks to the form through a JavaScript bridge. The page calls
 * back to ask for the body, report edits, open links and open attachments. The form answers by
 * downloading the body on a worker thread when needed, sanitizing it or converting it from plain
 * text, and then pushing script calls such as attachment placeholders and image paths back into
 * the page. Attachments are fetched through a queue that runs one download at a time, copied to
 * temp files for display, and tracked by id in a list kept in step with the collection's change
 * events. Commands cover sending, reply and forward with optional attachment copying, read state
 * with a timer, folder moves, conversions, and template insertion, whose entities load one after
 * another before placeholders are expanded.
 */
namespace MobileCrm.Controllers.Activity
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using Renvaren.Data;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Xml.Serialization;

    using MobileCrm.Data;
    using MobileCrm.Data.Exchange;
    using MobileCrm.Data.FetchXml;
    using MobileCrm.Data.Integration;
    using MobileCrm.Data.Online;
    using MobileCrm.Data.WebService;
    using MobileCrm.Model;
    using MobileCrm.UI;
    using MobileCrm.UI.AddressBook;
    using MobileCrm.UI.Controllers;

    using Renvaren.Data;
    using Renvaren.UI;

    using Microsoft.Security.Application;

    /// <summary>
    /// CanEdit also counts emails waiting to be sent as editable, and many members follow it: the
    /// editor's read-only flag, the signature, drop support, attachment tracking and the enabled
    /// state of detail items. Clear undoes the timer, the document service, the download queue and
    /// the list subscription that Load, the editor callbacks and the attachment handler set up.
    /// </summary>
    public class EmailForm : IntegratedActivityForm<Email>
    {
        /// <summary>
        /// Used by IsImageAttachment. The check uses EndsWith and ignores case, so "PHOTO.JPG"
        /// counts, while ".bmp" or ".webp" names count only through their mime type.
        /// </summary>
        private static readonly string[] SImageExtensions = { ".png", ".jpg", ".jpeg", ".gif"};
        /// <summary>
        /// Kept between calls and passed by ref to TryShowVCardDialog, so that method can create
        /// the vCard dialog on first use and receive the same instance on later calls.
        /// </summary>
        private ExternalContactForm m_externalContactForm;
        /// <summary>
        /// When set, Load skips all of its own preparation and only runs the base Load.
        /// </summary>
        private bool m_willReload;

        protected bool IsPendingSend
        {
            // False when no entity is loaded or the status code is null, so only an explicit
            // PendingSend value counts.
            get { return EntityInstance != null && EntityInstance.TryGetValue<int?>(EmailModel.Schema.renvaren_statuscode) == (int)EmailStatusCode.PendingSend; }
        }

        protected override bool CanEdit()
        {
            // An email queued for sending stays editable even when the base rules would close it,
            // which also keeps Send enabled through CanExecuteCommand.
            return base.CanEdit() || IsPendingSend;
        }

        #region htmlview
        /// <summary>
        /// Stays null when HTML email is off or no detail view has a "description" item. Load,
        /// InsertTemplate and the toolbar code use this null to choose the plain form path.
        /// </summary>
        private IWebDocumentView m_emailView;
        /// <summary>
        /// m_loadThread and m_loadThreadId are volatile because the body download worker reads
        /// them. A worker hands its result to the UI only while both still match what it started
        /// with.
        /// </summary>
        private volatile Thread m_loadThread;
        private volatile int m_loadThreadId;
        /// <summary>
        /// Built once in AddViewToForm from the bundled editor page and loaded into the web view by
        /// Load.
        /// </summary>
        private string m_emailEditorUrl;
        /// <summary>
        /// Callbacks are registered on it in AddViewToForm. ExecuteJSMethod, template insertion and
        /// editor focus send their scripts through it.
        /// </summary>
        private IJavascriptBridge m_emailBridge;
        /// <summary>
        /// Set by the page's bodyChanged callback and folded into IsDirty. It is reset only through
        /// the IsDirty setter.
        /// </summary>
        private bool m_isEmailEditorDirty;
        /// <summary>
        /// Link item bound to VisibleAttachments. It exists only when the attachment entity is
        /// enabled, and LoadAttachments, CreateAsyncLoadRequest, the attach command and
        /// OnEntityStateChanged all check it for null first.
        /// </summary>
        private IDetailItemLink m_attachmentsField;
        private ICommand m_attachCmd;
        /// <summary>
        /// Quoted header taken from the "BlockQuote" load option and passed to the page as the
        /// third element of the load reply.
        /// </summary>
        private string m_insertHeader;
        /// <summary>
        /// Attachment ids in the same order as the attachment list. ItemDeleted events carry only
        /// an index, so this copy is the only way to learn which placeholder to remove.
        /// </summary>
        private List<Guid> m_attachmentIds;
        /// <summary>
        /// Requests wait here until InternalDownloadAttachment takes them from the front. Clear
        /// sets the queue to null.
        /// </summary>
        private List<AttachmentDownloadRequest> m_downloadAttachmentQueue;
        /// <summary>
        /// Non-null while a download runs. A second request waits in the queue instead of starting
        /// a parallel download.
        /// </summary>
        private AttachmentDownloader m_attachmentDownloader;
        /// <summary>
        /// Created by the attachment handler on first use. Its DocumentReady event adds captured
        /// files as attachments. Clear unhooks and disposes it.
        /// </summary>
        private IDocumentService m_docService;

        /// <summary>
        /// The date-field flag is set before base.Initialize runs. The attach command created
        /// afterwards acts as though the user had clicked the attachments item.
        /// </summary>
        protected override void Initialize()
        {
            this.AutoUpdateDateFields = false;
            base.Initialize();
            this.m_attachCmd = Command.Create(this, "SelectPhoto", f => f.ExecuteAttachCommand());
        }

        /// <summary>
        /// The HTML editor is used when either the app setting or email synchronization is on.
        /// </summary>
        private static bool UseHtmlEmail() { return AppSettings.Instance.UseHtmlEmail || Synchronization.IsEmailEnabled; }

        protected override void InitializeFlexiConfig(ref string line, TextReader reader)
        {
            base.InitializeFlexiConfig(ref line, reader);
            // The flexi flag is cleared only after the base has read its configuration, so the
            // HTML layout wins over a flexi form definition.
            if (UseHtmlEmail())
                this.IsFlexiForm = false;
        }

        /// <summary>
        /// Converts only the first detail view that contains a "description" item; the m_emailView
        /// check stops a second view from being converted. The detail view becomes the web view's
        /// header, and the web view is passed to the base in its place.
        /// </summary>
        public override void AddViewToForm(IView view, FlexiViewLayout layout)
        {
            if (UseHtmlEmail() && m_emailView == null)
            {
                var detailView = view as IDetailView;
                int index = 0;
                // index is assigned inside the condition. IndexOf returning -1 leaves the view
                // unchanged.
                if (detailView != null && (index = detailView.IndexOf("description")) >= 0)
                {
                    var webView = (IWebView)Form.CreateView(typeof(IWebView), "EmailBody", "General");
                    if (webView != null)
                    {
                        // The description item is removed because the body is now edited inside
                        // the web page.
                        detailView.RemoveItem(index);

                        webView.HeaderView = view;
                        m_emailBridge = webView.CreateJavascriptBridge();
                        // These callback names are the ones the editor page invokes, so renaming
                        // one on either side breaks that call.
                        m_emailBridge.RegisterCallback("loademail", this.OnHtmlEditorLoad);
                        m_emailBridge.RegisterCallback("bodyChanged", this.OnHtmlEditorChanged);
                        m_emailBridge.RegisterCallback("openUrl", this.OnHtmlEditorOpenUrl);
                        m_emailBridge.RegisterCallback("onAttachmentPlaceholderClick", this.OnHtmlEditorAttachmentClicked);
                        // The bridge is passed when the URL for the bundled editor page is built,
                        // and the page is loaded later in Load.
                        m_emailEditorUrl = WebController.MakeFullLocalOrContentUrl("/EmailEditor/index.html", m_emailBridge);
                        m_emailView = webView;
                        view = webView;
                    }

                    var viewWithToolbar = webView as IWebView2;
                    if (viewWithToolbar != null)
                    {
                        // The position of each item is the toolbar index that
                        // GetCommandFromToolbarIndex maps back to a command, and
                        // UpdateToolbarCommands loops over exactly five items. Reordering or
                        // adding items means changing all three places.
                        string[] names = new string[] { "cmd_read", "cmd_reply", "cmd_replyall", "cmd_forward", "cmd_move" };
                        foreach (string name in names)
                            viewWithToolbar.AddToolbarItem(name, string.Empty);
                        // Toolbar labels are left empty here. Clicks go through OnToolbarClicked,
                        // which checks that the command is enabled.
                        viewWithToolbar.ToolbarClicked += this.OnToolbarClicked;
                    }

                    var dropTarget = webView as IDropTargetView;
                    if (dropTarget != null)
                    {
                        dropTarget.FileDropped += OnDocumentReady;
                    }

                    // The attachments link is added to the header detail view with its label
                    // beside the value and text two steps smaller than the default style.
                    if (Metadata.IsEntityEnabled("activitymimeattachment"))
                    {
                        m_attachmentsField = (IDetailItemLink)detailView.CreateItem(typeof(IDetailItemLink));
                        m_attachmentsField.Handler = new AttachmentItemHandler(this);
                        m_attachmentsField.Name = "VisibleAttachments";
                        m_attachmentsField.DataMember = "VisibleAttachments";

                        IDetailViewItemStyle style = ControllerFactory.Instance.DefaultDetailItemStyle.Clone();
                        style.LabelPosition = LabelPosition.Beside;
                        style.RelativeTextFontSize = -2;

                        detailView.AddItem(m_attachmentsField, style);
                    }
                }
            }
            // The base receives the web view when the description was replaced, and the original
            // view otherwise.
            base.AddViewToForm(view, layout);
        }

        private void dropTarget_FileDropped(object sender, DocumentReadyEventArgs e)
        {
            if (this.CanEdit()) // cannot drop if closed for edit
                OnDocumentReady(sender, e);
        }

        private void OnToolbarClicked(object sender, WebViewToolbarClickEventArgs e)
        {
            // A null command means the index is unknown or the command is disabled, so the click
            // does nothing.
            var cmd = this.GetCommandFromToolbarIndex(e.Index);
            if (cmd != null)
                this.OnExecuteCommand(cmd);
        }

        /// <summary>
        /// Index 0 toggles: a read email gives MarkUnread, an unread one gives MarkRead, and an
        /// unknown read state gives null. A command is returned only if it is among the status
        /// commands and enabled, so toolbar clicks follow CanExecuteCommand.
        /// </summary>
        private FormCommand GetCommandFromToolbarIndex(int index)
        {
            string commandName;
            switch (index)
            {
                case 0:
                    {
                        bool? isRead = this.Entity.IsRead;
                        if (isRead == null)
                            return null;
                        commandName = (bool)isRead ? CmdMarkUnread : CmdMarkRead;
                    }
                    break;

                case 1: commandName = CmdReply; break;
                case 2: commandName = CmdReplyAll; break;
                case 3: commandName = CmdForward; break;
                case 4: commandName = CmdMove; break;
                default: return null;
            }

            var cmd = this.m_statusCommand.FirstOrDefault(c => c.Name == commandName);
            if (cmd != null && cmd.IsEnabled)
                return cmd;

            return null;
        }

        /// <summary>
        /// Called from OnCanExecuteChanged. It shows each of the five toolbar items only when its
        /// command is currently available.
        /// </summary>
        private void UpdateToolbarCommands()
        {
            var viewWithToolbar = this.m_emailView as IWebView2;
            if (viewWithToolbar != null)
            {
                for (int i = 0; i < 5; i++)
                {
                    bool enabled = GetCommandFromToolbarIndex(i) != null;
                    viewWithToolbar.ShowToolbarItem(i, enabled);
                }
            }
        }

        /// <summary>
        /// Runs for files dropped on the web view and for files reported by the document service.
        /// An empty path does nothing.
        /// </summary>
        private void OnDocumentReady(object sender, DocumentReadyEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.FilePath))
            {
                Email email = this.Entity;
                var atts = email.Attachments;
                if (atts != null)
                {
                    var attachment = atts.CreateNew();
                    var regarding = new Relationship("objectid") { Target = email };
                    // The true argument keeps the source file on disk after the body is stored.
                    DocumentController.SaveDocumentBody(attachment, e.FilePath, true, regarding); // leave file on disk

                    // An attachment on a local-only email is not tracked. Any other attachment is
                    // marked dirty and new so it is sent to the server.
                    if (email.IsLocalEmailOnly)
                        attachment.IsTracked = false;
                    else
                    {
                        attachment.IsDirty = true;
                        attachment.IsNewForServer = true;
                    }

                    // Adding to the list raises ListChanged. When tracking is registered,
                    // Attachments_ListChanged then shows the file in the editor.
                    atts.Add(attachment);
                }
            }
        }

        /// <summary>
        /// Called by the page when it needs its content. If the content status is neither Complete
        /// nor OutOfSync and the email has a server email id, the body is downloaded on a worker
        /// thread. Otherwise the current description is returned at once.
        /// </summary>
        private void OnHtmlEditorLoad(string options, Action<string> success, Action<string> failure)
        {
            Email email = this.Entity;
            var mimeType = email.TryGetValue<string>("mimetype");
            EmailContentStatus cs = email.TryGetValue<EmailContentStatus>("renvaren_contentstatus");
            if (cs != EmailContentStatus.Complete && cs != EmailContentStatus.OutOfSync && email.TryGetValue<string>("renvaren_emailid") != null)
            {
                // Pre-increment gives each download its own number. If a first load takes 1 and a
                // second call takes 2, the first worker's check below fails and its result is
                // dropped.
                int threadId = ++m_loadThreadId;
                m_loadThread = new Thread(() =>
                {
                    List<DynamicEntity> downloadedAttachments = new List<DynamicEntity>();
                    string body = string.Empty;
                    try
                    {
                        // Change notifications stay off while the download writes to the entity
                        // from the worker thread, and are turned back on afterwards whether or not
                        // the download failed.
                        email.DisabledPropertyChanged = true;
                        EmailService.Download(email, downloadedAttachments, true);
                        body = email.Description;
                        mimeType = email.TryGetValue<string>("mimetype");
                    }
                    catch (Exception e)
                    {
                        // A failed download is turned into an HTML error message that becomes the
                        // body, so the page still gets an answer. The exception is also logged.
                        mimeType = "text/html";
                        body = @"<div style='text-align: center'>Cannot load email body:<b>" + e.Message + @"</b><br><span style='color:gray;font-size:smaller'>The error has been logged. See 'About' 'Send Log'.</span></div>";
                        Synchronization.LogException(e);
                    }
                    email.DisabledPropertyChanged = false;

                    IForm form = base.Form;
                    // Continues only if no newer load has started and Clear has not set
                    // m_loadThread to null.
                    if ((m_loadThread != null) && (threadId == m_loadThreadId) && (form != null))
                    {
                        form.InvokeOnUIThread(z =>
                        {
                            // If the form was hidden or moved to another entity before the
                            // download finished, the downloaded results are dropped and the page
                            // callback is never invoked.
                            if (form.Visible && (this.Entity == email))
                            {
                                var atts = email.Attachments;
                                if (atts != null)
                                {
                                    // Downloaded attachments are added and the list is then marked
                                    // clean, so they do not count as user edits in IsDirty.
                                    atts.AddRange(downloadedAttachments);
                                    atts.IsDirty = false;
                                }

                                OnHtmlEditorLoadCompleted(options, body, mimeType, success, failure);
                            }
                        }, null);
                        m_loadThread = null;
                    }
                });
                m_loadThread.Start();
            }
            else
                OnHtmlEditorLoadCompleted(options, email.Description, mimeType, success, failure);
        }

        /// <summary>
        /// Replies to the page with a JSON array of five strings in a fixed order: "1" when the
        /// form can edit and "0" otherwise, the body, the quoted header, the body element id, and
        /// the signature. After that it lists attachments, starts the read timer and may focus the
        /// editor.
        /// </summary>
        private void OnHtmlEditorLoadCompleted(string options, string desc, string mimeType, Action<string> success, Action<string> failure)
        {
            string fakeBodyElementId;
            PrepareHtmlBody(options, mimeType, ref desc, out fakeBodyElementId);

            string readOnly = this.CanEdit() ? @"1" : @"0";
            success.Invoke(Json.Stringify(new string[] { readOnly, desc, m_insertHeader, fakeBodyElementId, MakeSignature() }));

            LoadAttachments(desc);

            StartMarkReadTimer();

            // The editor takes focus only when a recipient is already set and the email is
            // editable. Otherwise SetupInitialFocus has already moved focus to the "to" item.
            if (HasRecipient() && CanEdit())
            {
                if (m_emailView is IWebView3)
                    ((IWebView3)m_emailView).SetFocus();
                m_emailBridge.InvokeScript(@"$('#emailEditor').focus();");
            }
        }

        /// <summary>
        /// Options JSON from the page can override the external image setting and, with LoadFull,
        /// skip sanitizing. A new body element id is created on every call, even for an empty body.
        /// </summary>
        public static void PrepareHtmlBody(string options, string mimeType, ref string desc, out string fakeBodyElementId)
        {
            bool loadFull = false;
            // The setting is only the default. When options are present, ExternalImages replaces
            // it, and a missing key counts as false.
            bool imageExceptions = AppSettings.Instance.LoadExternalContent == 1;
            if (!string.IsNullOrEmpty(options))
            {
                var dict = JsonFactory.ParseAsDictionary(options);

                object v;
                imageExceptions = dict.TryGetValue("ExternalImages", out v) && ("true".Equals(v));
                loadFull = dict.TryGetValue("LoadFull", out v) && ("true".Equals(v));
            }
            // "R" followed by the Guid in its 32-digit form without hyphens, so the id starts with
            // a letter.
            fakeBodyElementId = "R" + Guid.NewGuid().ToString("N");
            if (!string.IsNullOrEmpty(desc))
            {
                bool convertPlainText = (mimeType == "text/plain");
                // With no mime type, the body counts as plain text when it holds none of
                // "</html>", "</body>", "</p>", "<br>" or "</div>", ignoring case. For example
                // "Hi\nthere" is converted, while "Hi<br>there" is kept as HTML.
                if (string.IsNullOrEmpty(mimeType) && (desc.IndexOf(@"</html>", StringComparison.OrdinalIgnoreCase) < 0) && (desc.IndexOf(@"</body>", StringComparison.OrdinalIgnoreCase) < 0) && (desc.IndexOf(@"</p>", StringComparison.OrdinalIgnoreCase) < 0) && (desc.IndexOf(@"<br>", StringComparison.OrdinalIgnoreCase) < 0) && (desc.IndexOf(@"</div>", StringComparison.OrdinalIgnoreCase) < 0))
                    convertPlainText = true;

                if (convertPlainText)
                    desc = ConvertTextToHtml(desc, fakeBodyElementId);
                else
                {
                    // With LoadFull the HTML goes to the page unchanged. Otherwise the sanitizer's
                    // image rule is configured first and then applied together with the element
                    // id.
                    if (!loadFull)
                    {
                        Sanitizer.SetupImageException(imageExceptions);
                        desc = Sanitizer.GetSafeHtml(desc, fakeBodyElementId);
                    }
                }
            }
        }

        /// <summary>
        /// Only new emails that can be edited get a signature. Newlines become &lt;br&gt;, a fixed
        /// product name in the text becomes a link, and two breaks come first. Everything else gets
        /// an empty string.
        /// </summary>
        private string MakeSignature()
        {
            if (this.CanEdit() && this.Entity.IsNew) // new email
            {
                string sig = AppSettings.Instance.EmailSignature;
                if (!string.IsNullOrEmpty(sig))
                {
                    sig = @"<br><br>" + sig.Replace("\n", "<br>").Replace("Mobile CRM", "<a href='http://www.crm-vendor.example/MobileCRM'>Mobile CRM</a>");
                    return sig;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// The label is the primary name, followed by a readable size when filesize is greater than
        /// 1, and by a download mark when the file is not stored locally. An image that is already
        /// local replaces its placeholder at once.
        /// </summary>
        private void HtmlEditorAppendAttachment(DynamicEntity att)
        {
            string name = att.PrimaryName;
            int? fsize = att.TryGetValue<int?>("filesize");
            bool fexists = BlobStore.Exists(Configuration.Instance, att.EntityName, att.Id);
            if (fsize != null)
            {
                if (fsize > 1)
                    name += @" (" + NumberParser.PrintPrettySize(fsize.Value) + @")";
            }
            if (!fexists)
                name += @" ⇓";
            // The second argument is the text "null", which the page receives quoted.
            this.ExecuteJSMethod("appendAttachmentPlaceholder", att.Id.ToString(), "null", name);
            if (IsImageAttachment(att))
            {
                if (fexists)
                    UpdateHtmlEditorAttachmentImage(att);
            }
        }

        /// <summary>
        /// Registering takes a snapshot of the current ids so later event indices line up with it.
        /// Unregistering drops the snapshot. SaveHtmlBody unregisters around its removals so they
        /// send no script calls.
        /// </summary>
        private void RegisterAttachmentListChanged(bool register)
        {
            Email e = this.Entity;
            if (e != null)
            {
                var list = e.Attachments;
                if (list != null)
                {
                    if (register)
                    {
                        m_attachmentIds = list.Select(att => att.Id).ToList();
                        list.ListChanged += Attachments_ListChanged;
                    }
                    else
                    {
                        list.ListChanged -= Attachments_ListChanged;
                        m_attachmentIds = null;
                    }
                }
            }
        }

        /// <summary>
        /// ItemAdded inserts the new id at the same index. A local image is inserted into the body
        /// as an inline image, and anything else gets a placeholder. ItemDeleted removes the
        /// placeholder for the stored id. Other change types leave the id list unchanged.
        /// </summary>
        private void Attachments_ListChanged(object sender, System.ComponentModel.ListChangedEventArgs e)
        {
            int idx = e.NewIndex;
            switch (e.ListChangedType)
            {
                case System.ComponentModel.ListChangedType.ItemAdded :
                    var att = Entity.Attachments[idx];
                    m_attachmentIds.Insert(idx, att.Id);

                    if (IsImageAttachment(att))
                    {
                        string path = this.GetAttachmentAsTempFile(att);
                        if (path != null)
                        {
                            // The attachment is given "cid:" plus its hyphenated Guid as its
                            // subject and is flagged IsInline. GetInlineAttachmentId later finds
                            // it by that subject, and SaveHtmlBody removes it if the body no
                            // longer contains the reference.
                            string cid = @"cid:" + att.Id.ToString();
                            att.AddCustomProperty("IsInline", true);
                            att.TrySetValue("subject", cid);
                            this.ExecuteJSMethod("insertImageAttachment", cid, path);
                            // An image inserted inline gets no placeholder.
                            return;
                        }
                    }

                    HtmlEditorAppendAttachment(att);
                    break;

                case System.ComponentModel.ListChangedType.ItemDeleted :
                    var attId = m_attachmentIds[idx];
                    m_attachmentIds.RemoveAt(idx);
                    this.ExecuteJSMethod("removeAttachmentPlaceholder", attId.ToString());
                    break;
            }
        }

        /// <summary>
        /// Escapes angle brackets and double quotes, turns line breaks into &lt;br/&gt; and wraps the text in a div.
        /// The inserts at index 0 run in reverse order. Example: "a&lt;b\r\nc" with id "R1" gives
        /// &lt;div id='R1'&gt;a&amp;lt;b&lt;br/&gt;c&lt;/div&gt;, after which URLs are turned into
        /// links.
        /// </summary>
        public static string ConvertTextToHtml(string desc, string bodyElementId)
        {
            var sb = new StringBuilder(desc);
            sb.Replace(@"<", "&lt;");
            sb.Replace(@">", "&gt;");
            sb.Replace("\"", "&quot;");
            // "\r\n" is replaced before "\n", so a Windows line end gives one break and not two.
            sb.Replace("\r\n", "<br/>");
            sb.Replace("\n", "<br/>");

            sb.Insert(0, '>');
            // Without an id the result is a bare "<div>…</div>".
            if (!string.IsNullOrEmpty(bodyElementId))
            {
                sb.Insert(0, '\'');
                sb.Insert(0, bodyElementId);
                sb.Insert(0, " id='");
            }
            sb.Insert(0, @"<div");
            sb.Append(@"</div>");
            desc = sb.ToString();
            desc = Communication.ConvertUrlsToLinks(desc);
            return desc;
        }

        /// <summary>
        /// For each attachment it decides whether it is inline in the body or listed as a
        /// placeholder. Inline images that are not local show a loading image and are queued for
        /// download. A new or offline email with no loaded list fetches its attachments from local
        /// children.
        /// </summary>
        private void LoadAttachments(string htmlBody)
        {
            if (m_attachmentsField != null)
            {
                var atts = this.Entity.Attachments;
                if (atts == null)
                {
                    if (this.Entity.IsNew || !this.Entity.IsOnline)
                        atts = this.Entity.GetChildren<DynamicEntity>("activitymimeattachment", "objectid"); 
                }

                if (atts != null && atts.Count > 0)
                {
                    var lst = atts.ToList();
                    for (int i = 0; i < lst.Count; i++)
                    {
                        var att = lst[i];
                        // Three rules: a subject starting with "cid:" that appears in the body is
                        // inline; with no subject but a filename, the body is searched for the
                        // server download URL, and failing that for "cid:" plus the filename.
                        string cid = string.Empty;
                        bool isInline = false;
                        if (!string.IsNullOrEmpty(htmlBody))
                        {
                            try
                            {
                                cid = att.TryGetValue<string>("subject");
                                if (string.IsNullOrEmpty(cid)) // Exchange or online mode
                                {
                                    string fname = att.TryGetValue<string>("filename");
                                    if (!string.IsNullOrEmpty(fname))
                                    {
                                        // The "&amp;" matches the HTML-encoded form in which the
                                        // URL appears inside an attribute.
                                        cid = @"/Activities/Attachment/download.aspx?AttachmentType=1001&amp;AttachmentId=" + att.Id.ToString("D");
                                        int srctagclosure = htmlBody.IndexOf(cid, StringComparison.Ordinal);
                                        // The test is greater than 0, so a match at the very start
                                        // of the body is not used.
                                        if (srctagclosure > 0)
                                        {
                                            srctagclosure += cid.Length;

                                            // The character right after the URL must be the
                                            // closing quote. If the URL ends the body, reading
                                            // that character throws, and the catch below keeps the
                                            // attachment listed.
                                            char ch = htmlBody[srctagclosure];
                                            if (ch == '\'' || ch == '\"')
                                            {
                                                // Searches backwards, up to index 2, for the quote
                                                // that opens the attribute. The whole value,
                                                // including any host prefix, becomes the CID, with
                                                // &amp; decoded back to &.
                                                int srctagopen = htmlBody.LastIndexOf(ch, srctagclosure - 1, srctagclosure - 2);
                                                if (srctagopen > 0)
                                                {
                                                    cid = htmlBody.Substring(srctagopen + 1, (srctagclosure - srctagopen - 1)).Replace(@"&amp;", @"&");
                                                    att.AddCustomProperty("CID", cid);
                                                    isInline = true;
                                                }
                                            }
                                        }
                                        else // online
                                        {
                                            // For a filename "logo.png" it looks for
                                            // "cid:logo.png" right after a quote. The CID runs to
                                            // the next matching quote, so any suffix after the
                                            // filename is included.
                                            cid = @"cid:" + fname;
                                            int cidTagOpen = htmlBody.IndexOf(cid, StringComparison.Ordinal);
                                            if (cidTagOpen > 0)
                                            {
                                                char ch = htmlBody[cidTagOpen - 1];
                                                if (ch == '\'' || ch == '\"')
                                                {
                                                    srctagclosure = htmlBody.IndexOf(ch, cidTagOpen);
                                                    if (srctagclosure > 0)
                                                    {
                                                        cid = htmlBody.Substring(cidTagOpen, (srctagclosure - cidTagOpen));
                                                        att.AddCustomProperty("CID", cid);
                                                        isInline = true;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                else if (!string.IsNullOrEmpty(cid) && cid.StartsWith(@"cid:", StringComparison.Ordinal))
                                {
                                    // A subject that does not start with "cid:" falls through, and
                                    // the attachment is listed.
                                    if (htmlBody.IndexOf(cid, StringComparison.Ordinal) >= 0)
                                        isInline = true;
                                }
                            }
                            catch (Exception)
                            {
                                // Any failure while reading the body makes the attachment a listed
                                // one.
                                isInline = false;
                            }
                        }

                        if (isInline)
                            att.AddCustomProperty("IsInline", true);
                        else
                            HtmlEditorAppendAttachment(att);

                        // lst ends up holding only inline attachments whose file is not yet local.
                        // The rest are removed, and i-- goes back one so the item that moved into
                        // slot i is still checked. Waiting images show "load.gif" under their CID.
                        if (isInline && !HtmlEditorUpdateInlineImage(att))
                        {
                            // must download
                            UpdateHtmlEditorImagePath(cid, @"load.gif");
                        }
                        else
                            lst.RemoveAt(i--);
                    }
                    // Each remaining attachment is downloaded in turn, and its image is updated
                    // when the download ends.
                    if (lst.Count > 0)
                        DownloadInlineAttachments(lst);
                }

                // Changes to the list are tracked only when the email can be edited, which is when
                // attachments can be added or removed.
                if (CanEdit())
                    RegisterAttachmentListChanged(true);

                // Raised in every case, so anything bound to Attachments re-reads the list after
                // it may have been fetched here.
                this.Entity.OnPropertyChanged("Attachments");
            }
        }

        /// <summary>
        /// The completion ignores any error and simply tries the inline update again. If the file
        /// is still not local, the loading image stays.
        /// </summary>
        private void DownloadInlineAttachments(IEnumerable<DynamicEntity> toDownload)
        {
            if (m_downloadAttachmentQueue == null)
                m_downloadAttachmentQueue = new List<AttachmentDownloadRequest>();

            foreach (var att in toDownload)
            {
                m_downloadAttachmentQueue.Add(
                    new AttachmentDownloadRequest
                    {
                        Attachment = att,
                        Completed = (r, e) =>
                        {
                            HtmlEditorUpdateInlineImage(r);
                        }
                    });
            }

            InternalDownloadAttachment();
        }

        /// <summary>
        /// Adds one request with its own completion and starts the queue if nothing is running.
        /// </summary>
        private void DownloadAttachment(DynamicEntity att, Action<DynamicEntity, string> completed)
        {
            if (m_downloadAttachmentQueue == null)
                m_downloadAttachmentQueue = new List<AttachmentDownloadRequest>();

            m_downloadAttachmentQueue.Add(new AttachmentDownloadRequest { Attachment = att, Completed = completed });

            InternalDownloadAttachment();
        }

        /// <summary>
        /// Takes the first request (first in, first out) when no download is running. On completion
        /// the slot is freed and the next download starts before the callback runs, so requests
        /// added by the callback wait behind those already queued.
        /// </summary>
        private void InternalDownloadAttachment()
        {
            if (m_attachmentDownloader != null || m_downloadAttachmentQueue == null || m_downloadAttachmentQueue.Count <= 0)
                return;

            AttachmentDownloadRequest req = m_downloadAttachmentQueue[0];
            m_downloadAttachmentQueue.RemoveAt(0);

            m_attachmentDownloader = new AttachmentDownloader(
                        Form,
                        req.Attachment,
                        z =>
                        {
                            var ad = (AttachmentDownloader)z;
                            // Clear disposes the active downloader, so a completion that arrives
                            // afterwards is ignored entirely.
                            if (!ad.IsDisposed)
                            {
                                // The error is read before the slot is freed. A null error means
                                // success.
                                string error = ad.ErrorMessage;

                                m_attachmentDownloader = null;
                                InternalDownloadAttachment();

                                // callback
                                var att = req.Attachment;
                                req.Completed(att, error);

                                if (error == null)
                                {
                                    // relocate to local cache
                                    if (!this.Entity.IsLocalEmailOnly && EmailService.IsAttachmentOnMailServerOnly(att) && BlobStore.Exists(Configuration.Instance, att.EntityName, att.Id))
                                    {
                                        var attLocal = att.Repository.TryCopy(att);
                                        attLocal.IsDirty = true;
                                        attLocal.IsNewForServer = true;
                                        attLocal.DeepSave();
                                    }
                                }
                            }
                        }, null);
            m_attachmentDownloader.Execute();
        }

        /// <summary>
        /// Returns false only when the file is not yet local. It returns true even when no CID is
        /// found, and in that case the page is not told anything.
        /// </summary>
        private bool HtmlEditorUpdateInlineImage(DynamicEntity att)
        {
            string path = this.GetAttachmentAsTempFile(att);

            // localized?
            if (path == null)
                return false;

            string cid = GetInlineAttachmentId(att);
            if (!string.IsNullOrEmpty(cid))
                UpdateHtmlEditorImagePath(cid, path, att.Id.ToString());

            return true;
        }

        /// <summary>
        /// Prefers the CID stored by LoadAttachments, then a subject starting with "cid:", and
        /// otherwise returns null.
        /// </summary>
        private static string GetInlineAttachmentId(DynamicEntity att)
        {
            string cid = att.TryGetValue<string>("CID");
            if (string.IsNullOrEmpty(cid))
            {
                cid = att.TryGetValue<string>("subject");
                if (string.IsNullOrEmpty(cid) || !cid.StartsWith(@"cid:", StringComparison.Ordinal))
                    return null;
            }

            return cid;
        }

        private string GetAttachmentAsTempFile(DynamicEntity att)
        {
            Configuration cfg = Configuration.Instance;

            // localized?
            if (!BlobStore.Exists(cfg, att.EntityName, att.Id))
                return null;

            string path = MakeTempFilePath(att);
            if (!cfg.FileExists(path))
            {
                using (Stream to = cfg.OpenFile(path, FileMode.Create))
                using (Stream from = BlobStore.OpenRead(cfg, att.EntityName, att.Id))
                {
                    from.CopyTo(to);
                }
            }
            return @"file:///" + cfg.GetStoragePath(path).Replace('\\', '/');
        }

        private static string MakeTempFilePath(DynamicEntity att)
        {
            return Configuration.GetTempFilePath(att.Id.ToString());
        }

        /// <summary>
        /// A null attachmentId reaches the page as an empty quoted string, because ExecuteJSMethod
        /// appends nothing between the quotes.
        /// </summary>
        private void UpdateHtmlEditorImagePath(string cid, string path, string attachmentId = null)
        {
            this.ExecuteJSMethod("setImagePath", cid, path, attachmentId);
        }

        private void OnHtmlEditorChanged(string json, Action<string> success, Action<string> failure)
        {
            m_isEmailEditorDirty = true;
            // The page's callbacks each expect a reply, so they answer with the JSON text "null".
            success.Invoke(@"null");
        }

        private void OnHtmlEditorOpenUrl(string address, Action<string> success, Action<string> failure)
        {
            // Links clicked in the body are opened in the context of the email's regarding record.
            Communication.OpenUrl(this.Entity.RegardingObjectId, address, this.Form);
            success.Invoke(@"null");
        }

        /// <summary>
        /// Does nothing when there is no attachments item or it is disabled. Otherwise it runs the
        /// item's click handler with its current value, as a non-text click.
        /// </summary>
        private void ExecuteAttachCommand()
        {
            if (m_attachmentsField != null && m_attachmentsField.IsEnabled)
            {
                var ah = m_attachmentsField.Handler;
                if (ah != null)
                    ah.OnClick(m_attachmentsField.Value, false);
            }
        }

        /// <summary>
        /// An id starting with "!" forces the attachment form to open, even for images. Without it,
        /// an image replaces its placeholder, and if the file is not local it shows "load.gif" and
        /// downloads first. Any other file opens its form, with the Localize command when the file
        /// is not local. The page always gets a reply.
        /// </summary>
        private void OnHtmlEditorAttachmentClicked(string attachmentId, Action<string> success, Action<string> failure)
        {
            var atts = this.Entity.Attachments;
            if (atts != null)
            {
                bool force = false;
                if (attachmentId[0] == '!') // force open
                {
                    attachmentId = attachmentId.Substring(1);
                    force = true;
                }
                Guid aID = new Guid(attachmentId);
                var att = atts.FirstOrDefault(a => a.Id == aID);
                if (att != null)
                {
                    if (!force && IsImageAttachment(att))
                    {
                        if (!UpdateHtmlEditorAttachmentImage(att))
                        {
                            ExecuteJSMethod("replaceAttachmentPlaceholderWithImage", att.Id.ToString(), @"load.gif");

                            DownloadAttachment(att, (ra, err) =>
                                UpdateHtmlEditorAttachmentImage(ra));
                        }
                    }
                    else
                    {
                        Dictionary<string, object> options = null;
                        if (!BlobStore.Exists(Configuration.Instance, att.EntityName, att.Id)) // not localized?
                        {
                            options = new Dictionary<string, object>() { { "Command", DocumentAction.Localize } };
                        }
                        ShowAttachmentForm(att, options);
                    }
                }
            }

            success.Invoke(@"null");
        }

        /// <summary>
        /// The extension is checked first, so "a.png" counts even with an svg mime type. Otherwise
        /// the mime type must contain "image" and not "svg": "image/png" counts and "image/svg+xml"
        /// does not.
        /// </summary>
        private static bool IsImageAttachment(DynamicEntity att)
        {
            string name = att.TryGetValue<string>("filename");
            string mime = att.TryGetValue<string>("mimetype");

            return (!string.IsNullOrEmpty(name) && SImageExtensions.Any(ext => name.EndsWith(ext, StringComparison.OrdinalIgnoreCase))) ||
                   (!string.IsNullOrEmpty(mime) && (mime.IndexOf(@"image") >= 0) && (mime.IndexOf(@"svg") < 0)); // svg not supported
        }

        /// <summary>
        /// Returns false when the file is not local, and leaves the placeholder as it is.
        /// </summary>
        private bool UpdateHtmlEditorAttachmentImage(DynamicEntity att)
        {
            string path = this.GetAttachmentAsTempFile(att);
            if (!string.IsNullOrEmpty(path))
            {
                ExecuteJSMethod("replaceAttachmentPlaceholderWithImage", att.Id.ToString(), path);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds a call such as name('a','b') with each argument in single quotes. Backslashes are
        /// escaped first so later escapes are not doubled. For example ("setImagePath", "a'b",
        /// null) gives setImagePath('a\'b','').
        /// </summary>
        private void ExecuteJSMethod(string method, params string[] cmds)
        {
            var sb = new StringBuilder(method);
            sb.Append('(');
            if (cmds != null)
            {
                for (int i = 0; i < cmds.Length; i++)
                {
                    if (i > 0)
                        sb.Append(',');

                    sb.Append('\'');
                    string arg = cmds[i];
                    if (!string.IsNullOrEmpty(arg))
                        arg = arg.Replace(@"\", @"\\").Replace(@"'", @"\'").Replace("\r", @"\r").Replace("\n", @"\n");
                    sb.Append(arg);
                    sb.Append('\'');
                }
            }
            sb.Append(')');
            m_emailBridge.InvokeScript(sb.ToString());
        }

        protected override bool IsDirty
        {
            // Dirty when the editor reported a change, the attachment list is dirty, or the base
            // fields are dirty. Setting the value sets all three.
            get { return m_isEmailEditorDirty || this.AttachmentsDirty || base.IsDirty; }
            set { base.IsDirty = value; m_isEmailEditorDirty = value; this.AttachmentsDirty = value; }
        }

        private bool AttachmentsDirty
        {
            // False without an entity or attachment list, and the setter then does nothing.
            get { return (this.Entity != null) && (this.Entity.Attachments != null) && (this.Entity.Attachments.IsDirty); }
            set { if ((this.Entity != null) && (this.Entity.Attachments != null)) this.Entity.Attachments.IsDirty = value; }
        }
        #endregion

        /// <summary>
        /// A new email becomes a local outgoing email when a Google or Exchange method is set up.
        /// Otherwise the base creates it.
        /// </summary>
        protected override DynamicEntity GetEntity(IReference entity, Relationship relationship, Dictionary<string, object> options)
        {
            if (entity == null)
            {
                var email = InitializeOutgoingEmail(null, -1);
                if (email != null)
                {
                    // A new email opened from a related record gets that record in the
                    // relationship's source property.
                    if ((relationship != null) && (relationship.Target != null))
                        email.TrySetValue(relationship.SourceProperty, relationship.Target);

                    return email;
                }
            }
            return base.GetEntity(entity, relationship, options);
        }

        /// <summary>
        /// An emailSource of -1 means the source is taken from the configured outgoing method. If
        /// that is neither Google nor Exchange, the email is returned unchanged, which may be null.
        /// Otherwise it becomes local-only, and renvaren_source later selects the send path.
        /// </summary>
        private Email InitializeOutgoingEmail(Email email, int emailSource)
        {
            if (emailSource == -1)
            {
                OutgoingEmailMethodType method = Synchronization.SetupOutgoingEmailMethod();
                if (method == OutgoingEmailMethodType.Google)
                    emailSource = (int)Source.Google;
                else if (method == OutgoingEmailMethodType.Exchange)
                    emailSource = (int)Source.Exchange;
            }

            if (emailSource != -1)
            {
                if (email == null)
                    email = (Email)m_repository.CreateNewInstance();
                // Because renvaren_source is set as well, Send later takes the PendingSend branch
                // for these emails.
                email.IsOnline = false; // forcibly local
                email.IsLocalEmailOnly = true;
                email.TrySetValue("renvaren_source", emailSource);
            }
            
            return email;
        }

        /// <summary>
        /// When attachments are shown, the load request also fetches them as children through
        /// "objectid".
        /// </summary>
        protected override LoadRequest CreateAsyncLoadRequest(bool online)
        {
            LoadRequest req = base.CreateAsyncLoadRequest(online);
            if (this.m_attachmentsField != null)
                SetupLoadRequestForAttachments(req);
            return req;
        }

        private static void SetupLoadRequestForAttachments(LoadRequest r)
        {
            // Replaces any children map the base request already had.
            r.Children = new Dictionary<string, DynamicRepository>();
            var attachmentRepository = DynamicRepository.GetInstance("activitymimeattachment");
            var relationName = "objectid";
            r.Children[relationName] = attachmentRepository;
            if (r.IsOnline)
            {
                r.UpdateChildrenFetch = f =>
                    {
                        // do not want the whole file on email attachment load
                        f.Entity.Attributes.RemoveAll(a => a.Name == @"body");
                    };
            }
        }

        protected override void Load(Dictionary<string, object> options)
        {
            // With m_willReload set, only the base load runs, and the editor, defaults and
            // attachment steps are skipped.
            if (m_willReload)
            {
                base.Load(options);
                return;
            }

            // do not render pending attachments before we know if their visibility
            if (m_attachmentsField != null)
                m_attachmentsField.IsVisible = false;

            // load content first - it takes the longest
            if (m_emailView != null)
            {
                // Set before the page loads, because the page's load callback reads Description.
                this.Entity.DescriptionReturnStripped = false;
                // The same option also stops AddRecipientFromOptions from guessing a recipient
                // from the regarding record.
                m_insertHeader = BaseEntityForm.GetOption<string>(options, "BlockQuote", null);
                m_emailView.Load(m_emailEditorUrl, @"text/html");
            }

            // Saved offline emails get their extended status from the local database.
            if (!this.Entity.IsNew && !this.Entity.IsOnline)
                this.Entity.ExtendedStatusInfo = StatusInfo.Deserialize(Database.Instance, this.Entity.Id);

            if (this.Entity.IsNew)
            {
                if (!this.Entity.ScheduledStart.HasValue)
                {
                    // Start and end are set to the same value: the option if given, otherwise the
                    // NowHour value plus one hour.
                    var date = BaseEntityForm.GetOption<DateTime>(options, ScheduledStartField, NowHour.AddHours(1));
                    this.Entity.ScheduledStart = date;
                    this.Entity.ScheduledEnd = date;
                }
            }

            if (this.Entity.IsNew)
            {
                var sender = this.Entity.TryGetValue<IList<IReference>>(@"from");
                // Fills only an empty sender list, and only with the current system user.
                if ((sender != null) && (sender.Count == 0))
                    sender.Add(Metadata.SystemUserId);
            }

            if (this.Entity.IsNew)
            {
                InitProperty(options, "regardingobjectid", false);
                InitProperty(options, "description", false);
                InitProperty(options, "subject", false);

                AddRecipientFromOptions(this.Entity, options);
                AddAttachmentsFromOptions(options);

                // A new email is marked Complete, so the page's load callback uses the description
                // and does not download a body.
                this.Entity.TrySetValue("renvaren_contentstatus", EmailContentStatus.Complete);
            }

            base.Load(options);

            if (this.Entity.IsNew)
                this.SetupInitialFocus();

            IDropTargetView dropTarget = m_emailView as IDropTargetView; 
            if (dropTarget != null)
                dropTarget.IsDropAllowed = CanEdit();     // droppable only if editable
        }

        private void SetupInitialFocus()
        {
            // With no recipient, the first detail view starts editing its "to" item.
            if (!HasRecipient())
            {
                IDetailView dv = DetailViews[0];
                int itemIdx = dv.IndexOf(@"to");
                if (itemIdx >= 0)
                    dv.StartEditItem(itemIdx);
            }
        }

        private bool HasRecipient()
        {
            IList<IReference> recipients = this.Entity.TryGetValue<IList<IReference>>(@"to");
            return (recipients != null) && (recipients.Count > 0);
        }

        /// <summary>
        /// An option "toaddress" containing '@' after its first character is added as a direct
        /// party. A "to" option reference is added as well, without duplicates. Without either, and
        /// when there is no "BlockQuote" option, the recipient is taken from a regarding account,
        /// contact or lead, or from the customer lookup of a loaded regarding record.
        /// </summary>
        public static void AddRecipientFromOptions(DynamicEntity activity, Dictionary<string, object> options)
        {
            object to = null;
            if (options != null)
                options.TryGetValue("to", out to);
            string address = BaseEntityForm.GetOption(options, "toaddress", (string)null);
            // "@x" is rejected because IndexOf('@') returns 0.
            if (!string.IsNullOrEmpty(address) && (address.IndexOf('@') > 0))
            {
                var toLst = activity.TryGetValue<ActivityPartyList>("to");
                if (toLst != null)
                    toLst.AddDirectParty(address);
            }
            else if (to == null)
            {
                //try to initialize recipient in case of customer specified in regarding
                if (options == null || !options.ContainsKey("BlockQuote"))
                {
                    IReference regarding = activity.TryGetValue<IReference>("regardingobjectid");
                    if (regarding != null && (regarding.EntityName == "account" || regarding.EntityName == "contact" || regarding.EntityName == "lead"))
                    {
                        to = regarding;
                    }
                    else
                    {
                        // Only a loaded regarding record can be searched for a customer; a bare
                        // reference cannot.
                        DynamicEntity regardingEntity = regarding as DynamicEntity;
                        if (regardingEntity != null)
                        {
                            IReference customer = GetCustomer(regardingEntity);
                            if (customer != null)
                                to = customer;
                        }
                    }
                }
            }

            if (to != null)
            {
                IReference customer = to as IReference;
                if (customer != null)
                {
                    IList<IReference> toList = activity.TryGetValue<IList<IReference>>("to");
                    if (toList != null && !toList.Contains(customer))
                        toList.Add(customer);
                }
            }
        }

        /// <summary>
        /// Each item of the "attachments" option is either a reference to a stored record or a file
        /// path. Items of another type, a missing file, or a record with no local blob and no
        /// database bytes are skipped.
        /// </summary>
        private void AddAttachmentsFromOptions(Dictionary<string, object> options)
        {
            object v;
            var attachments = BaseEntityForm.GetOption(options, "attachments", (IList)null);
            if (attachments != null)
            {
                Configuration cfg = Configuration.Instance;
                var atts = this.Entity.Attachments;
                if (atts == null)
                    atts = this.Entity.GetChildren<DynamicEntity>("activitymimeattachment", "objectid");
                foreach (var file in attachments)
                {
                    IReference srcAtt = file as IReference;
                    var srcPath = file as string;
                    bool fileExists = false;
                    byte[] bytes = null;
                    if (srcAtt != null)
                    {
                        // A record with no local blob has its content read from the database
                        // instead.
                        fileExists = BlobStore.Exists(cfg, srcAtt.EntityName, srcAtt.Id);
                        if (!fileExists)
                            bytes = MobileCrm.UI.Controllers.DocumentController.GetDatabaseBytes(srcAtt);
                    }
                    else if (srcPath != null)
                        fileExists = File.Exists(srcPath);

                    if (fileExists || bytes != null)
                    {
                        var att = atts.CreateNew();
                        att.IsOnline = this.Entity.IsOnline; // follow parent activity
                        att.TrySetValue("body", @"UkVTQ082NA=="); // dummy body to keep attachment in valid state!
                        att.TrySetValue("objectid", this.Entity);
                        att.TrySetValue("objecttypecode", this.Entity.EntityName);

                        string name = null;
                        if(srcAtt != null)
                        {

                            var de = srcAtt as DynamicEntity;
                            if (de != null)
                            {
                                // Name, size and mime type are copied from either the plain fields
                                // or the renvaren_ ones. When neither size field exists, the size
                                // is set to 100000.
                                if (de.TryGetValue("filename", out v) || de.TryGetValue("renvaren_filename", out v))
                                {
                                    name = (v ?? "").ToString();
                                }
                                if (!de.TryGetValue("filesize", out v) && !de.TryGetValue("renvaren_filesize", out v))
                                {
                                    v = 100000;
                                }
                                att.TrySetValue("filesize", v);
                                if (de.TryGetValue("mimetype", out v) || de.TryGetValue("renvaren_mimetype", out v))
                                {
                                    att.TrySetValue("mimetype", v);
                                }
                            }

                            if (string.IsNullOrEmpty(name))
                                name = srcAtt.PrimaryName;

                            // Database bytes are written into a new blob, while local blobs are
                            // copied from store to store.
                            if (bytes != null) // from webservice without local storage
                            {
                                using (Stream stm = BlobStore.OpenCreate(cfg, att.EntityName, att.Id))
                                    stm.Write(bytes, 0, bytes.Length);
                            }
                            else // local
                            {
                                BlobStore.Copy(cfg, att.EntityName, att.Id, srcAtt.EntityName, srcAtt.Id);
                            }
                        }
                        else // srcPath != null
                        {
                            // A file path supplies the name and the length of the opened file as
                            // the size.
                            name = Path.GetFileName(srcPath);
                            using (var fr = File.OpenRead(srcPath))
                            {
                                long size = fr.Length;
                                att.TrySetValue("filesize", size);
                                using (Stream stm = BlobStore.OpenCreate(cfg, att.EntityName, att.Id))
                                    fr.CopyTo(stm);
                            }
                        }

                        // A missing name becomes "File" plus one more than the current count, so
                        // with two attachments already listed it is "File3".
                        if (string.IsNullOrEmpty(name)) // some mail servers may return empty name 
                            name = @"File" + (atts.Count + 1).ToString();

                        att.TrySetValue("filename", name);
                        atts.Add(att);
                    }
                }
            }
        }

        /// <summary>
        /// Takes the first Lookup-typed property. Failing that, it takes an Unknown-typed property
        /// named "customerid". It returns that property's value, or null if neither exists.
        /// </summary>
        private static IReference GetCustomer(DynamicEntity regarding)
        {
            MobileCrm.Data.PropertyDescriptorCollection props = regarding.Repository.Properties;

            //find a customer lookup, we favor a "Lookup" style field to unknown lookup style
            MobileCrm.Data.FetchXml.Attribute customerProp = props.FirstOrDefault(p => p.MetaProperty.Type == CrmType.Lookup);
            if (customerProp == null)
                customerProp = props.FirstOrDefault(p => p.MetaProperty.Type == CrmType.Unknown && p.Name == "customerid");

            if (customerProp != null)
                return regarding.TryGetValue<IReference>(customerProp.FullName);
            return null;
        }

        /// <summary>
        /// Replaces the address-only parties of from, to and cc with the contact, account or lead
        /// whose emailaddress1 matches (contacts first), then calls continueWith.
        /// </summary>
        private void ResolveDirectPartiesAsync(Action continueWith)
        {
            var lists = new[] { "from", "to", "cc" }.Select(n => this.Entity.TryGetValue<ActivityPartyList>(n)).Where(l => l != null).ToList();
            // Collects each non-empty address of the direct parties once, ignoring case.
            var addresses = lists.SelectMany(l => l.OfType<ActivityParty>()).Where(p => p.IsDirectParty && !string.IsNullOrEmpty(p.AddressUsed))
                .Select(p => p.AddressUsed).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var found = new Dictionary<string, DynamicEntity>(StringComparer.OrdinalIgnoreCase);
            ResolveDirectParties(new[] { "contact", "account", "lead" }, 0, addresses, found, () =>
            {
                foreach (var list in lists)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        var ap = list[i] as ActivityParty;
                        DynamicEntity de;
                        // A matched party is replaced by a record party of the same participation
                        // type that keeps the address it used.
                        if (ap != null && ap.IsDirectParty && !string.IsNullOrEmpty(ap.AddressUsed) && found.TryGetValue(ap.AddressUsed, out de))
                            list[i] = new ActivityParty(de.Id, de.EntityName, list.ParticipationType, de.PrimaryName) { AddressUsed = ap.AddressUsed };
                    }
                }
                continueWith();
            });
        }

        /// <summary>
        /// Works through the entity types in order, querying only the addresses not found yet with
        /// an OR filter on emailaddress1. Types missing from metadata are skipped, and the chain
        /// ends once every address is found. The first match wins, so a contact beats an account
        /// with the same address.
        /// </summary>
        private void ResolveDirectParties(string[] entities, int i, List<string> addresses, Dictionary<string, DynamicEntity> found, Action continueWith)
        {
            var open = addresses.Where(a => !found.ContainsKey(a)).ToList();
            if (i >= entities.Length || open.Count == 0 || Metadata.TryGetEntity(entities[i]) == null)
            {
                if (i >= entities.Length || open.Count == 0)
                    continueWith();
                else
                    ResolveDirectParties(entities, i + 1, addresses, found, continueWith);
                return;
            }
            var fetch = new Fetch(entities[i]);
            fetch.Entity.AddAttributes();
            fetch.Entity.Filter.Operator = "or";
            foreach (var a in open)
                fetch.Entity.Filter.Where("emailaddress1", a);
            new DynamicRepository(fetch, null, false, null).LoadList(this.Entity.IsOnline, delegate(List<DynamicEntity> results, Exception ex, bool completed)
            {
                // Results are used only when the load completes. An incomplete callback does
                // nothing, so continueWith runs only after the last step.
                if (completed)
                {
                    foreach (var de in results)
                    {
                        string email = de.TryGetValue<string>("emailaddress1");
                        if (!string.IsNullOrEmpty(email) && !found.ContainsKey(email))
                            found[email] = de;
                    }
                    ResolveDirectParties(entities, i + 1, addresses, found, continueWith);
                }
                return false;
            }, null);
        }


        //////////

        protected override void SaveHtmlBody(object text)
        {
            // After the base stores the body, inline attachments whose CID no longer appears in
            // the description are removed. The loop runs backwards so RemoveAt leaves lower
            // indices valid. An empty description keeps every attachment.
            base.SaveHtmlBody(text);

            // remove unused attachments
            var atts = this.Entity.Attachments;
            string desc = this.Entity.TryGetValue<string>(@"description");
            if (atts != null && !string.IsNullOrEmpty(desc))
            {
                // Tracking is turned off so removals send no script calls. Registering again takes
                // a fresh id snapshot that matches the shortened list.
                this.RegisterAttachmentListChanged(false);
                for (int i = atts.Count - 1; i >= 0; i--) 
                {
                    var att = atts[i];
                    if (att.TryGetValue<bool?>(@"IsInline") == true)
                    {
                        string cid = GetInlineAttachmentId(att);
                        if (!string.IsNullOrEmpty(cid) && desc.IndexOf(cid, StringComparison.Ordinal) < 0)
                            atts.RemoveAt(i);
                    }
                }
                this.RegisterAttachmentListChanged(true);
            }
        }

        /// <summary>
        /// A reply or forward updates the flags of the message it came from: Answered when created
        /// as a reply, and Forwarded for any other created-as value.
        /// </summary>
        protected override void MarkOriginalRecord()
        {
            Email email = this.Entity;
            string exchId = email.TryGetValue<string>("renvaren_createdfrom");
            if (!string.IsNullOrEmpty(exchId))
            {
                int flags = (email.TryGetValue<int?>("renvaren_createdas") == (int)EmailCreatedAs.Reply) ? (int)EmailFlags.Answered : (int)EmailFlags.Forwarded;
                EmailService.UpdateMessageFlags(Database.Instance, exchId, flags);
            }
        }

        /// <summary>
        /// A file that is not local is downloaded first. A download error is shown as text, and
        /// otherwise the vCard dialog opens.
        /// </summary>
        private void DowloadAndShowVCardForm(DynamicEntity attachment)
        {
            if (!BlobStore.Exists(Configuration.Instance, attachment.EntityName, attachment.Id)) // not localized?
            {
                this.DownloadAttachment(attachment, (att, err) =>
                {
                    if (!string.IsNullOrEmpty(err))
                    {
                        this.Form.SayText(err);
                    }
                    else
                    {

                        // Convert to VCard and save new contact   
                        ExternalContactForm.TryShowVCardDialog(ref m_externalContactForm, att);
                    }
                });
            }
            else
            {
                // Convert to VCard and save new contact   
                ExternalContactForm.TryShowVCardDialog(ref m_externalContactForm, attachment);
            }
        }

        /// <summary>
        /// A name ending in ".vcf" (ignoring case) offers Import, which is choice 0, or View. That
        /// path does not pass the options along. Any other attachment opens its edit dialog with
        /// the given options.
        /// </summary>
        private void ShowAttachmentForm(IReference r, Dictionary<string, object> options = null)
        {
            if (!string.IsNullOrEmpty(r.PrimaryName) && r.PrimaryName.EndsWith(".vcf", StringComparison.OrdinalIgnoreCase))
            {

                string[] arr = new[] { Localization.Get("Cmd.Import"), Localization.Get("Cmd.View") };
                this.Form.MessageBox(k =>
                {
                    if (k == 0)
                    {
                        DowloadAndShowVCardForm((DynamicEntity)r);
                    }
                    else
                        FormManager.Instance.ShowEditDialog(r, null, null);
                }, Localization.Get("contact"), false, Localization.Get("Cmd.Cancel"), arr);
            }
            else
            {
                FormManager.Instance.ShowEditDialog(r, null, options);
            }

        }
        #region timer

        private Timer m_readTimer;

        /// <summary>
        /// Applies only to saved emails that are unread. A setting below zero turns it off, zero
        /// marks the email read at once, and n starts a one-shot timer of n×1000 ms (5 gives 5000
        /// ms) whose callback runs MarkRead on the UI thread.
        /// </summary>
        private void StartMarkReadTimer()
        {
            if (!this.Entity.IsNew && (this.Entity.IsRead == false))
            {
                // Automatic Read is disabled in Settings.
                if (AppSettings.Instance.MarkEmailReadAfter < 0)
                    return;

                int nr = AppSettings.Instance.MarkEmailReadAfter;
                if (nr == 0)
                {
                    this.ExecuteCommandByName(CmdMarkRead);
                }
                else
                {
                    m_readTimer = new Timer(f => ((EmailForm)f).Form.InvokeOnUIThread(f1 => ((EmailForm)f1).ExecuteCommandByName(CmdMarkRead), f), this, nr * 1000, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Disposing the timer stops a pending automatic mark-read.
        /// </summary>
        private void StopMarkReadTimer()
        {
            if (m_readTimer != null)
            {
                m_readTimer.Dispose();
                m_readTimer = null;
            }
        }

        #endregion timer

        /// <summary>
        /// Tears down in order: timer, document service, download queue and active downloader
        /// (whose completion is then ignored), list tracking, and the load thread reference, so a
        /// running body download fails its check. Only then is base.Clear called.
        /// </summary>
        protected override void Clear()
        {
            this.StopMarkReadTimer();
            if (m_docService != null)
            {
                m_docService.DocumentReady -= OnDocumentReady;
                m_docService.Dispose();
                m_docService = null;
            }

            m_downloadAttachmentQueue = null;
            if (m_attachmentDownloader != null)
            {
                m_attachmentDownloader.Dispose();
                m_attachmentDownloader = null;
            }

            this.RegisterAttachmentListChanged(false);
            m_loadThread = null;

            base.Clear();
        }

        protected override void OnSelectedViewChanged()
        {
            base.OnSelectedViewChanged();

            // When Send is among the status commands and no primary command is set, the form's
            // primary command is used.
            if (this.Form.PrimaryCommand == null && m_statusCommand != null)
            {
                if (m_statusCommand.Any(c => c.Name == CmdSend))
                    this.Form.PrimaryCommand = PrimaryCommand;
            }

            // Editable emails with an attachments item get attach as the secondary command.
            // Otherwise save is used if nothing else is set.
            if (this.CanEdit() && (m_attachmentsField != null))
                this.Form.SecondaryCommand = m_attachCmd;
            else if (this.Form.SecondaryCommand == null)
                this.Form.SecondaryCommand = m_saveCmd;
        }

        public override void OnCanExecuteChanged()
        {
            // InsertTemplate is dropped from the status commands when the attach command exists,
            // because the attach menu offers Template itself.
            if (m_attachCmd != null)
                m_statusCommand.RemoveAll(c => c.Name == CmdInsertTemplate);

            base.OnCanExecuteChanged();

            // Toolbar items are refreshed after the base has updated command availability.
            this.UpdateToolbarCommands();
        }

        protected override void OnEntityStateChanged()
        {
            base.OnEntityStateChanged();

            if (this.IsLoaded)
                this.OnCanExecuteChanged();

            bool canEdit = this.CanEdit();
            // In a view that has a regarding field, every item follows CanEdit, but the regarding
            // field and the view stay enabled, so a closed email can still be linked to a record.
            foreach (var dv in DetailViews)
            {
                var regardingField = dv["regardingobjectid"];
                if (regardingField != null) 
                {
                    for (int i = 0; i < dv.Count; i++)
                        dv[i].IsEnabled = canEdit;
                    regardingField.IsEnabled = true;
                    dv.IsEnabled = true;
                }

                //hide empty cc field
                var ccItem = dv["cc"] ?? dv["bcc"];
                if (ccItem != null)
                {
                    ccItem.IsVisible = (canEdit || !DetailViewController.IsItemEmpty(ccItem));
                }

                var fromItem = dv[@"from"];


                if (fromItem != null)
                {
                    // The sender is shown only when the email is read-only and its first sender is
                    // not the current user.
                    bool show = !canEdit;
                    if (show)
                    {
                        var reference = fromItem.Value as IList<IReference>;
                        if (reference != null && reference.Count > 0)
                        {
                            show = reference[0].Id != Configuration.Instance.Settings.SystemUserId;
                        }
                    }
                    fromItem.IsVisible = show;
                }


            }

            // When the attachments item is present, the separate attachment list view is hidden.
            if (m_attachmentsField != null)
            {
                //hide the attachments list for Exchange email
                var atchList = AssociatedViews.FirstOrDefault(v => v.EntityName == @"activitymimeattachment");
                if (atchList != null)
                {
                    atchList.IsVisible = false;
                }
            }
        }

        private static void ShowItemIfNotJustMe(IDetailItem item, bool show)
        {
            if (show)
            { 
            var reference = item.Value as IList<IReference>;
            if (reference != null && reference.Count == 1)
                    show = reference[0].Id != Configuration.Instance.Settings.SystemUserId;
            }
            item.IsVisible = show;
        }

        protected override void OnUpdateCaption()
        {
            // For example, with no caption set, an unread email and source label "X", the caption
            // is the localized "email" followed by " [✉] X".
            string fmt = this.Caption;
            if (string.IsNullOrEmpty(fmt))
                fmt = Localization.Get("email");

            if (this.Entity != null)
            {
                if (this.Entity.IsRead == false)
                    fmt += @" [✉]";

                string label = this.Entity.SourceLabel;
                if (!string.IsNullOrEmpty(label))
                    fmt += @" " + label;
            }

            this.Form.Caption = fmt;
        }

        protected override bool NeedSave(bool onUserAction)
        {
            // A save is needed when the form is dirty, or when a new email is being saved by a
            // user action.
            return ((this.EntityInstance != null) && ((this.IsDirty) || (this.EntityInstance.IsNew && onUserAction)));
        }

        protected override void InitializeCommand(string configuration)
        {
            // A null configuration gets the default command list. An empty string skips the
            // defaults, but the read, unread, move and delete group is still appended. A non-empty
            // configuration gets one extra "|" before that group.
            if (configuration == null)
                configuration = CmdSend + @"|||"
                    + CmdReply + @"|||"
                    + CmdReplyAll + @"|||"
                    + CmdForward + @"|||"
                    + CmdInsertTemplate + @"|||"
                    + CmdConvertOpportunity + @"|||"
                    + CmdConvertCase + @"|||"
                    + CmdConvertLead + @"||";

            if (!string.IsNullOrEmpty(configuration))
                configuration += @"|";
            configuration += CmdMarkRead + @"|||"
                + CmdMarkUnread + @"|||"
                + CmdMove + @"|||"
                + CmdDelete + @"||";
          

            base.InitializeCommand(configuration);
        }

        /// <summary>
        /// MarkRead and MarkUnread are public so the static MarkRead method can run them by name on
        /// an open form.
        /// </summary>
        public const string CmdMarkRead = @"MarkRead";
        public const string CmdMarkUnread = @"MarkUnread";
        const string CmdSend = @"Send";
        const string CmdReply = @"Reply";
        const string CmdReplyAll = @"ReplyAll";
        const string CmdForward = @"Forward";
        const string CmdInsertTemplate = @"InsertTemplate";
        const string CmdConvertLead = @"ConvertLead";
        const string CmdDownloadImages = @"DownloadImages";
        const string CmdDelete = @"Delete";
        const string CmdMove = @"Move";

        /// <summary>
        /// Send stamps the actual start and end time and needs at least one to or cc recipient. An
        /// email with a renvaren_source becomes pending send and has any earlier error cleared.
        /// Otherwise status 6 is used when the server version is 1000, or the SendCrm flag with
        /// status 3.
        /// </summary>
        protected override void OnExecuteCommand(FormCommand command)
        {
            EmailAction action = EmailAction.None;

            switch (command.Name)
            {
                case CmdSend:
                    DateTime acd = DateTime.Now;
                    this.Entity.TrySetValue("actualstart", acd);
                    this.Entity.TrySetValue("actualend", acd);

                    var toLst = this.Entity.TryGetValue<IList<IReference>>("to");
                    var ccLst = this.Entity.TryGetValue<IList<IReference>>("cc");
                    // && binds tighter than ||, so at least one of the to and cc lists must be
                    // non-empty.
                    if (toLst != null && toLst.Count > 0 || ccLst != null && ccLst.Count > 0)
                    {
                        int st = 3;
                        if ((this.Entity.TryGetValue<int?>("renvaren_source") ?? -1) != -1)
                        {
                            this.Entity.TrySetValue(EmailModel.Schema.renvaren_statuscode, EmailStatusCode.PendingSend);
                            if (!this.Entity.IsNew)
                                EmailModel.ClearError(Database.Instance, this.Entity.Id, false);
                        }
                        else if (Configuration.Instance.Settings.ServerVersion == 1000)
                        {   //offline does not support Online flow SendCrm
                            st = 6;
                        }
                        else
                        {
                            this.Entity.ExtendedStatusInfo = new Dictionary<string, object>() { { "SendCrm", 1 } };
                        }

                        this.ValidateStatusAndClose(st);
                    }
                    else
                        this.Form.SayLocalizedText(@"NoEmailRecipient");
                    break;

                case CmdConvertOpportunity:
                case CmdConvertCase:
                    // The conversion dialog receives ResolveDirectPartiesAsync, so address-only
                    // parties can be matched to records first.
                    ConvertActivity.ShowDialog(this, () => this.SaveAndClose(true), command.Name == CmdConvertOpportunity, ResolveDirectPartiesAsync);
                    break;

                case CmdConvertLead:
                    new ConvertActivityToLeadForm(this, () => this.SaveAndClose(true)).ShowModal(null);
                    break;

                case CmdInsertTemplate:
                    this.InsertTemplate();
                    break;

                case CmdMarkRead:
                case CmdMarkUnread:
                    // The timer is stopped so a manual change is not overwritten by the automatic
                    // mark-read.
                    this.StopMarkReadTimer();
                    bool isUnread = command.Name == CmdMarkUnread;
                    MarkReadInternal(this.Entity, isUnread);
                    this.OnCanExecuteChanged();
                    this.OnUpdateCaption();
                    break;

                case CmdMove:
                    {
                        var move = new SelectFolderForm();
                        move.SaveCallback = this.MoveEmailToFolder;
                        move.ShowModal(this.Form);
                        break;
                    }

                case CmdDelete:
                    {
                        // Delete moves the email to the Deleted Items folder. If that fails, the
                        // form stays open.
                        if (!MoveEmailToDeletedFolder(this.Entity))
                            break;

                        DynamicEntity.OnModified(this.Entity, EntityOperation.Updated);
                        this.SaveAndClose(false);
                        break;
                    }
                case CmdDownloadImages:
                    this.ExecuteJSMethod("loadExternalImages");
                    break;
                case CmdReply:
                    action = EmailAction.Reply;
                    break;

                case CmdReplyAll:
                    action = EmailAction.ReplyAll;
                    break;

                case CmdForward:
                    action = EmailAction.Forward;
                    break;

                default:
                    base.OnExecuteCommand(command);
                    break;
            }

            // For reply, reply all and forward, an email with attachments asks whether to include
            // them, and answer 0 means include.
            if (action != EmailAction.None)
            {
                var atts = this.Entity.Attachments;
                if (atts != null)
                {
                    if (atts.Count > 0)
                    {
                        this.Form.MessageBox(
                            r => this.ExecuteEmailActionWithAttachmentDownload(action, r == 0),
                            command.Label,
                            @"Cmd.Cancel",
                            @"Cmd.IncludeAttachments",
                            @"Cmd.DontIncludeAttachments");
                    }
                    else 
                        this.ExecuteEmailAction(action, false);
                }
                else
                    this.ExecuteEmailAction(action, false);
            }
        }

        /// <summary>
        /// If the email is open in a form, the command runs there so the form's state and caption
        /// update. Otherwise a bare entity holding only the primary key is marked, with its type
        /// chosen by the schema's entity name.
        /// </summary>
        public static void MarkRead(IReference entity, bool isUnread)
        {
            var mdiChild = FormManager.Instance.FindEditDialog(entity);
            if (mdiChild != null)
            {
                if (mdiChild is EmailForm || mdiChild is MobileCrm.Salesforce.Common.Controllers.EmailMessageForm)
                {
                    mdiChild.ExecuteCommandByName(isUnread ? CmdMarkUnread : CmdMarkRead);
                    return;
                }
            }

            if (EmailModel.Schema.EntityName == "email")
            {
                var email = new Email();
                email[email.Meta.PrimaryKeyName] = entity.Id;
                MarkReadInternal(email, isUnread);
            }
            else if (EmailModel.Schema.EntityName == "sf_emailmessage")
            {
                var msg = new MobileCrm.Salesforce.Common.Model.EmailMessage();
                msg[msg.Meta.PrimaryKeyName] = entity.Id;
                MarkReadInternal(msg, isUnread);
            }
        }

        /// <summary>
        /// Folder refresh errors are swallowed so the read state change still completes. A
        /// renvaren_email record with the new unread flag is then broadcast as an update.
        /// </summary>
        private static void MarkReadInternal<TEntity>(TEntity entity, bool isUnread) where TEntity : DynamicEntity, IEmailEntity
        {
            entity.IsRead = !isUnread;
            EmailService.SetStatus(false, entity, isUnread);

            // mark in folder
            try
            {
                // Errors in the folder lookup are swallowed, so the read state change still
                // completes.
                var folderId = Database.Instance.ExecuteScalar("SELECT [renvaren_folderid] FROM [renvaren_folderitem] WHERE [renvaren_itemid] = ?", entity.Id) as Guid?;
                if (folderId != null)
                    HomeForm.Instance.UpdateExchangeData(folderId);
            }
            catch { }

            var em = new DynamicEntity("renvaren_email");
            em.InitializeNewEntity();
            em["renvaren_activityid"] = entity.Id;
            em["renvaren_unread"] = isUnread;
            DynamicEntity.OnModified(em, EntityOperation.Updated);
        }

        private void MoveEmailToFolder(Folder folder)
        {
            if (MoveEmailToFolder(this.Entity, folder.Id, folder.FolderId))
            {
                // Moving an unread email refreshes the mail data with no particular folder before
                // the form saves and closes.
                if (this.Entity.IsRead == false)
                    HomeForm.Instance.UpdateExchangeData(null);
                DynamicEntity.OnModified(this.Entity, EntityOperation.Updated);
                this.SaveAndClose(true);
            }
        }

        /// <summary>
        /// A missing folder id is looked up from the local folder, and the method returns false if
        /// none is found. For a non-external entity, a local copy with the same external id
        /// (compared case-sensitively) is moved instead. Both updates share one transaction, and
        /// the move column is written only when it exists in metadata.
        /// </summary>
        public static bool MoveEmailToFolder(DynamicEntity entity, string folderExchangeId, Guid folderId)
        {
            var db = Database.Instance;
            if (string.IsNullOrEmpty(folderExchangeId)) //used for Focus
            {
                folderExchangeId = db.ExecuteScalar("SELECT renvaren_id FROM renvaren_folder WHERE renvaren_folderid=?", folderId) as string;
                if (string.IsNullOrEmpty(folderExchangeId))
                    return false;
            }

            Guid localId = entity.Id;
            if (!entity.IsExternal)
            {
                var localEmail = db.ExecuteScalar("SELECT [" + entity.Meta.PrimaryKeyName + "] FROM email WHERE renvaren_islocal=? AND renvaren_emailid = ? COLLATE BINARY", 
                    true, entity.ExternalId) as Guid?;
                if (localEmail != null)
                    localId = localEmail.Value;
            }
            using (var trn = db.BeginTransaction())
            {
                db.ExecuteSingleNonQuery("UPDATE [renvaren_folderitem] SET [renvaren_folderid] = ? WHERE [renvaren_itemid] = ?", folderId, localId);
                if (Metadata.Entities["renvaren_email"]["renvaren_movefolderid"] != null)
                    db.ExecuteSingleNonQuery("UPDATE [renvaren_email] SET [renvaren_movefolderid] = ? WHERE [renvaren_activityid] = ?", folderExchangeId, localId);
                trn.Commit();
            }
            return true;
        }

        public static bool MoveEmailToDeletedFolder(DynamicEntity entity)
        {
            return MoveEmailToFolder(entity, null, FolderWellKnownIds.DeletedItemsId);
        }

        protected override void OnFormKeyDown(object sender, FormKeyEventArgs e)
        {
            // The Delete key runs the delete command only when it exists and is enabled.
            if (e.KeyData == (int)System.Windows.Forms.Keys.Delete)
            {
                var delCmd = m_statusCommand.FirstOrDefault(c => c.Name == CmdDelete);
                if (delCmd != null && delCmd.IsEnabled)
                {
                    this.OnExecuteCommand(delCmd);
                }
            }
        }

        /// <summary>
        /// When attachments are included and some are not local, the user can download them first.
        /// Each completion decrements cnt and the action runs when it reaches 0. A first error sets
        /// cnt to int.MaxValue, so with three downloads and the second failing, the counts go
        /// 3→2→1→MaxValue and later completions never reach 0.
        /// </summary>
        private void ExecuteEmailActionWithAttachmentDownload(EmailAction action, bool includeAttachments)
        {
            if (includeAttachments)
            {
                var list = this.Entity.Attachments;
                var cfg = Configuration.Instance;
                var toDownload = new List<DynamicEntity>();
                foreach (var att in list)
                {
                    if (!BlobStore.Exists(cfg, att.EntityName, att.Id))
                        toDownload.Add(att);
                }
                if (toDownload.Count > 0)
                {
                    this.Form.MessageBox(r =>
                    {
                        if (r == 0)
                        {
                            // download
                            var progress = this.Form.ShowLocalizedWait("Msg.Saving");
                            int cnt = toDownload.Count;
                            foreach (var att in toDownload)
                            {
                                this.DownloadAttachment(att, (a, error) =>
                                {
                                    --cnt;
                                    if (!string.IsNullOrEmpty(error))
                                    {
                                        cnt = int.MaxValue;
                                        progress.Dispose();
                                        this.Form.SayText(error);
                                        return;
                                    }
                                    if (cnt == 0)
                                    {
                                        progress.Dispose();
                                        ExecuteEmailAction(action, true);
                                    }
                                });
                            }
                        }
                        else
                        {
                            // Choosing not to download still passes true, and CopyAttachments then
                            // copies only the attachments that are already local.
                            ExecuteEmailAction(action, true);
                        }
                    }, Localization.Get("Alert.AskDownloadAttachments"), true, Localization.Get("Cmd.Cancel"), Localization.Get("Cmd.Download"), Localization.Get("Cmd.DontDownload"));

                    return;
                }
            }

            ExecuteEmailAction(action, includeAttachments);
        }

        private void ExecuteEmailAction(EmailAction action, bool includeAttachments)
        {
            // The quoted header comes from the original email and is passed as "BlockQuote", which
            // Load uses for the editor header and to suppress recipient guessing.
            string header = this.Entity.GenerateCopyHeader(action);
            var newEmail = this.Entity.CreateCopy(action);
            InitializeOutgoingEmail(newEmail, -1);

            if (includeAttachments)
                CopyAttachments(newEmail, this.Entity.Attachments);

            var props = new Dictionary<string, object>();
            props.Add("BlockQuote", header);

            var form = FormManager.Instance.ShowEditDialog(newEmail, null, props, null);

            if (form != null)
                form.Owner = this.Owner;

            // The original email is marked read once the reply or forward opens.
            this.ExecuteCommandByName(EmailForm.CmdMarkRead);
        }

        /// <summary>
        /// Copies only attachments whose blob is local. Each copy gets a new id, the new parent,
        /// and the parent's online flag, is marked new, dirty and not loaded, and has its blob
        /// copied under the new id.
        /// </summary>
        private static void CopyAttachments(DynamicEntity entity, DynamicEntityCollection sourceList)
        { 
            var destList = entity.GetChildren<DynamicEntity>("activitymimeattachment", "objectid");
            var pkAttributeName = MobileCrm.Data.Metadata.Entities["activitymimeattachment"].PrimaryKeyName;
            foreach (var att in sourceList)
            {
                var cfg = Configuration.Instance;
                if (BlobStore.Exists(cfg, att.EntityName, att.Id))
                {
                    var aboutAttachment = att.Repository.TryCopy(att);
                    aboutAttachment[pkAttributeName] = System.Guid.NewGuid();
                    aboutAttachment["objectid"] = entity;
                    aboutAttachment.IsNew = true;
                    aboutAttachment.IsDirty = true;
                    aboutAttachment.IsLoaded = false;
                    aboutAttachment.IsOnline = entity.IsOnline;
                    BlobStore.Copy(cfg, aboutAttachment.EntityName, aboutAttachment.Id, att.EntityName, att.Id);
                    destList.Add(aboutAttachment);
                }
            }
        }

        protected override bool CanExecuteCommand(FormCommand command)
        {
            var state = (EmailState)this.Entity.StateValue;
            // An email counts as completed when it is in the Completed state and not waiting to be
            // sent.
            bool isCompleted = (state == EmailState.Completed) && !this.IsPendingSend;

            bool canExecute;
            switch (command.Name)
            {
                case CmdSend:
                    canExecute = (state == EmailState.Open) || this.IsPendingSend;
                    break;

                case CmdInsertTemplate:
                    canExecute = this.CanInsertTemplate();
                    break;

                case CmdReply:
                case CmdReplyAll:
                case CmdForward:
                    canExecute = isCompleted;
                    break;

                case CmdConvertCase:
                    canExecute = isCompleted && Metadata.CanCreateEntity("incident");
                    break;

                case CmdConvertOpportunity:
                    canExecute = isCompleted && Metadata.CanCreateEntity("opportunity");
                    break;

                case CmdConvertLead:
                    canExecute = isCompleted && Metadata.CanCreateEntity("lead");
                    break;

                case CmdMarkRead:
                    bool? isRead = this.Entity.IsRead;
                    canExecute = isRead != null && (bool)isRead == false;
                    break;

                case CmdMarkUnread:
                    isRead = this.Entity.IsRead;
                    canExecute = isRead != null && (bool)isRead;
                    break;

                case CmdMove:
                case CmdDelete:
                    Source source = (Source)(this.Entity.TryGetValue<int?>("renvaren_source") ?? 0);
                    // Move and Delete need an external id, the folder item entity, and an email
                    // sourced from Exchange.
                    canExecute = (this.Entity.ExternalId != null) && Metadata.IsEntityEnabled("renvaren_folderitem") && (source == Source.Exchange);
                    break;

                case CmdDownloadImages:
                    canExecute = (this.m_emailBridge != null) && isCompleted;
                    break;

                // Save commands skip the new-email rule that the default branch applies.
                case "Save":
                case "SaveClose":
                    return base.CanExecuteCommand(command);

                default:
                    // Other commands are disabled on a new email.
                    canExecute = !this.Entity.IsNew && base.CanExecuteCommand(command);
                    break;
            }
            return canExecute;
        }

        private bool CanInsertTemplate()
        {
            return Metadata.IsEntityEnabled("template") && (this.Entity.StateValue == (int)EmailState.Open);
        }

        /// <summary>
        /// Candidates are the regarding record and the to and cc recipients, minus disabled entity
        /// types and duplicates. None gives a message, one is used directly, and several open a
        /// picker by name.
        /// </summary>
        private void InsertTemplate()
        {
            List<IReference> entities = new List<IReference>();
            IReference regarding = this.Entity.TryGetValue<IReference>(@"regardingobjectid");
            if (regarding != null)
                entities.Add(regarding);
            foreach (string field in new string[] { "to", "cc" })
            {
                var recipients = this.Entity.TryGetValue<IList<IReference>>(field);
                if (recipients != null)
                    entities.AddRange(recipients);
            }
            entities.RemoveAll(e => !Metadata.IsEntityEnabled(e.EntityName));
            entities = entities.Distinct().ToList();

            if (entities.Count == 0)
                this.Form.SayText(Localization.GetTextOrDefault("Alert.EmailTemplateNoEntity", @"Select Recipient (To) or Regarding."));
            else if (entities.Count == 1)
                InsertTemplate(entities[0]);
            else
                this.Form.MessageBox(x => InsertTemplate(entities[x]), @"Select Entity", false, @"Cancel", entities.Select(x => x.PrimaryName).ToArray());
        }

        /// <summary>
        /// Each filter is added only when the template has that field. The type must be 8 or the
        /// target's object type code, and the language must be -1 or the current LCID. The
        /// serialized fetch is XML-encoded inside an extra filter element for the lookup.
        /// </summary>
        private void InsertTemplate(IReference target)
        {
            MetaEntity schema = Metadata.Entities["template"];
            Fetch f = new Fetch(schema);
            Filter filter = f.Entity.Filter;
            if (schema["templatetypecode"] != null)
            {
                int templateKind = target.Meta.ObjectTypeCode;
                filter.In("templatetypecode", new[] { 8, templateKind }, false);
            }
            if (schema["languagecode"] != null)
            {
                int lcid = Localization.CurrentLCID;
                filter.In("languagecode", new object[] { -1, lcid });
            }
            var fetch = @"<extra><filter entity='template'>" + HttpUtility.XmlEncode(f.Serialize()) + @"</filter></extra>";
            LookupForm.SelectEntityDialog(null, null, id => InsertTemplate(target, id), fetch, false, "template");
        }

        private void InsertTemplate(IReference target, IReference templateId)
        {
            // Stage 0 loads the target and may append its customer, so the queue can become
            // target, template, customer.
            var queue = new List<IReference>() { target, templateId };
            var entities = new List<DynamicEntity>();
            this.InsertTemplateLoadEntities(queue, entities, 0);
        }

        private void InsertTemplate(List<DynamicEntity> entities)
        {
            try
            {
                var repl = entities.ToDictionary(x => x.EntityName);
                var tmplt = entities.First(x => x.EntityName == "template");

                // Server version 1000 reads the body and subject fields. Other versions read the
                // presentation XML fields.
                bool offline = Configuration.Instance.Settings.ServerVersion == 1000;
                string templateField = offline ? "body" : "presentationxml";
                string contents = ExpandTemplate((string)tmplt[templateField], repl);
                if (m_emailView != null)
                {
                    var sb = new StringBuilder(contents);
                    // Paragraph tags become divs in both cases. The text is then JSON-encoded so
                    // it can be passed as a single script argument.
                    sb.Replace(@"<p>", @"<div>").Replace(@"</p>", @"</div>");
                    sb.Replace(@"<P>", @"<div>").Replace(@"</P>", @"</div>");
                    contents = sb.ToString();
                    contents = Json.Stringify(contents);

                    m_emailBridge.InvokeScript(@"insertHtmlIntoEditor(" + contents + @")");
                }
                else
                {
                    // Without the editor, markup is stripped and the text is appended on a new
                    // line after any existing description.
                    contents = HtmlTools.RegexStripHTML(contents);
                    string desc = this.Entity.Description;
                    if (!string.IsNullOrEmpty(desc))
                        desc += '\n';
                    this.Entity.Description = desc + contents;
                }

                string subjectField = offline ? "subject" : "subjectpresentationxml";
                string subect = ExpandTemplate((string)tmplt[subjectField], repl);
                // The subject is replaced only when the expanded subject is not empty.
                if (!string.IsNullOrEmpty(subect))
                    this.Entity.Subject = subect;

                // Template attachments are copied to the email. Those not local are downloaded
                // first, using the same counter rule as reply downloads, so an error stops the
                // copy.
                var srcAttList = tmplt.GetChildrenCollection("activitymimeattachment.objectid");
                if (srcAttList != null)
                {
                    // we need to download all attachments
                    var cfg = Configuration.Instance;
                    var toDownload = new List<DynamicEntity>();
                    foreach (var att in srcAttList)
                    {
                        if (!BlobStore.Exists(cfg, att.EntityName, att.Id))
                            toDownload.Add(att);
                    }
                    if (toDownload.Count > 0)
                    {
                        // download    
                        var progress = this.Form.ShowLocalizedWait("Msg.Loading");
                        int cnt = toDownload.Count;
                        foreach (var att in toDownload)
                        {
                            this.DownloadAttachment(att, (a, error) =>
                            {
                                --cnt;
                                if (!string.IsNullOrEmpty(error))
                                {
                                    cnt = int.MaxValue;
                                    progress.Dispose();
                                    this.Form.SayText(error);
                                    return;
                                }
                                if (cnt == 0)
                                {
                                    progress.Dispose();
                                    CopyAttachments(this.Entity, srcAttList);
                                }
                            });
                        }
                    }
                    else
                        CopyAttachments(this.Entity, srcAttList);
                }
            }
            catch (Exception ex)
            {
                FormExtensions.Log(ex, false);
                this.Form.SayError(ex);
            }
        }

        /// <summary>
        /// Loads the queued references one after another, then expands the template. A template
        /// with attachments enabled is loaded with its attachments as children. A load error is
        /// shown and ends the chain; an empty result ends it without a message.
        /// </summary>
        private void InsertTemplateLoadEntities(List<IReference> queue, List<DynamicEntity> entities, int stage)
        {
            if (stage >= queue.Count)
            {
                this.InsertTemplate(entities);
                return;
            }

            var reference = queue[stage];
            if ((reference.EntityName == "template") && Metadata.IsEntityEnabled("activitymimeattachment"))
            {
                var repository = DynamicRepository.GetInstance(reference.EntityName);
                var req = new LoadRequest();
                req.Repository = repository;
                req.Fetch = repository.MakePrimaryKeyFetch(reference.Id);
                req.MaxCount = 1;
                req.IsOnline = this.Entity.IsOnline;
                req.Callback = _r =>
                {
                    var res = (LoadRequest)_r;
                    if (Succeded(res.Exception))
                    {
                        if ((res.Result != null) && (res.Result.Count > 0))
                        {
                            entities.Add(res.Result[0]);
                            InsertTemplateLoadEntities(queue, entities, stage + 1);
                        }
                    }
                };
                req.WaitWindow = this.Form.ShowLocalizedWait("Msg.Loading");
                SetupLoadRequestForAttachments(req);
                OnlineRepository.AddRequest(req, req.IsOnline);
            }
            else
            {
                DynamicRepository.LoadInstanceById(this.Entity.IsOnline, reference.EntityName, null, reference.Id, (res, ex) =>
                {
                    if (Succeded(ex))
                    {
                        if (res != null)
                        {
                            entities.Add(res);
                            if (stage == 0)
                            {
                                IReference customer = GetCustomer(res);
                                if (customer != null)
                                    queue.Add(customer);
                            }
                            InsertTemplateLoadEntities(queue, entities, stage + 1);
                        }
                    }
                }, () => this.Form.ShowLocalizedWait("Msg.Loading"));
            }
        }

        /// <summary>
        /// Shows a non-null exception to the user and returns false.
        /// </summary>
        private bool Succeded(Exception ex)
        {
            if ((ex != null))
            {
                this.Form.SayError(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Each slug group outputs the value of the first slug whose entity was loaded and whose
        /// attribute has a non-empty value, or the group's default. Other parts are appended as
        /// they are. An attribute of "jobtitle/HR" is read as "jobtitle".
        /// </summary>
        private static string ExpandTemplate(string templateXml, Dictionary<string, DynamicEntity> entities)
        {
            if (string.IsNullOrEmpty(templateXml))
                return string.Empty;

            EmailTemplate template;
            using (var sr = new StringReader(templateXml))
            {
                try
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(EmailTemplate));
                    template = (EmailTemplate)xmlSerializer.Deserialize(sr);
                }
                catch (System.InvalidOperationException)
                {
                    // The template may hold text that is not template xml and cannot be parsed.
                    // Return it to the caller as it is.
                    return templateXml;
                }
            }

            StringBuilder sb = new StringBuilder();
            foreach (object part in template.Parts)
            {
                Slugs slup = part as Slugs;
                if (slup != null)
                {
                    var s = slup.Default;
                    if (slup.Items != null)
                    {
                        foreach (Slug slug in slup.Items)
                        {
                            DynamicEntity e;
                            if (entities.TryGetValue(slug.Entity, out e))
                            {
                                string attName = slug.Attribute.Split('/')[0]; // from slug.Attribute="jobtitle/HR"
                                int propIdx = e.Repository.Properties.IndexOf(attName);
                                if (propIdx >= 0)
                                {
                                    object v = e.GetPropertyValue(propIdx, true);
                                    if ((v != null) && !string.Empty.Equals(v))
                                    {
                                        s = v.ToString();
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    sb.Append(s);
                }
                else
                    sb.Append(part);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Handles the attachments item. A text click on a value opens the attachment, or a picker
        /// when there are several. Any other click offers ways to add a new attachment.
        /// </summary>
        private class AttachmentItemHandler : IDetailViewItemDelegate
        {
            private EmailForm m_form;
            public AttachmentItemHandler(EmailForm form) { m_form = form; }

            public void OnClick(object value, bool textClick)
            {
                if (textClick && value != null)
                {
                    //if not new email and value is reference, open attachment
                    IReference att = value as IReference;
                    if (att == null)
                    {
                        var attlist = value as DynamicEntityCollection;
                        if (attlist != null && attlist.Count > 0)
                        {
                            if (attlist.Count > 1)
                            {
                                string[] names = attlist.Cast<object>().Select(z => GetAttachmentName(z)).ToArray();
                                this.m_form.Form.MessageBox(x => m_form.ShowAttachmentForm(attlist[x]), Localization.Get("Attachments"), false, Localization.Get("Cmd.Cancel"), names);
                                return;
                            }
                            else
                                att = attlist[0];
                        }
                    }

                    if (att != null)
                    {
                        m_form.ShowAttachmentForm(att);
                        return;
                    }
                }

                var actions = Platform.Instance.QueryDocumentActions;
                var acts = new List<DocumentAction>();
                // Each set bit of the platform's flags becomes one action. For example, flags
                // 0b101 give actions 1 and 4.
                for (int i = 0; i < 32; i++)
                {
                    int fl = (1 << i);
                    if (((int)actions & fl) != 0)
                        acts.Add((DocumentAction)fl);
                }
                if (m_form.CanInsertTemplate())
                    acts.Add(DocumentAction.Template);

                if (acts.Count > 0)
                {
                    // SelectFile is offered only next to other actions. With none, the handler
                    // goes straight to a plain new attachment form.
                    acts.Add(DocumentAction.SelectFile);
                    string[] fmt = acts.Select(a => Localization.Get("Cmd", (a == DocumentAction.Template) ? CmdInsertTemplate : a.ToString())).ToArray();
                    m_form.Form.MessageBox(x => this.ShowNewAttachmentDialog(acts[x]), Localization.FormatParameters(@"Cmd.FmtNew", "activitymimeattachment"), false, Localization.Get("Cmd.Cancel"), fmt);
                }
                else
                    this.ShowNewAttachmentDialog(DocumentAction.None);
            }

            private void ShowNewAttachmentDialog(DocumentAction action)
            {
                if (action == DocumentAction.Template)
                {
                    m_form.InsertTemplate();
                    return;
                }
                var atts = m_form.Entity.Attachments;
                if (atts != null)
                {
                    if (action == DocumentAction.Scan || action == DocumentAction.SelectPhoto || action == DocumentAction.RecordVideo || action == DocumentAction.RecordAudio || action == DocumentAction.EditImage || action == DocumentAction.EditImage || action == DocumentAction.Localize || action == DocumentAction.Download || action == DocumentAction.VideoEditor)
                    {
                        // Capture actions share one document service, created on first use and
                        // reused. Its multiple-file setting is fixed by the action that created
                        // it.
                        if (m_form.m_docService == null)
                        {
                            m_form.m_docService = Platform.GetService<IDocumentService>();
                            if (m_form.m_docService != null)
                            {
                                m_form.m_docService.AllowMultipleFiles = action == DocumentAction.Scan || action == DocumentAction.SelectPhoto || action == DocumentAction.EditImage || action == DocumentAction.Download || action == DocumentAction.VideoEditor;
                                m_form.m_docService.Form = m_form.Form;
                                m_form.m_docService.DocumentReady += m_form.OnDocumentReady;
                            }
                        }
                        if (m_form.m_docService != null)
                        {
                            m_form.m_docService.ExecuteAction(action);
                            return;
                        }
                    }

                    // Other actions open a new attachment record linked to the email, passing the
                    // action as its command.
                    var att = atts.CreateNew();
                    att["objectid"] = m_form.Entity;
                    var props = new Dictionary<string, object>();
                    props["Command"] = action;
                    FormManager.Instance.ShowEditDialog(att, null, props);
                }
            }

            /// <summary>
            /// An empty value shows the attach prompt when editable, and the text of the
            /// no-attachments key otherwise. A list shows its file names separated by commas.
            /// </summary>
            public string FormatValue(object value)
            {
                var atts = value as DynamicEntityCollection;
                if (value == null || (atts != null && atts.Count == 0))
                    return Localization.Get(m_form.CanEdit() ? @"Cmd.Attach" : @"Cmd.DontIncludeAttachments");

                if (atts != null)
                {
                    StringBuilder names = new StringBuilder();
                    foreach (DynamicEntity att in atts)
                    {
                        if (names.Length > 0)
                            names.Append(@", ");
                        names.Append(GetAttachmentName(att));
                    }
                    return names.ToString();
                }

                return GetAttachmentName(value);
            }

            private static string GetAttachmentName(object attachment)
            {
                string fileName = null;
                DynamicEntity e = attachment as DynamicEntity;
                if (e != null)
                    fileName = e.TryGetValue<string>("filename");
                // A missing or empty filename shows as "File".
                if (string.IsNullOrEmpty(fileName))
                    fileName = @"File";
                return fileName;
            }
        }

        private class AttachmentDownloadRequest
        {
            public DynamicEntity Attachment { get; set; }
            /// <summary>
            /// Receives the attachment and the downloader's error message, which is null on
            /// success.
            /// </summary>
            public Action<DynamicEntity, string> Completed { get; set; }
        }
    }
}
