/*
 * Asks for the old password and for the new one twice, checks them locally, sends the change to
 * the server and reports the result. The click handler of the submit link runs the checks in
 * order, then blocks behind a wait indicator while the request runs. On success it calls the
 * constructor's callback with the new password and closes the form.
 */
using System;
using System.Linq;
using System.Security.Authentication;
using System.Threading.Tasks;
using MobileCrm.Data;
using MobileCrm.Data.WebService;
using MobileCrm.Data.WebService.Xrm;
using MobileCrm.UI;
using MobileCrm.UI.Controllers;
using Renvaren.UI;

namespace MobileCrm.Controllers
{
    public class ChangePasswordForm : FormController
    {
        IDetailView m_view = default;

        IDetailItemTextBox m_oldPassword;
        IDetailItemTextBox m_newPassword;
        IDetailItemTextBox m_reNewPassword;

        /// <summary>
        /// Called only after the server has confirmed the change and the user has dismissed the
        /// success box.
        /// </summary>
        Action<string> m_onPasswordChanged;

        public ChangePasswordForm(Action<string> func)
        {


            m_onPasswordChanged = func;
        }

        protected override void Initialize()
        {
            m_form.Caption = Localization.Get("ChangePassword.Caption");
            m_view = m_form.AddDetailView();

            var style = GetDefaultStyle();

            m_oldPassword = (IDetailItemTextBox)m_view.CreateItem(typeof(IDetailItemTextBox));
            m_newPassword = (IDetailItemTextBox)m_view.CreateItem(typeof(IDetailItemTextBox));
            m_reNewPassword = (IDetailItemTextBox)m_view.CreateItem(typeof(IDetailItemTextBox));

            m_oldPassword.Label = Localization.Get("ChangePassword.OldPassword");
            m_newPassword.Label = Localization.Get("ChangePassword.NewPassword");
            m_reNewPassword.Label = Localization.Get("ChangePassword.RePassword");

            m_oldPassword.IsPassword = true;
            m_newPassword.IsPassword = true;
            m_reNewPassword.IsPassword = true;

            m_view.AddItem(m_oldPassword, style);
            m_view.AddItem(m_newPassword, style);
            m_view.AddItem(m_reNewPassword, style);

            var changePasswordButton = m_view.AddItem<IDetailItemLink>("ChangePassword", null, false, Localization.Get("ChangePassword.Submit"), style);
            {
                changePasswordButton.IsEnabled = false;
                changePasswordButton.Handler = new SimpleLinkItemHandler()
                {
                    ClickCallback = OnChangePasswordLinkClick
                };
                changePasswordButton.IsVisible = true;
            }
        }

        /// <summary>
        /// Clones the shared default style so that turning on automatic label width and turning off
        /// autocorrect does not change other views; a null default is returned as it is.
        /// </summary>
        private IDetailViewItemStyle GetDefaultStyle()
        {
            var style = ControllerFactory.Instance.DefaultDetailItemStyle;
            if (style is object)
            {
                style = style.Clone();
                style.LabelAutoWidth = true;
                style.AutoCorrect = false;
            }
            return style;
        }

        void OnChangePasswordLinkClick(object sender, bool e)
        {
            var oldPasswordValue = m_oldPassword.Value as string;
            var newPasswordValue = m_newPassword.Value as string;
            var reNewPasswordValue = m_reNewPassword.Value as string;

            // The checks stop at the first failure, each showing its own message: all three fields
            // filled, the repeat equal to the new password, and the new password different from
            // the old one.
            if (string.IsNullOrEmpty(oldPasswordValue) || string.IsNullOrEmpty(newPasswordValue) || string.IsNullOrEmpty(reNewPasswordValue))
            {
                m_form.SayText(Localization.Get("ChangePassword.Required"));
                return;
            }

            if (newPasswordValue != reNewPasswordValue)
            {
                m_form.SayText(Localization.Get("ChangePassword.SamePassword"));
                return;
            }

            if (oldPasswordValue == newPasswordValue)
            {
                m_form.SayText(Localization.Get("ChangePassword.NewPasswordMustDifferent"));
                return;
            }
            var serverMessage = "";
            // The request runs synchronously inside the please-wait scope, so the indicator is
            // removed once the server answers or the call throws.
            using (base.Form.ShowPleaseWait(Localization.Get("ChangePassword.Waiting")))
            {
                serverMessage =  SendChangePasswordRequest(newPasswordValue, oldPasswordValue);
            }
            

            // A null or empty message from the service counts as success; anything else is shown
            // to the user and passed to Program.OnUnhandledException.
            if (!string.IsNullOrEmpty(serverMessage))           // Report Failure from Server
            {

                string dialogMessage = "Change server password failed: " + serverMessage + "\n\nWe did not get server confirmation, hence the App still uses old password. If the next sync fails to connect, try to enter new password in Setup form manually.";
                this.Form.SayText(dialogMessage);
                Program.OnUnhandledException(dialogMessage, false);   // write to debug log
                return;
            }

            // success (no message)
            base.Form.MessageBox(x =>       //"Close form" button
            {
                // The caller receives the new password before the form closes.
                m_onPasswordChanged(newPasswordValue);
                CloseForm();
            }, 
                "Alert.PassChanged", 
                null, new[] { "Ok" });

        }

        string SendChangePasswordRequest(string newPass, string oldPass)
        {
            // Runs the service call on a thread pool task and blocks the calling thread on Result
            // until it finishes; an exception from the service surfaces as an AggregateException.
            return Task.Run(() => XrmService.ChangePassword(newPass, oldPass)).Result;
        }
    }
}
