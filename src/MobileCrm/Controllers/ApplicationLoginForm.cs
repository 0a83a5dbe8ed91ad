/*
 * Decides at startup or resume whether the app can unlock itself from saved settings or must show
 * a modal password form, then runs that form until the user unlocks or exits. Show checks in
 * order: saved password, config file hash, password-saving policy and customization integrity. Any
 * failed check marks the saved password as forgotten and opens the form; if all pass, login rules
 * run and the home form is told login is done. In the form, the entered password is checked
 * locally first. With an application lock set, a server or OAuth security check follows, and
 * TryCloseForm closes the form only once the lock is cleared.
 */
using Microsoft.Extensions.Logging;
using Renvaren.Common.Logging;
using Renvaren.Data;
using Renvaren.UI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Resources;
using System.Threading.Tasks;
using MobileCrm.Data;
using MobileCrm.Data.Crypto;
using MobileCrm.Data.WebService.Crm2011;
using MobileCrm.Data.WebService.Xrm;
using MobileCrm.UI;
using MobileCrm.UI.Controllers;
using Renvaren.UI.WindowsMobile;
using Command = MobileCrm.UI.Command;
using FormFactory = Renvaren.UI.WindowsMobile.FormFactory;
using Platform = Renvaren.UI.Platform;

namespace MobileCrm.Controllers
{
	partial class ApplicationLoginForm : FormController
	{
		/// <summary>
		/// Set at the end of Initialize. Its items are, in order: an optional logo at index 0, then
		/// UserLogin, Password and the ChangePassword, 1Password and SendLog links.
		/// </summary>
		private IDetailView m_view;
		/// <summary>
		/// Bound to the view as its data source, so edits land here. DoLoginCallback copies it into
		/// the saved settings.
		/// </summary>
		private SimpleLoginInfo m_login;
		/// <summary>
		/// OnFormClosing cancels every close until TryCloseForm sets this after a successful
		/// unlock.
		/// </summary>
		private bool m_allowClose;

		/// <summary>
		/// Resolved on each access. Callers use ?. so a missing logger only skips the message.
		/// </summary>
		private static ILogger SecManLogger
		{
			get { return LoggerResolver.GetLogger(LogTargetType.SecMan); }
		}

		/// <summary>
		/// Guards Show against opening a second form. Set just before ShowModal and cleared in
		/// OnDestroy and OnFormClosed. Load's delayed password callback also checks it.
		/// </summary>
		static bool IsOpened { get; set; }

