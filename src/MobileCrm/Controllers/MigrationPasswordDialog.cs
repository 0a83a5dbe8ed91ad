/*
 * Shows a modal form that asks for the password used to encrypt local data, prefilled with the
 * current one. EditPassword creates the controller and shows it over a parent form. Initialize
 * builds a message, a masked password box and Sync and Cancel buttons. Sync accepts only passwords
 * of six or more characters and passes them through Exit to the callback. Cancel passes null.
 */
using MobileCrm.UI;
using Renvaren.UI;
using System;

namespace MobileCrm.Controllers
{
	internal class MigrationPasswordDialog : FormController
	{
		Action<string> _callback;

		Renvaren.UI.IDetailView m_detailView;
		string m_password;

		/// <summary>
		/// The callback receives the accepted password, or null when the user cancels.
		/// </summary>
		public static void EditPassword(Renvaren.UI.IForm parent, string password, Action<string> callback)
		{
			new MigrationPasswordDialog(password, callback).ShowModal(parent);
		}

		public MigrationPasswordDialog(string password, Action<string> callback)
		{
			DisposeOnClose = true;
			m_password = password;
			_callback = callback;
		}

		private void Exit(string new_pwd)
		{
			// The form is closed before the callback runs. A null callback just closes the form.
			m_form.Close();
			_callback?.Invoke(new_pwd);
		}

		protected override void Initialize()
		{
			m_form.Caption = Localization.Get("*** Migration 2/2 ***");

			m_detailView = m_form.AddDetailView();
			// Redraw is suspended while items are added and turned back on once the layout is
			// complete.
			m_detailView.SetRedraw(false);

			// Changes are made to clones of the factory's default style. With no default style,
			// both label and message stay null.
			var label = ControllerFactory.Instance.DefaultDetailItemStyle?.Clone();
			if (label != null)
			{
				label.LabelAutoWidth = true;
				label.AutoCorrect = false;
			}

			// The message style starts from the label clone, so it keeps auto width and no
			// autocorrect, and then gets a top-placed, multi-line label.
			var message = label?.Clone();
			if (message != null)
			{
				message.LabelPosition = Renvaren.UI.LabelPosition.Top;
				message.LabelHorizontalAlignment = Renvaren.UI.ContentAlignment.MiddleLeft;
				message.LabelAutoHeight = true;
				message.LabelFontWeight = Renvaren.UI.FontWeight.Regular;
				message.IsMultiLine = true;
			}
			//don't localize
			AddSeparator("\nPlease update the password, which will be used to encrypt local data.\nYou may keep the old password if you wish so."
					, message);

			var pwdEditor = (Renvaren.UI.IDetailItemTextBox)m_detailView.AddItem(typeof(String), "pwd", "Password", false, m_password, label);
			pwdEditor.IsPassword = true;

			var separatorStyle = ControllerFactory.Instance.GetStyle("Button");

			var btnSync = m_detailView.CreateItem<Renvaren.UI.IDetailItemButton>();
			btnSync.ClickText = "Sync";
			btnSync.Handler = new SimpleLinkItemHandler() {ClickCallback = Sync};
			m_detailView.InsertItem(m_detailView.Count, btnSync, separatorStyle);

			var btnCancel = m_detailView.CreateItem<Renvaren.UI.IDetailItemButton>();
			btnCancel.ClickText = "Cancel";
			btnCancel.Handler = new SimpleLinkItemHandler() {ClickCallback = (sender, x) => Exit(null)};
			m_detailView.InsertItem(m_detailView.Count, btnCancel, separatorStyle);

			// The primary command runs the same Sync as the button and passes a null sender.
			m_form.PrimaryCommand = Command.Create(this, "Sync", f => Sync(null, false));
			// Toggles masking so the user can check what was typed.
			m_form.SecondaryCommand = Command.Create(m_form, "Info", f => { pwdEditor.IsPassword = !pwdEditor.IsPassword;});
			m_form.IsCloseVisible = false;

			// The group sizes 1, 1 and 2 match the items added: the message, the password box and
			// the two buttons.
			m_detailView.SetupGroups(1, 1, 2);
			m_detailView.SetRedraw(true);
			m_detailView.StartEditItem(m_detailView.IndexOf("pwd"));

			base.Initialize();
		}

		protected void AddSeparator(string name, Renvaren.UI.IDetailViewItemStyle style)
		{
			var separator = m_detailView.CreateItem<Renvaren.UI.IDetailItemSeparator>();
			separator.Name = name;
			separator.Label = name;
			m_detailView.AddItem(separator, style);
		}


		private void Sync(object sender, bool x)
		{
			m_password =  (string)m_detailView["pwd"].Value;
			// A five-character entry is refused with a localized message and the form stays open.
			// Six characters are accepted.
			if (m_password.Length < 6)
			{
				m_form.SayLocalizedText("PasswordWeak");
				return;
			}
			Exit(m_password);
		}
	}
}
