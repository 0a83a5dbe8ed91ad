/*
 * Shows one dashboard view full screen in its own maximized form, captioned with that view's
 * label, and clears the parent dashboard's child-form reference once the form closes.
 */
using Renvaren.UI;
using System;

namespace MobileCrm.Controllers
{
	/// <summary>
	/// Holds a single component on a clean screen.
	/// </summary>
	public class SingleComponentForm : BaseDashboardForm
	{
		/// <summary>
		/// Kept from the constructor until Initialize passes it, with the custom name, to AddView.
		/// </summary>
		private string m_configurationLine;
		private string m_customName;
		private DashboardForm m_parent;

		public SingleComponentForm(DashboardForm parent, string configurationLine, string customName)
		{
			m_configurationLine = configurationLine;
			m_customName = customName;
			m_parent = parent;
		}

		#region implementation
		protected override void Initialize()
		{
			m_form.PlacementPolicy = FormPlacementPolicy.FullScreen;
			m_form.CanMaximize = true;
			m_form.Maximize();

			m_form.FormClosing += (s, e) =>
			{
				((IForm)s).Maximize(false, false);
			};

			// The single view is added before base.Initialize runs.
			AddView(m_configurationLine, m_customName);

			base.Initialize();
		}

		protected override void InsertView(object view, int column, int row, int colSpan, int rowSpan, string label)
		{
			// Each inserted view's label becomes the caption, so with one view the title is that
			// view's label.
			m_form.Caption = label;

			base.InsertView(view, column, row, colSpan, rowSpan, label);
		}

		protected override void OnFormClosed(object sender, EventArgs e)
		{
			// Writes the parent's field directly, so the parent stops referring to this form after
			// it closes.
			m_parent.m_childForm = null;

			base.OnFormClosed(sender, e);
		}
		#endregion
	}
}