		/// <summary>
		/// Without a configured Url, or when every check passes, no form is shown: login rules run
		/// and the home form is notified directly.
		/// </summary>
		public static void Show(object context, Action syncCallback)
		{
			if (!IsOpened)
			{
				var settings = Configuration.Instance.Settings;
				if (!string.IsNullOrEmpty(settings.Url))
				{
					string ignoreReason = null;
					// Despite its name, a true value here leads to the login form being shown, not
					// skipped. It starts true when no password is saved or the password is marked
					// forgotten.
					bool ignoreAppLogin = string.IsNullOrEmpty(settings.Password) || settings.ForgetPassword;
					// A saved password equal to this fixed literal, in standard user mode with a
					// server database, hands off to LoginPasswordForm. syncCallback then runs on
					// the UI thread only when that form completes without fault and returns true.
					if (!ignoreAppLogin && settings.UserMode == UserMode.Standard &&
						settings.Password == "DemoPassword" && !AppSettings.Instance.LocalOnlyDatabase)
					{
						var formContext = (IForm) context;
						LoginPasswordForm.ShowAsync(formContext, settings).ContinueWith(t =>
						{
							if (!t.IsFaulted && t.Result)
								formContext.InvokeOnUIThread(_ => syncCallback());
						});
						return;
					}

					if (!ignoreAppLogin && !settings.VerifyFileHash(settings.Password))
					{
						ignoreAppLogin = true;
						ignoreReason = "Config Integrity Check Failed";
					}
					if (ignoreAppLogin) // config was manually edited
					{
						if (string.IsNullOrEmpty(settings.Password))
						{
							SecManLogger?.LogInformation("AppLoginForm: noSavedPassword");
						}
						else if (settings.ForgetPassword)
						{
							SecManLogger?.LogInformation("AppLoginForm: ForgetPassword");
						}
						else
						{
							SecManLogger?.LogInformation($"AppLoginForm: VerifyFileHash failed. StoredHash: {settings.StoredFileHash} FileHash: {settings.FileHash}");
						}
					}
					// Saved credentials are only trusted when saving was allowed or an idle-lock
					// policy exists; otherwise the user must type the password.
					if (!ignoreAppLogin && !settings.SavePassword && !SecurityManager.HasIdleLockPolicy())
					{
						ignoreAppLogin = true;
						SecManLogger?.LogInformation("AppLoginForm: SavePassword, 10sec timeout");
					}
					if (!ignoreAppLogin && !Data.Customization.Service.VerifyCustomization())
					{
						ignoreAppLogin = true;
						SecManLogger?.LogInformation("AppLoginForm: Customization security violated");
					}
					if (ignoreAppLogin)
					{
						if (ignoreReason == null)
							ignoreReason = Configuration.Instance.SecuritySettings.LockReason;
						if (!string.IsNullOrEmpty(ignoreReason))
						{
							Program.OnUnhandledException("ApplicationLocked: " + ignoreReason, false);
							SecManLogger?.LogInformation("ApplicationLocked: " + ignoreReason);
						}
						// Marking the password forgotten makes the next Show take the form path as
						// well. It stays so until TryCloseForm clears it after a successful
						// unlock.
						settings.ForgetPassword = true; // prevent background app login 
						Configuration.Instance.UpdateSavedPassword(settings);
						var f = (IForm) context;
						var appLoginForm = new ApplicationLoginForm();
						appLoginForm.m_form.Caption = f != null ? f.Caption : string.Empty;
						IsOpened = true;
						SecManLogger?.LogInformation("Show app login");
						appLoginForm.ShowModal(f);
						return;
					}
				}
				SecurityManager.ExecuteRules(SecurityManager.DeviceSecurityCondition.Login);
				OnLoginCompleted();
			}
		}

		internal static void OnDestroy()
		{
			IsOpened = false;
		}

