using System;
using System.Linq;
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.Data.Integration;
using MobileCrm.Model;
using MobileCrm.UI;

namespace MobileCrm.Controllers
{
	/// <summary>
	/// Asks for the recipients of a report before it is requested. One form is shared by the reports
	/// of an appointment: Show puts the next report into the open form, Close ends it.
	/// </summary>
	public class EmailCompositeForm : FormController
	{
		static EmailCompositeForm s_current;

		report m_report;
		Action<DynamicEntity> m_callback;
		IDetailView m_detailView;

		public static void Show(report entityReport, Action<DynamicEntity> callback)
		{
			var form = s_current;
			if (form == null)
				s_current = form = new EmailCompositeForm();
			form.m_report = entityReport;
			form.m_callback = callback;
			if (form.m_detailView == null)
				form.Show();
			else
				form.ShowReport();
		}

		public static void Close()
		{
			s_current?.CloseForm();
		}

		/// <summary>
		/// An address list (separated by ';' or ',') is valid when every entry is an e-mail address.
		/// </summary>
		public static bool Validate(string email)
		{
			var addresses = (email ?? string.Empty).Split(';', ',').Select(a => a.Trim()).Where(a => a.Length > 0).ToArray();
			return addresses.Length > 0 && addresses.All(EmailService.ValidateEmail);
		}

		protected override void Initialize()
		{
			base.Initialize();
			m_detailView = (IDetailView)m_form.CreateView(typeof(IDetailView));
			m_detailView.AddItem(typeof(string), "email", Localization.Get("report.email"), false, null, ControllerFactory.Instance.DefaultDetailItemStyle);
			m_detailView.DataSource = new object();
			m_form.PrimaryCommand = Command.Create(this, "Send", f => f.OnSend());
			ShowReport();
		}

		void ShowReport()
		{
			m_form.Caption = m_report.name;
			m_detailView["email"].Value = m_report.email;
		}

		void OnSend()
		{
			var email = m_detailView["email"].Value as string;
			if (!Validate(email))
			{
				m_form.SayText(Localization.Get("Alert.InvalidEmail"));
				return;
			}
			m_report.email = email;
			m_report.Save();
			m_callback?.Invoke(m_report);
		}

		protected override void OnFormClosed(object sender, EventArgs e)
		{
			if (s_current == this)
				s_current = null;
			base.OnFormClosed(sender, e);
		}
	}
}
