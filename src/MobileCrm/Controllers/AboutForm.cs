/*
 * Builds and shows the About screen, a single-row list bound to product information that can be
 * overridden from an external UI config file. When the local tutorial page is available, a second
 * row opens that tutorial and closes the About form. The form's primary command gathers the app's
 * log files and other diagnostic text into one report and sends it by the platform's mail composer
 * or an in-app email form. A secondary command is attached when diagnostic scripts are enabled in
 * settings.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Renvaren.Common;
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.Data.Logging.Usage;
using MobileCrm.UI;
using MobileCrm.UI.Controllers;

namespace MobileCrm.Controllers
{
	public class AboutForm : ListController
	{
		/// <summary>
		/// Properties marked with JsonProperty are serialized; SupportEmailSignature and
		/// AppIdentifier are not, so they are only used in-process.
		/// </summary>
		public class AboutInfo
		{
			[JsonProperty]
			public string Manufacturer { get; set; }
			[JsonProperty]
			public string ProductTitle { get; set; }
			[JsonProperty]
			public string ProductTitleAndVersion { get; set; }
			[JsonProperty]
			public string ProductSubTitle { get; set; }
			[JsonProperty]
			public string PoweredBy { get; set; }
			[JsonProperty]
			public string Icon { get; set; }
			[JsonProperty]
			public string Website { get; set; }
			[JsonProperty]
			public string SupportEmail { get; set; }
			public string SupportEmailSignature { get; set; }
			public string AppIdentifier { get { return Platform.Instance.AppIdentifier; } }
		}

		public static IForm Show()
		{
			UsageLogger.LogUiNavigation("About");
			IForm result = FormFactory.Create();
			result.Caption = Localization.Get("About") + "  " + Configuration.Instance.ApplicationVersion + " Preview";
		
			IForm form = result;
			// The command only wraps SendLog, so pressing it builds and sends the full log report
			// from this form.
			form.PrimaryCommand = MobileCrm.UI.Command.Create(form, "SendLog", (IForm x) => { SendLog(x); });
			// The return value is ignored because GetDiagnosticsCommand assigns the form's
			// SecondaryCommand itself.
			GetDiagnosticsCommand(form);
			IFilterListView listView = result.AddFilterListView();
			listView.IsFilterVisible = false;

			AboutForm controller = new AboutForm();
			controller.SetupView(false, listView);
			// Setting IsLoaded after SetupView lets LoadDataSource feed the view the AboutInfo
			// row.
			controller.IsLoaded = true;
		
			result.EndCreate();
			// The handler disposes the form once it closes, so the caller must not reuse the
			// returned form after closing.
			result.FormClosed += Form_FormClosed;
			result.ShowModal();
            return result;
		}

		protected override object LoadDataSource(IFilterListView view)
		{
			AboutInfo about = LoadAboutInfo();
			// With a template selector, set up only when the tutorial row exists, a second
			// placeholder object is added; OnRowClick treats index 1 as that tutorial row.
			object dataSource = new object[] { about };
			if (view.TemplateSelector != null)
				dataSource = new object[] {about, new object()};
			return dataSource;
		}

		protected override void SetupTemplates(IFilterListView listView)
		{
			// The tutorial row is added only when the onboarding URL is not a content URL, the
			// same check ShowTutorial uses before opening the page.
			if (!WebController.IsContentUrl(WebController.MakeLocalOrContentUrl("/onboarding/index.html")))
			{
				string about_tutorial = "T;;320;48;320;48\r\n" + "S;{0};1;primary_center;0;0;320;48;13\r\n";
				var styles = ControllerFactory.Instance.ListStyles;
				// The style is registered once in the shared ListStyles dictionary, so later About
				// forms reuse it instead of adding a duplicate key.
				if (!styles.ContainsKey("primary_center"))
				{
					var listStyle = new ListCellStyle();
					listStyle.ForeColor = (int)Platform.Instance.AppStyle.ListForeground;
					listStyle.FontSize = ControllerFactory.CalculatePlatformFontSize(13);
					listStyle.Name = "primary_center";
					listStyle.VerticalAlignment = ContentAlignment.MiddleCenter;
					listStyle.HorizontalAlignment = ContentAlignment.MiddleCenter;
					styles.Add(listStyle.Name, listStyle);
				}
				// The template text gets the localized "Tutorial" label through its {0}
				// placeholder and uses the primary_center style ensured above.
				using (StringReader reader = new StringReader(string.Format(about_tutorial, Localization.Get("Tutorial"))))
					ListTemplateManager.Deserialize(RowTemplates, reader, false);
				listView.TemplateSelector = TemplateSelectorCallback;
				listView.RowClick += OnRowClick;
			}
			
			base.SetupTemplates(listView);
		}

		protected override void OnRowClick(object sender, EventArgs args)
		{
			if (ListView.SelectedIndex == 1)
			{
				// skipIntro is true here, and the About form is closed right after the tutorial
				// opens.
				ShowTutorial(ListView.Form, null, true);
				ListView.Form.Close();
			}
			
			base.OnRowClick(sender, args);
		}

		public static void ShowTutorial(IForm parent, Action onTutorialClosed, bool skipIntro = false)
		{
			string tutorialUrl = WebController.MakeLocalOrContentUrl("/onboarding/index.html");
			// When the URL is a content URL nothing is shown, but the callback still runs so
			// callers can continue their flow.
			if (WebController.IsContentUrl(tutorialUrl)) 
			{
				onTutorialClosed?.Invoke();
				return;
			}

			 var iframeController = new IFrameForm("Tutorial", tutorialUrl, FormPlacementPolicy.Maximized, false)
			 {
				 Options = new System.Collections.Generic.Dictionary<string, object>
				 {
					 ["skipIntro"] = skipIntro
				 }
			 };
			 iframeController.DisposeOnClose = true;
			 var tutorialForm = iframeController.Form;
			 tutorialForm.PlacementPolicy = FormPlacementPolicy.MaximizedWithParentVisible;
			 tutorialForm.ShowTitle = false;
			 tutorialForm.IsMaximized = true;
			 // The form is un-maximized while it closes; the closed callback runs only after
			 // FormClosed.
			 tutorialForm.FormClosing += delegate { tutorialForm.IsMaximized = false; };
			 if (onTutorialClosed != null)
			 {
				 tutorialForm.FormClosed += delegate(object o, EventArgs s) { onTutorialClosed(); };
			 }
			 iframeController.Show();
			 tutorialForm.IsCloseVisible = true;
		}

		/// <summary>
		/// AboutInfo rows get template 0, or 1 when selected; any other row, here the tutorial
		/// placeholder, gets 2, or 3 when selected.
		/// </summary>
		static int TemplateSelectorCallback(object sender, object data, bool selected, System.Collections.Generic.IList<ListViewCell> cellStyles)
		{
			if (data is AboutInfo)
				return selected ? 1 : 0;
		
			if (!selected)
				return 2;

			return 3;
		}

		[JSBridgeInvoke(LicenseProduct.Mocobridge)]
		public static AboutInfo LoadAboutInfo()
		{
			// These defaults are returned unchanged when no external configuration or UI config
			// file exists.
			AboutInfo about = new AboutInfo()
			{
				Manufacturer = "Fabrikam",
				ProductTitle = "MobileCRM",
				ProductSubTitle = "",
				PoweredBy = "Powered by Fabrikam",
				Icon = "Logo.Logo.png",
				Website = "www.fabrikam.example",
				SupportEmail = String.Empty
			};
			try
			{
				Type type = typeof(AboutInfo);
				if (!string.IsNullOrEmpty(Configuration.Instance.ExternalConfiguration))
				{
					if (Configuration.Instance.UIConfigExists(type))
					{
						using (StreamReader reader = Configuration.Instance.OpenUIConfig(type))
						{
							string line;
							while ((line = reader.ReadLine()) != null)
							{
								// Each line is split at its first '=', so "Website=a=b" sets
								// Website to "a=b"; lines without '=' and names that match no
								// property are skipped.
								int separatorPos = line.IndexOf('=');
								if (separatorPos >= 0)
								{
									string property = line.Substring(0, separatorPos);
									// A literal backslash-n in the file becomes a real line break,
									// and {ProjectVersion} is replaced with the configured project
									// version.
									string value = line.Substring(separatorPos + 1).Replace("\\n", "\n").Replace("{ProjectVersion}", Configuration.Instance.ProjectVersion);
									PropertyInfo p = typeof(AboutInfo).GetProperty(property);
									if (p != null)
										p.SetValue(about, value, null);
								}
							}
						}
					}
				}
				// Show the preview version of the app
				about.ProductTitleAndVersion = about.ProductTitle + " " + Configuration.Instance.ApplicationVersion + " Preview";
			}
			catch (Exception ex)
			{
				// Any failure is reported without rethrowing, and the values set so far are
				// returned; ProductTitleAndVersion stays unset if the failure happened before it.
				Program.OnUnhandledException(ex, false);
			}

			return about;
		}

		static void Form_FormClosed(object sender, EventArgs e)
		{
			((IForm)sender).Dispose();
		}

		/// <summary>
		/// Failures are written into the report as an Exception element, so one unreadable log does
		/// not stop the rest from being collected.
		/// </summary>
		static void ReadFile(StringBuilder sb, string file, string header = null)
		{
			try
			{
				Auditing.ReadTextFile(sb, file, header);
			}
			catch (Exception ex)
			{
				sb.Append("<Exception>").Append("Can't read ").Append(file).Append(": ").Append(ex.ExceptionToString()).AppendLine("</Exception>");
			}
		}

		public static void GenerateMailHeader(AboutInfo aboutInfo, StringBuilder sb)
		{
			Configuration config = Configuration.Instance;
			sb.Append(aboutInfo.ProductTitle);
			// The subtitle is appended after a space only when it is non-empty, so the default
			// empty subtitle leaves only the title on the line.
			if (!string.IsNullOrEmpty(aboutInfo.ProductSubTitle))
				sb.Append(' ').Append(aboutInfo.ProductSubTitle);
			sb.AppendLine();
			sb.Append("Powered by Fabrikam Mobile CRM v").AppendLine(config.ApplicationVersion + " Preview");
			sb.AppendLine("AppStore Version");
			sb.AppendLine("AppID: " + config.Settings.ActiveAppID);
			sb.AppendLine("Platform: Desktop");
			sb.Append("Device ID: ").AppendLine(config.Settings.DeviceIdentifier);
			// Device name, model and OS lines appear only when the platform provides an
			// IDeviceInfo service.
			IDeviceInfo info = Platform.GetService<IDeviceInfo>();
			if (info != null)
			{
				sb.Append("Device Name: ").AppendLine(info.Name);
				sb.Append("Device Model: ").AppendLine(info.Model);
				sb.Append("OS Version: ").AppendLine(info.OSVersion);
			}
			if (Configuration.GetMDMStatus != null)
				sb.AppendLine(Configuration.GetMDMStatus());
			sb.AppendLine();
		}

		public static ICommand GetDiagnosticsCommand(IForm form)
		{
			// With diagnostic scripts disabled, a no-op "DiagnosticOff" command still fills the
			// secondary slot.
			if (!Configuration.Instance.Settings.EnableDiagnosticScripts)
				return form.SecondaryCommand = MobileCrm.UI.Command.Create(form, "DiagnosticOff", f => {});

			bool enableDiagnostics = false;
			if (Configuration.Instance.Settings.EnableDiagnosticScriptsImport)
				enableDiagnostics = true;
			else
			{
				string importPath = RenvarenDiagnosticiFrame.DirectoryPath;
				// Without import enabled, the command appears only when the diagnostic directory
				// exists and holds at least one entry.
				if (Directory.Exists(importPath) && RenvarenDiagnosticiFrame.GetDataSource(importPath).Count > 0)
					enableDiagnostics = true;
			}

			if (enableDiagnostics)
				return form.SecondaryCommand = MobileCrm.UI.Command.Create(form, "Diagnostic", f => new RenvarenDiagnosticiFrame(WebController.MakeLocalOrContentUrl($"/Diagnostics/index.html")).ShowModal());
			// In this case SecondaryCommand is left unchanged.
			return null;
		}
		
		public static void SendLog(IForm form, bool forceWebService = false, string subject = null)
		{
            try
            {
                // If recording is in progress, rollout current file and upload it with logs
	            System.Threading.Tasks.Task.Run(() =>
		            MobileCrm.Logging.AppLogging.UploadLogs(null, true));
				
				// Both uploads run in the background without being awaited, so the report is built
				// and sent while they may still be running.
				System.Threading.Tasks.Task.Run(() =>
					MobileCrm.Metrics.AppMetrics.UploadMetrics());
                AboutInfo about = LoadAboutInfo();
                StringBuilder sb = new StringBuilder();
                GenerateMailHeader(about, sb);
                Auditing.AppendProjectInfo(sb);
                ReadFile(sb, "syncLog.txt");
                ReadFile(sb, "integrationLog.txt");
                ReadFile(sb, Path.Combine("logs", "mdm.log"));
                ReadFile(sb, "onlineLog.txt");
                BaseRecordUploader.ReadLogContent(sb);
                ReadFile(sb, "rulesLog.txt");
                ReadFile(sb, "secmanLog.txt");
                ReadFile(sb, "RefCleaner.log");
                ReadFile(sb, "OfflineMapsDownload.log");
                WebController.ReadJSBridgeLog(sb);
                ReadFile(sb, "Perf.log");
                // The questionnaire log is included only when this feature flag is on; the flag
                // defaults to off.
                if (Renvaren.Common.Features.FeatureFlags.Instance.IsEnabled("mcrm_inspections_enable_questionnaires_log", false))
                {
                    ReadFile(sb, "questionnaireLog.txt");
                }
                sb.AppendLine("=============================");
                sb.AppendLine("Log file: CRASH LOG");
                Program.ReadCrashFile(sb);
                SendEmail(sb.ToString(), subject, forceWebService, about);
            }
			catch (Exception ex)
			{
                // Errors that escape the per-file handling are shown to the user on the form
                // instead of being thrown.
                form.SayText("Failed to send logs: " + ex.ExceptionToString());
            }
		}

		public static void SendEmail(string body, string subject = null, bool forceWebService = false, AboutInfo about = null)
		{
			if (about == null)
				about = LoadAboutInfo();
			LoginInfo config = Configuration.Instance.Settings;
			// The recipient is the configured support address after forbidden addresses are
			// filtered out; with the defaults it starts empty.
			string to = RenvarenEmailForm.RemoveForbiddenSupportEmailAddresses(about.SupportEmail);

			// The platform mail composer is used unless the settings or the caller ask for sending
			// through the web service.
			if (!config.SendLogsViaWebservice && !forceWebService)
			{
				Platform.Execute(PlatformAction.ComposeEmail, to, body, subject);
				return;
			}

			string from = config.SystemUserEmail;
			// The sender falls back to the login name when the system user has no email address.
			if (string.IsNullOrEmpty(from))
				from = config.UserLogin;
			new RenvarenEmailForm(from, to, about.SupportEmailSignature, subject ?? "ErrorLog", body).ShowModal();
		}

		static void ShowPrivacyPolicy(IForm ignored)
		{
			Platform.Execute(PlatformAction.LaunchWebBrowser, "http://www.fabrikam.example/mobilecrm/MobileCrmPrivacyPolicy.html");
		}
	}
}
