/*
 * Builds the connection screen, which edits a working copy of the stored login and later applies
 * it, then reports a result code to the caller's callback. Initialize lays out two editors bound
 * to the same SimpleLoginInfo: a simple panel that asks mainly for the URL and offers an optional
 * authentication-mode picker, and a full legacy panel with user mode, credentials and extra links.
 * SwitchToLegacy moves from the simple panel to the legacy one, and m_legacyLogin then steers
 * validation. LoginCommand picks either the OAuth path (TryOAuthLogin, ShowOAuth2Dialog) or the
 * credential path; both normally reach DoLoginCallback, either directly or through the delete-data
 * prompt. DoLoginCallback copies the edits into the original login, saves settings and calls
 * ExecuteLoginAction.
 */
namespace MobileCrm.Controllers
{
	using MobileCrm.Data;
	using MobileCrm.Data.Customization;
	using MobileCrm.Data.Logging.Usage;
	using MobileCrm.Data.WebService;
	using MobileCrm.Data.WebService.Salesforce;
	using MobileCrm.Data.WebService.Xrm;
	using MobileCrm.UI;
	using MobileCrm.UI.Controllers;
	using Renvaren.Common;
	using Renvaren.Common.Features;
	using Renvaren.Data;
	using Renvaren.UI;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Security.Principal;
	using System.Threading.Tasks;
	using System.Text.RegularExpressions;

	internal class LoginForm : FormController
	{
		/// <summary>
		/// True while the user mode is Standard or CRMOnline, the modes whose form shows a user
		/// name. SetupFieldsVisibleForMode updates it, and DetailView_ItemChanged compares against
		/// it to decide whether credential fields must be reset.
		/// </summary>
		private bool m_hasLogin;
		/// <summary>
		/// Credentials saved when the user leaves a user/password mode, so that returning to such a
		/// mode restores what was typed instead of blank fields. It is created lazily.
		/// </summary>
		private SimpleLoginInfo m_copy;
		/// <summary>
		/// Token obtained by the authorization dialog. When set, DoLoginCallback stores it in the
		/// original login's protected settings.
		/// </summary>
		private OAuthToken m_oauthToken;
		/// <summary>
		/// These three are set by LogoutUser, and only for Standard-mode users: the user name, the
		/// URL and the tick count at logout. DoLoginCallback clears the user and URL after a login
		/// is applied.
		/// </summary>
		private static string _loggedOutUser;
		private static string _loggedOutUrl;
		private static long _logoutTime;

		/// <summary>
		/// The caller's login is kept as m_original and only a SimpleLoginInfo copy is edited, so
		/// stored settings stay untouched until DoLoginCallback copies the edits back.
		/// </summary>
		public LoginForm(IForm parent, LoginInfo login, Action<int?> loginAction)
		{
			UsageLogger.LogUiNavigation("Login",
				null,
				null);
			m_parent = parent;
			m_loginAction = loginAction;
			m_original = login;
			m_login = new SimpleLoginInfo(login);


		}

