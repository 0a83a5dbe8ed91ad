/*
 * Shows or edits one document attachment by hosting a single child view inside a frame layout: an
 * ink signature box, an image, a video or audio player, a web view, a native PDF view, or a
 * placeholder for files it cannot render. Load copies incoming streams to a temp file, and
 * ReloadDocument picks the child from the file extension or MIME type; every switch goes through
 * ShowViewForDocumentType, which tears down the previous child and its listeners before adding the
 * next. The current file path, MIME type, decoded bitmap and JavaScript bridge are shared by the
 * loading, saving, printing and action methods. The bridge lets bundled HTML pages (an image
 * editor and a PDF viewer) call back into this view. ExecuteAction dispatches actions such as
 * view, edit, email, copy and print, and edits made in an external app are detected by comparing
 * the file's modification time after the launched activity returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Text;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Media;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using Java.IO;
using Renvaren.Controls.InkControl3;
using Debug = System.Diagnostics.Debug;
using Renvaren.UI;

namespace Renvaren.UI.MonoDroid
{
	/// <summary>
	/// Specifies a view that shows any supported documents.
	/// </summary>
	public class DocumentView : FrameLayoutEx, IDocumentView3, IDocumentView2, IDocumentView, IWebDocumentView, IView, IFilterView, IFilterGroupView, ICredentialCache, IDocumentViewAsync
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="DocumentView"/> class.
		/// </summary>
		/// <param name="context">The context.</param>
		public DocumentView(Context context) : base(context) { Initialize(); }

		/// <inheritdoc />
		public IForm Form { get; set; }

		/// <summary>
		/// When not empty, replaces the web view's user agent in Load before an HTML URL is loaded.
		/// </summary>
		public string ExplicitUserAgent { get; set; }

		/// <summary>
		/// Forces InitPdfViewer to skip the native PdfView and use the bundled web viewer even on
		/// Lollipop and later.
		/// </summary>
		public bool UseLegacyPdfRenderer { get; set; }

		#region Initialization and disposal
		protected void Initialize()
		{
			// The frame draws nothing itself; only the hosted child view draws.
			SetWillNotDraw(true);
			// The view therefore starts out as an empty signature box until a document is loaded.
			SetCleanSignature();
			// Null when the context is not a BaseActivity; the view, email, open-handler and
			// action-query paths check for that.
			Activity = Context as BaseActivity;
		}

		private void ClearBitmap()
		{
			// Recycle frees the native pixel memory at once instead of waiting for the garbage
			// collector.
			if (_bitmap != null) { _bitmap.Recycle(); _bitmap.Dispose(); _bitmap = null; }
		}

		/// <inheritdoc />
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				ClearBitmap();

				if (_documentService != null)
				{
					_documentService.Dispose();
					// Unhooks the handler so a disposed service cannot call back into this view.
					_documentService.DocumentReady -= OnDocumentReady;
					_documentService = null;
				}

				// Passing None removes and disposes the current child without creating a
				// replacement.
				ShowViewForDocumentType(DocumentType.None);
				if (_JSBridge != null) _JSBridge.Dispose();
			}
			_JSBridge = null;

			base.Dispose(disposing);
		} 

		/// <inheritdoc />
		public virtual void Clear()
		{
			// A non-zero _lastModified means an external edit was started with this view still
			// subscribed to ActivityResult.
			if (_lastModified != 0)
			{
				_lastModified = 0;
				Activity.ActivityResult -= OnOpenActivityResult;
			}
			// Replaces whatever is shown with a fresh, empty signature box.
			SetCleanSignature();
			ClearBitmap();
			_filePath = null;
			_isPDFViewer = false;
			_credentialCache = null;

			if (_documentService != null)
				_documentService.Clear();

			if (_JSBridge != null)
				_JSBridge.DocumentLoaded -= ImageEditorLoaded;

			// Raises ContentChanged and sets IsDirty, so clearing counts as an edit.
			OnContentChanged();
		}

		/// <summary>
		/// None tears down the child without adding one; the other values select the child built in
		/// ShowViewForDocumentType.
		/// </summary>
		protected enum DocumentType { None = -2, Unknown = -1, Signature = 0, Image = 1, Web = 2, Media = 3, Pdf = 4 }

		private static readonly string[] SupportedDocuments = new[] { ".xml", ".txt" };
		public static readonly string[] SupportedImages = new[] { ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".gif", ".bmp" };
		private static readonly string[] SupportedMedia = new[] { ".mp3", ".m4a", ".amr", ".aac", ".mid", ".xmf", ".mxmf", ".rtttl", ".rtx", ".ota", ".imy", ".ogg", ".wav", ".mp4", ".3gp", ".webm" };

		public static bool CanPrintWebView()
		{
#pragma warning disable 618
			// API 19 (KitKat) is the level this check requires for printing from a web view.
			return global::Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Kitkat;
#pragma warning restore 618
		}

		/// <summary>
		/// Swaps the hosted child: it first detaches listeners, clients and the bridge from the old
		/// child and disposes it, then builds the child for the requested type and adds it filling
		/// the frame.
		/// </summary>
		protected virtual void ShowViewForDocumentType(DocumentType type)
		{
			// hide/clear old one
			if (_documentView != null)
			{
				this.RemoveView(_documentView);

				if (_documentView is InkBox) ((InkBox)_documentView).ContentChanged -= inkBox_ContentChanged;
				if (_mediaController != null) { _mediaController.Dispose(); _mediaController = null; }

				var web = _documentView as WebView;
				if (web != null)
				{
					// Clients are detached and the page is blanked before disposal so no callbacks
					// reach the old clients afterwards.
					web.SetWebViewClient(null);
					web.SetWebChromeClient(null);
					web.LoadUrl("about:blank");
					// The bridge outlives web views, so it must stop pointing at the one being
					// discarded.
					if (_JSBridge != null) _JSBridge.WebView = null;
					if (_webViewClient != null) { _webViewClient.Dispose(); _webViewClient = null; }
					if (_webChromeClient != null) { _webChromeClient.Dispose(); _webChromeClient = null; }
				}
				else if (_documentView is UnknownDocumentView)
				{
					((UnknownDocumentView)_documentView).IconClick -= OnUnknownDocViewIconClick;
				}

				_documentView.Dispose();
				_documentView = null;
			}

			switch (type)
			{
				case DocumentType.Signature:
					var ink = new InkBox(Context);
					// Settings kept in fields are re-applied here because each switch creates a
					// brand-new InkBox.
					ink.IsReadOnly = IsReadOnly;
					ink.ContentChanged += inkBox_ContentChanged;
					_documentView = ink;

					if (!string.IsNullOrEmpty(_inkTitle))
						ink.EmptyText = _inkTitle;

					// NaN means no stroke width was set, so the InkBox keeps its own default.
					if (!float.IsNaN(_strokeWidth))
						ink.StrokeWidth = _strokeWidth;
					break;
				case DocumentType.Image:
					_documentView = new ImageView(Context);
					try
					{
						// Software layers exist from API 11; the empty catch ignores devices where
						// the call fails.
						if ((int)global::Android.OS.Build.VERSION.SdkInt >= 11)
							_documentView.SetLayerType(LayerType.Software, null); // PorterDuff.Mode.Multiply hack
					}
					catch { }
					((ImageView)_documentView).SetScaleType(ImageView.ScaleType.CenterInside);
					break;
				case DocumentType.Media:
					_mediaController = new MediaController(Context);
					_documentView = new VideoView(Context);
					((VideoView)_documentView).SetMediaController(_mediaController);
					break;
				case DocumentType.Web:
					var webViewEx = new WebViewEx(Context);
					_documentView = webViewEx;
					webViewEx.SetWebViewClient(_webViewClient = new WebViewClientEx());
					webViewEx.SetWebChromeClient(_webChromeClient = new WebChromeClientEx());
					// A bridge created earlier is attached to each new web view, which is why
					// InitImageEditor creates the bridge before switching to Web.
					if (_JSBridge != null) RegisterBridge(webViewEx);
					// Credentials stored through SetCredentials are replayed into every new web
					// view.
					SetCachedCredentials(webViewEx);
					break;
				case DocumentType.Pdf:

					_documentView = new PdfView(Context);
					break;
				case DocumentType.Unknown:
					_documentView = new UnknownDocumentView(Context);
					break;
			}

			if (_documentView != null)
			{
				// Every child except VideoView gets the list background colour.
				if (!(_documentView is VideoView)) _documentView.SetBackgroundColor(Design.AppColors.ListBackground);
				this.AddView(_documentView, LayoutParams.MatchParent, LayoutParams.MatchParent);
			}
		}

		protected override void OnVisibilityChanged(View changedView, [GeneratedEnum] ViewStates visibility)
		{
			base.OnVisibilityChanged(changedView, visibility);
			if (_mediaController != null)
			{
				if (visibility == ViewStates.Visible)
				{
					// Showing is posted to run after the current message rather than inside the
					// visibility callback itself.
					AppForm.Instance.Post(() => { if (_mediaController != null) _mediaController.Show(); });
					return;
				}
				_mediaController.Hide();
			}
		}

		/// <summary>
		/// For media, a tap toggles the controller: on a Down event, if the child's handling did
		/// not change its visibility, it is flipped here, so a showing controller hides and a
		/// hidden one shows.
		/// </summary>
		public override bool DispatchTouchEvent(MotionEvent e)
		{
			if (_mediaController != null)
			{
				var wasVisible = _mediaController.IsShowing;
				var ret = base.DispatchTouchEvent(e);
				if (e.Action == MotionEventActions.Down && _mediaController.IsShowing == wasVisible)
				{
					if (wasVisible) _mediaController.Hide(); else _mediaController.Show();
				}
				return ret;
			}
			return base.DispatchTouchEvent(e);
		}

		#endregion

		/// <summary>
		/// Copies the file in 32 KB chunks; any exception is swallowed, so the output may be
		/// partial or empty on failure.
		/// </summary>
		private static void SaveFile(Stream output, string path)
		{
			try
			{
				if (!string.IsNullOrEmpty(path))
				{
					using (var fileStream = System.IO.File.OpenRead(path))
						fileStream.CopyTo(output, 32 * 1024);
				}
			}
			catch { }
		}

		#region InkBox

		protected void inkBox_ContentChanged(object sender, EventArgs e)
		{
			OnContentChanged();
		}

		/// <summary>
		/// Central change notification used by the ink box, the image editor, external edits and
		/// resizing.
		/// </summary>
		protected void OnContentChanged()
		{
			IsDirty = true;
			var docView = _documentView as UnknownDocumentView;
			// Marks an unsaved change in the placeholder title, e.g. "report.doc" becomes
			// "report.doc*".
			if (docView != null) docView.Title = FileName + '*';
			var contentChanged = ContentChanged;
			if (contentChanged != null) contentChanged(this, EventArgs.Empty);
		}

		#endregion InkBox
		#region IDisplayAction

		/// <summary>
		/// Builds a fresh info object on each get; it stays empty when no file path is set.
		/// </summary>
		public DocumentInfo DocumentInfo
		{
			get
			{
				var info = new DocumentInfo();
				if (!string.IsNullOrEmpty(_filePath))
				{
					using (var file = new Java.IO.File(_filePath))
					{
						// The length is cast to int, so it only fits files below 2 GB.
						if (file.Exists()) info.FileSize = (int)file.Length();
					}
					if (_documentView is ImageView)
					{
						// do not load the image into memory to load image info
						using (var bitmapInfo = new BitmapFactory.Options())
						{
							// Zeroed first so a file that fails to decode reports 0×0 rather than
							// stale values.
							bitmapInfo.OutWidth = 0;
							bitmapInfo.OutHeight = 0;
							bitmapInfo.InJustDecodeBounds = true;
							BitmapFactory.DecodeFile(_filePath, bitmapInfo);

							info.DocumentKind = DocumentKind.Image;
							info.ImageHeight = bitmapInfo.OutHeight;
							info.ImageWidth = bitmapInfo.OutWidth;
						}
					}
					else info.DocumentKind = DocumentKind.Other;
				}
				return info;
			}
		}

		/// <inheritdoc />
		public IDocumentService DocumentService
		{
			// Created lazily on first use with the Form and Activity current at that moment, and
			// kept until Dispose.
			get
			{
				if (_documentService == null)
				{
					_documentService = new DocumentService(Form, Activity);
					_documentService.DocumentReady += OnDocumentReady;
				}
				return _documentService;
			}
		}

		public string FileName
		{
			get
			{
				// A loaded file's name wins; a signature with no file gets a fixed name whose
				// extension follows SaveSignatureAsImage.
				if (!string.IsNullOrEmpty(_filePath))
					return System.IO.Path.GetFileName(_filePath);
				else if (_documentView is InkBox)
					return SaveSignatureAsImage ? "Signature.png" : "Signature.svg";
				return null;
			}
		}

		public string MimeType
		{
			get
			{
				// Mirrors FileName: returns the stored MIME type for files, a format chosen by
				// SaveSignatureAsImage for signatures, and otherwise null.
				if (!string.IsNullOrEmpty(_filePath)) return _mimeType;
				else if (_documentView is InkBox) return SaveSignatureAsImage ? "image/png" : "image/svg+xml";
				return null;
			}
		}

		/// <summary>
		/// NaN marks the width as unset; see ShowViewForDocumentType.
		/// </summary>
		protected float _strokeWidth = float.NaN;
		public float StrokeWidth
		{
			get { return _strokeWidth; }
			set
			{
				_strokeWidth = value;
				var inkBox = _documentView as InkBox;
				if (inkBox != null) inkBox.StrokeWidth = _strokeWidth;
			}
		}

		public string InkTitle
		{
			get { return _inkTitle; }
			set
			{
				_inkTitle = value;
				var inkBox = _documentView as InkBox;
				if (inkBox != null) inkBox.EmptyText = _inkTitle;
			}
		}

		/// <inheritdoc />
		public bool IsDirty { get; set; }

		public bool IsReadOnly
		{
			get { return _readOnly; }
			set
			{
				// The ink box is only touched when the value actually changes.
				if (_readOnly != value)
				{
					_readOnly = value;
					var inkBox = _documentView as InkBox;
					if (inkBox != null) inkBox.IsReadOnly = _readOnly;
				}
			}
		}
		private bool _readOnly;

		/// <inheritdoc />
		public bool IsEmpty
		{
			// Only an empty signature box counts as empty; any other child, including the
			// unknown-file placeholder, reports false.
			get { var inkBox = _documentView as InkBox; return inkBox != null && inkBox.IsEmpty; }
		}

		/// <inheritdoc />
		public bool SaveSignatureAsImage { get; set; }

		/// <summary>
		/// Forgets the file and shows an empty signature box, while keeping the bitmap and other
		/// state as they are.
		/// </summary>
		private void SetCleanSignature()
		{
			_filePath = null;
			_mimeType = null;
			ShowViewForDocumentType(DocumentType.Signature);
		}

		/// <inheritdoc />
		public virtual void Load(string fileName, string mimeType, Stream input)
		{
			// Loading with a stream and loading by reference differ: a stream is saved to a temp
			// file and shown by extension, while a bare name is only handled here when it refers
			// to a PDF or HTML page.
			_filePath = fileName;
			_mimeType = mimeType;
			_isPDFViewer = false;
			_isImageEditorActive = false;
			// A missing MIME type is guessed from the path; a failed guess leaves it empty.
			if (string.IsNullOrEmpty(_mimeType))
				try { _mimeType = Renvaren.UI.MonoDroid.DocumentService.TryGuessMimeType(_filePath); }
				catch { }

			if (input != null)
			{
				// The temp file path replaces the caller's name, but ReloadDocument still receives
				// the original name so the extension decides the view.
				_filePath = ((Renvaren.UI.MonoDroid.DocumentService)DocumentService).CreateTempFile(fileName, input);
				ReloadDocument(fileName);
			}
			else
			{
				if (Platform.HasPdfSupport && ((fileName != null && fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) ||
					(mimeType != null && mimeType.Contains("pdf"))))
				{
					if (_filePath.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
						_filePath = _filePath.Substring(7);
					InitPdfViewer();
				}
				else if (fileName != null && mimeType != null && mimeType.Contains("html"))
				{
					ShowViewForDocumentType(DocumentType.Web);
					var web = (WebViewEx)_documentView;
					// On old API levels this strips a query string from file: URLs before loading.
					web.FixFileUrl(ref fileName);
					if (!string.IsNullOrEmpty(ExplicitUserAgent))
						web.Settings.UserAgentString = ExplicitUserAgent;
					web.LoadUrl(fileName);
				}
			}

			// A freshly loaded document starts with no unsaved changes.
			IsDirty = false;
		}

		/// <summary>
		/// Chooses the child by checking, in order: SVG (loaded into the ink box), image
		/// extensions, media extensions, HTML/XML/text, PDF, and finally the unknown-file
		/// placeholder.
		/// </summary>
		private void ReloadDocument(string fileName)
		{
			// Any reload leaves the image editor, so FlushChangesAsync will no longer wait on it.
			_isImageEditorActive = false;

			var mimeType = MimeType;
			if ((fileName != null && fileName.EndsWith(".svg", System.StringComparison.OrdinalIgnoreCase)) ||
				(mimeType != null && String.Compare(mimeType, "image/svg+xml", System.StringComparison.OrdinalIgnoreCase) == 0))
			{
				ShowViewForDocumentType(DocumentType.Signature);
				using (var stream = System.IO.File.OpenRead(_filePath))
					((InkBox)_documentView).Load(stream);
			}
			else if (fileName != null && SupportedImages.Any(x => fileName.EndsWith(x, StringComparison.OrdinalIgnoreCase)))
			{
				ShowViewForDocumentType(DocumentType.Image);
				ClearBitmap();
				// Decoding is bounded by screen size to limit memory; see DecodeBitmap.
				_bitmap = DecodeBitmap(_filePath, Renvaren.UI.Platform.Instance.ScreenWidth, Renvaren.UI.Platform.Instance.ScreenHeight);
				((ImageView)_documentView).SetImageBitmap(_bitmap);
			}
			else if (fileName != null && SupportedMedia.Any(x => fileName.EndsWith(x, StringComparison.OrdinalIgnoreCase)))
			{
				ShowViewForDocumentType(DocumentType.Media);
				((VideoView)_documentView).SetVideoPath(_filePath);
				// Posted so the controller appears once the new VideoView is in place.
				AppForm.Instance.Post(() => { if (_mediaController != null) _mediaController.Show(); });
			}
			else if (Renvaren.UI.MonoDroid.DocumentService.IsHtmlDocument(fileName, mimeType) ||
				SupportedDocuments.Any(e => fileName.EndsWith(e, StringComparison.OrdinalIgnoreCase)))
			{
				ShowViewForDocumentType(DocumentType.Web);
				var documentWeb = (WebView)_documentView;
				if ((int)global::Android.OS.Build.VERSION.SdkInt >= 11)
					documentWeb.RemoveJavascriptInterface("CrmBridge");
				if (global::Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.JellyBean)
				{
					// Turns off the file-URL access that the WebViewEx constructor enables, for
					// these local pages only.
					documentWeb.Settings.AllowUniversalAccessFromFileURLs = false;
					documentWeb.Settings.AllowFileAccessFromFileURLs = false;
				}
				var url = "file://" + System.Uri.EscapeUriString(_filePath);
				documentWeb.LoadUrl(url);
			}
			else if (Platform.HasPdfSupport && Renvaren.UI.MonoDroid.DocumentService.IsPdfDocument(fileName, mimeType))
			{
				InitPdfViewer();
			}
			else
			{
				ShowViewForDocumentType(DocumentType.Unknown);
				var unknownDocView = (UnknownDocumentView)_documentView;
				unknownDocView.Title = fileName;
				// Clears the cached answer so the handler lookup runs again for the new file.
				_fileHasOpenIntentHandler = null;
				var hasOpenHandler = FileHasOpenIntentHandler();
				if (unknownDocView.Icon == null)
					unknownDocView.Icon = ImageFactory.LoadImageFromResource(System.Reflection.Assembly.GetExecutingAssembly(), "Renvaren.UI.MonoDroid.Images", "Attachment.png");
				// Tapping the icon opens the file externally only when some app can handle it and
				// the context is a BaseActivity.
				if (hasOpenHandler && Context is BaseActivity)
					unknownDocView.IconClick += OnUnknownDocViewIconClick;
			}
		}


		/// <summary>
		/// Opens the bundled HTML image editor on the current file and registers the bridge
		/// callbacks it uses; it does nothing unless the file exists on disk.
		/// </summary>
		private void InitImageEditor()
		{
			if (string.IsNullOrEmpty(_filePath) || !System.IO.File.Exists(_filePath))
				return;
			IDisposable savingDialog = null;
			// The bridge is created before the switch so the new web view gets it attached in
			// ShowViewForDocumentType.
			IJavascriptBridge bridge = CreateJavascriptBridge();
			ShowViewForDocumentType(DocumentType.Web);

			bridge.RegisterCallback("makeEntityDirty", delegate (string data, Action<string> success, Action<string> failure)
			{
				OnContentChanged();
				success("null");
			});

			bridge.RegisterCallback("showLoad", delegate (string data, Action<string> success, Action<string> failure)
			{
				savingDialog = Form.ShowPleaseWait("");
			});

			bridge.RegisterCallback("hideLoad", delegate (string data, Action<string> success, Action<string> failure)
			{
				if (savingDialog != null) { savingDialog.Dispose(); savingDialog = null; }
			});

			bridge.RegisterCallback("handleExportedImage", delegate (string data, Action<string> success, Action<string> failure)
			{
				// The data arrives as a data URL such as "data:image/png;base64,<payload>", and
				// everything after the first comma is decoded.
				var memoryStream = new MemoryStream(Convert.FromBase64String(data.Substring(data.IndexOf(",") + 1)));
				_filePath = _documentService.CreateTempFile(FileName, memoryStream);

				if (savingDialog != null) { savingDialog.Dispose(); savingDialog = null; }

				// Reloading switches back to the image view and marks the editor inactive.
				ReloadDocument(FileName);
				OnContentChanged();
				// Completes a pending FlushChangesAsync; the continuation runs once and is then
				// cleared.
				if (_editImageSaved != null) _editImageSaved(null);
				_editImageSaved = null;
			});

			bridge.DocumentLoaded += ImageEditorLoaded;

			var web = (WebViewEx)_documentView;
			string path = bridge.MakeContentUrl("www/ImageEditor/index.html");
			web.LoadUrl(path);
			// Set last so FlushChangesAsync only routes through the editor once the page load has
			// been started.
			_isImageEditorActive = true;
		}

		private void ImageEditorLoaded(object sender, DocumentLoadedEventArgs args)
		{
			var bridge = (IJavascriptBridge)sender;
			// Load events from any bridge other than the current one are ignored.
			if (bridge != _JSBridge) return;

			if (!string.IsNullOrEmpty(_filePath) && System.IO.File.Exists(_filePath))
			{
				// Unsubscribes once the image is handed over, so later page loads do not reopen
				// it.
				bridge.DocumentLoaded -= ImageEditorLoaded;
				int rotation = GetExifOrientationAngle(_filePath);
				string layerPath = "null";
				// Passes the escaped path, MIME type, EXIF rotation and current dirty flag to the
				// page; the layer path is the JavaScript literal null.
				bridge.InvokeScript("openImageFromUrl({imagePath: '" + EscapeJsString(System.Uri.EscapeUriString(_filePath)) +
					"', mimeType: '" + EscapeJsString(_mimeType) + "', layerPath: " + layerPath + ", rotation: " + rotation + ", isFormDirty: " + (IsDirty ? "true" : "false") + "})");
			}
		}

		private static string EscapeJsString(string value)
		{
			if (value == null) return string.Empty;
			var sb = new StringBuilder(value.Length);
			foreach (var c in value)
			{
				switch (c)
				{
					case '\\': sb.Append("\\\\"); break;
					case '\'': sb.Append("\\'"); break;
					case '"': sb.Append("\\\""); break;
					case '\n': sb.Append("\\n"); break;
					case '\r': sb.Append("\\r"); break;
					default:
						if (c < 0x20 || c == '<' || c == '>' || c == '\u2028' || c == '\u2029')
							sb.AppendFormat("\\u{0:x4}", (int)c);
						else
							sb.Append(c);
						break;
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Returns true when there is nothing to flush and the caller can go on at once; returns
		/// false when the editor is asked to save, in which case continueWith runs later from
		/// handleExportedImage.
		/// </summary>
		public bool FlushChangesAsync(Action<string> continueWith)
		{
			if (_JSBridge != null && _JSBridge.IsDocumentLoaded && _isImageEditorActive)
			{
				_editImageSaved = continueWith;
				_JSBridge.InvokeScript("saveImage()", x => { });
				return false;
			}
			return true;
		}

		private void OnUnknownDocViewIconClick(object sender, EventArgs args)
		{
			ExecuteAction(DocumentAction.View);
		}

		#region PDF reader

		/// <summary>
		/// Prefers the native PdfView on Lollipop and later unless legacy rendering is requested;
		/// if that is skipped or throws, it falls back to the bundled web viewer, which opens the
		/// file in PdfViewerLoaded.
		/// </summary>
		private void InitPdfViewer()
		{
			bool loaded = false;
#pragma warning disable 618
			if (!UseLegacyPdfRenderer && global::Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Lollipop)
			{
				try
				{
					ShowViewForDocumentType(DocumentType.Pdf);
					((PdfView)_documentView).Load(_filePath);
					loaded = true;
				}
				catch { /* NOP */ }
			}
