/*
 * Shows one document at a time by switching among four child presenters: an ink box for
 * signatures, an image viewer, a paperclip link for other files, and a web browser (IE or
 * Chromium). Load, SetDocumentFile and ReloadDocument pick the presenter from the file extension
 * or MIME type, and the SelectedControl setter shows the chosen one and hides the previous one.
 * The fields _filePath, _mimeType and _originalFileName are shared by loading, saving, FileName,
 * MimeType and QueryActions. Edits from the ink box, external apps, the JavaScript image editor
 * and resizing all go through OnContentChanged, which sets IsDirty, may apply crop or resize
 * rules, and raises ContentChanged. Save writes ink as SVG or PNG; for other content it copies the
 * file at _filePath. Two transparent panels catch file drags over the browser and outside clicks
 * around an overlay control.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Renvaren.Controls.CommonControls;
using Renvaren.Controls.OutlookControls;
using Renvaren.Controls.AdvancedList;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using Renvaren.Controls.OutlookControls.SVG;

namespace Renvaren.UI.WindowsMobile
{
		/// <summary>
		/// Every presenter is added as a child in InitializeComponent. Only the one held in
		/// SelectedControl is meant to be visible, apart from the two transparent panels and any
		/// overlay.
		/// </summary>
		public class DocumentView : FilterViewPanel, IDocumentView2, IDocumentView, IWebDocumentView, IView, IFilterView, ICredentialCache, 
            IDropTargetView, IDocumentViewAsync, IImageDocumentView, IFormTabView
		{
			/// <summary>
			/// Records whether the last paint drew the placeholder title. inkBox_ContentsChanged
			/// compares it with inkBox.IsEmpty to repaint only when the title must appear or
			/// disappear.
			/// </summary>
			private bool _inkTitleShown = false;
			/// <summary>
			/// Backing value for IsDropAllowed.
			/// </summary>
			private bool m_allowDrop = false;
			/// <summary>
			/// True while KeyDownHandler is attached to AppForm.Instance.KeyDown. It stops the
			/// handler from being subscribed twice.
			/// </summary>
			private bool m_registered = false;
            /// <summary>
            /// Set by OnContentChanged in ForceCrop mode. ImageEditorLoaded sends it once as
            /// forceCrop and then clears it.
            /// </summary>
            private bool _imgEditorForceCropMode = false;

			/// <summary>
			/// When showInkBox is false, no presenter is selected until something is loaded.
			/// </summary>
			public DocumentView(bool forceChromium, bool showInkBox = true)
			{
                // && binds tighter than ||, so the platform setting alone selects Chromium.
                // forceChromium counts only when Chromium is installed.
                bool useChromium = Platform.ChromiumWebBrowser || forceChromium && Platform.ChromiumInstalled;
				InitializeComponent(useChromium);
				if (showInkBox)
					ShowInkBox();
			}

            /// <summary>
            /// filePresenter has a fixed 200x100 size and is not docked, so it is re-centred by
            /// hand. For example, a panel 480 wide gives Left = (480 - 200) / 2 = 140.
            /// </summary>
            protected override void OnResize(EventArgs eventargs)
            {
                base.OnResize(eventargs);
                if (filePresenter != null)
                {
                    filePresenter.Left = (Width - filePresenter.Width) / 2;
                    filePresenter.Top = (Height - filePresenter.Height) / 2;
                }
            }
		    
			#region Component Designer generated code
			
			/// <summary>
			/// Required method for Designer support - do not modify
			/// the contents of this method with the code editor.
			/// </summary>
			private void InitializeComponent(bool useChromium)
			{
				BackColor = (Color)Platform.AppStyle.ListBackground;
				
				// InkBox
				inkBox = new InkBox();
                inkBox.ForeColor = (Color) Platform.AppStyle.FormItemForeground;
                inkBox.BackColor = (Color)(Platform.AppStyle.FormItemEditorBackground != (AppColor<Color>)0 ? Platform.AppStyle.FormItemEditorBackground : Platform.AppStyle.FormItemBackground);

                inkBox.Dock = DockStyle.Fill;
				inkBox.Visible = false;
                inkBox.Paint += inkBox_Paint;
				inkBox.PenWidth = 4;
				inkBox.ContentsChanged += new InkBox.ContentsChangedEventHandler(inkBox_ContentsChanged);
				
				Controls.Add(inkBox);
                
				// PictureBox
				imgPresenter = new ImageButton();
				imgPresenter.ButtonStyle = ImageButton.ButtonType.View;
				imgPresenter.Dock = DockStyle.Fill;
				imgPresenter.ImageAlignment = Alignment.MiddleCenter;
                imgPresenter.StretchImage = true;
                imgPresenter.AutoTransparent = false;
                imgPresenter.Visible = false;
                imgPresenter.VistaButtonInflate = new Size(0, 0);
                imgPresenter.BackColor = (Color)Platform.AppStyle.ListBackground;
                imgPresenter.SizeChanged += imgPresenter_SizeChanged;
                Controls.Add(imgPresenter);

				// FilePresenter
				filePresenter = new ImageButton();				
				filePresenter.VistaButtonInflate = new Size(0, 0);
				filePresenter.Size = new Size(200, 100);
				filePresenter.ButtonStyle = ImageButton.ButtonType.Link;
				filePresenter.ImageAlignment = Alignment.TopCenter;
				filePresenter.TextAlignment = Alignment.BottomCenter;
                filePresenter.BorderStyle = Renvaren.Controls.RenvarenBorderStyle.None;
                filePresenter.FocusedBorderColor = Color.Transparent;
				filePresenter.Visible = false;
                filePresenter.Click += filePresenter_Click;
                filePresenter.FocusedBackColor = filePresenter.BackColor;
                filePresenter.Font = BaseForm.CreateFont(8, FontStyle.Underline);
                filePresenter.ForeColor = Color.Navy;
                filePresenter.ImageDefault = ImageFactory.LoadImageFromResource(System.Reflection.Assembly.GetExecutingAssembly(), "Renvaren.UI.WindowsMobile", "paperclip.png", 0);
                Controls.Add(filePresenter);

                htmlDragPanel = new TransparentPanel(true);
                htmlDragPanel.DragDrop += FileDragDrop;
                Controls.Add(htmlDragPanel);

                transparentPanel = new TransparentPanel(false);
                Controls.Add(transparentPanel);

                Control u = useChromium ? (Control) ChromiumFactory.CreateWebView() : new IEWebBrowser();
    		    webPresenter = (IWebBrowser) u;
                u.Dock = DockStyle.Fill;				
                Controls.Add(u);
				
				DragEnter += FileDragEnter;
				DragDrop += FileDragDrop;
                AllowDrop = true;
			}

			#endregion

			/// <summary>
			/// Only stored here; nothing in this class reads it.
			/// </summary>
			public WebDocumentLoadSettings LoadSettings { get; set; }

            /// <summary>
            /// Forwards to the web presenter, so it affects only content shown in the browser.
            /// </summary>
            public void SetCredentials(string url, string userName, string password)
			{
				webPresenter.SetCredentials(url, userName, password);
			}

            /// <summary>
            /// Draws InkTitle in grey bold, centred, while the box has no strokes. It records the
            /// result in _inkTitleShown on every paint.
            /// </summary>
            private void inkBox_Paint(object sender, PaintEventArgs e)
            {
                string inkTitle = InkTitle;
                _inkTitleShown = !string.IsNullOrEmpty(inkTitle) && inkBox.IsEmpty;
                if (_inkTitleShown)
                {
                    using (Font titleFont = BaseForm.CreateFont2(14, FontStyle.Bold, null, false))
                    using (SolidBrush gray = new SolidBrush(Color.Gray))
                    using (StringFormat strFormat = new StringFormat{Alignment = StringAlignment.Center})
                        e.Graphics.DrawString (inkTitle, titleFont, gray, inkBox.ClientRectangle, strFormat);
                }
            }

            #region IDocumentView2 Members

		    /// <summary>
		    /// When this has subscribers, a drop raises it once for each dropped path instead of
		    /// loading the file here.
		    /// </summary>
		    public event EventHandler<DocumentReadyEventArgs> FileDropped;

		    /// <summary>
		    /// The setter hooks or unhooks drag-over detection on the browser, so htmlDragPanel can
		    /// rise above it and receive drops.
		    /// </summary>
		    public bool IsDropAllowed
		    {
                get { return m_allowDrop; }
                set
                {
                    m_allowDrop = value;
                    htmlDragPanel.SetupHtmlDragDrop(webPresenter, m_allowDrop);
                }
		    }

		    /// <summary>
		    /// Handles drops on this panel and on htmlDragPanel. The first path must be non-empty.
		    /// With no subscriber, only the first file is loaded, with its MIME type looked up by
		    /// SetDocumentFile; dropping three files loads just the first one.
		    /// </summary>
		    private void FileDragDrop(object sender, DragEventArgs e)
			{
				String[] files = e.Data.GetData("FileDrop") as String[];
                if (files != null && files.Length > 0 && !string.IsNullOrEmpty(files[0]))
				{
                    EventHandler<DocumentReadyEventArgs> p = FileDropped;
                    if (p != null)
                    {
                        foreach (var f in files)
                            p(this, new DocumentReadyEventArgs(f) { ModifierKeys = (int)Control.ModifierKeys });
                    }
                    else
				        SetDocumentFile(files [0], null);
				}
			}

			/// <summary>
			/// In read-only mode Effect is left unchanged, so the drop is refused.
			/// </summary>
			private void FileDragEnter(object sender, DragEventArgs e)
			{
				if (!IsReadOnly)
                    TransparentPanel.AcceptFileDrag(e);
			}

            /// <summary>
            /// Keyboard shortcuts are active only while the view is visible.
            /// </summary>
            protected override void OnVisibleChanged(EventArgs e)
            {
                base.OnVisibleChanged (e);
                RegisterKeyDownHandler(Visible);
            }

            /// <summary>
            /// KeyPreview is turned on so the application form sees key presses before the focused
            /// child does. Unregistering detaches the handler but leaves KeyPreview as it is.
            /// </summary>
            private void RegisterKeyDownHandler(bool register)
            {
                if (m_registered != register)
                {
                    if (register)
                    {
                        AppForm.Instance.KeyDown += KeyDownHandler;
                        AppForm.Instance.KeyPreview = register;
                    }
                    else
                        AppForm.Instance.KeyDown -= KeyDownHandler;

                    m_registered = register;
                }
            }

            /// <summary>
            /// Maps Ctrl+V to Paste and Ctrl+C to Copy and runs them only if QueryActions allows
            /// them. QueryActions adds Paste only through QueryEmptyActions, so Ctrl+V acts only on
            /// an empty view, and ExecuteAction passes it on to DocumentService.
            /// </summary>
            private void KeyDownHandler(object sender, KeyEventArgs e)
            {
                // DocumentAction is used as a flag set, so 0 means no action.
                DocumentAction action = 0;
                if (e.KeyCode == Keys.V && (e.Modifiers & Keys.Control) != 0)
                    action = DocumentAction.Paste;
                else if (e.KeyCode == Keys.C && (e.Modifiers & Keys.Control) != 0)
                    action = DocumentAction.Copy;
                if (action != 0 && (QueryActions() & action) != 0)
                {
                    ExecuteAction(action);
                }
            }

            /// <summary>
            /// Passes straight through to the web presenter's user agent.
            /// </summary>
            public string ExplicitUserAgent
            {
                get { return webPresenter.UserAgent; }
                set { webPresenter.UserAgent = value; }
            }
			
			/// <summary>
			/// Holds the control shown by ShowOverlayView until CloseOverlayView removes it.
			/// </summary>
			Control _overlayCtrl = null;

            /// <summary>
            /// Sets the largest size the stretched image may take, so it is never enlarged past its
            /// natural size and keeps its aspect ratio. An 800x600 image in a 400x400 presenter
            /// gives k1 = 2 and k2 = 1.5, so the cap is 400x300.
            /// </summary>
            private void imgPresenter_SizeChanged(object sender, EventArgs e)
            {
                Image img = imgPresenter.ImageDefault;
                if (img != null)
                {
                    Size imgSize = new Size(img.Width, img.Height);
                    Size size = imgPresenter.Size;

                    // An image smaller than the presenter in both dimensions is capped at its
                    // natural size, so it is not upscaled.
                    if (imgSize.Width < size.Width && imgSize.Height < size.Height)
                        imgPresenter.MaxStretchImageSize = imgSize;
                    else
                    {
                        double k1 = (double) imgSize.Width / size.Width;
                        double k2 = (double) imgSize.Height / size.Height;
                        // The larger ratio marks the limiting side: that side takes the presenter
                        // size and the other side is scaled by the same factor.
                        if (k1 > k2)
                        {
                            imgSize.Width = size.Width;
                            imgSize.Height = (int)(imgSize.Height/k1);
                        }
                        else
                        {
                            imgSize.Width = (int)(imgSize.Width/k2);
                            imgSize.Height = size.Height;
                        }
                        imgPresenter.MaxStretchImageSize = imgSize;
                    }
                }
            }

            /// <summary>
            /// When the view is writable, it passes OnDocumentChanged as the callback so an
            /// externally edited file is reloaded and marked dirty. When read-only, it passes null.
            /// </summary>
            void filePresenter_Click(object sender, EventArgs e)
            {
                DocumentService.ExecuteSendAction(DocumentAction.OpenExternal, _filePath, _mimeType, m_bIsReadOnly ? null : (Action)OnDocumentChanged);
            }

            /// <summary>
            /// Registers the editor's callbacks on the browser's bridge, then loads the editor
            /// page; ImageEditorLoaded sends the image once the page is ready. savingDialog is a
            /// captured local shared by the callbacks, so at most one wait dialog is open at a
            /// time.
            /// </summary>
            private void InitImageEditor()
            {
                IDisposable savingDialog = null;
                var jsBridge = CreateJavascriptBridge();

                // ignoreImgProps is true so crop and resize rules do not run again on an edit the
                // editor made. The JS side is answered with "null".
                jsBridge.RegisterCallback("makeEntityDirty", (data, success, failure) =>
                    {
                        OnContentChanged(true);
                        success("null");
                    });

                jsBridge.RegisterCallback("showLoad", (data, success, failure) =>
                    {
                        if (savingDialog == null)
                            savingDialog = Form.ShowPleaseWait("");
                    });

                jsBridge.RegisterCallback("hideLoad", (data, success, failure) =>
                {
                    if (savingDialog != null)
                    {
                        savingDialog.Dispose();
                        savingDialog = null;
                    }
                });

                // Closes any wait dialog before showing the error with a single OK button.
                jsBridge.RegisterCallback("loadFailed", (data, success, failure) =>
                    {
                        if (savingDialog != null)
                        {
                            savingDialog.Dispose();
                            savingDialog = null;
                        }
                        Form.MessageBox((_) => {}, "Unable to load image", true, null, new[] {"OK"});
                    });

                // Reloading from _filePath switches the view back from the editor page to the
                // normal presenter for the file.
                jsBridge.RegisterCallback("editorClosed", (data, success, failure) =>
                    {
                        ReloadDocument();
                        OnContentChanged(true);
                    });

                jsBridge.RegisterCallback("handleExportedImage", (data, success, failure) =>
                    {
                        // The data is a base64(png) image with a prefix: data:image/png;base64,
                        var mStream = new MemoryStream(Convert.FromBase64String(data.Substring(data.IndexOf(",") + 1)));
                        // The decoded PNG goes to a new temp file named after FileName. From here
                        // on _filePath points to that file, so Save and the later reload use the
                        // edited image.
                        _filePath = ((Renvaren.UI.WindowsMobile.DocumentService)DocumentService).CreateTempFile(FileName, mStream);

                        if (savingDialog != null)
                        {
                            savingDialog.Dispose();
                            savingDialog = null;
                        }
                        ReloadDocument();
                        OnContentChanged(true);
                        ((BaseJSBridge)jsBridge).InvokeCommand("saveEnded", null);
                    });

                // Subscribed before the page starts loading, so the load event cannot be missed.
                jsBridge.DocumentLoaded += ImageEditorLoaded;
                string url = jsBridge.MakeContentUrl(Renvaren.UI.Platform.ImageEditorContentPage);
                LoadHtml(url, "text/html");
            }

            /// <summary>
            /// Acts only when a file path is set. It unsubscribes first, so later page loads do not
            /// open the image again. The rotation comes from the EXIF orientation of the bitmap
            /// being shown; orientations other than the three plain rotations send 0.
            /// </summary>
            void ImageEditorLoaded(object sender, DocumentLoadedEventArgs args)
            {
                var jsBridge = (IJavascriptBridge)sender;
                if (!string.IsNullOrEmpty(_filePath))
                {
                    jsBridge.DocumentLoaded -= ImageEditorLoaded;
                    int rotationDeg=0;
                    Bitmap bmp = imgPresenter.ImageDefault as Bitmap;
                    if (bmp != null)
                    {
                        switch (bmp.GetExifRotation())
                        {
                            case RotateFlipType.Rotate90FlipNone:
                                rotationDeg = 90;
                                break;
                            case RotateFlipType.Rotate180FlipNone:
                                rotationDeg = 180;
                                break;
                            case RotateFlipType.Rotate270FlipNone:
                                rotationDeg = 270;
                                break;
                        }
                    }
                    // Appended without quotes, so the script receives layerPath:null.
                    const string overlayPath = "null";

                    // The invariant culture keeps '.' as the decimal point in the script; a
                    // DesiredRatio of 1.5 becomes "1.5" rather than "1,5".
                    var c = CultureInfo.InvariantCulture;
                    // Limits of 0 or less and a zero or NaN ratio become JS null. For example,
                    // MaxImageWidth 1024, MaxImageHeight 0 and DesiredRatio NaN give
                    // maxImageWidth:1024, maxImageHeight:null, cropRatio:null.
                    var imgArgs = "openImageFromUrl({imagePath: '" +
                        BaseJSBridge.JsonEncodeString(_filePath) +
                        "', mimeType:'" + BaseJSBridge.JsonEncodeString(_mimeType ?? "") + "', layerPath:" + overlayPath +
                        ", rotation:" + rotationDeg +
                        ", maxImageWidth:" + (MaxImageWidth <= 0 ? "null" : MaxImageWidth.ToString(c)) +
                        ", maxImageHeight:" + (MaxImageHeight <= 0 ? "null" : MaxImageHeight.ToString(c)) +
                        ", cropRatio:" + (double.IsNaN(DesiredRatio) || DesiredRatio == 0 ? "null" : DesiredRatio.ToString(c)) +
                        ", isFormDirty:" + (IsDirty ? "true" : "false") +
                        ", forceCrop:" + (_imgEditorForceCropMode ? "true" : "false") +
                        "})";
                    jsBridge.InvokeScript(imgArgs);
                    // Force-crop applies to one editor opening only.
                    _imgEditorForceCropMode = false;
                }
            }

            /// <summary>
            /// Values of 0 or less mean no width limit, both in ResizeIfNeeded and in the editor
            /// arguments.
            /// </summary>
            public int MaxImageWidth { get;  set; }

            public int MaxImageHeight { get; set; }

            /// <summary>
            /// Width divided by height. 0 or NaN turns cropping off. A negative value lets
            /// ResizeIfNeeded match the image's orientation.
            /// </summary>
            public double DesiredRatio { get; set; }

            /// <summary>
            /// Flag set read by OnContentChanged and ResizeIfNeeded. ForceCrop is compared for
            /// exact equality, EnforceCrop and EnforceResize as bits.
            /// </summary>
            public ImageViewMode EnforcementMode { get; set; }

            /// <summary>
            /// Returns true when nothing is pending, and then continueWith is not called. If the
            /// image editor page is loaded, it asks the page to save and returns false;
            /// continueWith runs with the data of the saveEnded callback.
            /// </summary>
            public bool FlushChangesAsync(Action<string> continueWith)
            {
                if (SelectedControl == webPresenter)
                {
                    var a = webPresenter.Address;
                    // Only the image editor page needs a flush; any other web content counts as
                    // already saved.
                    if (a != null && a.Contains(Renvaren.UI.Platform.ImageEditorContentPage))
                    {
                        var jsBridge = webPresenter.JSBridge;
                        if (jsBridge.IsDocumentLoaded)
                        {
                            jsBridge.RegisterCallback("saveEnded", (data, success, fail) =>
                                {
                                    continueWith(data);
                                });
                            jsBridge.InvokeScript("saveImage()");
                            return false; // Save async
                        }
                    }
                }
                return true;
            }

			/// <summary>
			/// Ink changes count only while the ink box is shown; ClearControl detaches this
			/// handler while clearing. The Invalidate brings the title back when the last stroke is
			/// removed and hides it after the first stroke.
			/// </summary>
			private void inkBox_ContentsChanged(object sender, ContentsChangedEventArgs args)
			{
				if (SelectedControl == inkBox)
				{
					OnContentChanged();

				    if (inkBox.IsEmpty != _inkTitleShown)
				        inkBox.Invalidate();
				}
			}

			#endregion

			#region IDocumentView Members

			/// <summary>
			/// When crop or resize rules rewrite the image, the outer call returns early and the
			/// nested OnContentChanged(true) raises this event instead.
			/// </summary>
			public event EventHandler ContentChanged;
            public event EventHandler OverlayViewClosed;

			/// <summary>
			/// Internal rewrites pass ignoreImgProps = true. This keeps ResizeIfNeeded and the
			/// editor from running again on their own output. In ForceCrop mode every content
			/// change opens the editor and still raises ContentChanged.
			/// </summary>
			private void OnContentChanged(bool ignoreImgProps = false)
			{
				IsDirty = true;
				// The trailing asterisk on the paperclip label marks unsaved changes.
				if (filePresenter.Visible)
					filePresenter.Text = FileName + "*";
                
				if (!ignoreImgProps && SelectedControl == imgPresenter)
				{
				    if (EnforcementMode == ImageViewMode.ForceCrop)
				    {
				        _imgEditorForceCropMode = true;
				        InitImageEditor();
				    }
                    else if ((EnforcementMode & (ImageViewMode.EnforceCrop | ImageViewMode.EnforceResize)) != 0)
                    {
                        if (imgPresenter.ImageDefault != null && ResizeIfNeeded(imgPresenter.ImageDefault))
                            return;
                    }
				}
				var e = ContentChanged;
				if (e != null)
					e(this, EventArgs.Empty);
			}

            /// <summary>
            /// Builds a source rectangle (origRect) and a destination rectangle (newRect): first a
            /// centred crop to DesiredRatio, then a scale-down to the size limits. If they differ,
            /// the result overwrites _filePath in the original format and the view reloads.
            /// Example: a 4000x3000 image with ratio 1 and limits 1000 crops to 3000x3000 at X =
            /// 500, then scales by 1/3 to 1000x1000.
            /// </summary>
            private bool ResizeIfNeeded(Image img)
            {
                Bitmap scaled = null;
                try
                {
                    int maxW = MaxImageWidth, maxH = MaxImageHeight;
                    int w = img.Width, h = img.Height;
                    Rectangle origRect = new Rectangle(0, 0, w, h), newRect = origRect;
                    if ((EnforcementMode & ImageViewMode.EnforceCrop) != 0 && DesiredRatio != 0 && !double.IsNaN(DesiredRatio))
                    {
                        double ratio = DesiredRatio;
                        double imgRatio = (double) w/h;
                        // For negative ratios, the size is used and inverted if needed to match
                        // the image's orientation. With -0.75 on a 4000x3000 image, 0.75 < 1 and
                        // 1.333 > 1, so the ratio becomes 1.333, which matches and needs no crop.
                        if (ratio < 0)
                        {
                            // This is hack that assumes only discreet ratios are being used
                            ratio = -ratio;
                            if (ratio < 1 && imgRatio > 1 || ratio > 1 && imgRatio < 1)
                                ratio = 1/ratio;
                                // now ratio > 1 => wider rectangle, ratio < 1 => taller rectangle
                        }
                        // Differences up to 0.001 are treated as a match, so rounding does not
                        // trigger a one-pixel crop.
                        if (Math.Abs(imgRatio - ratio) > 0.001)
                        {
                            // An image wider than the target loses width, taken equally from both
                            // sides; otherwise it loses height from top and bottom.
                            if (imgRatio > ratio)
                            {
                                int nw = (int) Math.Round(h*ratio);
                                newRect.Width = nw;
                                origRect.Width = nw;
                                origRect.X = (w - nw)/2;
                            }
                            else
                            {
                                int nh = (int) Math.Round(w/ratio);
                                newRect.Height = nh;
                                origRect.Height = nh;
                                origRect.Y = (h - nh)/2;
                            }
                        }
                    }
                    // Limits of 0 or less are ignored. The smaller factor is used so both sides
                    // fit and the aspect ratio is kept. For example, 3000x2000 with maxW 1500 and
                    // maxH 0 gives factor 0.5 and 1500x1000.
                    if ((EnforcementMode & ImageViewMode.EnforceResize) != 0)
                    {
                        if ((maxW > 0 && newRect.Width > maxW) || (maxH > 0 && newRect.Height > maxH))
                        {
                            double scaleDiff = Math.Min(maxW > 0 && newRect.Width > maxW ? (double) maxW/newRect.Width : 1, maxH > 0 && newRect.Height > maxH ? (double) maxH/newRect.Height : 1);
                            newRect.Width = (int) Math.Round(newRect.Width*scaleDiff);
                            newRect.Height = (int) Math.Round(newRect.Height*scaleDiff);
                        }
                    }
                    // The rectangles are equal only when neither cropping nor scaling changed
                    // anything; then the file is left untouched and false is returned.
                    if (origRect != newRect)
                    {
                        scaled = new Bitmap(newRect.Width, newRect.Height);
                        using (Graphics g = Graphics.FromImage(scaled))
                            g.DrawImage(img, newRect, origRect, GraphicsUnit.Pixel);
                        // LoadImageOrUnknownFile decodes from a memory copy, so the shown bitmap
                        // does not hold this file open while it is overwritten.
                        scaled.Save(_filePath, img.RawFormat);

                        // The nested call raises ContentChanged without applying the rules again
                        // to the rewritten image.
                        ReloadDocument();
                        OnContentChanged(true);
                        return true;
                    }
                }
                finally
                {
                    // scaled is disposed on every path; by then it is on disk and the reload
                    // created a fresh bitmap.
                    if (scaled != null)
                        scaled.Dispose();
                }
                return false;
            }

		    private bool m_bIsReadOnly;

            /// <summary>
            /// The setter shows and raises the new control and hides the previous one. Setting null
            /// hides the current one and leaves nothing selected. Both transparent panels are
            /// hidden on every set, even when the control does not change.
            /// </summary>
            private Control SelectedControl
            {
                get { return m_selectedControl; }
                set
                {
                    if (m_selectedControl != value)
                    {
                        if (value != null)
                        {
                            value.Visible = true;
                            value.BringToFront();
                        }
                        if (m_selectedControl != null)
                            m_selectedControl.Visible = false;

                        m_selectedControl = value;
                    }
                    htmlDragPanel.Visible = false;
                    transparentPanel.Visible = false;
                }
            }

            #region Loading

            /// <summary>
            /// Matches the end of the name, ignoring case: "report.PDF" matches ".pdf". A null or
            /// empty name never matches.
            /// </summary>
            private static bool HasExtension(string fileName, params string[] exts)
            {
                if (!string.IsNullOrEmpty(fileName))
                {
                    foreach(var ext in exts)
                        if (fileName.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                            return true;
                }
                return false;
            }

            private static bool IsImagePath(string fileName)
            {
                return HasExtension(fileName, Renvaren.UI.WindowsMobile.DocumentService.SupportedImages);
            }
            
            /// <summary>
            /// Without a stream, fileName is treated as a path or URL: PDFs and HTML or text go to
            /// the browser, and other types get only the clearing and resets. With a stream, the
            /// data is copied to a temp file, the original name is kept for FileName, and
            /// ReloadDocument picks the presenter.
            /// </summary>
            public void Load(string fileName, string mimeType, Stream input)
            {
                // force is false here; the value is passed on to webPresenter.Clear.
                ClearControl(false);
                IsDirty = false;
                _mimeType = mimeType;
                _originalFileName = null;
                if (input == null)
                {
                    if (HasExtension(fileName, ".pdf") || (mimeType != null && mimeType.Contains("pdf")))
                    {
                        _filePath = fileName;
                        if (_filePath.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                            _filePath = _filePath.Substring(7);
                        if (!File.Exists(_filePath))    // this is hack: to show pdf files in mails that were not downloaded yet
                            _filePath = null;
                        // The original string, including any prefix, goes to the browser. With
                        // _filePath null, QueryActions offers no file actions and MimeType returns
                        // null.
                        if (_filePath == null)   //pdf wasn't downloaded
                        {
                            LoadHtml(fileName, mimeType);
                            m_webIsPdf = true;
                            return;
                        }
                        m_webIsPdf = true;
                        LoadHtml(_filePath, mimeType);
                        return;
                    }
                    else
                    {
                        _filePath = null;
                        if (IsHtmlOrText(fileName, mimeType))
                        {
                            if (webPresenter is IEWebBrowser)
                                ((IEWebBrowser) webPresenter).Navigate("about:blank");
                            LoadHtml(fileName, mimeType);
                            // The match is case-sensitive. Only this page gets drag-over
                            // detection, so files can be dropped onto it.
                            if (fileName.EndsWith("EmptyAttachment.html"))
                            {
                                htmlDragPanel.SetupHtmlDragDrop(webPresenter);
                            }
                            return;
                        }
                    }
                }
                else
                {
                    // _filePath now points to the temp copy; later edits and Save use that copy.
                    _filePath = ((Renvaren.UI.WindowsMobile.DocumentService)DocumentService).CreateTempFile(fileName, input);
                    SetOriginalFileName(fileName);
                    ReloadDocument();
                }
            }

            /// <summary>
            /// Keeps only the name part. If Path.GetFileName throws on invalid characters, the name
            /// is dropped and FileName falls back to the temp file's name.
            /// </summary>
            private void SetOriginalFileName(string fileName)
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
            /// Checks in order: SVG goes to the ink box so strokes stay editable, HTML or text to
            /// the browser, PDF to the browser, and anything else to the image viewer or paperclip
            /// link. The SVG and other-file branches open _filePath directly, so that file must
            /// exist.
            /// </summary>
            private void ReloadDocument()
            {
                var fileName = FileName;
                var mimeType = MimeType;
                if (HasExtension(fileName, ".svg") || (mimeType != null && string.Compare(mimeType, "image/svg+xml", StringComparison.OrdinalIgnoreCase) == 0))
                {
                    using (var file = File.OpenRead(_filePath))
                        inkBox.Load(file, InkBox.BitmapType.SVG, false);
                    SelectedControl = inkBox;
                }
                else if (IsHtmlOrText(fileName, mimeType))
                {
                    LoadHtml(_filePath, mimeType);
                }
                else if (HasExtension(fileName, ".pdf") || (mimeType != null && mimeType.Contains("pdf")))
                {
                    m_webIsPdf = true;
                    LoadHtml(_filePath, mimeType);
                }
                else
                {
                    using (var file = File.OpenRead(_filePath))
                        LoadImageOrUnknownFile(file);
                }
            }

		    /// <summary>
		    /// The browser loads first and then becomes the selected presenter.
		    /// </summary>
		    private void LoadHtml(string filePath, string mimeType, Stream input = null)
            {
                webPresenter.Load(filePath, mimeType, input);
                SelectedControl = (Control)webPresenter;
            }

            /// <summary>
            /// Any MIME type containing "html", such as application/xhtml+xml, counts as HTML.
            /// </summary>
            private static bool IsHtmlOrText(string fileName, string mimeType)
            {
                return HasExtension(fileName, ".htm", ".html", ".xhtml", ".txt") ||
                    (mimeType != null && (mimeType.Contains("html") || string.Compare(mimeType, "text/plain", StringComparison.OrdinalIgnoreCase) == 0));
            }
            #endregion

            #region Saving

            /// <summary>
            /// Ink is written as PNG or SVG, and output.Length is stored as the signature size for
            /// DocumentInfo; that length includes any bytes already in the stream. Other content is
            /// copied from _filePath, and nothing is written when there is no path.
            /// </summary>
            public void Save(Stream output)
            {
                if (SelectedControl == inkBox)
                {
                    if (SaveSignatureAsImage)
                    {
                        SaveAsPng(output);
                    }
                    else
                    {
                        inkBox.Save(output, InkBox.BitmapType.SVG, false);
                    }
                    _signatureSize = (int)output.Length;
                }
                else if (!string.IsNullOrEmpty(_filePath))
                {
                    using (var file = File.OpenRead(_filePath))
                        file.CopyTo(output);
                }
            }

            /// <summary>
            /// Finds the bounding box of all stroke points, starting from NaN so the first point
            /// sets every edge. It adds 5 pixels of padding on each side and shifts the strokes so
            /// the box starts at the padding. Points spanning x 10..110 and y 20..70 give a 110x60
            /// image with offsets -5 and -15.
            /// </summary>
            private void SaveAsPng(Stream output)
            {
                float[] bounds = new float[]{float.NaN, float.NaN, float.NaN, float.NaN}; // {minx, miny, maxX, maxY}
                foreach (SVGPathInfo seg in inkBox.Segments)
                {
                    foreach (var p in seg.PathData)
                    {
                        if (float.IsNaN(bounds[0]) || bounds[0] > p.X)
                            bounds[0] = p.X;
                        if (float.IsNaN(bounds[2]) || bounds[2] < p.X)
                            bounds[2] = p.X;
                        if (float.IsNaN(bounds[1]) || bounds[1] > p.Y)
                            bounds[1] = p.Y;
                        if (float.IsNaN(bounds[3]) || bounds[3] < p.Y)
                            bounds[3] = p.Y;
                    }
                }
                const int padding = 5;
                int width = (int) Math.Ceiling(bounds[2] - bounds[0]) + padding * 2;
                int height = (int) Math.Ceiling(bounds[3] - bounds[1]) + padding * 2;
                var xOffset = padding - bounds[0];
                var yOffset = padding - bounds[1];

                using (var img = new Bitmap(width, height))
                {
                    using (var p = new Pen(Color.Black, StrokeWidth))
                    {
                        using (var g = Graphics.FromImage(img))
                        {
                            g.Clear(Color.Transparent);
                            foreach (SVGPathInfo seg in inkBox.Segments)
                            {
                                var path = new List<System.Drawing.PointF>();
                                foreach (var pf in seg.PathData)
                                    path.Add(new System.Drawing.PointF(pf.X + xOffset, pf.Y + yOffset));
                                // Each segment is drawn as one polyline with a black pen of
                                // StrokeWidth.
                                g.DrawLines(p, path.ToArray());
                            }
                        }
                    }

                    // Transparent white background (android issue https://code.google.com/p/android/issues/detail?id=18066 )
                    // Adding 1x1 transparent pixel to tRNS chunk
                    using (var mStream = new MemoryStream())
                    {
                        // The PNG is first encoded to memory, because AddChunk reads a complete
                        // PNG from one stream and writes the extended copy to output.
                        img.Save(mStream, ImageFormat.Png);
                        mStream.Position = 0;
                        PngChunkReader.AddChunk(mStream, output, "aLFa", new byte[]{0});
                    }
                }
            }
            #endregion

            /// <summary>
            /// Handles clear, edit, external open, copy, export, print and image editing here; any
            /// other action, such as Paste, goes to DocumentService.ExecuteAction. Export and print
            /// need an existing file. Copy also works for an ink signature with no file, by saving
            /// it to memory.
            /// </summary>
            public void ExecuteAction(DocumentAction action)
            {
                if (action == DocumentAction.Clear)
                {
                    Clear();
                }
                else if (action == DocumentAction.Edit)
                {
                    ShowInkBox();
                }
                else if (action == DocumentAction.OpenExternal)
                {
                    DocumentService.ExecuteSendAction(DocumentAction.OpenExternal, _filePath, _mimeType, m_bIsReadOnly ? null : (Action)OnDocumentChanged);
                }
                else if (action == DocumentAction.Copy)
                {
                    if (!IsEmpty && !string.IsNullOrEmpty(FileName))
                    {
                        using(var stream = GetDocumentStream())
                            DocumentService.CopyDataToClipboard(FileName, stream, MimeType);
                    }
                }
                else if (action == DocumentAction.Export)
                {
                    if (!string.IsNullOrEmpty(_filePath) && File.Exists(_filePath))
                        Renvaren.UI.WindowsMobile.DocumentService.SaveDocument(_filePath);
                }
                else if (action == DocumentAction.Print)
                {
                    if (!IsEmpty && !string.IsNullOrEmpty(_filePath) && File.Exists(_filePath))
                        DocumentService.PrintDocument(_filePath, "job", false);
                }
                else if (action == DocumentAction.EditImage)
                {
                    InitImageEditor();
                }
                else
                {
                    DocumentService.ExecuteAction(action);
                }
            }

            /// <summary>
            /// Callback used after an external app edits the file: reloads from the same path and
            /// raises the change with crop and resize rules applied.
            /// </summary>
            private void OnDocumentChanged()
            {
                ReloadDocument();
                OnContentChanged();
            }

            /// <summary>
            /// Handler for DocumentService.DocumentReady; a null path is ignored.
            /// </summary>
            private void OnDocumentReady(object sender, DocumentReadyEventArgs args)
            {
                string filePath = args.FilePath;
                if (filePath != null)
                {
                    SetDocumentFile(filePath, args.MimeType);
                }
            }

            /// <summary>
            /// Unlike Load, uses the file where it is rather than making a temp copy. It clears the
            /// original name so FileName comes from the path, then applies the crop and resize
            /// rules through OnContentChanged.
            /// </summary>
            private void SetDocumentFile(string filePath, string mimeType)
            {
                if (string.IsNullOrEmpty(mimeType))
                    mimeType = Renvaren.UI.WindowsMobile.DocumentService.GetFileMimeType(filePath);
                _filePath = filePath;
                _mimeType = mimeType;
                _originalFileName = null;
                ReloadDocument();
                OnContentChanged();
            }

            /// <summary>
            /// The caller disposes the stream. Without a file on disk it falls back to an in-memory
            /// Save, which covers ink signatures.
            /// </summary>
            private Stream GetDocumentStream()
            {
                if (_filePath != null && File.Exists(_filePath))
                    return File.OpenRead(_filePath);

                var mstream = new MemoryStream();
                Save(mstream);
                mstream.Position = 0;
                return mstream;
            }

            #endregion
            #region IDocumentView2 Members

            #region IDocumentView Members

            /// <summary>
            /// Kind is File when the file exists, then replaced by Image, Signature or Html
            /// depending on the presenter; a PDF in the browser with a local file stays File. The
            /// size comes from the file, cast to int, or from the last signature Save. GPS EXIF
            /// data is added when present.
            /// </summary>
            public DocumentInfo DocumentInfo
            {
                get
                {
                    var img = SelectedControl == imgPresenter ? imgPresenter.ImageDefault : null;
                    DocumentInfo info = new DocumentInfo();
                    if (!string.IsNullOrEmpty(_filePath) && File.Exists(_filePath))
                    {
                        info.DocumentKind = DocumentKind.File;
                        var file = new FileInfo(_filePath);
                        info.FileSize = (int)file.Length;
                    }
                    else
                    {
                        info.FileSize = _signatureSize;
                    }
                    if (img != null)
                    {
                        info.DocumentKind = DocumentKind.Image;
                        info.ImageWidth = img.Width;
                        info.ImageHeight = img.Height;
                        double lat, lon;
                        if (img.GetExifGps(out lat, out lon))
                            info.Exif = new Dictionary<string, object>() { { "Latitude", lat }, { "Longitude", lon } };
                    }
                    else if (SelectedControl == inkBox)
                        info.DocumentKind = DocumentKind.Signature;
                    else if (SelectedControl == webPresenter && !m_webIsPdf)
                        info.DocumentKind = DocumentKind.Html;
                    return info;
                }
            }

            private DocumentService _documentService;
		    private string _filePath;
		    private string _mimeType;
            private int _signatureSize;

            /// <summary>
            /// Created on first use with the current Form, so Form should be set before this is
            /// first read. OnDocumentReady is subscribed only once, together with the creation.
            /// </summary>
            public IDocumentService DocumentService
            {
                get
                {
                    if (_documentService == null)
                    {
                        _documentService = new DocumentService(Form);
                        _documentService.DocumentReady += OnDocumentReady;
                    }
                    return _documentService;
                }
            }

            /// <summary>
            /// On success it reloads and applies the crop and resize rules through
            /// OnContentChanged; otherwise it returns false and leaves the view unchanged.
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
            /// An empty ink box takes its actions from the service. Otherwise Clear and Copy are
            /// always offered, file actions only when the file exists, and EditImage when an image
            /// is shown and a path is set. A drawn signature with no file gets Clear | Copy.
            /// </summary>
            public DocumentAction QueryActions()
            {
                DocumentAction actions = 0;
                if (IsEmpty)
                {
                    actions = Renvaren.UI.WindowsMobile.DocumentService.QueryEmptyActions();
                }
                else
                {
                    actions = DocumentAction.Clear;
                    if (!string.IsNullOrEmpty(_filePath))
                    {
                        if (File.Exists(_filePath))
                            actions |= DocumentAction.OpenExternal | DocumentAction.Export | DocumentAction.Print;
                        if (SelectedControl == imgPresenter && imgPresenter.ImageDefault != null)
                            actions |= DocumentAction.EditImage;
                    }
                    actions |= DocumentAction.Copy;
                }
                return actions;
            }

            /// <summary>
            /// Returns the browser's own bridge instead of making a new one; InitImageEditor
            /// registers its callbacks on it.
            /// </summary>
            public IJavascriptBridge CreateJavascriptBridge()
            {
                return webPresenter.JSBridge;
            }

            #endregion

            #endregion

            #region Control

            /// <summary>
            /// The ink handler is detached while clearing so the clear does not mark the view
            /// dirty. Editor callbacks are reset to null so a leftover editor page cannot reach
            /// this view. _filePath and SelectedControl are left for the caller to reset.
            /// </summary>
            private void ClearControl(bool force = true)
            {
                inkBox.ContentsChanged -= inkBox_ContentsChanged;
                inkBox.Clear();
                inkBox.ContentsChanged += inkBox_ContentsChanged;
                imgPresenter.ImageDefault = null;
                filePresenter.Text = string.Empty;
                var jsBridge = webPresenter.JSBridge;
                if (jsBridge != null)
                {
                    jsBridge.DocumentLoaded -= ImageEditorLoaded;
                    jsBridge.RegisterCallback("makeEntityDirty", null);
                    jsBridge.RegisterCallback("showLoad", null);
                    jsBridge.RegisterCallback("hideLoad", null);
                    jsBridge.RegisterCallback("loadFailed", null);
                    jsBridge.RegisterCallback("editorClosed", null);
                    jsBridge.RegisterCallback("handleExportedImage", null);
                }
                webPresenter.Clear(force);
                htmlDragPanel.SetupHtmlDragDrop(webPresenter, false);
                if (_documentService != null)
                    _documentService.Clear();
                m_webIsPdf = false;
            }

            /// <summary>
            /// Resets to an empty ink box and marks the view dirty without applying the image
            /// rules.
            /// </summary>
            public void Clear()
            {
                ClearControl();
                ShowInkBox();
                OnContentChanged(true);
            }

            /// <summary>
            /// Clearing the file fields makes FileName and MimeType report the signature defaults.
            /// </summary>
            private void ShowInkBox()
            {
                SelectedControl = inkBox;
                _filePath = null;
                _signatureSize = 0;
                _originalFileName = null;
            }

            /// <summary>
            /// Images are decoded from a memory copy with their EXIF rotation applied, and PNGs
            /// with a colorization chunk are recoloured. The original stream is read again from the
            /// start, so it must be seekable. Decoding failures and non-image files fall back to
            /// the paperclip link.
            /// </summary>
            private void LoadImageOrUnknownFile(Stream stream)
            {
                bool isImage = IsImagePath(_filePath);
                if (isImage)
                {
                    try
                    {
                        // The bitmap keeps reading its stream, and the caller closes the file.
                        var mStream = new MemoryStream();
                        stream.CopyTo(mStream);
                        Bitmap img = new Bitmap(mStream);
                        img.ApplyExifRotation();
                        // CopyTo left the stream at its end; the chunk check needs it from the
                        // start.
                        stream.Position = 0;
                        if (PngChunkReader.HasColorizationChunk(stream))
                        {
                            // ImageDefault Transparent images fix,
                            // Colorizing of transparent images changes the color of those pixels from foreground to background 
                            using (Bitmap origImg = img)
                                img = ImageFactory.ColorizeBitmap(origImg, (int)Platform.AppStyle.ListForeground);
                        }
                        imgPresenter.ImageDefault = img;
                        // Called directly because the presenter's size has not changed, yet the
                        // new image still needs its stretch cap.
                        imgPresenter_SizeChanged(null, null);
                    }
                    catch
                    {
                        isImage = false;
                    }
                }
                filePresenter.Text = FileName;
                SelectedControl = isImage ? (Control)imgPresenter : filePresenter;
            }
            #endregion

            #region Drag n drop for empty message

            /// <summary>
            /// Creates a panel that hides itself when the drag or mouse leaves.
            /// </summary>
            internal static TransparentPanel CreateDragAndDropPanel()
            {
                return new TransparentPanel(true);
            }

            /// <summary>
            /// A see-through panel that suppresses its own background and repaints the parent area
            /// under it every 500 ms while visible. One copy is the drop target over the browser,
            /// the other catches clicks outside an overlay.
            /// </summary>
            internal class TransparentPanel : Panel
            {
                /// <summary>
                /// Without leave events, the panel stays up until hidden by code, as the overlay
                /// click catcher needs.
                /// </summary>
                public TransparentPanel(bool bRegisterLeaveEvents)
                {
                    Wriggler.Tick += TickHandler;
                    Wriggler.Interval = 500;
                    if (bRegisterLeaveEvents)
                    {
                        DragLeave += htmlDragPanel_DragLeave;
                        MouseLeave += htmlDragPanel_DragLeave;
                    }
                    Visible = false;
                    Dock = DockStyle.Fill;
                    AllowDrop = true;
                }

                /// <summary>
                /// A drag over the browser makes this panel visible on top, so the drop reaches the
                /// panel rather than the browser. Disabling also hides the panel.
                /// </summary>
                public void SetupHtmlDragDrop(IWebBrowser webPresenter, bool enable=true)
                {
                    if (enable)
                    {
                        webPresenter.DragOver += EmptyAttachmentHtmlBody_DragOver;
                    }
                    else
                    {
                        webPresenter.DragOver -= EmptyAttachmentHtmlBody_DragOver;
                        Visible = false;
                    }
                }

                private void EmptyAttachmentHtmlBody_DragOver(object sender, EventArgs e)
                {
                    Visible = true;
                    BringToFront();
                }

                protected override void OnDragEnter(DragEventArgs e)
                {
                    base.OnDragEnter(e);
                    AcceptFileDrag(e);
                }

                /// <summary>
                /// Sets Copy only when the data offers "FileDrop"; otherwise the effect is left
                /// unchanged and the drop is refused.
                /// </summary>
                internal static void AcceptFileDrag(DragEventArgs e)
                {
                    IList<string> strings = e.Data.GetFormats();
                    if (strings != null && strings.IndexOf("FileDrop") >= 0)
                    {
                        e.Effect = DragDropEffects.Copy;
                    }
                }

                /// <summary>
                /// base.OnDragDrop raises DragDrop, including FileDragDrop, before the panel hides
                /// itself.
                /// </summary>
                protected override void OnDragDrop(DragEventArgs drgevent)
                {
                    base.OnDragDrop(drgevent);
                    Visible = false;
                }

                /// <summary>
                /// Shared by both leave events; sender is the panel itself.
                /// </summary>
                static void htmlDragPanel_DragLeave(object sender, EventArgs e)
                {
                    Control control = (Control)sender;
                    control.SendToBack();
                    control.Visible = false;
                }

                /// <summary>
                /// The Windows Forms timer ticks on the UI thread and runs only while the panel is
                /// visible.
                /// </summary>
                private Timer Wriggler = new Timer();

                protected override void OnVisibleChanged(EventArgs e)
                {
                    base.OnVisibleChanged(e);
                    Wriggler.Enabled = Visible;
                }

                protected void TickHandler(object sender, EventArgs e)
                {
                    InvalidateEx();
                }

                protected override CreateParams CreateParams
                {
                    get
                    {
                        CreateParams cp = base.CreateParams;
                        cp.ExStyle |= 0x00000020; // WS_EX_TRANSPARENT
                        return cp;
                    }
                }

                /// <summary>
                /// Invalidates the parent and its children under the panel, so the content beneath
                /// is repainted and shows through.
                /// </summary>
                protected void InvalidateEx()
                {
                    if (Parent == null)
                        return;
                    Rectangle rc = new Rectangle(Location, Size);
                    Parent.Invalidate(rc, true);
                }

                // SUPPRESS paint (needs WS_EX_TRANSPARENT in by the time)
                protected override void OnPaintBackground(PaintEventArgs pevent) { }
            }

            #endregion

            #region Overlay View

            /// <summary>
            /// Views that are not Controls are ignored. The click-catcher panel comes up first,
            /// then the overlay is placed above it at 400x400 at the given position; clicking
            /// outside closes it.
            /// </summary>
            public void ShowOverlayView(object view, int left, int top)
			{
				_overlayCtrl = view as Control;
				if (_overlayCtrl != null)
				{
					transparentPanel.Visible = true;
					transparentPanel.BringToFront();
					transparentPanel.Click += TransparentOverlayLayer_Click;

					_overlayCtrl.Size = new Size(400, 400);
					_overlayCtrl.Left = left;
					_overlayCtrl.Top = top;
					_overlayCtrl.Visible = true;

					Controls.Add(_overlayCtrl);
					_overlayCtrl.BringToFront();
				}
			}

			/// <summary>
			/// Only the current overlay can be closed. Closing hides the catcher, detaches its
			/// click handler and raises OverlayViewClosed.
			/// </summary>
			public void CloseOverlayView(object view)
			{
				if (_overlayCtrl != null && _overlayCtrl == view)
				{
					transparentPanel.SendToBack();
					transparentPanel.Visible = false;
					transparentPanel.Click -= TransparentOverlayLayer_Click;

					Controls.Remove(_overlayCtrl);
					_overlayCtrl = null;

				    if (OverlayViewClosed != null)
				        OverlayViewClosed(this, EventArgs.Empty);
				}
			}

			private void TransparentOverlayLayer_Click(object sender, EventArgs e)
			{
				CloseOverlayView(_overlayCtrl);
			}

            #endregion

            string IView.Name
            {
                get { return Name; }
            }

            /// <summary>
            /// Tracks the intended visibility apart from Visible and notifies the parent form on
            /// every set.
            /// </summary>
            public bool IsVisible
            {
                get { return m_isVisible; }
                set { Visible = m_isVisible = value; BaseForm.NotifyChildVisibleChanged(this); }
            }
            private bool m_isVisible = true;

            #region properties

            public IForm Form { get; set; }

            /// <summary>
            /// Uses the original name from a loaded stream first, then the file name of the path,
            /// then the signature default for the save format; otherwise null.
            /// </summary>
            public string FileName
            {
                get
                {
                    if (!string.IsNullOrEmpty(_originalFileName))
                        return _originalFileName;
                    if (_filePath != null)
                        return Path.GetFileName(_filePath);
                    if (SelectedControl == inkBox)
                        return SaveSignatureAsImage ? "Signature.png" : "Signature.svg";
                    return null;
                }
            }

            public string IconName { get; set; }
            public bool HideIcon { get; set; }

            string IFormTabView.TabLabel
            {
                get { return Text; }
                set { Text = value; }
            }

            private string _originalFileName;

            /// <summary>
            /// _mimeType is reported only when a path is set. A PDF loaded by URL without a local
            /// file therefore reports null.
            /// </summary>
            public string MimeType
            {
                get
                {
                    if (_filePath != null)
                        return _mimeType;
                    if (SelectedControl == inkBox)
                        return SaveSignatureAsImage ? "image/png" : "image/svg+xml";
                    return null;
                }
            }

            /// <summary>
            /// Value indicating whether the content shown is in read only mode
            /// </summary>
            public bool IsReadOnly
            {
                // The setter also makes the ink box read-only. External-open callbacks check the
                // flag to decide whether to reload edits.
                get { return m_bIsReadOnly; }
                set
                {
                    if (m_bIsReadOnly != value)
                    {
                        m_bIsReadOnly = value;
                        inkBox.IsReadOnly = m_bIsReadOnly;
                    }
                }
            }
            /// <summary>
            /// Indicates whether this form should be saved and the user prompted about its content
            /// </summary>
            public bool IsEmpty
            {
                // Only an ink box with no strokes counts as empty; any file, image or web content
                // is never empty.
                get { return SelectedControl == inkBox && inkBox.IsEmpty; }
            }

            public bool SaveSignatureAsImage { get; set; }

            public float StrokeWidth
            {
                get { return inkBox.PenWidth; }
                // The ink box takes an integer width, so 2.7 becomes 2.
                set { inkBox.PenWidth = (int) value; }
            }

            public string InkTitle { get; set; }

            public Color StrokeColor
            {
                get { return inkBox.ForeColor; }
                set { inkBox.ForeColor = value; }
            }

            /// <summary>
            /// Set by OnContentChanged, cleared by Load, and sent to the image editor as
            /// isFormDirty.
            /// </summary>
            public bool IsDirty { get; set; }

            public bool OpenLinksInBrowser
            {
                get
                {
                    return webPresenter.OpenLinksInBrowser;
                }
                set
                {
                    webPresenter.OpenLinksInBrowser = value;
                }
            }

            #endregion

            #region private fields

            private Control m_selectedControl;
            private const int SignatureImagePadding = 5;
            /// <summary>
            /// Marks browser content as a PDF so DocumentInfo does not report it as Html;
            /// ClearControl resets it.
            /// </summary>
            private bool m_webIsPdf = false;

            Renvaren.Controls.OutlookControls.InkBox inkBox;
            Renvaren.Controls.OutlookControls.ImageButton imgPresenter;
            Renvaren.Controls.OutlookControls.ImageButton filePresenter;
            /// <summary>
            /// The Chromium view or IEWebBrowser chosen in the constructor.
            /// </summary>
            IWebBrowser webPresenter;
            /// <summary>
            /// Drop target raised over the browser during a file drag.
            /// </summary>
            private TransparentPanel htmlDragPanel;
            /// <summary>
            /// Click catcher that lies behind an overlay view.
            /// </summary>
            private TransparentPanel transparentPanel;
            #endregion
		}
}