		protected override void Initialize()
		{
			// When this flag is on, showAdvanced starts true and Initialize ends by calling
			// SwitchToLegacy, so the legacy panel is shown first.
			bool showAdvanced = FeatureFlags.Instance.IsEnabled("mcrm_disable_new_login_experience", false);
			// A forced login overwrites the edited copy before any URL checks, so its URL and user
			// mode drive the choices below.
			if (ForcedLogin != null)
				ForcedLogin.CopyTo(m_login);
			// MDM configuration fills the login only when no URL is set yet. An existing URL is
			// kept and checked for OAuth needs instead.
			if (string.IsNullOrEmpty(m_login.Url) && Configuration.MDMConfig != null)
			{
				var cfg = Configuration.MDMConfig;
				m_login.FromAppConfig(cfg);
				if (cfg.ContainsKey("OrganizationUrl") && !string.IsNullOrEmpty(m_login.OrganizationUrl))
				{
					// If MDM supplies a user mode other than OAuth2, the legacy panel opens so
					// that mode's fields are visible. Otherwise, URLs that need OAuth are switched
					// to OAuth2.
					if (cfg.ContainsKey("UserMode") && m_login.UserMode != UserMode.OAuth2)
					{
						showAdvanced = true;
					}
					else if (LoginRequiresOAuth(true))
					{
						//Force use OAuth if the url is Dynamics Online or external (AD FS, ...) and user mode not set in MDM
						m_login.UserMode = UserMode.OAuth2;
					}

				}
			}
			else if (!string.IsNullOrEmpty(m_login.Url))
			{
				// A saved non-OAuth login whose URL does not need OAuth opens on the legacy panel,
				// where its user name and password fields are.
				if (m_login.UserMode != UserMode.OAuth2 && !LoginRequiresOAuth(true))
				{
					showAdvanced = true;
				}
				else if (ForcedLogin != null && m_login.UserMode != UserMode.OAuth2)
				{
					// Forced login with a URL that requires OAuth: switch to the OAuth user mode
					m_login.UserMode = UserMode.OAuth2;

					// For a forced login on an OAuth URL, the stored MSAL mode is adjusted.
					// IsDynamicsOnlineUrl URLs move from Off to SelectWithBroker and keep any
					// other chosen mode; every other OAuth URL gets Off.
					var settings = m_original as AppSettings;
					if (settings != null)
					{
						if (SimpleLoginInfo.IsDynamicsOnlineUrl(m_login.OrganizationUrl))
						{
							if (settings.MSALMode == MSALMode.Off)
								settings.MSALMode = MSALMode.SelectWithBroker;
						}
						else
						{
							settings.MSALMode = MSALMode.Off;
						}
					}
				}
			}


			var appStyle = Platform.Instance.AppStyle;

			//main container splitter, simple form
			m_mainSplitter = (ISplitterView)m_form.CreateView(typeof(ISplitterView), null, null);
			// The main splitter holds the two login panels in its first pane and the button panel
			// as its fixed second pane; SwitchToLegacy collapses that button pane.
			m_mainSplitter.IsVertical = false;
			m_mainSplitter.IsSeparatorVisible = false;
			m_mainSplitter.Mode = SplitterViewMode.SecondFixed;

			//detail splitter, legacy login form inside
			m_detailSplitter = (ISplitterView)m_form.CreateView(typeof(ISplitterView), null, null);
			m_detailSplitter.IsVertical = false;//horizontal splitter
			// The detail splitter's first pane holds the legacy view and its second pane the
			// simple view; the first pane is collapsed later, so the simple view shows first.
			m_mainSplitter.InsertView(true, m_detailSplitter);

			//legacy login detail view
			m_legacyDetailView = (IDetailView)m_form.CreateView(typeof(IDetailView), null, null);
			// Redraw is suspended while items are built, and re-enabled once the view is bound.
			m_legacyDetailView.SetRedraw(false);

			var loginTextStyle = ControllerFactory.Instance.LoginGenericStyle;
			if (loginTextStyle != null)
			{
				// The changes go to a clone rather than to the shared ControllerFactory style.
				loginTextStyle = loginTextStyle.Clone();
				loginTextStyle.LabelAutoWidth = true;
				loginTextStyle.AutoCorrect = false; 
			}

			// One item is created per listed LoginInfo property and named after it. The rest of
			// the class looks items up by these names, so renaming a property here breaks those
			// lookups.
			DetailViewBuilder.Setup(
				m_legacyDetailView,
				loginTextStyle,
				typeof(LoginInfo),
				"UserMode",
				"OrganizationUrl",
				"UserLogin",
				"Password",
				"SavePassword",
				"EnterpriseAuthentication"
			);
			// FixDetailLabels runs first, and the lines after it override the labels of specific
			// items.
			FixDetailLabels(m_legacyDetailView);
			m_legacyDetailView["OrganizationUrl"].Label = Localization.Get("LoginInfo", "Url");

			//only update url after enter
			var b1 = m_legacyDetailView["OrganizationUrl"] as IDetailItemBindingTrigger;
			// The legacy URL is written to m_login only on confirmation, so the OAuth inference in
			// DetailView_ItemChanged runs once per entered URL rather than per keystroke.
			if (b1 != null)
				b1.BindingTrigger = BindingTrigger.BeforeAction;

			//barcode reader
			m_scanner = Platform.GetService<IBarcodeScanner>();
			// When a scanner exists, the URL field gets a scan button. Its press arrives in
			// DetailView_TextButtonClick, which starts ScanCredentials.
			if (m_scanner != null)
			{
				if (m_legacyDetailView["OrganizationUrl"] is IDetailItemTextBox b)
					b.Kind = ItemTextBoxKind.ScanCode;
			}

			m_legacyDetailView["UserLogin"].Label = Localization.Get("LoginInfo", "UserName");
			m_legacyDetailView["UserMode"].Label = Localization.Get("LoginInfo", "UserMode");
			(m_legacyDetailView["Password"] as IDetailItemTextBox).IsPassword = true;
			var loginNoLabelStyle = ControllerFactory.Instance.LoginNoLabelStyle;
			// Link items call back through SimpleLinkItemHandler with an (object, bool) signature,
			// which is why RegisterUser, ScanCredentials and GetLoginFromPasswordManagers take two
			// parameters they ignore.
			IDetailItemLink register = (IDetailItemLink)m_legacyDetailView.AddItem(
				typeof(IDetailItemLink),
				"Register",
				"Register",
				false,
				Localization.Get("RegisterUser"),
				loginNoLabelStyle
			);
			register.IsEnabled = false;
			register.Handler = new SimpleLinkItemHandler { ClickCallback = RegisterUser };
			IDetailItemLink scan = (IDetailItemLink)m_legacyDetailView.AddItem(
				typeof(IDetailItemLink),
				"Scan",
				"Scan",
				false,
				Localization.Get("LoginInfo.Scan"),
				loginNoLabelStyle
			);
			scan.IsEnabled = false;
			scan.Handler = new SimpleLinkItemHandler { ClickCallback = ScanCredentials };

			IDetailItemLink readPasswordManager = (IDetailItemLink)m_legacyDetailView.AddItem(
				typeof(IDetailItemLink),
				"1Password",
				"1Password",
				false,
				Localization.Get("Login.PasswordManager"),
				loginNoLabelStyle
			);
			readPasswordManager.IsEnabled = false;
			readPasswordManager.Handler = new SimpleLinkItemHandler { ClickCallback = GetLoginFromPasswordManagers };

			// TryOAuthLogin reads this item's Value directly and compares it with
			// m_login.Password. The item sits just after Password and is shown only in OAuth2
			// mode.
			var item = m_legacyDetailView.CreateItem<IDetailItemTextBox>();
			item.Name = "VerifyPassword";
			item.Label = Localization.Get("RetypePassword");
			item.IsPassword = true;
			item.IsVisible = false;
			item.Value = m_login.Password;
			m_legacyDetailView.InsertItem(m_legacyDetailView.IndexOf("Password") + 1, item, loginTextStyle);
			m_legacyDetailView.SetupGroups(
				MobileCrm.UI.ControllerFactory.Instance.LoginGenericStyle,
				1, 2, 2, 1, 1
			);

			var appLabelStyle = loginTextStyle.Clone();
			appLabelStyle.LabelAutoHeight = true;
			appLabelStyle.LabelPosition = LabelPosition.BelowTextBox;
			appLabelStyle.LabelHorizontalAlignment = ContentAlignment.TopLeft;
			appLabelStyle.LabelFontWeight = FontWeight.Normal;
			// The help text is inserted before Password so it reads above the password fields;
			// SetupFieldsVisibleForMode shows it only in OAuth2 mode.
			var label = m_legacyDetailView.CreateItem(typeof(IDetailItemSeparator));
			label.Label = Localization.Get("LoginInfo.AppPasswordHelp");
			label.Name = "-AppPassword";
			label.IsVisible = false;
			m_legacyDetailView.InsertItem(m_legacyDetailView.IndexOf("Password"), label, appLabelStyle);

			// When ReadonlySettings lists SavePassword, that item is disabled; a null list locks
			// nothing. The scan handler also skips SavePassword values while the item is disabled.
			var disabledFields = AppSettings.Instance.ReadonlySettings;
			m_legacyDetailView["SavePassword"].IsEnabled = disabledFields == null || Array.IndexOf(disabledFields, "SavePassword") < 0;
			// The Register link is shown only for CRMOnline, and DetailView_ItemChanged keeps it
			// in step when the mode changes.
			m_legacyDetailView["Register"].IsVisible = m_login.UserMode == UserMode.CRMOnline;

			// ---- Prompt Side Panel -----
			// Set up toolbar with Help and Connect commands
			m_form.Caption = Localization.Get("LoginForm", "ConnectTitle");
			// The Sync command, the Connect button and the Enter key all route to LoginCommand.
			m_form.PrimaryCommand = Command.Create(this, "Sync", f => f.LoginCommand());
			m_form.SecondaryCommand = Command.Create(this, "Help", f => f.ShowHelp(null, false));
			// Called without clearing, so the login's initial values stay; this call also sets
			// m_hasLogin for the first time.
			SetupFieldsVisibleForMode(false);
			// Both views use m_login as their data source and share DetailView_ItemChanged, which
			// tells them apart by sender.
			m_legacyDetailView.DataSource = m_login;
			m_legacyDetailView.ItemChanged += DetailView_ItemChanged;
			m_legacyDetailView.TextButtonClick += DetailView_TextButtonClick;
			m_legacyDetailView.SetBackgroundColor(appStyle.Surface);
			m_legacyDetailView.SetRedraw(true);
			// Enter-to-connect exists only on forms that raise key events; elsewhere the buttons
			// are the only trigger.
			if (m_form is IFormKeyEvents formKeyEvents)
				formKeyEvents.FormKeyDown += FormKeyDown;

			m_detailSplitter.InsertView(true, m_legacyDetailView);

			var loginControllerFactory = ControllerFactory.Instance;
			// Create part of the form that will be shown in the prompt form at top side
			m_detailView = (IDetailView)m_form.CreateView(typeof(IDetailView), null, null);
			m_detailView.SetRedraw(false);


			// The empty separator gives top spacing above the title and the explanatory line.
			m_detailView.AddItem(typeof(IDetailItemSeparator), null,
				string.Empty, false, null, loginControllerFactory.LoginGenericStyle);
			m_detailView.AddItem(typeof(IDetailItemSeparator), null,
				Localization.Get("LoginForm", "ConnectToAccount"), false, null, loginControllerFactory.LoginTextStylePrimary);
			m_detailView.AddItem(typeof(IDetailItemSeparator), null,
				Localization.Get("LoginForm", "ConnectToAccountInfo"), false, null, loginControllerFactory.LoginTextStyle);

			// This item is separate from the legacy URL item but bound to the same OrganizationUrl
			// member. Its name lets DetailView_TextButtonClick and the scan handler address it.
			var organizationUrlItem = DetailViewBuilder.CreateDetailItem(
				m_detailView,
				"LoginForm.OrganizationUrl",
				typeof(string),
				null,
				false,
				false);
			organizationUrlItem.DataMember = "OrganizationUrl";
			organizationUrlItem.Name = "OrganizationUrl";
			if (m_scanner != null)
			{
				if (organizationUrlItem is IDetailItemTextBox b)
					b.Kind = ItemTextBoxKind.ScanCode;
			}
			if (organizationUrlItem is IDetailItemBindingTrigger b2)
				b2.BindingTrigger = BindingTrigger.BeforeAction;

			m_detailView.AddItem(organizationUrlItem, loginControllerFactory.LoginGenericStyle);


			// The switch only shows or hides the mode picker; it is the picker's value that
			// changes the stored MSAL mode.
			var advancedSwitchElement = m_detailView.AddItem(
				typeof(IDetailItemCheckBox),
				"AdvancedOptions",
				Localization.Get("LoginForm", "AdvancedOptions"),
				false,
				null,
				loginControllerFactory.LoginSwitchStyle);
			var advancedModeElement = (IDetailItemComboBox)m_detailView.AddItem(
				typeof(IDetailItemComboBox),
				"AdvancedAuthMode",
				Localization.Get("LoginForm", "AdvancedAuthMode"),
				false,
				null,
				loginControllerFactory.LoginSegmentedButtonStyle);
			advancedModeElement.DisplayMember = "Key";
			advancedModeElement.ValueMember = "Value";
			// Each entry maps a localized caption to an MSALMode. The -1 entry is no regular mode:
			// DetailView_ItemChanged turns it into EnterpriseAuthentication true with MSALMode
			// Off.
			var selectionItems = new List<KeyValuePair<string, object>>
			{
				new KeyValuePair<string, object>(Localization.Get("LoginForm.MSALMode", "0"), MSALMode.Off),
				new KeyValuePair<string, object>(Localization.Get("LoginForm.MSALMode", "-1"), (MSALMode)(-1)),
				new KeyValuePair<string, object>(Localization.Get("LoginForm.MSALMode", "2"), MSALMode.Select),
				new KeyValuePair<string, object>(Localization.Get("LoginForm.MSALMode", "4"), MSALMode.SelectWithBroker),
			};
			advancedModeElement.ListDataSource = selectionItems;
			advancedModeElement.IsVisible = false;
			// A forced mode locks the picker. NoPrompt variants are added only in this case, so
			// that the forced value has an entry to display; the switch is hidden and the picker
			// disabled.
			if (AppSettings.Instance.GetForcedMSALMode(out var forcedAuthenticationMode))
			{
				if (forcedAuthenticationMode == MSALMode.NoPrompt)
					selectionItems.Add(new KeyValuePair<string, object>(Localization.Get("LoginForm.MSALMode", "1"), MSALMode.NoPrompt));
				if (forcedAuthenticationMode == MSALMode.NoPromptWithBroker)
					selectionItems.Add(new KeyValuePair<string, object>(Localization.Get("LoginForm.MSALMode", "3"), MSALMode.NoPromptWithBroker));
				advancedSwitchElement.IsVisible = false;
				advancedModeElement.Value = forcedAuthenticationMode;
				advancedModeElement.IsEnabled = false;
			}
			else if (m_original is AppSettings t)
			{
				// With EnterpriseAuthentication saved, the picker shows the -1 entry and opens
				// together with the switch. Otherwise it shows the stored MSAL mode but stays
				// hidden until the switch is turned on.
				if (t.EnterpriseAuthentication)
				{
					advancedModeElement.Value = (MSALMode)(-1);
					advancedSwitchElement.Value = advancedModeElement.IsVisible = true;
				}
				else
				{
					advancedModeElement.Value = t.MSALMode;
				}
			}

			m_detailView.ShowSeparators = false;
			m_detailView.SetBackgroundColor(appStyle.Surface);
			m_detailView.DataSource = m_login;
			m_detailView.ItemChanged += DetailView_ItemChanged;
			m_detailView.TextButtonClick += DetailView_TextButtonClick;
			m_detailView.SetRedraw(true);
			m_detailSplitter.InsertView(false, (IView)m_detailView);

			// The simple panel shows first; the legacy panel stays collapsed until SwitchToLegacy.
			m_detailSplitter.IsFirstCollapsed = true;

			// Create button that connects
			var buttonView = (IDetailView)m_form.CreateView(typeof(IDetailView), null, null);
			buttonView.SetRedraw(false);
			// The click arguments are ignored; the button only starts LoginCommand.
			AddButton(buttonView, Localization.Get("LoginForm", "Connect"), loginControllerFactory.LoginButtonStylePrimary,
				(o, t) =>
				{
					LoginCommand();
				}
			);
			AddSeparator(buttonView);

			// Create button that shows legacy
			AddButton(buttonView, Localization.Get("LoginForm", "LegacyLoginMode"), loginControllerFactory.LoginButtonStyleTertiary,
				(o, t) =>
				{
					SwitchToLegacy();
				});

			// Hide separators and set background color
			// Fill the simple part, at when legacy version is at the bottom
			buttonView.ShowSeparators = false;
			buttonView.SetBackgroundColor(appStyle.Surface);
			buttonView.SetRedraw(true);
			m_mainSplitter.InsertView(false, buttonView);

			// Make it first thing we see
			m_form.InsertView(0, m_mainSplitter);
			// This is applied last so that every view exists before panes are collapsed.
			if (showAdvanced)
				SwitchToLegacy();
		}

