/*
 * Shows a camera picker dialog that lists webcams and their formats, runs a capture on a
 * thread-pool thread through delegate BeginInvoke, and on Save writes the shown bitmap as a JPEG
 * to FileName. Setup is a chain of events. The constructor calls InitSources, whose SelectedIndex
 * assignment fires cbSource_SelectedIndexChanged. That handler sets CurrentSource and calls
 * InitFormats, whose SelectedIndex assignment fires cbFormat_SelectedIndexChanged, then
 * ResetPreview, then BeginPreview. Static LastCameraIndex and LastFormatIndex carry the chosen
 * camera and format from one dialog instance to the next. The volatile delegate fields record
 * whether a capture is in flight, and the capture callbacks clear them.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;

namespace Renvaren.UI.WindowsMobile.Camera
{
    public class CameraDialog : Form
    {
        /// <summary>
        /// Read from WebcamManager each time, so callers can check it before building the dialog.
        /// </summary>
        public static bool HasCamera { get { return WebcamManager.HasWebcam; } }

        private CameraSampleCallback _sampleCallback;
        private MaximumImageSize _maxSize;

        public CameraDialog(CameraDialogButtons allowButtons, CameraSampleCallback sampleCallback, MaximumImageSize maxSize)
        {
            InitializeComponent();

            // The property is public and settable, so a caller can replace this temp-based name
            // before Save runs.
            this.FileName = Path.GetTempFileName() + ".jpg";

            m_preview = new SynchronizedPictureBox();
            m_preview.Dock = DockStyle.Fill;
            // Clicking the preview goes through BeginPreview with sender == m_preview, the same as
            // button3. This ends a running preview capture.
            m_preview.Click += new EventHandler(BeginPreview);
            this.panel1.Controls.Add(m_preview);
            this._sampleCallback = sampleCallback;
            this._maxSize = maxSize;

            // This must run after m_preview and the two fields are set, because it starts the
            // event chain that reaches BeginPreview.
            InitSources();
            
            // Only Save mode shows the save and capture buttons, and only Browse mode shows
            // Browse. Any other value hides all three.
            if (allowButtons != CameraDialogButtons.Save)
            {
                this.takePictureSaveButton.Visible = false;
                this.button3.Visible = false;
            }
            
            if (allowButtons != CameraDialogButtons.Browse)
            {
                this.btnBrowse.Visible = false;
            }
            // Browse is moved onto the Save button's spot, so whichever of the two is visible sits
            // in the same place.
            this.btnBrowse.Location = this.takePictureSaveButton.Location;
            
            if (FormFactory.IsCameraFullScreen)
                WindowState = FormWindowState.Maximized;
        }

        public string FileName { get; set; }

        /// <summary>
        /// If DisplayBitmap is null, or no JPEG encoder is found, no file is written, yet
        /// DialogResult is still set to OK.
        /// </summary>
        private void Save()
        {
            System.Drawing.Bitmap image = m_preview.DisplayBitmap;
            if (image != null)
            {
                System.Drawing.Imaging.EncoderParameters encoderParams = new System.Drawing.Imaging.EncoderParameters();
                // JPEG quality 85 on the 0-100 scale.
                encoderParams.Param = new System.Drawing.Imaging.EncoderParameter[] { new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)85) };

                String path = FileName;
                // Creates the target folder in case a caller set FileName to a path whose
                // directory does not exist yet.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                foreach (System.Drawing.Imaging.ImageCodecInfo ici in System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders())
                {
                    if (ici.FormatID.Equals(System.Drawing.Imaging.ImageFormat.Jpeg.Guid))
                    {
                        image.Save(path, ici, encoderParams);
                        break;
                    }
                }
            }
            this.DialogResult = DialogResult.OK;
        }
		
        /// <summary>
        /// Remembers the maximized state for the next dialog. It stops the preview before
        /// base.OnClosing so the capture callback finishes while the form still exists.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            FormFactory.IsCameraFullScreen = WindowState == FormWindowState.Maximized;

            StopPreview();            
            LastCameraIndex = cbSource.SelectedIndex;
            LastFormatIndex = cbFormat.SelectedIndex;
            base.OnClosing(e);
        }

        private bool m_stopping;
        private int m_retryCount;
        /// <summary>
        /// Waits only for a preview-style capture to end. It returns false when a stop is already
        /// under way, and callers then skip their restart.
        /// </summary>
        private bool StopPreview()
        {
            // DoEvents below pumps messages, so this handler can be re-entered from, for example,
            // a combo box change. The flag makes such nested calls return at once.
            if (m_stopping)
                return false;

            try
            {
                // Disabling the form keeps clicks handled by DoEvents from starting new work while
                // the loop waits.
                this.Enabled = false;
                m_stopping = true;
                if (m_takePictureWithPreviewAsync != null)
                {
                    WebcamWithPreview camWithPreview = this.CurrentSource as WebcamWithPreview;
                    if (camWithPreview != null)
                    {
                        camWithPreview.TakePictureEnd();
                        // The field is volatile and is cleared by the capture callback. That
                        // callback first uses Invoke on the UI thread, which can only run because
                        // this loop pumps messages with DoEvents; without that pump the two
                        // threads would block each other.
                        while (m_takePictureWithPreviewAsync != null)
                        {
                            System.Windows.Forms.Application.DoEvents();
                        }
                    }
                }
            }
            finally
            {
                m_stopping = false;
                this.Enabled = true;
            }
            return true;
        }

        /// <summary>
        /// Acts as a toggle. A click while a preview capture runs ends it and relabels button3
        /// "Reset". A call while nothing runs starts a capture. Right after a stop request, the
        /// field stays non-null until the callback clears it, so the same call does not also start
        /// a new capture.
        /// </summary>
        private void BeginPreview(object sender, EventArgs args)
        {
            Webcam currentSource = CurrentSource;
            WebcamWithPreview currentSourceWithPreview = currentSource as WebcamWithPreview;
            WebcamConfiguration currentFormat = CurrentFormat;
            if (m_takePictureWithPreviewAsync != null)
            {
                if (sender == m_preview)
                {
                    if (currentSourceWithPreview != null)
                    {
                        currentSourceWithPreview.TakePictureEnd();
                        button3.Text = "Reset";
                    }
                }
            }

            if ((m_takePictureAsync == null) && (m_takePictureWithPreviewAsync == null))
            {
                if (currentSource != null)
                {
                    button3.Text = "Capture!";
                    takePictureSaveButton.Enabled = false;
                    currentSource.Config(currentFormat);
                    if (currentSourceWithPreview != null)
                    {
                        currentSourceWithPreview.DisplacementMap = null;
                        // The target bitmap is sized and typed from the selected format, for
                        // example 640x480, before the capture delegate starts.
                        m_preview.DisplayBitmap = new Bitmap(currentFormat.Size.Width, currentFormat.Size.Height, currentFormat.PixelFormat);
                        m_takePictureWithPreviewAsync = new TakePictureWithPreview(currentSourceWithPreview.TakePicture);
                        m_takePictureWithPreviewAsyncResult = m_takePictureWithPreviewAsync.BeginInvoke(
                            m_preview, 
                            delegate(IAsyncResult result)
                            {
                                try
                                {
                                    m_takePictureWithPreviewAsync.EndInvoke(result);
                                    if (takePictureSaveButton.IsHandleCreated)
                                    {
                                        takePictureSaveButton.Invoke(
                                            new MethodInvoker(
                                                delegate()
                                                {
                                                    takePictureSaveButton.Enabled = true;
                                                    // A success sets the retry budget to zero, so later
                                                    // failures show an error box instead of switching
                                                    // formats.
                                                    m_retryCount = 0;
                                                }
                                                )
                                        );
                                    }
                                    m_takePictureWithPreviewAsync = null;
                                }
                                catch (Exception exc)
                                {
                                    m_takePictureWithPreviewAsync = null;
                                    // While retries remain, a failure moves to the next format and
                                    // wraps around. With 3 formats and index 2 selected, (2+1)%3
                                    // gives 0 and the budget drops from 3 to 2. The index change
                                    // fires cbFormat_SelectedIndexChanged, which starts a new
                                    // preview.
                                    if (this.m_retryCount > 0)
                                    {
                                        this.m_retryCount--;
                                        cbFormat.Invoke(
                                            new MethodInvoker(
                                                delegate()
                                                {
                                                    cbFormat.SelectedIndex = (cbFormat.SelectedIndex + 1) % cbFormat.Items.Count;
                                                }
                                                )
                                                );
                                        return;
                                    }
                                    try
                                    {
                                        // Runs on the callback thread, not the UI thread. Any
                                        // exception from showing the box is swallowed.
                                        MessageBox.Show(exc.ToString(), "Error");
                                    }
                                    catch (Exception)
                                    {

                                    }
                                }
                            },
                            null);
                    }
                    else
                    {
                        // A source without preview returns a finished Bitmap from TakePicture,
                        // which then becomes the displayed image.
                        m_takePictureAsync = new TakePicture(currentSource.TakePicture);
                        m_takePictureAsync.BeginInvoke(
                            delegate(IAsyncResult result)
                            {
                                try
                                {
                                    m_preview.DisplayBitmap = m_takePictureAsync.EndInvoke(result);
                                    takePictureSaveButton.Invoke(
                                        new MethodInvoker(
                                            delegate()
                                            {
                                                takePictureSaveButton.Enabled = true;
                                            }
                                            )
                                    );

                                }
                                catch (Exception exc)
                                {
                                    try
                                    {
                                        MessageBox.Show(exc.ToString(), "Error");
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                                finally
                                {
                                    // Cleared in finally so a failed capture does not block the
                                    // next BeginPreview.
                                    m_takePictureAsync = null;
                                }
                            },
                            null);
                    }
                }
            }
        }
        
        /// <summary>
        /// Restarts only when StopPreview really stopped; a nested call during a stop does nothing.
        /// </summary>
        private void ResetPreview()
        {
            if (this.StopPreview())
            {
                this.BeginPreview(null, null);
            }
        }

        private void InitSources()
        {
            foreach (Webcam camera in WebcamManager.Enumerate())
                cbSource.Items.Add(camera);
            // The handler is attached before SelectedIndex is set, so that assignment fires it and
            // loads the formats. A stored index outside the list falls back to 0.
            cbSource.SelectedIndexChanged += new EventHandler(cbSource_SelectedIndexChanged);
            cbSource.SelectedIndex = LastCameraIndex >= 0 && LastCameraIndex < cbSource.Items.Count ? LastCameraIndex : 0;
        }

        private void cbSource_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.StopPreview())
            {
                Webcam camera = (Webcam)cbSource.SelectedItem;
                WebcamWithPreview cameraWithPreview = camera as WebcamWithPreview;
                if (cameraWithPreview != null)
                    cameraWithPreview.SampleCallback = this._sampleCallback;
                this.CurrentSource = camera;
                LastCameraIndex = cbSource.SelectedIndex;
                InitFormats();
            }
        }

        private void InitFormats()
        {
            // Detached while the list is cleared and refilled, so these changes do not restart the
            // preview for half-built state.
            cbFormat.SelectedIndexChanged -= new EventHandler(cbFormat_SelectedIndexChanged);
            cbFormat.Items.Clear();
            int height;
            // Maps the size limit to a maximum frame height, for example SVGA to 768. Any other
            // value gives int.MaxValue, which means no limit.
            switch (_maxSize)
            {
                case MaximumImageSize.VGA: height = 480; break;
                case MaximumImageSize.SVGA: height = 768; break;
                case MaximumImageSize.UXGA: height = 1200; break;
                case MaximumImageSize.QXGA: height = 1536; break;
                case MaximumImageSize.X1080P_HD: height = 1936; break;
                default: height = int.MaxValue; break;
            }

            Webcam camera = this.CurrentSource;
            if (camera != null)
            {
                foreach (WebcamConfiguration format in camera.QueryFormats())
                {
                    // With a limit of 768, a 1024x768 format is kept and a 1280x960 format is
                    // skipped.
                    if (format.Size.Height > height)
                    {
                        System.Diagnostics.Trace.WriteLine("Skipping format:" + format);
                        continue;
                    }
                    cbFormat.Items.Add(format);
                }

                // Gives the retry logic one attempt per listed format.
                this.m_retryCount = cbFormat.Items.Count;
                cbFormat.SelectedIndexChanged += new EventHandler(cbFormat_SelectedIndexChanged);
                // Uses the remembered index when it is in range, otherwise the last format in the
                // list. Setting it fires the handler attached just above.
                cbFormat.SelectedIndex = LastFormatIndex >= 0 && LastFormatIndex<cbFormat.Items.Count ? LastFormatIndex : cbFormat.Items.Count-1;
                // The remembered index is used once, so a later camera switch picks the last
                // format.
                LastFormatIndex = -1;
            }
        }

        private void cbFormat_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.ResetPreview();
        }

        /// <summary>
        /// Static, so these survive between dialog instances; -1 means nothing is remembered.
        /// </summary>
        private static int LastCameraIndex = -1;
        private static int LastFormatIndex = -1;

        private Webcam CurrentSource { get; set; }

        /// <summary>
        /// Returns null when nothing is selected. This is a cast of the selected combo item.
        /// </summary>
        private WebcamConfiguration CurrentFormat
        {
            get { return (WebcamConfiguration)cbFormat.SelectedItem; }
        }

        /// <summary>
        /// Setting DialogResult closes a modal form, and the caller reads Cancel.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
        }

        private void button3_Click(object sender, EventArgs e)
        {
            // Passes m_preview as the sender so a running preview is ended, the same as clicking
            // the picture.
            this.BeginPreview(m_preview, EventArgs.Empty);
        }

        private void takePictureSaveButton_Click(object sender, EventArgs e)
        {
            Save();
        }

        /// <summary>
        /// Volatile because the capture callback thread writes it while StopPreview polls it on the
        /// UI thread.
        /// </summary>
        private volatile TakePictureWithPreview m_takePictureWithPreviewAsync;
        private SynchronizedPictureBox m_preview;
        private volatile TakePicture m_takePictureAsync;
        private IAsyncResult m_takePictureWithPreviewAsyncResult;

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            // Yes tells the caller that Browse was chosen rather than Save (OK) or Cancel.
            this.DialogResult = System.Windows.Forms.DialogResult.Yes;
        }

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.Button button3;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.Button takePictureSaveButton;
        private System.Windows.Forms.ComboBox cbFormat;
        private System.Windows.Forms.ComboBox cbSource;
        private System.Windows.Forms.Button btnBrowse;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The combo boxes get no handlers here; InitSources and InitFormats attach them, so
        /// filling the lists does not start previews early.
        /// </summary>
        private void InitializeComponent()
        {
            this.panel1 = new System.Windows.Forms.Panel();
            this.panel2 = new System.Windows.Forms.Panel();
            this.btnBrowse = new System.Windows.Forms.Button();
            this.cbFormat = new System.Windows.Forms.ComboBox();
            this.cbSource = new System.Windows.Forms.ComboBox();
            this.button3 = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.takePictureSaveButton = new System.Windows.Forms.Button();
            this.panel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(624, 385);
            this.panel1.TabIndex = 0;
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.btnBrowse);
            this.panel2.Controls.Add(this.cbFormat);
            this.panel2.Controls.Add(this.cbSource);
            this.panel2.Controls.Add(this.button3);
            this.panel2.Controls.Add(this.buttonCancel);
            this.panel2.Controls.Add(this.takePictureSaveButton);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel2.Location = new System.Drawing.Point(0, 385);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(624, 56);
            this.panel2.TabIndex = 1;
            // 
            // btnBrowse
            // 
            this.btnBrowse.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnBrowse.Location = new System.Drawing.Point(537, 0);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new System.Drawing.Size(75, 23);
            this.btnBrowse.TabIndex = 5;
            this.btnBrowse.Text = "Browse";
            this.btnBrowse.UseVisualStyleBackColor = true;
            this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
            // 
            // cbFormat
            // 
            this.cbFormat.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.cbFormat.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbFormat.FormattingEnabled = true;
            this.cbFormat.Location = new System.Drawing.Point(187, 21);
            this.cbFormat.Name = "cbFormat";
            this.cbFormat.Size = new System.Drawing.Size(121, 21);
            this.cbFormat.TabIndex = 4;
            // 
            // cbSource
            // 
            this.cbSource.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.cbSource.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbSource.FormattingEnabled = true;
            this.cbSource.Location = new System.Drawing.Point(13, 21);
            this.cbSource.Name = "cbSource";
            this.cbSource.Size = new System.Drawing.Size(168, 21);
            this.cbSource.TabIndex = 3;
            // 
            // button3
            // 
            this.button3.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.button3.Location = new System.Drawing.Point(375, 21);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(75, 23);
            this.button3.TabIndex = 2;
            this.button3.Text = "Capture!";
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new System.EventHandler(this.button3_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonCancel.Location = new System.Drawing.Point(456, 21);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 23);
            this.buttonCancel.TabIndex = 1;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.button2_Click);
            // 
            // takePictureSaveButton
            // 
            this.takePictureSaveButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.takePictureSaveButton.Enabled = false;
            this.takePictureSaveButton.Location = new System.Drawing.Point(537, 21);
            this.takePictureSaveButton.Name = "takePictureSaveButton";
            this.takePictureSaveButton.Size = new System.Drawing.Size(75, 23);
            this.takePictureSaveButton.TabIndex = 0;
            this.takePictureSaveButton.Text = "Save";
            this.takePictureSaveButton.UseVisualStyleBackColor = true;
            this.takePictureSaveButton.Click += new System.EventHandler(this.takePictureSaveButton_Click);
            // 
            // CameraDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(624, 441);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.panel2);
            this.MinimizeBox = false;
            this.Name = "CameraDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "Camera";
            this.panel2.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
