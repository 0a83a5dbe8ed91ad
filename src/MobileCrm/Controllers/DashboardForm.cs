using System;
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.UI;

namespace MobileCrm.Controllers
{
	/// <summary>
	/// The home "@Dashboard" item: the lists of the enabled home entities; a component's header
	/// opens it alone on a full screen (SingleComponentForm).
	/// </summary>
	public class DashboardForm : BaseDashboardForm
	{
		internal SingleComponentForm m_childForm;

		protected override void Initialize()
		{
			m_form.Caption = Localization.Get("Dashboard");
			foreach (string name in ControllerRegister.HomeFormItems)
			{
				if (name[0] != '@' && Metadata.IsEntityEnabled(name))
					AddView(name, null);
			}
			base.Initialize();
			if (m_grid != null)
				m_grid.HeaderClick += OnHeaderClick;
		}

		private void OnHeaderClick(object sender, HeaderClickEventArgs e)
		{
			string[] line;
			if (m_childForm != null || e.View == null || !m_lines.TryGetValue(e.View, out line))
				return;
			m_childForm = new SingleComponentForm(this, line[0], line[1]);
			m_childForm.Show();
		}
	}
}