		private void FormKeyDown(object sender, FormKeyEventArgs e)
		{
			// Enter
			if (e.KeyData == 13)
			{
				LoginCommand();
			}
		}

		/// <summary>
		/// When set before Initialize runs, it is copied over the edited login, and an OAuth URL
		/// then also forces OAuth2 mode.
		/// </summary>
		public SimpleLoginInfo ForcedLogin { get; set; }

		/// <summary>
		/// Shared change handler for both views. It keeps the user mode, field visibility and MSAL
		/// settings consistent with the URL and the mode the user picks.
		/// </summary>
		private void DetailView_ItemChanged(object sender, DetailViewItemArgs e)
		{
			var name = e.Item.DataMember;
			if (name == "UserMode")
			{
				var validCombination = m_login.UserMode == UserMode.Standard || m_login.UserMode == UserMode.CRMOnline;
				// The reset runs unless both the previous and the new mode show user-name fields.
				// For example, Standard to CRMOnline keeps the typed credentials, while Standard
				// to OAuth2, or OAuth2 to CurrentUser, resets them.
				if (validCombination != m_hasLogin || (!validCombination && !m_hasLogin))
				{
					SetupFieldsVisibleForMode(true);
				}
				m_legacyDetailView["Register"].IsVisible = m_login.UserMode == UserMode.CRMOnline;
				m_legacyDetailView["EnterpriseAuthentication"].IsVisible = m_login.UserMode == UserMode.OAuth2;
			}

			if (name == "OrganizationUrl")
			{
				// A URL entered in the simple view is only mirrored into the legacy item; the mode
				// inference below runs for changes coming from the legacy view.
				if (sender == m_detailView)
				{
					m_legacyDetailView["OrganizationUrl"].Value = m_login.OrganizationUrl;
				}
				else if (LoginRequiresOAuth(false))
				{
					//Force use OAuth if the url is Dynamics Online or external (AD FS, ...)
					m_legacyDetailView["UserMode"].Value = UserMode.OAuth2;
					// For OAuth URLs the picker is preset. IsDynamicsOnlineUrl URLs move a stored
					// Off mode to SelectWithBroker, connections reporting IsConnectedToSalesforce
					// open the advanced switch, and other OAuth URLs close it.
					if (SimpleLoginInfo.IsDynamicsOnlineUrl(m_login.OrganizationUrl))
					{
						if (m_original is AppSettings t && t.MSALMode == MSALMode.Off)
							m_detailView["AdvancedAuthMode"].Value = MSALMode.SelectWithBroker;
					}
					else if (m_login.IsConnectedToSalesforce)
					{
						m_detailView["AdvancedOptions"].Value = true;
					}
					else
					{
						m_detailView["AdvancedOptions"].Value = false;
					}
				}
				else if (!string.IsNullOrEmpty(m_login.OrganizationUrl))
				{
					//Use normal CRM connection (on-premise)
					m_legacyDetailView["UserMode"].Value = UserMode.Standard;
					// A non-empty URL that needs no OAuth falls back to Standard; an empty URL
					// leaves the mode as it is.
					m_detailView["AdvancedOptions"].Value = false;
				}
			}

			if (name == "EnterpriseAuthentication")
			{
				// In the legacy panel, ticking EnterpriseAuthentication resets the stored MSAL
				// mode to Off; unticking it changes nothing here.
				if (m_legacyLogin && (bool)e.Item.Value)
				{
					if (m_original is AppSettings t)
						t.MSALMode = MSALMode.Off;
				}
			}

			// Value is cast to bool, so the switch item must deliver a boolean.
			if (e.Item.Name == "AdvancedOptions")
			{
				var advancedModeElement = m_detailView["AdvancedAuthMode"];
				if (advancedModeElement != null)
					advancedModeElement.IsVisible = (bool)e.Item.Value;
			}

			// Only the simple panel writes the MSAL choice. Picking the -1 entry sets
			// EnterpriseAuthentication true and stores Off; picking Select sets
			// EnterpriseAuthentication false and stores Select.
			if (e.Item.Name == "AdvancedAuthMode" && !m_legacyLogin)
			{
				if (m_original is AppSettings t)
				{
					var result = (MSALMode)e.Item.Value;
					m_legacyDetailView["EnterpriseAuthentication"].Value = result == (MSALMode) (-1);
					t.MSALMode = result == (MSALMode) (-1) ? MSALMode.Off : result;
				}
			}
		}
		private void DetailView_TextButtonClick(object sender, DetailViewItemTextClickArgs e)
		{
			if (e.Item.Name == "OrganizationUrl")
			{
				ScanCredentials(this, true);
			}
		}

