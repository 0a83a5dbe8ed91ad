/*
 * Manages the files behind a document-picking and sharing UI on Windows: it captures photos, video
 * and audio, opens file pickers, pastes from and copies to the clipboard, prints, saves, opens
 * files externally and runs OCR. Every incoming file goes through OnDocumentReady, which copies it
 * into the app's temporary folder when needed, shrinks supported images to MaxUploadImageSize and
 * raises DocumentReady. Names of temp files created here are kept in _tmpFiles, and Clear (also
 * run by Dispose) deletes them. Most entry points are async void, so callers get no completion
 * signal; errors are shown to the user, logged or ignored instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using Renvaren.Data;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;

namespace Renvaren.UI.WindowsRT
{

	/// <summary>
	/// Service instance bound to one IForm, which is used for message boxes, wait indicators and
	/// print canvas preparation.
	/// </summary>
	public class DocumentService : Disposable, IDocumentService
	{
        public IForm Form { get; set; }
        public MaximumImageSize MaxImageSize { get; set; }
        public MaximumImageSize MaxUploadImageSize { get; set; }
        internal bool SaveCapturedImagesToGallery { get; set; }
        public Quality RecordQuality { get; set; }
        public bool AllowChooseVideo { get; set; }
        public bool AllowMultipleFiles { get; set; }

        public event EventHandler<DocumentReadyEventArgs> DocumentReady;

        /// <summary>
        /// Copies the size, gallery and recording defaults from Platform; video may be picked by
        /// default and multiple-file selection is off until set.
        /// </summary>
        public DocumentService(IForm form)
        {
            this.Form = form;
            this.MaxImageSize = Platform.MaxImageSize;
            this.MaxUploadImageSize = Platform.MaxUploadImageSize;
            this.SaveCapturedImagesToGallery = Platform.SaveCapturedImagesToGallery;
            this.RecordQuality = Platform.RecordQuality;
            this.AllowChooseVideo = true;
        }

        /// <summary>
        /// Extensions used both as picker filters and, in ResizeTempImage, as the suffix test that
        /// decides whether a delivered file is resized.
        /// </summary>
        public static readonly string[] SupportedImages = { ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".gif" ,".tiff", ".tif", ".bmp"};
        public static readonly string[] SupportedVideos = { ".mp4", ".avi", ".mov", ".wmv", ".asf", ".mpg", ".mpeg", ".mpe" };
        public static readonly string[] SupportedAudios = { ".mp4", ".mp3", ".m4a", ".wma", ".wmv", ".waw" };

        /// <summary>
        /// Names, relative to the temporary folder, of files this instance created or copied there;
        /// Clear deletes each one and empties the list.
        /// </summary>
        private readonly List<string> _tmpFiles = new List<string>();
        /// <summary>
        /// Watcher for the file most recently opened in an external app; it is replaced on each
        /// launch and released by Clear.
        /// </summary>
        private OpenDocumentHandler _openDocumentHandler;

        /// <summary>
        /// Clear is async void, so temp-file deletion may still be running after Dispose returns.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            Clear();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Event args whose FilePath is resolved against the temporary folder when the JavaScript
        /// side asks for a URL.
        /// </summary>
        private class DocumentReadyEventArgsEx : DocumentReadyEventArgs
        {
            public DocumentReadyEventArgsEx(string filePath, string mimeType) : base(filePath, mimeType) { }

            /// <summary>
            /// Returns null with no path or bridge; the bridge must be a JSBridge, or the cast
            /// throws.
            /// </summary>
            public override string GetFileURL(IJavascriptBridge bridge)
            {
                if (string.IsNullOrEmpty(FilePath) || bridge == null)
                    return null;

				// Path.Combine keeps an absolute FilePath unchanged, so both absolute paths and
				// names relative to the temp folder resolve here.
				var absolutePath = System.IO.Path.Combine(ApplicationData.Current.TemporaryFolder.Path, this.FilePath);
                return ((JSBridge)bridge).MakeLocalStorageUrl(absolutePath);
            }
        }

        /// <summary>
        /// Shared delivery path for every source: stage the file in temp, resize it if it is an
        /// image, then raise DocumentReady. A null file still raises the event, with null path and
        /// MIME type, which is how a cancelled picker or dialog is reported.
        /// </summary>
        public async void OnDocumentReady(IStorageFile file, string newName = null, bool hasMoreFiles = false)
        {
            try
            {
                var args = await PrepareTempFile(file, _tmpFiles, newName);
                // The result is ignored; non-images, MaximumImageSize.None and images already
                // within bounds are left as they are.
                ResizeTempImage(args.FilePath, this.MaxUploadImageSize);
                args.HasMoreFiles = hasMoreFiles;
                DocumentReady?.Invoke(this, args);
            }
            catch (System.Exception error)
            {
                // Only the text before the first '(' is shown, e.g. "Access denied (details)"
                // becomes "Access denied ".
                string messageBoxText = error.Message.Split('(')[0];
                this.Form.MessageBox(null, messageBoxText, true, null, "OK");
            }
        }

        public DocumentAction QueryActions()
        {
	        return QueryEmptyActions() ;
        }

		public void ExecuteAction(DocumentAction action)
		{
			// Dispatches one action at a time; any action not matched below falls through to
			// OnDocumentReady(null), so the listener still gets a reply.
			if (action == DocumentAction.CapturePhoto)
				CapturePhoto();
			else if (action == DocumentAction.RecordVideo)
				CaptureVideo();
			else if (action == DocumentAction.SelectPhoto || action == DocumentAction.SelectMultiplePhotos)
			{
				// Photo selection offers the image extensions, plus video extensions while
				// AllowChooseVideo is true.
				var extensions = new List<string>(SupportedImages);
				if (this.AllowChooseVideo)
				{
					extensions.AddRange(SupportedVideos);
				}
				ChooseFileAsync(PickerLocationId.PicturesLibrary, PickerViewMode.Thumbnail, action == DocumentAction.SelectMultiplePhotos, extensions.ToArray());
			}
			else if (action == DocumentAction.RecordAudio)
				CaptureAudio();
			else if (action == DocumentAction.LoadFrom || action == DocumentAction.SelectFile)
				ChooseFileAsync(PickerLocationId.DocumentsLibrary, PickerViewMode.List, this.AllowMultipleFiles);
			else if (action == DocumentAction.Paste)
				PasteFileFromClipboardAsync();
			else
				OnDocumentReady(null);
		}

		/// <summary>
		/// Answers through continueWith rather than a return value; with a null callback nothing is
		/// done.
		/// </summary>
		public void HasCapabilityPermission(Action<bool> continueWith, DeviceCapabilityPermission deviceCapability)
		{
			if (continueWith != null)
			{
				// Voice and Video choose the stream mode to initialize; any other capability
				// except Location keeps the default settings.
				var capture = new MediaCapture();
				var settings = new MediaCaptureInitializationSettings();
				switch (deviceCapability)
				{
					case DeviceCapabilityPermission.Voice:
						settings.StreamingCaptureMode = StreamingCaptureMode.Audio;
						break;
					case DeviceCapabilityPermission.Video:
						settings.StreamingCaptureMode = StreamingCaptureMode.Video;
						break;
					case DeviceCapabilityPermission.Location:
						// location permission is not checked on win platform
						continueWith(false);
						return;
				}

				// Initialization runs on the UI thread, where the system consent prompt can
				// appear; granted is false only when access is refused.
				BaseApplication.RunOnUIThread(async () =>
				{
					bool granted = await DocumentService.RequestPermission(capture, settings);
					continueWith(granted);

				});
			}
		}

		/// <summary>
		/// The MIME type is not used; the stream is copied to a temp file and that file goes on the
		/// clipboard.
		/// </summary>
		public void CopyDataToClipboard(string fileName, Stream stream, string mimeType)
		{
			this.CopyFileToClipboardAsync(fileName, stream);
		}

		private async void CopyFileToClipboardAsync(string fileName, Stream stream)
		{
			// CreateTempFile records the copy in _tmpFiles, so Clear removes the clipboard source
			// later.
			var tmpName = this.CreateTempFile(fileName, stream);
			var file = await DocumentService.GetTempFileAsync(tmpName);
			DocumentService.AddFileToClipboard(file);
		}

		/// <summary>
		/// The clipboard holds a reference to the storage item, not its bytes, so the file must
		/// stay in place while it may be pasted.
		/// </summary>
		public static void AddFileToClipboard(IStorageFile file)
		{
			DataPackage dataPackage = new DataPackage();
			dataPackage.SetStorageItems(new IStorageFile[] { file });
			Clipboard.SetContent(dataPackage);
		}


		/// <summary>
		/// Only the first storage item is taken; folders or an empty clipboard result in no
		/// DocumentReady event at all.
		/// </summary>
		private async void PasteFileFromClipboardAsync()
		{
			// Get the items from the clipboard
			IStorageFile file = null;
			var content = Clipboard.GetContent();
			var storageItems = await content.GetStorageItemsAsync();
			if (storageItems != null && storageItems.Count > 0)
				file = storageItems[0] as IStorageFile;

			// Send the image off for processing
			if (file != null)
				this.OnDocumentReady(file, null, false);
		}

		/// <summary>
		/// Resolves filePath through GetAbsoluteStoragePath, copies it into temp, then drives the
		/// Printer through register, canvas preparation, XPS content preparation and, if that
		/// succeeded, the system print dialog.
		/// </summary>
		public async void PrintDocument(string filePath, string jobName, bool landscape = false)
		{
			// OpenOrCreate with FileShare.None: a missing file is created empty, and no other
			// handle may use it while printing is prepared.
			using (var fs = File.Open(GetAbsoluteStoragePath(filePath), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
			{
				string tmpPath = this.CreateTempFile(Path.GetFileName(filePath), fs);

				// Error callback: null means no error; a string is shown as-is, any other object
				// is prefixed with the localized print-error text.
				var printer = new Printer(ex =>
				{
					if (ex == null)
						return;

					string msg = ex as string ?? $"{Platform.GetLocalizedString("Alert.PrintError")}: {ex }";
					this.Form.MessageBox(null, msg, true, null, "OK");
				});

				// Printing
				printer.UnregisterForPrinting();
				printer.RegisterForPrinting();
				printer.PreparePrintCanvas(this.Form);
				bool prepared;
				// The wait indicator is disposed, and so hidden, as soon as content preparation
				// finishes, before the print dialog opens.
				using (this.Form.ShowPleaseWait("Preparing"))
				{
					prepared = await printer.PreparePrintContent(tmpPath, DocumentKind.XPS, null);
				}
				if (prepared)
				{
					await printer.ShowPrintUIAsync();
				}
			}
		}

		// Transfer readed stream via capability to path inside tmp storage
		// install filename pointing into storage tmp folder
		public string CreateTempFile(string fileName, Stream stream)
		{
			// An empty name becomes "tmp", and a name with folders is cut to its last segment, so
			// the file always lands directly in the temp root.
			if (string.IsNullOrEmpty(fileName))
				fileName = "tmp";
			else if (fileName.Contains(Path.DirectorySeparatorChar))
				fileName = Path.GetFileName(fileName);

			fileName = GetUniqueFileName(fileName);
			using (FileStream tmpStream = File.Open(MakeTempStoragePath(fileName), FileMode.Create, FileAccess.Write, FileShare.None))
			{
				// Copies from the stream's current position to its end; the caller's stream is not
				// rewound or closed.
				stream.CopyTo(tmpStream);
			}
			_tmpFiles.Add(fileName);
			// Returns the unique name relative to the temp folder, not the full path; the
			// temp-folder helpers below accept this form.
			return fileName;
		}

		/// <summary>
		/// Relative names resolve against the temp folder; by default the file is opened read-only
		/// while others may still read and write it.
		/// </summary>
		internal static Stream OpenTempFile(string fileName, FileMode mode = FileMode.Open, FileAccess access = FileAccess.Read, FileShare share = FileShare.ReadWrite)
		{
			return File.Open(MakeTempStoragePath(fileName), mode, access, share);
		}

		/// <summary>
		/// The prefix test is case-insensitive so a path already inside the temp folder is not
		/// combined a second time.
		/// </summary>
		static string MakeTempStoragePath(string path)
		{
			string tmpFolder = ApplicationData.Current.TemporaryFolder.Path;
			if (!path.StartsWith(tmpFolder, StringComparison.OrdinalIgnoreCase))
				path = Path.Combine(tmpFolder, path);
			return path;
		}

		/// <summary>
		/// Search order: the path as given, then under LocalFolder, then under TemporaryFolder; if
		/// none exist the input comes back unchanged for the caller's open to fail on.
		/// </summary>
		private static string GetAbsoluteStoragePath(string path)
		{
			if (File.Exists(path))
				return path;

			var fullPath = Path.Combine(ApplicationData.Current.LocalFolder.Path, path);
			if (File.Exists(fullPath))
				return fullPath;

			fullPath = Path.Combine(ApplicationData.Current.TemporaryFolder.Path, path);
			if (File.Exists(fullPath))
				return fullPath;

			return path;
		}


		/// <summary>
		/// Throws if the name is not found directly in the temp folder.
		/// </summary>
		internal static async Task<StorageFile> GetTempFileAsync(string fileName)
		{
			return await ApplicationData.Current.TemporaryFolder.GetFileAsync(fileName);
		}


		/// <summary>
		/// False for null or empty names, without touching the file system.
		/// </summary>
		internal static bool TempFileExists(string fileName)
		{
			return !string.IsNullOrEmpty(fileName) && File.Exists(Path.Combine(ApplicationData.Current.TemporaryFolder.Path, fileName));
		}

		/// <summary>
		/// Both the lookup and the open observe the cancellation token.
		/// </summary>
		internal static async System.Threading.Tasks.Task<IRandomAccessStream> OpenTempFileAsync(string fileName, System.Threading.CancellationToken ct)
		{
			var storageFile = await ApplicationData.Current.TemporaryFolder.GetFileAsync(fileName).AsTask(ct);
			return await storageFile.OpenReadAsync().AsTask(ct);
		}

		#region private members
		/// <summary>
		/// Produces a name that is valid, fits length limits and does not yet exist in the temp
		/// folder. Each pass replaces every occurrence of the first invalid character found with
		/// '_', so "a:b:c" becomes "a_b_c" in one pass.
		/// </summary>
		internal static string GetUniqueFileName(string fileName)
		{
			var invalidChars = Path.GetInvalidFileNameChars();
			int offset;
			while ((offset = fileName.IndexOfAny(invalidChars)) >= 0)
			{
				fileName = fileName.Replace(fileName[offset], '_');
			}

			const int windowsPathMaxLength = 259; // need one extra char for the terminating null character (incl. full path)
			string tmpPath = ApplicationData.Current.TemporaryFolder.Path;
			{
				// The bare name is first limited to 255 characters, then the full temp path is
				// limited inside the loop.
				fileName = CutStringFilename(fileName, 255 );
				string path = Path.Combine(tmpPath, fileName);
				// if already exist find new unique filename
				string suffix = null;
				// When the path exists, a suffix from the low 16 bits of the tick count (0 to
				// 65535) goes before the extension, e.g. "report.pdf" becomes "report12345.pdf",
				// and the check repeats until the name is free.
				do
				{
					string fixedpath = CutStringFilename(path, windowsPathMaxLength, uniqueSuffix: suffix);
					if (fixedpath != path)
						fileName = Path.GetFileName(fixedpath);
					if (!File.Exists(fixedpath))
						break;
					suffix = (Environment.TickCount & 0xffff).ToString();
				} while (true);
			}

			return fileName;
		}

		/// <summary>
		/// Shortens name to maxNameLength, counting room for uniqueSuffix, by removing characters
		/// just before the last dot, then inserts the suffix there. Example: "abcdefgh.txt" (12
		/// chars), max 10, suffix "42": diff = 12 - 10 + 2 = 4, dot index 8 becomes 4, "efgh" is
		/// removed giving "abcd.txt", then "abcd42.txt" is exactly 10 chars.
		/// </summary>
		internal static string CutStringFilename(string name, int maxNameLength, string uniqueSuffix = null)
		{
			var extIdx = name.LastIndexOf(".", StringComparison.InvariantCulture);
			// With no dot, the position before the last character is used in place of an
			// extension.
			if (extIdx == -1)
				extIdx = name.Length - 1;

			var diff = name.Length - maxNameLength + (uniqueSuffix?.Length ?? 0);
			if (diff > 0)
			{
				extIdx -= diff;
				name = name.Remove(extIdx, diff);
			}

			if (!string.IsNullOrEmpty(uniqueSuffix))
				name = name.Insert(extIdx, uniqueSuffix);

			return name;
		}
		#endregion


		/// <summary>
		/// Stops watching any externally opened file and deletes every tracked temp file.
		/// </summary>
		internal async void Clear()
		{
			if (this._openDocumentHandler != null)
			{
				this._openDocumentHandler.Clear();
				this._openDocumentHandler = null;
			}

			var StorageFolder = Windows.Storage.ApplicationData.Current.TemporaryFolder;
			// The list is copied and emptied before the first await, so names added while deletion
			// runs are kept for the next Clear and the loop never iterates a list being changed.
			var toDel = this._tmpFiles.ToArray();
			this._tmpFiles.Clear();
			foreach (string fileName in toDel)
			{
				// Files already gone or locked are skipped silently; they are not re-added to the
				// list.
				try
				{
					var file = await StorageFolder.GetFileAsync(fileName);
					await file.DeleteAsync();
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Puts the file in the temp folder and builds the event args; the returned FilePath is
		/// always the full temp path, while the name added to tmpFiles is relative.
		/// </summary>
		internal static async Task<DocumentReadyEventArgs> PrepareTempFile(IStorageFile file, List<String> tmpFiles = null, string newName = null)
		{
			string filePath = null, mimeType = null;
			if (file != null)
			{
				filePath = file.Path;
				mimeType = file.ContentType;

				string tempFolder = Windows.Storage.ApplicationData.Current.TemporaryFolder.Path + '\\';
				// Occurs, when using LaunchFileAsync
				if (String.IsNullOrEmpty(newName) && file.Path.StartsWith(tempFolder, StringComparison.OrdinalIgnoreCase) && file.Path.IndexOf('\\', tempFolder.Length) < 0)
				{
					filePath = filePath.Substring(tempFolder.Length);
				}
				else
				{
					if (string.IsNullOrEmpty(newName))
						newName = file.Name.Replace('#', '_');	// # breaks uri parser, so we need to replace it in filenames for #file: urls
					// GenerateUniqueName can change the name on a collision, so the copy's actual
					// Name is read back rather than newName.
					file = await file.CopyAsync(Windows.Storage.ApplicationData.Current.TemporaryFolder, newName, NameCollisionOption.GenerateUniqueName);
					filePath = file.Name;
				}
				tmpFiles?.Add(filePath);
				filePath = tempFolder + file.Name;
				tempFolder = null;
			}

			var args = new DocumentReadyEventArgsEx(filePath, mimeType);
			// The Shift state is sampled at delivery time, not when the user picked the file.
			if (Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift) != Windows.UI.Core.CoreVirtualKeyStates.None)
				args.ModifierKeys |= 0x10000; // Shift
			return args;
		}

		/// <summary>
		/// The capture and select actions are always listed; Paste is added only when the clipboard
		/// advertises file-drop or shell item formats.
		/// </summary>
		public static DocumentAction QueryEmptyActions()
		{
			DocumentAction actions = DocumentAction.CapturePhoto | DocumentAction.RecordVideo | DocumentAction.SelectPhoto | DocumentAction.RecordAudio | DocumentAction.LoadFrom | DocumentAction.SelectFile | DocumentAction.SelectMultiplePhotos;
			try
			{
				var contents = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
				if (contents != null)
				{
					var supportedFormats = contents.AvailableFormats.ToList();
					if (supportedFormats != null && (supportedFormats.Contains("FileDrop") || supportedFormats.Contains("Shell IDList Array")))
					{
						actions |= DocumentAction.Paste;
					}
				}
			}
			catch
			{
			}

			return actions;
		}

		// everything what works with camera is to unmanaged COM objects with watchers on them -> they must be disposed in the right way 
		async void CapturePhoto()
		{
			StorageFile file = null;

			try
			{
				using (var videoCapture = new VideoCapture())
				{
					var capturePreview = new Microsoft.UI.Xaml.Controls.MediaPlayerElement();
					capturePreview.Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform;
					capturePreview.AutoPlay = true;
					await videoCapture.AssociateVideoPlayerElement(capturePreview);
					// The capture stream is sized from MaxImageSize; the preview is then clamped
					// to the root frame so the dialog fits the window.
					var videoProfile = await videoCapture.SetStreamProps(this.MaxImageSize.GetWidth(), this.MaxImageSize.GetHeight());
					var window = BaseApplication.GetRootFrame();
					capturePreview.Width = Math.Min(videoProfile.Item1, window.ActualWidth);
					capturePreview.Height = Math.Min(videoProfile.Item2, window.ActualHeight);

					var stackPanel = new Microsoft.UI.Xaml.Controls.StackPanel();
					stackPanel.Children.Add(capturePreview);

					var dlg = new Microsoft.UI.Xaml.Controls.ContentDialog
					{
						Title = Renvaren.UI.Platform.GetLocalizedString("Cmd.CapturePhoto"),
						Content = stackPanel,
						PrimaryButtonText = Renvaren.UI.Platform.GetLocalizedString("Cmd.CapturePhoto"),
						CloseButtonText = Renvaren.UI.Platform.GetLocalizedString("Cmd.Cancel")
					};
					dlg.XamlRoot = BaseApplication.GetRootFrame().XamlRoot;
					// The dialog's maximum size is raised to the preview size plus fixed margins
					// so the default limits do not clip the preview.
					dlg.Resources["ContentDialogMaxWidth"] = capturePreview.Width + 48;
					dlg.Resources["ContentDialogMaxHeight"] = capturePreview.Height + 154;

					if ((await dlg.ShowAsync()) == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
					{
						// file will be saved to Pictures when SaveCapturedImagesToGallery,
						// OnDocumentReady will process it in that case
						file = await ApplicationData.Current.TemporaryFolder.CreateFileAsync($"img_{DateTime.Now.ToString("yyyyMMdd_HHmmss") }.jpg", CreationCollisionOption.GenerateUniqueName);

						// Captured while the VideoCapture is still open; it is disposed when the
						// using block ends, before the file is delivered.
						await videoCapture.MediaCapture.CapturePhotoToStorageFileAsync(Windows.Media.MediaProperties.ImageEncodingProperties.CreateJpeg(), file);

						capturePreview = null;
					}
					else
						return;
				}
			}
			catch (UnauthorizedAccessException ex)
			{
				await VideoCapture.ShowCameraPermissionError(ex);
				return;
			}
			catch (Exception ex)
			{
				string msg = "Can't capture photo. " + ex.Message;
				Platform.ExceptionLogger(msg);
				FormFactory.ShowToastInfo(msg, "Cmd.Error.png");
				// A half-written capture file is removed; the delete is not awaited.
				file?.DeleteAsync();
				return;
			}

			// A failed gallery copy only shows a toast; the temp file is still delivered below.
			if (file != null && this.SaveCapturedImagesToGallery)
			{
				try
				{
					await file.CopyAsync(KnownFolders.PicturesLibrary, file.Name, NameCollisionOption.GenerateUniqueName);
				}
				catch (Exception ex)
				{
					string msg = "Can't save captured image to Pictures. " + ex.Message;
					Platform.ExceptionLogger(msg);
					FormFactory.ShowToastInfo(msg, "Cmd.Error.png");
				}
			}

			// The file sits directly in temp root, so PrepareTempFile uses it in place and tracks
			// it for Clear.
			this.OnDocumentReady(file);
		}

		/// <summary>
		/// Records an MP4 from the camera in a dialog whose primary button first starts and then
		/// stops recording; only the stop path delivers the file.
		/// </summary>
		async void CaptureVideo()
		{
			VideoCapture videoCapture = null;
			StorageFile videoFile = null;
			// The start caption doubles as the state flag: the click handler tells start from stop
			// by comparing the button text with it.
			string startText = Renvaren.UI.Platform.GetLocalizedString("Msg.Start");
			try
			{
				using (videoCapture = new VideoCapture())
				{
					var capturePreview = new Microsoft.UI.Xaml.Controls.MediaPlayerElement();
					capturePreview.Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform;
					capturePreview.AutoPlay = true;

					await videoCapture.AssociateVideoPlayerElement(capturePreview);
					var videoProfile = await videoCapture.SetVideoStreamProps(this.RecordQuality);
					var window = BaseApplication.GetRootFrame();
					capturePreview.Width = Math.Min(videoProfile.Item1, window.ActualWidth);
					capturePreview.Height = Math.Min(videoProfile.Item2, window.ActualHeight);

					var stackPanel = new Microsoft.UI.Xaml.Controls.StackPanel();
					stackPanel.Children.Add(capturePreview);
					bool captureStarted = false;

					var dlg = new Microsoft.UI.Xaml.Controls.ContentDialog
					{
						Title = Renvaren.UI.Platform.GetLocalizedString("Cmd.RecordVideo"),
						Content = stackPanel,
						PrimaryButtonText = startText,
						CloseButtonText = Renvaren.UI.Platform.GetLocalizedString("Cmd.Cancel")
					};
					dlg.XamlRoot = BaseApplication.GetRootFrame().XamlRoot;
					dlg.Resources["ContentDialogMaxWidth"] = capturePreview.Width + 48;
					dlg.Resources["ContentDialogMaxHeight"] = capturePreview.Height + 154;

					// The handler is async, so args.Cancel is set before its first await, while
					// the dialog still reads the args synchronously.
					dlg.PrimaryButtonClick += async (dialog, args) =>
					{
						if (dlg.PrimaryButtonText == startText)
						{
							args.Cancel = true; // don't close dialog, replace primary button with stop button
							dlg.PrimaryButtonText = "🔴";

							videoFile = await ApplicationData.Current.TemporaryFolder.CreateFileAsync($"vid_{DateTime.Now.ToString("yyyyMMdd_HHmmss") }.mp4", CreationCollisionOption.GenerateUniqueName);

							await videoCapture.MediaCapture.StartRecordToStorageFileAsync(Windows.Media.MediaProperties.MediaEncodingProfile.CreateMp4(Windows.Media.MediaProperties.VideoEncodingQuality.Auto),
								videoFile).AsTask();
							captureStarted = true;
						}
						else if (!captureStarted)
						{
							args.Cancel = true;
						}
					};

					// Primary is returned only after a click that was not cancelled, that is once
					// recording has started.
					if ((await dlg.ShowAsync()) == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
					{
						await videoCapture.MediaCapture.StopRecordAsync();

						this.OnDocumentReady(videoFile);
					}

					capturePreview = null;
				}
			}
			catch (Exception ex)
			{
				if (ex is UnauthorizedAccessException unauthorizedEx)
				{
					await VideoCapture.ShowCameraPermissionError(unauthorizedEx);
				}
				else
				{
					string msg = Renvaren.UI.Platform.GetLocalizedString("Alert.CantRecordVideo") + ' ' + ex.Message;
					Platform.ExceptionLogger(msg);
					FormFactory.ShowToastInfo(msg, "Cmd.Error.png");
				}
				// Runs for any failure, including permission errors; the delete is not awaited.
				videoFile?.DeleteAsync();
			}
		}

		/// <summary>
		/// Delivers the file under a generated name (prefix, timestamp, original extension), which
		/// makes PrepareTempFile copy it into temp.
		/// </summary>
		private void OnTempDocumentReady(IStorageFile file, string prefix)
		{
			if (file != null)
			{
				string suffix = Path.GetExtension(file.Name);
				var newName = GenFileName(prefix, suffix);

				OnDocumentReady(file, newName);
			}
			else
				OnDocumentReady(null);
		}

		/// <summary>
		/// Builds prefix + "_yyMMdd_HHmmss" + suffix from the local clock, so two calls in the same
		/// second give the same name.
		/// </summary>
		private static string GenFileName(string prefix, string suffix = "")
		{
			return prefix + (DateTime.Now).ToString("_yyMMdd_HHmmss") + suffix;
		}

		/// <summary>
		/// With no extensions the picker accepts every file type.
		/// </summary>
		async void ChooseFileAsync(PickerLocationId location, PickerViewMode mode, bool allowMultiple, params string[] extensions)
		{
			var picker = new FileOpenPicker();
			BaseApplication.AssociatePopup(picker);
			picker.SuggestedStartLocation = location;
			picker.ViewMode = mode;
			if (extensions == null || extensions.Length == 0)
				picker.FileTypeFilter.Add("*");
			else
			{
				foreach (string extension in extensions)
					picker.FileTypeFilter.Add(extension);
			}
			BaseApplication.AssociatePopup(picker);

			// In multi-select, each file is delivered separately with HasMoreFiles true for all
			// but the last; an empty selection delivers one null document.
			if (allowMultiple)
			{
				var files = await picker.PickMultipleFilesAsync();
				int count = files.Count;
				if (count > 0)
				{
					for (int i = 0; i < count; i++)
						OnDocumentReady(files[i], null, i < count - 1);
				}
				else
					OnDocumentReady(null);
			}
			else
			{
				// A cancelled single pick returns null, which OnDocumentReady reports as an empty
				// document.
				var file = await picker.PickSingleFileAsync();
				OnDocumentReady(file);
			}
		}

		/// <summary>
		/// True only when a non-empty path with an image extension was actually shrunk; None or an
		/// image already within the bounds returns false.
		/// </summary>
		bool ResizeTempImage(string filePath, MaximumImageSize imageSize)
		{
			return !string.IsNullOrEmpty(filePath) &&
				   imageSize != MaximumImageSize.None &&
				   SupportedImages.Any(x => filePath.EndsWith(x)) &&
				   ResizeImage(filePath, imageSize.GetWidth(), imageSize.GetHeight());
		}

		/// <summary>
		/// The content is buffered in memory and rewound before the asynchronous picker opens, so
		/// the caller may dispose fileContent as soon as this returns.
		/// </summary>
		public void SaveFileDialog(string fileName, Stream fileContent)
		{
			var stream = new MemoryStream();
			fileContent.CopyTo(stream);
			stream.Position = 0;
			SaveFileDialogAsync(fileName, stream);
		}

		/// <summary>
		/// Without an extension no file type choice is added, so only the suggested name and empty
		/// default extension are set.
		/// </summary>
		async void SaveFileDialogAsync(string fileName, Stream fileContent)
		{
			var picker = new FileSavePicker();
			BaseApplication.AssociatePopup(picker);
			string extension = Path.GetExtension(fileName);
			picker.DefaultFileExtension = extension;
			picker.SuggestedFileName = fileName;
			if (!string.IsNullOrEmpty(extension))
				picker.FileTypeChoices.Add(extension.Substring(1), new List<string>() { extension });

			StorageFile fileToSave = await picker.PickSaveFileAsync();
			if (fileToSave != null)
			{
				using (var outputStream = await fileToSave.OpenStreamForWriteAsync())
				{
					// Truncating first keeps an existing, longer target from keeping its old
					// trailing bytes.
					outputStream.SetLength(0);
					fileContent.CopyTo(outputStream); // actually copies the whole stream
				}
			}
		}

		/// <summary>
		/// Gets correct BitmapEncoder for given file name.
		/// </summary>
		/// <param name="fileName">Desired file name.</param>
		/// <returns>Encoder's Guid</returns>
		private static Guid GetEncoderGuid(string fileName)
		{
			var lastDotIndex = fileName.LastIndexOf('.');
			var extension = fileName.Substring(lastDotIndex + 1);

			if (string.Compare(extension, "png", StringComparison.OrdinalIgnoreCase) == 0)
			{
				return BitmapEncoder.PngEncoderId;
			}
			if (string.Compare(extension, "tiff", StringComparison.OrdinalIgnoreCase) == 0)
			{
				return BitmapEncoder.TiffEncoderId;
			}
			if (string.Compare(extension, "bmp", StringComparison.OrdinalIgnoreCase) == 0)
			{
				return BitmapEncoder.BmpEncoderId;
			}
			if (string.Compare(extension, "gif", StringComparison.OrdinalIgnoreCase) == 0)
			{
				return BitmapEncoder.GifEncoderId;
			}
			return BitmapEncoder.JpegEncoderId;
		}

		/// <summary>
		/// Performs blocking image resize to scaledWidth x scaledHeight.
		/// </summary>
		/// <param name="path">Path of the image to resize.</param>
		/// <param name="width">Scaled width.</param>
		/// <param name="height">Scaled height.</param>
		/// <returns>True, if image was resized correctly, false otherwise.</returns>
		public bool ResizeImage(string path, int width, int height, float quality = 0.9f)
		{
			var resized = false;
			var finished = new Signal();
			using (var fileStream = OpenTempFile(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
			{
				IRandomAccessStream ras = fileStream.AsRandomAccessStream();
				try
				{
					Windows.System.Threading.ThreadPool.RunAsync(async work =>
					{
						try
						{
							resized = await ResizeImageAsync(path, ras, width, height);
						}
						catch (Exception)
						{
							
						}
						finally
						{
							// Notify in finally guarantees Wait below returns even when decoding
							// or encoding throws.
							finished.Notify();
						}
					});
					finished.Wait();
				}
				finally
				{
					ras?.Dispose();
				}
			}
			return resized;
		}

		/// <summary>
		/// Downscales only: an image already within width x height returns false untouched. A width
		/// or height of 0 or less drops that bound, and the image is fitted to the other one.
		/// </summary>
		async Task<bool> ResizeImageAsync(string fileName, IRandomAccessStream ras, int width, int height)
		{
			// Decoding origin image
			var decoder = await BitmapDecoder.CreateAsync(ras);
			int originWidth = (int)decoder.OrientedPixelWidth;
			int originHeight = (int)decoder.OrientedPixelHeight;

			if (originWidth > width || originHeight > height)
			{
				byte[] imagePixel;
				int scaledWidth;
				int scaledHeight;

				// Picks the limiting side by cross-multiplying. Bounds 1024x768, a 4000x3000
				// image: 4000*768 = 3000*1024, so width wins, giving 1024x(3000*1024/4000)=768. A
				// 3000x4000 image fails the test and gets height 768, width 3000*768/4000 = 576.
				if ((width > 0 && originWidth * height >= originHeight * width) || height <= 0)
				{
					scaledWidth = width;
					scaledHeight = originHeight * width / originWidth; // = input_height * width / input_width = origin_height * scale  => aspect ratio persevered because origin_height / origin_width = input_height / input_width
				}
				else
				{
					scaledHeight = height;
					scaledWidth = originWidth * height / originHeight;
				}

				BitmapTransform transform = new BitmapTransform()
				{
					InterpolationMode = BitmapInterpolationMode.Cubic,
					ScaledWidth = (uint)scaledWidth,
					ScaledHeight = (uint)scaledHeight
				};
				// When EXIF orientation swaps the axes, the transform's scale applies to the
				// stored, unrotated pixels, so width and height are exchanged there while the
				// encoder below still gets the oriented size.
				if (decoder.OrientedPixelHeight != decoder.PixelHeight)
				{
					var temp = transform.ScaledWidth;
					transform.ScaledWidth = transform.ScaledHeight;
					transform.ScaledHeight = temp;
				}

				// Scaling
				var pixelData = await decoder.GetPixelDataAsync(
						decoder.BitmapPixelFormat,
						decoder.BitmapAlphaMode,
						transform,
						ExifOrientationMode.RespectExifOrientation,
						ColorManagementMode.DoNotColorManage);
				imagePixel = pixelData.DetachPixelData();

				// Saving resized image
				ras.Seek(0);
				BitmapEncoder encoder = await BitmapEncoder.CreateAsync(GetEncoderGuid(fileName), ras);
				encoder.SetPixelData(decoder.BitmapPixelFormat,
									decoder.BitmapAlphaMode,
									(uint)scaledWidth,
									(uint)scaledHeight,
									96.0,
									96.0,
									imagePixel);
				await encoder.FlushAsync();
				// Cuts the stream at the encoder's end so bytes left from the larger original do
				// not trail the new image.
				ras.Size = ras.Position;
				return true;
			}

			return false;
		}

		/// <summary>
		/// calcTranform receives the oriented width and height and fills in the encoder's
		/// BitmapTransform; returning false leaves the file untouched.
		/// </summary>
		public async Task<bool> TransformImageAsync(string path, Func<int, int, BitmapTransform, bool> calcTranform)
		{
			StorageFile file = await Windows.Storage.ApplicationData.Current.TemporaryFolder.GetFileAsync(path);
			using (var ras = await file.OpenAsync(FileAccessMode.Read, StorageOpenOptions.AllowOnlyReaders))
			{
				// Detecting size
				var decoder = await BitmapDecoder.CreateAsync(ras);
				int originWidth = (int)decoder.OrientedPixelWidth;
				int originHeight = (int)decoder.OrientedPixelHeight;

				// Transform
				using (var stream = new InMemoryRandomAccessStream())
				{
					Windows.Graphics.Imaging.BitmapEncoder encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateForTranscodingAsync(stream, decoder);
					if (!calcTranform(originWidth, originHeight, encoder.BitmapTransform))
						return false;

					await encoder.FlushAsync();
					// The read stream allows only readers, so it is closed before the transacted
					// write opens the same file.
					ras.Dispose();

					// Save
					using (var outputStream = await file.OpenTransactedWriteAsync())
					{
						await RandomAccessStream.CopyAsync(stream, outputStream.Stream);
						// The output is cut to the copied length, and CommitAsync replaces the
						// file only once the whole image is written.
						outputStream.Stream.Size = outputStream.Stream.Position;
						await outputStream.CommitAsync();
						stream.Dispose();
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Initializing the capture is what triggers the consent prompt; only a refusal maps to
		/// false, and other exceptions reach the caller.
		/// </summary>
		internal static async Task<bool> RequestPermission(MediaCapture capture, MediaCaptureInitializationSettings settings)
		{
			try
			{
				await capture.InitializeAsync(settings);
				return true;
			}
			catch (UnauthorizedAccessException)
			{
				return false;
			}
		}


		/// <summary>
		/// Actions other than OpenExternal, Download and Copy are ignored.
		/// </summary>
		public void ExecuteSendAction(DocumentAction action, string filePath, string mimeType, Action changeHandler)
		{
			switch (action)
			{
				case DocumentAction.OpenExternal:
					this.LaunchFileAsync(filePath, changeHandler);
					break;
				case DocumentAction.Download:
					ExportFileAsync(filePath, stream =>
					{
						// This reads filePath exactly as given, with no temp-folder lookup.
						using (var file = File.OpenRead(filePath))
							file.CopyTo(stream);
					});
					break;
				case DocumentAction.Copy:
					AddFileToClipboardAsync(filePath);
					break;
			}
		}

		/// <summary>
		/// filePath names a file in the temp root. Its modification time is taken before launch so
		/// that later edits in the external app can be detected.
		/// </summary>
		async void LaunchFileAsync(string filePath, Action changeHandler = null)
		{
			try
			{
				var file = await GetTempFileAsync(filePath);

				var modifiedDate = await OpenDocumentHandler.GetFileModifiedDate(file);
				Task<bool> task = Windows.System.Launcher.LaunchFileAsync(file).AsTask();
				if (await task)
				{
					if (this._openDocumentHandler != null)
						this._openDocumentHandler.Clear();

					if (changeHandler != null)
					{
						// Only one file is watched at a time; the new watcher starts only after a
						// successful launch and when a changeHandler was given.
						this._openDocumentHandler = new OpenDocumentHandler(filePath, modifiedDate, changeHandler);
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// The clipboard copy lives in a Clip subfolder of temp; a same-named earlier copy is
		/// replaced, and a path that does not exist as given is taken as relative to temp.
		/// </summary>
		internal static async void AddFileToClipboardAsync(string filePath)
		{
			if (filePath != null)
			{
				/***
			    *	Because WINRT needs the StorageItem<?> needs to be in a folder that is either:   
			    * - the same folder as the application package 
			    * - or a folder of one of the KnownFolders (e.g. Windows.Storage.KnownFolders.DocumentsLibrary)
				* - or ApplicationData.Current.TemporaryFolder
			    **/

				var rootFolder = ApplicationData.Current.TemporaryFolder;

				//create the clip folder
				var clipDir = System.IO.Path.Combine(rootFolder.Path, "Clip");
				System.IO.Directory.CreateDirectory(clipDir);

				//create a copy of the file to be added to the clipboard and save it in the clip folder
				var dstFileName = System.IO.Path.Combine(clipDir, System.IO.Path.GetFileName(filePath));

				var filePathToCopy = File.Exists(filePath) ? filePath : System.IO.Path.Combine(rootFolder.Path, filePath);

				if (File.Exists(dstFileName))
					File.Delete(dstFileName);
				File.Copy(filePathToCopy, dstFileName);

				// Gets the file from the location it was copied to
				var storageFolder = await rootFolder.GetFolderAsync("Clip");
				// The lookup uses the file name part of filePath as a name inside Clip.
				var file = await storageFolder.GetFileAsync(System.IO.Path.GetFileName(filePath));
				DocumentService.AddFileToClipboard(file);
			}
		}

        /// <summary>
        /// Checks for a microphone first; with none, a localized message is shown and no recorder
        /// opens.
        /// </summary>
        public async void CaptureAudio()
        {
            var capture = new Windows.Media.Capture.MediaCapture();
            var settings = new Windows.Media.Capture.MediaCaptureInitializationSettings();
            settings.StreamingCaptureMode = StreamingCaptureMode.Audio;


            var devices = await Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(Windows.Devices.Enumeration.DeviceClass.AudioCapture);
            if (devices == null || devices.Count == 0)
            {
                var message = Renvaren.UI.Platform.GetLocalizedString("Alert.NoMicrophone");
                Form.MessageBox(_ => { }, message, false, null, "OK");
            }
            else
            {
                bool granted = false;
                // Permission is requested on the UI thread, and the recorder dialog or the refusal
                // message follows from the result.
                BaseApplication.RunOnUIThread(async () =>
                {
                    granted = await RequestPermission(capture, settings);
                    await _ShowAudioPicker(capture, granted);
                });
            }
        }

        /// <summary>
        /// Kept as a property so OnFinished can hide the dialog that _ShowAudioPicker opened.
        /// </summary>
        Microsoft.UI.Xaml.Controls.ContentDialog _audioRecorderView { get; set; }

        async System.Threading.Tasks.Task _ShowAudioPicker(MediaCapture capture, bool granted)
        {
            if (!granted)
            {
                // On refusal, option 0 opens the system microphone privacy page; other options
                // just close the message.
                Form.MessageBox(async option =>
                {
                    if (option == 0)
                        await Windows.System.Launcher.LaunchUriAsync(new Uri("ms-settings:privacy-microphone"));
                }, "You must allow application access to the Microphone to record audio.", true, "Cancel", "Privacy settings");
                return;
            }

            _audioRecorderView = new Microsoft.UI.Xaml.Controls.ContentDialog();

            var recorder = new AudioRecorderViewController(capture)
            {
                audioQuality = this.RecordQuality
            };
            _audioRecorderView.Content = recorder;
            // OnFinished is the only path that closes the recorder dialog and delivers the
            // recording.
            recorder.Finished += OnFinished;
            BaseApplication.AssociateContentDialog(_audioRecorderView);
            await _audioRecorderView.ShowAsync();
        }


        /// <summary>
        /// Re-wraps the recorder's args so GetFileURL resolves through the temp folder; an empty
        /// path raises no event, and the dialog is hidden either way.
        /// </summary>
        private void OnFinished(object sender, DocumentReadyEventArgs args)
        {
            if (!string.IsNullOrEmpty(args.FilePath))
            {
                var handler = DocumentReady;
                if (handler != null)
                {
                    var newDocArgs = new DocumentReadyEventArgsEx(args.FilePath, args.MimeType);
                    handler(this, newDocArgs);
                }
            }
            _audioRecorderView.Hide();
        }

        public async Task<OCRResult> GetTextFromImage(string filePath)
        {
            // A full file system path is expected here, not a temp-relative name.
            StorageFile file = await StorageFile.GetFileFromPathAsync(filePath);

            using (var stream = await file.OpenAsync(FileAccessMode.Read))
            {
                return await GetTextFromImage(stream);
            }
        }

        public async Task<OCRResult> GetTextFromImage(byte[] imageData)
        {
            using (var stream = new InMemoryRandomAccessStream())
            {
                // The bytes are written at offset 0 of an in-memory stream so the decoder can read
                // them as an image.
                var writer = new Windows.Storage.Streams.DataWriter(stream.GetOutputStreamAt(0));
                writer.WriteBytes(imageData);
                await writer.StoreAsync();
                await writer.FlushAsync();
                return await GetTextFromImage(stream);
            }
        }

        /// <summary>
        /// Runs OCR in the user profile languages and returns each line's box as fractions of the
        /// image size plus the image as a data URL.
        /// </summary>
        private async Task<OCRResult> GetTextFromImage(IRandomAccessStream stream)
        {
            // Create a decoder for the image.
            BitmapDecoder decoder = await BitmapDecoder.CreateAsync(stream);

            SoftwareBitmap softwareBitmap = await decoder.GetSoftwareBitmapAsync();

            // Call the OCR engine.
            OcrEngine ocrEngine = OcrEngine.TryCreateFromUserProfileLanguages();
            Windows.Media.Ocr.OcrResult ocrResult = await ocrEngine.RecognizeAsync(softwareBitmap);

            var rects = new List<TextRect>();
            foreach (var line in ocrResult.Lines)
            {
                Windows.Foundation.Rect firstWordRect = line.Words.First().BoundingRect;
                Windows.Foundation.Rect lastWordRect = line.Words.Last().BoundingRect;
                // Each line's box spans from its first to its last word. On a 1000 px wide image,
                // first word X=100 and last word X=400, width 50, give X=0.1 and
                // Width=(400-100+50)/1000=0.35.
                TextRect rect = new TextRect()
                {
                    X = firstWordRect.X / softwareBitmap.PixelWidth,
                    Y = firstWordRect.Y / softwareBitmap.PixelHeight,
                    Width = (lastWordRect.X - firstWordRect.X + lastWordRect.Width) / softwareBitmap.PixelWidth,
                    Height = (lastWordRect.Y - firstWordRect.Y + lastWordRect.Height) / softwareBitmap.PixelHeight,
                    Text = line.Text,
                };
                rects.Add(rect);
            }

            using (DataReader imageReader = new DataReader(stream.GetInputStreamAt(0)))
            {
                // The whole stream is read again from offset 0, independent of where decoding left
                // its position.
                byte[] bytes = new byte[stream.Size];
                await imageReader.LoadAsync((uint)stream.Size);
                imageReader.ReadBytes(bytes);

                string base64 = Convert.ToBase64String(bytes);

                // this assumes the captured image was png, but more complicated applications might need to figure out file extension
                string resultUrl = "data:image/png;base64," + base64;
                return new OCRResult() { DataUrl = resultUrl, Rects = rects };
            }
        }

		#region Support for SAVE FILE

		// from SaveAs
		internal static async void ExportFileAsync(string filePath, System.Action<System.IO.Stream> saveAction)
		{
			var picker = new FileSavePicker();
			BaseApplication.AssociatePopup(picker);
			string extention = Path.GetExtension(filePath);
			picker.DefaultFileExtension = extention;
			picker.SuggestedFileName = Path.GetFileName(filePath);
			if (!string.IsNullOrEmpty(extention))
				picker.FileTypeChoices.Add(extention.Substring(1), new List<string>() { extention });

			var destFile = await picker.PickSaveFileAsync();
			if (destFile != null)
			{
				using (var destStream = await destFile.OpenStreamForWriteAsync())
				{
					destStream.SetLength(0);
					saveAction(destStream);
				}
			}
		}
		#endregion

		/// <summary>
		/// Watches one externally opened temp file and calls the change handler when the app window
		/// becomes active again after the file was modified.
		/// </summary>
		private class OpenDocumentHandler
		{
			DateTimeOffset _lastModified;
			string _filePath;
			Action _changeHandler;

			public OpenDocumentHandler(string filePath, DateTimeOffset modTime, Action changeHandler)
			{
				this._filePath = filePath;
				this._lastModified = modTime;
				this._changeHandler = changeHandler;
				// The subscription lives until Clear is called, and it keeps this handler
				// reachable through the window.
				BaseApplication.GetCurrentWindow().Activated += OnAppFormActivated;
			}

			public static async Task<DateTimeOffset> GetFileModifiedDate(IStorageFile file)
			{
				return (await file.GetBasicPropertiesAsync()).DateModified;
			}


			public void Clear()
			{
				BaseApplication.GetCurrentWindow().Activated -= OnAppFormActivated;
			}

			/// <summary>
			/// Any activation except deactivation re-reads the file's date.
			/// </summary>
			private async void OnAppFormActivated(object sender, Microsoft.UI.Xaml.WindowActivatedEventArgs e)
			{
				if (e.WindowActivationState != Microsoft.UI.Xaml.WindowActivationState.Deactivated)
				{
					try
					{
						var file = await DocumentService.GetTempFileAsync(this._filePath);
						var modifiedDate = await OpenDocumentHandler.GetFileModifiedDate(file);
						// The stored date moves forward, so one external save triggers the handler
						// once, not on every later activation.
						if (modifiedDate > this._lastModified)
						{
							this._lastModified = modifiedDate;
							this._changeHandler?.Invoke();
						}
					}
					catch
					{
					}
				}
			}
		}
	}
}
