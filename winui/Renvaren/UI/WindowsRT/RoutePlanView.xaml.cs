/*
 * A route plan screen that hosts an HtmlMapView and a web view, placed side by side in two columns
 * when the control is at least as wide as it is tall ("tablet mode"), or stacked otherwise, with a
 * tappable overview bar between them. In the stacked layout OverviewPos is the bar's distance from
 * the top, and the control acts as its own IValueConverter, turning OverviewPos into top margins
 * for the bar and for the web view under it. CollapseIFrame and SetEditMode move the bar:
 * collapsed puts it at the bottom, expanded puts it at the top, or just above the editor area
 * while editing. Size changes re-check the mode and reapply these positions, and form, caption,
 * filter and title calls are passed on to the map view.
 */
using System;
using Windows.Foundation;
using Windows.UI;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Renvaren.Controls.OutlookControls;

namespace Renvaren.UI.WindowsRT
{
    public partial class RoutePlanView : UserControl, IRoutePlanView, IView, IInternalFilterView, IValueConverter
    {

        HtmlMapView mapView;
        /// <summary>
        /// Height reserved for an editor at the bottom; any value above zero means edit mode.
        /// </summary>
        int _editorHeight;
        private IForm _form;
        /// <summary>
        /// Holds the web view's header while edit mode removes it, so it can be put back on
        /// leaving.
        /// </summary>
        private IView _headerView;

        #region DependencyProperties
        public static readonly DependencyProperty OverviewIconProperty = DependencyProperty.Register("OverviewIcon", typeof(ImageSource), typeof(RoutePlanView), new PropertyMetadata(null));
        public ImageSource OverviewIcon
        {
            get { return (ImageSource)GetValue(OverviewIconProperty); }
            set { SetValue(OverviewIconProperty, value); }
        }

        public static readonly DependencyProperty OverviewPosProperty = DependencyProperty.Register("OverviewPos", typeof(double), typeof(RoutePlanView), new PropertyMetadata((double)0));
        public double OverviewPos
        {
            get { return (double)GetValue(OverviewPosProperty); }
            set { SetValue(OverviewPosProperty, value); }
        }

        static Brush DarkGrayBrush = new SolidColorBrush(Microsoft.UI.Colors.DarkGray);
        public static readonly DependencyProperty OverviewForegroundProperty = DependencyProperty.Register("OverviewForeground", typeof(Brush), typeof(RoutePlanView), new PropertyMetadata(DarkGrayBrush));
        public Brush OverviewForeground
        {
            get { return (Brush)GetValue(OverviewForegroundProperty); }
            set { SetValue(OverviewForegroundProperty, value); }
        }

        public static readonly DependencyProperty OverviewBackgroundProperty = DependencyProperty.Register("OverviewBackground", typeof(Brush), typeof(RoutePlanView), new PropertyMetadata(Platform.AppStyle.WhiteColor.Color));
        public Brush OverviewBackground
        {
            get { return (Brush)GetValue(OverviewBackgroundProperty); }
            set { SetValue(OverviewBackgroundProperty, value); }
        }

        #endregion

        public RoutePlanView()
        {
            InitializeComponent();
            mapView = new HtmlMapView();
            mapView.TitleChanged += OnTitleChanged;
            // Inserting at index 0 places the map beneath the other grid children in drawing
            // order.
            LayoutRoot.Children.Insert(0, mapView);
            SizeChanged += RoutePlanView_SizeChanged;
            // _tabletMode starts true, so the first layout is the two-column one; CollapseIFrame
            // then records the collapsed state.
            ResetGridDefinitions();
            CollapseIFrame(true);

            // Both margins bind to OverviewPos with this control as converter; the parameter tells
            // Convert which element is asking.
            webView.SetBinding(FrameworkElement.MarginProperty, new Binding() { Path = new PropertyPath("OverviewPos"), Converter = this, ConverterParameter = webView });
            Overview.SetBinding(FrameworkElement.MarginProperty, new Binding() { Path = new PropertyPath("OverviewPos"), Converter = this, ConverterParameter = Overview });
            // Setting the data context to this control lets the OverviewPos paths above resolve
            // against it.
            DataContext = this;
        }

