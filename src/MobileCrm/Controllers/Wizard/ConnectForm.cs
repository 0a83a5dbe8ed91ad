/*
 * Drives a multi-page connect wizard and the checks that decide whether it is shown. ConnectForm
 * builds the page list from the ConnectInfo back end, and each page adds its own detail view to
 * the form in that order, so page i and the form's view i line up. Moving forward is gated by each
 * page's CanMoveNext. Closing the form before completion steps back one page instead of closing.
 * When completion sets m_doConnect, the close goes through and the completion callback runs. For
 * Salesforce login URLs, CheckNeedsToConnect queries the organization on a worker thread and
 * either opens the wizard or continues, marshalling all UI work back through InvokeOnUIThread.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using Renvaren.UI;
using MobileCrm.Data.Integration;
using MobileCrm.Data.Logging;
using MobileCrm.Data.Logging.Usage;
using MobileCrm.Data.WebService;
using MobileCrm.Data.WebService.Xrm;
using MobileCrm.UI;

namespace MobileCrm.Controllers.Wizard
{
	#region ConnectForm

	internal class ConnectForm : FormController
	{
		#region data members

		/// <summary>
		/// Pages in display order; because each page's Initialize appends one detail view, a page's
		/// index equals the form's SelectedViewIndex while it is shown.
		/// </summary>
		private List<ConnectBasePage> m_pages = null;
		private ConnectInfo m_connectInfo = null;
		/// <summary>
		/// Completion callback; OnFormClosed clears it before calling it, so it runs at most once
		/// per form.
		/// </summary>
		private Action<ConnectInfo> m_onWizardCompleted;
		/// <summary>
		/// Set only by CompleteWizardCommand; it tells OnFormClosing to let the close through and
		/// OnFormClosed to fire the callback.
		/// </summary>
		private bool m_doConnect = false;

		#endregion
		#region properties 

        public int PageCount { get { return m_pages == null ? 0 : m_pages.Count; } }

		/// <summary>
		/// True only for the on-premises integration back end, which adds password fields on the
		/// login page and the scenario page.
		/// </summary>
		public bool IsStandalone { get {
			return m_connectInfo != null && m_connectInfo.BackEnd != null && m_connectInfo.BackEnd == BackEndType.RenvarenOnPremisesIntegration;
		} }

		/// <summary>
		/// A missing ConnectInfo or back end means only the lead page is built and demo data is
		/// used.
		/// </summary>
		public bool DemoDataOnly { get {
			return m_connectInfo == null || m_connectInfo.BackEnd == null;
		} }

		#endregion
		#region constructor

		public ConnectForm(ConnectInfo connectInfo, Action<ConnectInfo> onWizardCompleted)
		{
			UsageLogger.LogUiNavigation("Connect DalveTo");

			m_doConnect = false;

			m_connectInfo = connectInfo;
			m_onWizardCompleted = onWizardCompleted;
			ICommand nextCommand = Command.Create(this, "Next", f => f.MoveNext());

			m_pages = new List<ConnectBasePage>();

			ConnectLeadPage lead = new ConnectLeadPage("ContactInformation");
            // Skip is wired only in demo mode, and the lead page adds its Skip link only when a
            // handler is attached before its Initialize runs.
            if (DemoDataOnly)
                lead.Skip += (s, e) =>
                {
                    m_connectInfo.Email = null;
                    // Skipping clears the email; with more pages it jumps forward without
                    // validation, and as the last page it completes without validating it.
                    if (m_pages.IndexOf(s as ConnectBasePage) < m_pages.Count - 1)
                        MoveNext(true);
                    else
                        CompleteWizardCommand(false);
                };

            m_pages.Add(lead);
            // The page order follows the back end: demo gives lead only, Salesforce gives lead and
            // the Salesforce scenario page, on-premises gives lead, login and scenario, and any
            // other back end gives lead and login.
            bool isSalesforce = m_connectInfo.BackEnd == BackEndType.Salesforce;
            if (!DemoDataOnly && !isSalesforce)
				m_pages.Add(new ConnectLoginPage("LoginInformation", IsStandalone, false));
			if (IsStandalone)
				m_pages.Add(new ConnectScenarioPage("ChooseScenario", schema => { m_connectInfo.Schema = schema; CompleteWizardCommand(); }));
            else if (isSalesforce)
                m_pages.Add(new SalesforceConnectScenarioPage("ChooseScenario", schema => { m_connectInfo.Schema = schema; CompleteWizardCommand(); }));


            if (m_pages.Count > 0)
			{
				// Every page but the last gets Next; the last gets Connect, although the scenario
				// page discards any primary command and completes through its links instead.
				for (int i = 0; i < m_pages.Count - 1; i++)
					m_pages[i].PrimaryCommand = nextCommand;
				m_pages[m_pages.Count - 1].PrimaryCommand = Command.Create(this, "Connect", f => f.CompleteWizardCommand());
			}
		}

		public static void OpenWizard(IForm parent, ConnectInfo connectInfo, Action<ConnectInfo> onWizardCompleted)
		{
			ConnectForm frm = new ConnectForm(connectInfo, onWizardCompleted);
			// With no pages, the callback runs at once with the unchanged info instead of showing
			// an empty form.
			if (frm.PageCount > 0)
				frm.ShowModal(parent);
			else if (onWizardCompleted != null)
				onWizardCompleted(connectInfo);
		}

        /// <summary>
        /// Non-Salesforce URLs continue straight away. For Salesforce, a missing client id after a
        /// failed secrets refresh stops here with an error, and otherwise a wait indicator stays up
        /// while a worker thread checks the organization.
        /// </summary>
        public static async void CheckNeedsToConnect(IForm parent, string url, Action onCheckComplete)
        {
            if (!SimpleLoginInfo.IsSalesforceLoginUrl(url))
            {
                onCheckComplete();
                return;
            }

            var salesforceLoggedIn = Configuration.Instance.Settings.IsConnectedToSalesforce;
            AppSecrets secrets = Configuration.Instance.Settings.ProtectedSettings.Secrets;

            // The secrets check applies only when already connected to Salesforce; refresh is
            // awaited first, and the client id is tested only if it fails.
            if (salesforceLoggedIn && !await secrets.RefreshAsync(AppSecretsType.Salesforce, false) && string.IsNullOrEmpty(secrets.SalesforceClientId))
            {
                parent.SayLocalizedText("Err.MissingAppSecrets");
                return;
            }

            IDisposable w = parent.ShowLocalizedWait("Msg.CheckOrgExists");
            Thread thread = new Thread(() => { CheckOrganizationConnected(parent, w, onCheckComplete); });
            thread.Start();
        }

		/// <summary>
		/// Runs on a worker thread, so every form call goes through InvokeOnUIThread. An
		/// unconnected organization opens the wizard, except for the Company marker value checked
		/// below, which reports an error; a connected one calls onCheckComplete.
		/// </summary>
		static void CheckOrganizationConnected(IForm parent, IDisposable pleaseWait, Action onCheckComplete)
		{
			try
			{
				ConnectInfo xrmConnectInfo = null;
				bool bIsConnected;
				try
				{
					bIsConnected = XrmService.OrganizationConnected(out xrmConnectInfo, Program.ServiceLogger);
				}
				finally
				{
					// Disposing in finally removes the wait indicator even when the organization
					// query throws.
					parent.InvokeOnUIThread(w => ((IDisposable)w).Dispose(), pleaseWait);
				}

				// Either show wizard window with collected information on UI thread,
				// or invoke callback in case we connected to an already existing organization
				parent.InvokeOnUIThread(a =>
				{
					if (!bIsConnected)
					{
                        if (xrmConnectInfo.Company == "RenvarenSfAddUserOnly")
                        {
							parent.InvokeOnUIThread(_ => parent.SayLocalizedText("CannotAddSfUserToOrg"));
							return;
                        }
						ConnectForm.OpenWizard(parent, xrmConnectInfo, info =>
						{
							IDisposable w = parent.ShowLocalizedWait("Msg.CreatingXrmOrganization");
							// The wizard callback starts a second worker thread with its own wait
							// indicator to create the organization with the collected info.
							Thread thread = new Thread(() => { ConnectOrganization(parent, w, xrmConnectInfo, onCheckComplete); });
							thread.Start();
						});
					}
					else
						onCheckComplete();
				});
			}
			catch (Exception ex)
			{
				parent.InvokeOnUIThread(a =>
				{
					string message = ex.Message;
                    // For Salesforce fault messages, only the faultstring part is shown, e.g.
                    // "Server Error: faultcode=sf:X|faultstring=Bad login|..." gives i just past
                    // "faultstring=", iEnd at the next '|', and the message "Bad login".
                    if (ex.Message.StartsWith("Server Error: faultcode=sf:"))
                    {
						int i = ex.Message.IndexOf("faultstring=") + 12;
                        int iEnd = i >= 12 ? ex.Message.IndexOf('|', i) : -1;
                        message = iEnd == -1 ? ex.Message.Substring(i) : ex.Message.Substring(i, iEnd - i);
                    }
					parent.SayText(message);
				});

				// The raw error is still reported to the unhandled-exception handler after the
				// user message is queued.
				Program.OnUnhandledException(ex, false);
			}
		}

		/// <summary>
		/// Runs on a worker thread; an empty or null error string from ExecuteConnect means
		/// success, and the wait indicator is disposed on the UI thread before either outcome.
		/// </summary>
		static void ConnectOrganization(IForm parent, IDisposable pleaseWait, ConnectInfo info, Action onCheckComplete)
		{
			string errMsg = SyncConnectXrm.ExecuteConnect(info, Program.ServiceLogger);
			parent.InvokeOnUIThread(_ =>
			{
				pleaseWait.Dispose();
				if (string.IsNullOrEmpty(errMsg))
					onCheckComplete();
				else
					parent.SayText(errMsg);
			});
		}
    	#endregion

		#region overrides

		protected override void Initialize()
		{
			// Pages must be initialized in list order so their views get matching indices in the
			// form.
			m_pages.ForEach(p => p.Initialize(m_form, m_connectInfo));
		}

		protected override void Load()
		{
			base.Load();

			// All views exist at once; only the first is made visible, and the others are shown
			// and hidden as SelectedViewIndex changes.
			for (int i = 0; i < m_pages.Count; i++)
				m_pages[i].Show(i == 0);
		}

		/// <summary>
		/// bForceMove bypasses the current page's CanMoveNext, which is how Skip advances past
		/// unfilled fields.
		/// </summary>
		private void MoveNext(bool bForceMove = false)
		{
			var projectionOrView = m_pages[m_form.SelectedViewIndex];
			if (bForceMove || projectionOrView.CanMoveNext())
			{
				projectionOrView.Show(false);
				// Pre-increment moves the form's selected view and picks the next page with the
				// same index.
				m_pages[++m_form.SelectedViewIndex].Show(true);
			}
		}

		private void CompleteWizardCommand(bool bValidateLastPage = true)
		{
			// Validation is skipped only for the Skip path; scenario links call this with
			// validation on.
			if (bValidateLastPage && !m_pages[m_form.SelectedViewIndex].CanMoveNext())
				return;
			if (DemoDataOnly)
				Synchronization.SetupOutgoingEmailMethod();
			// A missing network service counts as connected, and demo mode never needs the
			// network.
			if (DemoDataOnly || IsNetworkConnected())
			{
				m_doConnect = true;
				m_form.Close();
			}
			else
				m_form.SayLocalizedText("UnableToConnect");
		}

		protected override void OnFormClosing(object sender, CancelEventArgs e)
		{
			// Closing on the first page, or after completion, closes for real. On a later page it
			// hides the page, steps SelectedViewIndex back and cancels, so close acts as Back.
			if (m_doConnect || m_form.SelectedViewIndex == 0)
				return;

			m_pages[m_form.SelectedViewIndex].Show(false);
			m_pages[--m_form.SelectedViewIndex].Show(true);
			e.Cancel = true;
		}

		protected override void OnFormClosed(object sender, EventArgs e)
		{
			if (m_doConnect)
			{
				Action<ConnectInfo> onWizardCompleted = m_onWizardCompleted;
				m_onWizardCompleted = null;
				onWizardCompleted(m_connectInfo);
			}
			base.OnFormClosed(sender, e);
		}

		private bool IsNetworkConnected()
		{
			INetworkInfo nwInfo = Platform.GetService<INetworkInfo>();
			return nwInfo == null || nwInfo.IsConnected;
		}

		#endregion
	}

	#endregion

	#region ConnectBasePage

	/// <summary>
	/// Base for wizard pages: holds the form, this page's detail view and the shared ConnectInfo,
	/// and supplies title, commands, visibility and the privacy-consent gate.
	/// </summary>
	internal class ConnectBasePage
	{
		protected IForm m_form;
		protected IDetailView m_view;
		protected ConnectInfo m_connectInfo;

		protected ICommand m_primary;

		#region properties

		public string Title { get; private set; }
		public ICommand PrimaryCommand { 
			get { return m_primary; }
			set { SetPrimaryCommand(value); }
		}
		public ICommand SecondaryCommand { get; private set; }

		#endregion

		#region constructor

		public ConnectBasePage(string titleId)
		{
			Title = Localization.Get("Form", titleId);
			// GetHelpUrl is virtual and called from this constructor, so overrides run before the
			// derived constructor body and can only return values that do not depend on their own
			// fields.
			SecondaryCommand = GetHelpCommand();
		}

		#endregion

		#region overrides

		public virtual void Initialize(IForm form, ConnectInfo connectInfo)
		{
			m_form = form;
			m_connectInfo = connectInfo;
		}

		public virtual void SetPrimaryCommand(ICommand cmd)
		{
			m_primary = cmd;
		}

		/// <summary>
		/// A page without an item named PrivacyPolicyConsent passes. With one, only a boxed true
		/// passes, so the unchecked default false blocks moving on.
		/// </summary>
		public virtual bool CanMoveNext()
		{
			// First check if there is a privacy policy consent checkbox (see method AddPrivacyPolicy()).
			// The user is only allowed to continue if the consent box is checked.
			var policyConsent = m_view["PrivacyPolicyConsent"];
			if (policyConsent != null && !Equals(policyConsent.Value, true))
                return false;
			return true;
		}

		public virtual void Show(bool bShow)
		{
			// Showing a page pushes its title and commands onto the shared form, so the form
			// always reflects the visible page.
			if (bShow)
			{
				m_form.Caption = Title;
				m_form.PrimaryCommand = PrimaryCommand; 
				m_form.SecondaryCommand = SecondaryCommand;
				m_view.IsVisible = true;
			}
			else
				m_view.IsVisible = false;
		}

		#endregion

		#region methods
		public virtual string GetHelpUrl()
		{
			return null;
		}

		public ICommand GetHelpCommand()
		{
			var url = GetHelpUrl();
			return string.IsNullOrEmpty(url) ? null : Command.Create(this, "Help", p => Platform.Execute(PlatformAction.Browse, url));
		}

		protected static void SetItemsEnabled(IDetailView view, bool bEnabled)
		{
			for (int i = 0; i < view.Count; i++)
				view[i].IsEnabled = bEnabled;
		}

		protected bool CheckFieldsNotEmpty(IDetailView view)
		{
			bool ok = true;
			// Checks every item except the last one in the view, and keeps going after a failure
			// so that every empty text box gets its own error message.
			for (int i = 0; i < view.Count - 1; i++)
				ok &= ValidateItem(view[i]);
			return ok;
		}

		private bool ValidateItem(IDetailItem item)
		{
			// Only text boxes are checked; a null or empty string value fails, with the item's
			// label in the message.
			if (item is IDetailItemTextBox && string.IsNullOrEmpty(item.Value as string))
			{
				item.ErrorMessage = Localization.Format("Alert.FmtFieldNotEmpty", item.Label);
				return false;
			}
			return true;
		}

		public static void AddPrivacyPolicy(IDetailView dv)
		{
			var cf = ControllerFactory.Instance;

			// Privacy policy information
			IDetailItem separator = dv.CreateItem<IDetailItemSeparator>();
			separator.Label = Localization.Get("ConnectDalveTo.PrivacyPolicyText");
			dv.AddItem(separator, cf.WizardDetailsDetailItemStyle);

			// Privacy policy link
			var policyLink = dv.CreateItem<IDetailItemLink>();
			policyLink.Handler = new SimpleLinkItemHandler() { ClickCallback = (a, b) => { Platform.Execute(PlatformAction.Browse, "https://www.vendor.example/privacy-note"); } };
			policyLink.IsEnabled = false;
			policyLink.Value = Localization.Get("ConnectDalveTo.PrivacyPolicyLink");
			dv.AddItem(policyLink, cf.NoLabelDetailItemStyle);

			// Privacy policy consent
			var policyConsent = dv.CreateItem<IDetailItemCheckBox>();
			policyConsent.TextChecked = policyConsent.TextUnchecked = string.Empty;
			policyConsent.IsNullable = false;
			// Starting non-nullable and false forces an explicit check before CanMoveNext passes.
			policyConsent.Value = false;
			policyConsent.Label = Localization.Get("ConnectDalveTo.PrivacyPolicyConsent");
			policyConsent.Name = "PrivacyPolicyConsent";
			const string detailName = "PrivacyPolicyConsent";
			// The consent style is created once by cloning the default style and cached in the
			// factory's shared DetailStyles under the item name, so later pages reuse it.
			if (!cf.DetailStyles.TryGetValue(detailName, out var style))
			{
				style = cf.DefaultDetailItemStyle.Clone();
				style.LabelAutoHeight = true;
				style.LabelPosition = LabelPosition.AboveText;
				style.LabelHorizontalAlignment = ContentAlignment.Left;
				cf.DetailStyles.Add(detailName, style);
			}
			dv.AddItem(policyConsent, style);
		}
		#endregion
	}

	#endregion

	#region ConnectLeadPage

	internal class ConnectLeadPage : ConnectBasePage
	{
		#region events

		public event EventHandler Skip;

		#endregion
		#region constructor
		public ConnectLeadPage(string titleId)
			: base(titleId)
		{
		}

		#endregion
		#region overrides

		public override void Initialize(IForm form, ConnectInfo connectInfo)
		{
			m_view = form.AddDetailView();
			m_view.SetRedraw(false);

			// Binds the five ConnectInfo properties in this order, and the label lines below
			// depend on those indices 0 to 4.
			DetailViewBuilder.Setup(m_view, ControllerFactory.Instance.DefaultDetailItemStyle, typeof(ConnectInfo), "FullName", "Email", "Phone", "Company", "Country");

			m_view[0].Label = Localization.Get("ConnectDalveTo.FullName");
			m_view[1].Label = Localization.Get("Home.Email");
			m_view[2].Label = Localization.Get("Home.Phone");
			m_view[3].Label = Localization.Get("ConnectDalveTo.CompanyName");
			m_view[4].Label = Localization.Get("ConnectDalveTo.Country");

			SetItemsEnabled(m_view, true);
			
			// Privacy policy information
			AddPrivacyPolicy(m_view);

			// Skip option
			if (Skip != null)
			{
				IDetailItem separator = m_view.CreateItem<IDetailItemSeparator>();
				if (separator != null)
					m_view.AddItem(separator, ControllerFactory.Instance.DefaultDetailItemStyle);

				// The link is added after the consent checkbox, so CheckFieldsNotEmpty, which
				// skips the last item, leaves it out.
				IDetailItemLink skipLink = (IDetailItemLink)m_view.AddItem(typeof(IDetailItemLink), "Skip", "Skip", false, Localization.Get("ConnectForm", "Skip"), ControllerFactory.Instance.NoLabelDetailItemStyle, false);
				skipLink.IsEnabled = false;
				skipLink.Handler = new SimpleLinkItemHandler() { ClickCallback = (o, t) => OnSkip() };
			}

			// The data source is set after all items are added; base.Initialize runs last, so
			// m_form and m_connectInfo are unset while the view is built.
			m_view.DataSource = connectInfo;
			m_view.ItemChanged += View_ItemChanged;
			
			m_view.SetRedraw(true);

			base.Initialize(form, connectInfo);
		}

		public override bool CanMoveNext()
		{
			// Order: all text fields filled, then a syntactically valid email, then the consent
			// check from the base page.
			if (CheckFieldsNotEmpty(m_view))
			{
				string email = (string)m_view["Email"].Value;
				if (email != null && Regex.IsMatch(email.Trim(),
					@"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@" +
					@"(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z",
					RegexOptions.IgnoreCase))
					return base.CanMoveNext();

				string error = Localization.Get("Err", "NotAnEmail");
				m_form.SayText(error);
				m_view["Email"].ErrorMessage = error;
			}
			else
				m_form.SayText(Localization.Get("Err", "FillAllFields"));

			return false;
		}

		protected void OnSkip()
		{
			UsageLogger.LogUiCommand("SkipRegistration", nameof(ConnectForm));
			if (Skip != null)
				Skip(this, EventArgs.Empty);
		}

		private void View_ItemChanged(object sender, DetailViewItemArgs e)
		{
			// Any edit clears that item's error, so a message from a failed CanMoveNext disappears
			// once the user changes the field.
			e.Item.ErrorMessage = null;
		}
		#endregion
	}

	#endregion

	#region ConnectLoginPage

	internal class ConnectLoginPage : ConnectBasePage
	{
		private bool m_bEditUserName;
		private bool m_bIsStandalone;

		public ConnectLoginPage(string titleId, bool bIsStandalone, bool bEditUserName)
			: base(titleId)
		{
			m_bIsStandalone = bIsStandalone;
			m_bEditUserName = bEditUserName;
		}

		/// <summary>
		/// Organization, URL and user name come from ConnectInfo and start disabled. In standalone
		/// mode two password boxes are added, organization is enabled and user name is enabled only
		/// if requested.
		/// </summary>
		public override void Initialize(IForm form, ConnectInfo connectInfo)
		{
			m_view = form.AddDetailView();
			m_view.SetRedraw(false);

			DetailViewBuilder.Setup(m_view, ControllerFactory.Instance.DefaultDetailItemStyle, typeof(ConnectInfo), "OrganizationName", "Url", "UserName");

			m_view[0].Label = Localization.Get("LoginInfo.Organization");
			m_view[1].Label = Localization.Get("LoginInfo.Url");
			m_view[2].Label = Localization.Get("LoginInfo.UserName");

			SetItemsEnabled(m_view, false);
			if (m_bIsStandalone)
			{
				IDetailItemTextBox password = (IDetailItemTextBox)m_view.AddItem(typeof(IDetailItemTextBox), "Password", Localization.Get("LoginInfo.Password"), false, null, ControllerFactory.Instance.DefaultDetailItemStyle, false);
				// Only Password is bound to ConnectInfo; ConfirmPassword has no data member and is
				// used only for the comparison in CanMoveNext.
				password.DataMember = "Password";
				password.IsPassword = true;

				((IDetailItemTextBox)m_view.AddItem(typeof(IDetailItemTextBox), "ConfirmPassword", Localization.Get("ConnectDalveTo.ConfirmPassword"), false, null, ControllerFactory.Instance.DefaultDetailItemStyle, false)).IsPassword = true;
				m_view[0].IsEnabled = true;
				m_view[2].IsEnabled = m_bEditUserName;
			}

			IDetailItem separator = m_view.CreateItem<IDetailItemSeparator>();
			separator.Label = m_bIsStandalone ? Localization.Get("ConnectDalveTo.LoginInfoSeparatorStandalone") + "\n" +
				Localization.Get("Err.PasswordNotComplex") : Localization.Get("ConnectDalveTo.LoginInfoSeparator");
			m_view.AddItem(separator, ControllerFactory.Instance.WizardDetailsDetailItemStyle);

			m_view.DataSource = connectInfo;
			m_view.SetRedraw(true);

			base.Initialize(form, connectInfo);
		}

		public override bool CanMoveNext()
		{
			if (CheckFieldsNotEmpty(m_view))
			{
				// Outside standalone mode the password checks are skipped. Otherwise an ordinal,
				// case-sensitive match is required before the complexity check.
				if (!m_bIsStandalone || string.CompareOrdinal((string)m_view["Password"].Value, (string)m_view["ConfirmPassword"].Value) == 0)
				{
					if (!m_bIsStandalone || IsComplexPassword((string)m_view["Password"].Value))
						return base.CanMoveNext();
					m_form.SayText(Localization.Get("Err.PasswordNotComplex"));
					return false;
				}

				string error = Localization.Get("Err", "PasswordsMustMatch");
				m_form.SayText(error);
				m_view["ConfirmPassword"].ErrorMessage = error;
			}
			else
				m_form.SayText(Localization.Get("Err", "FillAllFields"));


			return false;
		}

		// Password must have at least 8 chars incl. an uppercase letter, a digit and a non-alphanumeric char
		private static bool IsComplexPassword(string password)
		{
			// E.g. "Secret#99" passes, "secret#99" fails for lack of an uppercase letter and
			// "Sec#9" fails for length.
			return Regex.IsMatch(password, @"^(?=.*[0-9])(?=.*[A-Z])(?=.*[^0-9A-Za-z]).{8,}$");
		}

		public override void Show(bool bShow)
		{
			if (bShow)
			{
				// An empty user name defaults to the email from the lead page, and the value is
				// written into the view item directly when the page is shown.
				if (string.IsNullOrEmpty(m_connectInfo.UserName)) 
					m_connectInfo.UserName = m_connectInfo.Email;
				m_view["UserName"].Value = m_connectInfo.UserName;
			}
			base.Show(bShow);
		}

		public override string GetHelpUrl()
		{
			return "http://www.vendor.example/mobilecrm/crm-server.aspx";
		}
	}

	#endregion

	#region ConnectScenarioPage

	internal class ConnectScenarioPage : ConnectBasePage
	{
		/// <summary>
		/// Called with the chosen schema by one of the three links; ConnectForm stores it in
		/// ConnectInfo and completes the wizard.
		/// </summary>
		private Action<RegistrationSchemaType> m_onScenarioChosen;
		
		public ConnectScenarioPage(string titleId, Action<RegistrationSchemaType> onScenarioChosen)
			: base(titleId)
		{
			m_onScenarioChosen = onScenarioChosen;
		}

		public override void Initialize(IForm form, ConnectInfo connectInfo)
		{
			m_view = form.AddDetailView();
			m_view.SetRedraw(false);
 
			// Header
			IDetailItem separatorHeader = m_view.CreateItem<IDetailItemSeparator>();
			separatorHeader.Label = Localization.Get("ConnectDalveTo.HowToUseTheApp");
			m_view.AddItem(separatorHeader, ControllerFactory.Instance.WizardHeaderDetailItemStyle);

			// Sales
			IDetailItemLink schemaSalesLink = (IDetailItemLink)m_view.AddItem(typeof(IDetailItemLink), "Sales", "Sales", false, Localization.Get("ConnectDalveTo.Sales"), ControllerFactory.Instance.NoLabelDetailItemStyle, false);
			schemaSalesLink.IsEnabled = false;
			schemaSalesLink.Handler = new SimpleLinkItemHandler() { ClickCallback = (o, t) => m_onScenarioChosen(RegistrationSchemaType.Common) };
			IDetailItem separatorSales = m_view.CreateItem<IDetailItemSeparator>();
			separatorSales.Label = Localization.Get("ConnectDalveTo.SalesSeparator");
			m_view.AddItem(separatorSales, ControllerFactory.Instance.WizardDetailsDetailItemStyle);

			// Field service
			IDetailItemLink schemaFieldServiceLink = (IDetailItemLink)m_view.AddItem(typeof(IDetailItemLink), "FieldService", "Field Service", false, Localization.Get("ConnectDalveTo.FieldService"), ControllerFactory.Instance.NoLabelDetailItemStyle, false);
			schemaFieldServiceLink.IsEnabled = false;
			schemaFieldServiceLink.Handler = new SimpleLinkItemHandler() { ClickCallback = (o, t) => m_onScenarioChosen(RegistrationSchemaType.FieldService) };
			IDetailItem separatorFieldService = m_view.CreateItem<IDetailItemSeparator>();
			separatorFieldService.Label = Localization.Get("ConnectDalveTo.FieldServiceSeparator");
			m_view.AddItem(separatorFieldService, ControllerFactory.Instance.WizardDetailsDetailItemStyle);

			// Consumer Apps
			IDetailItemLink schemaConsumerLink = (IDetailItemLink)m_view.AddItem(typeof(IDetailItemLink), "ConsumerApps", "Consumer Apps", false, Localization.Get("ConnectDalveTo.ConsumerApps"), ControllerFactory.Instance.NoLabelDetailItemStyle, false);
			schemaConsumerLink.IsEnabled = false;
			schemaConsumerLink.Handler = new SimpleLinkItemHandler() { ClickCallback = (o, t) => m_onScenarioChosen(RegistrationSchemaType.ConsumerAppResource) };
			IDetailItem separatorConsumer = m_view.CreateItem<IDetailItemSeparator>();
			separatorConsumer.Label = Localization.Get("ConnectDalveTo.ConsumerAppsSeparator");
			m_view.AddItem(separatorConsumer, ControllerFactory.Instance.WizardDetailsDetailItemStyle);

			m_view.SetRedraw(true);

			base.Initialize(form, connectInfo);
		}

		/// <summary>
		/// Ignoring the command leaves the form with no primary button on this page, so finishing
		/// goes only through a scenario link.
		/// </summary>
		public override void SetPrimaryCommand(ICommand cmd)
		{
			// this page should not have a primary command
			m_primary = null;
		}

		public override string GetHelpUrl()
		{
			return "http://www.vendor.example/#usecases";
		}
	}

	#endregion
}
