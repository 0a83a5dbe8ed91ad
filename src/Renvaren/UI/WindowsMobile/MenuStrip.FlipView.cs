using System;
using System.Linq;
using System.Windows.Forms;

namespace Renvaren.UI.WindowsMobile
{
	/// <summary>
	/// A panel with flipable views.
	/// </summary>
	public class FlipView : Panel, IFlipView, IView, IThemeable, IInternalFilterView, IFormTabView
	{
        /// <summary>
        /// Inserts a view into the flip view.
        /// </summary>
        /// <param name="index">The index at which to insert the view.</param>
        /// <param name="view">The view to insert.</param>
        public void InsertView(int index, object view)
		{
			// Any out-of-range index appends instead of throwing. The index is stored in Tag,
			// which SelectView later matches.
			if (index < 0 || index >= this.Controls.Count)
				index = this.Controls.Count;
			foreach (Control existing in this.Controls)
				if (existing.Tag is int && (int)existing.Tag >= index)
					existing.Tag = (int)existing.Tag + 1;

			Control ctrl = (Control)view;
			ctrl.Dock = DockStyle.Fill;
			ctrl.Tag = index;
			this.Controls.Add(ctrl);

			// Caption changes are forwarded only while the sending view is the selected one.
			var iView = view as IInternalFilterView;
			if(iView != null)
				iView.CaptionChanged +=filterView_CaptionChanged;
		}
		void filterView_CaptionChanged(object sender, EventArgs e)
		{
			if (sender == this.SelectedView)
			{
				OnCaptionChanged();
			}
		}

		/// <summary>
		/// The index of the selected view.
		/// </summary>
		public int SelectedViewIndex
		{
			// The selected view is the control at index 0 of Controls, the one brought to front
			// last; this throws when there are no views.
			get { return (int)this.Controls[0].Tag; }
			set { SelectView(value, true); }
		}

		/// <summary>
		/// The selected view.
		/// </summary>
		public IView SelectedView
		{
			get { return (IView)this.Controls[0]; }
		}

		/// <summary>
		/// Selects the specified view.
		/// </summary>
		/// <param name="viewIndex">The index of the view to select.</param>
		/// <param name="animate">Determines whether to animate the transition.</param>
		public void SelectView(int viewIndex, bool animate)
		{
			// Throws when no view has this Tag. The animate argument is not used.
			this.Controls.Cast<Control>().First(c => viewIndex.Equals(c.Tag)).BringToFront();
			OnCaptionChanged();
		}

		/// <summary>
        /// The form this view is displayed in.
        /// </summary>
        public IForm Form { get; set; }

        private bool m_isVisible = true;
        /// <summary>
        /// Gets or sets  whether this screen is visible.
        /// </summary>
        public bool IsVisible
        {
            get { return m_isVisible; }
            // Visible is set before the notification, so it already reports the new value.
            set { this.Visible = m_isVisible = value; BaseForm.NotifyChildVisibleChanged(this); }
        }

        void IThemeable.OnThemeChanged()
        {
            foreach (var c in this.Controls)
            {
                (c as IThemeable)?.OnThemeChanged();
            }
        }

        public IFilterView View { get { return this.SelectedView as IFilterView; } }
		string IView.Name { get { return this.Name; } }
		/// <summary>
		/// Raised when the caption of this flip view has changed. This can happen if the selected view changes its
		/// caption, or if another view is selected.
		/// </summary>
		public event EventHandler CaptionChanged;

		private void OnCaptionChanged()
		{
			if (CaptionChanged != null)
				CaptionChanged(this, EventArgs.Empty);
		}
		public void OnFilterChanged(object sender, FilterChangedEventArgs args)
		{
			var iView = this.SelectedView as IInternalFilterView;
			if (iView != null)
				iView.OnFilterChanged(sender, args);
		}
		public string IconName { get; set; }
		public bool HideIcon { get; set; }
		public string TabLabel { get { return this.Text; } set { this.Text = value; } }
	}
}