        private void RoutePlanView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var newSize = e.NewSize;
            // A square or landscape size counts as tablet mode, for example 1024×768, while
            // 600×900 does not.
            var newIsTabletMode = (newSize.Width >= newSize.Height);
            if (newIsTabletMode != _tabletMode)
                IsTabletMode = newIsTabletMode;
            else
            {
                // When the mode is unchanged but the stacked layout is shown, positions depend on
                // ActualHeight, so the edit area and the collapsed bar are placed again for the
                // new height.
                if (!_tabletMode)
                {
                    SetEditMode(_editorHeight > 0, _editorHeight);
                    if (_iFrameCollapsed)
                        CollapseIFrame(true);
                }
            }
        }

        public IForm Form
        {
            get { return _form; }
            set 
            { 
                _form = value; 
                mapView.Form = value;
                webView.Form = value;                
            }
        }

        bool m_isVisible = true;
        public bool IsVisible
        {
            get { return m_isVisible; }
            set 
            { 
                // Form must already be a BaseForm here, since the next line casts it to notify the
                // form.
                m_isVisible = value; 
                ((BaseForm)Form).NotifyChildVisibleChanged(this, value); 
            }
        }

        string IView.Name
        {
            get { return base.Name; }
        }

        public event EventHandler TitleChanged;
        void OnTitleChanged(object sender, EventArgs args)
        {
            TitleChanged?.Invoke(this, args);
        }

        public string Caption { get { return mapView == null ? null : mapView.Caption; } }

        public FilterGroup FilterGroup
        {
            get { return mapView == null ? null : mapView.FilterGroup; }
        }

        void IInternalFilterView.OnFilterChanged(FilterChangeKind kind)
        {
            if(mapView != null)
                ((IInternalFilterView)mapView).OnFilterChanged(kind);
        }

        public IWebView2 IFrameView { get { return webView; } }

        /// <summary>
        /// Starts true to match the two-column layout built in the constructor.
        /// </summary>
        bool _tabletMode = true;
        public bool IsTabletMode 
        { 
            get { return _tabletMode; }
            set
            {
                if (value != _tabletMode)
                {
                    _tabletMode = value;
                    ResetGridDefinitions();
                    OnTabletModeChanged();
                }
            }
        }

        public IMapView MapView { get { return mapView; } }

        public bool EditMode { get { return _editorHeight > 0; } }

        bool _iFrameCollapsed = true;
        public bool IFrameCollapsed 
        { 
            get { return _iFrameCollapsed; }
            set
            {
                // Only a real change moves the bar, since CollapseIFrame also resets its colours
                // and icon.
                if (value != _iFrameCollapsed)
                    CollapseIFrame(value);
            }
        }

        #region CaptionIface

        public string OverviewText
        {
            get { return (string)GetValue(OverviewTextProperty); }
            set { SetValue(OverviewTextProperty, value); }
        }

        public static readonly DependencyProperty OverviewTextProperty = DependencyProperty.Register("OverviewText", typeof(string), typeof(RoutePlanView), new PropertyMetadata(string.Empty));
        #endregion

        public event EventHandler TabletModeChanged;

