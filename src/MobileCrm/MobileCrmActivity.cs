/*
 * Runs as the app's launcher activity. It starts the shared Program, forwards unhandled exceptions
 * to it, and routes each intent it receives (a launch, a push message, an NFC tag, a link, or an
 * opened or shared file) to HomeForm, SecurityManager or the clipboard. Start and OnNewIntent both
 * pass their intent to HandleIntent, which picks a branch by its extras or action. Link URIs go
 * through HandleUri, while file and content URIs are copied into a temp file whose file URI is put
 * on the clipboard. Lifecycle overrides report activation, pause and destruction to Program, and
 * every key or touch event resets the security idle timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Graphics;
using Android.Nfc;
using Android.Database;
using MobileCrm;
using MobileCrm.Controllers;
using Renvaren.UI;
using Renvaren.UI.MonoDroid;

namespace MobileCrm
{

	// SingleTask keeps one instance, so later launches arrive through OnNewIntent. The listed
	// configuration changes, including rotation, locale and screen size, are handled in place
	// rather than by recreating the activity.
	[Activity(MainLauncher = true, Theme = "@style/Theme.Splash", LaunchMode = Android.Content.PM.LaunchMode.SingleTask, ConfigurationChanges = Android.Content.PM.ConfigChanges.Mcc | Android.Content.PM.ConfigChanges.Mnc | Android.Content.PM.ConfigChanges.Locale | Android.Content.PM.ConfigChanges.Touchscreen | Android.Content.PM.ConfigChanges.Keyboard | Android.Content.PM.ConfigChanges.KeyboardHidden | Android.Content.PM.ConfigChanges.Navigation | Android.Content.PM.ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenLayout | Android.Content.PM.ConfigChanges.UiMode | Android.Content.PM.ConfigChanges.ScreenSize | Android.Content.PM.ConfigChanges.SmallestScreenSize | Android.Content.PM.ConfigChanges.LayoutDirection | Android.Content.PM.ConfigChanges.FontScale)]
	[IntentFilter(new string[] { Android.Content.Intent.ActionView }, Categories=new string[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable }, DataScheme="mobilecrm")]
	[IntentFilter(new string[] { Android.Content.Intent.ActionView }, Categories=new string[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable }, DataScheme="http", DataHost="renvaren.example", DataPath="/schemes/mobilecrm")]
	//Show document scheme
	[IntentFilter(new string[] { Android.Content.Intent.ActionView }, Categories=new string[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable }, DataScheme="content", DataMimeType="application/pdf", DataPathPattern= ".*\\.*")]
	[IntentFilter(new string[] { Android.Content.Intent.ActionView }, Categories=new string[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable }, DataScheme="content", DataMimeType="audio/*", DataPathPattern= ".*\\.*")]
	[IntentFilter(new string[] { Android.Content.Intent.ActionView, Android.Content.Intent.ActionSend }, Categories=new string[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable }, DataScheme="content", DataMimeType="image/*", DataPathPattern= ".*\\.*")]
	[IntentFilter(new string[] { Android.Content.Intent.ActionView }, Categories=new string[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable }, DataScheme="content", DataMimeType="text/*", DataPathPattern= ".*\\.*")]
	[IntentFilter(new string[] { Android.Content.Intent.ActionView }, Categories=new string[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable }, DataScheme="content", DataMimeType="video/*", DataPathPattern= ".*\\.*")]
	//Show document scheme
	[IntentFilter(new string[] { Android.Content.Intent.ActionView }, Categories=new string[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable }, DataScheme="file", DataMimeType="application/*", DataPathPattern= ".*\\.*")]
	[IntentFilter(new string[] { Android.Content.Intent.ActionView }, Categories=new string[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable }, DataScheme="file", DataMimeType="multipart/*", DataPathPattern= ".*\\.*")]
	[IntentFilter(new string[] { Android.Content.Intent.ActionView }, Categories=new string[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable }, DataScheme="file", DataMimeType="audio/*", DataPathPattern= ".*\\.*")]
	[IntentFilter(new string[] { Android.Content.Intent.ActionView, Android.Content.Intent.ActionSend }, Categories=new string[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable }, DataScheme="file", DataMimeType="image/*", DataPathPattern= ".*\\.*")]
	[IntentFilter(new string[] { Android.Content.Intent.ActionView }, Categories=new string[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable }, DataScheme="file", DataMimeType="text/*", DataPathPattern= ".*\\.*")]
	[IntentFilter(new string[] { Android.Content.Intent.ActionView }, Categories=new string[] { Android.Content.Intent.CategoryDefault, Android.Content.Intent.CategoryBrowsable }, DataScheme="file", DataMimeType="video/*", DataPathPattern= ".*\\.*")]

	[IntentFilter(new string[] { Android.Content.Intent.ActionSend }, Categories = new string[] { Android.Content.Intent.CategoryDefault }, DataMimeType = "*/*")]

	[IntentFilter(new string[] { NfcAdapter.ActionNdefDiscovered }, Categories = new string[] { Android.Content.Intent.CategoryDefault }, DataMimeType = "application/net.renvaren.mobilecrm")]

	public class MobileCRMActivity : BaseActivity
	{
		protected override void Start()
		{
			// Runs before anything else, so later startup code reads a usable date format.
			FixDateTimeFormat();

			// Both handlers are attached before RunApplication, so exceptions thrown during
			// application startup also reach Program.OnUnhandledException. Android-raised
			// exceptions are always reported as non-terminating.
			AppDomain.CurrentDomain.UnhandledException += (a, e) => { Program.OnUnhandledException(e.ExceptionObject, e.IsTerminating); };
			Android.Runtime.AndroidEnvironment.UnhandledExceptionRaiser += (s, e) => { Program.OnUnhandledException(e.Exception, false); };
			Program.RunApplication(this);
			HandleRemoteNotifications();
			PushService.Register(this);
			// The intent that launched the activity is handled last, after the application and
			// push setup.
			HandleIntent(this.Intent);
		}

		// If reading DateTimeFormat throws, reflection clears the culture's private read-only flag
		// and assigns a fresh DateTimeFormatInfo. If that field is not found, the culture is left
		// unchanged.
		private void FixDateTimeFormat()
		{
			var cultureInfo = System.Globalization.CultureInfo.CurrentCulture;
			try {
				var dtf = cultureInfo.DateTimeFormat;
			}
			catch {
				var fieldInfo = typeof(System.Globalization.CultureInfo).GetField("m_isReadOnly", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
				if (fieldInfo != null) {
					fieldInfo.SetValue(cultureInfo, false);
					cultureInfo.DateTimeFormat = new System.Globalization.DateTimeFormatInfo();
				}
			}
		}

		// With SingleTask launch mode, links, NFC tags and push clicks that arrive while the
		// activity exists come here instead of Start.
		protected override void OnNewIntent(Intent newIntent)
		{
			base.OnNewIntent(newIntent);
			HandleIntent(newIntent);
		}

		// Sorts pending push notifications by whether their text contains "type=chat". A mix of
		// notifications triggers both the chat refresh and the security callback. The stored
		// notifications are cleared before either call.
		void HandleRemoteNotifications()
		{
			var notifications = PushService.GetNotifications(this);
			if (notifications.Length > 0) {
				bool hasChat = false;
				bool otherNotifications = false;
				foreach (var notification in notifications) {
					if (notification.Contains("type=chat"))
						hasChat = true;
					else
						otherNotifications = true;
				}
				PushService.ClearNotifications(this);

				if (hasChat) {
					HomeForm.UpdateChat(false, null);
				}

				if (otherNotifications) {
					SecurityManager.OnPushNotification();
				}
			}
			// Runs even when nothing was pending, so system tray notifications are removed on
			// every start and resume.
			var notificationManager = NotificationManager.FromContext(this);
			notificationManager.CancelAll(); // remove chat notification
		}

		void HandleIntent(Intent intent)
		{
			var extras = intent.Extras;

			// The three branches are exclusive, checked in this order: the call-import extra, then
			// an NFC NDEF action, then push extras or a URI.
			if (intent.HasExtra(IncomingCallService.ExtraImportCall)) {
				string importPath = intent.GetStringExtra(IncomingCallService.ExtraImportCall);
				if (!string.IsNullOrEmpty(importPath))
					HomeForm.HandleLaunch("vcf=" + importPath, null);
			}

			else if (intent.Action != null && intent.Action.Equals(NfcAdapter.ActionNdefDiscovered, StringComparison.Ordinal)){ //NFC
				Android.OS.IParcelable[] rawMessages = intent.GetParcelableArrayExtra(NfcAdapter.ExtraNdefMessages);
				// Only the first NDEF message is read. Each record payload is decoded as UTF-8
				// text.
				NdefMessage message = (NdefMessage)rawMessages[0];
				List<string> records = new List<string>();
				foreach (var record in message.GetRecords()) {
					string result = System.Text.Encoding.UTF8.GetString (record.GetPayload ());
				  	records.Add(result);
				}

				// The expected record order is user mode, URL, then optional user name, password
				// and save flag.
				if (records.Count < 3) {
					Renvaren.UI.FormFactory.ShowToastInfo("NFC: Credentials in wrong format!", null);
					return;
				}

				var loginInfo = new SimpleLoginInfo();

				UserMode mode;
				// A failed parse leaves mode at the enum's default value, and login still
				// continues.
				Enum.TryParse(records[0], out mode);
				loginInfo.UserMode = mode;

				string orgUrl = records[1];
				if (string.IsNullOrEmpty(orgUrl)) {
					Renvaren.UI.FormFactory.ShowToastInfo("NFC: Url missing!", null);
					return;
				}

				loginInfo.Url = orgUrl;

				// Each optional field is set only when the record count exceeds the given
				// threshold. For example, with exactly 4 records the user name comes from
				// records[2], while the password and save flag stay unset.
				if(records.Count > 3){
					loginInfo.UserName = records[2];
				}

				if(records.Count > 4){
					loginInfo.Password = records[3];
				}

				if(records.Count > 5){
					int sp;
					// A failed parse yields 0, so SavePassword is true only when the record reads
					// exactly "1".
					Int32.TryParse(records[4], out sp);
					loginInfo.SavePassword = sp == 1 ? true : false; 
				}


				var homeForm = HomeForm.Instance;
				homeForm.HandleLogin (loginInfo);
			}

			else {
				string gcm;
				// The "gcm" extra marks intents built from push events. Its value selects
				// registration, unregistration, an incoming message or a notification click.
				if (extras != null && !string.IsNullOrEmpty(gcm = extras.GetString("gcm"))) {
					switch (gcm) {
						case "reg":
							var regId = extras.GetString("data");
							Configuration.Instance.Settings.PushId = regId;
							break;

						case "unreg":
							Configuration.Instance.Settings.PushId = null;
							break;

						case "msg":
							var raw = extras.GetString("data");
							// A toast is shown only when the toast delegate is assigned and a
							// message value is present. It reads "title: message" and is cut to
							// 512 characters. The chat refresh runs either way.
							if (raw.Contains("type=chat")) {
								if (Renvaren.UI.FormFactory.ShowToastInfo != null) {
									string msg = ParseNotificationValue("message", raw);
									if (!string.IsNullOrEmpty(msg)) {
										string title = ParseNotificationValue("title", raw);
										if (!string.IsNullOrEmpty(title))
											msg = title + ": " + msg;
										Renvaren.UI.FormFactory.ShowToastInfo(msg.Length > 512 ? msg.Substring(0, 512) : msg, "Home.SocialFeeds.png");
									}
								}
								HomeForm.UpdateChat(false, null);
							} else {
								SecurityManager.OnPushNotification();
							}
							break;

						case "notifclick":
							raw = extras.GetString("data");
							if (raw != null && raw.Contains("type=chat")) {
								string chanelId = null;
								// The channel id is taken only as the exactly 36 characters after
								// "channel=" that are followed by a newline. For
								// "type=chat\nchannel=<36 chars>\n", the key is found at index 10,
								// pos becomes 18, and raw[54] must be '\n'. Otherwise a null
								// channel is passed.
								int pos = raw.IndexOf("channel=", StringComparison.OrdinalIgnoreCase);
								if (pos > 0) {
									pos += 8;
									if (raw.Length > pos + 36 && raw[pos + 36] == '\n')
										chanelId = raw.Substring(pos, 36);
								}
								HomeForm.UpdateChat(true, chanelId);
							}
							break;
					}
				} else {
					// Intents relaunched from the recent-apps list carry their original data.
					// Skipping them keeps a link or file from being handled a second time.
					if ((intent.Flags & ActivityFlags.LaunchedFromHistory) != ActivityFlags.LaunchedFromHistory) {
						if(intent.Data != null)
							HandleUri(intent.Data, intent.Type);
						else if (intent.Action == Android.Content.Intent.ActionSend)// use share file from another app
						{
							var uri = intent.GetParcelableExtra(Android.Content.Intent.ExtraStream) as Android.Net.Uri;
							if(uri!=null)
								HandleUri(uri, intent.Type);
                        }
					}
				}
			}
		}

        // Returns the text from after "key=" up to the next newline. For
        // "type=chat\ntitle=Team\n", "title=" is found at index 10, pos becomes 16, the newline is
        // at 20, and the result is "Team". It returns null when the key is not found after the
        // first character or no newline follows it.
        private string ParseNotificationValue(string key, string notification) {
            key = key + "=";
            int pos = notification.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            if (pos > 0) {
                pos = pos + key.Length;
                int pos2 = notification.IndexOf('\n', pos);
                if (pos2 > 0) {
                    return notification.Substring(pos, pos2 - pos);
                }
            }
            return null;
        }

		private void HandleUri(Android.Net.Uri uri, string mimeType)
		{
			// Any URI with a query string is treated as a launch command and passed to HomeForm.
			if (!string.IsNullOrEmpty(uri.Query)) {
				var query = uri.Query;
				if (!String.IsNullOrEmpty(uri.Host)) {
					if (uri.Host == "open" || uri.Host.EndsWith("renvaren.example", StringComparison.OrdinalIgnoreCase))
						query = "reminder=" + query;
				}
				HomeForm.HandleLaunch(query, null);
			} 
			//Edit Document scheme
			else if (uri.Scheme.Equals("content") || uri.Scheme.Equals("file")) {
				var text = Localization.Get ("PasteNotificationToastText");
				try
				{
					CopyToClipboard (uri, mimeType);
				}
				catch(Exception e)
				{
					text = e.Message; 
				}
				Renvaren.UI.FormFactory.ShowToastInfo (text, null);
			}
		}

		//Edit Document scheme
		private void CopyToClipboard(Android.Net.Uri uri, string mimeType)
		{ 
			// Every copy reuses this base name in the temp directory, so each paste overwrites the
			// previous file of the same extension.
			var clipBoardFileName = "renvarenClipboardFile";
			switch (uri.Scheme) {
				case "file":
					string fileName = uri.LastPathSegment;
					string ext = System.IO.Path.GetExtension (fileName);
					string copyFilePath = System.IO.Path.Combine (System.IO.Path.GetTempPath (), clipBoardFileName + ext);
					string sourcePath;
					// The canonical path resolves ".." segments and symbolic links before the
					// data-directory check. This keeps a crafted path from reaching the app's own
					// files.
					using (var sourceFile = new Java.IO.File (uri.Path))
						sourcePath = sourceFile.CanonicalPath;
					if (IsInApplicationDataDir (sourcePath))
						throw new UnauthorizedAccessException ("Access to the file is denied.");
					System.IO.File.Copy (sourcePath, copyFilePath, true);
					string encodedFileName = Java.Net.URLEncoder.Encode (System.IO.Path.GetFileName (fileName));
					// The clip URI points at the temp copy. The MIME type and the URL-encoded
					// original file name travel as query parameters.
					using (var clipUri = Android.Net.Uri.Parse ("file://" + copyFilePath + "?mimeType=" + mimeType + "&fileName=" + encodedFileName)) {
						var clipboardManager = DocumentService.GetClipboardManager (this);
						if (clipboardManager != null) {
							using (var clip = Android.Content.ClipData.NewUri (this.ContentResolver, "clipBoardImage", clipUri))
								clipboardManager.PrimaryClip = clip;
						}
					}
					break;
				case "content":
					fileName = "file.";
					// If MimeTypeMap has no extension, the MIME subtype is used, or its last
					// dot-separated part. For example, "application/vnd.example.report" gives
					// "report" and the file name "file.report".
					string extension = GetDefaultExtension (mimeType);
					if (string.IsNullOrEmpty (extension)) {
						var values = mimeType.Split (new char[]{ '/' }, 2);
						extension = values [1];
						if (values [1].Contains ('.')) {
							var mimetypes = values [1].Split (new char[]{ '.' });
							extension = mimetypes [mimetypes.Length - 1];
						}
					}

					copyFilePath = System.IO.Path.Combine (System.IO.Path.GetTempPath (), clipBoardFileName + "." + extension);
					using (System.IO.Stream input = this.ContentResolver.OpenInputStream (uri))
					using (System.IO.Stream output = System.IO.File.Create (copyFilePath)) {
						input.CopyTo (output);
						using (Android.Net.Uri clipUri = Android.Net.Uri.Parse ("file://" + copyFilePath + "?mimeType=" + mimeType + "&fileName=" + fileName + extension)) {
							var clipboardManager = DocumentService.GetClipboardManager (this);
							if (clipboardManager != null) {
								using(var clip = Android.Content.ClipData.NewUri (this.ContentResolver, "clipBoardImage", clipUri))
								clipboardManager.PrimaryClip = clip;
							}
						}
					}
					break;
			}
		}

		protected override void OnActivityResult(int requestCode, Android.App.Result resultCode, Android.Content.Intent data)
		{
			// Results for this request code go to the business card scanner helper. A non-empty
			// launch string it returns is handled like a link query.
			if (requestCode == 4097) {
				var mcrmUri = Renvaren.UI.MonoDroid.BusinessCardScanner.HandleResponceUrl(resultCode, data);
				if (!string.IsNullOrEmpty(mcrmUri)) {
					HomeForm.HandleLaunch(mcrmUri, null);
				}
			} else
				base.OnActivityResult(requestCode, resultCode, data);
		}

		// A slash is appended to both paths, so the data directory itself and its children match,
		// but a sibling such as ".../app2" does not match ".../app".
		private bool IsInApplicationDataDir(string canonicalPath)
		{
			string dataDir;
			using (var dir = new Java.IO.File (this.ApplicationInfo.DataDir))
				dataDir = dir.CanonicalPath.TrimEnd ('/') + "/";
			return (canonicalPath.TrimEnd ('/') + "/").StartsWith (dataDir, StringComparison.Ordinal);
		}

		//Edit Document scheme
		private string GetDefaultExtension (string mimeType)
		{
			var mme = Android.Webkit.MimeTypeMap.Singleton;
			// Returns null for an unknown type, which makes the caller fall back to the subtype.
			string result = mme.GetExtensionFromMimeType (mimeType);
			return result;
		}

		// Reads the "_display_name" column of the provider's first row. It returns "content" when
		// there is no row, no such column, or an empty name.
		private string GetContentFileName(Android.Net.Uri uri)
		{
			string result = null;
			using (ICursor cursor = this.ContentResolver.Query(uri, null, null, null, null)) {
				if (cursor != null && cursor.Count != 0) {
					int nameIndex = cursor.GetColumnIndex("_display_name");
					cursor.MoveToFirst ();
					if (nameIndex != -1) {
						result = cursor.GetString (nameIndex);
					}
				}

				return string.IsNullOrEmpty(result) ? "content" : result;
			}
		}

		protected override void OnResume()
		{
			base.OnResume();
			Program.ApplicationActivated(true);
			
			// Notifications that arrived while the activity was paused are processed on each
			// resume.
			HandleRemoteNotifications();

			HomeForm.ExternalCommunicationCompleted();
		}

		protected override void OnPause()
		{
			base.OnPause();

			Program.ApplicationActivated(false);
		}

		protected override void OnDestroy()
		{			
			// Program is shut down and exited before the base activity is destroyed.
			Program.ApplicationShutdown();
			Program.ApplicationExit();

			base.OnDestroy();
		}

		public override bool DispatchKeyEvent(Android.Views.KeyEvent e)
		{
			// Each key press counts as user activity for the security idle timeout. The event is
			// then dispatched as usual.
			SecurityManager.ResetIdleTimer();
			return base.DispatchKeyEvent(e);
		}

		public override bool DispatchTouchEvent(Android.Views.MotionEvent ev)
		{
			// Each touch likewise resets the idle timer before normal dispatch.
			SecurityManager.ResetIdleTimer();
			return base.DispatchTouchEvent(ev);
		}
	}
}
