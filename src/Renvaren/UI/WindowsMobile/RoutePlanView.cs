/*
 * Lays out a map view, a web view and a draggable overview label that acts as a handle. When the
 * control is wider than tall (tablet mode), the map takes the left 55% and the web view the rest,
 * with the overview hidden. Otherwise the map fills the area above a 50-pixel overview strip, and
 * the web view slides as a sheet: either collapsed behind the strip at the bottom or expanded to
 * just under the strip at the top. Clicks and swipes on the overview toggle the sheet through
 * OnSwipe. The collapse flag, edit mode, editor height and collapsedOverviewTop are shared by
 * LayoutControls, RefreshIFramePos and the Overview's mouse handlers.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Renvaren.UI.WindowsMobile
{
    public class RoutePlanView : Control, IRoutePlanView, IView, IInternalFilterView
    {
        private BaseForm _form;
        private IMapView _mapView;
        private Control _mapViewControl;
        private WebView _iFrameView;
        private Overview _overview;

        private bool _editMode;
        private int _editHeight;
        private const int OverviewHeight = 50;
        /// <summary>
        /// Overview top in the collapsed phone layout, equal to the map's height; set only by
        /// LayoutControls.
        /// </summary>
        private int collapsedOverviewTop;

        private IView _headerView;
        private bool _iFrameCollapsed = true;
        /// <summary>
        /// Starts true, so the first resize to a height at least equal to the width switches to
        /// phone mode and raises TabletModeChanged.
        /// </summary>
        private bool _tabletMode = true;

        /// <summary>
        /// The form must be a BaseForm and must create a WebView for IWebView, because both results
        /// are cast. The children are laid out before being added, and the map's caption changes
        /// are re-raised as this view's CaptionChanged.
        /// </summary>
        public RoutePlanView(IForm form)
        {
            _form = (BaseForm)form;

            SuspendLayout();
            Dock = DockStyle.Fill;

            // Map view
            _mapView = (IMapView)form.CreateView(typeof(IMapView), "RoutePlanMap", string.Empty);
            _mapViewControl = (Control)_mapView;
            _mapViewControl.Dock = DockStyle.None;
            _mapViewControl.Name = "Map";

            // IFrame view
            _iFrameView = (WebView)form.CreateView(typeof(IWebView), "NoIE", string.Empty);
            _iFrameView.Dock = DockStyle.None;
            _iFrameView.Name = "MyRoute";

            _overview = new Overview(this);
            _overview.Name = "Overview";

            LayoutControls();
            Controls.AddRange(new Control[] { _mapViewControl, _iFrameView, _overview });

            ResumeLayout(false);
            ((IInternalFilterView)_mapViewControl).CaptionChanged += OnCaptionChanged;
        }

        /// <summary>
        /// Collapses the sheet and leaves edit mode, which also restores a saved web view header.
        /// </summary>
        public void Reset()
        {
            _iFrameCollapsed = true;
            _overview.Collapsed = true;
            SetEditMode(false, 0);
        }

        /// <summary>
        /// Tablet mode means strictly wider than tall, so 800x600 is tablet while 600x600 is phone;
        /// layout reruns on every resize.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            bool tabletMode = this.Width > this.Height;
            if (tabletMode != _tabletMode)
            {
                _tabletMode = tabletMode;
                OnTabletModeChanged();
            }
            LayoutControls();
        }

        private void LayoutControls()
        {
            int mapWidth;
            int iframeWidth;

            if (_tabletMode)
            {
                // For a width of 1000, the map gets 550 and the web view gets 450 starting at x =
                // 550.
                mapWidth = (int)(this.Width * 0.55);
                iframeWidth = this.Width - mapWidth;

                _mapViewControl.Width = mapWidth;
                _mapViewControl.Height = this.Height;
                _iFrameView.Left = mapWidth;
                _iFrameView.Top = 0;
                _iFrameView.Width = iframeWidth;
                _iFrameView.Height = this.Height;

                _mapViewControl.Visible = true;
                _iFrameView.Visible = true;
                _overview.Visible = false;
            }
            else
            {
                // This first call uses the previous collapsedOverviewTop; the collapsed branch
                // repositions again once the value is recomputed.
                RefreshIFramePos();
                // For a height of 800, the map is 750 high and the collapsed overview and sheet
                // start at y = 750.
                int viewHeight = Height - OverviewHeight;
                _mapViewControl.Width = Width;
                _mapViewControl.Height = viewHeight;
                _overview.Width = Width;
                _overview.Height = OverviewHeight;
                _iFrameView.Left = 0;
                collapsedOverviewTop = viewHeight;

                // The collapsed sheet keeps its height and moves to the collapsed top, behind the
                // overview at the bottom.
                if (_iFrameCollapsed)
                {
                    _iFrameView.Width = this.Width;
                    _iFrameView.Visible = true;
                    RefreshIFramePos();
                }
                else
                {
                    _iFrameView.Width = this.Width;
                    _iFrameView.Height = Height - OverviewHeight;
                    _iFrameView.Visible = true;
                }

                _overview.Collapsed = _iFrameCollapsed;
                // The map's filter bar is shown only while the sheet is collapsed.
                _mapView.IsFilterVisible = _iFrameCollapsed;
                _overview.Visible = true;
                // Web view above the map, and the overview above both so it stays grabbable.
                _iFrameView.BringToFront();
                _overview.BringToFront();
            }
        }

        /// <summary>
        /// For example, a collapsed sheet expands on a swipe up (-1) or a click (0), and an
        /// expanded one collapses on a swipe down (1) or a click; other combinations are ignored.
        /// </summary>
        private void OnSwipe(int direction)
        {
            // direction: -1 = swipe up; 1 = swipe down; 0 = click
            if ((_iFrameCollapsed && direction <= 0) || (!_iFrameCollapsed && direction >= 0))
            {
                _iFrameCollapsed = !_iFrameCollapsed;
                LayoutControls();
            }
        }

        #region IRoutePlanView
        public IForm Form
        {
            get { return _form; }
        }

        public bool IsVisible
        {
            get { return m_isVisible; }
            set
            {
                Visible = m_isVisible = value;
                BaseForm.NotifyChildVisibleChanged(this);
            }
        }
        bool m_isVisible = true;

        public IFilterView View
        {
            get { return _mapView; }
        }

        public event EventHandler CaptionChanged;

        private void OnCaptionChanged(object sender, EventArgs args)
        {
            if (CaptionChanged != null)
                CaptionChanged(this, args);
        }

        public void OnFilterChanged(object sender, FilterChangedEventArgs args)
        {
            // Forwards only when the map control implements IInternalFilterView.
            IInternalFilterView iView = _mapViewControl as IInternalFilterView;
            if (iView != null)
                ((IInternalFilterView)_mapViewControl).OnFilterChanged(sender, args);
        }

        public IWebView2 IFrameView
        {
            get { return _iFrameView; }
        }

        public IMapView MapView
        {
            get { return _mapView; }
        }
        public string OverviewText
        {
            get { return _overview.Text; }
            set { _overview.Text = value; }
        }

        public bool EditMode
        {
            get { return _editMode; }
        }

        /// <summary>
        /// Unlike OnSwipe, this does not rerun LayoutControls; it updates the overview state and,
        /// in phone mode, the positions, and leaves filter visibility as it was.
        /// </summary>
        public bool IFrameCollapsed
        {
            get { return _iFrameCollapsed; }
            set
            {
                if (value != _iFrameCollapsed)
                {
                    _iFrameCollapsed = value;
                    _overview.Collapsed = value;
                    if (!_tabletMode)
                        RefreshIFramePos();
                }
            }
        }

        /// <summary>
        /// Entering edit mode saves and detaches the web view's header; leaving restores it if one
        /// was saved. In phone mode the filter bar is hidden while editing, and a collapsed sheet
        /// is expanded through IFrameCollapsed, whose setter repositions.
        /// </summary>
        public void SetEditMode(bool editMode, int editorHeight)
        {
            _editMode = editMode;
            _editHeight = editorHeight;
            if (editMode)
            {
                _headerView = _iFrameView.HeaderView;
                _iFrameView.HeaderView = null;
            }
            else
            {
                if (_headerView != null)
                    _iFrameView.HeaderView = _headerView;
            }

            if (!_tabletMode)
            {
                _mapView.IsFilterVisible = !editMode;
                if (_iFrameCollapsed && editMode)
                {
                    IFrameCollapsed = false;
                }
                else
                    RefreshIFramePos();
            }
        }

        /// <summary>
        /// For Height 800, editor height 300 and a 50-pixel overview, the expanded edit layout puts
        /// the overview at 450 and the web view at 500. Collapsed, both sit at
        /// collapsedOverviewTop. Expanded without edit, the overview is at 0 and the web view at
        /// 50.
        /// </summary>
        private void RefreshIFramePos()
        {
            if (_editMode && !_iFrameCollapsed)
            {
                _overview.Top = Height - _editHeight - _overview.Height;
                _iFrameView.Top = Height - _editHeight;
            }
            else if (_iFrameCollapsed)
            {
                _overview.Top = collapsedOverviewTop;
                _iFrameView.Top = collapsedOverviewTop;
            }
            else if (!_iFrameCollapsed)
            {
                _overview.Top = 0;
                _iFrameView.Top = OverviewHeight;
            }
        }

        /// <summary>
        /// Handle strip over the map: collapsed it shows its text on white, expanded its colors are
        /// transparent and only the arrow icon is painted.
        /// </summary>
        private class Overview : Label
        {
            private RoutePlanView _routePlanView;
            private bool _collapsed;
            private const int _padding = 8;

            public bool Collapsed
            {
                get { return _collapsed; }
                set
                {
                    if (value != _collapsed)
                    {
                        _collapsed = value;
                        this.BackColor = _collapsed ? Color.White : Color.Transparent;
                        this.ForeColor = _collapsed ? Color.DarkGray : Color.Transparent;
                        Invalidate();
                    }
                }
            }

            /// <summary>
            /// The up arrow is shown while collapsed and the down arrow while expanded.
            /// </summary>
            private Bitmap Icon
            {
                get { return BaseForm.ImageProvider.GetImage("Controls", _collapsed ? "arrow_up.png" : "arrow_down.png", _collapsed ? 0 : -1); }
            }

            /// <summary>
            /// Screen Y values detect clicks and swipes; the overview-local Y drives dragging.
            /// </summary>
            private int swipeStartOnWindow;
            private int swipeStartOnOverview;
            private int swipeEnd;
            private int swipeLength;
            private int swipeMove;
            /// <summary>
            /// Pixels of vertical screen movement needed between press and release to count as a
            /// swipe.
            /// </summary>
            private int swipeThreshold = 150;
            private int delta;
            private int moveOverview;
            private bool _mouseDown;

            public Overview(RoutePlanView routePlanView)
            {
                SetStyle(ControlStyles.SupportsTransparentBackColor, true);
                _routePlanView = routePlanView;
                this.ForeColor = Color.DarkGray;
                this.FontHeight = 18;
                // Right padding reserves the icon width plus 16 so the text stays clear of the
                // icon drawn 10 pixels from the right edge.
                this.Padding = new Padding(_padding, _padding, (Icon?.Width ?? 0) + _padding * 2, _padding);
            }

            /// <summary>
            /// Base text is painted only when collapsed; the icon is drawn in both states.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                if (_collapsed)
                    base.OnPaint(e);
                Bitmap icon = Icon;
                if (icon != null)
                    e.Graphics.DrawImage(icon, new PointF(this.Width - icon.Width - 10, (this.Height - icon.Height) / 2));
            }

            /// <summary>
            /// A click counts only if the pointer's screen Y is unchanged since the press; any
            /// vertical movement is left to OnMouseUp.
            /// </summary>
            protected override void OnClick(EventArgs e)
            {
                if (Control.MousePosition.Y == swipeStartOnWindow)
                    _routePlanView.OnSwipe(0);
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                swipeStartOnWindow = Control.MousePosition.Y;
                swipeStartOnOverview = e.Y;
                _mouseDown = true;
            }

            /// <summary>
            /// swipeLength is positive for upward movement: press at 700 and release at 500 gives
            /// 200, over 150, so OnSwipe(-1). Anything between -150 and 150 just snaps back through
            /// RefreshIFramePos.
            /// </summary>
            protected override void OnMouseUp(MouseEventArgs e)
            {
                swipeEnd = Control.MousePosition.Y;
                swipeLength = swipeStartOnWindow - swipeEnd;
    
                if (swipeLength > swipeThreshold)
                    _routePlanView.OnSwipe(-1);
                else if (swipeLength < swipeThreshold * -1)
                    _routePlanView.OnSwipe(1);
                else if (swipeLength < swipeThreshold)
                    _routePlanView.RefreshIFramePos();

                // After the swipe logic, the overview is re-snapped if it is not at the resting
                // top for its state.
                if ((Collapsed && Top != _routePlanView.collapsedOverviewTop) ||
                    (!_routePlanView._editMode && !Collapsed && Top != 0) ||
                    (_routePlanView._editMode && !Collapsed && Top != _routePlanView.collapsedOverviewTop - _routePlanView._editHeight))
                {
                    _routePlanView.RefreshIFramePos();
                }

                moveOverview = 0;
                _mouseDown = false;
            }

            /// <summary>
            /// Drags the overview and sheet with the pointer. Because the label moves by delta each
            /// time, e.Y is measured from its new position, so delta is the step since the last
            /// move, and moveOverview keeps the running total.
            /// </summary>
            protected override void OnMouseMove(MouseEventArgs e)
            {
                if (_mouseDown)
                {
                    swipeMove = e.Y;
                    delta = swipeStartOnOverview - swipeMove;

                    // Upward steps are allowed only while Top > 0, and downward steps only while
                    // Top is above collapsedOverviewTop.
                    if (delta <= 0 || Top > 0)
                    {
                        if (delta >= 0 || Top < _routePlanView.collapsedOverviewTop)
                        {
                            // Further bounds: downward travel stops at collapsedOverviewTop, and
                            // in edit mode upward travel stops within the editor height and above
                            // the edit-mode overview position.
                            if ((delta < 0 && moveOverview < _routePlanView.collapsedOverviewTop) ||
                                (delta > 0 && _routePlanView.collapsedOverviewTop + moveOverview + delta > 0 &&
                                 (!_routePlanView._editMode || (_routePlanView._editMode && _routePlanView._editHeight >= (moveOverview + delta) && _routePlanView._overview.Top > (_routePlanView.Height - _routePlanView._editHeight - _routePlanView._overview.Height)))))
                            {
                                moveOverview += delta;
                                // The web view starts following only once the drag passes the
                                // overview's height or goes below zero, so small drags move only
                                // the strip.
                                if (moveOverview > OverviewHeight || moveOverview < 0)
                                    _routePlanView._iFrameView.Top -= delta;

                                this.Top -= delta;
                            }
                        }
                    }
                }
            }
        }

        public bool IsTabletMode
        {
            get { return _tabletMode; }
        }

        public event EventHandler TabletModeChanged;

        private void OnTabletModeChanged()
        {
            if (TabletModeChanged != null)
                TabletModeChanged(this, EventArgs.Empty);
        }

        string IView.Name
        {
            get { return Name; }
        }


        #endregion
    }
}
