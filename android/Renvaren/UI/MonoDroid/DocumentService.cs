/*
 * Lets a form obtain documents from the camera, gallery, sound or video recorders, a file browser,
 * the clipboard or the system document picker, and copies each result into a private temp folder
 * before raising DocumentReady with its path and MIME type. Each source is started by
 * ExecuteAction after a permission check. Its answer comes back through the activity's
 * ActivityResult event, a FileSelector Done event or a direct clipboard or MediaStore read. Copied
 * files are tracked in _tmpFiles so Clear and Dispose can delete them. The class also prints
 * images, PDFs and HTML, shares files, and puts files or text on the clipboard.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Database;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Provider;
using Android.Runtime;
using Android.Views;
using Android.Views.InputMethods;
using Android.Webkit;
using Android.Widget;
using Android.Print;
using Android.Support.V4.Content;
using android_net = Android.Net;

using SystemEnvironment = System.Environment;
using Environment = Android.OS.Environment;
using Path = System.IO.Path;
using Android.Support.V4.Print;

namespace Renvaren.UI.MonoDroid
{
    /// <summary>
    /// Each instance is bound to one activity and keeps its own list of temp files, but all
    /// instances share one temp root name through the static suffix. Callers must subscribe to
    /// DocumentReady before calling ExecuteAction, because results arrive asynchronously.
    /// </summary>
    public class DocumentService : IDocumentService, IDisposable
    {
        /// <summary>
        /// A WebView created for printing HTML when the caller supplies none; it is kept here so it
        /// stays alive until its page has loaded and printed, and it is released in Dispose.
        /// </summary>
        WebView m_webView = null;

		private const string DocTmpFolderName = "$DocTmp";
		/// <summary>
		/// Base name of the file CopyDataToClipboard writes; the source file's extension is
		/// appended, so each copy overwrites the previous one with the same extension.
		/// </summary>
		private string ClipboardImageName = "renvarenClipboardFile";
		private BaseActivity _activity;
		private string _tmpRoot;
		/// <summary>
		/// Static, so once a suffix is needed for the temp root, every later instance starts from
		/// the same suffixed folder.
		/// </summary>
		private static string _rootSuffix = string.Empty;
		/// <summary>
		/// Holds file names relative to the temp root, not full paths; Clear joins them back with
		/// GetTmpRoot before deleting.
		/// </summary>
		private List<string> _tmpFiles = new List<string>();
		/// <summary>
		/// Full path of the empty file handed to the camera as its output target; it is consumed by
		/// the 1000 result, or deleted if the capture is cancelled.
		/// </summary>
		private string _fileBeingCaptured = null;
		/// <summary>
		/// Indexed by (int)MaxImageSize together with the height table below. Index 0 holds
		/// int.MaxValue in both, so ResizeImage never downscales at that setting; index 2, for
		/// example, limits images to 1024 by 768.
		/// </summary>
		private static readonly int[] MaxImageSizeToWidthMap = { int.MaxValue, 640, 1024, 1600, 2048, 2592, };
		private static readonly int[] MaxImageSizeToHeightMap = { int.MaxValue, 480, 768, 1200, 1536, 1936 };

		/// <summary>
		/// Covers camera 1000, gallery 1001, open-from 1002, sound 1003 and video 1004; the
		/// multi-gallery code 1005 used by ShowImagePicker falls outside this range.
		/// </summary>
		private static bool IsDocumentServiceRequest(int requestCode)
		{
			return requestCode >= 1000 && requestCode <= 1004;
		}

		/// <summary>
		/// Resolves to &lt;external storage&gt;/Android/data/&lt;package&gt;/cache/$DocTmp, or null
		/// when external storage is not mounted, which makes callers fall back to the system temp
		/// path.
		/// </summary>
		private static string ExternalStorageDocTmpPath
		{
			get
			{
				if (!IsExternalStorageMounted()) return null;
				return System.IO.Path.Combine(Environment.ExternalStorageDirectory.AbsolutePath, "Android/data", Renvaren.UI.MonoDroid.Platform.PackageName,"cache", DocTmpFolderName);
			}
		}

        public bool IsDisposed { get; set; }

		/// <summary>
		/// Runs once before the first use of the class and removes leftover temp folders from
		/// earlier runs, in both possible locations, including suffixed siblings such as
		/// "$DocTmp1A2B".
		/// </summary>
		static DocumentService()
		{
			var path = ExternalStorageDocTmpPath;
			if (path != null)
			{
				SafeDeleteDirectory(path, true);
			}
			path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), DocTmpFolderName); // just for sure, check once again /throws nothing/
			SafeDeleteDirectory(path, true);
		}

		/// <summary>
		/// MaxImageSize starts from the platform default and video choice is enabled; both can be
		/// changed afterwards through their setters.
		/// </summary>
		public DocumentService(IForm form, BaseActivity activity)
		{
            Form = form;
            _activity = activity;
            MaxImageSize = Renvaren.UI.Platform.MaxImageSize;
            AllowChooseVideo = true;

            // Creates the temp folder at once, so the later first copy does not have to create it.
            GetTmpRoot();
		}

		~DocumentService()
		{
			Dispose(false);
		}

		/// <summary>
		/// Releases the print WebView and deletes every tracked temp file; the finalizer path also
		/// reaches Clear.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (m_webView != null)
			{
                m_webView.Dispose();
                m_webView = null;
			}

			Clear();
		}

		/// <summary>
		/// IsDisposed is set before cleanup so other code can check it; the finalizer is suppressed
		/// because the cleanup has already run.
		/// </summary>
		public void Dispose()
		{
			IsDisposed = true;
			Dispose(true);
			GC.SuppressFinalize(this);
		}

        public IForm Form { get; set; }
        public MaximumImageSize MaxImageSize { get; set; }
        Quality IDocumentService.RecordQuality { get; set; }
        public bool AllowChooseVideo { get; set; }
        public bool AllowMultipleFiles { get; set; }

        public event EventHandler<DocumentReadyEventArgs> DocumentReady;
        /// <summary>
        /// hasMoreFiles is true for every file of a multi-selection except the last, so a handler
        /// can tell when a batch ends.
        /// </summary>
        void OnDocumentReady(string path, string mimeType, bool hasMoreFiles = false)
        {
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot cause a null invocation.
            var ev = DocumentReady;
            if (ev != null)
                ev(this, new DocumentReadyEventArgs(path, mimeType) { HasMoreFiles = hasMoreFiles });
        }

		/// <summary>
		/// External storage counts as usable only when its state is exactly MEDIA_MOUNTED; a
		/// read-only mount does not count.
		/// </summary>
		public static bool IsExternalStorageMounted()
		{
			return string.Compare(Environment.ExternalStorageState, Environment.MediaMounted ) == 0;
		}

		#region Static Methods

		/// <summary>
		/// True when the name ends with one of the web-view file extensions, or when the MIME type
		/// merely contains "html", such as "text/html" or "application/xhtml+xml".
		/// </summary>
		public static bool IsHtmlDocument(string fileName, string mimeType)
		{
			return ((fileName != null && DocumentView.WebViewEx.SupportedWebFiles.Any(x => fileName.EndsWith(x, StringComparison.OrdinalIgnoreCase)))
					|| (mimeType != null && mimeType.Contains("html")));
		}

		/// <summary>
		/// Matches the ".pdf" extension case-insensitively, or any MIME type containing "pdf".
		/// </summary>
		public static bool IsPdfDocument(string fileName, string mimeType)
		{
			return ((fileName != null && fileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
					|| (mimeType != null && mimeType.Contains("pdf")));
		}

		/// <summary>
		/// Builds the set of actions the current device state allows: a fixed base set, plus
		/// multi-gallery on API 18 or higher, camera when external storage is mounted, and paste
		/// when the clipboard's first item is a file URI or a content URI whose type the resolver
		/// knows.
		/// </summary>
		public static DocumentAction QueryEmptyActions(Context context)
		{
			DocumentAction actions = DocumentAction.Gallery | DocumentAction.File | DocumentAction.Sound | DocumentAction.Video | DocumentAction.MultiImage | DocumentAction.OpenFrom | DocumentAction.MultiOpen;
			if ((int) Build.VERSION.SdkInt >= 18) actions |= DocumentAction.MultiGallery;
			if (IsExternalStorageMounted()) actions |= DocumentAction.Camera;
			ClipboardManager clipboard = GetClipboardManager(context);
			if (clipboard != null && clipboard.HasPrimaryClip)
			{
				ClipData clip = clipboard.PrimaryClip;
				if (clip != null && clip.ItemCount > 0)
				{
					using (ClipData.Item item = clip.GetItemAt(0))
					using (android_net.Uri uri = item.Uri)
					{
						if (uri != null)
						{
							// A content URI whose type the resolver cannot report is treated as
							// unreadable, so Paste stays off; file URIs are accepted without any
							// check.
							if (uri.Scheme.Equals("file", StringComparison.OrdinalIgnoreCase) || BaseActivity.Instance.ContentResolver.GetType(uri) != null)
								actions |= DocumentAction.Paste;
						}						
					}
				}
			}
			return actions;
		}

		public DocumentAction QueryActions()
		{
			return QueryEmptyActions(_activity);
		}

		#endregion

		/// <summary>
		/// Maps each action to its source after a runtime permission check; the permission callback
		/// runs later, so this method returns before any result exists. Actions not listed raise
		/// DocumentReady with null values at once.
		/// </summary>
		public void ExecuteAction(DocumentAction action)
		{
			switch (action)
			{
				case DocumentAction.Camera:
				case DocumentAction.Gallery:
				case DocumentAction.MultiGallery:
					// Both CAMERA and READ_EXTERNAL_STORAGE must be granted; if either is denied,
					// nothing is started and no DocumentReady event follows.
					BaseActivity.Instance.CheckPermissions(new[] { "android.permission.CAMERA", "android.permission.READ_EXTERNAL_STORAGE" },
															(p, r) => { if (r.Length == 2 && r[0] == Permission.Granted && r[1] == Permission.Granted) ShowImagePicker(action); });
					break;

				case DocumentAction.MultiImage:
					// Needs no activity round trip: the newest MediaStore image is copied and
					// reported directly.
					BaseActivity.Instance.CheckPermissions(new[] { "android.permission.READ_EXTERNAL_STORAGE" }, (p, r) => { if (r[0] == Permission.Granted) SetLastPhotoTaken(); });
					break;

				case DocumentAction.Sound:
					BaseActivity.Instance.CheckPermissions(new[] { "android.permission.READ_EXTERNAL_STORAGE" }, (p, r) => { if (r[0] == Permission.Granted) StartActivity(MediaStore.Audio.Media.RecordSoundAction, 1003); });
					break;

				case DocumentAction.Video:
					BaseActivity.Instance.CheckPermissions(new[] { "android.permission.CAMERA", "android.permission.READ_EXTERNAL_STORAGE" },
															(p, r) => { if (r.Length == 2 && r[0] == Permission.Granted && r[1] == Permission.Granted) StartActivity(MediaStore.ActionVideoCapture, 1004); });
					break;

				case DocumentAction.File:
					BaseActivity.Instance.CheckPermissions(new[] { "android.permission.READ_EXTERNAL_STORAGE" }, (p, r) =>
                    {
                        if (r[0] == Permission.Granted)
						{
							FileSelector selector = new FileSelector(_activity);
							selector.Done += fileSelector_FileSelected;
							selector.Show();
						}
					});
					break;

				case DocumentAction.Paste:
					BaseActivity.Instance.CheckPermissions(new[] { "android.permission.READ_EXTERNAL_STORAGE" }, (p, r) => { if (r[0] == Permission.Granted) PasteFromClipboard(); });
					break;

				case DocumentAction.OpenFrom:
				case DocumentAction.MultiOpen:
					// http://developer.android.com/guide/topics/providers/document-provider.html
					// https://android.googlesource.com/platform/packages/apps/DocumentsUI/+/master/tests/src/com/android/documentsui/RoundedRectProviderTest.java
					BaseActivity.Instance.CheckPermissions(new[] { "android.permission.READ_EXTERNAL_STORAGE" }, (p, r) =>
                    {
                        if (r[0] == Permission.Granted)
						{
							// ACTION_GET_CONTENT with any type and the openable category limits
							// the choice to content that can be opened as a stream, which
							// GetFileURLfromURI relies on.
							Intent intent = new Intent (Intent.ActionGetContent);
							intent.SetType ("*/*");
							Intent.CreateChooser (intent, "*/*");
							intent.AddCategory (Intent.CategoryOpenable);
							if (action == DocumentAction.MultiOpen)
							{
								intent.PutExtra(Intent.ExtraAllowMultiple, true);
							}
							// The handler unsubscribes itself on its first call, so exactly one
							// result is consumed per launch.
							_activity.ActivityResult += OnOpenFromActivityResult;
							_activity.StartActivityForResult (intent, 1002);
						}
					});
					break;

				default:
					OnDocumentReady(null, null);
					break;
			}
		}

		/// <summary>
		/// A single pick arrives in Data.Data and a multiple pick in Data.ClipData. Each URI is
		/// copied into a temp file through GetFileURLfromURI, and items that yield no path are
		/// skipped.
		/// </summary>
		void OnOpenFromActivityResult(object sender, BaseActivity.ActivityResultEventArgs args)
		{
            // Unsubscribed first, so the early return on null data still leaves no handler behind.
            _activity.ActivityResult -= this.OnOpenFromActivityResult;

            if (args.Data == null)
                return;

            ContentResolver cr = _activity.ContentResolver;
            if (args.Data.Data != null)
            {
                var uri = args.Data.Data;
                if (uri != null)
                {
                    if (!string.IsNullOrEmpty(uri.ToString()))
                    {
                        string mimeType = cr.GetType(uri);
                        string path = GetFileURLfromURI(uri);
                        if (!string.IsNullOrEmpty(path))
                        {
                            OnDocumentReady(path, mimeType);
                        }
                    }
                }
            }
            else if (args.Data.ClipData != null)
            {
                // Paths and MIME types are stored as alternating pairs, so that events are raised
                // only after every item has been copied.
                ClipData clipData = args.Data.ClipData;
                int count = clipData.ItemCount;
                int index;
                ClipData.Item item;
                List<string> pathes = new List<string>();

                for (index = 0; index < count; ++index)
                {
                    item = clipData.GetItemAt(index);

                    var uri = item.Uri;
                    if (uri != null)
                    {
                        if (!string.IsNullOrEmpty(uri.ToString()))
                        {
                            string mimeType = cr.GetType(uri);
                            string path = GetFileURLfromURI(item.Uri);
                            if (!string.IsNullOrEmpty(path))
                            {
                                pathes.Add(path);
                                pathes.Add(mimeType);
                            }
                        }
                    }
                }

                count = pathes.Count;
                // With three files the count is 6: index 0 and 2 pass hasMoreFiles true, and index
                // 4 passes false.
                for (index = 0; index < count; index += 2)
                    OnDocumentReady(pathes[index], pathes[index + 1], index < count - 2);
            }
		}

		/// <summary>
		/// Takes the display name from the provider's cursor and copies the content stream into a
		/// temp file under that name; returns null when the provider reports no name.
		/// </summary>
		public string GetFileURLfromURI(android_net.Uri uri)
		{
			ContentResolver cr = _activity.ContentResolver;
			using(ICursor cursor = cr.Query(uri, null , null, null, null))
			{
				int nameIndex = cursor.GetColumnIndex(OpenableColumns.DisplayName);
				// Only the first row is read; a content URI for a single document yields one row.
				cursor.MoveToFirst();
				string name = cursor.GetString(nameIndex);
				
				if (!string.IsNullOrEmpty(name))
				{
					return CreateTempFile(name, cr.OpenInputStream(uri));
				}
			}
			return null;
		}

		/// <summary>
		/// Writes the stream to a fixed file in the temp root and puts a URI to it on the
		/// clipboard. This file is not added to _tmpFiles, so Clear leaves it in place.
		/// </summary>
		public void CopyDataToClipboard(string fileName, Stream stream, string mimeType)
		{
			// The name is URL-encoded so it can travel as the fileName query parameter of the file
			// URI built below.
			string encodedFileName = Java.Net.URLEncoder.Encode(fileName);
			string filepath = System.IO.Path.Combine(GetTmpRoot(), ClipboardImageName + System.IO.Path.GetExtension(fileName));
			using (FileStream fs = File.Open(filepath, FileMode.Create))
			{
				stream.CopyTo(fs);
			}
			CopyToClipboard(_activity, filepath, mimeType, encodedFileName);
		}

		public static void CopyToClipboard(Activity activity, string fullPath, string mimeType, string fileName)
		{
			var clipboard = GetClipboardManager(activity);
			if (clipboard != null)
			{
				if ((int) Build.VERSION.SdkInt < 24)
				{
					using (android_net.Uri uri = android_net.Uri.Parse("file://" + fullPath + "?mimeType=" + mimeType + "&fileName=" + fileName))
					using (ClipData clip = ClipData.NewUri(activity.ContentResolver, "clipBoardImage", uri))
					{
						clipboard.PrimaryClip = clip;
					}
				}
				else
				{
					// The authority "<package>.provider" must match a FileProvider declared in the
					// app manifest, or GetUriForFile throws.
					using (var filePath = new Java.IO.File(fullPath))
					using (var uri = FileProvider.GetUriForFile(activity, activity.Application.PackageName + ".provider", filePath))
					using (var clip = ClipData.NewUri(activity.ContentResolver, "clipBoardImage", uri))
					{
						clipboard.PrimaryClip = clip;
					}
				}
			}
		}

		public static ClipboardManager GetClipboardManager(Context context)
		{
			return (ClipboardManager) context.GetSystemService(Context.ClipboardService);
		}

		public static void CopyTextToClipboard(Context context, string text)
		{
			var clipboard = GetClipboardManager(context);
			if (clipboard != null)
			{
				using (ClipData clip = ClipData.NewPlainText("clipBoardText", text))
				{
					clipboard.PrimaryClip = clip;
				}
			}
		}

		/// <summary>
		/// Nested helper named after the platform class, which is why the Android print service is
		/// always referred to by its full name inside it.
		/// </summary>
		private static class PrintManager
		{
			public static void PrintWebView(WebView webView, string filePath, string jobName)
			{
				// Printing starts in WebViewClientEx.OnPageFinished, after the page has loaded;
				// this method only starts the load.
				webView.SetWebViewClient(new WebViewClientEx());
				filePath = filePath.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? filePath : ("file://" + filePath);
				webView.LoadUrl(filePath);
			}

			public static void PrintBitmap(Context context, string filePath, string jobName, bool landscape = false)
			{
				var bitmap = BitmapFactory.DecodeFile(filePath);
				if (bitmap != null)
				{
					PrintBitmap(context, bitmap, jobName, landscape);
				}
			}

			/// <summary>
			/// The bitmap is scaled to fit the page; landscape orientation is set only when
			/// requested, and otherwise the value 0 is passed.
			/// </summary>
			public static void PrintBitmap(Context context, Bitmap image, string jobName, bool landscape = false)
			{
				Android.Support.V4.Print.PrintHelper photoPrinter = new PrintHelper(context);
				// A missing job name is replaced by a fixed default so the print queue always
				// shows a title.
				if (string.IsNullOrEmpty(jobName)) jobName = "MobileCRM bitmap image";
				photoPrinter.ScaleMode = PrintHelper.ScaleModeFit;
				photoPrinter.Orientation = (landscape) ? PrintHelper.OrientationLandscape : 0;
				photoPrinter.PrintBitmap(jobName, image);
			}

			/// <summary>
			/// Hands the file to the system print service through PrintPdfAdapter, which streams
			/// the PDF bytes unchanged; the file path doubles as the print job name.
			/// </summary>
			public static void PrintPDF(Context context, string filePath, string jobName)
			{
				var printManager = context.GetSystemService(Context.PrintService) as Android.Print.PrintManager;
				if (printManager == null) return;
				var printAdapter = new PrintPdfAdapter(filePath);
				printManager.Print(filePath, printAdapter, null);
			}
			
			private class WebViewClientEx : WebViewClient
			{
				/// <summary>
				/// Fires after the WebView has finished loading and starts the print job for the
				/// loaded URL. API 21 and higher use the overload that takes a document name.
				/// </summary>
				public override void OnPageFinished(WebView view, string url)
				{
					var printManager = view.Context.GetSystemService(Context.PrintService) as Android.Print.PrintManager;
					if (printManager == null) return;
					var printAdapter = (int)Build.VERSION.SdkInt >= 21 ? view.CreatePrintDocumentAdapter(url) : view.CreatePrintDocumentAdapter();
					printManager.Print(url, printAdapter, null);
				}
			}

			/// <summary>
			/// True only for names that end with one of the image extensions DocumentView supports;
			/// any comparison ignores case.
			/// </summary>
			public static bool IsImage(string name)
			{
				return ((!string.IsNullOrEmpty(name)) && DocumentView.SupportedImages.Any(ext => name.EndsWith(ext, StringComparison.OrdinalIgnoreCase)));
			}

			/// <summary>
			/// A print adapter that passes an existing PDF file straight through without rendering
			/// pages itself, which is why the page count is reported as unknown.
			/// </summary>
			private class PrintPdfAdapter : PrintDocumentAdapter
			{
				string m_fileName;

				public PrintPdfAdapter(string fileName) 
				{
					m_fileName = fileName;
				}

				/// <summary>
				/// A cancelled layout is reported at once; otherwise a single document descriptor
				/// is returned and flagged as changed.
				/// </summary>
				public override void OnLayout(PrintAttributes oldAttributes, PrintAttributes newAttributes, CancellationSignal cancellationSignal, LayoutResultCallback callback, Bundle extras)
				{
					if (cancellationSignal.IsCanceled)
					{
						callback.OnLayoutCancelled();
						return;
					}
					PrintDocumentInfo info = new PrintDocumentInfo.Builder(m_fileName).SetContentType(PrintContentType.Document).SetPageCount(PrintDocumentInfo.PageCountUnknown).Build();
					callback.OnLayoutFinished(info, true);
				}

                /// <summary>
                /// Copies the file into the print destination in 64 KB chunks and then reports all
                /// pages as written. A missing file is rethrown with a prefixed message.
                /// </summary>
                public override void OnWrite(PageRange[] pages, ParcelFileDescriptor destination, CancellationSignal cancellationSignal, WriteResultCallback callback)
				{
					Java.IO.OutputStream output = null;
					try
					{
						output = new Java.IO.FileOutputStream(destination.FileDescriptor);
						using (FileStream input = new FileStream(m_fileName, FileMode.Open, FileAccess.Read))
						{
							int size = 64*1024;
							byte[] buf = new byte[size];
							int bytesRead;

							while ((bytesRead = input.Read(buf, 0, size)) > 0)
							{
								output.Write(buf, 0, bytesRead);
							}
						}
						callback.OnWriteFinished(new PageRange[] {PageRange.AllPages});
					}
					catch (FileNotFoundException ee)
					{
						throw new FileNotFoundException("Print file not found. \n" + ee.Message);
					}
					finally
					{
						output.Close();
					}
				}

				public override void OnFinish()
				{
					base.Dispose();
				}
			}
		}


		/// <summary>
		/// Picks the print path from the file: images first, then PDFs, then HTML when the device
		/// can print web views. Files that match none of these are ignored without any error.
		/// </summary>
		public void PrintDocument(WebView webView, string filePath, string mimeType, string jobName, bool landscape = false)
		{
			if (PrintManager.IsImage(filePath))
			{
				PrintManager.PrintBitmap(_activity, filePath, jobName, landscape);
			}
			else if (IsPdfDocument(filePath, mimeType))
			{
				PrintManager.PrintPDF(_activity, filePath, jobName);
			}
			else if (IsHtmlDocument(filePath, mimeType) && DocumentView.CanPrintWebView())
			{
				// Without a caller's WebView, a new one loads the file and prints when loading
				// ends; it is kept in m_webView so it outlives this call.
				if (webView == null)
				{
					webView = new WebView(_activity);
					m_webView = webView;							
					PrintManager.PrintWebView(webView, filePath, jobName);
				}
				else
				{
					// A WebView supplied by the caller is printed with whatever it currently
					// shows, at once, using filePath only as the job name.
					var printManager = (webView.Context.GetSystemService(Context.PrintService) as Android.Print.PrintManager);
					if (printManager != null)
					{
						var printAdapter = (int)Build.VERSION.SdkInt >= 21 ? webView.CreatePrintDocumentAdapter(filePath) : webView.CreatePrintDocumentAdapter();
						printManager.Print(filePath, printAdapter, null);
					}
				}
			}
		}

		public void PrintDocument(Android.Graphics.Bitmap bitmap, string jobName, bool landscape = false)
		{
			if (bitmap != null)
			{
				PrintManager.PrintBitmap(_activity, bitmap, jobName, landscape);
			}
		}

		/// <summary>
		/// Passing no WebView and no MIME type means the choice rests on the file extension alone,
		/// and HTML goes through a newly created WebView.
		/// </summary>
		public void PrintDocument(string filePath, string jobName, bool landscape = false)
		{
			PrintDocument(null, filePath, null, jobName, landscape);
		}

		/// <summary>
		/// Downscales and rotates a JPEG-style photo in place so it fits maxWidth by maxHeight
		/// after applying its EXIF orientation. Returns false when nothing needs changing,
		/// otherwise the result of rewriting the file.
		/// </summary>
		public bool ResizeImage(string filePath, int maxWidth, int maxHeight)
		{
			// EXIF is read before decoding because the decoded bitmap keeps the stored pixel
			// orientation, and the limits must be compared with the displayed orientation.
			var exif = new ExifInterface(filePath);
			var orientation = exif.GetAttributeInt(ExifInterface.TagOrientation, (int)Android.Media.Orientation.Normal);

			// The first decode reads only the dimensions into options, which avoids loading the
			// full image into memory.
			BitmapFactory.Options options = new BitmapFactory.Options { InJustDecodeBounds = true };
			Bitmap bitmap = BitmapFactory.DecodeFile(filePath, options);

			int height, width; bool needsToTurn;
            // Only 90 and 270 degree tags swap width and height. An image tagged 180 that already
            // fits the limits is therefore returned unchanged by the early exit below.
            needsToTurn = orientation == (int)Android.Media.Orientation.Rotate90 || orientation == (int)Android.Media.Orientation.Rotate270;
			if (needsToTurn)
			{
				width = options.OutHeight; height = options.OutWidth;
			}
			else
			{
				width = options.OutWidth; height = options.OutHeight;
			}

			options.InJustDecodeBounds = false;
			// The scale comes from the density ratio: a stored 4000x3000 image with limits
			// 1024x768 gives min(655360/4000, 491520/3000) = 163, so it decodes at 163/640 of its
			// size, about 1019x764.
			if (width > maxWidth || height > maxHeight)
			{
				options.InScaled = true;
				options.InDensity = 640;
				// Integer division rounds down, so the result can come out a pixel or two under
				// the limit but never over it.
				options.InTargetDensity = Math.Min(640 * maxWidth / width, 640 * maxHeight / height);
			}
			else
			{
				if (!needsToTurn) return false;
				// else we need to rotate anyway
			}

			// Second decode with the scaling options, if any, applied.
			bitmap = BitmapFactory.DecodeFile(filePath, options);

			Matrix matrix = new Matrix();
			bool ret = false;
            switch (orientation)
            {
                case (int)Android.Media.Orientation.Rotate90:
                    matrix.PostRotate(90f);
                    break;
                case (int)Android.Media.Orientation.Rotate180:
                    matrix.PostRotate(180f);
                    break;
                case (int)Android.Media.Orientation.Rotate270:
                    matrix.PostRotate(270f);
                    break;
                // Any orientation other than 90, 180 or 270 needs no rotation; the scaled bitmap
                // is written back directly.
                default:
                    ret = ReplaceImage(filePath, bitmap);
                    bitmap.Recycle();
                    bitmap.Dispose();
                    return ret;
            }

            width = bitmap.Width;
            height = bitmap.Height;
            // Tries the full-size rotation first. On OutOfMemoryError, the inner loop halves the
            // dimensions until a scaled copy succeeds, and then the rotation is retried at the new
            // size.
            while (width > 0 && height > 0)
            {
                try
                {
                    var tmp = Bitmap.CreateBitmap(bitmap, 0, 0, width, height, matrix, false);
                    bitmap.Recycle();
                    bitmap.Dispose();
                    bitmap = tmp;
                }
                catch (Java.Lang.OutOfMemoryError)
                {
                    // For example 3000x2000 becomes 1500x1000, then 750x500, until the scaled copy
                    // fits in memory. If both sides reach zero, the outer loop ends with the
                    // unrotated bitmap.
                    do
                    {
                        width /= 2;
                        height /= 2;
                        try
                        {
                            var tmp = Bitmap.CreateScaledBitmap(bitmap, width, height, false);
                            bitmap.Recycle();
                            bitmap.Dispose();
                            bitmap = tmp;
                            break;
                        }
                        catch (Java.Lang.OutOfMemoryError)
                        {
                            continue;
                        }
                    } while (width > 0 && height > 0);

                    continue;
                }
                break;
            }

            if (bitmap != null)
            {
                ret = ReplaceImage(filePath, bitmap);
                bitmap.Recycle();
                bitmap.Dispose();
            }
			return ret;
		}

		/// <summary>
		/// Compresses to a sibling ".tmp" file and only then replaces the original, so a failed
		/// compress leaves the original image untouched. Any exception yields false.
		/// </summary>
		private static bool ReplaceImage(string path, Bitmap bmp)
		{
			try
			{
                var tmp = path + ".tmp";
                // PNG, GIF and BMP names are saved as lossless PNG while keeping their extension;
                // every other name gets JPEG at quality 90.
                Bitmap.CompressFormat format = Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(path).Equals(".gif", StringComparison.OrdinalIgnoreCase) || Path.GetExtension(path).Equals(".bmp", StringComparison.OrdinalIgnoreCase) ? Bitmap.CompressFormat.Png : Bitmap.CompressFormat.Jpeg;
                using (FileStream fs = File.Open(tmp, FileMode.Create))
                {
                    bmp.Compress(format, 90, fs);
                }

				File.Delete(path);
				File.Move(tmp, path);
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// There is no save dialog: the content is copied to a temp file and offered to other apps
		/// through a share chooser.
		/// </summary>
		public void SaveFileDialog(string fileName, Stream fileContent)
		{
			string filePath = CreateTempFile(fileName, fileContent);
			string mimeType = TryGuessMimeType(filePath);
			SendFile(filePath, mimeType, _activity);
		}

		/// <summary>
		/// Shares an existing file through an ACTION_SEND chooser. Empty paths, a null activity and
		/// missing files return without doing anything, and launch errors are swallowed.
		/// </summary>
		internal static void SendFile(string filePath, string mimeType, BaseActivity activity)
		{
			if (string.IsNullOrEmpty(filePath) || activity == null) return;
			using (var file = new Java.IO.File(filePath))
			{
				if (!file.Exists()) return;
				file.SetReadable(true, false);
				try
				{
					Intent intent = new Intent(Intent.ActionSend);
					intent.SetType(mimeType);
					android_net.Uri uri;
					if ((int)Build.VERSION.SdkInt < 24)
					{
						uri = android_net.Uri.FromFile(file);
					}
					else
					{
						uri = FileProvider.GetUriForFile(activity, activity.Application.PackageName + ".provider", file);
						intent.SetFlags(ActivityFlags.GrantReadUriPermission);
					}
					intent.PutExtra(Intent.ExtraStream, uri);
					activity.StartActivity(Intent.CreateChooser(intent, string.Empty));
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Returns the temp folder, recreating it if it was deleted. If the folder cannot be
		/// created, a new four-hex-digit suffix derived from the tick count is tried on each pass
		/// until a folder exists or can be made.
		/// </summary>
		private string GetTmpRoot()
		{
			if (_tmpRoot == null || !Directory.Exists(_tmpRoot))
			{
				// External cache is preferred; without mounted external storage, $DocTmp under the
				// system temp path is used.
				_tmpRoot = ExternalStorageDocTmpPath ?? System.IO.Path.Combine(System.IO.Path.GetTempPath(), DocTmpFolderName);
				for (; ; )
				{
					string tmp = string.IsNullOrEmpty(_rootSuffix) ? _tmpRoot : (_tmpRoot + _rootSuffix);
					using (Java.IO.File f = new Java.IO.File(tmp))
					{
						if (f.Exists() || f.Mkdirs())
						{
							_tmpRoot = tmp;
							break;
						}
						// TickCount % 0xffff gives 0 to 65534, formatted as exactly four hex
						// digits, for example "$DocTmp0A1F".
						_rootSuffix = (SystemEnvironment.TickCount % 0xffff).ToString("X4");
					}
				}
			}
			return _tmpRoot;
		}

		/// <summary>
		/// Copies a stream into a uniquely named temp file, records it for cleanup and returns the
		/// full path. A null stream creates an empty file, which the camera capture uses as its
		/// output target.
		/// </summary>
		internal string CreateTempFile(string fileName, Stream stream)
		{
			// An empty name becomes "tmp", with no extension.
			if (string.IsNullOrEmpty(fileName)) fileName = "tmp";
			else if (fileName.Contains("/")) // compatibility
			{
				// A full path to an existing file read through a FileStream is returned as it is,
				// with no copy made and nothing recorded for cleanup.
				if (File.Exists(fileName) && stream is FileStream) return fileName;
				fileName = Path.GetFileName(fileName);
			}
			string tmpFilePath = GetUniqueFilePath(ref fileName);

			// The name is recorded after GetUniqueFilePath has rewritten it, so Clear deletes the
			// file that was actually created.
			_tmpFiles.Add(fileName);
			using (FileStream fs = File.Create(tmpFilePath))
			{
				if (stream != null)
                    stream.CopyTo(fs);
			}
			return tmpFilePath;
		}

		/// <summary>
		/// Replaces invalid file-name characters with '_' and, while the name is taken, inserts hex
		/// tick digits before the extension. For example, "photo.jpg" becomes "photo3FA2.jpg" and
		/// then "photo1B073FA2.jpg", because insertion always happens at the original extension
		/// position.
		/// </summary>
		private string GetUniqueFilePath(ref string fileName)
		{
			// The insert position is fixed here, before any character replacement; replacements do
			// not change the length, so the position stays valid.
			int n = fileName.LastIndexOf(".");
			if (n < 0) n = fileName.Length;
			char[] tmp = Path.GetInvalidFileNameChars();
			int i;
			while ((i = fileName.IndexOfAny(tmp)) >= 0)
			{
				fileName = fileName.Replace(fileName[i], '_');
			}
			for (; ; )
			{
				string name = Path.Combine(GetTmpRoot(), fileName);
				if (!File.Exists(name)) return name;
				fileName = fileName.Insert(n, (SystemEnvironment.TickCount & 0xffff).ToString("X"));
			}
		}

		/// <summary>
		/// Deletes every tracked temp file and forgets them all. Failures on individual files are
		/// ignored, so one locked file does not stop the rest.
		/// </summary>
		internal void Clear()
		{
			// Also detaches the result handler, so a late activity result cannot raise events from
			// a cleared service.
			_activity.ActivityResult -= activity_ActivityResult;
			IEnumerator<string> en = _tmpFiles.GetEnumerator();
			while (en.MoveNext())
			{
				string file = en.Current;
				string path = System.IO.Path.Combine(GetTmpRoot(), file);
				try
				{
					File.Delete(path);
					int n; // remove potential folders
					// For a name containing '/', parent folders are removed from the innermost
					// outward. Directory.Delete only removes empty folders, so a folder still in
					// use throws and the catch stops the loop.
					while ((n = file.LastIndexOf("/")) > 0)
					{
						file = file.Substring(0, n);
						path = System.IO.Path.Combine(GetTmpRoot(), file);
						Directory.Delete(path);
					}
				}
				catch
				{
				}
			}
			_tmpFiles.Clear();
		}

		/// <summary>
		/// Reports the newest image in MediaStore by date taken, skipping rows whose file path no
		/// longer exists. If none qualifies, DocumentReady is raised with null values.
		/// </summary>
		private void SetLastPhotoTaken()
		{
			var columns = new[] { "_id", "_data", "_display_name", "datetaken", "mime_type" };
			// Column indexes 1, 2 and 4 used below refer to _data, _display_name and mime_type in
			// this projection.
			using (var c = _activity.ContentResolver.Query(MediaStore.Images.Media.ExternalContentUri,
															 columns,
															 null, null, "datetaken DESC"))
			{
				if (c != null)
				{
					if (c.MoveToFirst())
					{
						do
						{
							string path = c.GetString(1);
							string name = c.GetString(2);
							if (string.IsNullOrEmpty(name)) name = Path.GetFileName(path);
							if (!string.IsNullOrEmpty(path) && File.Exists(path))
							{
								using (var fs = File.OpenRead(path))
								{
									path = CreateTempFile(name, fs);
								}
								string mime = c.GetString(4);
								// The cursor is closed before the event is raised, so handler work
								// does not hold it open; the using block still disposes it
								// afterwards.
								c.Close();
								OnDocumentReady(path, mime);
								return;
							}
						} while (c.MoveToNext());
					}
					c.Close();
				}
				OnDocumentReady(null, null);
			}
		}
		
		/// <summary>
		/// Launches the camera (code 1000), single gallery pick (1001) or multi-gallery pick
		/// (1005); activity_ActivityResult handles the answer. Any launch failure shows a message
		/// box.
		/// </summary>
		private void ShowImagePicker(DocumentAction action)
		{
			if (_activity != null)
			{
				try {
					Intent intent;
					if (action == DocumentAction.Camera)
					{
						// The timestamped name, for example "img_240131_142530.jpg", then passes
						// through CreateTempFile, which makes it unique and creates the empty
						// target file.
						string fileName = "img_" + DateTime.Now.ToString("yyMMdd_HHmmss") + ".jpg";
						_fileBeingCaptured = CreateTempFile(fileName, null);
						using (var filePath = new Java.IO.File(_fileBeingCaptured))
						{
						    intent = new Intent(MediaStore.ActionImageCapture);
                            android_net.Uri uri;
                            if ((int)Build.VERSION.SdkInt < 24)
                            {
                                uri = android_net.Uri.FromFile(filePath);
                            }
                            else
                            {
                                uri = FileProvider.GetUriForFile(_activity, _activity.Application.PackageName + ".provider", filePath);
                                intent.SetFlags(ActivityFlags.GrantWriteUriPermission | ActivityFlags.GrantReadUriPermission);
                            }
                            intent.PutExtra(MediaStore.ExtraOutput, uri);
                            // From API 21 the URI is also set as ClipData, because grant flags
                            // cover the intent's data and ClipData URIs but not extras such as
                            // EXTRA_OUTPUT.
                            if ((int)Build.VERSION.SdkInt >= 21)
                            intent.ClipData = ClipData.NewRawUri(null, uri);
                            uri.Dispose();
                        }
					}
					else // MultiGallery
					{
						intent = new Intent(Intent.ActionPick);
						if (action == DocumentAction.MultiGallery)
						{
							intent.PutExtra(Intent.ExtraAllowMultiple, true);
						}
						intent.SetType("image/*");
					}
					_activity.ActivityResult += activity_ActivityResult;
					// MultiGallery maps to 1005, and its results may arrive as ClipData instead of
					// Data.
					_activity.StartActivityForResult(intent, action == DocumentAction.Camera ? 1000 : (action == DocumentAction.Gallery ? 1001 : 1005));
				} catch {
					Form.MessageBox(null, "Unable to retrieve image", true, "Ok");
				}
			}
		}

		/// <summary>
		/// Copies the clipboard's first item into a temp file and reports it. Every path that does
		/// not reach a successful report falls through to DocumentReady with null values.
		/// </summary>
		private void PasteFromClipboard()
		{
			var clipboard = GetClipboardManager(_activity);
			if (clipboard != null && clipboard.HasPrimaryClip)
			{
				ClipData clip = clipboard.PrimaryClip;
				if (clip.ItemCount > 0)
				{
					using (ClipData.Item item = clip.GetItemAt(0))
					using (android_net.Uri uri = item.Uri)
					{
						if (uri != null)
						{
							ContentResolver cr = _activity.ContentResolver;
							string mime = cr.GetType(uri);
							// File URIs, such as those written by CopyToClipboard below API 24,
							// give the MIME type and original name as query parameters when the
							// resolver knows no type.
							if (uri.Scheme.Equals("file", StringComparison.OrdinalIgnoreCase))
							{
								PasteFromFilePath(uri.Path, mime ?? uri.GetQueryParameter("mimeType"), uri.GetQueryParameter("fileName"));
							}
							else if (mime != null)
							{
								// Content URIs are resolved to a filesystem path through the _data
								// column when the provider offers one; otherwise the content is
								// streamed under its display name.
								using (ICursor cursor = cr.Query(uri, null, null, null, null))
								{
									if (cursor != null && cursor.MoveToFirst())
									{
										int index = cursor.GetColumnIndex(MediaStore.MediaColumns.Data);
										if (index >= 0)
										{
											var path = cursor.GetString(index);
											cursor.Close();
											PasteFromFilePath(path, mime, uri.GetQueryParameter("fileName"));
										}
										else
										{
											index = cursor.GetColumnIndex(OpenableColumns.DisplayName);
											if (index >= 0)
											{
												string name = cursor.GetString(index);
												if (!string.IsNullOrEmpty(name))
												{
													try
													{
														using (var stream = cr.OpenInputStream(uri))
														{
															string path = CreateTempFile(name, stream);
															cursor.Close();
															OnDocumentReady(path, mime);
														}
														// Returning here skips the null notification at the
														// end of the method. An exception while streaming
														// falls through to that notification instead.
														return;
													}
													catch
													{ }
												}
											}
											cursor.Close();
										}
									}
								}
							}
						}
					}
				}
			}
			OnDocumentReady(null, null);
		}

		/// <summary>
		/// Fills in a missing name from the path and a missing MIME type by guessing, then copies
		/// the file into the temp folder and reports the copy.
		/// </summary>
		private void PasteFromFilePath(string path, string mime, string fileName)
		{
			if (string.IsNullOrEmpty(fileName)) fileName = Path.GetFileName(path);
			if (string.IsNullOrEmpty(mime)) mime = TryGuessMimeType(path);
			using (FileStream fs = File.OpenRead(path))
			{
				path = CreateTempFile(fileName, fs);
			}
			OnDocumentReady(path, mime);
		}

		/// <summary>
		/// Starts an activity that takes no extras and routes its result to
		/// activity_ActivityResult; the handler is attached before the launch so no result is
		/// missed.
		/// </summary>
		private void StartActivity(string intentName, int requestCode)
		{
			try {
				Intent intent = new Intent(intentName);
				_activity.ActivityResult += activity_ActivityResult;
				_activity.StartActivityForResult(intent, requestCode);
			} catch (Exception ex) {
				string msg = ex.Message;
				Form.MessageBox(null, msg, true, null, new[]{"OK"});
			}
		}

		/// <summary>
		/// Turns a picked URI into a temp-file copy and reports its MIME type. It returns null for
		/// a content URI whose type the resolver does not know.
		/// </summary>
		private string GetImageFileFromUri(android_net.Uri uri, out string mimeType)
		{
			string path = null;
			// A file URI is copied into the temp folder, so the original stays untouched.
			if (uri.Scheme == "file")
			{
				// For file URIs the MIME type comes from the name or content, because no content
				// resolver is involved.
				path = uri.Path;
				mimeType = TryGuessMimeType(path);
				using (FileStream fs = File.OpenRead(path))
				{
					path = CreateTempFile(Path.GetFileName(path), fs);
				}
			}
			else
			{
				ContentResolver cr = _activity.ContentResolver;
				mimeType = cr.GetType(uri);
				// Without a MIME type the content URI is not read at all, and mimeType stays null
				// for the caller.
				if (mimeType != null)
				{
					using (ICursor cursor = cr.Query(uri, null, null, null, null))
					{
						if (cursor != null)
						{
							cursor.MoveToFirst();
							int index = cursor.GetColumnIndex("_data");
							if (index >= 0)
							{
								path = cursor.GetString(index);
							}
							string fileName = null;
							index = cursor.GetColumnIndex("_display_name");
							if (index >= 0)
							{
								fileName = cursor.GetString(index);
							}
							// When the provider exposes no file path, the image is decoded through
							// MediaStore and re-encoded into the temp folder.
							if (string.IsNullOrEmpty(path))
							{
								if (string.IsNullOrEmpty(fileName))
								{
									// The generated name takes its extension from the MIME
									// subtype: "image/png" gives "png", and a type without '/'
									// falls back to "jpg".
									string ext = null;
									if (mimeType != null)
									{
										var strs = mimeType.Split(new[] { '/' }, StringSplitOptions.None);
										if (strs.Length >= 2) ext = strs[1];
									}
									if (ext == null) ext = "jpg";
									fileName = "img_" + DateTime.Now.ToString("yyMMdd_HHmmss.") + ext;
								}

								// Re-encoding uses PNG for PNG, GIF and BMP types and JPEG at
								// quality 90 otherwise, matching ReplaceImage.
								using (Bitmap bmp = MediaStore.Images.Media.GetBitmap(_activity.ContentResolver, uri))
								{
									Bitmap.CompressFormat format = mimeType == null || string.Compare(mimeType, "image/png", true) == 0 || string.Compare(mimeType, "image/gif", true) == 0 || string.Compare(mimeType, "image/bmp", true) == 0 ? Bitmap.CompressFormat.Png : Bitmap.CompressFormat.Jpeg;
									using (var stream = new MemoryStream())
									{
										bmp.Compress(format, 90, stream);
										stream.Position = 0;
										path = CreateTempFile(fileName, stream);
									}
								}
							}
							else
                            {
                            using (FileStream fs = File.OpenRead(path))
							{
                                path = CreateTempFile(fileName, fs);
							}
							}
                            cursor.Close();
						}
					}
				}
			}
			return path;
		}

		/// <summary>
		/// Guesses a MIME type in three stages: from the file name, then by sniffing the file's
		/// first bytes, then from the extension through Android's MimeTypeMap. It returns null for
		/// an empty name or when every stage fails.
		/// </summary>
		internal static string TryGuessMimeType(string fileName)
		{
			if (string.IsNullOrEmpty(fileName)) return null;
			string mimeType = null;
			try
			{
				mimeType = Java.Net.URLConnection.GuessContentTypeFromName(fileName);
			}
			catch
			{ }
			if (string.IsNullOrEmpty(mimeType))
			{
				// Opening the file is outside any try block, so a name with no recognized type
				// that points to a missing file makes this method throw.
				using (FileStream fs = File.OpenRead(fileName))
				{
					try
					{
						mimeType = Java.Net.URLConnection.GuessContentTypeFromStream(fs);
					}
					catch
					{ }
                    if (string.IsNullOrEmpty(mimeType))
                    {
                        // MimeTypeMap expects the extension without its leading dot, so ".docx" is
                        // passed as "docx".
                        string ext = Path.GetExtension(fileName);
                        if (!string.IsNullOrEmpty(ext))
                        {
                            if (ext.StartsWith("."))
                            {
                                ext = ext.Remove(0, 1);
                            }
                            var map = MimeTypeMap.Singleton;
                            if (map != null)
                            {
                                mimeType = map.GetMimeTypeFromExtension(ext);
                            }
                        }
                    }
				}
			}
			return mimeType;
		}

		/// <summary>
		/// Handles results for camera, gallery, sound, video and multi-gallery launches. Every kept
		/// file is resized to the MaxImageSize limits before it is reported.
		/// </summary>
		void activity_ActivityResult(object sender, BaseActivity.ActivityResultEventArgs e)
		{
			// Codes outside 1000 to 1005 are left for other handlers, and this subscription stays
			// attached for them.
			if (e.RequestCode >= 1000 && e.RequestCode <= 1005)
			{
                // Detached on the first matching result, so each launch is answered once.
                _activity.ActivityResult -= activity_ActivityResult;
				if (e.ResultCode == Result.Ok)
                {
                    string file = null;
                    string mimeType = null;
                    // Single results are read from Data. Code 1005 also takes this path when the
                    // picker returned a single URI without ClipData.
                    if (e.RequestCode == 1001 || e.RequestCode == 1000 || e.RequestCode == 1003 || e.RequestCode == 1004 ||
                        (e.Data != null && e.Data.ClipData == null && e.RequestCode == 1005))    // No clipData in ResultIntent !!!
                    {
                        Intent intent = e.Data;
                        if (intent != null && intent.Data != null) // always expected (except 1000 == image captured from camera or video from recorder, when Data could be null)
                        {
                            file = GetImageFileFromUri(intent.Data, out mimeType);
                        }
                        else if (e.RequestCode == 1000 && _fileBeingCaptured != null) // camera
                        {
                            file = _fileBeingCaptured;
                            mimeType = "image/jpeg";
                            _fileBeingCaptured = null;
                        }
                        // A successful file returns early, which skips the null notification at
                        // the end.
                        if (file != null)
                        {
                            ResizeImage(file, MaxImageSizeToWidthMap[(int)MaxImageSize], MaxImageSizeToHeightMap[(int)MaxImageSize]);
                            OnDocumentReady(file, mimeType);
                            return;
                        }
                    }
                    else if (e.RequestCode == 1005 && e.Data != null && e.Data.ClipData != null)
                    {
                        // Each ClipData item is copied and resized, then all of them are reported
                        // with hasMoreFiles set on all but the last, as in
                        // OnOpenFromActivityResult.
                        ClipData clipData = e.Data.ClipData;
                        List<string> pathes = new List<string>();
                        for (int index = 0; index < clipData.ItemCount; ++index)
                        {
                            mimeType = "image/jpeg";
                            ClipData.Item item = clipData.GetItemAt(index);
                            // An item without a URI falls back to the pending camera file, which
                            // is normally null here, so such items are skipped.
                            file = _fileBeingCaptured;
                            if ((item.Uri != null) && !string.IsNullOrEmpty(item.Uri.ToString()))
                            {
                                file = GetImageFileFromUri(item.Uri, out mimeType);
                            }
                            if (file != null)
                            {
                                ResizeImage(file, MaxImageSizeToWidthMap[(int)MaxImageSize], MaxImageSizeToHeightMap[(int)MaxImageSize]);
                                pathes.Add(file);
                                pathes.Add(mimeType);
                            }
                        }

                        int count = pathes.Count;
                        for (int index = 0; index < count; index += 2)
                            OnDocumentReady(pathes[index], pathes[index + 1], index < count - 2);
                    }
                }
				else if (e.RequestCode == 1000 && _fileBeingCaptured != null)
                {
					// A cancelled or failed capture leaves an empty placeholder; it is deleted and
					// removed from _tmpFiles by name, since the list stores names, not paths.
					File.Delete(_fileBeingCaptured);
                    _tmpFiles.Remove(Path.GetFileName(_fileBeingCaptured));
					_fileBeingCaptured = null;
				}
                // Codes 1000 to 1004 that reach this point get a DocumentReady with null values so
                // the form learns nothing was produced; 1005 gets none.
                if (IsDocumentServiceRequest(e.RequestCode))
                    OnDocumentReady(null, null);
                // Marks the result as consumed for the activity's other listeners.
                e.Handled = true;
			}
		}

		/// <summary>
		/// Copies the chosen file into the temp folder and reports it; a cancel or a missing file
		/// gives DocumentReady with null values.
		/// </summary>
		private void fileSelector_FileSelected(object sender, FileSelector.FileSelectorEventArgs fileArgs)
		{
			((FileSelector)sender).Done -= fileSelector_FileSelected;
			// The handler is removed before anything else, so a reused selector cannot call it
			// twice.
			string path = fileArgs.FileName;
			if (!string.IsNullOrEmpty(path) && File.Exists(path))
			{
				string name = Path.GetFileName(path);
				string mimeType = TryGuessMimeType(path);
				using (FileStream fs = File.OpenRead(path))
				{
					path = CreateTempFile(name, fs);
				}
				OnDocumentReady(path, mimeType);
			}
			else
			{
				OnDocumentReady(null, null);
			}
		}

		/// <summary>
		/// Deletes a folder tree. With useAsMask, it also deletes sibling folders whose names start
		/// with the same name, which removes suffixed temp roots left by GetTmpRoot.
		/// </summary>
		private static void SafeDeleteDirectory(string path, bool useAsMask)
		{
			using (var dir = new Java.IO.File(path))
			{
				if (dir.Exists())
				{
					_SafeDeleteDirectory(dir);
				}
				if (useAsMask)
				{
					var name = dir.Name; // DocTmpFolderName
					var files = dir.ParentFile.ListFiles();
					if (files != null)
					{
						foreach (var file in files)
						{
							// The comparison is ordinal and case-sensitive, so only folders that
							// begin exactly with the folder name are removed.
							if (file.IsDirectory && file.Name.StartsWith(name, StringComparison.Ordinal))
							{
								_SafeDeleteDirectory(file);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Depth-first: files and subfolders are deleted before their parent, since Java's
		/// File.Delete removes only empty folders. Individual failures are ignored.
		/// </summary>
		private static void _SafeDeleteDirectory(Java.IO.File dir)
		{
			Java.IO.File[] files = dir.ListFiles();
			if (files != null)
			{
				foreach (var f in files)
				{
					if (f.IsDirectory) _SafeDeleteDirectory(f);
					else f.Delete();
				}
			}
			dir.Delete();
		}

		/// <summary>
		/// A popup file browser over the device filesystem that hides dot-files, lists folders
		/// before files and raises Done with the chosen path, or with null on cancel.
		/// </summary>
		internal class FileSelector : PopupDialog
		{
			public class FileSelectorEventArgs : EventArgs
			{
				public string FileName { get; set; }
			}

			/// <summary>
			/// An image cell whose icon depends on the row's File: a file icon, a folder icon, or
			/// an up arrow for the ".." row.
			/// </summary>
			private class IconCell : Renvaren.UI.MonoDroid.UltimateList.ImageCell
			{
				private Bitmap IconFolder;
				private Bitmap IconFile;
				private Bitmap IconUp;

				public IconCell() 
				{
					Assembly assembly = Assembly.GetExecutingAssembly();
					IconFolder = ImageFactory.LoadImageFromResource(assembly, "Renvaren.UI.MonoDroid.Images", "Folder.png");
					IconFile = ImageFactory.LoadImageFromResource(assembly, "Renvaren.UI.MonoDroid.Images", "File.png");
					IconUp = ImageFactory.LoadImageFromResource(assembly, "Renvaren.UI.MonoDroid.Images", "Up.png");
				}

				public IconCell(IconCell c) : base(c)
				{

				}

				public override Renvaren.UI.MonoDroid.UltimateList.Cell Clone()
				{
					return new IconCell(this);
				}

				/// <summary>
				/// ParentFile is a folder, so it has to be checked separately to get the up icon
				/// instead of the folder icon.
				/// </summary>
				protected override Bitmap GetImage(object data, ListViewCell cellStyle)
				{

					Java.IO.File file = data as Java.IO.File;
					if (file == null) return null;
					Bitmap b = null;
					if (!file.IsDirectory) b = IconFile;
					else if (!(file is ParentFile)) b = IconFolder;
					else b = IconUp;
					return b;
				}

				/// <summary>
				/// Passes the File itself through as the cell value so GetImage receives the File
				/// rather than a bound field.
				/// </summary>
				protected override object GetValue(object data)
				{
					return (data is Java.IO.File) ? data : base.GetValue(data);
				}
			}

			/// <summary>
			/// Stands for the parent folder; it points at the real parent path so navigation works,
			/// but always shows ".." as its name.
			/// </summary>
			private class ParentFile : Java.IO.File
			{
				public ParentFile(string path) : base(path)
				{ }

				public override string Name
				{
					get { return ".."; }
				}
			}

			/// <summary>
			/// Hides entries whose names start with '.', following the Unix convention for hidden
			/// files.
			/// </summary>
			private class HidenFilesFilter : Java.Lang.Object, Java.IO.IFilenameFilter
			{
				public bool Accept(Java.IO.File dir, string filename)
				{
					if (filename.StartsWith(".")) return false;
					return true;
				}
			}

			private HidenFilesFilter _filenameFilter = new HidenFilesFilter();
			private Renvaren.UI.MonoDroid.UltimateList.UltimateList _list;
			private TextView _cancelButton;

			/// <summary>
			/// Builds the list templates, chooses the start folder and adds a Cancel button; the
			/// dialog also closes when touched outside.
			/// </summary>
			public FileSelector(Context context) : base(context, true)
			{
				SetCanceledOnTouchOutside(true);
				// Sizes are given at a 1x base and scaled for the screen density.
				int itemHeight = Platform.Scale(48);
				int fontSize = Platform.Scale(22);
				int iconSize = Platform.Scale(34);
				int width = Platform.Scale(320);

				// create list
				_list = new Renvaren.UI.MonoDroid.UltimateList.UltimateList(context);
				_list.SetSeparatorColors(Design.Dialog.ListSeparatorColor, Design.Dialog.ListSeparatorColor);

				// normal state templates
				_list.TemplateIndex = _list.AddTemplatePrescaled("normal", -1, width, itemHeight, Design.Dialog.BackgroundColor);
				ListCellStyle style = new ListCellStyle();
				style.ForeColor = Design.Dialog.ListTextColor;
				style.FontSize = fontSize;
				style.VerticalAlignment = Renvaren.Controls.CommonControls.ContentAlignment.MiddleLeft;
				// The text cell starts 10 pixels past the icon width so it does not overlap the
				// icon placed at x = 5.
				_list.AddCellPrescaled(_list.TemplateIndex, Renvaren.UI.MonoDroid.UltimateList.ListCellKind.StaticData, "Item", false, "Name", new int[] { 10 + iconSize, 0, width - 10 - iconSize, itemHeight }, Renvaren.UI.MonoDroid.UltimateList.ListCellAnchor.Fill, style);
				IconCell imageCell = new IconCell();
				imageCell.Anchor = Renvaren.UI.MonoDroid.UltimateList.ListCellAnchor.Left;
				imageCell.CellSource.Name = null; // source data are the Files, we need to change them to Images first, via GetImage
				// The icon is centered vertically: with a 48-pixel row and a 34-pixel icon at 1x
				// scale, it sits 7 pixels from the top.
				imageCell.DesignFrame = new System.Drawing.RectangleF(5, (itemHeight - iconSize) / 2, iconSize, iconSize);
				_list.RowTemplates[_list.TemplateIndex].Cells.Add(imageCell);

				// selected template
				_list.SelectedTemplateIndex = _list.AddTemplatePrescaled("selected", _list.TemplateIndex, width, itemHeight, Design.Dialog.ListBackgroundColorSelected);
				_list.RowTemplates[_list.SelectedTemplateIndex].Cells[0].Style.ForeColor = Design.Dialog.ListTextColorSelected;

				// list Data
				if (DocumentService.IsExternalStorageMounted())
				{
					// Starts in the external storage "documents" folder when it holds visible
					// entries, and otherwise at the external storage root.
					var ext = Environment.ExternalStorageDirectory;
                    if (ext != null && !string.IsNullOrEmpty(ext.AbsolutePath))
                    {
                        using (var d = new Java.IO.File(ext, "documents"))
                        {
                            if (d.Exists() && d.IsDirectory)
                            {
                                string[] names = d.List(_filenameFilter);
                                if (names != null && names.Length > 0)
                                    ext = d;
                            }
                        }
                        _list.DataSource = GetListData(ext.AbsolutePath);
                    }
				}
				else
				{
					// Without mounted external storage, browsing starts at the filesystem root.
					_list.DataSource = GetListData("/");
				}
				_list.RowClick += OnRowClick;

				// add cancel button
				_cancelButton = AddButton("Cancel");
                // Cancel reports null, so fileSelector_FileSelected raises its null notification.
                _cancelButton.Click += (s, e) => { OnDone(null); Dismiss(); };

				// set content view
				SetContentView(_list);
			}

			/// <summary>
			/// Raised once with the chosen path, or with null when the user cancels.
			/// </summary>
			public event EventHandler<FileSelectorEventArgs> Done;

			private void OnDone(string filePath)
			{
				var done = Done;
				if (done != null)
				{
					FileSelectorEventArgs arg = new FileSelectorEventArgs();
					arg.FileName = filePath;
					done(this, arg);
				}
			}

			/// <summary>
			/// Returns the folder's visible entries, folders first and then files, each group
			/// sorted by name, with a ".." row first unless the folder is the root. It also sets
			/// the dialog title to the folder name, or "/" at the root.
			/// </summary>
			private IEnumerable GetListData(string path)
			{
				using (Java.IO.File file = new Java.IO.File(path))
				{
					if (string.IsNullOrEmpty(file.Name)) SetTitle("/");
					else SetTitle(file.Name);
					Java.IO.File[] files = file.ListFiles(_filenameFilter);
					// Sorting is ordinal by name within each group, so "B.txt" comes before
					// "a.txt".
					if (files != null) Array.Sort(files, (file1, file2) => { return (!file1.IsDirectory) ? ((!file2.IsDirectory) ? file1.Name.CompareTo(file2.Name) : 1) : ((!file2.IsDirectory) ? -1 : file1.Name.CompareTo(file2.Name)); });
					// At the root ParentFile is null, so no ".." row is added; an unreadable
					// folder yields only the ".." row.
					if (file.ParentFile != null)
					{
						int n = 1;
						if (files != null) n += files.Length;
						var arr = new Java.IO.File[n];
						arr[0] = new ParentFile(file.Parent);
						if (files != null) Array.Copy(files, 0, arr, 1, files.Length);
						files = arr;
					}
					return files;
				}
			}

			/// <summary>
			/// Clicking a folder, including "..", replaces the list with that folder's contents;
			/// clicking a file ends the dialog with its absolute path.
			/// </summary>
			private void OnRowClick(object sender, EventArgs e)
			{
				int index = _list.SelectedIndex;
				if (index >= 0)
				{
					// The DataSource is always the File array built by GetListData, so the
					// selected index maps straight onto it.
					Java.IO.File file = ((Java.IO.File[])_list.DataSource)[index];
					if (file.IsDirectory)
					{
						IEnumerable newData = GetListData(file.AbsolutePath);
						_list.DataSource = newData;
					}
					else
					{
						OnDone(file.AbsolutePath);
						Dismiss();
					}
				}
			}
		}

    }
}