#pragma warning restore 618

			if (!loaded)
			{
				ShowViewForDocumentType(DocumentType.Web);
				var bridge = CreateJavascriptBridge();
				bridge.DocumentLoaded += PdfViewerLoaded;
				var web = (WebViewEx)_documentView;
				string path = bridge.MakeContentUrl("www/PDF/web/viewer.html");
				web.LoadUrl(path);
				_isPDFViewer = true;
			}
		}

		/// <summary>
		/// Unsubscribes before the identity check, so each bridge delivers at most one load event
		/// here.
		/// </summary>
		private void PdfViewerLoaded(object sender, DocumentLoadedEventArgs args)
		{
			var bridge = (IJavascriptBridge)sender;
			bridge.DocumentLoaded -= PdfViewerLoaded;

			if (bridge != _JSBridge) return;

			if (!string.IsNullOrEmpty(_filePath))
			{
				string jsCode;
				// Remote PDFs are opened by URL; local ones need to exist, otherwise no script is
				// sent.
				if (_filePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
					_filePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
				{
					jsCode = "PDFViewerApplication.open('" + EscapeJsString(_filePath) + "')";
				}
				else if (System.IO.File.Exists(_filePath))
				{
					// Above API 19 the viewer reads a file URL; older levels get the whole file
					// inlined as base64.
					if ((int)global::Android.OS.Build.VERSION.SdkInt > 19)
						jsCode = "PDFViewerApplication.open('file://" + EscapeJsString(System.Uri.EscapeUriString(_filePath)) + "')";
					else
					{
						StringBuilder base64Content;
						using (var stream = System.IO.File.OpenRead(_filePath))
						{
							// This is a bit wasteful when dealing with large files, but we're limited by Android 4.3
							// when it comes to viewing PDF files.
							base64Content = new StringBuilder((int)stream.Length * 4 / 3 + 512);
							base64Content.Append("openPdfFromBase64('");
							int count;
							// 24576 is a multiple of 3, so each full chunk encodes to 32768 base64
							// characters with no '=' padding; only the last chunk may be padded,
							// and the concatenation stays one valid base64 string.
							var data = new byte[3 * 8 * 1024]; // n*3 -> kvůli konverzi do base64 --> 24576
							// ReadExact fills the buffer completely except at end of file, which
							// keeps every chunk but the last a multiple of 3 bytes.
							while ((count = ReadExact(stream, data)) > 0)
								base64Content.Append(Convert.ToBase64String(data, 0, count));
							base64Content.Append("')");
						}
						jsCode = base64Content.ToString();
					}
				}
				else return;

				bridge.InvokeScript(jsCode);
			}
		}

		/// <summary>
		/// Reads until the buffer is full or the stream ends, because a single Read may return
		/// fewer bytes; returns the total, 0 at end of file.
		/// </summary>
		private static int ReadExact(Stream s, byte[] buffer)
		{
			int totalCount = 0;
			int readCount = buffer.Length;
			while (readCount > 0)
			{
				int count = s.Read(buffer, totalCount, readCount);
				if (count <= 0) break;
				totalCount += count;
				readCount -= count;
			}
			return totalCount;
		}
		#endregion

		/// <summary>
		/// The caller owns and must dispose the returned stream; without a file on disk it renders
		/// the current content into a rewound memory stream.
		/// </summary>
		private Stream GetDocumentStream()
		{
			if (!string.IsNullOrEmpty(_filePath) && System.IO.File.Exists(_filePath))
				return System.IO.File.OpenRead(_filePath);

			var ms = new MemoryStream();
			Save(ms);
			ms.Position = 0;
			return ms;
		}

		/// <inheritdoc />
		public virtual void Save(Stream output)
		{
			// Signatures are written as PNG or SVG depending on SaveSignatureAsImage; other
			// documents copy the file; with neither, nothing is written.
			var inkBox = _documentView as InkBox;
			if (inkBox != null)
			{
				if (SaveSignatureAsImage) inkBox.SaveAsPNG(output);
				else inkBox.SaveAsSVG(output);
			}
			else if (!string.IsNullOrEmpty(_filePath) && System.IO.File.Exists(_filePath))
				SaveFile(output, _filePath);
		}

		/// <inheritdoc />
		public void ExecuteAction(DocumentAction action)
		{
			if (action == DocumentAction.Clear)
				Clear();
			else if (action == DocumentAction.New)
				SetCleanSignature();
			else if (action == DocumentAction.Edit)
				InitImageEditor();
			else if (action == DocumentAction.View)
			{
				if (!string.IsNullOrEmpty(_filePath) && Activity != null)
				{
					// With no app able to open the file, this searches the app market for the
					// extension, e.g. "report.xyz" searches "xyz"; with no usable extension it
					// falls back to the MIME type.
					if (_documentView is UnknownDocumentView && !FileHasOpenIntentHandler())
					{
						var index = FileName.LastIndexOf('.');
						string extParam;
						if (index > 0 && index < FileName.Length - 1) extParam = FileName.Substring(index + 1);
						else extParam = MimeType;

						try
						{
							var marketSearchIntent = new Intent(Intent.ActionView, global::Android.Net.Uri.Parse("market://search?q=" + extParam));
							Activity.StartActivity(marketSearchIntent);
						}
						catch
						{
							// If the market URI cannot be opened, a web search in the stock
							// browser is tried, and a failure there is ignored.
							try
							{
								var marketSearchIntent = new Intent(Intent.ActionView, global::Android.Net.Uri.Parse("http://market.android.com/search?q=" + extParam));
								marketSearchIntent.SetClassName("com.android.browser", "com.android.browser.BrowserActivity");
								Activity.StartActivity(marketSearchIntent);
							}
							catch { }
						}
						return;
					}

					using (var file = new Java.IO.File(_filePath))
					{
						if (file.Exists())
						{
							// The file is made world-readable so the external app can open it.
							file.SetReadable(true, false);
							try
							{
								Intent intent = new Intent(Intent.ActionView);
#pragma warning disable 219 // compatibility with native implementation
								string openMimeType = string.Empty;
								switch (MimeType.ToLower())
								{
									case "pdf": openMimeType = "application/pdf"; break;
									case "jpg":
									case "jpeg":
									case "jpe":
									case "jfif":
									case "png":
									case "gif":
									case "bmp": openMimeType = "image/" + MimeType.ToLower(); break;
									default: openMimeType = this.MimeType; break;
								}
#pragma warning restore 219
								ActivityFlags flags = ActivityFlags.ClearTop;

								global::Android.Net.Uri uri;
#pragma warning disable 618
								// Below Android N a plain file URI is used; from N on the file is
								// shared through a FileProvider whose authority is the package
								// name plus ".provider".
								if (global::Android.OS.Build.VERSION.SdkInt < BuildVersionCodes.N) uri = Android.Net.Uri.FromFile(file);
#pragma warning restore 618
								else
								{
									uri = Android.Support.V4.Content.FileProvider.GetUriForFile(Activity, Activity.Application.PackageName + ".provider", file);
									// Write permission is granted only when the document is
									// editable.
									flags |= ActivityFlags.GrantReadUriPermission | (_readOnly ? 0 : ActivityFlags.GrantWriteUriPermission);
								}

								intent.SetDataAndType(uri, MimeType);
								intent.SetFlags(flags);
								if (_readOnly)
									Context.StartActivity(intent);
								else
								{
									file.SetWritable(true, false);
									// The modification time is recorded so OnOpenActivityResult
									// can tell whether the external app changed the file.
									_lastModified = file.LastModified();
									Activity.ActivityResult += OnOpenActivityResult;
									// Editable documents are opened for a result; read-only ones
									// are just started.
									Activity.StartActivityForResult(intent, 1002);
								}
								return;
							}
							catch
							{
								return;
							}
						}
					}
				}
			}
			else if (action == DocumentAction.Email)
				Renvaren.UI.MonoDroid.DocumentService.SendFile(_filePath, MimeType, Activity);
			else if (action == DocumentAction.Copy)
			{
				using (var documentStream = GetDocumentStream())
					this.DocumentService.CopyDataToClipboard(FileName, documentStream, MimeType);
			}
			else if (action == DocumentAction.Print)
				PrintDocument();
			else
				this.DocumentService.ExecuteAction(action);
		}

		/// <summary>
		/// On the first activity result after an editable open, it unsubscribes and reloads the
		/// document if the file's modification time moved forward.
		/// </summary>
		private void OnOpenActivityResult(object sender, BaseActivity.ActivityResultEventArgs args)
		{
			if (_lastModified != 0 && !string.IsNullOrEmpty(_filePath))
			{
				bool changed = false;
				Activity.ActivityResult -= OnOpenActivityResult;
				using (var file = new Java.IO.File(_filePath))
				{
					if (file.Exists())
					{
						var newModified = file.LastModified();
						// Only a strictly newer time counts as a change.
						if (newModified - _lastModified > 0)
						{
							_lastModified = newModified;
							changed = true;
						}
					}
				}

				if (changed)
				{
					ReloadDocument(_filePath);
					OnContentChanged();
				}
			}
		}

		/// <inheritdoc />
		public DocumentAction QueryActions()
		{
			// An empty signature gets the service's empty-state actions; anything else gets Clear,
			// View and Email when the file exists and an Activity is present, and Copy when a
			// clipboard manager exists.
			DocumentAction actions = 0;
			if (IsEmpty)
			{
				actions = Renvaren.UI.MonoDroid.DocumentService.QueryEmptyActions(Context);
			}
			else
			{
				actions |= DocumentAction.Clear;
				if (Activity != null && !string.IsNullOrEmpty(_filePath))
				{
					using (var file = new Java.IO.File(_filePath))
					{
						if (file.Exists())
							actions |= DocumentAction.View | DocumentAction.Email;
					}
				}
				if (Renvaren.UI.MonoDroid.DocumentService.GetClipboardManager(Context) != null)
					actions |= DocumentAction.Copy;
			}
			return actions;
		}

		/// <summary>
		/// Adopts a file produced by the document service, shows it and marks the content as
		/// changed; a missing file is ignored.
		/// </summary>
		private void OnDocumentReady(object sender, DocumentReadyEventArgs args)
		{
			var filePath = args.FilePath;
			if (!string.IsNullOrEmpty(filePath) && System.IO.File.Exists(filePath))
			{
				_filePath = filePath;
				_mimeType = args.MimeType;
				ReloadDocument(FileName);
				OnContentChanged();
			}
		}


		#region Print

		private void PrintDocument()
		{
			// A decoded image is printed as a bitmap, a signature as a rendered PNG temp file, and
			// anything else through the current web view (null if the child is not a web view)
			// with the path and MIME type.
			if (_bitmap != null)
				_documentService.PrintDocument(_bitmap, FileName, false);
			else if (_documentView is InkBox)
			{
				string filePath;
				using (var memoryStream = new MemoryStream())
				{
					((InkBox)_documentView).SaveAsPNG(memoryStream);
					memoryStream.Position = 0;
					filePath = ((Renvaren.UI.MonoDroid.DocumentService)DocumentService).CreateTempFile("signature.png", memoryStream);
				}
				_documentService.PrintDocument(filePath, "Signature print", false);
			}
			else 
				_documentService.PrintDocument(_documentView as WebView, _filePath, _mimeType, FileName, false);
		}

		#endregion

		/// <summary>
		/// Resizes the file in place through the service; returns false when there is no file or
		/// the service reports failure.
		/// </summary>
		public bool ResizeImage(int width, int height)
		{
			if (!string.IsNullOrEmpty(_filePath) && this.DocumentService.ResizeImage(_filePath, width, height))
			{
				OnContentChanged();
				return true;
			}
			return false;
		}

		#endregion

		// JS bridge support
		public IJavascriptBridge CreateJavascriptBridge()
		{
			// A single bridge per view, reused across successive web views and attached to the
			// current one if there is any.
			if (_JSBridge == null)
				_JSBridge = new JSBridge(Form);

			var web = _documentView as WebView;
			if (web != null) RegisterBridge(web);

			return _JSBridge;
		}

		private void RegisterBridge(WebView webView)
		{
			_JSBridge.WebView = webView;
			// Exposed to page scripts under the name "CrmBridge", which ReloadDocument removes
			// again for plain local documents.
			webView.AddJavascriptInterface(_JSBridge, "CrmBridge");
		}
		#region IFilterView
		public event EventHandler<FilterChangedEventArgs> FilterChanged;

		public void RaiseFilterChanged()
		{
			// Filter changes are only reported while the view is visible.
			if (this.Visibility == ViewStates.Visible)
			{
				var filterChanged = FilterChanged;
				if (filterChanged != null)
					filterChanged(this, new FilterChangedEventArgs(FilterChangeKind.UseControlRow));
			}
		}

		public FilterGroup FilterGroup
		{
			get { return _filterGroup; }
			set
			{
				// Reference comparison: assigning the same group object again raises nothing.
				if (!object.ReferenceEquals(value, _filterGroup))
				{
					_filterGroup = value;
					var temp = CaptionFilterGroupChanged;
					if (temp != null) temp(this, EventArgs.Empty);
				}
			}
		}

		public string Caption
		{
			get { return _caption; }
			set
			{
				if (value != _caption)
				{
					_caption = value;
					var temp = CaptionFilterGroupChanged;
					if (temp != null) temp(this, EventArgs.Empty);
				}
			}
		}

		public event EventHandler CaptionFilterGroupChanged;

		/// <summary>
		/// This view has no filter UI: the filter is never visible, its text is null and setting it
		/// does nothing.
		/// </summary>
		bool IFilterView.IsFilterVisible
		{
			get { return false; }
			set { }
		}

		string IFilterView.EmptyFilterText { get; set; }
		string IFilterView.FilterText { get { return null; } }

		void IFilterView.SetFilterText(string text, bool raiseChangeEvent) { }
		#endregion

		public void SetCredentials(string url, string userName, string password)
		{
			string authority, user, pass;
			int port;
			if (WebViewClientEx.ParseUrl(url, out authority, out port, out user, out pass))
			{
				if (_credentialCache == null)
					_credentialCache = new Dictionary<string, string[]>();

				_credentialCache[authority] = new[] { userName, password };
				if (port > 0 && !authority.Contains(":"))
					_credentialCache[authority + ":" + port] = new[] { userName, password };

				var wv = _documentView as WebViewEx;
				if (wv != null)
				{
					wv.SetHttpAuthUsernamePassword(authority, String.Empty, userName, password);
					if (port > 0 && !authority.Contains(":"))
						wv.SetHttpAuthUsernamePassword(authority + ":" + port, String.Empty, userName, password);
				}
			}
		}

		private void SetCachedCredentials(WebView webView)
		{
			if (_credentialCache != null)
			{
				foreach (var item in _credentialCache)
				{
					var v = item.Value;
					// Credentials are stored with an empty realm, which OnReceivedHttpAuthRequest
					// falls back to.
					webView.SetHttpAuthUsernamePassword(item.Key, String.Empty, v[0], v[1]);
				}
			}
		}

		/// <summary>
		/// Computes once and caches whether any app handles ACTION_VIEW for the file's MIME type,
		/// guessing and storing the MIME type if missing; the highest-priority match, with ties
		/// broken by preferred order, supplies the placeholder icon.
		/// </summary>
		private bool FileHasOpenIntentHandler()
		{
			if (_fileHasOpenIntentHandler == null)
			{
				_fileHasOpenIntentHandler = false;
				if (Activity != null && !string.IsNullOrEmpty(_filePath))
				{
					using (var openFileIntent = new Intent(Intent.ActionView))
					{
						var mimeType = MimeType;
						if (string.IsNullOrEmpty(mimeType))
						{
							mimeType = Renvaren.UI.MonoDroid.DocumentService.TryGuessMimeType(_filePath);
							_mimeType = mimeType;
						}
						if (!string.IsNullOrEmpty(mimeType))
						{
							using (var file = new Java.IO.File(_filePath))
								openFileIntent.SetDataAndType(Android.Net.Uri.FromFile(file), mimeType);
							var packageManager = Activity.PackageManager;
							var resolveIntents = packageManager.QueryIntentActivities(openFileIntent, PackageInfoFlags.MatchDefaultOnly);
							if (resolveIntents != null && resolveIntents.Count > 0)
							{
								_fileHasOpenIntentHandler = true;

								ResolveInfo maxIntent = null;
								foreach (var intent in resolveIntents)
								{
									if (maxIntent == null || intent.Priority > maxIntent.Priority ||
										(intent.Priority == maxIntent.Priority && intent.PreferredOrder > maxIntent.PreferredOrder))
										maxIntent = intent;
								}

								var bitmapDrawable = maxIntent.LoadIcon(packageManager) as BitmapDrawable;
								if (bitmapDrawable != null)
									((UnknownDocumentView)_documentView).Icon = bitmapDrawable.Bitmap;
							}
						}
					}
				}
			}
			return _fileHasOpenIntentHandler.Value;
		}

		/// <summary>
		/// Maps the standard EXIF orientation codes 6, 3 and 8 to clockwise angles of 90, 180 and
		/// 270; a missing tag reads as 1 and yields 0.
		/// </summary>
		private static int GetExifOrientationAngle(string filePath)
		{
			using (var exif = new ExifInterface(filePath))
			{
				switch (exif.GetAttributeInt(ExifInterface.TagOrientation, 1))
				{
					case 6: return 90;
					case 3: return 180;
					case 8: return 270;
					default: return 0;
				}
			}
		}

		/// <summary>
		/// Decodes a downsampled bitmap and rotates it upright, returning null if memory runs out
		/// even after shrinking to nothing.
		/// </summary>
		protected Bitmap DecodeBitmap(string path, int desiredWidth, int desiredHeight)
		{
			int rotation = GetExifOrientationAngle(path);

			var options = new BitmapFactory.Options { InJustDecodeBounds = true };
			Bitmap bmp = BitmapFactory.DecodeFile(path, options);

			// The longer side is compared with the longer desired side, e.g. 4000 against 1920
			// gives a sample size of 4000 / 1920 = 2.
			int bmpWidth = Math.Max(options.OutWidth, options.OutHeight);
			options.InJustDecodeBounds = false;
			int desiredDimension = Math.Max(desiredWidth, desiredHeight);
			if (bmpWidth > desiredDimension)
				options.InSampleSize = bmpWidth / desiredDimension;

			bmp = BitmapFactory.DecodeFile(path, options);

			if (rotation == 0) return bmp;

			// Rotation needs a second, full-size copy, so on OutOfMemoryError the source is halved
			// repeatedly and the rotation retried.
			var mtx = new Matrix();
			mtx.PostRotate(rotation);

			int width = bmp.Width, height = bmp.Height;
			while (width > 0 && height > 0)
			{
				try
				{
					var result = Bitmap.CreateBitmap(bmp, 0, 0, width, height, mtx, false);
					// The unrotated source is released as soon as the rotated copy exists.
					bmp.Recycle(); bmp.Dispose(); // old bitmap not needed anymore
					return result;
				}
				catch (Java.Lang.OutOfMemoryError)
				{
					do
					{
						// Halving can reach zero, e.g. 3×1 becomes 1×0, which ends both loops and
						// returns null.
						width /= 2; height /= 2; // half dimensions to try it again with reduced size
						try
						{
							// CreateScaledBitmap requires the dimensions to be > 0
							var result = Bitmap.CreateScaledBitmap(bmp, width, height, false);
							bmp.Recycle(); bmp.Dispose(); bmp = result;
							break;
						}
						catch (Java.Lang.OutOfMemoryError) { }
					} while (width > 0 && height > 0);
				} // out of memory again
			}
			return null;
		}

		public event EventHandler ContentChanged;
		#region private fields
		private DocumentService _documentService;

		/// <summary>
		/// Path of the shown document; after Load with a stream this is a temp file, not the
		/// caller's name.
		/// </summary>
		protected string _filePath, _mimeType;
		private bool _isPDFViewer;
		private Bitmap _bitmap;
		protected View _documentView;

		MediaController _mediaController;
		private WebViewClient _webViewClient;
		private WebChromeClient _webChromeClient;

		protected BaseActivity Activity;
		/// <summary>
		/// Null means not yet computed for the current file; reset in ReloadDocument.
		/// </summary>
		private bool? _fileHasOpenIntentHandler;
		private string _inkTitle;
		/// <summary>
		/// Continuation from FlushChangesAsync, run once the editor exports its image.
		/// </summary>
		private Action<string> _editImageSaved;
		private bool _isImageEditorActive;
		/// <summary>
		/// Zero means no external edit is pending; otherwise the file time recorded before
		/// launching the editor app.
		/// </summary>
		private long _lastModified;
		private JSBridge _JSBridge;
		private FilterGroup _filterGroup;
		private string _caption;
		/// <summary>
		/// Keyed by authority, with an extra "host:port" entry; each value holds user name then
		/// password.
		/// </summary>
		private Dictionary<string, string[]> _credentialCache;

		#endregion

		internal class WebViewClientEx : WebViewClient
		{
			public WebViewClientEx()
			{
			}

			protected WebViewClientEx(IntPtr handle, JniHandleOwnership transfer)
				: base(handle, transfer)
			{
			}

			public event EventHandler<WebViewScaleChangedArgs> ScaleChanged;

			/// <summary>
			/// Forwards zoom changes to ScaleChanged subscribers after the base handling.
			/// </summary>
			public override void OnScaleChanged(WebView view, float oldScale, float newScale)
			{
				base.OnScaleChanged(view, oldScale, newScale);
				var temp = ScaleChanged;
				if (temp != null) temp(this, new WebViewScaleChangedArgs { OldScale = oldScale, NewScale = newScale });

			}

			public class WebViewScaleChangedArgs : EventArgs
			{
				public float OldScale { get; set; }
				public float NewScale { get; set; }
			}

			public override void OnPageStarted(WebView view, string url, Bitmap favicon)
			{
				base.OnPageStarted(view, url, favicon);

				string authority, user, pass;
				int port;
				if (ParseUrl(url, out authority, out port, out user, out pass))
				{
					if (!String.IsNullOrEmpty(user) && !String.IsNullOrEmpty(pass))
					{
						while (true)
						{
							view.SetHttpAuthUsernamePassword(authority, String.Empty, user, pass);
							if (authority.Contains(":")) break;
							authority = authority + ":" + port;
						}
					}
				}
			}

			public static bool ParseUrl(string url, out string authority, out int port, out string user, out string password)
			{
				string empty = null;
				password = null;
				authority = user = empty;
				port = -1;
				try
				{
					var uri = new System.Uri(url);
					authority = uri.Authority;
					port = uri.Port;
					var ui = uri.UserInfo;
					if (!String.IsNullOrEmpty(ui))
					{
						var credentials = ui.Split(':');
						if (credentials.Length > 0)
							user = credentials[0];
						if (credentials.Length > 1)
							password = credentials[1];
					}
					return true;
				}
				catch { }
				return false;
			}
			#region WebViewClient Members

			public override bool ShouldOverrideUrlLoading(WebView view, string url)
			{
				if (url.StartsWith("mobilecrm://", StringComparison.InvariantCultureIgnoreCase))
				{
					var intent = new Intent(Intent.ActionView, global::Android.Net.Uri.Parse(url));
					view.Context.StartActivity(intent);
					return true;
				}

				return base.ShouldOverrideUrlLoading(view, url);
			}

			public override void OnReceivedHttpAuthRequest(WebView view, HttpAuthHandler handler, string host, string realm)
			{
				// Tries stored credentials for the host and realm, then for the host with an empty
				// realm as stored by SetCredentials; it proceeds only when one of these lookups
				// finds a pair.
				while (true)
				{
					// try silently proceed with cached credentials
					string[] credentials = view.GetHttpAuthUsernamePassword(host, realm);
					if (credentials != null && credentials.Length >= 2)
					{
						handler.Proceed(credentials[0], credentials[1]);
						break;
					}

					if (!string.IsNullOrEmpty(realm))
					{
						realm = string.Empty; // retry without the realm
						continue;
					}
					break;
				}
			}

			public override bool ShouldOverrideKeyEvent(WebView view, KeyEvent e)
			{
				// Keeps copy and paste working within the WebView.
				var wv = view as WebViewImpl;
				if (wv != null && wv.HeaderView is View && ((View)wv.HeaderView).HasFocus)
					return true; // inhibit key events because Ctrl+C/X/V was pressed in the WebView's URL box which must receive the key press immediatelly

				return base.ShouldOverrideKeyEvent(view, e);
			}

			#endregion
		}

		/// <summary>
		/// Web view with scripts, DOM storage and databases enabled, used for HTML documents, the
		/// image editor and the web PDF viewer.
		/// </summary>
		public class WebViewEx : WebView
		{
			public static string[] SupportedWebFiles = new[] { ".html", ".htm", ".xhtml" };

			public WebViewEx(Context context) : base(context) 
			{
				var settings = this.Settings;
				if (global::Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.JellyBean)
				{
					// File pages may read other files and origins; ReloadDocument turns this off
					// again for plain local documents.
					settings.AllowUniversalAccessFromFileURLs = true;
					settings.AllowFileAccessFromFileURLs = true;

#pragma warning disable 618
					// API 26 is Android O; Safe Browsing is turned off there.
					if (global::Android.OS.Build.VERSION.SdkInt >= (BuildVersionCodes)26 /*BuildVersionCodes.O*/)
						settings.SafeBrowsingEnabled = false;
#pragma warning restore 618
				}
				settings.DatabaseEnabled = true;
				settings.DomStorageEnabled = true;
				settings.JavaScriptEnabled = true;
				settings.JavaScriptCanOpenWindowsAutomatically = true;
			}

			protected WebViewEx(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }

			/// <summary>
			/// On each Down event it asks parent views not to intercept, so drags inside the page
			/// are not taken over by an enclosing scroller.
			/// </summary>
			public override bool OnTouchEvent(MotionEvent e)
			{
				if (e.Action == MotionEventActions.Down)
					this.RequestDisallowInterceptTouchEvent(true);

				return base.OnTouchEvent(e);
			}

			public void FixFileUrl(ref string fileName)
			{
				if (fileName.StartsWith("file:", StringComparison.OrdinalIgnoreCase) &&
#pragma warning disable 618
					global::Android.OS.Build.VERSION.SdkInt < BuildVersionCodes.JellyBean)
#pragma warning restore 618
				{
					int index = fileName.IndexOf('?');
					if (index >= 0)
						fileName = fileName.Substring(0, index);
				}
			}
		};
		internal class WebChromeClientEx : WebChromeClient
		{
			public WebChromeClientEx()
			{
			}

			protected WebChromeClientEx(IntPtr handle, JniHandleOwnership transfer)
				: base(handle, transfer)
			{
			}

			#region WebChromeClient Members
			/// <summary>
			/// Writes page console output to the device log under the "WebView" tag; returning true
			/// marks the message as handled.
			/// </summary>
			public override bool OnConsoleMessage(ConsoleMessage consoleMessage)
			{
				Android.Util.Log.Debug("WebView", string.Format("{0} @ {1}: {2}", consoleMessage.Message(),
					consoleMessage.LineNumber(), consoleMessage.SourceId()));
				return true;
			}

			public override bool OnJsAlert(WebView view, string url, string message, JsResult result)
			{
				// The alert shows a single OK choice, and any selection confirms it so the page
				// continues.
				ActionSelector.Show(view.Context, delegate (int index) { result.Confirm(); }, message, (string)null, new[] { "OK" });
				return true;
			}

			public override bool OnJsConfirm(WebView view, string url, string message, JsResult result)
			{
				ActionSelector.Show(view.Context, delegate (int index)
				{
					// The first button (OK) confirms; any other choice cancels.
					if (index == 0) result.Confirm();
					else result.Cancel();
				}, message, (string)null, new[] { "OK", Renvaren.UI.Platform.GetLocalizedString("Cmd.Cancel") });
				return true;
			}
			#endregion
		}
	}
}
