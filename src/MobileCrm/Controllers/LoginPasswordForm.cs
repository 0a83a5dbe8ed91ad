/*
 * Shows a modal form in which the user sets a new password for a login. ShowAsync allows one
 * instance at a time and returns a task that OnFormClosed completes. The fields are bound to a
 * SimpleLoginInfo copy whose password starts blank, so the original LoginInfo changes only after
 * LoginCommand accepts the input. The input is accepted when it is not empty, has at least 6
 * characters and matches the retyped value. LoginCommand then copies the values into the original,
 * updates the stored credentials, saves the settings and closes the form.
 */
using System;
using System.Threading.Tasks;
using MobileCrm.Data.Logging.Usage;
using MobileCrm.UI;
using Renvaren.UI;

namespace MobileCrm.Controllers
{
	class LoginPasswordForm : FormController
	{
		/// <summary>
		/// Working copy bound to the detail view. m_original is written from it only after
		/// validation passes.
		/// </summary>
		SimpleLoginInfo m_login;
		LoginInfo m_original;
		TaskCompletionSource<bool> m_result;
		ISplitterView m_mainSplitter;
		IDetailView m_detailView;

		/// <summary>
		/// Static guard for the single open instance; set in ShowAsync and cleared in OnFormClosed.
		/// </summary>
		static LoginPasswordForm m_loginPasswordForm;

		public LoginPasswordForm(LoginInfo login)
		{
			UsageLogger.LogUiNavigation("LoginPassword", null, null);
			m_result = new TaskCompletionSource<bool>();
			m_original = login;
			m_login = new SimpleLoginInfo(login);
			m_login.Password = string.Empty;
		}

		/// <summary>
		/// Returns false at once if a form is already open. Otherwise it resolves to true once this
		/// form closes, because OnFormClosed sets true without checking whether a password was
		/// saved.
		/// </summary>
		public static async Task<bool> ShowAsync(IForm parent, LoginInfo login)
		{
			// There is only one LoginPasswordForm at a time
			if (m_loginPasswordForm != null)
				return false;

			m_loginPasswordForm = new LoginPasswordForm(login);
			// The task is taken before ShowModal so the await does not depend on the static field,
			// which OnFormClosed sets to null.
			var result = m_loginPasswordForm.m_result.Task;
			m_loginPasswordForm.ShowModal(parent);
			return await result;
		}

		protected override void Initialize()
		{
			var mainSplitter = (ISplitterView)m_form.CreateView(typeof(ISplitterView));
			mainSplitter.IsVertical = false;
			mainSplitter.IsSeparatorVisible = false;
			mainSplitter.Mode = SplitterViewMode.Proportional;
			m_mainSplitter = mainSplitter;
			var detailView = (IDetailView)m_form.CreateView(typeof(IDetailView));
			// Redraw stays off while items are added and is turned back on once the data source is
			// set.
			detailView.SetRedraw(false);
			m_detailView = detailView;
			var factory = ControllerFactory.Instance;
			var genericStyle = factory.LoginGenericStyle;
			IAppStyle style = Platform.Instance.AppStyle;

			detailView.AddItem(typeof(IDetailItemSeparator), null, string.Empty, false, null, factory.LoginTextStylePrimary);
			detailView.AddItem(typeof(IDetailItemSeparator), null, Localization.Get("LoginForm", "Welcome"), false, null, factory.LoginTextStylePrimary);
			detailView.AddItem(typeof(IDetailItemSeparator), null, Localization.Get("LoginForm", "Connected"), false, null, factory.LoginTextStyle);

			detailView.AddItem(typeof(IDetailItemSeparator), null, Localization.Get("LoginForm", "SetPasswordInfo"), false, null, factory.LoginTextStyle);
			detailView.AddItem(typeof(IDetailItemSeparator), null, string.Empty, false, null, factory.LoginTextStylePrimary);

			// The builder creates the Password and SavePassword items from the LoginInfo type.
			// Those names are then used to find them for the password flag, the insertion point
			// and the enable check.
			DetailViewBuilder.Setup(detailView, genericStyle, typeof(LoginInfo), nameof(SimpleLoginInfo.Password));

			DetailViewBuilder.Setup(detailView, factory.LoginSwitchStyle, typeof(LoginInfo), nameof(SimpleLoginInfo.SavePassword));
			LoginForm.FixDetailLabels(detailView);
			((IDetailItemTextBox)detailView[nameof(SimpleLoginInfo.Password)]).IsPassword = true;
			var pwdVerifyItem = detailView.CreateItem<IDetailItemTextBox>();
			pwdVerifyItem.Name = "VerifyPassword";
			pwdVerifyItem.Label = Localization.Get("RetypePassword");
			pwdVerifyItem.IsPassword = true;
			pwdVerifyItem.Value = string.Empty;
			// The retype box is placed directly after Password. It is not bound to m_login, so
			// LoginCommand reads it straight from the item.
			detailView.InsertItem(detailView.IndexOf(nameof(SimpleLoginInfo.Password)) + 1, pwdVerifyItem, genericStyle);
			string[] settings = AppSettings.Instance.ReadonlySettings;
			// The SavePassword switch is editable when there is no read-only list, or when the
			// list does not contain "SavePassword".
			detailView[nameof(SimpleLoginInfo.SavePassword)].IsEnabled = settings == null || Array.IndexOf(settings, "SavePassword") < 0;

			m_form.Caption = Localization.Get("LoginForm", "PasswordTitle");

			m_form.PrimaryCommand = Command.Create(this, "Login", f => f.LoginCommand());
			m_form.SecondaryCommand = Command.Create(this, "Help", f => f.ShowHelp(null, false));

			detailView.ShowSeparators = false;
			detailView.SetBackgroundColor(style.Surface);
			detailView.DataSource = m_login;
			detailView.SetRedraw(true);
			// On forms that raise key events, Enter submits just like the Finish button and the
			// Login command.
			if (m_form is IFormKeyEvents f1) f1.FormKeyDown += FormKeyDown;

			mainSplitter.InsertView(true, detailView);

			IDetailView loginButtonView = (IDetailView)m_form.CreateView(typeof(IDetailView));
			loginButtonView.SetRedraw(false);

			var buttonItem = (IDetailItemButton)loginButtonView.AddItem(typeof(IDetailItemButton), null, null, false, Localization.Get("LoginForm", "Finish"), factory.LoginButtonStylePrimary);
			buttonItem.Handler = new SimpleLinkItemHandler { ClickCallback = (object o, bool t) => LoginCommand() };

			loginButtonView.ShowSeparators = false;
			loginButtonView.SetBackgroundColor(style.Surface);
			loginButtonView.SetRedraw(true);
			mainSplitter.InsertView(false, loginButtonView);
			m_form.InsertView(0, mainSplitter);

			// With close hidden, a successful LoginCommand is the path that closes the form here.
			m_form.IsCloseVisible = false;
		}