		protected override void Initialize()
		{
			// Redraw stays off while items are added and the data source is bound, and is turned
			// back on at the end.
			var view = m_form.AddDetailView();
			view.SetRedraw(false);

			MobileCrm.UI.DetailViewBuilder.Setup(view, typeof(LoginInfo), "UserLogin", "Password");
			((IDetailItemTextBox) view["Password"]).IsPassword = true;

			LoginForm.FixDetailLabels(view);
			view["UserLogin"].Label = Localization.Get("LoginInfo", "UserName");

			var linkStyle = ControllerFactory.Instance.DefaultDetailItemStyle.Clone();
			linkStyle.LabelPosition = LabelPosition.None;

			string linkMessage = Localization.Get("Msg.ChangeServerPassword");
			var linkChangePassword = (IDetailItemLink) view.AddItem(typeof (IDetailItemLink),
				"ChangePassword", "Change Password", false, linkMessage, linkStyle);
			linkChangePassword.IsEnabled = false;
			linkChangePassword.Handler = new SimpleLinkItemHandler {ClickCallback = OnChangedPasswordClick};
			linkChangePassword.IsVisible = (OAuthMode)Configuration.Instance.Settings.OAuthMode == OAuthMode.None;

			var link1Password = (IDetailItemLink) view.AddItem(typeof (IDetailItemLink),
				"1Password", "1Password", false, Localization.Get("Login.PasswordManager"), linkStyle);
			link1Password.IsEnabled = false;
			link1Password.Handler = new SimpleLinkItemHandler {ClickCallback = GetLoginFromPasswordManagers};
			link1Password.IsVisible = false;


			var linkSendLog = (IDetailItemLink) view.AddItem(typeof (IDetailItemLink),
				"SendLog", "SendLog", false, Localization.Get("Cmd.SendLog"), linkStyle);
			linkSendLog.IsEnabled = false;
			linkSendLog.Handler = new SimpleLinkItemHandler {ClickCallback = SendLogFromLockScreen};


			m_form.IsCloseVisible = false;
			if (Configuration.Instance.SecuritySettings.ApplicationLock != ApplicationLockType.None)
			{
				m_form.Caption = Localization.Get("LoginInfo.ApplicationLocked");
			}

			m_form.PrimaryCommand = Command.Create<ApplicationLoginForm>(this, "Login", f => f.LoginCommand());
			m_form.SecondaryCommand = Command.Create<IForm>(m_form, "Exit", f =>
			{
				SecurityManager.Destroy(false);
				Configuration.Instance.SaveSecuritySettings();
				FormFactory.ApplicationExit();
			});

			m_login = new SimpleLoginInfo(Configuration.Instance.Settings);
			// The password field starts empty so it must be typed, except in CurrentUser mode,
			// which gets a fixed value.
			m_login.Password = null;

			if (m_login.UserMode == UserMode.CurrentUser)
				m_login.Password = "??systemuserpassword";

			var config = Configuration.Instance;
			const string imgPath = "Home.LoginIcon.png";
			// The logo is inserted at index 0. OnChangedPasswordClick uses this to shift its item
			// indexes by one.
			if (!string.IsNullOrEmpty(config.ExternalConfiguration) && Platform.ImageExists(imgPath))
			{
				DetailViewItemStyle styleLogo;
				if (!ControllerFactory.Instance.DetailStyles.TryGetValue("LogoImageStyle", out styleLogo))
				{
					styleLogo = ControllerFactory.Instance.DefaultDetailItemStyle.Clone();
					styleLogo.Name = "LogoImageStyle";
					styleLogo.LabelPosition = LabelPosition.None;
					styleLogo.EditorHorizontalAlignment = ContentAlignment.Center;
				}
				var itemLogo = view.CreateItem<IDetailItemImage>();
				view.InsertItem(0, itemLogo, styleLogo);
				itemLogo.Value = imgPath;
			}

			view.DataSource = m_login;
			view.SetRedraw(true);
			m_view = view;

			var formKeys = m_form as IFormKeyEvents;
			if (formKeys != null)
				formKeys.FormKeyDown += FormKeyDown;
		}

		/// <summary>
		/// Key code 13 runs the same login as the primary command.
		/// </summary>
		private void FormKeyDown(object sender, FormKeyEventArgs e)
		{
			if (e.KeyData == 13)
				LoginCommand();
		}

		/// <summary>
		/// Turns the form into a password-change form: it removes the change link, renames the
		/// Password field to the new password and appends an OldPassword field. With a logo, offset
		/// is 1, so index 3 is removed and index 2 relabelled. Setting a Soft lock makes
		/// ExecuteLogin take the server-check path, and GetOldPassword then returns a value.
		/// </summary>
		private void OnChangedPasswordClick(object unused, bool unused2)
		{
			int offset = m_view[0] is IDetailItemImage ? 1 : 0;
			m_view.RemoveItem(2 + offset); // remove link
			m_view[1 + offset].Label = Localization.Get("Msg.NewPassword");
			var item = (IDetailItemTextBox) m_view.AddItem(typeof (string),
				"OldPassword", Localization.Get("Msg.OldPassword"), false,
				string.Empty, ControllerFactory.Instance.DefaultDetailItemStyle);
			item.IsPassword = true;

			var config = Configuration.Instance;
			if (config.SecuritySettings.ApplicationLock == ApplicationLockType.None)
			{
				config.SecuritySettings.ApplicationLock = ApplicationLockType.Soft;
				config.SaveSecuritySettings();
			}
		}

		private void SendLogFromLockScreen(object unset, bool unset2)
		{
			AboutForm.SendLog(Form, false, "LockedAppLog");
			
		}

