using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.Data.Synchronization;
using MobileCrm.Data.Logging.Usage;
using MobileCrm.UI;
using Renvaren.Data;

namespace MobileCrm.Controllers
{
	/// <summary>
	/// The main window: lists ControllerRegister.HomeFormItems and opens each item's list or form;
	/// it also runs the foreground synchronization.
	/// </summary>
	public class HomeForm : ListController
	{
		/// <summary>
		/// One row of the home list. Names starting with '@' are built-in forms, others entity lists.
		/// </summary>
		public class HomeItem
		{
			public string Name { get; set; }
			public string Title { get; set; }
			public string Icon { get; set; }
		}

		const string RowTemplate =
			"T;;320;58;320;48\r\n" +
			"I;Icon;0;ImageCellStyle;20;11;36;36;5\r\n" +
			"S;Title;0;primary;80;3;220;50;13\r\n";

		public static HomeForm Instance { get; private set; }

		public IForm m_form;
		public IForm Form { get { return m_form; } }

		private volatile bool m_syncActive;
		private FormController m_opened;

		/// <summary>
		/// Set when a report was requested: the finished sync then tells open forms that reports
		/// changed.
		/// </summary>
		public bool RefreshReports { get; set; }

		public HomeForm()
		{
			Instance = this;
			RowTemplates = ListTemplateManager.Deserialize(RowTemplate);
		}

		/// <summary>
		/// Shows the home window and blocks until it is closed. On startup the application login
		/// decides whether the password must be asked first.
		/// </summary>
		public void Run(bool startup)
		{
			m_form = FormFactory.Create();
			m_form.Caption = Localization.GetTextOrDefault("ApplicationTitle", "Mobile CRM");
			IFilterListView listView = m_form.AddFilterListView(null, null);
			listView.IsFilterVisible = false;
			SetupView(true, listView);
			SetupSyncCommand();
			IsLoaded = true;
			m_form.EndCreate();
			m_form.Show();
			DynamicEntity.Modified += OnEntityModified;

			// Asked once the event loop runs: a login form shown before it would stay behind the home window.
			if (startup)
				m_form.InvokeOnUIThread(_ => ApplicationLoginForm.Show(m_form, () => Synchronize(false)), null, 1);

			m_form.RunEventLoop();
			DynamicEntity.Modified -= OnEntityModified;
			Instance = null;
		}

		protected override void SetupTemplates(IFilterListView listView)
		{
			ListTemplateManager.SetupHomeList(listView, RowTemplates);
			base.SetupTemplates(listView);
		}

		protected override object LoadDataSource(IFilterListView view)
		{
			var items = new List<HomeItem>();
			foreach (string name in ControllerRegister.HomeFormItems)
			{
				string title;
				if (name[0] == '@')
				{
					string kind = GetKind(name);
					if (kind == "activity" && Metadata.IsEntityEnabled("activity"))
						title = Localization.GetPlural("activity");
					else if (kind == "Dashboard" && AppSettings.Instance.EnableDashboard)
						title = Localization.Get(kind);
					else if (kind == "About" || kind == "Map" || kind == "Tourplan" || kind == "Setup")
						title = Localization.Get(kind);
					else
						continue;
				}
				else if (Metadata.IsEntityEnabled(name))
					title = Localization.GetTextOrDefault("HomeTitle." + name, Localization.GetPlural(name));
				else
					continue;

				string icon = "Home." + (name[0] == '@' ? GetKind(name) : name) + ".png";
				if (!Platform.ImageExists(icon))
					icon = "Home.Entity.png";
				items.Add(new HomeItem { Name = name, Title = title, Icon = icon });
			}
			return items;
		}

		/// <summary>
		/// "@Map:Sales" gives "Map"; the part after ':' names the form's configuration.
		/// </summary>
		private static string GetKind(string name)
		{
			int colon = name.IndexOf(':');
			return colon < 0 ? name.Substring(1) : name.Substring(1, colon - 1);
		}

		private static string GetConfig(string name)
		{
			int colon = name.IndexOf(':');
			return colon < 0 ? null : name.Substring(colon + 1);
		}

		protected override void OnRowClick(object sender, EventArgs args)
		{
			var items = ListView.DataSource as List<HomeItem>;
			int index = ListView.SelectedIndex;
			if (items == null || index < 0 || index >= items.Count)
				return;
			HomeItem item = items[index];
			string name = item.Name;
			if (name[0] != '@')
			{
				Open(new EntityListForm(name, name, null));
				return;
			}

			switch (GetKind(name))
			{
				case "activity":
					Open(new EntityListForm("activity", "activity", null));
					break;
				case "Dashboard":
					Open(new DashboardForm());
					break;
				case "About":
					AboutForm.Show();
					break;
				case "Map":
					Open(new MapForm(item.Title, GetConfig(name)));
					break;
				case "Tourplan":
					Open(new RoutePlannerForm(item.Title, GetConfig(name)));
					break;
				case "Setup":
					ShowLogin(OnSetupLoginClosed);
					break;
			}
		}

		/// <summary>
		/// The form opened from the home list takes the place of the one opened before.
		/// </summary>
		void Open(FormController form)
		{
			m_opened?.Form?.Close();
			m_opened = form;
			form.Form.FormClosed += (s, e) => { if (m_opened == form) m_opened = null; };
			form.Show();
		}

