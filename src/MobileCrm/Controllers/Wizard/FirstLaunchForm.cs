/*
 * Presents the first-launch choice between signing in as an internal user, signing in as an
 * external user, or trying demo data, and reports the outcome through a callback. Initialize
 * builds a detail list of headers and links, and each link closes with a fixed choice through
 * CloseWithResult. Either sign-in choice opens a login form, whose result is forwarded to the
 * callback. The demo choice reports null, closes this form and offers the lead form instead.
 */
using System;
using MobileCrm.Data.Logging;
using MobileCrm.Data.Logging.Usage;

namespace MobileCrm.Controllers.Wizard
{
    using Renvaren.UI;
    using MobileCrm.UI;

    internal class FirstLaunchForm : FormController
    {
        private IForm m_parent;
        private Action<int?> m_onWizardCompleted;
        private bool m_bIsFirstLaunch;

        /// <summary>
        /// App_Started is logged only when this is the first launch; the navigation event is logged
        /// every time the form is created.
        /// </summary>
        public FirstLaunchForm(IForm parent, bool bIsFirstLaunch, Action<int?> onWizardCompleted)
        {
            if (bIsFirstLaunch)
            {
                UsageLogger.LogServiceOperation(UsageEventCategory.App_Started);
            }

            UsageLogger.LogUiNavigation("Open First Launch Form");

            m_onWizardCompleted = onWizardCompleted;
            m_bIsFirstLaunch = bIsFirstLaunch;
            m_parent = parent;
        }
        public static void Show(IForm parent, bool bIsFirstLaunch, Action<int?> onClose)
        {
            var form = new FirstLaunchForm(parent, bIsFirstLaunch, onClose);
            form.ShowModal(parent);
        }

        protected override void Initialize()
        {
            IDetailView view = m_form.AddDetailView();
            // Redraw is paused while the items are added and is resumed once all of them are in
            // place.
            view.SetRedraw(false);

            CreateSeparator(view, "ExistingHeader", ControllerFactory.Instance.WizardHeaderDetailItemStyle);

            CreateLinkItem(view, "InternalUser", ControllerFactory.Instance.NoLabelDetailItemStyle, FirstLaunchDialogResult.InternalUser);
            CreateLinkItem(view, "ExternalUser", ControllerFactory.Instance.NoLabelDetailItemStyle, FirstLaunchDialogResult.ExternalUser);

            CreateSeparator(view, "ExistingInfo", ControllerFactory.Instance.WizardDetailsDetailItemStyle);

            // The demo entry exists only on first launch, and the close button is hidden then, so
            // the user has to pick one of the links.
            if (m_bIsFirstLaunch)
            {
                CreateLinkItem(view, "TryDemo", ControllerFactory.Instance.NoLabelDetailItemStyle, FirstLaunchDialogResult.SkipAndUseDemoData);
                CreateSeparator(view, "DemoDataInfo", ControllerFactory.Instance.WizardDetailsDetailItemStyle);
            }

            view.SetRedraw(true);

            m_form.Caption = Localization.Get("Form", "WelcomeLabel");
            m_form.IsCloseVisible = !m_bIsFirstLaunch;
        }

        private void CreateSeparator(IDetailView view, string labelLocId, IDetailViewItemStyle style)
        {
            IDetailItem separator = view.CreateItem(typeof(IDetailItemSeparator));
            separator.Label = Localization.Get("FirstLaunchForm", labelLocId);
            view.AddItem(separator, style);
        }

        private void CreateLinkItem(IDetailView view, string id, IDetailViewItemStyle style, FirstLaunchDialogResult dialogResult)
        {
            var item = (IDetailItemLink)view.AddItem(
                typeof(IDetailItemLink),
                id, id, false,
                Localization.Get("FirstLaunchForm", id),
                style, false);
            // Every link is enabled, so each entry choice can be used.
            item.IsEnabled = true;
            item.Handler = new SimpleLinkItemHandler()
            {
                ClickCallback = (o, t) => CloseWithResult(dialogResult)
            };

        }

        private void CloseWithResult(FirstLaunchDialogResult result)
        {
            // The login result is forwarded to the callback even when it is null. This form closes
            // only when the result has a value, so a cancelled login leaves the choice open.
            if (result == FirstLaunchDialogResult.InternalUser || result == FirstLaunchDialogResult.ExternalUser)
            {
                var settings = Configuration.Instance.Settings;
                var addWizard = new LoginForm(m_parent, settings, (loginResult) =>
                    {
                        m_onWizardCompleted(loginResult);

                        if (loginResult.HasValue)
                        {
                            m_parent.InvokeOnUIThread(delegate
                            {
                                m_form.Close();
                            });

                        }
                    });
                SimpleLoginInfo login = null;

                // External users get a preset login with user mode Standard, the same fixed text
                // as both user name and password, and the password saved. Internal users get no
                // preset.
                if (result == FirstLaunchDialogResult.ExternalUser)
                {
                    login = new SimpleLoginInfo();
                    login.UserMode = UserMode.Standard;
                    login.UserLogin = login.Password = "anonymous";
                    login.SavePassword = true;
                }

                addWizard.ForcedLogin = login;

                addWizard.ShowModal(m_parent);
            }

            else if (result == FirstLaunchDialogResult.SkipAndUseDemoData)
            {
                UsageLogger.LogUiCommand("SkipAndUseDemoData", "FirstLaunchForm");

                // The callback gets null to mark that no login took place. Then, on the UI thread,
                // this form closes and the lead form is offered.
                m_onWizardCompleted(null);

                m_parent.InvokeOnUIThread(delegate
                {
                    m_form.Close();

                    CollectLeadForm.TryShow(m_parent);
                });
            }
        }


    }
}