		/// <summary>
		/// With clearData false, only visibility and m_hasLogin change. With true, the credential
		/// fields are also replaced according to the new mode.
		/// </summary>
		private void SetupFieldsVisibleForMode(bool clearData)
		{
			// OAuth2 shows password, confirmation, help text and the enterprise option but no user
			// name. Standard and CRMOnline show user name, password and the save option. Other
			// modes show none of these.
			bool hasOAuth = m_login.UserMode == UserMode.OAuth2;
			// This is the value from before the mode change, and it decides below whether the
			// leaving credentials are snapshotted.
			var hasLogin = m_hasLogin;
			m_hasLogin = m_login.UserMode == UserMode.Standard || m_login.UserMode == UserMode.CRMOnline;
			m_legacyDetailView["UserLogin"].IsVisible = m_hasLogin;
			m_legacyDetailView["Password"].IsVisible = hasOAuth || m_hasLogin;
			m_legacyDetailView["SavePassword"].IsVisible = hasOAuth || m_hasLogin;
			m_legacyDetailView["1Password"].IsVisible = false;
			m_legacyDetailView["VerifyPassword"].IsVisible = hasOAuth;
			m_legacyDetailView["-AppPassword"].IsVisible = hasOAuth;
			m_legacyDetailView["EnterpriseAuthentication"].IsVisible = hasOAuth;

			if (clearData)
			{
				var uName = "anonymous";
				var pwd = "anonymous";
				bool save = true;

				if (hasOAuth)
				{
					//if the user changed the Url or UserName, don't ask for the original password when displaying the OAuth mode
					uName = pwd = string.Empty;
					m_legacyDetailView["VerifyPassword"].Value = pwd;
					save = m_login.SavePassword;
				}

				if (m_login.UserMode == UserMode.CurrentUser)
				{
					uName = WindowsIdentity.GetCurrent().Name;
					pwd = "??systemuserpassword";
				}

				// Example: switching from Standard with user "u1" to OAuth2 finds the old flag
				// true and the new one false, so m_copy snapshots "u1" before the fields are
				// blanked. Switching back to Standard restores "u1" and its password from m_copy.
				if (m_hasLogin)
				{
					// If the form opened directly in a login mode, no snapshot exists yet, so the
					// fields become empty strings.
					if (m_copy == null)
						m_copy = new SimpleLoginInfo();
					uName = m_copy.UserLogin ?? string.Empty;
					pwd = m_copy.Password ?? string.Empty;
					save = m_copy.SavePassword;
				}
				else if (hasLogin)
					m_copy = new SimpleLoginInfo(m_login);

				// The values go through the items rather than m_login, so the binding writes them
				// into the login.
				m_legacyDetailView["UserLogin"].Value = uName;
				m_legacyDetailView["Password"].Value = pwd;
				m_legacyDetailView["SavePassword"].Value = save;
			}
		}

		/// <summary>
		/// Each named item gets the label stored under "LoginInfo." plus its name; items without a
		/// name keep their label.
		/// </summary>
		internal static void FixDetailLabels(IDetailView view)
		{
			for (int i = 0; i < view.Count; i++)
			{
				var item = view[i];
				if (!string.IsNullOrEmpty(item.Name))
					item.Label = Localization.Get("LoginInfo." + item.Name);
			}
		}

		private void ShowHelp(object unused, bool unused2)
		{
			Platform.Execute(PlatformAction.ViewUrl, "http://www.vendor.example/mobilecrm/support/Synchronization-Guide.aspx");
		}

		/// <summary>
		/// A URL is required. The registration callback fills the user name and password fields and
		/// reports whether the new account is already active.
		/// </summary>
		private void RegisterUser(object unused, bool unused2)
		{
			if (string.IsNullOrEmpty(m_login.Url))
			{
				m_form.SayLocalizedText("InvalidURL");
				return;
			}

			CustomerRegistration.Register(m_form, m_login.Url, (userName, password, isActive) =>
			{
				m_legacyDetailView["UserLogin"].Value = userName;
				m_legacyDetailView["Password"].Value = password;
				m_form.SayLocalizedText(isActive ? "RegisterUserCompleted" : "RegisterUserCompletedInactive");
			});
		}

		/// <summary>
		/// The scanner is fetched again when it was disposed or unavailable at setup. Handlers are
		/// attached for each scan and detached in m_scanner_ScanCompleted.
		/// </summary>
		private void ScanCredentials(object unused, bool unused2)
		{
			if (m_scanner == null)
				m_scanner = Platform.GetService<IBarcodeScanner>();
			if (m_scanner != null)
			{
				UsageLogger.LogUiCommand("ScanQRCode", nameof(LoginForm));

				m_scanner.ShowBrowseButton = true;
				m_scanner.ScanCompleted += m_scanner_ScanCompleted;
				m_scanner.Browse += m_scanner_Browse;
				m_scanner.StartScan();
			}
		}
		/// <summary>
		/// Looks up stored credentials for a fixed application identifier and host, passing the
		/// current user name and the link item. The result dictionary is handled on the UI thread.
		/// </summary>
		private void GetLoginFromPasswordManagers(object unset, bool unset2)
		{
			var service = Platform.GetService<IPasswordService>();
			if (service != null)
			{
				service.FindLoginForUrl("MobileCrm", "login.mobilecrm.vendor.example", m_legacyDetailView["UserLogin"].Value as string,
					Form, m_legacyDetailView["1Password"], (returnDic) =>
					{
						Form.InvokeOnUIThread((_) =>
						{
							{
								// A null dictionary changes nothing. A non-empty "error" entry is
								// shown as a notification, and then no field changes.
								if (returnDic != null
								)
								{
									returnDic.TryGetValue("error", out var error);
									if (!string.IsNullOrEmpty(error))
									{
										ShowAlertNotification(error, Form);
									}
									else
									{
										returnDic.TryGetValue("password", out var pass);
										returnDic.TryGetValue("username", out var uname);

										// The user name is written only where its field is
										// visible, meaning Standard or CRMOnline. The password is
										// also copied to the visible confirmation field in OAuth2
										// mode, so TryOAuthLogin's match check passes.
										if (!string.IsNullOrEmpty(uname) && m_legacyDetailView["UserLogin"].IsVisible)
										{
											m_legacyDetailView["UserLogin"].Value = uname;
										}

										if (!string.IsNullOrEmpty(pass))
										{
											m_legacyDetailView["Password"].Value = pass;
											if (m_legacyDetailView["VerifyPassword"].IsVisible)
											{
												m_legacyDetailView["VerifyPassword"].Value = pass;
											}
										}
									}
								}
							}
						});
					});
			}
			else
				ShowAlertNotification(Localization.Get("PasswordManager.NotAvailable"), Form);
		}

		internal static void ShowAlertNotification(string text, IForm form)
		{
			form.SayText(Localization.Get("PasswordManager") + " : " + text);
		}

