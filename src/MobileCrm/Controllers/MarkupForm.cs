/*
 * Edits an annotation image in a markup view placed in a one-cell grid. On load it clears the view
 * and then, if the attachment exceeds the maximum size and isn't stored locally, shows a read-only
 * HTML page instead. That page offers a Download command through a JavaScript bridge. The download
 * reloads the entity and reruns InitializeForm, which then loads the stored file. Saving writes
 * the drawing either as base64 into documentbody or into the blob store with a marker body. It
 * also sets size, file name and extension-based mime type before saving the entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using MobileCrm.Data;
using MobileCrm.Model;
using MobileCrm.Util;
using Renvaren.UI;
using MobileCrm.UI;
using Renvaren;
using MobileCrm.UI.Controllers;
using Renvaren.Data;

namespace MobileCrm.Controllers
{
    public class MarkupForm : DynamicEntityForm<annotation>
    {
        /// <summary>
        /// Sent to the HTML page as the Download command's id and echoed back through execCommand.
        /// </summary>
        private const int DownloadBodyCommandId = 65536;

        private IGridView _gridView;
        private IMarkupView _markupView;
        /// <summary>
        /// Starts as a no-op, is replaced by Show, and is nulled on close so it runs at most once.
        /// </summary>
        private Action<bool> _closeCallback = response => { };
        IJavascriptBridge m_bridge;

        protected override void Initialize()
        {
            base.Initialize();
            InitializeViews();
        }

        protected override void Load(Dictionary<string, object> options)
        {
            base.Load(options);
            if (IsFlexiForm)
            {
                Form.Maximize();
            }
            Form.Caption = "Image Markup";
            InitializeForm();
        }

        protected override void OnFormClosed(object sender, EventArgs args)
        {
            // The callback is taken and cleared before the base close runs, so a repeated close
            // does not invoke it again.
            var closeCallback = _closeCallback;
            _closeCallback = null;
            base.OnFormClosed(sender, args);
            if (closeCallback != null)
                closeCallback(true);
        }

        protected override void ExecuteSaveCommand()
        {
            // Without drawn content and a file name nothing is written, and only the base save
            // runs.
            if (!_markupView.IsEmpty && !string.IsNullOrEmpty(_markupView.FileName))
            {
                Configuration config = Configuration.Instance;

				if (config.Settings.UseDatabaseBlobStore)
				{
                    if (!_markupView.IsEmpty)
                    {
                        using (MemoryStream ms = new MemoryStream())
                        {
                            _markupView.Save(ms);
                            byte[] data = ms.ToArray();
                            // filesize is the byte count of the saved image, before base64
                            // encoding.
                            Entity.filesize = data.Length;
                            Entity.documentbody = Convert.ToBase64String(data);
                            Entity.filename = _markupView.FileName;
                            // The mime type is the text after the last dot, for example
                            // "photo.jpg" gives "jpg"; with no dot extPos is -1, so the whole file
                            // name is used.
                            int extPos = _markupView.FileName.LastIndexOf('.');
                            Entity.mimetype = _markupView.FileName.Substring(extPos + 1, _markupView.FileName.Length - (extPos + 1));
                            Entity.modifieddate = DateTime.Now;
                            // An oversized file only produces a spoken warning; the save still
                            // goes ahead.
                            if (Entity.filesize > config.Settings.MaxUploadAttachmentSize)
							{
								Form.SayText(Localization.Get("Alert.FileSizeTooLarge"));
                            }
                        }
                    }
                }
                else
                {
                    // The image goes to the blob store file, and its length is read before the
                    // stream is disposed.
                    Stream fs = MobileCrm.Data.BlobStore.OpenCreate(config, Entity.EntityName, Entity.id);
                    _markupView.Save(fs);
                    Entity.filesize = Convert.ToInt32(fs.Length);
                    fs.Dispose();
                    Entity.filename = _markupView.FileName;
                    Entity.documentbody = "AAAA";
                    // MUST save some data into the documentbody since Entity.Save method can not saves entities without documentbody.
                    Entity.documentbody = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("RENVAREN64"));
                    int extPos = _markupView.FileName.LastIndexOf('.');
                    Entity.mimetype = _markupView.FileName.Substring(extPos + 1, _markupView.FileName.Length - (extPos + 1));
                    if (Entity.filesize > config.Settings.MaxUploadAttachmentSize)
                    {
						Form.SayText(Localization.Get("Alert.FileSizeTooLarge"));
					}
                }
                // The entity is saved here, before the base save command runs.
                Entity.Save();
            }
            base.ExecuteSaveCommand();
        }

        protected override TextReader OpenConfiguration()
		{
			// The customization directory is cleared only while the base reads the form
			// configuration, so the default layout is used, and then it is restored.
			var oldDirectory = Configuration.Instance.CustomizationDirectory;
			Configuration.Instance.CustomizationDirectory = null;
			var reader = base.OpenConfiguration();
			Configuration.Instance.CustomizationDirectory = oldDirectory;
			return reader;
		}

        private void InitializeViews()
        {
            // Both views are created against documentbody, and the grid's single cell holds the
            // markup view.
            _markupView = (IMarkupView)Form.CreateView(typeof(IMarkupView), "documentbody", "Attachment");
            _gridView = (IGridView)Form.CreateView(typeof(IGridView), "documentbody", "Attachment");
            _gridView.Columns = 1;
            _gridView.Rows = 1;
            _gridView.InsertView(0, 0, 1, 1, _markupView);
            if (!IsFlexiForm)
            {
                Form.InsertView(1, _gridView);
            }
            else
            {
                var layout = new FlexiViewLayout(_gridView, true);
                AddViewToForm(_gridView, layout);
                SetPanelMode(0); // no tasks panel
            }
        }

        private void InitializeForm()
        {
            // Clear MarkupView first
            _markupView.ExecuteAction(DocumentAction.Clear);
            Configuration config = Configuration.Instance;

            // A file size of 0 skips this check. For example, with a limit of 1,000,000 and a size
            // of 2,000,000, the placeholder page is shown unless a local blob exists.
            if (Entity.filesize > 0 && Entity.filesize > config.Settings.MaxAttachmentSize)
			{
				if ( !MobileCrm.Data.BlobStore.Exists(config, Entity.EntityName, Entity.Id))
				{
                    _markupView.IsReadOnly = true;
                    //just hide the first webview title
                    _markupView.InkTitle = string.Empty;

					m_bridge = _markupView.CreateJavascriptBridge();
                    m_bridge.RegisterCallback("getCommands", EmptyAttachmentHtml_GetCommands);
                    m_bridge.RegisterCallback("execCommand", EmptyAttachmentHtml_ExecCommand);
                    // The page is served from app content, and its getCommands and execCommand
                    // calls reach the two callbacks just registered.
                    string baseUri = m_bridge.MakeContentUrl("www/EmptyAttachment.html");
                    _markupView.Load(baseUri, "text/html", null);

                    return; 
                }
            }
            // This point is reached for small files or when a local blob exists; a missing blob
            // gives an empty array to Load.
            _markupView.IsReadOnly = false;

            // to load the file, we need a stream
            using (MemoryStream ms = new MemoryStream(GetFileByteArray(Entity)))
            {
                _markupView.Load(ms, Entity.filename);
            }
        }

        private void EmptyAttachmentHtml_GetCommands(string data, Action<string> successCallback, Action<string> failureCallback)
		{
			// The JSON sent is {"commands":[{"label":"Download","id":"65536"}]}.
			var commands = new List<Dictionary<string, string>>();
			commands.Add(new Dictionary<string, string>());
			commands[0]["label"] = "Download";
			commands[0]["id"] = Convert.ToString(DownloadBodyCommandId);
            var widgetDescriptor = new Dictionary<string, object>();
			widgetDescriptor.Add("commands", commands);
			string json = Json.Stringify(widgetDescriptor);
			successCallback(json);
		}

		private void EmptyAttachmentHtml_ExecCommand(string data, Action<string> successCallback, Action<string> failureCallback)
		{
			// The page is answered before parsing; any integer in data starts the download,
			// whatever its value.
			successCallback("null");
			int actionId;
			if (System.NumberParser.IntTryParse(data, out actionId))
			{
				DownloadDocumentBody();
			}
		}

		private void DownloadDocumentBody()
		{
            // The wait indicator is handed to the downloader, which reports back through
            // OnImageDownloadComplete.
            AttachmentDownloader contentDownloader = new AttachmentDownloader(Form, Entity, OnImageDownloadComplete, Form.ShowLocalizedWait("Msg.Loading"));
            contentDownloader.Execute();
        }

        private void OnImageDownloadComplete(object param)
        {
            AttachmentDownloader contentDownloader = (AttachmentDownloader)param;
            // Returns without disposing when the downloader is missing or already disposed.
            if (contentDownloader == null || contentDownloader.IsDisposed)
                return;
            
            if (!string.IsNullOrEmpty(contentDownloader.ErrorMessage))
            {
                Form.SayText(contentDownloader.ErrorMessage);
            }
            else
            {
                if (Configuration.Instance.Settings.UseDatabaseBlobStore)
				{
					// With the database blob store, the downloaded body is read from the local
					// table by primary key, and IsDirty is reset so the reload doesn't count as an
					// edit.
					Entity.documentbody = (string)Database.Instance.ExecuteScalar("SELECT documentbody FROM [" + Entity.EntityName + "] WHERE [" + Entity.Meta.PrimaryKeyName + "]=?", new object[] { Entity.Id });
					Entity.IsDirty = false;
				}

                // An existing mime type is kept when the downloader reports none.
                var mime = contentDownloader.MimeType;
                if (!string.IsNullOrEmpty(mime))
                    Entity.mimetype = mime;

                // After reloading through base.Load, InitializeForm is rerun and now finds the
                // stored file.
                base.Load(null);
                InitializeForm();
            }
            // Disposed after both the error and the success path.
            contentDownloader.Dispose();
        }


        protected override void OnSelectedViewChanged()
        {
            base.OnSelectedViewChanged();
            // The Clear command is rebuilt on each view change; it clears strokes, makes the view
            // editable and reloads the stored file, discarding unsaved drawing.
            Form.PrimaryCommand = CommandFactory.Create(this, "Clear", Localization.Get("Cmd.Clear"), (MarkupForm view) => {
                _markupView.ExecuteAction(DocumentAction.Clear);
                _markupView.IsReadOnly = false;
                InitializeForm();
            });
        }

        private byte[] GetFileByteArray(annotation entityAnnotation)
        {
            // The blob is stored as base64 and decoded here; with no blob an empty array is
            // returned.
            if (MobileCrm.Data.BlobStore.Exists(Configuration.Instance, entityAnnotation.EntityName, entityAnnotation.id))
                return Convert.FromBase64String(MobileCrm.Data.BlobStore.GetBlobBase64(Configuration.Instance, entityAnnotation.EntityName, entityAnnotation.id));

            return new byte[0];
        }
		
		public static void Show(annotation annotationEntity, Action<bool> closeCallback)
        {
            // The callback is set before the editor is registered and shown, so OnFormClosed
            // always has it.
            MarkupForm form = (MarkupForm)BaseEntityForm.CreateInstance("annotation", typeof(MarkupForm), null, true);
            form._closeCallback = closeCallback;
            FormManager.Instance.RegisterRunningEditor(form, null);
            form.ShowEditDialog(annotationEntity, null, null);
        }
    }	
}
