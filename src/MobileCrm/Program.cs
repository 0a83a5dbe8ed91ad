/*
 * Starts and shuts down the mobile CRM app and keeps its crash log. Main refuses a second
 * instance, sends unhandled exceptions to OnUnhandledException and calls RunApplication.
 * RunApplication brings up monitoring, configuration, settings, database, language, UI and logging
 * services in a fixed order, runs the home form until it returns, then calls ApplicationShutdown
 * and ApplicationExit. Error entries rotate between two files, with the current one marked by
 * next.log, and ReadCrashFile reads them back oldest first. ApplicationActivated and
 * ApplicationShutdown share _applicationState and _lastDeactivate to report pause, resume and stop
 * events, ignoring pauses shorter than PauseIgnoreTime seconds.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Net;
using System.Security.Authentication;
using System.Linq;
using Renvaren.Data;
using Renvaren.UI;
using MobileCrm.Controllers;
using MobileCrm.Data;
using MobileCrm.Data.Logging;
using MobileCrm.Data.Logging.Usage;
using MobileCrm.Features;
using MobileCrm.Logging.Performance;
using MobileCrm.Logging.Usage;
using MobileCrm.Metrics;
using MobileCrm.UI;
using MobileCrm.UI.Logging.Usage;
using Renvaren.Common.Features;
using Renvaren.UI.WindowsMobile;
using Platform = Renvaren.UI.Platform;
using FormFactory = Renvaren.UI.WindowsMobile.FormFactory;

namespace MobileCrm
{
	static class Program
	{
		/// <summary>
		/// Folder names passed to GetCustomImageFolder in SetCustomImageDirectory;
		/// ImageResourcePath is also the image path given to FormFactory.Intialize.
		/// </summary>
		const string LegacyImagePath = "Images.Windows";
		const string ImageResourcePath = "Images.MonoTouch";
		/// <summary>
		/// Writes a message to the crash log as a non-terminating entry. A non-empty strParam fills
		/// the {0} placeholder first, so ("Sync {0} failed", "contacts") logs "Sync contacts
		/// failed". An empty format logs nothing. The entry is a string, so it is not sent to
		/// SentryMonitor.
		/// </summary>
		public static void ServiceLogger(string strFormat, string strParam = null)
		{
			if (string.IsNullOrEmpty(strFormat)) return;
			if (!string.IsNullOrEmpty(strParam))
			{
				strFormat = string.Format(strFormat, strParam);
			}
			OnUnhandledException(strFormat, false);
		}
		/// <summary>
		/// Serializes crash-log writes so the size check, the rotation and the append from
		/// different threads don't interleave.
		/// </summary>
		static readonly object LogUnhandledExceptionLock = new object();

		public static void OnUnhandledException(object ex, bool isTerminating = false)
		{
			// Only non-terminating Exception objects go to SentryMonitor; strings and terminating
			// crashes are only written to the file.
			if (!isTerminating)
			{
				if (ex is Exception exception)
					SentryMonitor.LogException(exception);
			}

			lock (LogUnhandledExceptionLock)
			{
				Configuration config = Configuration.Instance;

				// next.log marks crash1.log as the current file; without it, crash.log is current.
				bool first = config.FileExists("next.log");
				string name = first ? "crash1.log" : "crash.log";
				bool append = true;
				string version = "?";
				// Reading the version can throw; it then stays "?" so the entry is still written.
				try { version = config.ApplicationVersion; }
				catch { }
				if (config.FileExists(name))
				{
					bool big;
					using (Stream s = config.OpenFile(name, FileMode.Open))
					{
						big = s.Length >= 50000;
					}
					// Once the current file reaches 50000 bytes, writing moves to the other file
					// and overwrites it, and next.log is created or deleted to match. Example:
					// crash.log is current and 50000 bytes long, so the entry truncates crash1.log
					// and next.log is created.
					if (big)
					{
						first = !first;
						name = first ? "crash1.log" : "crash.log";
						append = false;
						if (first)
							using (config.OpenFile("next.log", FileMode.Create)) { }
						else
							config.DeleteFile("next.log");
					}
				}

				using (StreamWriter writer = config.OpenStorageWriter(name, append))
				{
					writer.WriteLine("Application {0} {1} {2}", 
						version,
						isTerminating ? "CRASH" : "ERROR",
						DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fffzzz", CultureInfo.InvariantCulture));
					writer.WriteLine("Mem:" + GC.GetTotalMemory(false));
					var exception = ex as Exception;
					// Exception text drops the "MobileCrm.Controllers." namespace prefix to
					// shorten stack traces; other objects use ToString.
					var exceptionText = exception != null
						? exception.ExceptionToString().Replace(nameof(MobileCrm) + ".Controllers.", "")
						: ex.ToString();
					writer.WriteLine(exceptionText);
					writer.WriteLine(@"------------------------------------------");
				}
				// Temp files are removed only for a terminating crash, since the process is about
				// to end.
				if (isTerminating)
					Configuration.CleanupTempFiles();
			}
		}

		private static void LogNonFatalException(Exception ex)
		{
			OnUnhandledException(ex, false);
		}

		/// <summary>
		/// Appends both crash files to sb, older file first. With next.log present, first is 1: i=0
		/// picks names[1] (crash.log), then i=1 picks names[0] (crash1.log), the current one. A
		/// read failure is appended as an &lt;Exception&gt; block instead of being thrown.
		/// </summary>
		public static void ReadCrashFile(StringBuilder sb)
		{
			try
			{
				Configuration config = Configuration.Instance;
				int first = config.FileExists("next.log") ? 1 : 0;
				string[] names = { "crash1.log", "crash.log" };
				for (int i = 0; i < 2; i++)
				{
					string name = names[(i + first) & 1];
					if (config.FileExists(name))
						using (StreamReader reader = config.OpenStorageReader(name))
						{
							string line;
							while ((line = reader.ReadLine()) != null)
								sb.AppendLine(line);
						}
				}
			}
			catch (Exception ex)
			{
				sb.Append("<Exception>").Append("Can't read crash log: ").Append(ex.ExceptionToString()).AppendLine("</Exception>");
			}
		}

		static void SetDeviceLocale()
		{
		}

		/// <summary>
		/// Sets the UI language from the saved setting, falling back to the device language. If
		/// initializing a specific language fails, it logs the error and retries with a null
		/// LangId. With no language chosen, the failure is rethrown.
		/// </summary>
		static void InitializeLanguage()
		{
			SetDeviceLocale();

			Platform.GetLocalizedString = Localization.Get;
			Configuration config = Configuration.Instance;
			var lang = AppSettings.Instance.Language;
			if (string.IsNullOrEmpty(lang))
				lang = GetDeviceLanguage();
			if (!string.IsNullOrEmpty(lang))
			{
				// Hebrew and Arabic codes switch the platform to right-to-left layout.
				if (lang.StartsWith("he") || lang.StartsWith("ar"))
					Platform.IsRightToLeft = true;
			}
			try
			{
				Localization.LangId = lang;
				Localization.Initialize(config);
			}
			catch (Exception x)
			{
				if (!string.IsNullOrEmpty(lang))
				{
					OnUnhandledException(x, false);
					Localization.LangId = null;
					Localization.Initialize(config);
				}
				else
					throw;
			}
		}

		/// <summary>
		/// Walks the current UI culture up its parents until some supported code starts with the
		/// culture name. Example: for "de-AT" with no match, the parent "de" matches "de-DE" if
		/// that is supported. Returns null when the invariant culture is reached without a match.
		/// </summary>
		public static string GetDeviceLanguage()
		{
			Configuration config = Configuration.Instance;
			string code = null;
			IList<string> codes = Localization.QuerySupportedLanguages(config);
			CultureInfo culture = CultureInfo.CurrentUICulture;
			while (culture != null && !string.IsNullOrEmpty(culture.Name))
			{
				code = codes.FirstOrDefault(n => n.StartsWith(culture.Name));
				if (code != null)
					break;
				culture = culture.Parent;
			}

			return code;
		}

		public static void InitializeCultureInfo()
		{
			Localization.BuiltinLanguages = new[]
			{
				"en-US",
				"de-DE",
				"it-IT",
				"sk-SK",
				"cs-CZ",
				"ja-JP",
				"es-ES",
				"pt-BR",
				"sv-SE",
				"nl-NL",
				"fr-FR",
				"ru-RU",
				"zh-CN",
				"ko-KR",
				"pl-PL",
				"he-IL",
				"ar-SA",
				"da-DK",
				"el-GR",
				"fi-FI",
				"hu-HU",
				"nb-NO",
				"pt-PT",
				"th-TH",
				"tr-TR",
				"zh-TW"
			};
		}

		/// <summary>
		/// Points the platform at the custom image and font folders found by Configuration.
		/// </summary>
		public static void SetCustomImageDirectory()
		{
			IPlatform p = Platform.Instance;
			Configuration c = Configuration.Instance;
			p.CustomImagePath = c.GetCustomImageFolder(ImageResourcePath, LegacyImagePath);
			p.CustomFontPath = c.GetCustomFontFolder();
		}

		/// <summary>
		/// Copies the customization directory, level and project version from settings into
		/// Configuration and checks them. A demo user without a directory gets the legacy
		/// configuration from the embedded LegacyV1.zip resource. Otherwise ControllerRegister,
		/// Controllers\Styles and Database.sqlite must all exist. If any is missing or the check
		/// throws, the error is logged and the customization is reset.
		/// </summary>
		static void InitializeCustomizations()
		{
			AppSettings appSettings = AppSettings.Instance;
			string dir = appSettings.CustomizationDirectory;
			Configuration c = Configuration.Instance;
			c.CustomizationDirectory = dir;
			c.CustomizationLevel = appSettings.CustomizationLevel;
			c.ProjectVersion = appSettings.ProjectVersion;
			if (string.IsNullOrEmpty(dir) && appSettings.IsDemoUser)
			{
				try
				{
					c.InitializeLegacyConfig(() =>
					{
						return typeof(Program).GetAssembly()
							.GetManifestResourceStream(nameof(MobileCrm) + ".LegacyV1.zip");
					});
				}
				catch (Exception ex)
				{
					OnUnhandledException(ex, false);
				}
				return;
			}

			try
			{
				if (c.UIConfigExists(null, "ControllerRegister") &&
					c.UIConfigExists(null, "Controllers\\Styles") &&
					c.DataConfigExists("Database.sqlite"))
				{
					return;
				}

				OnUnhandledException("Error: Invalid customization file", false);
			}
			catch (Exception ex)
			{
				OnUnhandledException(ex, false);
			}

			// Reset customization.
			appSettings.CustomizationDirectory = null;
			appSettings.ProjectVersion = null;
			appSettings.CustomizationLevel = CustomizationLevel.None;
			// Both the settings and the running Configuration are cleared, so neither keeps
			// pointing at the rejected customization.
			c.CustomizationDirectory = null;
			c.ProjectVersion = null;
			c.CustomizationLevel = CustomizationLevel.None;
		}

		/// <summary>
		/// Fills a missing device identifier from the platform, or from InternalDeviceId when the
		/// platform has none. DeviceInfo is re-read from IDeviceInfo when force is set, when it is
		/// empty, or when it doesn't hold exactly one tab.
		/// </summary>
		public static void InitializeDeviceInfo(bool force)
		{
			LoginInfo settings = Configuration.Instance.Settings;
			if (string.IsNullOrEmpty(settings.DeviceIdentifier))
			{
				string id = Platform.Instance.DeviceIdentifier;
				if (string.IsNullOrEmpty(id))
					id = settings.InternalDeviceId.ToString();
				settings.DeviceIdentifier = id;
			}

			if (!force)
			{
				if (string.IsNullOrEmpty(settings.DeviceInfo))
					force = true;
				else
				{
					int pos = settings.DeviceInfo.IndexOf('\t');
					if (pos < 0)
						force = true;
					else if (settings.DeviceInfo.IndexOf('\t', pos + 1) > 0)
						force = true;
				}
			}

			if (force)
			{
				IDeviceInfo info = Platform.GetService<IDeviceInfo>();
				settings.DeviceFriendlyName = info.Name;
				// Tabs inside model or OS version become spaces, so the stored value always has
				// exactly one separator tab.
				settings.DeviceInfo = info.Model.Replace('\t', ' ') + '\t' + info.OSVersion.Replace('\t', ' ');
			}
		}

		/// <summary>
		/// Exits at once when another instance is running; otherwise routes unhandled AppDomain
		/// exceptions to the crash log before starting.
		/// </summary>
		[STAThread]
		public static void Main()
		{
			if (!FormFactory.CheckSingleInstance())
				return;

			AppDomain.CurrentDomain.UnhandledException += (a, e) =>
			{
				OnUnhandledException(e.ExceptionObject, e.IsTerminating);
			};
			RunApplication(null);
		}

		/// <summary>
		/// Last lifecycle state seen by ApplicationActivated and ApplicationShutdown.
		/// </summary>
		private static ApplicationState _applicationState;
		internal static ApplicationState ApplicationState
		{
			get { return _applicationState; }
		}
		/// <summary>
		/// Time the app was last deactivated; cleared once that pause has been resolved as ignored
		/// or reported.
		/// </summary>
		private static DateTime? _lastDeactivate;

		/// <summary>
		/// Sentry is set up first so later startup failures can be reported.
		/// Configuration.Initialize must precede every use of Configuration.Instance below.
		/// Customizations are set up before the database and language, and the database before the
		/// language.
		/// </summary>
		public static void RunApplication(object applicationContext)
		{
			Assembly entryAssembly = typeof(Program).GetAssembly();

			SentryMonitor.SetGetOrganizationId(() => Configuration.Instance?.Settings?.OrganizationId.ToString());
			SentryMonitor.Initialize(Configuration.GetAssemblyVersion(entryAssembly));

			Platform.LogFeature = UsageLogger.LogFeature;
			Platform.LogUiCommand = UsageLogger_LogUiCommand;

			InitializeCultureInfo();
			Configuration.Initialize(entryAssembly, applicationContext, typeof(AppSettings), s =>
			{
				return new IdentityProvider((AppSettings)s);
			}, null);

			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
			FormFactory.SetupDPI();

			string[] args = Environment.GetCommandLineArgs();
			// "-r <folder>" on the command line overrides the storage folder name; an empty value
			// or a missing value after "-r" is ignored.
			int argPos = args.IndexOf(a => a == "-r");
			if (argPos >= 0 && argPos + 1 < args.Length)
			{
				string storageFolder = args[argPos + 1];
				if (!string.IsNullOrEmpty(storageFolder))
					Configuration.StorageFolderName = storageFolder;
			}

			Logger.RegisterLogExceptionDelegate(LogNonFatalException);
			AppSettings.CopyOldSettings();
			FeatureFlags.Initialize(FlagsmithFeatureFlagsProvider.Create(), ex => { OnUnhandledException(ex, false); });
			InitializeCustomizations();
			AppDatabase.Initialize();
			InitializeLanguage();
			ApiCallLogger.Initialize();

			Metadata.ConfigureDisabledEntities = SetupForm.ConfigureDisabledEntities;

			FormFactory.Intialize(entryAssembly, ImageResourcePath, ApplicationActivated);
			Renvaren.UI.WindowsMobile.Platform.Initialize(entryAssembly);
			MobileCrm.Data.Online.OnlineRepository.Initialize();
			ReminderService reminderService = ReminderService.Instance;
			reminderService.StoragePath = Configuration.Instance.GetStoragePath("ReminderService.config");
			reminderService.Launch = ExternalCommandHandler.HandleLaunch;

            MobileCrm.Logging.AppLogging.InitLogging(null);
			AppMetrics.InitMetrics();

			AppSettings settings = AppSettings.Instance;

			Platform.Instance.PhoneApplication = settings.PhoneApplication;
			Platform.Instance.NavigateApplication = settings.NavigationApplication;
			SetCustomImageDirectory();
			InitializeDeviceInfo(false);
			// Usage logging is active only while the normal or slow-connection category mask is
			// non-zero.
			UsageLogger.Initialize(() => new AppGoogleUsageLogger(null),
				() => Configuration.Instance.Settings.UsageLoggerEnabledCategories != 0 ||
				      Configuration.Instance.Settings.UsageLoggerEnabledCategoriesSlowConn != 0);
			Auditing.Instance.Initialize(false);
			DetailViewBuilder.CreateCustomItem = CustomDetailSetup.CreateItem;
			Communication.Started = HomeForm.ExternalCommunicationStarted;
			FormExtensions.Logger = OnUnhandledException;
			Platform.ExceptionLogger = error =>
			{
				OnUnhandledException(error, false);
			};

			ControllerRegister.Initialize();
			ReminderScheduler.RefreshAndScheduleReminders();
			DynamicEntity.Modified += (s, e) => ReminderScheduler.CheckAndSchedule(e);
			settings.VerifyAppSecrets();
            LoginInfo loginInfo = Configuration.Instance.Settings;
            loginInfo.ClientCertificate = ClientCertificate.Load(loginInfo.ClientCertificateThumbprint);
			OnAppStateChanged(ApplicationState.Started, DateTime.Now);
			SecurityManager.Initialize();

            loginInfo.SendUsageLogs();
			
			// Run(true) returns when the home form ends; shutdown and exit then run in that order.
			HomeForm home = new HomeForm();
			home.Run(true);
			ApplicationShutdown();
			ApplicationExit();
		}

		/// <summary>
		/// Adapts the platform's UI command callback to UsageLogger, deriving source and entity
		/// names from the context object, or null when there is none.
		/// </summary>
		private static void UsageLogger_LogUiCommand(string commandName, object contextObject)
		{
			UsageLogger.LogUiCommand(commandName,
				contextObject == null ? null : UsageLoggerHelper.GetSourceName(contextObject),
				contextObject == null ? null : UsageLoggerHelper.GetEntityName(contextObject), null);
		}

		/// <summary>
		/// Full exit: everything ApplicationPrepareForExit does, then API and usage logs are
		/// flushed, the metadata cache is cleared and the event logger is closed.
		/// </summary>
		public static void ApplicationExit()
		{
			ApplicationPrepareForExit();
			ApiCallLogger.Shutdown();
			UsageLogger.DispatchEvents();
			Metadata.ClearCache();
			EventLogger.Close(true);
		}

		/// <summary>
		/// Releases security state, saves settings and shuts down auditing and the database.
		/// </summary>
		public static void ApplicationPrepareForExit()
		{
			SecurityManager.Destroy(false);
			AppSettings.SaveInstance();
			Auditing.Instance.Shutdown();
			AppDatabase.Shutdown();
		}

		public static long BeginBackgroundTask(Action callback)
		{
			return 0xDEADBEEF;
		}

		public static void EndBackgroundTask(long taskId)
		{
		}

		/// <summary>
		/// Reports a lifecycle change to both usage logging and auditing, with the time it
		/// happened.
		/// </summary>
		private static void OnAppStateChanged(ApplicationState state, DateTime eventTime)
		{
			UsageLogger.OnApplicationStateChanged();
			Auditing.Instance.OnApplicationStateChanged(state, eventTime);
		}

		/// <summary>
		/// A pause still pending for more than PauseIgnoreTime seconds is reported with its
		/// original time before the Stopped event.
		/// </summary>
		public static void ApplicationShutdown()
		{
			if (_applicationState == ApplicationState.Paused && _lastDeactivate.HasValue)
			{
				if ((DateTime.Now - _lastDeactivate.Value).TotalSeconds > PauseIgnoreTime)
				{
					OnAppStateChanged(ApplicationState.Paused, _lastDeactivate.Value);
					_lastDeactivate = null;
				}
			}
			_applicationState = ApplicationState.Stopped;
			OnAppStateChanged(ApplicationState.Stopped, DateTime.Now);
			Configuration.CleanupTempFiles();
            MobileCrm.Logging.AppLogging.Shutdown();
			AppMetrics.Shutdown();
		}

		/// <summary>
		/// Pauses shorter than this many seconds are not reported.
		/// </summary>
		private const int PauseIgnoreTime = 5;

		/// <summary>
		/// Deactivation only records Paused and the time. On reactivation after a pause under 5
		/// seconds, the state becomes Resumed and nothing is reported. After a longer pause, Paused
		/// is reported with its start time and then Resumed with the current time. Every activation
		/// re-initializes security and notifies the home form.
		/// </summary>
		public static void ApplicationActivated(bool activated)
		{
			if (activated)
			{
				if (_applicationState == ApplicationState.Paused)
				{
					if (_lastDeactivate.HasValue)
					{
						if ((DateTime.Now - _lastDeactivate.Value).TotalSeconds < PauseIgnoreTime)
						{
							_applicationState = ApplicationState.Resumed;
							_lastDeactivate = null;
							return;
						}
						OnAppStateChanged(ApplicationState.Paused, _lastDeactivate.Value);
						_lastDeactivate = null;
					}

					_applicationState = ApplicationState.Resumed;
					OnAppStateChanged(_applicationState, DateTime.Now);
				}
				SecurityManager.Initialize();
				HomeForm oHomeForm = HomeForm.Instance;
				oHomeForm?.Activated();
			}
			else
			{
				_applicationState = ApplicationState.Paused;
				_lastDeactivate = DateTime.Now;
			}
		}
	}
}