		/// <summary>
		/// The service's dictionary callback may carry an "error" entry, which is shown as an
		/// alert, or a "password" entry, which fills the Password field when non-empty. A null
		/// dictionary is ignored.
		/// </summary>
		private void GetLoginFromPasswordManagers(object unset, bool unset2)
		{
			var passwordService = Platform.GetService<IPasswordService>();
			if (passwordService != null)
			{
				passwordService.FindLoginForUrl("MobileCrm", "login.mobilecrm.example", m_view["UserLogin"].Value as string, Form, m_view["1Password"], (returnDic) =>
				{
					if (returnDic != null )
					{
						returnDic.TryGetValue("error", out var error);
						if (!string.IsNullOrEmpty(error))
						{
							LoginForm.ShowAlertNotification(error, Form);
						}
						else
						{
							returnDic.TryGetValue("password", out var password);
							if (!string.IsNullOrEmpty(password))
							{
								m_view["Password"].Value = password;
							}
						}
					}
				});
			}
			else
			{
				LoginForm.ShowAlertNotification(Localization.Get("PasswordManager.NotAvailable"), Form);
			}
		}

		/// <summary>
		/// Returns null until OnChangedPasswordClick has added the OldPassword field.
		/// </summary>
		private string GetOldPassword()
		{
			var item = m_view["OldPassword"];
			return item != null ? item.Value as string : null;
		}

		protected override void Load()
		{
			base.Load();

			// After a 500 ms delay, asks for a password from the external password file dialog. A
			// non-empty answer while the form is still open is stored and LoginCommand runs 100 ms
			// later.
			Form.InvokeOnUIThread(_ =>
			{
				var config = Configuration.Instance;
				var securityProvider = new SecureStorage(config);
				securityProvider.StartExternalPasswordDialog(config.ExternalPasswordFileName, password =>
				{
					if (!string.IsNullOrEmpty(password) && IsOpened)
					{
						m_login.Password = password;
						// just a milliseconds prediction
						// that the pw has been entered and just after that title fading animation will start -
						// Custom config freezes on loading screen until a click is made
						Form.InvokeOnUIThread(_2 => LoginCommand(), null, 100);
					}
				});
			}, null, 500);
		}

		protected override void OnFormClosing(object sender, CancelEventArgs e)
		{
			base.OnFormClosing(sender, e);
			e.Cancel = !m_allowClose;
		}

		/// <summary>
		/// The Exit command is read before base.OnFormClosed runs. If the form closes without a
		/// successful unlock, that command runs and security is destroyed, settings saved and the
		/// app exits.
		/// </summary>
		protected override void OnFormClosed(object sender, EventArgs e)
		{
			var goBack = m_form.SecondaryCommand;
			IsOpened = false;
			base.OnFormClosed(sender, e);

			Trace.WriteLine("AppLogin_Close");
			if (!m_allowClose && goBack != null)
				goBack.Execute();
		}

		/// <summary>
		/// Action 0 wipes local state before the entered credentials are saved: chat watching,
		/// default settings, protected data, auditing, security state and the database. Any other
		/// value keeps the data.
		/// </summary>
		private void DoLoginCallback(int action)
		{
			var settings = Configuration.Instance.Settings;

			if (action == 0)
			{
				ChatService.StopWatchChanges();
				settings.RestoreDefaults(false);
				settings.ProtectedData = null;
				MobileCrm.Data.Logging.Usage.UsageLogger.OnConfigurationChanged();
				Auditing.Instance.Shutdown(true);
				SecurityManager.Destroy(true);
				Database.Instance.Delete();
			}

			m_login.CopyTo(settings);
			// In the change-password flow the old password is passed together with the new one now
			// in settings, and the settings are saved.
			string oldPass = GetOldPassword();
			if (!string.IsNullOrEmpty(oldPass))
			{
				Configuration.Instance.PasswordChanged(oldPass, settings.Password);
				Configuration.Instance.SaveSettings();
			}

			// Under a Permanent lock, the form closes only through the security-policy completion
			// callback. When CheckSecurityPolicy returns true, the wait indicator is disposed here
			// as well.
			if (Configuration.Instance.SecuritySettings.ApplicationLock == ApplicationLockType.Permanent)
			{
				var pw = m_form.ShowPleaseWait(Localization.Get("LoginInfo.SecurityChecking"));
				if (SecurityManager.CheckSecurityPolicy(SecurityManager.DeviceSecurityCondition.Login, () =>
				{
					pw.Dispose();
					TryCloseForm();
				}))
					pw.Dispose();
			}
			else
			{
				// A Soft lock, such as the one set by the change-password link, is lifted once the
				// login gets this far.
				if (Configuration.Instance.SecuritySettings.ApplicationLock == ApplicationLockType.Soft)
					Configuration.Instance.SecuritySettings.ApplicationLock = ApplicationLockType.None;

				SecurityManager.ExecuteRules(SecurityManager.DeviceSecurityCondition.Login);
				TryCloseForm();
			}
		}

