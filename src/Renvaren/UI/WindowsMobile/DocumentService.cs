/*
 * Lets the user pick documents through file dialogs, the camera or the clipboard, and copies each
 * one into a private temp folder. Image files are shrunk to MaxUploadImageSize, and each document
 * is reported through DocumentReady, with a null path on cancel. Existing files are handed to
 * outside programs for viewing, printing, exporting or clipboard copy. The static constructor
 * empties and recreates _RDocTmp under the system temp path; each instance records the names it
 * creates there in _tmpFiles and deletes them in Clear, which Dispose and the finalizer call. A
 * previewed file opened with a change handler is rechecked each time the main form is activated.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using OpenFileDialog = System.Windows.Forms.OpenFileDialog;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;
using Renvaren.UI.WindowsMobile.Camera;
using Renvaren.UI.WindowsMobile.Services;

#pragma warning disable 1591 

namespace Renvaren.UI.WindowsMobile
{
	class DocumentService : IDocumentService, IDisposable
	{
		/// <summary>
		/// Subscribes to AppForm.Instance.Activated in its constructor and keeps that subscription
		/// until Clear is called. On each activation it calls the handler once for every newer
		/// write time it sees.
		/// </summary>
		private class OpenActivityHandler
		{
			DateTime _lastModified;
			string _filePath;
			Action _changeHandler;

			public OpenActivityHandler(string filePath, Action changeHandler)
			{
				_filePath = filePath;
				_lastModified = File.GetLastWriteTimeUtc(_filePath);
				_changeHandler = changeHandler;
				AppForm.Instance.Activated += OnAppFormActivated;
			}

			public void Clear()
			{
				AppForm.Instance.Activated -= OnAppFormActivated;
			}

			private void OnAppFormActivated(object sender, EventArgs e)
			{
				// Errors, such as the file being deleted or locked, are ignored, and no change is
				// reported.
				try
				{
					var lastModified = File.GetLastWriteTimeUtc(_filePath);
					if (lastModified > _lastModified)
					{
						_lastModified = lastModified;
						_changeHandler?.Invoke();
					}
				}
				catch
				{
				}
			}
		}

		internal static readonly string[] SupportedImages = { ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".gif", ".bmp" };

		private static string _tmpRoot;
		/// <summary>
		/// -1 means not yet asked, 0 no camera and 1 camera; HasCamera fills it on first use, so
		/// the camera is queried once per process.
		/// </summary>
		private static int _hasCamera = -1;

		private DocumentService.OpenActivityHandler _openDocumentHandler;
		/// <summary>
		/// Names relative to _tmpRoot, not full paths; Clear joins them with _tmpRoot to delete
		/// them.
		/// </summary>
		private System.Collections.Generic.List<string> _tmpFiles = new System.Collections.Generic.List<string>();

		private System.Windows.Forms.IWin32Window TopLevelControl => ((Control)Form).TopLevelControl;

		public bool IsDisposed { get; set; }

		public DocumentService(IForm form)
		{
			this.Form = form;
			this.MaxImageSize = Platform.MaxImageSize;
			this.MaxUploadImageSize = Platform.MaxUploadImageSize;
			this.RecordQuality = Platform.RecordQuality;
			this.AllowChooseVideo = true;
		}

		static DocumentService()
		{
			_tmpRoot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "_RDocTmp");
			SafeDeleteDirectory(_tmpRoot);
			System.IO.Directory.CreateDirectory(_tmpRoot);
		}

		~DocumentService()
		{
			Dispose(false);
		}

		protected virtual void Dispose(bool disposing)
		{
			Clear();
		}

		public void Dispose()
		{
			IsDisposed = true;
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public IForm Form { get; set; }

		public MaximumImageSize MaxImageSize
		{
			get;
			set;
		}

		public MaximumImageSize MaxUploadImageSize
		{
			get;
			set;
		}

		public Quality RecordQuality { get; set; }

		public bool AllowChooseVideo { get; set; }

		public bool AllowMultipleFiles { get; set; }

		public event EventHandler<DocumentReadyEventArgs> DocumentReady;

		/// <summary>
		/// With no subscribers nothing runs, not even the resize. A null path skips both the mime
		/// lookup and the resize. Images are resized in place before handlers see the path.
		/// </summary>
		private void OnDocumentReady(string path, string mimeType, bool hasMoreFiles = false)
		{
			var documentReady = DocumentReady;
			if (documentReady != null)
			{
				if (mimeType == null && !string.IsNullOrEmpty(path))
				{
					mimeType = GetFileMimeType(path);
				}
				ResizeTempImage(path, MaxUploadImageSize);
				documentReady(this, new DocumentReadyEventArgs(path, mimeType) { HasMoreFiles = hasMoreFiles });
			}
		}

		/// <summary>
		/// Does device have specified camera
		/// </summary>
		/// <param name="continueWith"></param><param name="deviceCapability">device capability</param>
		public void HasCapabilityPermission(System.Action<bool> continueWith, DeviceCapabilityPermission deviceCapability)
		{
			if (deviceCapability == DeviceCapabilityPermission.DeviceCapabilityRequiredCamera)
			{
				continueWith(HasCamera);
			}
			else
			{
				continueWith(false);
			}
		}

		/// <summary>
		/// Returns set of actions that this service provides.
		/// </summary>
		/// <returns>The set of supported actions</returns>
		public static DocumentAction QueryEmptyActions()
		{
			// returns the same values for all instances of DocumentService

			DocumentAction actions = DocumentAction.LoadFrom |
				DocumentAction.SelectFile |
				DocumentAction.SelectPhoto |
				DocumentAction.SelectMultiplePhotos;

			// Capture is offered only with a camera, and paste only when the clipboard holds files
			// or an image at the time of the query.
			if (HasCamera) 
				actions |= DocumentAction.CapturePhoto;

			if (Clipboard.ContainsFileDropList() || Clipboard.ContainsImage())
				actions |= DocumentAction.Paste;

			return actions;
		}

		/// <summary>
		/// Returns set of actions that this service provides.
		/// </summary>
		/// <returns>The set of supported actions</returns>
		public DocumentAction QueryActions()
		{
            return QueryEmptyActions();
		}

		/// <summary>
		/// Copies each file to temp and raises DocumentReady for it, with HasMoreFiles true for all
		/// but the last: for three files the flags are true, true, false. Returns the last temp
		/// path, or null for an empty array.
		/// </summary>
		private string ProcessFiles(string[] files)
		{
			string result = null;
			int len = files.Length;
			for (int i = 0; i < len; i++)
			{
				var f = files[i];
				result = CopyToTemp(f);
				OnDocumentReady(result, null, i < len - 1);
			}
			return result;
		}

		/// <summary>
		/// Executes specified action. Fires DocumentReady event.
		/// </summary>
		/// <param name="action">The document action to execute.</param>
		public void ExecuteAction(DocumentAction action)
		{
			// Without a camera a capture request raises no event.
			if (action == DocumentAction.CapturePhoto)
			{
				if (HasCamera) ShowCaptureDialog();
			}
			else if (action == DocumentAction.CapturePhoto ||
				action == DocumentAction.SelectPhoto)
			{
				ShowPhotoChooser();
			}
			else if (action == DocumentAction.SelectMultiplePhotos)
			{
				SelectMultiplePhotosDialog();
			}
			else if (action == DocumentAction.SelectFile ||
				action == DocumentAction.LoadFrom)
			{
				using (var dlg = new System.Windows.Forms.OpenFileDialog())
				{
					string result = null;
					dlg.Multiselect = AllowMultipleFiles;
					if (dlg.ShowDialog(TopLevelControl) == DialogResult.OK)
					{
						result = ProcessFiles(dlg.FileNames);
					}
					// In single-file mode a cancelled dialog still raises DocumentReady with a
					// null path; with multiple files allowed, a cancel raises nothing.
					if (!AllowMultipleFiles && result == null)
					{
						OnDocumentReady(null, null, false);
					}
				}
			}
			else if (action == DocumentAction.Paste)
			{
				StringCollection list = Clipboard.GetFileDropList();
				// A dropped file wins over an image, and only the first dropped file is used.
				if (list != null && list.Count > 0)
				{
					var pathTmp = CopyToTemp(list[0]);
					OnDocumentReady(pathTmp, null, false);
				}
				else
				{
					// get the image buffer
					string mimeType = null;
					string path = null;

					var img = Clipboard.GetImage();
					if (img != null)
					{
						string fileName;
						// JPEG data keeps its format; any other clipboard image is saved as PNG.
						if (ImageFormat.Jpeg.Equals(img.RawFormat))
						{
							mimeType = "image/jpeg";
							fileName = GenFileName("img", ".jpg");
							path = GetUniqueFilePath(ref fileName);
							img.Save(path);
						}
						else
						{
							mimeType = "image/png";
							fileName = GenFileName("img", ".png");
							path = GetUniqueFilePath(ref fileName);
							img.Save(path, ImageFormat.Png);
						}
						// tmp file will be remove when closing
						_tmpFiles.Add(fileName);
					}
					// Raised even when the clipboard held no image, then with null path and mime
					// type.
					OnDocumentReady(path, mimeType, false);
				}
			}
			else
			{
				// cancel:
				OnDocumentReady(null, null, false);
			}
		}

		// copies data to the clipboard using temp file name
		public void CopyDataToClipboard(string fileName, Stream stream, string mimeType)
		{
			// Written to the system temp folder, not _tmpRoot, and not added to _tmpFiles, so
			// Clear leaves it in place for the clipboard.
			var path = GetUniqueFilePath(ref fileName, Path.GetTempPath());
			using (var fs = File.Open(path, FileMode.Create))
			{
				stream.CopyTo(fs);
			}

			Clipboard.SetFileDropList(new StringCollection { path });
		}

		public void PrintDocument(string filePath, string jobName, bool landscape = false)
		{
			// With the --rawprint switch a PDF goes straight to the chosen printer; every other
			// case uses the shell.
			if (Environment.GetCommandLineArgs().Contains("--rawprint") && filePath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
			{
				try
				{
					var printDlg = new PrintDialog();
					printDlg.PrinterSettings = new PrinterSettings();
					printDlg.UseEXDialog = true;

					if (printDlg.ShowDialog(AppForm.Instance) == DialogResult.OK)
					{
						RawPrinterHelper.SendFileToPrinter(printDlg.PrinterSettings.PrinterName, filePath);
					}
				}
				catch (Exception error)
				{
					MessageBox.Show(AppForm.Instance, error.ToString(), "Raw Print Error");
				}
			}
			else
			{
				var startInfo = new ProcessStartInfo();
				startInfo.FileName = filePath;
				// Uses the print verb that the file's type registers; if there is none, the empty
				// verb starts the file's default action. Start errors are swallowed.
				startInfo.Verb = startInfo.Verbs.FirstOrDefault(v => v?.ToLower() == "print") ?? "";
				startInfo.ErrorDialog = true;
				try
				{
					using (var proc = new Process())
					{
						proc.StartInfo = startInfo;
						proc.Start();
					}
				}
				catch (Exception)
				{
					// there is no error handler
				}
			}
		}


		private bool ResizeTempImage(string filePath, MaximumImageSize imageSize)
		{
			// Only non-empty paths ending in a SupportedImages entry are resized. The match is
			// case-sensitive, so a name ending in .JPG is left as is.
			return !String.IsNullOrEmpty(filePath)
				&& imageSize != MaximumImageSize.None
				&& SupportedImages.Any(x => filePath.EndsWith(x))
				&& ResizeImage(filePath, imageSize.GetWidth(), imageSize.GetHeight());
		}

		public bool ResizeImage(string filePath, int maxWidth, int maxHeight, float quality = 0.9F)
		{
			Bitmap bmp = null;
			try
			{
				// The bytes are copied into a MemoryStream so the Bitmap does not hold the file
				// open, which lets it be deleted and replaced below.
				using (var fs = System.IO.File.OpenRead(filePath))
				{
					var ms = new System.IO.MemoryStream();
					fs.CopyTo(ms);
					bmp = new Bitmap(ms);
				}
				// EXIF rotation is applied before measuring, so the limits apply to the image as
				// displayed.
				bmp.ApplyExifRotation();

				if (bmp != null)
				{
					int width = bmp.Width;
					int height = bmp.Height;

					if (width > maxWidth || height > maxHeight)
					{
						int newWidth = maxWidth;
						int newHeight = maxHeight;

						// Cross-multiplying compares aspect ratios without division. For 4000x3000
						// within 1600x1200 the products are equal, so width limits and height
						// becomes 3000*1600/4000 = 1200. For 3000x4000, 3600000 < 6400000, so
						// height limits and width becomes 3000*1200/4000 = 900. A non-positive
						// maxHeight always takes the width branch.
						if (maxWidth > 0 && width * maxHeight >= height * maxWidth || maxHeight <= 0)
						{
							newHeight = height * maxWidth / width;
						}
						else
						{
							newWidth = width * maxHeight / height;
						}

						Bitmap bm2 = new Bitmap(bmp, newWidth, newHeight);

						// Save the file.
						string tmpName = System.IO.Path.GetTempFileName();
						using (var fs = System.IO.File.Open(tmpName, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite))
						using (bm2)
						{
							bm2.Save(fs, GetImageFormat(filePath));
							fs.Flush();
						}
						System.IO.File.Delete(filePath);
						System.IO.File.Move(tmpName, filePath);
						return true;
					}
				}
			}
			catch
			{ }
			finally
			{
				bmp?.Dispose();
			}
			// False when the image already fits or any step threw.
			return false;
		}

		public void SaveFileDialog(string fileName, Stream fileContent)
		{
			System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog();
			dlg.FileName = fileName;
			string extension = System.IO.Path.GetExtension(fileName);
			if (!String.IsNullOrEmpty(extension))
			{
				// For report.pdf the filter becomes pdf|*.pdf|All Files|*.*; without an extension
				// only All Files|*.* is offered.
				extension = extension.Substring(1) + "|*" + extension + "|";
			}
			extension += @"All Files|*.*";
			dlg.Filter = extension;
			dlg.DefaultExt = extension;
			if (dlg.ShowDialog(AppForm.Instance) == DialogResult.OK)
			{
				using (Stream fs = dlg.OpenFile())
				{
					fileContent.CopyTo(fs);
				}
			}
		}

		private static ImageFormat GetImageFormat(string fileName)
		{
			// The text after the last dot is compared case-insensitively; any other extension, jpg
			// included, gives JPEG.
			int index = fileName.LastIndexOf('.');
			var extensionString = fileName.Substring(index + 1);
			if (String.Compare(extensionString, "png", true) == 0)
				return ImageFormat.Png;
			if (String.Compare(extensionString, "tiff", true) == 0)
				return ImageFormat.Tiff;
			if (String.Compare(extensionString, "bmp", true) == 0)
				return ImageFormat.Bmp;
			if (String.Compare(extensionString, "gif", true) == 0)
				return ImageFormat.Gif;

			return ImageFormat.Jpeg;
		}

		/// <summary>
		/// Create temporary file for browsing.
		/// </summary>
		/// <param name="fileName">The name of the file to create.</param>
		/// <param name="stream">The source data stream of the file</param>
		/// <returns>The full path to the created file</returns>
		public string CreateTempFile(string fileName, Stream stream)
		{
			// An empty name becomes tmp plus a timestamp, and a name with a directory separator is
			// cut to its last part.
			if (string.IsNullOrEmpty(fileName))
			{
				fileName = GenFileName("tmp");
			}
			else if (fileName.Contains(System.IO.Path.DirectorySeparatorChar))
			{
				fileName = System.IO.Path.GetFileName(fileName);
			}

			//get full path
			string fileFullPath = GetUniqueFilePath(ref fileName);

			//add to collection
			this._tmpFiles.Add(fileName); // save relative path only
			// GetUniqueFilePath may have changed fileName through ref, and that final name is the
			// one recorded. The folder is created again in case the temp root was removed.
			DirectoryInfo fileDi = new DirectoryInfo(System.IO.Path.GetDirectoryName(fileFullPath));
			fileDi.Create();

			// Without a stream no file is created; the path is only reserved for the camera dialog
			// or for File.Copy in CopyToTemp to fill.
			if (stream != null)
			{
				using (Stream fs = System.IO.File.Create(fileFullPath))
				{
					stream.CopyTo(fs);
				}
			}
			return fileFullPath;
		}

		private string GenFileName(string prefix, string suffix = "")
		{
			// The timestamp has one-second resolution, so names made in the same second are equal
			// and GetUniqueFilePath tells them apart.
			return prefix + DateTime.Now.ToString("_yyMMdd_HHmmss") + suffix;
		}

		private string GetUniqueFilePath(ref string fileName, string rootFolder = null)
		{
			// separate name and extension
			int index = fileName.LastIndexOf(".");
			// index marks where the extension begins, or the end of the name if there is no dot.
			// The replacements below keep the length, so index stays valid.
			if (index < 0)
			{
				index = fileName.Length;
			}
			// remove invalid characters
			var invalidChars = System.IO.Path.GetInvalidFileNameChars();
			int invalidIndex;
			while ((invalidIndex = fileName.IndexOfAny(invalidChars)) >= 0)
			{
				// Replaces every occurrence of that invalid character with _.
				fileName = fileName.Replace(fileName[invalidIndex], '_');
			}
			// remove wrong characters
			fileName = fileName.Replace('#', '_');

			// find an unused file name
			while (true)
			{
				// construct path
				var path = System.IO.Path.Combine(rootFolder ?? _tmpRoot, fileName);
				// IF path is OK then RETURN
				if (System.IO.File.Exists(path) == false)
				{
					// The first name not on disk wins. On a clash, the low 16 bits of the tick
					// count are inserted in hex before the extension and the check repeats, adding
					// more hex text at the same place each time.
					return path;
				}

				// add some random string to the filename
				fileName = fileName.Insert(index, (Environment.TickCount & ushort.MaxValue).ToString("X"));
			}
		}

		/// <summary>
		/// Detaches the preview watcher and deletes each recorded temp file, ignoring failures; the
		/// list is emptied either way.
		/// </summary>
		internal void Clear()
		{

			// clear the file handler
			if (_openDocumentHandler != null)
			{
				_openDocumentHandler.Clear();
				_openDocumentHandler = null;
			}

			// delete temp files
			foreach (var file in _tmpFiles)
			{
				var path = System.IO.Path.Combine(_tmpRoot, file);
				try
				{
					File.Delete(path);
				}
				catch { }
			}
			_tmpFiles.Clear();
		}

		public static string GetFileMimeType(string file)
		{
			// try by the extension
			string result = Services.MimeTypeResolver.TryGetMimeType(file);
			// MimeTypeResolver is tried first, then the Content Type value of the extension's
			// registry key; null when neither gives a type.
			if (!string.IsNullOrEmpty(result)) return result;

			// try to get from registry
			using (var key = Registry.ClassesRoot.OpenSubKey(Path.GetExtension(file)))
			{
				if (key != null)
				{
					// the content type has to be specified
					object contentType = key.GetValue("Content Type");
					if (contentType != null) return contentType.ToString();
				}
			}

			// else
			return null;
		}

		private static bool HasCamera
		{
			get
			{
				if (_hasCamera < 0)
				{
					_hasCamera = CameraDialog.HasCamera ? 1 : 0;
				}
				return _hasCamera == 1;
			}
		}
		#region Dialogs
		/// <summary>
		/// The capture file is reserved in the temp folder and tracked in _tmpFiles, so Clear
		/// deletes it like other temp files.
		/// </summary>
		private void ShowCaptureDialog()
		{
			// create camera dialog
			var dlg = new CameraDialog(CameraDialogButtons.Save, null, this.MaxImageSize);
			dlg.Owner = AppForm.Instance;
			// crate temporary file
			var filename = GenFileName("Capture", ".jpg");
			dlg.FileName = this.CreateTempFile(filename, null);
			dlg.StartPosition = FormStartPosition.CenterParent;
			dlg.FormClosed += OnCaptureDialogClosed;

			dlg.ShowDialog();
		}

		private void OnCaptureDialogClosed(object sender, EventArgs args)
		{
			var dlg = (CameraDialog)sender;
			dlg.FormClosed -= OnCaptureDialogClosed;

			string path = null, mimeType = null;
			// Without OK, DocumentReady gets a null path and mime type.
			if (dlg.DialogResult == DialogResult.OK)
			{
				// fill the return values
				path = dlg.FileName;
				mimeType = "image/jpeg";
				// Copying to My Pictures is best effort. A failure is logged and shown as a toast,
				// and the document is still reported from its temp path.
				if (Platform.SaveCapturedImagesToGallery)
				{

					try
					{
						var capturedFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
						var fileName = Path.GetFileName(path);
						var copyPath = Path.Combine(capturedFolder, fileName);
						if (File.Exists(copyPath))
						{
							copyPath = GetUniqueFilePath(ref fileName, capturedFolder);
						}
						File.Copy(path, copyPath);
					}
					catch (Exception e)
					{
						var log = $"Can't save captured image to Pictures. {e.Message}";
						Platform.ExceptionLogger(log);
						AppForm.Instance.ShowToast(log, "Cmd.Error.png");
					}
				}
			}
			OnDocumentReady(path, mimeType);
		}

		private void ShowPhotoChooser()
		{
			using (OpenFileDialog dlg = CreateImageDialog())
			{
				string result = null;
				if (dlg.ShowDialog(TopLevelControl) == DialogResult.OK)
				{
					// copy the chosen file to the temp:
					result = CopyToTemp(dlg.FileName);
				}
				// Raised on cancel too, with a null path.
				OnDocumentReady(result, null);
			}
		}
		private void SelectMultiplePhotosDialog()
		{
			using (var dlg = CreateImageDialog())
			{
				dlg.Multiselect = true;
				// Unlike ShowPhotoChooser, a cancel here raises no event.
				if (dlg.ShowDialog(TopLevelControl) == DialogResult.OK)
				{
					ProcessFiles(dlg.FileNames);
				}
			}
		}

		private OpenFileDialog CreateImageDialog()
		{
			// The filter lists every SupportedImages extension, as in Images|*.jpg;*.jpeg;...|All
			// Files|*.*.
			return new System.Windows.Forms.OpenFileDialog
			{
				DefaultExt = ".jpg",
				// the idea is to generate a filter with all supported images,
				// e.g.: "Images|*.jpg;*.jpeg ..."
				Filter = "Images|*" + String.Join(";*", SupportedImages) + "|All Files|*.*",
			};
		}

		#endregion

		#region misc
		private string CopyToTemp(string filePath)
		{
			// CreateTempFile only reserves the name, so File.Copy, which does not overwrite, can
			// create the file.
			var pathTmp = CreateTempFile(Path.GetFileName(filePath), null);
			File.Copy(filePath, pathTmp);
			return pathTmp;
		}
		/// <summary>
		/// Delete all files and subfolders in that directory. Doesn't throw any exception.
		/// </summary>
		/// <param name="path"></param>
		private static void SafeDeleteDirectory(string path)
		{
			// Breadth-first walk: subfolders are appended while the loop runs, and dirs.Count is
			// read on each pass, so nested folders are visited too.
			var dirs = new List<string>();
			dirs.Add(path);

			// enumerate all dirs:
			for (int i = 0; i < dirs.Count; i++)
			{
				var d = dirs[i];
				if (Directory.Exists(d))
				{
					var di = new DirectoryInfo(d);
					foreach (var fsi in di.GetFileSystemInfos())
					{
						// if directory, then add to the list, else delete the file
						var fn = fsi.FullName;
						if ((fsi.Attributes & FileAttributes.Directory) != 0)
						{
							dirs.Add(fn);
						}
						else
						{
							try
							{
								// Attributes are reset to Normal so read-only files can be
								// deleted.
								File.SetAttributes(fn, FileAttributes.Normal);
								File.Delete(fn);
							}
							catch { }
						}
					}
				}
			}

			// delete in reverse order
			for (int i = dirs.Count - 1; i >= 0; i--)
			{
				// Going backwards removes children, added after their parents, before the parents.
				// Directory.Delete is not recursive, so a folder still holding a file stays and
				// the error is ignored.
				var d = dirs[i];
				if (Directory.Exists(d))
				{
					// ignore exception
					try
					{
						Directory.Delete(d);
					}
					catch { }
				}
			}
		}
		#endregion

		public void ExecuteSendAction(DocumentAction action, string filePath, string mimeType, Action changeHandler)
		{
			// View and OpenExternal both open the file; actions not listed do nothing.
			switch (action)
			{
				case DocumentAction.View:
				case DocumentAction.OpenExternal:
					PreviewFile(filePath, changeHandler);
					break;
				case DocumentAction.Print:
					PrintDocument(filePath, "job");
					break;
				case DocumentAction.Export:
					SaveDocument(filePath);
					break;
				case DocumentAction.Copy:
					using (FileStream readStream = File.OpenRead(filePath))
					{
						CopyDataToClipboard(Path.GetFileName(filePath), readStream, mimeType);
					}
					break;
			}
		}

		internal static void SaveDocument(string filePath)
		{
			SaveFileDialog dlg = new SaveFileDialog();
			dlg.FileName = Path.GetFileName(filePath);
			string extension = System.IO.Path.GetExtension(filePath);
			if (!String.IsNullOrEmpty(extension))
			{
				extension = extension.Substring(1) + "|*" + extension + "|";
			}
			extension += @"All Files|*.*";
			dlg.Filter = extension;
			dlg.DefaultExt = extension;

			if (dlg.ShowDialog(AppForm.Instance) == DialogResult.OK)
			{
				using (Stream fs = dlg.OpenFile())
				{
					using (FileStream readStream = File.OpenRead(filePath))
					{
						readStream.CopyTo(fs);
					}
				}
			}
		}

		public void PreviewFile(string filePath, Action changeHandler)
		{
			if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
			{
				try
				{
					// Only one file is watched at a time. The previous watcher is detached first,
					// and a null changeHandler leaves none active.
					if (_openDocumentHandler != null)
					{
						_openDocumentHandler.Clear();
					}
					if (changeHandler != null)
					{
						_openDocumentHandler = new OpenActivityHandler(filePath, changeHandler);
					}
					// Opens the file with its associated program; failures are shown to the user
					// in a message box.
					Process.Start(filePath);
				}
				catch (Exception ex)
				{
					Form.MessageBox(null, ex.Message, true, null, new string[] { "OK" });
				}
			}
		}

		public System.Threading.Tasks.Task<OCRResult> GetTextFromImage(string filePath)
		{
			// Text recognition is not available here; both overloads throw.
			throw new NotSupportedException();
		}

		public System.Threading.Tasks.Task<OCRResult> GetTextFromImage(byte[] imageData)
		{
			throw new NotSupportedException();
		}
	}
}