		void ShowHelp(object unused, bool unused2)
		{
			Platform.Execute(PlatformAction.WebNavigate, "http://www.vendor.example/mobilecrm/support/Synchronization-Guide.aspx");
		}

		void FormKeyDown(object sender, FormKeyEventArgs e)
		{
			if (e.KeyData == (int)ConsoleKey.Enter)
				LoginCommand();
		}
		void LoginCommand()
		{
			string newPassword = m_login.Password;
			// Checks run in order: empty gives PasswordEmpty, then length under 6 gives
			// PasswordWeak, then a mismatch gives PasswordsDontMatch. For example, "abc" typed
			// twice gives PasswordWeak.
			string verify = (string)m_detailView["VerifyPassword"].Value;

			string error = null;
			if (string.IsNullOrEmpty(newPassword))
				error = "PasswordEmpty";
			else if (newPassword.Length < 6)
				error = "PasswordWeak";
			else if (newPassword != verify)
				error = "PasswordsDontMatch";

			if (!string.IsNullOrEmpty(error))
			{
				// The error is a localization key. The form stays open so the user can correct the
				// input.
				m_form.SayLocalizedText(error);
				return;
			}

			// Now we have a new valid password and can return it to caller

			Configuration config = Configuration.Instance;

			// The old password is kept so config.PasswordChanged receives both the old and the new
			// value.
			var old = m_original.Password;
			m_original.Password = m_login.Password;
			m_original.SavePassword = m_login.SavePassword;
			// UseTouchID is written only when the view holds a checkbox with that name.
			if (m_detailView["UseTouchID"] is IDetailItemCheckBox switchItem)
				m_original.UseTouchID = switchItem.Value is bool val && val;

			// Apply new password to the protected credentials
			config.PasswordChanged(old, newPassword);
			// Only when a service token exists are the protected settings serialized again under
			// the new password, and then the Exchange OAuth token is cleared.
			if (m_original.ProtectedSettings.ServiceToken != null)
			{
				m_original.SerializeProtectedSettings(newPassword);
				m_original.ExchangeOAuthToken = null;
			}

			// Save the updated configuration
			AppSettings.SaveInstance();

			// Closing runs OnFormClosed, which completes the task that ShowAsync awaits.
			m_form?.Close();
		}

		protected override void OnFormClosed(object sender, System.EventArgs e)
		{
			// Clearing the guard first lets a later ShowAsync open a new form.
			m_loginPasswordForm = null;
			m_result.SetResult(true);
			base.OnFormClosed(sender, e);
		}
	}
}