		/// <summary>
		/// While any lock remains, the form stays open and shows the lock reason. Otherwise it
		/// resets ForgetPassword and the invalid-login count, saves, closes, then notifies the home
		/// form and raises ConfigChanged.
		/// </summary>
		private void TryCloseForm()
		{
			if (m_form != null)
			{
				if (Configuration.Instance.SecuritySettings.ApplicationLock != ApplicationLockType.None)
				{
					m_form.Caption = Localization.Get("LoginInfo.ApplicationLocked");
					m_form.SayLocalizedText(Configuration.Instance.SecuritySettings.LockReason);
				}
				else
				{
					var appSettings = AppSettings.Instance;
					appSettings.ForgetPassword = false;
					Configuration config = Configuration.Instance;
					config.SecuritySettings.InvalidLoginCount = 0;
					AppSettings.SaveInstance();
					m_allowClose = true;
					m_form.Close();
					OnLoginCompleted();
					WebController.RaiseGlobalEvent("ConfigChanged", config);
					appSettings.VerifyAppSecrets();
				}
			}
		}

		private static void OnLoginCompleted()
		{
			if (HomeForm.Instance != null)
				HomeForm.Instance.OnAppLoginComplete();
		}

		/// <summary>
		/// User name and domain are compared case-insensitively with the current culture. With the
		/// same user, ExecuteLogin runs. A different user gets a delete-data prompt, and the answer
		/// goes to DoLoginCallback. Example: 3 pending changes prefix "You have 3 unsynced
		/// change(s)." to the prompt.
		/// </summary>
		private void LoginCommand()
		{
			var settings = Configuration.Instance.Settings;
			if (string.Compare(m_login.UserName, settings.UserName, StringComparison.CurrentCultureIgnoreCase) == 0 &&
				string.Compare(m_login.Domain, settings.Domain, StringComparison.CurrentCultureIgnoreCase) == 0)
			{
				ExecuteLogin();
				return;
			}

			string message = Localization.Get("Login.AskDeleteDataUser");
			int changes = AppDatabase.GetNumChanges();
			if (changes > 0)
			{
				message = "You have " + changes + " unsynced change(s).\n" + message;
			}

			m_form.MessageBox(DoLoginCallback, message, true, Localization.Get("Cmd.Cancel"), Localization.Get("Setup.DeleteData"));
		}