		/// <summary>
		/// Reads the first barcode as lines of "Name=value" and fills the matching fields; lines
		/// with unknown names are ignored.
		/// </summary>
		private void m_scanner_ScanCompleted(object sender, ScanCompletedEventArgs e)
		{
			try
			{
				// Detaching first keeps the attach in ScanCredentials balanced, so each scan is
				// handled once.
				m_scanner.ScanCompleted -= m_scanner_ScanCompleted;
				m_scanner.Browse -= m_scanner_Browse;
				var barcode = e.Barcodes.FirstOrDefault();
				if (!string.IsNullOrEmpty(barcode))
				{
					bool urlFound = false;
					// Flat list of pairs: each even entry is the key expected in the code, and the
					// next entry is the item it fills. For example, "UserName=abc" sets the
					// UserLogin item to "abc", and "ConfirmPassword=x" sets VerifyPassword.
					var pairs = new [] { "Url", "OrganizationUrl",
						"UserName", "UserLogin", "Password", "Password",
						"SavePassword", "SavePassword", "UserMode", "UserMode",
						"HomeRealm", "HomeRealm",
						"ConfirmPassword", "VerifyPassword" };

					StringReader reader = new StringReader(barcode);
					for (string alineofCode; (alineofCode = reader.ReadLine()) != null;)
					{
						// The Length - 1 bound keeps i + 1 in range, and each match ends with
						// break, so one line fills at most one field.
						for (int i = 0; i < pairs.Length - 1; i += 2)
						{
							string name1 = pairs[i];
							// A line needs at least one character after "Name=", so "Url=" alone
							// is skipped. The prefix match ignores case, and '=' must follow the
							// name directly.
							if (alineofCode.Length <= name1.Length + 1)
								continue;

							if (!alineofCode.StartsWith(name1, StringComparison.OrdinalIgnoreCase))
								continue;

							if (alineofCode[name1.Length] != '=')
								continue;

							// We found something to match
							string name2 = pairs[i + 1];
							string v = alineofCode.Substring(name1.Length + 1);
							object o = v;
							// A UserMode value that Enum.TryParse cannot read stays a string and
							// is assigned as such.
							if (name1 == "UserMode")
							{
								if (Enum.TryParse<UserMode>(v, out var mode))
									o = mode;
							}
							else if (name1 == "SavePassword")
							{
								// Only "1" means true; any other value means false. The value is
								// skipped while SavePassword is locked.
								o = v == "1";
								if (!m_legacyDetailView[name2].IsEnabled)
									continue;
							}
							else if (name1 == "HomeRealm")
							{
								// HomeRealm has no item, so it goes straight onto m_login.
								m_login.HomeRealm = v;
								break;
							}
							else if (name1 == "Url")
							{
								// A Url line marks the scan as valid. In the simple panel it fills
								// the simple URL item and stops; in the legacy panel it falls
								// through to the legacy item.
								urlFound = true;
								if (!m_legacyLogin)
								{
									m_detailView[name2].Value = o;
									break;
								}
							}
							m_legacyDetailView[name2].Value = o;
							break;
						}
					}
					// Without a Url line the scan is reported as invalid, even though other lines
					// may already have filled fields.
					if (!urlFound)
					{
						m_form.SayLocalizedText("InvalidScanQR");
					}
					else if (!m_legacyLogin && m_login.UserMode != UserMode.OAuth2 &&
							 IsLoginValid)
					{
						// Make sure if it can't be OAuth, a user mode that does not conflict is present
						if (m_login.Url?.Contains(".") == false) // Short name = CRM Online instance
						{
							m_legacyDetailView["UserMode"].Value = UserMode.CRMOnline;
						}
						else if (LoginRequiresOAuth(true))
						{
							//Force use OAuth if the url is Dynamics Online or external (AD FS, ...)
							m_legacyDetailView["UserMode"].Value = UserMode.OAuth2;
						}

						// Any non-OAuth result opens the legacy panel so the user can complete the
						// credentials there; OAuth2 stays in the simple panel.
						if (m_login.UserMode != UserMode.OAuth2)
						{
							// No OAuth = old behavior (switch to legacy & go through the settings with same settings & checks)
							SwitchToLegacy();
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Any exception while parsing or applying values is shown on the form.
				Form.SayError(ex);
			}
		}

		/// <summary>
		/// Lets the user pick a file instead of using the camera; its codes go through the same
		/// handler as a camera scan.
		/// </summary>
		private void m_scanner_Browse(object sender, EventArgs args)
		{
			var docService = Platform.GetService<IDocumentService>();
			if (docService != null)
			{
				docService.AllowMultipleFiles = false;
				docService.Form = Form;

				// Declared before assignment so the lambda can refer to itself when unsubscribing.
				EventHandler<DocumentReadyEventArgs> onDocumentReady = null;
				onDocumentReady = async (s, e) =>
				{
					try
					{
						var barcodes = await m_scanner.OnBrowseCompleted(e);
						// A chosen file with no readable codes reports InvalidFileQR. Otherwise
						// the results go to the scan handler, and an empty list there changes
						// nothing.
						if (e.FilePath != null && barcodes == null)
							m_form.SayLocalizedText("InvalidFileQR");
						else
							m_scanner_ScanCompleted(this, new ScanCompletedEventArgs() { Barcodes = barcodes ?? Array.Empty<string>() });
					}
					catch (Exception ex)
					{
						Logger.LogException(ex);
					}
					finally
					{
						// The handler is one-shot and the service is disposed after each
						// selection, so every browse fetches a fresh service.
						docService.DocumentReady -= onDocumentReady;
						docService.Dispose();
					}
				};
				docService.DocumentReady += onDocumentReady;
				docService.ExecuteAction(DocumentAction.SelectFile);
			}
		}
		/// <summary>
		/// Detaches both handlers before disposing, and nulls the field so ScanCredentials fetches
		/// a new scanner.
		/// </summary>
		private void DisposeScanner()
		{
			if (m_scanner != null)
			{
				m_scanner.ScanCompleted -= m_scanner_ScanCompleted;
				m_scanner.Browse -= m_scanner_Browse;
				m_scanner.Dispose();
				m_scanner = null;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				DisposeScanner();
			}
			base.Dispose(disposing);
		}


		/// <summary>
		/// When true, TryOAuthLogin skips reuse of the stored token and the dialog is asked to
		/// force approval; TryOAuthLogin also sets it when the organization URL changes.
		/// </summary>
		public bool ForceApprove { get; set; }

		/// <summary>
		/// Opens the authorization dialog for the login's OAuthMode. On success the token and user
		/// name are applied and login continues through ExecuteLoginCommand. On error the message
		/// is shown, and for IsDynamicsOnlineUrl URLs the advanced options open so another MSAL
		/// mode can be picked.
		/// </summary>
		private void ShowOAuth2Dialog()
		{
			var authorizationMode = m_login.OAuthMode;
			ApplicationLoginForm.ShowAuthorizationDialog(ForceApprove, m_form, (OAuthMode)authorizationMode, Configuration.Instance.Settings, m_login,
				(token, userName, error) =>
				{
					if (token != null)
					{
						m_login.UserLogin = userName;
						m_oauthToken = token; // keep this before checking the user id, or we might create a new service without the token
													// test whether user id changed (this is very important to detect wrong credential mapping in Salesforce)
													// check only same org and switching from CRMOnline to Intranet, because credentials entered by user might be incorrect
						if (!AppSettings.Instance.LocalOnlyDatabase &&
							String.Compare(m_original.Url, m_login.Url, StringComparison.CurrentCultureIgnoreCase) == 0 &&
							String.Compare(m_original.CrmOrganization, m_login.CrmOrganization, StringComparison.CurrentCultureIgnoreCase) == 0 &&
							m_login.UserMode == UserMode.OAuth2 &&
							String.Compare(m_original.UserName, userName, StringComparison.CurrentCultureIgnoreCase) != 0)
						{
							// The first alternate name equal to the original user name, compared
							// ignoring case, replaces the returned one, and the switch is logged
							// through Program.OnUnhandledException.
							if (token.AlternateUserNames != null)
								foreach (string name in token.AlternateUserNames)
								{
									if (String.Compare(m_original.UserName, name, StringComparison.CurrentCultureIgnoreCase) == 0)
									{
										Program.OnUnhandledException("Switch UserMode Standard->OAuth: Original username (" + name + ") taken instead of " + userName);
										m_login.UserLogin = name;
										break;
									}
								}

							// Unless the flag disables it, a clone of the original carrying the
							// edited values and the new token is connected. If its SystemUserId is
							// unchanged, m_original adopts the new user name. The callback blocks
							// until the check ends.
							if (!FeatureFlags.Instance.IsEnabled("mcrm_disable_user_name_change_detection", false))
							{
								var checkLogin = m_original.Clone();
								m_login.CopyTo(checkLogin);
								checkLogin.ProtectedSettings.ServiceToken = token;
								using (m_form.ShowLocalizedWait("Msg.CheckingUserName"))
								{
									if (CheckUserId(checkLogin, false).GetAwaiter().GetResult())
										m_original.UserLogin = m_login.UserLogin;
								}
							}
						}
						// The legacy field is updated by hand because m_login was changed directly
						// rather than through the item.
						if (m_legacyDetailView != null)
							m_legacyDetailView["UserLogin"].Value = m_login.UserLogin;
						ExecuteLoginCommand();
					}
					else if (!string.IsNullOrEmpty(error))
					{
						m_form.SayText(error);

						if (SimpleLoginInfo.IsDynamicsOnlineUrl(m_login.OrganizationUrl))
						{
							m_detailView["AdvancedOptions"].Value = true;
						}
					}
				});
		}

		/// <summary>
		/// Always returns true, which only means the OAuth path handled the command; validation
		/// problems are shown as localized messages.
		/// </summary>
		private async Task<bool> TryOAuthLogin()
		{
			// Verify password validity
			var uPassword = m_login.Password;
			string errorMessage = null;
			if ((OAuthMode)m_login.OAuthMode == OAuthMode.None)
			{
				errorMessage = "OAuthNotSupported";
			}
			else if (!IsNetworkConnected())
			{
				errorMessage = "UnableToConnect";
			}
			else
			{
				// Check password
				if (m_legacyLogin)
				{
					// Password checks apply only in the legacy panel: the password must be
					// non-empty, at least 6 characters long and equal to the confirmation. For
					// example, "abc12" fails with PasswordWeak.
					var vPassword = (string)m_legacyDetailView["VerifyPassword"].Value;
					if (string.IsNullOrEmpty(uPassword))
						errorMessage = "PasswordEmpty";
					else if (uPassword.Length < 6)
						errorMessage = "PasswordWeak";
					else if (uPassword != vPassword)
						errorMessage = "PasswordsDontMatch";
				}
			}

			if (!string.IsNullOrEmpty(errorMessage))
			{
				m_form.SayLocalizedText(errorMessage);
				return true;
			}

			// A changed organization URL forces a fresh authorization instead of token reuse.
			if (m_original.OrganizationUrl != m_login.OrganizationUrl)
			{
				//ignore valid session, going for a different organization
				ForceApprove = true;
			}
			else if (!ForceApprove)
			{
				// Check whether there is an existing OAuth2 token
				var token = m_original.ProtectedSettings.ServiceToken;
				// Check OAuth With Max Age
				var maxAge = m_original.OAuthMaxAge;
				// A maxAge of 0 means no limit. With 3600, the stored token is reused until one
				// hour after its AccessExpireDate, compared in UTC.
				if (token != null && (maxAge == 0 || DateTime.UtcNow < token.AccessExpireDate.AddSeconds(maxAge)))
				{
					try
					{
						// The outer catch swallows any failure, including the rethrow, so a failed
						// check falls through to the dialog.
						try
						{
							// This will throw if there any network error, which will start authorization--continue with execution
							using (m_form.ShowLocalizedWait("Msg.Connecting"))
								await CheckUserId(m_original, false);
						}
						catch
						{
							// A pending migration takes over when the check fails; otherwise the
							// exception moves on to the outer catch.
							if (TryMigration())
								return true;

							throw;
						}
						//success
						DoLoginCallback(1);

						return true;
					}
					catch
					{
						//go on with login
					}
				}

			}

			ShowOAuth2Dialog();
			return true;
		}

		/// <summary>
		/// Migration is considered only when the user changed nothing in mode, URL, login, password
		/// or save flag. It returns true once a migration flow has started, whatever its later
		/// outcome.
		/// </summary>
		private bool TryMigration()
		{
			if (m_original.UserMode != m_login.UserMode ||
				!(m_original.OrganizationUrl == m_login.OrganizationUrl) ||
				!(m_original.UserLogin == m_login.UserLogin) ||
				!(m_original.Password == m_login.Password) ||
				m_original.SavePassword != m_login.SavePassword)
			{
				return false;
			}

			string migrationNewUrl = SecurityManager.GetPendingMigrationUrl();

			if (string.IsNullOrEmpty(migrationNewUrl))
			{
				//No need for migration for this organization
				return false;
			}

			Migration.TryMigration(
				migrationNewUrl,
				Form,
				(migrationResult) =>
				{
					// A true result applies action 1 and closes the form, and false shows a
					// message and then the authorization dialog; a null result does nothing
					// further.
					if (migrationResult == true)
					{
						//Migration was successfull, app will now restart with migrated DB and login
						Program.OnUnhandledException("App migrated to " + migrationNewUrl, false);
						ExecuteLoginAction(1);
						m_form?.Close();
					}
					else if (migrationResult == false)
					{
						m_form.MessageBox(
							_ => { ShowOAuth2Dialog(); },
							"Migration cancelled.\nGo on with the authorization to original server.",
							true,
							null,
							Localization.Get("Cmd.Ok"));
					}
				}
			);
			return true;
		}

		/// <summary>
		/// Applies the edits as a new connection (action 0), which logs out and clears
		/// customization, without the delete-data prompt.
		/// </summary>
		public void ExecuteLoginNoDialog()
		{
			DoLoginCallback(0);
		}

		/// <summary>
		/// Falls back to the home form and the current settings when arguments are null.
		/// </summary>
		[JSBridgeInvoke(LicenseProduct.Agent)]
		public static async Task LogoutUser(IForm form, LoginInfo loginInfo, bool wipeUser)
		{
			if (form == null)
				form = HomeForm.Instance.m_form;
			if (loginInfo == null)
				loginInfo = Configuration.Instance.Settings;

			ChatService.StopWatchChanges();
			try
			{
				// Server logout runs only for valid, non-demo logins. The finally block wipes
				// local state in every case, including when the logout throws.
				if (loginInfo.IsValid && !loginInfo.IsDemoUser)
				{
					// Environment.TickCount counts milliseconds since system start and wraps
					// around after about 24.9 days.
					if (loginInfo.UserMode == UserMode.Standard)
					{
						_loggedOutUser = loginInfo.UserName;
						_loggedOutUrl = loginInfo.Url;
						_logoutTime = Environment.TickCount;
					}
					// Logout gets a clone because the finally block resets loginInfo itself.
					using (form.ShowLocalizedWait("Msg.Logout"))
					{
						await DeviceConfiguration.Logout(loginInfo.Clone());
					}
				}
			}
			finally
			{
				// Wipe personal settings
				loginInfo.RestoreDefaults(false);

				// Sync must not be running anymore, the queue should be empty
				Auditing.Instance.Shutdown(true);

				// Stop usage logging, from now on all logs will go to the preinit db if necessary
				UsageLogger.OnConfigurationChanged();

				// Remove local database
				Database.Instance.Delete();

				// With wipeUser, customization and the stored login are dropped and settings
				// saved. Without it, the login is only reset to defaults here.
				if (wipeUser)
				{
					// Remove stored settings
					InvalidateCustomization();
					loginInfo.Wipe();
					AppSettings.SaveInstance();
				}
			}
		}

		/// <summary>
		/// Clears customization state in both Configuration and AppSettings, drops the metadata
		/// caches, and rebuilds localization from the cleared configuration.
		/// </summary>
		private static void InvalidateCustomization()
		{
			if (Configuration.Instance.Settings.IsConnectedToSalesforce)
				SalesforceService.DiscardPersistedIdMappings();

			Configuration.Instance.CustomizationDirectory = null;
			Configuration.Instance.ProjectVersion = null;
			Configuration.Instance.CustomizationLevel = 0;

			AppSettings.Instance.CustomizationDirectory = null;
			AppSettings.Instance.ProjectVersion = null;
			AppSettings.Instance.CustomizationLevel = 0;

			// Remove cached metadata
			Metadata.ClearCache();
			Metadata.WipePermissions();

			// Reload localization
			Localization.Initialize(Configuration.Instance);
		}

		/// <summary>
		/// Action 0 is a new connection, which logs out and clears customization before applying
		/// the edits. Action 1 keeps local data.
		/// </summary>
		private async void DoLoginCallback(int action)
		{
			if (action == 0)
			{
				// Logout before storing, the code sets a safe state
				try
				{

					var settings = m_original as AppSettings;
					// In the simple panel the MSAL mode is saved before LogoutUser and restored
					// after it.
					var oldMSALMode = m_legacyLogin || settings == null ? MSALMode.Off : settings.MSALMode;
					try
					{
						// A failed hot-reload disconnect only shows a toast, and logout goes on.
						if (await HotReloadClient.Disconnect(true))
							FormFactory.ShowToastInfo?.Invoke(Localization.Get("Msg.HotReloadDisconnected"), string.Empty);
					}
					catch (Exception e)
					{
						FormFactory.ShowToastInfo?.Invoke(HotReloadClient.GetExceptionMessage(e), "Cmd.Error.png");
					}

					// With wipeUser false the stored settings survive, and the edited login is
					// written over them next.
					await LogoutUser(m_form, m_original, false);

					if (!m_legacyLogin && settings != null)
						settings.MSALMode = oldMSALMode;

				}
				catch (Exception ex)
				{
					var msg = Localization.Format("Msg.LogoutError", ex.Message);
					FormExtensions.Log("Logout failed due to exception: " + ex, false);
					FormFactory.ShowToastInfo?.Invoke(msg, string.Empty);
				}
			}


			// We will need these after m_login is kaboom
			// (it is also the reason we exceptionally process OAuth token here...)
			var oldMode = ((SimpleLoginInfo)m_original).UserMode;
			// Captured before CopyTo overwrites m_original, so the password change can be reported
			// below.
			var oldPasswordSynced = m_original.Password;

			// don't allow to login using imported password hash
			if (string.IsNullOrEmpty(oldPasswordSynced) && !string.IsNullOrEmpty(((SimpleLoginInfo)m_original).Url) && !string.IsNullOrEmpty(m_original.PasswordHash))
				throw new InvalidOperationException("Cannot change DB key!");

			// For debugging - the one we will use is read-only and should not change
			if (oldPasswordSynced != ((SimpleLoginInfo)m_original).Password)
				Program.OnUnhandledException(
					new InvalidOperationException("Password changed while LoginForm was open!"));

			XrmService.FixRenvarenUrl(m_login);

			// From here on, m_original holds the edited values.
			m_login.CopyTo(m_original);

			var config = Configuration.Instance;
			// A simple-panel OAuth2 login without a password gets the fixed value "DemoPassword"
			// with SavePassword on. The check before LoginPasswordForm compares against the same
			// literal, so both must change together.
			if (!m_legacyLogin && m_login.UserMode == UserMode.OAuth2 && string.IsNullOrEmpty(m_original.Password))
			{
				m_original.Password = "DemoPassword";
				m_original.SavePassword = true;
			}
			// Reports the old and new password to the configuration. For example, an empty old
			// password is reported together with the fixed value assigned above.
			config.PasswordChanged(oldPasswordSynced, ((SimpleLoginInfo)m_original).Password);

			// The token is stored when a new one was obtained, or cleared when leaving OAuth2 with
			// no new token. Protected settings are then serialized with the current password.
			if (m_oauthToken != null ||
				(oldMode == UserMode.OAuth2 && m_login.UserMode != UserMode.OAuth2))
			{
				// Store OAuth tokens in ProtectedSettings and proceed as with standard mode
				m_original.ProtectedSettings.ServiceToken = m_oauthToken;
				m_original.SerializeProtectedSettings(((SimpleLoginInfo)m_original).Password);
				m_original.ExchangeOAuthToken = null;
			}

			AppSettings.Instance.IsDemoDatabase = false;

			// Customization is invalidated only for new connections.
			if (action == 0)	// new CRM connection
			{
				InvalidateCustomization();
			}

			AppSettings.SaveInstance();
			// A successful apply clears the logout record kept by LogoutUser.
			_loggedOutUrl = null;
			_loggedOutUser = null;
			Wizard.ConnectForm.CheckNeedsToConnect(m_form, m_login.Url, async () =>
			{
				// Select the app
				var apps = m_original.AppIDs;
				var supportsAppSwitching = m_original.SupportsAppSwitching;
				// AppIDs are loaded only when none are known and switching is supported. On
				// failure, a non-demo user gets an empty list, so app selection is skipped, and
				// the error is shown as a toast.
				if (apps == null && supportsAppSwitching)
				{
					// Try to refresh the AppIDs from server (if an error occurred here, continue with login to be able to sync)
					try
					{
						using (m_form.ShowLocalizedWait("Msg.Connecting"))
							await CheckUserId(m_original, true);
						apps = m_original.AppIDs;
					}
					catch (Exception ex)
					{
						if (!m_original.IsDemoUser)
						{
							// Not demo user so make sure the applications are not present
							m_original.AppIDs = new string[0];
							FormFactory.ShowToastInfo?.Invoke(ex.GetExtendedMessage(false), string.Empty);
						}
					}
				}
				// Selection is offered only with two or more apps and when the active app is
				// missing or not in the list. An index outside 0..Length-1 leaves ActiveAppID
				// unchanged.
				if (apps != null && apps.Length > 1)
				{
					// At least 2 apps

					// Check if application is configured
					// If not, go to application selection form
					if (m_original.ActiveAppID == null || !apps.Contains(m_original.ActiveAppID))
					{
						int i = await SelectAppForm.ShowAsync(m_parent, apps.Select(SetupForm.LocalizeAppId).ToArray());
						if (i >= 0 && i < apps.Length)
							m_original.ActiveAppID = apps[i];
					}
				}

				if (!m_legacyLogin && m_login.UserMode == UserMode.OAuth2 && m_original.Password == "DemoPassword")
				{
					await LoginPasswordForm.ShowAsync(m_parent, m_original);
				}

				// Done, notify the caller
				ExecuteLoginAction(action);
				if (m_form != null)
					m_form.Close();
			});

			// Notifies web content with the Configuration instance after the settings were saved.
			WebController.RaiseGlobalEvent("ConfigChanged", config);
		}

		/// <summary>
		/// Entry point for the Connect button, the Sync command and the Enter key.
		/// </summary>
		private async void LoginCommand()
		{
			// Switch to Standard CRM inferred from the URL
			if (m_login.UserMode == UserMode.Standard)
			{
				// For example, "myorg" becomes CRMOnline, while a dotted URL becomes OAuth2 only
				// when LoginRequiresOAuth(true) holds. The mode is set through the legacy item so
				// DetailView_ItemChanged updates the fields.
				if (m_login.OrganizationUrl != null && Regex.IsMatch(m_login.OrganizationUrl, @"^(?i)[A-Za-z0-9]+$"))
				{
					// Short name = CRM Online instance
					m_legacyDetailView["UserMode"].Value = UserMode.CRMOnline;
				}
				else if (LoginRequiresOAuth(true))
				{
					//Force use OAuth if the url is Dynamics Online or Salesforce or external (AD FS, ...)
					m_legacyDetailView["UserMode"].Value = UserMode.OAuth2;
				}
			}

			// OAuth2 goes to TryOAuthLogin. In the simple panel, a URL with a non-OAuth mode
			// switches to the legacy panel, and the next LoginCommand validates the credentials.
			if (m_login.UserMode == UserMode.OAuth2)
			{
				await TryOAuthLogin();
			}
			else if (!m_legacyLogin && IsLoginValid)
			{
				SwitchToLegacy();
			}
			else if (IsLoginValid)
			{
				// Trim username
				var login = m_login.Url;

				// The user-identity check applies only to these cloud URL kinds.
				bool checkUserIdentity = SimpleLoginInfo.IsDynamicsOnlineUrl(login) || SimpleLoginInfo.IsRenvarenCloudUrl(login);
				m_login.UserName = SafeTrim(m_login.UserName);
				m_login.Domain = SafeTrim(m_login.Domain);
				if (IsNetworkConnected())
				{
					var localOnlyDatabase = AppSettings.Instance.LocalOnlyDatabase;
					// Same host and organization, both Standard, and a different user name: the
					// server decides whether it is the same user id. If so, data is kept (action
					// 1); if not, the user is asked to delete data.
					if (checkUserIdentity && !localOnlyDatabase && SimpleLoginInfo.IsSameHostAndOrganization(m_original, m_login) &&
						m_original.UserMode == m_login.UserMode && m_original.UserMode == UserMode.Standard &&
						String.Compare(m_original.UserName, m_login.UserName, StringComparison.CurrentCultureIgnoreCase) != 0)
					{
						var checkLogin = m_original.Clone();
						m_login.CopyTo(checkLogin);
						try
						{
							bool userIdOk;
							using (m_form.ShowLocalizedWait("Msg.CheckingUserName")) {
								userIdOk = await CheckUserId(checkLogin, false);
							}
							if (userIdOk)
								DoLoginCallback(1);
							else
								AskDeleteData();

						}
						catch (Exception ex)
						{
							m_form.SayError(ex);
						}
					}
					else
					{
						// Otherwise ExecuteLoginCommand decides between keeping and wiping data.
						ExecuteLoginCommand();
					}
				}
				else
					m_form.SayLocalizedText("UnableToConnect");
			}
			else
			{
				m_form.SayLocalizedText(string.IsNullOrEmpty(m_login.Url) ? "InvalidURL" : "UserPasswordEmpty");
			}
		}

		private void AskDeleteData()
		{
			string msg = Localization.Get("Login.AskDeleteData");
			// The unsynced-change count is prefixed only when it is positive.
			int nCnt = AppDatabase.GetNumChanges();
			if (nCnt > 0)
				msg = "You have " + nCnt + " unsynced change(s).\n" + msg;
			// The dialog result is passed to DoLoginCallback, and only 0 takes its logout and wipe
			// path.
			m_form.MessageBox(DoLoginCallback, msg, true, Localization.Get("Cmd.Cancel"), Localization.Get("Setup.DeleteData"));
		}

		/// <summary>
		/// With no previous URL this is a first connection (action 0). Data is kept only without
		/// LocalOnlyDatabase, on the same host and organization, with the same user name ignoring
		/// case, and with compatible modes; otherwise the user is prompted.
		/// </summary>
		private void ExecuteLoginCommand()
		{
			if (string.IsNullOrEmpty(m_original.Url))
			{
				DoLoginCallback(0);
			}
			else
			{
				if (AppSettings.Instance.LocalOnlyDatabase || !SimpleLoginInfo.IsSameHostAndOrganization(m_original, m_login) ||
					string.Compare(m_original.UserName, m_login.UserName, StringComparison.CurrentCultureIgnoreCase) != 0 ||
					!UserModeCompatible(m_original, m_login))
				{
					AskDeleteData();
				}
				else
				{
					DoLoginCallback(1);
				}
			}
		}

		/// <summary>
		/// Standard and OAuth2 count as compatible in both directions, so moving an on-premises
		/// account to OAuth keeps the database. CRMOnline against Standard does not.
		/// </summary>
		private static bool UserModeCompatible(SimpleLoginInfo src, SimpleLoginInfo dst)
		{
			if (src.UserMode == UserMode.OAuth2 && dst.UserMode == UserMode.Standard)
				return true;
			if (src.UserMode == UserMode.Standard && dst.UserMode == UserMode.OAuth2)
				return true;
			return src.UserMode == dst.UserMode;
		}

		/// <summary>
		/// Runs on the thread pool and compares the login's SystemUserId before and after
		/// CrmServiceFactory.Connect, optionally loading AppIDs into the login. Connection errors
		/// surface through the returned task.
		/// </summary>
		private Task<bool> CheckUserId(LoginInfo login, bool loadAppIDs)
		{
			return Task.Run(() =>
			{
				var original = login.SystemUserId;
				using (var service = CrmServiceFactory.Connect(login, (a, b) => { }))
				{
					if (loadAppIDs)
						login.AppIDs = MobileCrm.Data.Customization.Service.LoadAppIDs(login, service);
				}
				return original == login.SystemUserId;
			});
		}

		private static string SafeTrim(string s)
		{
			return s == null ? null : s.Trim();
		}

		/// <summary>
		/// The handler is cleared before it is invoked, so the callback runs at most once. The
		/// later call from OnFormClosed then only records the result.
		/// </summary>
		private void ExecuteLoginAction(int? action)
		{
			var handler = m_loginAction;
			m_dialogResult = action;
			m_loginAction = null;
			if (handler != null)
				handler(m_dialogResult);
		}

		/// <summary>
		/// FormManager stays locked while this form is open; OnFormClosed unlocks it.
		/// </summary>
		protected override void Load()
		{
			FormManager.Instance.IsLocked = true;
			base.Load();
		}

		protected override void OnFormClosed(object sender, EventArgs e)
		{
			FormManager.Instance.IsLocked = false;
			// Closing without a completed login reports the initial null result to a callback that
			// has not run yet.
			ExecuteLoginAction(m_dialogResult);
			base.OnFormClosed(sender, e);
		}

		private bool IsNetworkConnected()
		{
			var service = Platform.GetService<INetworkInfo>();
			// Without a network service the device is treated as connected.
			return service == null || service.IsConnected;
		}

		private IDetailItemButton AddButton(IDetailView detailView, string text, IDetailViewItemStyle style, Action<object, bool> callback)
		{
			var item = (IDetailItemButton)detailView.AddItem(
				typeof(IDetailItemButton),
				null,
				null,
				false,
				text,
				style);
			item.Handler = new SimpleLinkItemHandler { ClickCallback = callback };
			// The fixed button height of 52 applies only where items support an editor height.
			if (item is IDetailItemEditorHeight e)
				e.EditorDesiredHeight = 52;
			return item;
		}

		private static void AddSeparator(IDetailView detailView)
		{
			detailView.AddItem(
				typeof(IDetailItemSeparator), //Empty label used as margin
				null,
				null,
				false,
				null,
				ControllerFactory.Instance.LoginButtonStyleTertiary);
		}

		/// <summary>
		/// There is no path back to the simple panel. It collapses the button pane and the simple
		/// view, shows the legacy view and renames the caption.
		/// </summary>
		private void SwitchToLegacy()
		{
			m_legacyLogin = true;
			m_mainSplitter.IsSecondCollapsed = true;
			m_detailSplitter.IsFirstCollapsed = false;
			m_detailSplitter.IsSecondCollapsed = true;
			m_form.Caption = Localization.Get("Cmd", "Sync");
		}

		/// <summary>
		/// The legacy panel needs the full LoginInfo validity, while the simple panel needs only a
		/// URL because credentials are asked for later.
		/// </summary>
		private bool IsLoginValid { get {
				return
					(m_legacyLogin && m_login.IsValid) ||
					(!m_legacyLogin && !string.IsNullOrEmpty(m_login.Url));
			} }

		/// <summary>
		/// With checkRenvarenCloud true, cloud URLs that merely allow OAuth also count as requiring
		/// it.
		/// </summary>
		private bool LoginRequiresOAuth(bool checkRenvarenCloud)
		{
			//Without checkRenvarenCloud the method checks if OAuth is required, otherwise it checks if OAuth is at least optionally required
			return m_login.IsConnectedToSalesforce
				|| SimpleLoginInfo.IsDynamicsOnlineUrl(m_login.OrganizationUrl)
				|| SimpleLoginInfo.IsExternalUrl(m_login.OrganizationUrl)
				|| (checkRenvarenCloud && SimpleLoginInfo.IsRenvarenCloudOAuthUrl(m_login.OrganizationUrl));
		}


		private IForm m_parent;
		private int? m_dialogResult;
		private Action<int?> m_loginAction;
		private SimpleLoginInfo m_login;
		private LoginInfo m_original;
		private IDetailView m_legacyDetailView;
		private IBarcodeScanner m_scanner;
		private ISplitterView m_mainSplitter;
		private ISplitterView m_detailSplitter;
		private IDetailView m_detailView;
		private bool m_legacyLogin;
	}
}
