/*
 * Shows and edits an attachment held on a dynamic entity through a document view, and writes it
 * back either as base64 text in a body property or as a file in the blob store. Load picks the
 * content source (blob store, database body, or neither, with a download placeholder) and then
 * hooks the view's ContentChanged event, which keeps the empty and dirty flags and the command
 * list current. UpdateDocumentCommand builds DocumentCommands from the view's actions filtered by
 * CommandsMask and raises CommandsChanged; ExecuteCommand sends chosen commands through
 * ExecuteAction. Downloads run on a background thread in AttachmentDownloader, which calls back on
 * the UI thread, and the controller then reloads. Edits reach the entity only through Save or
 * SaveAsync, while the static SaveDocumentBody stores a file or stream without a view.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data;
using Renvaren.UI;
using System.Threading;
using MobileCrm.Data.Integration;
using Renvaren.Data;
using MobileCrm.Data.Synchronization;
using System.Text;
using MobileCrm.Data.Logging.Usage;

namespace MobileCrm.UI.Controllers
{
	/// <summary>
	/// Works on one entity at a time through Entity, which must be set before Load, Save or any
	/// Entity_ property is used, since those dereference it directly.
	/// </summary>
	public class DocumentController
	{
		private IJavascriptBridge m_bridge;
		/// <summary>
		/// Each element is a {width, height} pair; while this is null the default presets are used.
		/// </summary>
		private IEnumerable<int[]> _imageResizeSizes;
        private Renvaren.UI.IDocumentView m_documentView;
        /// <summary>
        /// Non-null only while a download is pending; IsDownloadInProgress reports exactly this.
        /// </summary>
        private AttachmentDownloader m_downloader;
        /// <summary>
        /// Set by Load when the loaded content had an image MIME type; NotifyImageCache reads it.
        /// </summary>
        private bool m_wasImageLoaded;
		private string m_bodyProperty;
        private string m_fileNameProperty = "filename";
		private string m_fileSizeProperty = "filesize";
		private string m_mimeTypeProperty = "mimetype";
		/// <summary>
		/// True while the attachment exists only remotely; it reduces the command list to Download
		/// and shows the placeholder page.
		/// </summary>
		private bool m_canDownload;
        /// <summary>
        /// Snapshot of the view's IsEmpty, refreshed by Load and on each content change; when true,
        /// Save clears the attachment fields instead of writing content.
        /// </summary>
        private bool m_isAttachmentEmpty;
        /// <summary>
        /// Set on any content change and read by Save; this class only clears it through the
        /// IsAttachmentDirty setter.
        /// </summary>
        private bool m_isAttachmentDirty;

		public DocumentController(string bodyProperty, string fileNameProperty, string fileSizeProperty, string mimeTypeProperty, Renvaren.UI.IDocumentView documentView)
		{
			m_bodyProperty = bodyProperty;
            m_fileNameProperty = fileNameProperty;
			m_fileSizeProperty = fileSizeProperty;
			m_mimeTypeProperty = mimeTypeProperty;
			m_documentView = documentView;
            // All bits set, so no action is filtered out until a caller narrows the mask.
            CommandsMask = (DocumentAction)int.MaxValue;
		}

		public DynamicEntity Entity { get; set; }
        private string Entity_DocumentBody
        {
            // The property names come from the constructor, so the same controller serves entities
            // whose attachment columns have different names.
            get { return Entity.TryGetValue<string>(m_bodyProperty); }
            set { Entity.TrySetValue(m_bodyProperty, value); }
        }
        public string Entity_FileName
        {
            get { return Entity.TryGetValue<string>(m_fileNameProperty); }
            private set { Entity.TrySetValue(m_fileNameProperty, value); }
        }
		private int Entity_FileSize
		{
			// A missing size reads as 1, which counts as positive in Load's download check.
			get { return Entity.TryGetValue<int?>(m_fileSizeProperty) ?? 1; }
			set { Entity.TrySetValue(m_fileSizeProperty, value); }
		}
		private string Entity_MimeType
		{
			get { return Entity.TryGetValue<string>(m_mimeTypeProperty); }
			set { Entity.TrySetValue(m_mimeTypeProperty, value); }
		}

        public bool UseBlobStoreOnly { get; set; }
        private bool CanUseBlobStore()
        {
            // The blob store is used when it is forced or when the entity is not online.
            return UseBlobStoreOnly || !Entity.IsOnline;
        }

		public void Load()
		{
			// Detached so that loading content below does not reach DocumentView_ContentChanged
			// and mark the attachment dirty.
			m_documentView.ContentChanged -= DocumentView_ContentChanged;
			m_wasImageLoaded = false;

            Configuration config = Configuration.Instance;
            bool blobStoreDoc = CanUseBlobStore() && BlobStore.Exists(config, Entity.EntityName, Entity.Id);
            // The marker value is what Save writes when the bytes went to the blob store, so
            // comparing against it keeps the marker from being base64-decoded as content.
            bool dbBody = !UseBlobStoreOnly && !string.IsNullOrEmpty(Entity_DocumentBody) && Entity_DocumentBody != "UkVTQ082NA==";

            bool forceDisplayAsImage = false;

            if (!dbBody && !blobStoreDoc)
			{
				// Download is offered only for saved entities that may use the blob store and have
				// a file name and a positive size; a new entity always gets false here.
				m_canDownload = !Entity.IsNew && CanUseBlobStore() && !string.IsNullOrEmpty(Entity_FileName) && Entity_FileSize > 0;
				if (m_canDownload)
				{
					string html = "<html><center>Attachment is present, but not downloaded.</center></html>";
					LoadHtml(html);
				}
				else
				{
					// Clear goes through ExecuteAction, so it reaches the view; if the attachment
					// cannot be edited, the view is then locked below.
					this.ExecuteAction(DocumentAction.Clear);
					if (!this.IsAttachmentEditable)
					{
						forceDisplayAsImage = true;
					}
				}
			}
			else
			{
                m_canDownload = false;
				try
				{
					string mimeType = MimeTypeResolver.TryGetMimeType(Entity_FileName, Entity_MimeType);
					// When both sources exist, the blob store wins over the database body.
					if (blobStoreDoc)
					{
						using (Stream s = BlobStore.OpenRead(config, Entity.EntityName, Entity.Id))
							m_documentView.Load(Entity_FileName, mimeType, s);
					}
					else if (!UseBlobStoreOnly)
					{
						byte[] bytes = Convert.FromBase64String(Entity_DocumentBody);
						using (MemoryStream ms = new MemoryStream(bytes))
							m_documentView.Load(Entity_FileName, mimeType, ms);
					}
					// SVG content is treated as display-only, so the view is made read-only below.
					forceDisplayAsImage = (mimeType == "image/svg+xml") || String.Equals(mimeType, "SVG", StringComparison.OrdinalIgnoreCase);
					m_wasImageLoaded = MimeTypeResolver.IsImageMimeType(mimeType);
				}
				catch (Exception ex)
				{
					this.Form.SayText(ex.Message);
				}


			}

			if (forceDisplayAsImage)
			{
				m_documentView.IsReadOnly = true;
			}
            else
		        m_documentView.IsReadOnly = false;

		    m_isAttachmentEmpty = m_documentView.IsEmpty;
            UpdateDocumentCommand();
            // Re-attached only after Load's own view changes, so later edits set the dirty flag.
            m_documentView.ContentChanged += DocumentView_ContentChanged;
			// May replace the view's content with the empty-attachment page.
			UpdateEmptyView();

			object visible;
			this.Entity.TryGetValue("isdocument", out visible);
            // Convert.ToBoolean(null) returns false, so a missing isdocument value hides the view.
            m_documentView.IsVisible = Convert.ToBoolean(visible);

            // A visible but empty view is locked read-only.
            if (m_documentView.IsVisible && m_isAttachmentEmpty)
                m_documentView.IsReadOnly = true;

		}
		public bool ShowActionsInEmptyView { get; set; }
		private void UpdateEmptyView()
		{
			// Because && binds tighter than ||, this reads: a pending download, or an empty saved
			// attachment where actions are wanted in the empty view or ink capture is not
			// available.
			if (m_canDownload || m_isAttachmentEmpty && !Entity.IsNew && (ShowActionsInEmptyView || !CanCaptureInk()))
			{
				m_documentView.ContentChanged -= DocumentView_ContentChanged;
				// A new bridge is made each time; the page calls back through getCommands and
				// execCommand.
				m_bridge = m_documentView.CreateJavascriptBridge();
				m_bridge.RegisterCallback("getCommands", EmptyAttachmentHtml_GetCommands);
				m_bridge.RegisterCallback("execCommand", EmptyAttachmentHtml_ExecCommand);
				string url = m_bridge.MakeContentUrl("www/EmptyAttachment.html");
				// Loading the page would look like an edit, so the change handler is detached
				// around it.
				m_documentView.Load(url, "text/html", null);
				m_documentView.ContentChanged += DocumentView_ContentChanged;
			}
		}
		private bool CanCaptureInk()
		{
			// True only when CaptureInk passes the mask and the first CaptureInk entry in the
			// command list is enabled.
			if (((CommandsMask & DocumentAction.CaptureInk) != 0) && (this.DocumentCommands != null))
			{
				foreach (FormCommand command in this.DocumentCommands)
				{
					if (command.Param == (int)DocumentAction.CaptureInk)
						return command.IsEnabled;
				}
			}
			return false;
		}
		private void EmptyAttachmentHtml_GetCommands(string data, Action<string> successCallback, Action<string> failureCallback)
		{
			// Only enabled commands are sent, each with its label and its numeric action value as
			// a string id, which the page returns to execCommand.
			List<Dictionary<string, string>> commands = (from a in this.DocumentCommands where a.IsEnabled select new Dictionary<string, string> { { "label", a.Label }, { "id", a.Param.ToString() } }).ToList();

			Dictionary<string, object> res = new Dictionary<string, object>() { { "commands", commands } };
			// The canDownload key is present only when true.
			if (m_canDownload)
				res["canDownload"] = true;

			string json = Json.Stringify(res);

			successCallback(json);
		}
		private void EmptyAttachmentHtml_ExecCommand(string data, Action<string> successCallback, Action<string> failureCallback)
		{
			// The page is answered before the command runs; data that does not parse as an integer
			// is ignored.
			successCallback("null");
			int command;
			if (NumberParser.IntTryParse(data, out command))
				ExecuteAction((DocumentAction)command);
		}

		private void LoadHtml(string html)
		{
			using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(html)))
				m_documentView.Load(null, "text/html", ms);
		}

		private void DocumentView_ContentChanged(object sender, EventArgs e)
		{
            m_isAttachmentEmpty = m_documentView.IsEmpty;
			UpdateDocumentCommand();
            // Any change to the view's content counts as an edit to be saved.
            m_isAttachmentDirty = true;
		}

        public bool IsEditable { get; set; }
        public bool IsAttachmentEditable
        {
            get
            {
                // Needs IsEditable; with no body property the attachment is editable, otherwise
                // the body property's metadata must grant Create for new entities or Update for
                // existing ones, and missing metadata gives false.
                if (IsEditable)
                {
                    if (string.IsNullOrEmpty(m_bodyProperty))
                        return true;     //file meta

                    var prop = Entity.Meta[m_bodyProperty];
                    if (prop != null)
                    {
                        var perm = Entity.IsNew ? PropertyPermission.Create : PropertyPermission.Update;
                        if ((prop.Permission & perm) != 0)
                            return true;
                    }
                }
                return false;
            }
        }
        public bool IsAttachmentDirty
        {
            get { return m_isAttachmentDirty; }
            set { m_isAttachmentDirty = value; }
        }
        public bool IsAttachmentEmpty
        {
            get { return m_isAttachmentEmpty; }
            set { m_isAttachmentEmpty = value; }
        }
        public void SafeUpdateDocumentCommand()
        {
            // When the stored flag says empty but the view now has content, the view is unlocked
            // with the handler detached, so any change event from the unlock does not mark the
            // attachment dirty.
            if (m_isAttachmentEmpty && !m_documentView.IsEmpty)
            {
                m_documentView.ContentChanged -= DocumentView_ContentChanged;
                m_documentView.ExecuteAction(DocumentAction.UnlockDocument);
                m_documentView.ContentChanged += DocumentView_ContentChanged;
            }
            UpdateDocumentCommand();
            UpdateEmptyView();

            // A non-editable attachment is always locked; an editable one is unlocked only when
            // empty, and otherwise keeps its current state.
            if (!IsAttachmentEditable)
                m_documentView.IsReadOnly = true;
            else if (m_documentView.IsEmpty)
                m_documentView.IsReadOnly = false;
        }
        public void UpdateDocumentCommand()
        {
            List<FormCommand> list = new List<FormCommand>();

            // While a download is pending, Download is the only command.
            if (m_canDownload)
            {
                list.Add(CreateDocCommand(DocumentAction.Download));
            }
            else
            {
                DocumentAction actions = m_documentView.QueryActions();
                actions &= CommandsMask;
                // Import is added for non-empty .vcf documents when ImportClicked has a handler,
                // even if the mask does not include Import, since it is added after masking.
                if (!m_isAttachmentEmpty && ImportClicked != null
                    && !string.IsNullOrEmpty(m_documentView.FileName)
                    && m_documentView.FileName.EndsWith(".vcf", StringComparison.OrdinalIgnoreCase))
                    actions |= DocumentAction.Import;
                // Resize is dropped when no preset is smaller than the image in either dimension;
                // with the defaults, a 600x400 image loses it because 640 and 480 are both larger,
                // while an image width of 0 keeps it.
                if ((actions & DocumentAction.ResizeImage) != 0)
                {
                    DocumentInfo info = m_documentView.DocumentInfo;
                    if (info.ImageWidth > 0 && !ImageResizeSizes.Any(res => res[0] < info.ImageWidth || res[1] < info.ImageHeight))
                        actions &= ~DocumentAction.ResizeImage;
                }
                if ((CommandsMask & DocumentAction.Email) != 0)  //Email command is always added because the attachment doesn't get saved until after the email client is closed
                    actions |= DocumentAction.Email;

                UpdateDocumentCommand(list, actions, m_isAttachmentEmpty, IsAttachmentEditable);
            }

            list.RemoveAll(c => c == null);
            this.DocumentCommands = list;
            if (CommandsChanged != null)
                CommandsChanged(this, EventArgs.Empty);
        }
		/// <summary>
		/// Walks the action bits in ascending order, so commands appear in bit order; a bit is
		/// added when it is in actions, allowed for read-only use unless editable, neither
		/// NotCompatible nor Obsolete, and, for Email, the attachment is non-empty and email
		/// attachments are possible.
		/// </summary>
		public static void UpdateDocumentCommand(List<FormCommand> commands, DocumentAction actions, bool isEmpty, bool isEditable)
		{
			if (actions != DocumentAction.None)
			{
				// Covers bits 0 to 30, leaving out the sign bit of int.
				for (int i = 0; i < 31; ++i)
				{
					DocumentAction a = (DocumentAction)(1 << i);
					if (isEditable || (a & DocumentAction.ReadOnlyMask) != 0)
					{
						if ((a & DocumentAction.NotCompatible) == 0 && (a & DocumentAction.Obsolete) == 0)
						{
							if (a != DocumentAction.Email || (!isEmpty && Communication.CanEmailAttachment))
							{
								if ((actions & a) != 0)
									commands.Add(CreateDocCommand(a));
							}
						}
					}
				}
			}
		}
        public List<FormCommand> DocumentCommands { get; private set; }
        public event EventHandler CommandsChanged;
		public DocumentAction CommandsMask { get; set; }
		public static FormCommand CreateDocCommand(DocumentAction action)
		{
			// The "DocAction." prefix is what IsDocCommand recognizes, and Param carries the
			// action value back to ExecuteCommand.
			return new FormCommand { Name = "DocAction." + action.ToString(), Label = Localization.Get("Cmd", action.ToString()), Param = (int)action };
		}
		public static bool IsDocCommand(FormCommand command)
		{
			return command.Name.StartsWith("DocAction");
		}
        public IEnumerable<int[]> ImageResizeSizes
        {
            // Falls back to the default presets while nothing was set.
            get { return _imageResizeSizes ?? s_defaultImageResizeSizes; }
            set { _imageResizeSizes = value; }
        }
        private static IEnumerable<int[]> s_defaultImageResizeSizes
        {
            get
            {
                // A new array is built on each read, so changes a caller makes to the returned
                // arrays do not carry over.
                return new int[][]
	            {
                    new [] { 640, 480 },
                    new [] { 1024, 768 },
                    new [] { 1600, 1200 },
                    new [] { 2048, 1536 },
                    new [] { 2592, 1936 }
	            };
            }
        }
		/// <summary>
		/// Handles Download, ResizeImage, Import and Email itself and passes every other action to
		/// the view.
		/// </summary>
		private void ExecuteAction(DocumentAction action)
		{
            int logFeatureActions = 51;
			// Usage is logged only for actions whose bits overlap this fixed mask, with null for a
			// missing entity or form.
			if (((int)action & logFeatureActions) != 0)
			{
				UsageLogger.LogFeature(action.ToString(), Entity != null ? Entity.EntityName : null, Form != null ? Form.Caption : null);
			}

			if (action == DocumentAction.Download)
			{
                DonwloadBody();
			}
			else if (action == DocumentAction.ResizeImage)
			{
				DocumentInfo info = m_documentView.DocumentInfo;
				// Offers only presets smaller than the image in at least one dimension, and the
				// message box callback receives an index into opts; for a 1200x900 image that is
				// 640x480 and 1024x768.
				int[][] opts = ImageResizeSizes.Where(res => res[0] < info.ImageWidth || res[1] < info.ImageHeight).ToArray();
                Form.MessageBox(i =>
				{
					int[] a = opts[i];
					try
					{
						// A failed resize is reported to the user and not rethrown.
						m_documentView.ResizeImage(a[0], a[1]);
					}
					catch (Exception ex)
					{
						Form.SayError(ex);
					}
				}, "Cmd.ResizeImage", "Cmd.Cancel", opts.Select(res => string.Format("{0} x {1}", res[0], res[1])).ToArray());
			}
			else if (action == DocumentAction.Import)
			{
				if (ImportClicked != null)
					ImportClicked(this, EventArgs.Empty);
			}
            else if (action == DocumentAction.Email)
            {
                // File might not be saved, so send it from its temp location
                if (IsAttachmentDirty)
                {
                    // A dirty but empty attachment sends nothing; otherwise the view writes its
                    // content to a temp file named after its file name, and that file is sent.
                    if (!m_isAttachmentEmpty)
                    {
                        string tempFile = Configuration.GetTempFilePath(m_documentView.FileName);
                        using (FileStream stream = File.Open(tempFile, FileMode.Create))
                        {
                            m_documentView.Save(stream);
                        }
                        Communication.SendEmailAttachments(new[] { tempFile });
                    }
                }
                else
                {
                    // An unchanged attachment is sent from the entity itself.
                    Communication.SendEmailAttachments(new[] { Entity });
                } 
            }
			else
			{
				m_documentView.ExecuteAction(action);
			}
			// Unlocking ends the download state, so Download drops out at the next command update.
			if (action == DocumentAction.UnlockDocument)
				m_canDownload = false;
		}
		public event EventHandler ImportClicked;
		/// <summary>
		/// Returns false for commands not made by CreateDocCommand, leaving them to the caller;
		/// unlocking a read-only view lifts read-only before dispatch.
		/// </summary>
		public bool ExecuteCommand(FormCommand command)
		{
            if (IsDocCommand(command))
            {
                DocumentAction action = (DocumentAction)command.Param;
                if (m_documentView.IsReadOnly && (action == DocumentAction.UnlockDocument))
                    m_documentView.IsReadOnly = false;

                ExecuteAction(action);
                // The empty view is refreshed after an unlock or whenever actions are not kept in
                // the empty view.
                if ((action == DocumentAction.UnlockDocument) || !ShowActionsInEmptyView)
					UpdateEmptyView();
                return true;
            }
            return false;
		}

		private IForm Form { get { return m_documentView.Form; } }

		private void DonwloadBody()
		{
			IForm form = this.Form;
			// The wait indicator is handed to the downloader, which releases it when disposed.
			m_downloader = new AttachmentDownloader(form, Entity, DownloadBodyCompleted, form.ShowLocalizedWait("Msg.Loading"));
			m_downloader.Execute();
		}
		private void DownloadBodyCompleted(object param)
		{
			AttachmentDownloader downloader = (AttachmentDownloader)param;
			// Cleared first so IsDownloadInProgress turns false; a downloader already disposed by
			// Clear has its result ignored.
			m_downloader = null;
			if (downloader != null && !downloader.IsDisposed)
			{
				if (!string.IsNullOrEmpty(downloader.ErrorMessage))
				{
					Form.SayText(downloader.ErrorMessage);
				}
				else
				{
                    // With the database blob store, the downloaded body is read back from the
                    // entity's table, and the entity is marked not dirty because the value came
                    // from the database rather than an edit.
                    if (!UseBlobStoreOnly && Configuration.Instance.Settings.UseDatabaseBlobStore)
                    {
                        string sqlcmd = "SELECT [" + m_bodyProperty + "] FROM [" + Entity.EntityName + "] WHERE [" + Entity.Meta.PrimaryKeyName + "]=?";
                        string bytes = (string)Database.Instance.ExecuteScalar(sqlcmd, Entity.Id);
                        Entity_DocumentBody = bytes;
                        Entity.IsDirty = false;
                    }
					string mimeType = downloader.MimeType;
					if (!string.IsNullOrEmpty(mimeType))
						Entity_MimeType = mimeType;
					// Load then finds the downloaded content and shows it, and the image caches
					// are refreshed.
					m_canDownload = false;
					Load();
					NotifyImageCache();
				}
				// Disposing also releases the wait indicator.
				downloader.Dispose();
			}
		}
        public bool IsDownloadInProgress 
        { 
            get { return m_downloader != null; } 
        }

		public void Clear()
		{
			// Disposing a pending downloader stops its callback, because ThreadExecute checks
			// IsDisposed; a new Entity must be set before Load is used again.
			Entity = null; ParentEntity = null;
			if (m_downloader != null)
			{
				m_downloader.Dispose();
				m_downloader = null;
			}
			m_documentView.ContentChanged -= DocumentView_ContentChanged;
			m_documentView.ExecuteAction(DocumentAction.UnlockDocument);
		}
        public void SaveAsync(Action<string> continueWith)
        {
            // When the view is not async, or FlushChangesAsync returns true, Save runs right away
            // below; otherwise the delegate runs Save after the flush, and a flush error skips
            // Save. continueWith receives null on success, or an error message.
            IDocumentViewAsync asyncView = m_documentView as IDocumentViewAsync;
            if (asyncView == null || asyncView.FlushChangesAsync(new Action<string>(delegate(string ex)
            {
                if (string.IsNullOrEmpty(ex))
                {
                    try 
                    {
                        Save();
                    }
                    catch (Exception e) 
                    {
                        ex = e.Message;
                    }
                }
                continueWith(ex);
            })))
            {
                // There are no pending operations
                string ex = null;
                try 
                {
                    Save();
                }
                catch (Exception e)
                {
                    ex = e.Message;
                }
                continueWith(ex);
            }
        }
        /// <summary>
        /// While null, the configuration's SaveSignatureAsImage setting applies.
        /// </summary>
        public bool? SaveSignatureAsImage { get; set; }
		public bool Save()
		{
            bool wasUpdated = false;
            // Returns true only when there was something dirty to write; an empty attachment
            // clears every attachment field and deletes any blob file.
            if (m_isAttachmentDirty)
            {
                Configuration config = Configuration.Instance;
                if (m_isAttachmentEmpty)
                {
                    Entity_FileSize = 0;
                    Entity_FileName = null;
                    Entity_MimeType = null;
                    Entity_DocumentBody = null;
                    Entity.TrySetValue("isdocument", false);
                    BlobStore.Delete(config, Entity.EntityName, Entity.Id);
                }
                else
                {
                    m_documentView.SaveSignatureAsImage = SaveSignatureAsImage ?? config.Settings.SaveSignatureAsImage;

                    // Same routing rule as the static SaveDocumentBody: blob store when forced, or
                    // when the database blob store is off and the entity is not online.
                    bool saveInBlobStore = UseBlobStoreOnly || (!config.Settings.UseDatabaseBlobStore && !Entity.IsOnline);
                    if (saveInBlobStore)
                    {
                        using (Stream stream = BlobStore.OpenCreate(config, Entity.EntityName, Entity.Id))
                        {
                            m_documentView.Save(stream);
                            Entity_FileSize = (int)stream.Length;
                            Entity_DocumentBody = "AAAA";
                            // The marker tells Load and GetDatabaseBytes that the content lives in
                            // the blob store.
                            Entity_DocumentBody = "UkVTQ082NA==";
                        }
                    }
                    else
                    {
                        using (MemoryStream stream = new MemoryStream())
                        {
                            m_documentView.Save(stream);
                            byte[] bytes = stream.ToArray();
                            Entity_FileSize = bytes.Length;
                            Entity_DocumentBody = Convert.ToBase64String(bytes);
                        }
                    }
                    Entity_FileName = m_documentView.FileName;
                    // The MIME type is derived again from the view's file name, with an empty
                    // fallback.
                    Entity_MimeType = MimeTypeResolver.TryGetMimeType(m_documentView.FileName, string.Empty);
                    Entity.TrySetValue("isdocument", true);

                    int maxFileSize = config.Settings.MaxUploadAttachmentSize;
                    int fileSize = Entity_FileSize;
                    // Checked after writing: the blob file is deleted if it was used, the entity
                    // fields keep their new values, and sizes are shown with 1000 bytes per KB, so
                    // 2,500,000 bytes reads as 2500KB.
                    if (fileSize > maxFileSize)
                    {
                        if (saveInBlobStore)
                            BlobStore.Delete(config, Entity.EntityName, Entity.Id);
                        throw new InvalidOperationException(string.Format("The attachment is too large: {0}KB allowed: {1}KB", fileSize / 1000, maxFileSize / 1000));
                    }
                }
                wasUpdated = true;
            }
            return wasUpdated;
		}
        public void NotifyImageCache()
        {
            // Refreshes cached images for the parent and the entity only when there is a parent
            // and the content is, or was loaded as, an image.
            if (ParentEntity != null)
            {
                if (m_wasImageLoaded || MimeTypeResolver.IsImageMimeType(AttachmentMimeType))
                {
                    DataImageCache.OnEntityImageChanged(ParentEntity);
                    DataImageCache.OnEntityImageChanged(Entity);
                }
            }
        }

		public static void SaveDocumentBody(DynamicEntity entity, string filePath, bool useBlobStoreOnly, Relationship relationship)
        {
			// Only the file name, without its directory, is stored on the entity.
			string fileName = Path.GetFileName(filePath);

			using (FileStream fs = File.OpenRead(filePath))
			{
				SaveDocumentBody(entity, fs, fileName, useBlobStoreOnly, relationship);
			}
        }
        public static void SaveDocumentBody(DynamicEntity entity, Stream source, string fileName, bool useBlobStoreOnly, Relationship relationship)
		{
            string bodyProp = Metadata.BinaryContentProperty(entity.Meta);
			Configuration config = Configuration.Instance;
            // Same routing rule as Save; the blob path stores the marker and the database path
            // stores base64 text.
            if (useBlobStoreOnly || (!config.Settings.UseDatabaseBlobStore && !entity.IsOnline))
            {
				using (Stream stream = BlobStore.OpenCreate(config, entity.EntityName, entity.Id))
				{
					source.CopyTo(stream);
					entity.TrySetValue(bodyProp, "AAAA");
                    entity.TrySetValue(bodyProp, "UkVTQ082NA==");
                }
            }
            else
            {
				using (MemoryStream stream = new MemoryStream())
				{
					source.CopyTo(stream);
					byte[] bytes = stream.ToArray();
					entity.TrySetValue(bodyProp, Convert.ToBase64String(bytes));
				}
            }
			// The size is taken from source.Length after copying, so the stream must support
			// Length.
			entity.TrySetValue(Metadata.GetFileSizeProperty(entity.Meta), (int)source.Length);

			if (relationship != null && relationship.Target != null)
			{
				// Links the attachment to its parent and records the parent's entity name in
				// objecttypecode.
				IReference parentId = relationship.Target;
                entity.TrySetValue(relationship.SourceProperty, parentId);
                entity.TrySetValue("objecttypecode", parentId.EntityName);
			}
			entity.TrySetValue(Metadata.GetFileNameProperty(entity.Meta), fileName);
            string aspName = Metadata.GetAttachmentDisplayName(entity.Meta);
            // The display-name property is filled only when the metadata defines one.
            if (!string.IsNullOrEmpty(aspName))
                entity.TrySetValue(aspName, fileName);
            string mimeType = MimeTypeResolver.TryGetMimeType(fileName, null);
            entity.TrySetValue(Metadata.GetMimeTypeProperty(entity.Meta), mimeType);
			entity.TrySetValue("isdocument", true);
		}
		public static byte[] GetDatabaseBytes(object src)
		{
            // Returns null for a non-entity, a missing body property, an empty body, or the
            // blob-store marker; otherwise it returns the decoded bytes.
            DynamicEntity entity = src as DynamicEntity;
            if (entity != null)
            {
                string bodyProperty = Metadata.BinaryContentProperty(entity.Meta);
                if (!string.IsNullOrEmpty(bodyProperty))
                {
                    string base64 = entity.TryGetValue<object>(bodyProperty) as string;
                    if (!string.IsNullOrEmpty(base64) && base64 != "UkVTQ082NA==")
                        return Convert.FromBase64String(base64);
                }
            }
            return null;
		}
        public IReference ParentEntity { get; set; }
		public string AttachmentMimeType
		{
			get
			{
				// Null when the view has no file name.
				string fileName = m_documentView.FileName;
				if (!string.IsNullOrEmpty(fileName))
					return MimeTypeResolver.TryGetMimeType(fileName, m_documentView.MimeType);
				return null;
			}
		}

		private object GetFileExtension(string fileName)
		{
			int i = fileName.LastIndexOf('.');
			return fileName.Substring(i + 1, (fileName.Length - (i + 1)));     
		}

		private bool ExtensionLengthValid(string fileName)
		{
			int i = fileName.LastIndexOf('.');
			if (fileName.Substring(i + 1, (fileName.Length - (i + 1))).Length > 30)
				return false;

			return true;
		}
	}

	/// <summary>
	/// Single-use: Execute starts a new thread running ThreadExecute, which records any error in
	/// ErrorMessage and calls Completed on the UI thread with the downloader itself as the
	/// argument.
	/// </summary>
	public class AttachmentDownloader : Disposable
	{
		private IForm m_form;
		private IDisposable m_pleaseWait;
		private DynamicEntity m_entity;
		private Action<object> Completed;

		public AttachmentDownloader(IForm form, DynamicEntity entity, Action<object> completed, IDisposable pleaseWait)
		{
			m_form = form;
			m_entity = entity;
			m_pleaseWait = pleaseWait;
			this.Completed = completed;
		}

		public void Execute()
		{
			Thread thread = new Thread(ThreadExecute);
			thread.Start();
		}

		public string ErrorMessage { get; private set; }
		public string MimeType { get; private set; }
		public void ThreadExecute()
		{
            try
            {
                // SharePoint and other cloud sources are told apart by the source value, and a
                // missing value becomes 0.
                if (m_entity.EntityName == "renvaren_sharepointdoc")
                {
                    Guid siteId = (Guid)m_entity["renvaren_siteid"];
                    string path = (string)m_entity["renvaren_relativepath"];
                    string name = (string)m_entity["renvaren_name"];
                    CloudStorageSource cloudStorage = (CloudStorageSource)(m_entity.TryGetValue<int?>("renvaren_source") ?? 0);
                    if (cloudStorage == CloudStorageSource.SharePoint)
                    {
                        MobileCrm.Data.SharePoint.DocumentSync.DownloadFile(Database.Instance, Configuration.Instance, m_entity.Id, siteId, path);
                    }
                    else
                    {
                        FileSynchronizationEngine.DownloadFile(Database.Instance, Configuration.Instance, cloudStorage, m_entity.Id, name, path);
                    }
                }
                else if (EmailService.IsAttachmentOnMailServerOnly(m_entity))
                {
                    // A mail-server attachment is written into the blob store, and nothing is
                    // written when no data comes back.
                    byte[] data = EmailService.DownloadAttachment(m_entity);
                    if (data != null)
                    {
                        using (Stream stream = BlobStore.OpenCreate(Configuration.Instance, m_entity.EntityName, m_entity.Id))
                        {
                            stream.Write(data, 0, data.Length);
                        }
                    }
                }
                else
                {
                    AttachmentManager.Download(m_entity.Meta, m_entity.Id, Database.Instance, Configuration.Instance);
                }
            }
            catch (Exception error) 
            {
                this.ErrorMessage = error.Message;
            }
			// A downloader disposed in the meantime makes no callback.
			if (!this.IsDisposed && m_form != null && Completed != null)
				m_form.InvokeOnUIThread(Completed, this);
		}

		protected override void Dispose(bool disposing)
		{
			// Disposing closes the wait indicator once and clears it.
			if (disposing && m_pleaseWait != null)
			{
				m_pleaseWait.Dispose();
				m_pleaseWait = null;
			}
			base.Dispose(disposing);
		}
	}
}