		/// <summary>
		/// The old password, when entered, is what gets verified against the stored one. On success
		/// with checkOnly, only the protected settings are loaded so the later server check can use
		/// them. Otherwise, prompts about a modified config file or customization still call
		/// DoLoginCallback(1) whichever button is pressed.
		/// </summary>
		private bool TryLocalLogin(bool checkOnly)
		{
			var settings = Configuration.Instance.Settings;
			string password = m_login.Password;

			string oldPass = GetOldPassword();
			if (!string.IsNullOrEmpty(oldPass))
				password = oldPass;

			if (settings.VerifyPassword(password))
			{
				Configuration.Instance.SecuritySettings.InvalidLoginCount = 0;

				if (!checkOnly)
				{
					if (!settings.VerifyFileHash(password))
						m_form.MessageBox(m => DoLoginCallback(1), "Configuration File Modified!", true, Localization.Get("Cmd.Cancel"), "Continue Anyway");
					else if (!MobileCrm.Data.Customization.Service.VerifyCustomization())
						m_form.MessageBox(m => DoLoginCallback(1), Localization.Get("Alert.CustomizationSecurityViolation"), true, Localization.Get("Cmd.Cancel"), "Continue Anyway");
					else
						DoLoginCallback(1);
				}
				else
					settings.LoadProtectedSettings(password);

				return true;
			}

			// The invalid-login count is raised before the InvalidLogin rules run, so the rules
			// see the new count.
			Configuration.Instance.SecuritySettings.InvalidLoginCount++;
			m_form.SayLocalizedText("InvalidPassword");
			SecurityManager.ExecuteRules(SecurityManager.DeviceSecurityCondition.InvalidLogin);
			return false;
		}

		/// <summary>
		/// With no lock, TryLocalLogin completes the whole login itself. With a lock, a local
		/// password match is followed by a server check, through OAuth when the login uses it.
		/// </summary>
		private void ExecuteLogin()
		{
			bool checkOnly = Configuration.Instance.SecuritySettings.ApplicationLock != ApplicationLockType.None;
			if (!TryLocalLogin(checkOnly))
				return;

			if (checkOnly)
			{
				var oauthType = (OAuthMode)m_login.OAuthMode;
				if (oauthType != OAuthMode.None)
				{
					CheckPolicyAndLoginOAuth(oauthType);
				}
				else
				{
					CheckPolicyAndLogin();
				}
			}
		}

		private void CheckPolicyAndLoginOAuth(OAuthMode oauthType)
		{
			// A token is stored in the protected settings, which are serialized with the login
			// password before the policy check. When no token and no error come back, nothing
			// happens.
			ShowAuthorizationDialog(true, Form, oauthType, Configuration.Instance.Settings, m_login, (token, userName, error) =>
			{
				if (token != null)
				{
					var settings = Configuration.Instance.Settings;
					settings.ProtectedSettings.ServiceToken = token;
					settings.SerializeProtectedSettings(m_login.Password);
					settings.ExchangeOAuthToken = null;
					CheckPolicyAndLogin();
				}
				else if (!string.IsNullOrEmpty(error))
				{
					m_form.SayText(error);
				}
			});
		}

		/// <summary>
		/// For Salesforce, this only makes sure app secrets exist: it throws when refreshing fails
		/// and no client id is known, and returns null. Other modes run on a worker thread. A
		/// Dynamics URL that is neither online nor external is probed through XrmService, and a
		/// non-empty version selects its authority; otherwise CrmService2011 supplies the
		/// authority. A null authority throws.
		/// </summary>
		private static async Task<AuthorizationInfo> GetAuthorizationIfo(LoginInfo settings, OAuthMode mode, string url)
		{
			if (mode == OAuthMode.Salesforce)
			{
				var secrets = AppSettings.Instance.ProtectedSettings.Secrets;
				if (!await secrets.RefreshAsync(AppSecretsType.Salesforce, false) && string.IsNullOrEmpty(secrets.SalesforceClientId))
					throw new Exception(Localization.Get("Err.MissingAppSecrets"));
				return null;
			}
			return await Task.Run(() =>
			{
				bool useNovaOAuth = false;
				if (mode == OAuthMode.Dynamics && !SimpleLoginInfo.IsDynamicsOnlineUrl(url)  && !SimpleLoginInfo.IsExternalUrl(url))
				{
					useNovaOAuth = !string.IsNullOrEmpty(XrmService.GetVersion(XrmService.FixRenvarenUrl(new SimpleLoginInfo { OrganizationUrl = url })));
				}
				var authInfo = useNovaOAuth
					 ? XrmService.GetAuthority(url)
					 : CrmService2011.GetAuthority(settings, url,
						  mode == OAuthMode.External, AppSettings.Instance.UseCommonEndpointsForOAuth);

				if (authInfo == null)
					throw new Exception(Localization.Get("OAuth.NoAuthority"));

				return authInfo;
			});
		}

