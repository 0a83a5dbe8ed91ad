/*
 * Shows one document presenter at a time inside a root Grid: an empty signature ink box, a web
 * view, a PDF viewer, an image, a media player, or a file link panel. The private Mode property
 * switches between them by tearing down the old presenter and building the new one. Load either
 * navigates to a URL or local storage path, or copies an input stream into a temp file;
 * ReloadDocument then picks the presenter from the file name and MIME type. Edits come back
 * through OnContentChanged, which marks the view dirty and in image mode may start a resize
 * transform or a web-based image editor driven through a JavaScript bridge with named callbacks. A
 * lazily created document service supplies temp files and raises DocumentReady, which reloads the
 * view, and a separate overlay canvas can float a child view over the content.
 */
namespace Renvaren.UI.WindowsRT
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
    using System.Linq;
	using System.Threading.Tasks;
	using Microsoft.UI.Xaml;
	using Microsoft.UI.Xaml.Controls;
	using Microsoft.UI.Xaml.Input;
	using Microsoft.UI.Xaml.Media;
	using Microsoft.UI.Xaml.Media.Imaging;
	using Windows.ApplicationModel.DataTransfer;
	using Windows.Graphics.Imaging;
	using Windows.Storage;
	using Windows.Storage.FileProperties;
	using Windows.Storage.Streams;
	using Windows.UI.Popups;
	using Windows.Web.Http;
	using Windows.Web.Http.Filters;
    using Controls;
    using Windows.Security.Credentials;
    using System.Threading;
	using System.Text;
	using System.Text.RegularExpressions;

	public class DocumentView : FilterControlBase, IDocumentView2, IDocumentView, IWebDocumentView, IView, IFilterView, IDropTargetView, IDocumentViewAsync, IImageDocumentView, IFormTabView, ICredentialCache
	{
		#region properties

		/// <summary>
		/// Created by CreateJavascriptBridge and kept across mode changes; its WebView is pointed
		/// at each new web view, and set to null when Clear disposes the web view.
		/// </summary>
		private JSBridge _jsBridge;
        private DocumentService _documentService;
		/// <summary>
		/// Path of the current file, relative to the temp folder for streamed, dropped and
		/// service-supplied files, or relative to local storage for local-storage URLs. It stays
		/// null for a signature or a navigated URL, and entering InkBox mode resets it.
		/// </summary>
		private string _filePath;
		/// <summary>
		/// Byte length of the last saved signature; DocumentInfo reports it as FileSize when there
		/// is no file path.
		/// </summary>
		private int _signatureSize;
		private string _mimeType;
		/// <summary>
		/// Sanitized name passed to Load; FileName prefers it over the name taken from _filePath.
		/// </summary>
		private string _originalFileName;
		private Printer m_printer;
		private Grid _layoutRoot;
		private WebDocumentLoadSettings _loadSettings;
        /// <summary>
        /// Only read when CreateContent first builds a web view, so changing the flags does not
        /// affect a web view that already exists.
        /// </summary>
        public WebDocumentLoadSettings LoadSettings
        {
            get => _loadSettings;
            set
            {
                if (value != _loadSettings)
                {
                    _loadSettings = value;
                }
            }
        }

		/// <summary>
		/// Resolution order: the original name, then the last segment of _filePath, then a
		/// signature name whose extension follows SaveSignatureAsImage; a navigated URL yields
		/// null.
		/// </summary>
		public string FileName
		{
			get
			{
				if (!string.IsNullOrEmpty(_originalFileName)) return _originalFileName;
				if (_filePath != null) return Path.GetFileName(_filePath);
                if (this.Mode == DocumentMode.InkBox)
                    return SaveSignatureAsImage ? "Signature.png" : "Signature.svg";
                return null;
			}
		}

		/// <summary>
		/// The stored MIME type counts only while a file path is set; an ink signature with no file
		/// reports PNG or SVG to match FileName.
		/// </summary>
		public string MimeType
		{
			get
			{
				if (_filePath != null) return _mimeType;
                if (this.Mode == DocumentMode.InkBox)
                    return SaveSignatureAsImage ? "image/png" : "image/svg+xml";
                return null;
			}
		}

        public bool SaveSignatureAsImage { get; set; }

		private TextBlock _inkBoxTitle;
        /// <summary>
        /// Until CreateInkPresenter has built the title block, the getter returns null and the
        /// setter is ignored.
        /// </summary>
        public string InkTitle
        {
            get { return _inkBoxTitle?.Text; }
            set
            {
                if (_inkBoxTitle != null)
                    _inkBoxTitle.SetValue(TextBlock.TextProperty, value ?? string.Empty);
            }
        }

		private bool m_bIsReadOnly = false;

        /// <summary>
        /// Also refuses drops in CanDrop, and makes ExecuteAction open files externally without a
        /// change callback.
        /// </summary>
        public bool IsReadOnly
        {
            get {return m_bIsReadOnly;}
            set
            {
                if (m_bIsReadOnly != value)
                {
                    m_bIsReadOnly = value;
                    if (_inkBox != null)
                    {
                        _inkBox.IsReadOnly = m_bIsReadOnly;
                    }
                }
            }
        }

        /// <summary>
        /// Only the ink and cleared modes can be empty; every other mode counts as having content,
        /// even when loading failed. QueryActions defers to the document service when this is true.
        /// </summary>
        public bool IsEmpty
        {
            get
            {
                switch (this.Mode)
                {
                    case DocumentMode.InkBox:
                        return _inkBox?.IsEmpty ?? true;
                    case DocumentMode.Clear:
                        return true;
                }
                return false;
            }
        }

        public float StrokeWidth
        {
            get { return _inkBox?.StrokeWidth ?? 0; }
            set
            {
                if (_inkBox != null)
                    _inkBox.StrokeWidth = value;
            }
        }

        public bool IsDirty { get; set; }

        public string IconName { get; set; }

        public bool HideIcon { get; set; }

        /// <summary>
        /// The label is stored through BaseForm; the setter keeps the current name and replaces
        /// only the label.
        /// </summary>
        public string TabLabel
        {
            get { return BaseForm.GetLabel(this); }
            set { BaseForm.SetNameAndLabel(this, BaseForm.GetName(this), value); }
        }

        private string _explicitUserAgent;
        /// <summary>
        /// The value is stored so that a web view created later in CreateContent receives it as
        /// well.
        /// </summary>
        public string ExplicitUserAgent
        {
            get
            {
                return _explicitUserAgent;
            }
            set
            {
                _explicitUserAgent = value;
                if (_webView != null)
                {
                    _webView.ExplicitUserAgent = value;
                }
            }
        }

        public IForm Form { get; set; }

        public string Name
        {
            get { return BaseForm.GetName(this); }
        }

        private bool _openLinksInBrowser = false;
        /// <summary>
        /// Applies only to EdgeWebView instances; the stored value is also handed to web views
        /// created later.
        /// </summary>
        public bool OpenLinksInBrowser
        {
            get { return _openLinksInBrowser; }
            set
            {
                if (value != _openLinksInBrowser)
                {
                    _openLinksInBrowser = value;
                    (_webView as EdgeWebView)?.OpenLinksInBrowser = value;
                }
            }
        }

        private bool m_isVisible = true;

        /// <summary>
        /// The setter notifies the form on every assignment, even an unchanged one, and needs Form
        /// to be a BaseForm.
        /// </summary>
        public bool IsVisible
        {
            get { return m_isVisible; }
            set
            {
                m_isVisible = value;
                ((BaseForm)this.Form).NotifyChildVisibleChanged(this, value);
            }
        }

        #endregion

		/// <summary>
		/// The root grid must exist before Mode is set, because CreateContent adds the presenter to
		/// it; starting in InkBox mode makes a new view show an empty signature box.
		/// </summary>
		public DocumentView()
		{
            _layoutRoot = new Grid { Background = Platform.AppStyle.ListBackground };
			Mode = DocumentMode.InkBox;

			this.Content = _layoutRoot;
			SizeChanged += DocumentView_SizeChanged;
			// The printer reports its errors through SayError.
			m_printer = new Printer(SayError);
		}

		#region IDropTargetView

		/// <summary>
		/// Handlers are attached or detached only when the value changes, so setting true twice
		/// does not subscribe twice.
		/// </summary>
		public bool IsDropAllowed
		{
			get
			{
				return AllowDrop;
			}
			set
			{
				if (AllowDrop != value)
				{
					AllowDrop = value;
					if (value)
					{
						DragEnter += OnDragEnter;
						Drop += OnDropTarget;
					}
					else
					{
						DragEnter -= OnDragEnter;
						Drop -= OnDropTarget;
					}
				}
			}
		}

		public event EventHandler<DocumentReadyEventArgs> FileDropped;

		/// <summary>
		/// Acts only when the first dropped item is a file. With a FileDropped subscriber, every
		/// dropped file is copied to its own temp file and raised separately; without one, the
		/// first file replaces the current content and arrives back through the service's
		/// DocumentReady in OnDocumentReady.
		/// </summary>
		private async void OnDropTarget(object sender, DragEventArgs e)
		{
			if (CanDrop(e))
			{
                var items = await e.DataView.GetStorageItemsAsync();

                if (items[0] is IStorageFile storageFile)
                {
                    // A local copy of the delegate keeps the loop stable if subscribers change
                    // during the awaits.
                    var evt = FileDropped;
                    if (evt != null)
                    {
                        foreach (var item in items.OfType<IStorageFile>())
                        {
                            DocumentReadyEventArgs filedropped_args = await Renvaren.UI.WindowsRT.DocumentService.PrepareTempFile((IStorageFile)item);

                            evt(this, filedropped_args);
                        }
                    }
                    else
                    {
                        // The view is reset to an empty ink box before the service delivers the
                        // new file.
                        Clear();
                        ((DocumentService)DocumentService).OnDocumentReady((IStorageFile)storageFile, null);
                    }
                }
            }
		}

		private void OnDragEnter(object sender, DragEventArgs e)
		{
			if (CanDrop(e))
			{
				e.AcceptedOperation = DataPackageOperation.Copy;
			}
			else
			{
				e.AcceptedOperation = DataPackageOperation.None;
			}
		}

		/// <summary>
		/// Read-only views refuse every drop, and only payloads carrying storage items are
		/// accepted.
		/// </summary>
		private bool CanDrop(DragEventArgs e)
		{
			return !IsReadOnly && e.DataView.Contains(StandardDataFormats.StorageItems);
		}

		/// <summary>
		/// Checks the extension first, then any MIME type containing "html", then an exact
		/// "text/plain" ignoring case. Example: "notes.TXT" matches by extension; a null name with
		/// "application/xhtml+xml" matches by the "html" test.
		/// </summary>
		private static bool IsHtmlOrText(string fileName, string mimeType)
		{
			if (HasExtension(fileName, ".htm", ".html", ".xhtml", ".txt"))
				return true;
			if (mimeType != null && mimeType.Contains("html"))
				return true;
			return string.Compare(mimeType, "text/plain", StringComparison.OrdinalIgnoreCase) == 0;
		}

        #endregion

        #region events

        private void DocumentView_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			CenterImage(ImagePresenter);
		}

		/// <summary>
		/// A bitmap that fits inside the control keeps its natural size, and a larger one scales
		/// uniformly. Example: 800x600 in a 1024x768 control gives Stretch.None; in 640x480 it
		/// gives Uniform. Sources other than BitmapImage are left alone.
		/// </summary>
		private void CenterImage(Image imgPresenter)
		{
			if (imgPresenter != null)
			{
				var bmp = imgPresenter.Source as BitmapImage;
				if (bmp == null) return;

				imgPresenter.Stretch = bmp.PixelWidth <= ActualWidth && bmp.PixelHeight <= ActualHeight
					? Stretch.None
					: Stretch.Uniform;
			}
		}

		/// <summary>
		/// Ink events outside ink mode are ignored; in ink mode the change is reported and the
		/// title is shown or hidden.
		/// </summary>
		private void inkBox_ContentChanged(object sender, EventArgs e)
		{
            if (Mode == DocumentMode.InkBox)
            {
                OnContentChanged();

                ResetInkTitle();
            }
		}

		/// <summary>
		/// Assumes _inkBox exists whenever the title does; CreateInkPresenter creates both.
		/// </summary>
		private void ResetInkTitle()
        {
            if (_inkBoxTitle != null)
                _inkBoxTitle.Visibility = (_inkBox.IsEmpty) ? Visibility.Visible : Visibility.Collapsed;
        }
        
		public event EventHandler ContentChanged;

		/// <summary>
		/// Marks the view dirty and, in file mode, appends '*' to the link text. In image mode with
		/// guardImgProps true, the enforcement rules run: EditImage opens the editor in forced crop
		/// mode, while ChangeRatio or RescaleIfLarger start ResizeIfNeeded and return early.
		/// ResizeIfNeeded calls back with false after the transform, so ContentChanged is raised
		/// once and the resize does not repeat.
		/// </summary>
		private void OnContentChanged(bool guardImgProps = true)
		{
            IsDirty = true;

            if (Mode == DocumentMode.File)
			{
				SetFilePresenterText(FileName + "*");
			}
			else if (guardImgProps && Mode == DocumentMode.Image)
			{
                // EditImage must match the whole mode value, while the resize flags are tested one
                // by one with a bitwise mask.
                if (EnforcementMode == ImageViewMode.EditImage)
                {
					_imgEditorForceCropMode = true;
					InitImageEditor();
                }
                else if ((EnforcementMode & (ImageViewMode.ChangeRatio | ImageViewMode.RescaleIfLarger)) != 0)
                {
                    ResizeIfNeeded();
                    return;
                }
			}

			ContentChanged?.Invoke(this, EventArgs.Empty);
		}

        /// <summary>
        /// Rewrites the temp image through CalcImageTransfom. A failure shows a localized message,
        /// but the document is still reloaded and the change is raised with the guard off.
        /// </summary>
        private async void ResizeIfNeeded()
        {
            try
            {
                await ((DocumentService)DocumentService).TransformImageAsync(_filePath, CalcImageTransfom);
            }
            catch (Exception ex)
            {
                Form?.MessageBox(null, string.Format("{0}:\n{1}",Renvaren.UI.Platform.GetLocalizedString("ImageEditor.Err.TransformFailed"), ex.Message), true, null, Renvaren.UI.Platform.GetLocalizedString("Cmd.Ok"));
            }
            await ReloadDocument();
            OnContentChanged(false);
		}

        /// <summary>
        /// Fills the transform's scaled size and crop bounds and returns false when nothing needs
        /// changing. The size limits count only when RescaleIfLarger is set, and the ratio only
        /// when ChangeRatio is set and DesiredRatio is neither NaN nor zero. A negative ratio takes
        /// its magnitude and flips it to match the image's orientation.
        /// </summary>
        private bool CalcImageTransfom(int imgW, int imgH, BitmapTransform transform)
        {
            int maxW = MaxImageWidth, maxH = MaxImageHeight;
            if ((EnforcementMode & ImageViewMode.RescaleIfLarger) == 0)
                maxW = maxH = 0;
            double ratio = (EnforcementMode & ImageViewMode.ChangeRatio) != 0 ? DesiredRatio : double.NaN;
            if (!double.IsNaN(ratio) && ratio != 0)
            {
                double currentRatio = (double)imgW / imgH;
                // Example: ratio -1.5 on a 600x800 portrait image (current 0.75) becomes 1.5, and
                // because 1.5 > 1 while 0.75 < 1 it becomes about 0.667.
                if (ratio < 0)
                {
                    ratio = -ratio;
                    if (ratio < 1 && currentRatio > 1 || ratio > 1 && currentRatio < 1)
                        ratio = 1 / ratio;
                }
                // A tolerance of 0.001 treats nearly matching ratios as already correct, so no
                // crop is made for them.
                if (Math.Abs(currentRatio - ratio) > 0.001)
                {
                    int w = imgW, h = imgH;
                    // Only the dimension in excess is cropped. Example: 1000x500 at ratio 1 has
                    // current ratio 2, so w = round(500 * 1) = 500 and h stays 500.
                    if (currentRatio > ratio)
                        w = (int)Math.Round(imgH * ratio);
                    else
                        h = (int)Math.Round(imgW / ratio);

                    // The scale comes from the cropped size, and the full image is scaled by the
                    // same factor. Example: crop 500x500 with maxW 250 gives scale 0.5, so the
                    // image becomes 500x250 and the crop 250x250.
                    if (maxW > 0 || maxH > 0)
                    {
                        double scale = Math.Min(
                                maxW > 0 && w > maxW ? (double)maxW / w : 1,      // inverse resize
                                maxH > 0 && h > maxH ? (double)maxH / h : 1
                            );
                        imgW = (int)Math.Round(imgW * scale);
                        imgH = (int)Math.Round(imgH * scale);
                        w = (int)Math.Round(w * scale);
                        h = (int)Math.Round(h * scale);
                    }
                    // The bounds are in scaled pixels and centered; in the example above X = (500
                    // - 250) / 2 = 125 and Y = 0.
                    transform.ScaledWidth = (uint)imgW;
                    transform.ScaledHeight = (uint)imgH;
                    transform.Bounds = new BitmapBounds
                    {
                        X = ((uint)(imgW - w)) / 2,
                        Y = ((uint)(imgH - h)) / 2,
                        Width = (uint)w,
                        Height = (uint)h
                    };
                    return true;
                }
            }
            // Without a ratio change, each dimension is clamped on its own. Example: 4000x3000
            // with only maxW 1000 gives a scaled size of 1000x3000.
            if (maxW > 0 || maxH > 0)
            {
                transform.ScaledWidth = (uint)Math.Min(imgW, maxW > 0 ? maxW : int.MaxValue);
                transform.ScaledHeight = (uint)Math.Min(imgH, maxH > 0 ? maxH : int.MaxValue);
                return true;
            }
            return false;
        }

        #endregion

        #region content handling

        /// <summary>
        /// Assigning the current mode does nothing, so reloading a document of the same kind reuses
        /// its presenter. On a change, DestroyContent runs before _mode is updated because it
        /// cleans up according to the old mode.
        /// </summary>
        private DocumentMode Mode
		{
			get { return _mode; }
			set
			{
				if (_mode != value)
				{
					DestroyContent();
					_mode = value;
					CreateContent();
				}
			}
		}

		private enum DocumentMode { Clear, InkBox, WebView, Image, Pdf, Media, File }
		private DocumentMode _mode;

		private INativeWebView _webView;
		private Renvaren.Controls.InkBox _inkBox;
		
		private HyperlinkButton _fileNameLink;
		private HttpBaseProtocolFilter _protocolFilter;
		private static bool CustomCodePageRegistered;

		/// <summary>
		/// Builds the presenter for _mode and adds it as the root grid's first child, which the
		/// page access helpers rely on. Entering InkBox discards the file path, signature size and
		/// original name. The web view is created once and reused across mode switches until Clear
		/// disposes it. Clear mode adds nothing.
		/// </summary>
		private void CreateContent()
		{
			UIElement content = null;

			switch (_mode)
			{
				case DocumentMode.InkBox:
					_filePath = null;
                    _signatureSize = 0;
					_originalFileName = null;
					content = CreateInkPresenter();
					break;
				case DocumentMode.WebView:
                    if (_webView == null)
                    {
                        if (Platform.ChromiumEdgeBrowser)
                        {
                            // Changes _loadSettings itself, so the Edge flag stays set for later
                            // reads.
                            _loadSettings |= WebDocumentLoadSettings.UseEdgeWebView;
                        }
						_webView = WebViewFactory.Create(_loadSettings.HasFlag(WebDocumentLoadSettings.UseEdgeWebView));
       					_webView.ExplicitUserAgent = ExplicitUserAgent;
						var ewv = _webView as EdgeWebView;
						if (ewv != null)
							ewv.OpenLinksInBrowser = _openLinksInBrowser;
					}
                    if (_jsBridge != null)
						_jsBridge.WebView = _webView;

					content = (UIElement)_webView;
					break;
				case DocumentMode.Pdf:
					content = new Renvaren.Controls.PdfViewer();
					break;
				case DocumentMode.Image:
					content = new Image();
					((Image)content).Stretch = Stretch.Uniform;
					break;
				case DocumentMode.Media:
					content = new MediaPlayerViewController();
					break;
				// The icon is the file's thumbnail when the temp file exists and a paper clip
				// otherwise; clicking the link opens the file externally.
				case DocumentMode.File:
				{
					var bgBrush = Platform.AppStyle.FormItemBackground;
					var layoutRoot = new StackPanel();
					content = layoutRoot;
					layoutRoot.Margin = new Thickness(20);
					layoutRoot.Background = bgBrush;
					layoutRoot.VerticalAlignment = VerticalAlignment.Center;
					layoutRoot.HorizontalAlignment = HorizontalAlignment.Center;
					var icon = new Image();
					icon.Stretch = Stretch.Uniform;
					icon.MaxHeight = 128;
					icon.HorizontalAlignment = HorizontalAlignment.Center;

					if (Renvaren.UI.WindowsRT.DocumentService.TempFileExists(_filePath))
					{
						LoadFileIcon(_filePath, icon);
					}
					else
					{
						icon.Source = GetPaperClipIcon();
					}

					layoutRoot.Children.Add(icon);

					var fileLink = new HyperlinkButton();
					fileLink.FontSize = 17;
					fileLink.Foreground = Platform.AppStyle.FormItemLink;
					fileLink.HorizontalAlignment = HorizontalAlignment.Center;
                    // The link theme follows the background's darkness so the link stays readable.
                    fileLink.RequestedTheme = bgBrush.IsDark ? ElementTheme.Dark : ElementTheme.Light;
					fileLink.Content = FileName ?? string.Empty;
					fileLink.Click += tbFileName_Click;
					layoutRoot.Children.Add(fileLink);
					_fileNameLink = fileLink;
					break;
			   }
			}

			if (content != null)
				_layoutRoot.Children.Add(content);
		}

		/// <summary>
		/// Does nothing when the root grid is empty, and _mode is then not reset to Clear. The ink
		/// box and web view are cleared but kept for reuse. All children are removed, including the
		/// overlay canvas.
		/// </summary>
		private void DestroyContent()
		{
			if (_layoutRoot.Children.Count > 0)
			{
				switch (_mode)
				{
					case DocumentMode.InkBox:
						if (_inkBox != null)
						{
							_inkBox.ContentChanged -= this.inkBox_ContentChanged;
							_inkBox.Clear();
						}
						(_layoutRoot.Children.FirstOrDefault() as Grid)?.Children.Clear();
						break;
					case DocumentMode.WebView:
						if (_webView != null)
						{
							_webView.Clear();
						}
						break;
					case DocumentMode.Pdf:
						PdfViewer?.Clear();
						break;
					case DocumentMode.Image:
						ImagePresenter?.SetValue(Image.SourceProperty, null);
						break;
					case DocumentMode.Media:
						MediaPlayer?.Clear(true);
						break;
					case DocumentMode.File:
						_fileNameLink = null;
						break;
				}
				_layoutRoot.Children.Clear();
				_mode = DocumentMode.Clear;
			}
		}

		private static ImageSource GetPaperClipIcon()
		{
			var uri = new Uri("ms-appx:///Renvaren.UI.WindowsRT/Images/PaperClip.png");
			return new BitmapImage(uri);
		}

		/// <summary>
		/// Any failure, including a file without a thumbnail, falls back to the paper clip icon.
		/// </summary>
		private async void LoadFileIcon(string path, Image destImage)
		{
			try
			{
				StorageFile file = await Renvaren.UI.WindowsRT.DocumentService.GetTempFileAsync(path);
				var thumbnail = await file.GetThumbnailAsync(ThumbnailMode.SingleItem);
				var img = new BitmapImage();
				await img.SetSourceAsync(thumbnail);
				destImage.Source = img;
			}
			catch
			{
				destImage.Source = GetPaperClipIcon();
			}
		}

		#endregion

		#region ink box

		/// <summary>
		/// The ink box and title are created once and reused. The change handler is attached on
		/// every call because DestroyContent detaches it. The editor background is used unless it
		/// equals a zero AppColor.
		/// </summary>
		private Grid CreateInkPresenter()
		{
			var layoutRoot = new Grid();
			if (_inkBox == null)
			{
				_inkBox = new Renvaren.Controls.InkBox();
                _inkBox.StrokeColor = Platform.AppStyle.FormItemForeground;
                _inkBox.Background = Platform.AppStyle.FormItemEditorBackground != (AppColor<SolidColorBrush>)0
                    ? Platform.AppStyle.FormItemEditorBackground
                    : Platform.AppStyle.FormItemBackground;
                _inkBox.IsReadOnly = m_bIsReadOnly;
            }
			_inkBox.ContentChanged += this.inkBox_ContentChanged;
			layoutRoot.Children.Add(_inkBox);
			// A new title starts visible with its default text; a reused title has its visibility
			// recomputed from the ink box.
			if (_inkBoxTitle == null)
			{
				_inkBoxTitle = new TextBlock
				{
					FontSize = 24.0, 
					Foreground = Platform.AppStyle.InkBoxTitleColor,
					Margin = new Thickness(20, 10, 0, 10),
					Text = "Signature",
					VerticalAlignment = VerticalAlignment.Top,
					HorizontalAlignment = HorizontalAlignment.Left
				};
			}
			else
			{
				ResetInkTitle();
			}
			layoutRoot.Children.Add(_inkBoxTitle);
			return layoutRoot;
		}

		#endregion

		#region page access helpers

		/// <summary>
		/// These helpers return null when the first child is a different presenter, for example
		/// after a mode switch.
		/// </summary>
		private Renvaren.Controls.PdfViewer PdfViewer
		{
			get { return _layoutRoot.Children.FirstOrDefault() as Renvaren.Controls.PdfViewer; }
		}

		private Image ImagePresenter
		{
			get { return _layoutRoot.Children.FirstOrDefault() as Image; }
		}

		private MediaPlayerViewController MediaPlayer
		{
			get { return _layoutRoot.Children.FirstOrDefault() as MediaPlayerViewController; }
		}

		/// <summary>
		/// Has no effect outside File mode, because _fileNameLink is set only there.
		/// </summary>
		private void SetFilePresenterText(string fileName)
		{
			if (_fileNameLink != null && fileName != null)
			{
				_fileNameLink.Content = fileName;
			}
		}

		#endregion

		#region load/save

		/// <summary>
		/// Case-insensitive suffix match; a null or empty name never matches. Example: "photo.JPG"
		/// matches ".jpg".
		/// </summary>
		private static bool HasExtension(string fileName, params string[] exts)
        {
            if (!string.IsNullOrEmpty(fileName)) 
                foreach (string ext in exts) {
                    if (fileName.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) 
                        return true;
                }
            return false;
        }

        /// <summary>
        /// A null stream means fileName is a URL: local-storage URLs open as audio, PDF or web
        /// pages, and any other URL is navigated in the web view. With a stream, the name is
        /// sanitized and given an extension, the data is copied to a temp file, and ReloadDocument
        /// picks the presenter. Errors are logged and shown in a dialog.
        /// </summary>
        public void Load(string fileName, string mimeType, Stream input)
		{
			try
			{
				// Pending async loads are cancelled and image loads invalidated before the file
				// state is replaced.
				ClearControl();
                IsDirty = false;
                _mimeType = mimeType;

				if (input == null)
				{
                    string localPath;
                    if (StorageHtmlHelper.IsLocalStorageUrl(fileName, out localPath))
                    {
                        if (HasExtension(localPath, Renvaren.UI.WindowsRT.DocumentService.SupportedAudios))
                        {
                            // Turns the storage path into a relative Windows path; example:
                            // "/docs/a.mp3" becomes "docs\a.mp3".
                            _filePath = localPath.Replace('/', '\\').TrimStart('\\');
                            LoadAudio(false);
                        }
                        else if (HasExtension(localPath, ".pdf") || (mimeType != null && mimeType.Contains("pdf")))
                        {
                            _filePath = localPath.Replace('/', '\\').TrimStart('\\');
                            Mode = DocumentMode.WebView;
                            // The Edge web view shows the PDF straight from its storage URI; other
                            // web views hand the file to the PDF viewer.
                            if (_webView is EdgeWebView)
                            {
                                var url = _webView.MakeStorageUri(_filePath);
                                _webView.Navigate(url);
                            }
                            else 
                                LoadLocalPdf();
                        }
                        else
                        {
                            Mode = DocumentMode.WebView;
                            string url = _webView.MakeStorageUri(localPath);
                            _webView.Navigate(url);
                        }
                    }
                    else
                    {
						Mode = DocumentMode.WebView;

						// A relative or malformed string makes the Uri constructor throw, which
						// the outer catch reports.
						var uri = new Uri(fileName);
						//URL openning is async and hides other condition results
						TryNavigate(uri);
					}
				}
				else
				{
					if (string.IsNullOrWhiteSpace(fileName))
						fileName = Path.GetRandomFileName();

					// Invalid file name characters and '#' become underscores; example:
					// "a:b#c.pdf" becomes "a_b_c.pdf".
					foreach (char c in Path.GetInvalidFileNameChars().Append('#'))
					{
						fileName = fileName.Replace(c, '_');
					}

					// Without an extension, one is taken from the MIME type, or ".dat" is used;
					// example: "report" with an unresolved type becomes "report.dat".
					if (string.IsNullOrEmpty(Path.GetExtension(fileName)))
					{
						string ext = MimeTypeResolver.TryGetExtension(_mimeType);
						fileName += !string.IsNullOrEmpty(ext) ? ext : ".dat"; // resolve Extension from MimeType
					}

					_filePath = ((DocumentService)DocumentService).CreateTempFile(fileName, input);

					SetOriginalFileName(fileName);
					
					// ReloadDocument is not awaited, so Load returns before the presenter is
					// ready; ReloadDocument catches its own exceptions.
					ReloadDocument();
				}
			}
			catch (Exception ex)
			{
				Renvaren.UI.Platform.ExceptionLogger?.Invoke(ex);
				SayError("Failed to load document: " + ex.Message);
			}
		}

        /// <summary>
        /// When credentials are set, an HTTP GET is first sent through the credential filter and
        /// any failure is ignored before navigating. If navigation throws and the URL carries user
        /// info, it retries once without it; the retried URL has no user info, so it cannot retry
        /// again. Otherwise it shows a failure page and logs the error through the bridge.
        /// </summary>
        private async void TryNavigate(Uri uri)
        {
            try
            {
                if (_protocolFilter != null)
                {  
                    try
                    {
                        using (var httpClient = new HttpClient(_protocolFilter))
                        {
                            await httpClient.GetAsync(uri);
                        }
                    }
                    catch
                    {
                        // credetial or 401 exception. Continue using regular navigation...
                    }
                }
                _webView.Navigate(uri.AbsoluteUri);
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(uri.UserInfo))
                {
                    var uriBuilder = new UriBuilder(uri)
                    {
                        UserName = null,
                        Password = null
                    };
                    uri = uriBuilder.Uri;
                    TryNavigate(uri);
                }
                else
                {
                    await _webView.NavigateToString("<b>Failed to open</b>:<br/>" + uri);
                    _jsBridge?.LogError(string.Format("Failed to open URL '{0}': {1}", uri, ex.Message));
                }
            }
		}

		/// <summary>
		/// The filter is created once and each call replaces its credential; Clear disposes it.
		/// </summary>
		void ICredentialCache.SetCredentials(string url, string userName, string password)
		{
			if (_protocolFilter == null)
			{
				_protocolFilter = new HttpBaseProtocolFilter();
			}
			_protocolFilter.ServerCredential = new PasswordCredential(url, userName, password);
		}
		/// <summary>
		/// Keeps only the last path segment; a name that Path cannot parse becomes null.
		/// </summary>
		void SetOriginalFileName(string fileName)
		{
			if (fileName != null)
			{
				try
				{
					fileName = Path.GetFileName(fileName);
				}
				catch
				{
					fileName = null;
				}
			}
			_originalFileName = fileName;
		}

		/// <summary>
		/// Reads the temp text file with the configured code page, falling back to UTF-8 when none
		/// is set or it cannot be loaded. The text is converted to HTML and written in the same
		/// encoding to a new temp file, whose path is returned. Example: "notes.txt" yields
		/// "notes.txt.html".
		/// </summary>
		private string CreateTempHtmlFromPlainText(string filePath)
		{
			var enc = System.Text.Encoding.UTF8;
			var codePage = Renvaren.UI.Platform.DefaultTextViewEncoding;
			if (!string.IsNullOrEmpty(codePage))
			{
				try
				{
                    if (!CustomCodePageRegistered)
                    {
                        // The static flag is set before registering, so registration is attempted
                        // at most once per process, even if it throws.
                        CustomCodePageRegistered = true;
                        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                    }
                    enc = Encoding.GetEncoding(codePage);
				}
				catch
				{
				}
			}
			String text;
			using (var s = Renvaren.UI.WindowsRT.DocumentService.OpenTempFile(filePath,
				FileMode.Open,
				FileAccess.Read,
				FileShare.ReadWrite))
			using (var reader = new StreamReader(s, enc))
				text = reader.ReadToEnd();
			text = ConvertTextToHtml(text, null);
			using (var input = new MemoryStream(enc.GetBytes(text)))
				return DocumentService.CreateTempFile(filePath + ".html", input);
		}

		/// <summary>
		/// The source is created lazily; ClearControl cancels and drops it, so running loads see
		/// cancellation and the next load gets a new token.
		/// </summary>
		private CancellationToken AsyncLoadCancelToken
		{
			get
			{
				if (_loadCTS == null)
				{
					_loadCTS = new CancellationTokenSource();
				}
				return _loadCTS.Token;
			}
		}

        /// <summary>
        /// Checks in order: SVG goes to the ink box, HTML or text to the web view, then PDF, images
        /// and audio, with each branch returning early. Anything unmatched, or any exception, ends
        /// in File mode with the link. FileName and MimeType supply the name and type, so an
        /// original name passed to Load takes priority.
        /// </summary>
        private async System.Threading.Tasks.Task ReloadDocument()
		{
			try
			{
				ClearImageEditor();
				string fileName = FileName;
				string mimeType = this.MimeType;

				if (HasExtension(fileName, ".svg") || mimeType != null && mimeType.Equals("image/svg+xml", StringComparison.OrdinalIgnoreCase))
				{
					Mode = DocumentMode.InkBox;
					using (var s = Renvaren.UI.WindowsRT.DocumentService.OpenTempFile(_filePath,
						FileMode.Open,
						FileAccess.Read,
						FileShare.ReadWrite))
						_inkBox.Load(s);
                    ResetInkTitle();
					return;
				}

				if (IsHtmlOrText(fileName, mimeType))
				{
					Mode = DocumentMode.WebView;
					// Plain text is converted to an HTML temp file first, while HTML files are
					// navigated directly.
					var filePath = HasExtension(fileName, ".txt") || mimeType != null && mimeType.Equals("text/plain", StringComparison.OrdinalIgnoreCase)
						? CreateTempHtmlFromPlainText(_filePath)
						: _filePath;
					string url = _webView.MakeStorageUri(filePath);
					_webView.Navigate(url);
					return;
				}

				// A PDF is recognised by its extension or by any MIME type containing "pdf".
				if (HasExtension(fileName, ".pdf") || (mimeType != null && mimeType.Contains("pdf")))
				{
					//LoadPdf() will cancel the task by throw so whole ReloadDocument is canceled before setting SetFilePresenterText    
					try
					{
                        Mode = DocumentMode.WebView;
                        if (_webView is EdgeWebView)
                        {
                            var url = _webView.MakeStorageUri(_filePath);
                            _webView.Navigate(url);
                        }
                        else
							await LoadPdf();
					}
					catch (OperationCanceledException)
					{
						return; 
					}
					return;
				}

				// Images are recognised by MIME type or by one of the service's supported
				// extensions.
				if (MimeTypeResolver.IsImageMimeType(mimeType) || HasExtension(fileName, Renvaren.UI.WindowsRT.DocumentService.SupportedImages))
				{
					LoadImage();
					return;
				}

                if (HasExtension(fileName, Renvaren.UI.WindowsRT.DocumentService.SupportedAudios))
                {
                    LoadAudio(true);
                    return;
                }
			}
			catch (Exception ex)
			{
				// Example: the message "Bad format (details)" becomes the title "Bad format ".
				string title = ex.Message.Split('(')[0];  //remove the constructor
				Form.MessageBox(null, title, true, null, Renvaren.UI.Platform.GetLocalizedString("Cmd.Ok"));
			}

			// Reached for unknown types and after errors; the file is shown as a link that can be
			// opened externally.
			Mode = DocumentMode.File;
			SetFilePresenterText(FileName);
		}

		/// <summary>
		/// Escapes angle brackets, turns line breaks into &lt;br/&gt;, wraps the text in a
		/// monospace div with an optional id, then turns URLs into links. "\r\n" is replaced before
		/// "\n", so a CRLF gives one break. Example: "a&lt;b\nc" becomes "&lt;div
		/// style='font-family:monospace' &gt;a&amp;lt;b&lt;br/&gt;c&lt;/div&gt;".
		/// </summary>
		static string ConvertTextToHtml(string desc, string bodyElementId)
		{
			StringBuilder sb = new StringBuilder(desc);
			sb.Replace("<", "&lt;");
			sb.Replace(">", "&gt;");
			sb.Replace("\r\n", "<br/>");
			sb.Replace("\n", "<br/>");
			sb.Insert(0, '>');
			if (!string.IsNullOrEmpty(bodyElementId))
			{
				sb.Insert(0, '\'');
				sb.Insert(0, bodyElementId);
				sb.Insert(0, " id='");
			}
			sb.Insert(0, "<div style='font-family:monospace' ");
			sb.Append("</div>");
			desc = sb.ToString();
			desc = ConvertUrlsToLinks(desc);
			return desc;
		}
        static string ConvertUrlsToLinks(string msg)
        {
            // The URL match ends at whitespace or an angle bracket. Because escaping has already
            // run, a match can pick up trailing entity text such as "&lt".
            string regex = @"(http|https|ftp|file|mobilecrm)\://[^ \f\n\r\t\v<>]+";
            Regex r = new Regex(regex, RegexOptions.IgnoreCase);
            // Quotes in a matched URL become &quot; in both the href and the link text, and the
            // link opens in a new target.
            return r.Replace(msg, (m) => string.Format("<a href=\"{0}\" title=\"Click to open in a new window or tab\" target=\"&#95;blank\">{0}</a>", m.ToString().Replace("\"", "&quot;")));
        }
        /// <summary>
        /// Returns an absolute path under the app's temp folder or its local folder.
        /// </summary>
        static string GetLocalOrTempPath(string fileName, bool isTempFile)
		{
			StorageFolder folder;
			if (isTempFile)
				folder = ApplicationData.Current.TemporaryFolder;
			else
				folder = ApplicationData.Current.LocalFolder;
			return Path.Combine(folder.Path, fileName);
		}


		private CancellationTokenSource _loadCTS;

		/// <summary>
		/// The token is taken before switching modes; if the view is cleared while the file opens,
		/// the viewer is not loaded.
		/// </summary>
		private async Task LoadPdf()
		{
			CancellationToken ct = AsyncLoadCancelToken;

			Mode = DocumentMode.Pdf;
			var stream = await Renvaren.UI.WindowsRT.DocumentService.OpenTempFileAsync(_filePath, ct);
			if (!ct.IsCancellationRequested)
			{
                await this.PdfViewer.Load(stream, ct);
			}
		}

		/// <summary>
		/// Opens the file from the app's local folder; cancellation surfaces as
		/// OperationCanceledException from the awaited calls.
		/// </summary>
		private async Task LoadLocalPdf()
		{
			CancellationToken ct = AsyncLoadCancelToken;

			Mode = DocumentMode.Pdf;
            StorageFolder localFolder = ApplicationData.Current.LocalFolder;
            var file = await localFolder.GetFileAsync(_filePath).AsTask(ct);

			var stream = await file.OpenReadAsync().AsTask(ct);
			await PdfViewer.Load(stream, ct);
		}

		/// <summary>
		/// Streamed audio plays from the temp folder, and local-storage URLs play from the local
		/// folder.
		/// </summary>
		private void LoadAudio(bool isTempFile)
		{
			Mode = DocumentMode.Media;
            var player = MediaPlayer;
            if (player != null)
            {
                player.Path = GetLocalOrTempPath(_filePath, isTempFile);
            }
		}

		/// <summary>
		/// The whole temp file is copied into memory so the file handle is closed before decoding;
		/// the loader id marks this as the newest image load.
		/// </summary>
		private void LoadImage()
		{
            Mode = DocumentMode.Image;
            MemoryStream ms;
            using (var s = Renvaren.UI.WindowsRT.DocumentService.OpenTempFile(_filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite))
            {
                ms = new MemoryStream((int)s.Length);
                s.CopyTo(ms); //we must guard thread safety, otherwise BitmapImage will not accept isolated memory stream. 
            }
            int loaderId = ++m_sLoaderId;
			SetImageSource(ms, loaderId);
		}

		/// <summary>
		/// Generation counter bumped by LoadImage and ClearControl; SetImageSource drops its result
		/// if the counter has moved on meanwhile.
		/// </summary>
		private int m_sLoaderId;

		/// <summary>
		/// A PNG with a colorization chunk is first recolored with the list foreground. The header
		/// is decoded on a worker thread to read the oriented size, and the decode size is then
		/// capped to the window along the axis that overflows more. Example: 4000x2000 in a
		/// 1000x800 window gives ratioX 4 and ratioY 2.5, so DecodePixelWidth is 1000. Errors are
		/// ignored, and the memory stream is disposed in every case.
		/// </summary>
		private void SetImageSource(MemoryStream ms, int loaderId)
		{
			try
			{
				var ras = ms.AsRandomAccessStream();
                if (ImageFactory.PngChunkReader.HasColorizationChunk(ms)) {
                    Task.Run(async () => {
                        await ImageFactory.ColorizeImage(ras, (int)Platform.AppStyle.ListForeground);
                    }).Wait(); 
				}

				// The decoder is created on a worker thread and the result is waited for
				// synchronously.
				var decoder = Task.Run(() => BitmapDecoder.CreateAsync(ras)).Result.GetAwaiter().GetResult();

				if (loaderId != m_sLoaderId)
				{
					return;
				}

				Windows.Foundation.Rect bounds = BaseApplication.GetCurrentWindow().Bounds;
				double ratioX = decoder.OrientedPixelWidth / bounds.Width;
				double ratioY = decoder.OrientedPixelHeight / bounds.Height;

				var bmp = new BitmapImage { CreateOptions = BitmapCreateOptions.IgnoreImageCache };

				if (ratioX > ratioY)
				{
					if (ratioX > 1) bmp.DecodePixelWidth = (int)Math.Ceiling(bounds.Width);
				}
				else
				{
					if (ratioY > 1) bmp.DecodePixelHeight = (int)Math.Ceiling(bounds.Height);
				}

				// The decoder has read from the stream, so it is rewound before the bitmap reads
				// it.
				ras.Seek(0);
				bmp.SetSource(ras);

				// Checked again before touching the presenter, so a newer load or a clear wins.
				if (loaderId != m_sLoaderId)
				{
					return;
				}

				var imgPresenter = ImagePresenter;
				if (imgPresenter != null)
				{
					imgPresenter.Source = bmp;
					CenterImage(imgPresenter);
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				ms.Dispose();
			}
		}

		/// <summary>
		/// In ink mode the signature is written as PNG or SVG, and its size is taken from
		/// output.Length, so the output must support Length. Otherwise the temp file is copied to
		/// the output; copy errors are ignored, and nothing is written when there is no file.
		/// </summary>
		public void Save(Stream output)
		{
			if (Mode == DocumentMode.InkBox)
			{
				if (SaveSignatureAsImage)
					_inkBox.SaveAsPng(output);
				else
					_inkBox.Save(output);
                _signatureSize = (int)output.Length;
			}
			else if (_filePath != null)
			{
                try
				{
					using (var file = Renvaren.UI.WindowsRT.DocumentService.OpenTempFile(_filePath,
						FileMode.Open,
						FileAccess.Read,
						FileShare.ReadWrite))
					{
						file.CopyTo(output);
					}
				}
				catch
				{
				}
			}
		}
		#endregion

		#region document service

		/// <summary>
		/// File, ink, editor, print and clipboard actions are handled here, and anything else goes
		/// to the document service.
		/// </summary>
		public void ExecuteAction(DocumentAction action)
		{
			if (action == DocumentAction.Clear)
			{
				Clear();
			}
			else if (action == DocumentAction.CaptureInk)
			{
				Mode = DocumentMode.InkBox;
			}
			else if (action == DocumentAction.EditImage)
			{
				InitImageEditor();
			}
			else if (action == DocumentAction.OpenExternal)
			{
				// Only an editable view passes OnDocumentChanged, so changes made in the external
				// app reload the view.
				this.DocumentService.ExecuteSendAction(action, _filePath, this.MimeType, IsReadOnly ? null : OnDocumentChanged);
			}
			else if (action == DocumentAction.Download)
			{
				// The export uses Save to write the content.
				Renvaren.UI.WindowsRT.DocumentService.ExportFileAsync(_filePath, Save);
			}
			else if (action == DocumentAction.Copy)
			{
				Renvaren.UI.WindowsRT.DocumentService.AddFileToClipboardAsync(_filePath);
			}
			else if (action == DocumentAction.Print)
			{
				this.PrintFileAsync();
			}
			else
			{
				DocumentService.ExecuteAction(action);
			}
		}

        /// <summary>
        /// Reloads after an external change and then raises the change with the image guard on.
        /// </summary>
        private async void OnDocumentChanged()
        {
            if (_filePath != null)
            {
                await ReloadDocument();
                OnContentChanged();
            }
        }

		private async void PrintFileAsync()
		{
			// The WebView PrintManager.ShowPrintUIAsync must be called from a code that
			// is invoked from the interface i.e. not through another awaitable task.
			//
			// WebView.CoreWebView2.ShowPrintUIAsync: Call this method from a call handling your UI activation,
			// for example a button or app bar command handler. If you call this method from a code path that's
			// asynchronously invoked, for example ExecuteScriptAsync, it throws an exception indicating the
			// user is not prompted for print.
			//https://docs.microsoft.com/en-us/dotnet/api/microsoft.web.webview2.core.corewebview2.showprintuiasync?view=webview2-dotnet-1.0.864.35&viewFallbackFrom=winrt-experimental

			try
			{
				// Unregistering first keeps repeated print commands from registering twice.
				m_printer.UnregisterForPrinting();
				m_printer.RegisterForPrinting();

				m_printer.PreparePrintCanvas(Form);

				bool ready;
				// The wait indicator stays up only while content is prepared and closes before the
				// print dialog shows.
				using (Form.ShowPleaseWait("Preparing"))
				{
					ready = await m_printer.PreparePrintContent(_filePath, DocumentInfo.DocumentKind, _webView);
				}
				if (ready)
				{
					await m_printer.ShowPrintUIAsync();
				}
			}
			catch (Exception e)
			{
				SayError(e);
			}
        }

        /// <summary>
        /// An empty view reports the service's actions. Otherwise Clear is always offered, file
        /// actions only when there is a file, and image editing only in image mode; a navigated URL
        /// gets only Clear.
        /// </summary>
        public DocumentAction QueryActions()
		{
			if (IsEmpty)
				return DocumentService.QueryActions();

			var actions = DocumentAction.Clear;

			if (_filePath != null)
			{
				actions |= DocumentAction.OpenExternal | DocumentAction.Download | DocumentAction.Copy | DocumentAction.Print;
				if (Mode == DocumentMode.Image)
				{
					actions |= DocumentAction.EditImage | DocumentAction.ResizeImage;
				}
			}
			return actions;
		}

		/// <summary>
		/// Built fresh on every read, and it opens the temp file to measure its size. Without a
		/// file it reports the signature size. The kind is Image whenever the presenter holds a
		/// BitmapImage, otherwise it follows the mode, and the size is -1x-1 while the bitmap is
		/// not yet decoded.
		/// </summary>
		public DocumentInfo DocumentInfo
		{
			get
			{
				var bitmap = ImagePresenter?.Source as BitmapImage;
				var info = new DocumentInfo();
				if (_filePath != null)
				{
					try
					{
						using (var file = Renvaren.UI.WindowsRT.DocumentService.OpenTempFile(_filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
						{
							info.FileSize = (int)file.Length;
						}

						info.DocumentKind = DocumentKind.File;
					}
					catch { }
				}
				else
				{
					info.FileSize = _signatureSize;
				}

				//silverlight dimensions are read asynchronously with BitmapSource.PixelWidth
				var iw = bitmap != null ? bitmap.PixelWidth : 0; 

				if (bitmap != null)
				{
                    info.DocumentKind = DocumentKind.Image;

					if (iw == 0)
					{
						info.ImageWidth = -1;
						info.ImageHeight = -1;
					}
					else
					{
						info.ImageWidth = bitmap.PixelWidth;
						info.ImageHeight = bitmap.PixelHeight;
					}

				}
				else if (Mode == DocumentMode.InkBox)
				{
					info.DocumentKind = DocumentKind.Binary;
				}
				else if (Mode == DocumentMode.WebView)
				{
					info.DocumentKind = DocumentKind.Web;
				}
				else if (Mode == DocumentMode.File)
				{
					info.DocumentKind = DocumentKind.File;
				}

				return info;
			}
		}

        /// <summary>
        /// Created on first access with the current Form, and its DocumentReady event is subscribed
        /// only then, so it is subscribed once.
        /// </summary>
        public IDocumentService DocumentService
        {
            get
            {
                if (_documentService == null)
                {
                    _documentService = new DocumentService(Form);
                    _documentService.DocumentReady += this.OnDocumentReady;
                }
                return _documentService;
            }
        }

		#endregion

		#region IDocumentView2

        /// <summary>
        /// Values of 0 or less mean no limit, both for the resize transform and for the editor.
        /// </summary>
        public int MaxImageWidth { get; set; }

		public int MaxImageHeight { get; set; }

		/// <summary>
		/// Width divided by height; a negative value accepts either orientation, and 0 or NaN means
		/// no ratio.
		/// </summary>
		public double DesiredRatio { get; set; }

		public ImageViewMode EnforcementMode { get; set; }

        /// <summary>
        /// Resizes at quality 0.9; on success the reload is not awaited and the change is raised
        /// with the image guard on.
        /// </summary>
        public bool ResizeImage(int width, int height)
        {
            if (DocumentService.ResizeImage(_filePath, width, height, 0.9f))
            {
              ReloadDocument();
              OnContentChanged();
              return true;
            }
            return false;
        }

        /// <summary>
        /// Forces web view mode, creates the bridge once per view, and attaches it to the current
        /// web view.
        /// </summary>
        public IJavascriptBridge CreateJavascriptBridge()
        {
            Mode = DocumentMode.WebView;
            if (_jsBridge == null)
                _jsBridge = new JSBridge(Form);
            _jsBridge.WebView = _webView;
            return _jsBridge;
        }

        #endregion

        #region image editor

        /// <summary>
        /// Cancels loads, forgets the file and original name, clears the service and the ink,
        /// detaches the editor and invalidates image loads; the mode is left unchanged.
        /// </summary>
        private void ClearControl()
        {
            if (_loadCTS != null)
            {
                _loadCTS.Cancel();
                _loadCTS = null;
            } 
            _filePath = null;
            _originalFileName = null;
            _documentService?.Clear();
            ClearImageEditor();
            _inkBox?.Clear();
			++m_sLoaderId;
        }

        private bool _isImageEditorActive;
        private bool _imgEditorForceCropMode;
		/// <summary>
		/// Runs only while the editor is active; it detaches the loaded handler and clears the six
		/// callbacks by registering null.
		/// </summary>
		private void ClearImageEditor()
		{
			if (_isImageEditorActive)
			{
				if (_jsBridge != null)
				{
					_jsBridge.DocumentLoaded -= ImageEditorLoaded;
					_jsBridge.RegisterCallback("makeEntityDirty", null);
					_jsBridge.RegisterCallback("showLoad", null);
					_jsBridge.RegisterCallback("hideLoad", null);
					_jsBridge.RegisterCallback("loadFailed", null);
					_jsBridge.RegisterCallback("editorClosed", null);
					_jsBridge.RegisterCallback("handleExportedImage", null);
				}
				_isImageEditorActive = false;
			}
		}

		/// <summary>
		/// Ends in an empty ink box. The web view and credential filter are disposed, so the next
		/// web load creates new ones, and the bridge is detached first. The change is raised with
		/// the image guard off.
		/// </summary>
		public void Clear()
		{
			ClearControl();
			Mode = DocumentMode.InkBox;

			if (_webView is IDisposable webview)
			{
				if (_jsBridge != null)
					_jsBridge.WebView = null;

				webview.Dispose();
				_webView = null;
			}

			if (_protocolFilter != null)
			{
				_protocolFilter.Dispose();
				_protocolFilter = null;
			}
			OnContentChanged(false);
		}

        /// <summary>
        /// Forces the Edge web view, switches to web view mode, registers the editor callbacks and
        /// navigates to the editor page, where ImageEditorLoaded sends the image. The savingDialog
        /// local is shared by the callbacks: showLoad opens a wait indicator, and hideLoad,
        /// loadFailed and handleExportedImage close it.
        /// </summary>
        private void InitImageEditor()
        {
            IDisposable savingDialog = null;

			LoadSettings |= WebDocumentLoadSettings.UseEdgeWebView;
            Mode = DocumentMode.WebView;
			IJavascriptBridge bridge = CreateJavascriptBridge();

            bridge.RegisterCallback("makeEntityDirty", (data, success, failure) =>
            {
                OnContentChanged(guardImgProps: false);
                success("null");
            });

            bridge.RegisterCallback("showLoad", (data, success, failure) =>
            {
                savingDialog = Form.ShowPleaseWait("");
            });
            bridge.RegisterCallback("hideLoad", (data, success, failure) =>
            {
				if (savingDialog != null)
				{
					savingDialog.Dispose();
					savingDialog = null;
				}
            });
            bridge.RegisterCallback("loadFailed", (data, success, failure) =>
            {
				if (savingDialog != null)
				{
					savingDialog.Dispose();
					savingDialog = null;
				}
				Form.MessageBox(_ => { }, Renvaren.UI.Platform.GetLocalizedString("ImageEditor.Err.LoadFailed"), true, null, Renvaren.UI.Platform.GetLocalizedString("Cmd.Ok"));
            });
			bridge.RegisterCallback("editorClosed", async (data, success, failure) =>
			{
				await ReloadDocument();
                OnContentChanged(guardImgProps: false);
			});
			bridge.RegisterCallback("handleExportedImage", (data, success, failure) =>
            {
                MemoryStream stream;
                // The data is a data URL, and the base64 text follows the first comma; example:
                // "data:image/png;base64,AAAA" gives "AAAA". Without a comma, IndexOf returns -1,
                // so the whole string is decoded.
                var s = data.Substring(data.IndexOf(",") + 1);
                stream = new MemoryStream(System.Convert.FromBase64String(s));
                // The exported image goes into a new temp file under the current FileName, and
                // _filePath is switched to it.
                _filePath = _documentService.CreateTempFile(FileName, stream);
				if (savingDialog != null)
				{
					savingDialog.Dispose();
					savingDialog = null;
				}
                ReloadDocument();
                OnContentChanged(guardImgProps: false);
				// The continuation left by FlushChangesAsync is called once with null and then
				// cleared.
				if (_editImageSaved != null)
					_editImageSaved(null);
                _editImageSaved = null;
            });

            bridge.DocumentLoaded += ImageEditorLoaded;

            string url = bridge.MakeContentUrl(Renvaren.UI.Platform.ImageEditorContentPage);

            if (_webView != null)
            {
				(_webView as EdgeWebView)?.InitVirtualStorageHosts();
                _webView.Navigate(url);
            }
            _isImageEditorActive = true;
        }
       
        /// <summary>
        /// Responds only to this view's bridge and only when a file is loaded, and unsubscribes
        /// itself so later page loads do not resend the image. Backslashes and quotes are escaped
        /// for the single-quoted script strings, and numbers use the invariant culture so decimals
        /// keep a point. Limits of 0 or less and a ratio of 0 or NaN are sent as null, and forced
        /// crop is cleared after one use.
        /// </summary>
        private void ImageEditorLoaded(object sender, DocumentLoadedEventArgs args)
        {
            var jsb = (IJavascriptBridge)sender;
            if (jsb == _jsBridge && !string.IsNullOrEmpty(_filePath))
            {
                jsb.DocumentLoaded -= ImageEditorLoaded;
                using (var s = Renvaren.UI.WindowsRT.DocumentService.OpenTempFile(_filePath,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite))
                {
                    LoadExifRotation(s);

                    string layerJson = "null";

                    // The Edge web view reaches the temp folder through a virtual host URL; other
                    // web views use a storage URI prefixed with "TEMP/".
                    string imageFileName = _webView is EdgeWebView
                        ? EdgeWebView.MakeVirtualFolderHostUrl(_filePath, fromTempStorage: true)
                        : _webView?.MakeStorageUri("TEMP/" + _filePath);
					var ci = CultureInfo.InvariantCulture;
                    string script = "openImageFromUrl({" +
                        "imagePath: '" + imageFileName?.Replace("\\", "\\\\").Replace("'", "\\'") + "'" +
                        ", mimeType:'" + _mimeType?.Replace("\\", "\\\\").Replace("'", "\\'") + "'" +
                        ", layerPath:" + layerJson +
                        ", rotation:" + 0 +
                        ", maxImageWidth:" + (MaxImageWidth <= 0 ? "null" : MaxImageWidth.ToString(ci)) +
                        ", maxImageHeight:" + (MaxImageHeight <= 0 ? "null" : MaxImageHeight.ToString(ci)) +
                        ", cropRatio:" + ((double.IsNaN(DesiredRatio) || DesiredRatio == 0) ? "null" : DesiredRatio.ToString(ci)) +
                        ", isFormDirty:" + (IsDirty ? "true" : "false") +
                        ", forceCrop:" + (_imgEditorForceCropMode  ? "true" : "false") +
                    "})";
                    jsb.InvokeScript(script);
                    _imgEditorForceCropMode = false;
                }
            }
        }

        private Action<string> _editImageSaved;

        /// <summary>
        /// Returns true when there is nothing to flush. False means a save has started, and
        /// continueWith runs when handleExportedImage arrives; a second call before then replaces
        /// the continuation.
        /// </summary>
        public bool FlushChangesAsync(Action<string> continueWith)
        {
            if (_jsBridge != null && _jsBridge.IsDocumentLoaded && _isImageEditorActive)
            {
                _editImageSaved = continueWith;
                _jsBridge.InvokeScript("saveImage()");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Expects an "Exif" marker at the stream's position. It skips two padding bytes, records
        /// the TIFF header start, reads the byte order ('M' means big-endian), skips the magic
        /// number, and follows the first IFD offset from the header start. It then walks the
        /// 12-byte entries looking for tag 274, the EXIF orientation. It returns 0 when the marker
        /// or tag is missing or reading fails.
        /// </summary>
        private static int LoadExifRotation(Stream stream)
        {
            int rot = 0;
            try
            {
                byte[] buf = new byte[4];
                if (stream.Read(buf, 0, 4) == 4 && buf[0] == 'E' && buf[1] == 'x' && buf[2] == 'i' && buf[3] == 'f')
                {
                    stream.Read(buf, 0, 2);
                    var start = stream.Position;
                    stream.Read(buf, 0, 2);
                    bool big = (buf[0] == 'M');
                    stream.Read(buf, 0, 2);
                    int offset = ReadInt4(stream, big);
                    stream.Seek(start + offset, SeekOrigin.Begin);
                    int entryCount = ReadInt2(stream, big);
                    while (entryCount-- > 0)
                    {
                        int tag = ReadInt2(stream, big);
                        int type = ReadInt2(stream, big);
                        int cnt = ReadInt4(stream, big);
                        int val = ReadInt4(stream, big);
                        if (tag == 274) // orientation
                        {
                            // we need only 1st short value, as the others are zero
                            if (big)
                                val >>= 16;
                            rot = val;
                            break;
                        }
                    }
                }
            }
            catch { }
            return rot;
        }

        /// <summary>
        /// Example bytes 01 02 03 04 read as 0x01020304 in big-endian and 0x04030201 in
        /// little-endian.
        /// </summary>
        private static int ReadInt4(Stream s, bool big)
        {
            int b0 = s.ReadByte(), b1 = s.ReadByte(), b2 = s.ReadByte(), b3 = s.ReadByte();
            return big
                ? (b0 << 24) | (b1 << 16) | (b2 << 8) | b3
                : (b3 << 24) | (b2 << 16) | (b1 << 8) | b0;
        }

        /// <summary>
        /// Example bytes 01 02 read as 0x0102 in big-endian and 0x0201 in little-endian.
        /// </summary>
        private static int ReadInt2(Stream s, bool big)
        {
            int b0 = s.ReadByte(), b1 = s.ReadByte();
            return big ? (b0 << 8) | b1 : (b1 << 8) | b0;
        }

        #endregion

        /// <summary>
        /// A path under the temp folder is made relative by removing the folder and its separator;
        /// example: "&lt;temp&gt;\x\a.pdf" becomes "x\a.pdf". Other paths are kept whole and a null
        /// path is ignored. The reload is not awaited before the change is raised.
        /// </summary>
        private void OnDocumentReady(object sender, DocumentReadyEventArgs args)
        {
            string fp = args.FilePath;
            if (fp != null)
            {
                string tempFolder = ApplicationData.Current.TemporaryFolder.Path;
                if (fp.StartsWith(tempFolder, StringComparison.OrdinalIgnoreCase))
                    fp = fp.Substring(tempFolder.Length + 1);
                _filePath = fp;
                _mimeType = args.MimeType;
                _originalFileName = null; // FileName will be resolved from path

                ReloadDocument();
                OnContentChanged();
            }
        }

        private void tbFileName_Click(object sender, RoutedEventArgs e)
        {
            ExecuteAction(DocumentAction.OpenExternal);
        }

        #region OverlayView support

        private Grid _overlayGrid;
        /// <summary>
        /// Built on first use: a 450-wide grey grid on a transparent canvas, where tapping the
        /// canvas outside the grid closes the overlay.
        /// </summary>
        private Grid OverlayGrid
        {
            get
            {
                if (_overlayGrid==null)
                {
                    _overlayGrid = new Grid();

                    _overlayGrid.Width = 450;
                    _overlayGrid.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.LightGray);
                    _overlayGrid.Tapped += OverlayGrid_Tapped;

                    _overlayCanvas = new Canvas();
                    _overlayCanvas.Background = Platform.AppStyle.TransparentColor;
                    _overlayCanvas.Visibility = Visibility.Collapsed;
                    _overlayCanvas.Tapped += OverlayCanvas_Tapped; 
                    _overlayCanvas.Children.Add(_overlayGrid);

                    // The overlay canvas is added after the content, so it is never the first
                    // child. DestroyContent removes it, and ShowOverlayView adds it back.
                    _layoutRoot.Children.Add(_overlayCanvas);

                }

                return _overlayGrid;
            }
        }

        /// <summary>
        /// Accepts only Control views. The view's original column, row and margin are saved, and it
        /// is moved to cell (1,1) with a margin of 2, so CloseOverlayView can restore it. The
        /// canvas is added back if DestroyContent removed it, and a DetailViewEx's size changes
        /// reposition the grid.
        /// </summary>
        public void ShowOverlayView(object view,int left, int top)
        {
            m_overlayView = view as Control;
            if (m_overlayView != null)
            {
                OverlayGrid.Children.Add((FrameworkElement)view);
                if (!_layoutRoot.Children.Contains(_overlayCanvas))
                    _layoutRoot.Children.Add(_overlayCanvas);
                _overlayCanvas.Visibility = Visibility.Visible;
                m_overlayLeft = left;
                m_overlayTop = top;
                UpdateOverlayGridPosition();
                RegisterSizeChanged(view, true);

                m_origOverlayGridCol = Grid.GetColumn(m_overlayView);
                m_origOverlayGridRow = Grid.GetRow(m_overlayView);
                m_origOverlayMargin = m_overlayView.Margin;
                Grid.SetColumn(m_overlayView, 1);
                Grid.SetRow(m_overlayView, 1);
                m_overlayView.Margin = new Thickness(2);
            }
        }

        /// <summary>
        /// Only the view currently shown is closed; its grid settings are restored, its size
        /// handler detached, and OverlayViewClosed raised.
        /// </summary>
        public void CloseOverlayView(object view)
        {
            if (m_overlayView == view)
            {
                _overlayCanvas.Visibility = Visibility.Collapsed;
                OverlayGrid.Children.Clear();
                Grid.SetColumn(m_overlayView, m_origOverlayGridCol);
                Grid.SetRow(m_overlayView, m_origOverlayGridRow);
                m_overlayView.Margin = m_origOverlayMargin;
                RegisterSizeChanged(m_overlayView, false);
                m_overlayView = null;
                m_inOverlayViewClicked = false;
                if (OverlayViewClosed != null)
                {
                    OverlayViewClosed(this, EventArgs.Empty);
                }
            }
        }

        private void RegisterSizeChanged(object view, bool register)
        {
            var detail = view as DetailViewEx;
            if (detail != null)
            {
                if (register)
                {
                    detail.ViewSizeChanged += DetailViewEx_DocumentSizeChanged;
                }
                else
                {
                    detail.ViewSizeChanged -= DetailViewEx_DocumentSizeChanged;
                }
            }
        }

        private void DetailViewEx_DocumentSizeChanged(object sender, EventArgs e)
        {
            UpdateOverlayGridPosition(); // New height, but check left + width again...
        }

        /// <summary>
        /// Clamps the grid so its right and bottom edges stay inside the control; example: left 700
        /// with width 450 in a 1000-wide control becomes 550. The height comes from one logical
        /// unit of the view.
        /// </summary>
        private void UpdateOverlayGridPosition()
        {
            if (_overlayGrid != null)
            {
                int left = m_overlayLeft;
                int top = m_overlayTop;
                int width = (int)_overlayGrid.Width;
                double height = GetViewDesiredHeight((IView)m_overlayView, width, GridUnit.Logical(1));
                if (left + width > this.ActualWidth)
                {
                    left = (int)this.ActualWidth - width;
                }

                if (top + height > this.ActualHeight)
                {
                    top = (int)(this.ActualHeight - height);
                }

                Canvas.SetLeft(_overlayGrid, left);
                Canvas.SetTop(_overlayGrid, top);
                _overlayGrid.Height = height;
            }
        }

        /// <summary>
        /// GetViewDesiredHeight: a Pixel unit returns its value directly. Logical units use the
        /// view's own size, or fall back to half the width per unit. Example: width 450 with 1 unit
        /// gives 225.
        /// </summary>
        private double GetViewDesiredHeight(IView view, int width, GridUnit viewHeight)
        {
            if (viewHeight.Kind == GridUnitKind.Pixel)
            {
                return viewHeight.Value;
            }
            int value = viewHeight.Value;
            // Zero or negative units count as 1.
            if (value <= 0)
            {
                value = 1;
            }
            // A DetailViewEx uses its document size and ignores the unit count.
            if (view is DetailViewEx)
            {
                return (((DetailViewEx)(object)view).DocumentSize + 2); // Add border
            }
            // For a FlipView, the first child is what the list check below examines.
            if (view is FlipView)
            {
                FlipView flip = (FlipView)(object)view;
                if (flip.Children.Count > 0)
                {
                    view = (IView)flip.Children[0]; // Use the first child, which should be IView 
                }
            }
            // A list uses its first template's height multiplied by the unit count.
            if (view is RenvarenListView)
            {
                RenvarenListView list = (RenvarenListView)(object)view;
                if (list.AdvancedList.Templates.Count > 0)
                {
                    return list.AdvancedList.Templates[0].Height * value;
                }
            }
            return ((int)width * (int)value / 2); // 0.5 is the default situation for windows
        }

        /// <summary>
        /// Tapped bubbles from the grid up to the canvas, so the flag set here tells the canvas
        /// handler the tap was inside the overlay.
        /// </summary>
        private void OverlayGrid_Tapped(object sender, TappedRoutedEventArgs e)
        {
            m_inOverlayViewClicked = true;
        }

        /// <summary>
        /// Only taps on the empty canvas close the overlay; the flag is reset after every tap.
        /// </summary>
        private void OverlayCanvas_Tapped(object sender, TappedRoutedEventArgs e)
        {
            if (!m_inOverlayViewClicked)
            {
                CloseOverlayView(m_overlayView);
            }
            m_inOverlayViewClicked = false;
        }

        #endregion

        #region AsyncVoid
        /// <summary>
        /// A string is shown as given, and any other object gets the localized print error title in
        /// front of it; null shows nothing. The dialog is tied to the current window before it is
        /// shown.
        /// </summary>
        private static async void SayError(object ex)
        {
            if (ex != null)
            {
                MessageDialog msg = new MessageDialog(
                    (ex as string) ?? string.Format("{0}: {1}", Renvaren.UI.Platform.GetLocalizedString("Alert.PrintError"), ex)); 
                BaseApplication.AssociatePopup(msg);
                await msg.ShowAsync();
            }
        }


        #endregion

        #region member data
        /// <summary>
        /// Set by a tap on the overlay grid and read by the canvas handler, which then clears it.
        /// </summary>
        private bool m_inOverlayViewClicked = false;
        private Control m_overlayView;
        private Canvas _overlayCanvas;
        /// <summary>
        /// Saved in ShowOverlayView and restored in CloseOverlayView, together with the original
        /// row and column.
        /// </summary>
        private Thickness m_origOverlayMargin;
        private int m_origOverlayGridRow;
        private int m_origOverlayGridCol;
        /// <summary>
        /// Requested overlay position; UpdateOverlayGridPosition clamps a copy and never changes
        /// these.
        /// </summary>
        private int m_overlayLeft;
        private int m_overlayTop;
#pragma warning disable 67
        /// <summary>
        /// Raised by CloseOverlayView after the overlay view is restored.
        /// </summary>
        public event EventHandler OverlayViewClosed;
#pragma warning restore 67
        #endregion
    }
}