		/// <summary>
		/// A saved or deleted record: the open forms and the form opened from the home list are told.
		/// </summary>
		void OnEntityModified(object sender, EntityModifiedEventArgs args)
		{
			var e = new ApplicationEvent { Kind = ApplicationEventKind.EntityModified, Arguments = args };
			FormManager.Instance.OnApplicationEvent(e);
			m_opened?.OnApplicationEvent(e);
		}

		/// <summary>
		/// Opens the account login form; continueWith gets true when the login succeeded.
		/// </summary>
		public void ShowLogin(Action<bool> continueWith)
		{
			var login = new LoginForm(m_form, Configuration.Instance.Settings, result =>
			{
				if (continueWith != null)
					continueWith(result != null);
			});
			login.ShowModal(m_form);
		}

		/// <summary>
		/// The home window's sync command: a synchronization the user starts.
		/// </summary>
		private void SetupSyncCommand()
		{
			m_form.PrimaryCommand = MobileCrm.UI.Command.Create(this, "Sync", f => f.Synchronize());
		}

		/// <summary>
		/// After a successful sign-in from Setup the home list is reloaded and the new connection synchronized.
		/// </summary>
		private void OnSetupLoginClosed(bool ok)
		{
			if (!ok)
				return;
			OnAppLoginComplete();
			Synchronize();
		}

		public void OnAppLoginComplete()
		{
			ReloadHome(true);
		}

		/// <summary>
		/// Reloads the home list; with reinitialize the metadata and controller register are read
		/// again first (after a login or a customization change).
		/// </summary>
		public void ReloadHome(bool reinitialize)
		{
			if (reinitialize)
			{
				Metadata.ClearCache();
				ControllerRegister.Initialize();
				ReminderScheduler.RefreshAndScheduleReminders();
			}
			ClearList();
			LoadList(true);
		}

		public void ClearList()
		{
			if (ListView != null)
				Clear();
		}

		public void LoadList(bool reload)
		{
			if (ListView != null && (reload || !IsLoaded))
				Reload();
		}

		public bool TryCloseForms(bool force)
		{
			return FormManager.Instance.CloseAll(force);
		}

		/// <summary>
		/// Exchange folder data changed (for example an e-mail's read state): the home list is
		/// refreshed.
		/// </summary>
		public void UpdateExchangeData(Guid? folderId)
		{
			LoadList(true);
		}

		public bool IsSyncActive(bool includeBackground)
		{
			return m_syncActive;
		}

		public bool Synchronize()
		{
			return Synchronize(false, null);
		}

		/// <summary>
		/// Starts a synchronization on a worker thread and returns true; returns false when one is
		/// already running or no server is set up. continueWith runs on the UI thread afterwards.
		/// </summary>
		public bool Synchronize(bool background, Action continueWith = null)
		{
			if (m_syncActive || string.IsNullOrEmpty(Configuration.Instance.Settings.Url))
				return false;

			m_syncActive = true;
			IProgress progress = m_form.ShowProgress(Localization.Get("Synchronize"), background);
			new Thread(() =>
			{
				string message = null;
				SyncResult result = SyncResult.Normal;
				try
				{
					AppDatabase.EnsureOpen();
					using (IDatabase db = AppDatabase.OpenConnection())
					{
						message = SyncEngine.Execute(db, Configuration.Instance, out result, (labels, percent) =>
						{
							if (labels != null)
								m_form.InvokeOnUIThread(_ => progress.Progress(labels, percent), null);
							return progress.Abort;
						}, null, true, !background);
					}
				}
				catch (Exception ex)
				{
					Program.OnUnhandledException(ex, false);
					message = ex.Message;
				}

				m_form.InvokeOnUIThread(_ =>
				{
					m_syncActive = false;
					progress.Dispose();
					if (!string.IsNullOrEmpty(message))
						m_form.SayText(message);
					if ((result & SyncResult.CustomizationDownloaded) != 0)
						KeepCustomization(Configuration.Instance);
					ReloadHome(true);
					FormManager.Instance.OnApplicationEvent(new ApplicationEvent { Kind = ApplicationEventKind.BackgroundSyncCompleted });
					if (RefreshReports)
					{
						RefreshReports = false;
						FormManager.Instance.OnApplicationEvent(new ApplicationEvent { Kind = ApplicationEventKind.EntityModified, Arguments = "report" });
					}
					if (continueWith != null)
						continueWith();
				}, null);
			}).Start();
			return true;
		}

		/// <summary>
		/// A customization the sync downloaded is kept in the settings, which the next start reads, and its images
		/// are applied; ReloadHome then reads its metadata and controller register.
		/// </summary>
		public static void KeepCustomization(Configuration config)
		{
			AppSettings settings = AppSettings.Instance;
			settings.CustomizationDirectory = config.CustomizationDirectory;
			settings.ProjectVersion = config.ProjectVersion;
			settings.CustomizationLevel = config.CustomizationLevel;
			AppSettings.SaveInstance();
			Program.SetCustomImageDirectory();
		}

		/// <summary>
		/// Communication.Started: a call, e-mail or other external communication was started.
		/// </summary>
		public static void ExternalCommunicationStarted(IReference entity, PlatformAction action, string address)
		{
			UsageLogger.LogFeature("Communication." + action, entity != null ? entity.EntityName : null);
		}

		/// <summary>
		/// The application came back to the foreground: the home list is refreshed.
		/// </summary>
		public void Activated()
		{
			LoadList(true);
		}
	}
}