        void OnTabletModeChanged()
        {
            TabletModeChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Reset()
        {
            SetEditMode(false, 0);
        }

        /// <summary>
        /// Entering edit mode puts the bar directly above the editor, for example ActualHeight 800,
        /// editorHeight 300 and bar height 50 give OverviewPos 450, clamped at 0 for small heights.
        /// </summary>
        public void SetEditMode(bool editMode, int editorHeight)
        {
            _editorHeight = editMode ? editorHeight : 0;
            if (editMode)
            {
                OverviewPos = Math.Max(ActualHeight - _editorHeight - Overview.Height, 0);
                // The header is stashed and cleared while editing, and restored in the else branch
                // when edit mode ends.
                var headerView = webView.HeaderView;
                if (headerView != null)
                {
                    _headerView = headerView;
                    webView.HeaderView = null;
                }
            }
            else
            {
                // Leaving edit mode with the web view expanded moves the bar to the top; when it
                // is collapsed the bar stays where it is.
                if (!_iFrameCollapsed)
                    OverviewPos = 0;
                if (_headerView != null)
                {
                    webView.HeaderView = _headerView;
                }
            }
            // Entering edit mode expands a collapsed web view, and CollapseIFrame(false)
            // recomputes the position from _editorHeight.
            if (_iFrameCollapsed && editMode)
                CollapseIFrame(false);
        }

        void ResetGridDefinitions()
        {
            LayoutRoot.ColumnDefinitions.Clear();

            if (_tabletMode)
            {
                Overview.Visibility = Visibility.Collapsed;
                // A negative position is what Convert treats as "at the bottom"; in tablet mode
                // Convert returns zero margins anyway.
                OverviewPos = -1;
                mapView.Margin = new Thickness();
                LayoutRoot.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
                LayoutRoot.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
                Grid.SetColumn(webView, 1);
            }
            else
            {
                // The bottom margin keeps the map clear of a bar docked at the bottom.
                mapView.Margin = new Thickness(0, 0, 0, Overview.Height);
                Overview.Visibility = Visibility.Visible;
                // Switching to the stacked layout always starts with the web view collapsed.
                CollapseIFrame(true);
            }
        }

        private void OnOverviewTapped(object sender, TappedRoutedEventArgs e)
        {
            CollapseIFrame(!_iFrameCollapsed);
        }

        private static Brush HalfTransparentBrush = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0));
        /// <summary>
        /// With ActualHeight 800 and bar height 50, collapsing gives position 750; expanding gives
        /// 0 with no editor, or 450 with a 300-high editor.
        /// </summary>
        public void CollapseIFrame(bool collapse)
        {
            _iFrameCollapsed = collapse;

            double pos = ActualHeight - Overview.Height;
            if (_iFrameCollapsed)
            {
                OverviewBackground = (SolidColorBrush)Platform.AppStyle.WhiteColor;
                OverviewForeground = DarkGrayBrush;
                OverviewIcon = BaseForm.ImageProvider.GetImage("Controls", "arrow_up.png");
            }
            else
            {
                if (_editorHeight > 0)
                    pos -= _editorHeight;
                else
                    pos = 0;

                OverviewBackground = HalfTransparentBrush;
                OverviewForeground = (SolidColorBrush)Platform.AppStyle.TransparentColor;
                OverviewIcon = BaseForm.ImageProvider.GetImage("Controls", "arrow_down.png", -1);
            }
            OverviewPos = pos;
            // The map's filter is hidden only while the bar sits at the very top.
            mapView.IsFilterVisible = OverviewPos != 0;
        }

        #region IValueConverter Members

        /// <summary>
        /// Only Thickness targets are converted; the web view's top margin is the bar position plus
        /// the bar height, so position 450 with a 50-high bar gives it a top margin of 500.
        /// </summary>
        object IValueConverter.Convert(object value, Type targetType, object parameter, string language)
        {
            if (targetType == typeof(Thickness) )
            {
                if (_tabletMode)
                    return new Thickness();

                double overviewPos = OverviewPos;
                if (overviewPos < 0)
                    overviewPos = ActualHeight - Overview.Height;

                if (parameter == (object)webView)
                    return new Thickness(0, overviewPos + Overview.Height, 0, 0);
                if (parameter == (object)Overview)
                    return new Thickness(0, overviewPos, 0, 0);
            }

            return value;
        }

        /// <summary>
        /// The margin bindings are one-way, so this just returns the value unchanged.
        /// </summary>
        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, string language)
        {
            return value;
        }

        #endregion
	}
}