		/// <summary>
		/// Signs in at the OAuth provider of the login's organization (the sign-in page in a form, or the system browser)
		/// and reports the token, the user name and an error text to the callback.
		/// </summary>
		public static async void ShowAuthorizationDialog(bool forceApprove, IForm parentForm, OAuthMode mode, LoginInfo settings, SimpleLoginInfo login, Action<OAuthToken, string, string> callback)
		{
			// Salesforce and all authority lookup failures reach the callback as an error message
			// with a null token.
			BaseOAuthCodeReceiverForm auth;
			try
			{
				if (mode == OAuthMode.Salesforce)
					throw new NotSupportedException(Localization.Get("OAuthNotSupported"));
				AuthorizationInfo authInfo = await GetAuthorizationIfo(settings, mode, login.OrganizationUrl);
				auth = new DynamicsAuthorizationForm(login.OrganizationUrl, forceApprove, login.IsExternalMode, authInfo.AuthorizationUri);
			}
			catch (Exception ex)
			{
				callback(null, null, ex.Message);
				return;
			}
			if (UseSystemOAuthDialog())
			{
				ShowNativeAuthorizationDialog(parentForm, auth, callback);
				return;
			}
			// The callback runs when the modal form closes, with whatever token, user name and
			// error it holds.
			auth.Form.FormClosed += (a, b) => callback(auth.Token, auth.UserName, auth.Error);
			auth.ShowModal(parentForm);
		}

		private static bool UseSystemOAuthDialog()
		{
			return false;
		}

		private static void ShowNativeAuthorizationDialog(IForm parentForm, BaseOAuthCodeReceiverForm auth,
			Action<OAuthToken, string, string> callback)
		{
			ShowExternalBrowserAuthorization(parentForm, auth, callback);
		}

		private static void ShowExternalBrowserAuthorization(IForm parentForm, BaseOAuthCodeReceiverForm auth,
			Action<OAuthToken, string, string> callback)
		{
			// The handler removes itself after the first OAuth response, so later launches with
			// that action are not routed here. The auth object is disposed once the callback has
			// run.
			auth.RedirectUrl = "mobilecrm://open";
			ExternalCommandHandler.Instance.RegisterCustomHandler(LaunchAction.OAuthResponse, (data, extra) =>
			{
				auth.HandleResponseUrlQuery(data, code =>
				{
					callback(auth.Token, auth.UserName, auth.Error);
					auth.Dispose();
				});
				ExternalCommandHandler.Instance.RegisterCustomHandler(LaunchAction.OAuthResponse, null);
			});
			Platform.Execute(PlatformAction.WebUrl, auth.AuthorizationUrl);
		}

		/// <summary>
		/// serverError is filled by the failure callback and read in the completion callback. When
		/// the check leaves no lock, TryLocalLogin(false) finishes the login. Otherwise a server
		/// error is shown and reported, or else the lock reason is shown.
		/// </summary>
		private void CheckPolicyAndLogin()
		{
			Exception serverError = null;
			var pw = m_form.ShowPleaseWait(Localization.Get("LoginInfo.SecurityChecking"));
			if (SecurityManager.CheckSecurityPolicy(SecurityManager.DeviceSecurityCondition.Login, m_login, () =>
			{
				pw.Dispose();
				if (Configuration.Instance.SecuritySettings.ApplicationLock == ApplicationLockType.None)
				{
					TryLocalLogin(false);
				}
				else if (serverError != null)
				{
					m_form.SayText(Localization.Get("Alert.InvalidServerPassword") + "\n" + serverError.Message);
					Program.OnUnhandledException(serverError, false);
				}
				else
				{
					m_form.SayLocalizedText(Configuration.Instance.SecuritySettings.LockReason);
				}
			}, ex =>
			{
				serverError = ex;
			}))
				pw.Dispose();
		}
	}
}
