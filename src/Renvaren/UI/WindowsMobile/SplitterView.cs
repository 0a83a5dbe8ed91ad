/*
 * Hosts one IView in each panel of a SplitContainer and keeps the split either at a stored
 * fraction or fitted to a detail view's content. In horizontal orientation with Mode First or
 * Second, the DetailViewEx in the chosen panel gets SizeToFit, and its DocumentSizeChanged event
 * moves the splitter to fit the content, capped at half the height. That panel is fixed and the
 * splitter locked. When RelativeSplitPosition has been set, each resize applies it again instead
 * of fitting. Caption and filter events are linked only to the view in the first panel.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Renvaren.UIElements;
using Renvaren.Controls.DetailView;

namespace Renvaren.UI.WindowsMobile
{
    public class SplitterView : SplitContainer, ISplitterView, IView, IInternalFilterView, IFormTabView
    {
        /// <summary>
        /// Starts at the enum's default value until Mode is assigned.
        /// </summary>
        SplitterViewMode _mode;
        IInternalFilterView _filterView;
        bool m_isVisible = true;
        bool _isSeparatorVisible = true;
        /// <summary>
        /// NaN means no relative position has been set, which lets OnSizeChanged use content
        /// fitting instead.
        /// </summary>
        double _splitPos = double.NaN;

        public SplitterView()
        {
            BackColor = Platform.AppStyle.TitleBackground;
            // The container's BackColor shows through the one-pixel splitter, so it acts as the
            // separator line.
            SplitterWidth = 1;
        }

        public bool IsFirstCollapsed
        {
            get { return Panel1Collapsed; }
            set { Panel1Collapsed = value; }
        }

        public bool IsSecondCollapsed
        {
            get { return Panel2Collapsed; }
            set { Panel2Collapsed = value; }
        }

        public bool IsVertical
        {
            get { return Orientation == Orientation.Vertical; }
            set
            {
                var orientation = value ? Orientation.Vertical : Orientation.Horizontal;
                if (Orientation != orientation)
                {
                    Orientation = orientation;

                    // Switching to vertical unhooks every DetailViewEx in both panels and clears
                    // SizeToFit. Switching back to horizontal hooks nothing up again; only
                    // InsertView and a change of Mode do that.
                    if (value)
                    {
                        foreach (Control ctrl in Panel1.Controls)
                            RegisterDocumentSizeChangedEvent(ctrl, false);

                        foreach (Control ctrl in Panel2.Controls)
                            RegisterDocumentSizeChangedEvent(ctrl, false);
                    }
                }
            }
        }

        /// <summary>
        /// Adds the view to its panel without removing earlier controls; the indexer still returns
        /// the panel's first control.
        /// </summary>
        public void InsertView(bool first, IView view)
        {
            Control controlView = (Control)view;
            var panel = first ? Panel1 : Panel2;

            controlView.Dock = DockStyle.Fill;
            panel.Controls.Add(controlView);

            if (first)
            {
                // The caption handler moves from the previous first view to the new one, so only
                // one view forwards CaptionChanged.
                if (_filterView != null)
                    _filterView.CaptionChanged -= new EventHandler(OnCaptionChanged);

                _filterView = controlView as IInternalFilterView;

                if (_filterView != null)
                    _filterView.CaptionChanged += new EventHandler(OnCaptionChanged);
            }

            if (!IsVertical)
            {
                // && binds tighter than ||, so only the panel named by Mode is fitted to its
                // content.
                if (first && _mode == SplitterViewMode.First || !first && _mode == SplitterViewMode.Second)
                {
                    RegisterDocumentSizeChangedEvent(controlView, true);
                }
            }

            panel.BackColor = controlView.BackColor;
            // With the separator hidden, the container takes on the second view's color so the
            // one-pixel gap blends in.
            if (!_isSeparatorVisible && !first)
                BackColor = panel.BackColor;
        }

        public IView this[int index]
        {
            get
            {
                // Index 0 means the first panel and any other index means the second.
                var panel = index == 0 ? Panel1 : Panel2;
                if (panel.Controls.Count > 0)
                    return panel.Controls[0] as IView;
                return null;
            }
            set
            {
                InsertView(index == 0, value);
            }
        }

        #region IView Members

        public IForm Form
        {
            get;
            set;
        }

        public bool IsVisible
        {
            get
            {
                return m_isVisible;
            }
            set
            {
                // Sets both the stored flag and Visible, then tells BaseForm that a child's
                // visibility changed.
                Visible = m_isVisible = value;

                BaseForm.NotifyChildVisibleChanged(this);
            }
        }

        #endregion

        #region ISplitterView Members

        public bool IsSeparatorVisible
        {
            get
            {
                return _isSeparatorVisible;
            }
            set
            {
                if (_isSeparatorVisible != value)
                {
                    _isSeparatorVisible = value;
                    // Hiding the separator also locks the splitter and fills the gap with the
                    // second panel's color.
                    IsSplitterFixed = !value;

                    BackColor = value ? Platform.AppStyle.TitleBackground : Panel2.BackColor;
                }
            }
        }

        public double RelativeSplitPosition
        {
            get
            {
                return _splitPos;
            }
            set
            {
                _splitPos = value;
                // The fraction applies to the width when vertical and to the height otherwise,
                // e.g. 0.3 of 400 gives a SplitterDistance of 120. The value is stored even when
                // the size is 0 and is applied on the next resize.
                int size = IsVertical ? Width : Height;
                if (size > 0)
                    SplitterDistance = (int)(size * value);
            }
        }

        public SplitterViewMode Mode
        {
            get
            {
                return _mode;
            }
            set
            {
                // Handlers are hooked or unhooked in both panels on every change, so leaving a fit
                // mode also clears SizeToFit on the old panel.
                if (_mode != value)
                {
                    _mode = value;

                    FixedPanel fixedPanel = FixedPanel.None;

                    bool hide = !IsVertical && _mode == SplitterViewMode.First;
                    foreach (Control c in Panel1.Controls)
                    {
                        RegisterDocumentSizeChangedEvent(c, hide);
                    }

                    if (hide)
                        fixedPanel = FixedPanel.Panel1;

                    hide = !IsVertical && _mode == SplitterViewMode.Second;

                    foreach (Control c in Panel2.Controls)
                    {
                        RegisterDocumentSizeChangedEvent(c, hide);
                    }

                    if (hide)
                        fixedPanel = FixedPanel.Panel2;

                    // SplitContainer's methods trigger size events so we need to set the values at the end
                    
                    FixedPanel = fixedPanel;

                    // The splitter is locked only in horizontal orientation with a fit mode.
                    IsSplitterFixed = !IsVertical && (_mode == SplitterViewMode.First || _mode == SplitterViewMode.Second);
                }
            }
        }

        private void RegisterDocumentSizeChangedEvent(object view, bool register)
        {
            // Controls that are not DetailViewEx are ignored.
            var docketView = view as DetailViewEx;
            if (docketView != null)
            {
                if (register)
                    docketView.DocumentSizeChanged += new EventHandler(OnViewDocumentSizeChanged);
                else
                    docketView.DocumentSizeChanged -= new EventHandler(OnViewDocumentSizeChanged);

                // Note that the DetailViewEx object needs to have the SizeToFit property set to true, otherwise you'll freeze the UIP when an item is autosized
                docketView.SizeToFit = register;
            }
        }

        private void OnViewDocumentSizeChanged(object sender, EventArgs e)
        {
            var ctrl = sender as Control;
            if (ctrl != null)
            {
                var view = sender as DetailViewEx;
                if (view != null)
                {
                    // A sender in neither panel keeps the current distance.
                    int distance = SplitterDistance;

                    // Relative size
                    int upperLimit = Height / 2;
                    if (ctrl.Parent == Panel1)
                    {
                        // For the first panel the distance is the content size plus 2, capped at
                        // half the height. For example, Height 600 and DocumentSize 150 give 152,
                        // and DocumentSize 400 gives 300.
                        distance = Math.Min(view.DocumentSize + 2, upperLimit);
                    }
                    else if (ctrl.Parent == Panel2)
                    {
                        // For the second panel, the distance leaves it room for the content plus 2
                        // and never goes below half the height. With Height 600, SplitterWidth 1
                        // and DocumentSize 150 this gives 447, so the second panel is 152 pixels
                        // tall.
                        distance = Math.Max(Height - SplitterWidth - view.DocumentSize - 2, upperLimit);
                    }

                    SplitterDistance = distance;
                }
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);

            // A stored fraction takes priority over content fitting on every resize.
            if (!double.IsNaN(_splitPos))
            {
                RelativeSplitPosition = _splitPos;
            }
            else if (!IsVertical)
            {
                // Without a stored fraction, horizontal orientation with a fit mode sizes the
                // panel from its DetailViewEx's current content size.
                Control ctrl = null;
                if (_mode == SplitterViewMode.First)
                {
                    ctrl = Panel1.Controls.Count > 0 ? Panel1.Controls[0] : null;
                }
                else if (_mode == SplitterViewMode.Second)
                {
                    ctrl = Panel2.Controls.Count > 0 ? Panel2.Controls[0] : null;
                }

                // Detailview frozen at startup when trying to resize inbetween this method
                if (ctrl is DetailViewEx)
                    OnViewDocumentSizeChanged(ctrl, EventArgs.Empty);
            }
        }
        #endregion

        #region IFilterView Members

        public IFilterView View
        {
            get
            {
                // Null when the first panel holds no filter view or a view that is not an
                // IFilterView.
                return _filterView as IFilterView;
            }
        }

        public event EventHandler CaptionChanged;

        void OnCaptionChanged(object sender, EventArgs args)
        {
            // The event is raised again with the splitter as sender, so listeners see this
            // container and not the inner view.
            if (CaptionChanged != null)
                CaptionChanged(this, args);
        }

        public void OnFilterChanged(object sender, FilterChangedEventArgs args)
        {
            // Filter changes go only to the first control of the first panel.
            var views = Panel1.Controls;
            if (views.Count > 0)
            {
                IInternalFilterView filterView = views[0] as IInternalFilterView;
                if (filterView != null)
                    filterView.OnFilterChanged(sender, args);
            }
        }

        #endregion


        #region IFormTabView Members

        /// <summary>
        /// Stored only; nothing else in this class reads these values.
        /// </summary>
        public string IconName { get; set; }
        public bool HideIcon { get; set; }

        #endregion

        #region IFormTabView Members

        string IFormTabView.TabLabel
        {
            get { return this.Text; }
            set { this.Text = value; }
        }

        #endregion


        #region IView Members

        string IView.Name
        {
            get { return this.Name; }
        }

        #endregion
    }
}
