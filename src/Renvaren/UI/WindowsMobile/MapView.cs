/*
 * A WinForms user control that stacks a search panel above a Chromium web view hosting an HTML
 * map, and connects the map interfaces to an IHtmlMapController. Calls from the app, such as
 * setting the center, zoom, region, selection and overlay buttons, are cached in fields and
 * forwarded to the controller. Callbacks from the map arrive through the IHtmlMapView methods,
 * update the same fields and raise public events. SetMapController has to run before any member
 * that uses _controller. A footer row built from a peer list's row template can be docked at the
 * bottom, and bursts of region changes are merged into one delayed UI-thread event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Renvaren.Controls.AdvancedList;
using Renvaren.UI.GVM;

namespace Renvaren.UI.WindowsMobile
{
    internal class MapView : UserControl, IHtmlMapView, IMapView, IView, IFilterView, IWebDocumentView, IMapView2, IInternalFilterView, IFormTabView
    {
        #region DesignTime

        const int SearchPanelHeight = 40;
        SearchPanel _search;

        Control _webView;  // ChromiumWebView

        IHtmlMapController _controller;
        HeaderRowWrapper _footer;
        object _footerData;

        string m_caption;

        /// <summary>
        /// Local copy of the selection, compared against incoming values so AnnotationSelected
        /// fires only on a real change.
        /// </summary>
        MapAnnotation _selectedAnnotation;
        bool _allowMultiSelection;
        /// <summary>
        /// Set while a delayed RegionChanged dispatch is queued, so repeated map callbacks queue
        /// only one event.
        /// </summary>
        bool _pendingRegionChangeEvent;
        bool _isListButtonVisible;

        /// <summary>
        /// NaN marks "not yet known": GetCenter and GetRegion return false until a value arrives
        /// from a setter or from a map callback.
        /// </summary>
        double _centerLat = double.NaN;
        double _centerLng = double.NaN;
        double _minLat = double.NaN;
        double _minLng = double.NaN;
        double _maxLat = double.NaN;
        double _maxLng = double.NaN;
        /// <summary>
        /// Starting zoom until SetCenter, ZoomLevel or an OnZoomChanged callback replaces it.
        /// </summary>
        int _zoomLevel = 2;

        public MapView()
        {
            this.InitializeComponent();
            // Search panel filter changes are re-raised through OnFilterChanged with this view as
            // sender.
            _search.FilterChanged += OnFilterChanged;
        }

        /// <summary>
        /// Must be called before Clear, Annotations, SelectedAnnotation and the other members that
        /// dereference _controller.
        /// </summary>
        void IHtmlMapView.SetMapController(IHtmlMapController controller)
        {
            _controller = controller;
        }

        /// <summary>
        /// Both children are docked, and WinForms docks in reverse z-order. The search panel is
        /// added last, so it claims the top strip first, and the web view, added first, fills what
        /// is left.
        /// </summary>
        private void InitializeComponent()
        {
            SuspendLayout();
            BackColor = Color.FromArgb(51, 51, 51);
            _search = new SearchPanel()
            {
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                BackColor = SystemColors.Window,
                Height = SearchPanelHeight,
                Location = new Point(0, 0),
                Name = "searchPanel",
                TabIndex = 0,
                Dock = DockStyle.Top
            };
            _webView = ChromiumFactory.CreateWebView();
            _webView.Dock = DockStyle.Fill;
            _webView.Bounds = ClientRectangle;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScaleDimensions = new SizeF(96f, 96f);
            Controls.Add(_webView);
            Controls.Add(_search);
            ResumeLayout(false);
        }

        /// <summary>
        /// Assumes the factory returned a ChromiumWebView; any other control type makes this cast
        /// throw.
        /// </summary>
        void IWebDocumentView.Load(string fileName, string mimeType, Stream input)
        {
            ((ChromiumWebView)_webView).Load(fileName, mimeType, input);
        }

        /// <summary>
        /// Resets the cached selection without raising AnnotationSelected, then clears the map-side
        /// selection and annotations.
        /// </summary>
        void IMapView.Clear()
        {
            _selectedAnnotation = null;
            _controller.ClearSelection();
            _controller.Annotations.Clear();
        }

        /// <summary>
        /// Region bounds return to NaN so GetRegion reports false until the new page reports a
        /// region; center and zoom stay cached.
        /// </summary>
        void IHtmlMapView.Unload()
        {
            ((ChromiumWebView)_webView).Clear(true);
            _minLat = _minLng = _maxLat = _maxLng = double.NaN;
        }

        IView IWebView.HeaderView { get; set; }

        IJavascriptBridge IWebDocumentView.CreateJavascriptBridge()
        {
            return ((ChromiumWebView)_webView).JSBridge;
        }

        #endregion

        #region IFormTabView Members

        string IFormTabView.IconName
        {
            get;
            set;
        }

        public bool HideIcon
        {
            get;
            set;
        }

        string IFormTabView.TabLabel
        {
            get { return Text; }
            set { Text = value; }
        }

        public IForm Form { get; set; }

        WebDocumentLoadSettings IWebDocumentView.LoadSettings { get; set; }

        #endregion
        bool m_isVisible = true;
        /// <summary>
        /// Sets the flag and the control's Visible together, then tells the owning form so it can
        /// react to the change.
        /// </summary>
        public bool IsVisible
        {
            get { return m_isVisible; }
            set
            {
                Visible = m_isVisible = value;
                BaseForm.NotifyChildVisibleChanged(this);
            }
        }

        public event EventHandler CaptionChanged;
        /// <summary>
        /// CaptionChanged is raised only when the new string differs from the stored one.
        /// </summary>
        public string Caption
        {
            get { return m_caption; }
            set
            {
                if (m_caption != value)
                {
                    m_caption = value;
                    if (CaptionChanged != null)
                        CaptionChanged(this, EventArgs.Empty);
                }
            }
        }

        public IFilterView View
        {
            get { return this; }
        }

        public event EventHandler<LongPressEventArgs> MapLongPress;
        void IHtmlMapView.OnMapLongPress(LongPressEventArgs args)
        {
            if (MapLongPress != null)
                MapLongPress(this, args);
        }

        /// <summary>
        /// Only the search panel is disposed explicitly here; base.Dispose disposes whatever is
        /// still in Controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _search?.Dispose();
            }
            _search = null;
            base.Dispose(disposing);
        }

        #region IMapView Members

        public MapAnnotationCollection Annotations
        {
            get { return _controller.Annotations; }
        }

        public event EventHandler<MapAnnotationEventArgs> AnnotationSelected;

        /// <summary>
        /// Selection set by the app goes to the controller first and then raises
        /// AnnotationSelected; setting the same annotation again does nothing.
        /// </summary>
        public MapAnnotation SelectedAnnotation
        {
            get
            {
                return _selectedAnnotation;
            }
            set
            {
                if (value != _selectedAnnotation)
                {
                    _selectedAnnotation = value;
                    _controller.SelectAnnotation(_selectedAnnotation);

                    if (AnnotationSelected != null)
                        AnnotationSelected(this, new MapAnnotationEventArgs(_selectedAnnotation));
                }
            }
        }

        GvmPoint IMapView.SignificantDistance
        {
            get
            {
                return _controller.SignificantDistance;
            }
        }

        /// <summary>
        /// Selection that comes from the map updates the cache and raises the event but is not sent
        /// back to the controller, which already shows it.
        /// </summary>
        void IHtmlMapView.OnAnnotationSelected(MapAnnotation annotation)
        {
            if (annotation != _selectedAnnotation)
            {
                _selectedAnnotation = annotation;

                if (AnnotationSelected != null)
                    AnnotationSelected(this, new MapAnnotationEventArgs(_selectedAnnotation));
            }
        }

        public event EventHandler<MapAnnotationEventArgs> AnnotationCallout;

        /// <summary>
        /// Raised on every click with the flag true, whether or not the annotation is already
        /// selected.
        /// </summary>
        void IHtmlMapView.OnAnnotationClick(MapAnnotation annotation)
        {
            if (AnnotationCallout != null)
                AnnotationCallout(this, new MapAnnotationEventArgs(annotation, true));
        }

        /// <summary>
        /// Turning this on adds a "MultiSelect" overlay button (passing 2 and an off/on icon pair)
        /// whose state changes go to OnMultiSelectChanged; turning it off removes the button by the
        /// same key.
        /// </summary>
        public bool AllowMultiSelection
        {
            get { return _allowMultiSelection; }
            set
            {
                if (_allowMultiSelection != value)
                {
                    _allowMultiSelection = value;
                    if (_allowMultiSelection)
                    {
                        _controller.AddOverlayButton("MultiSelect", 2, OnMultiSelectChanged,
                            new string[] { "Controls.MultiSelect.png", "Controls.MultiSelectOn.png" }
                        );
                    }
                    else
                        _controller.RemoveOverlayButton("MultiSelect");
                }
            }
        }

        public bool MultiSelectMode
        {
            get;
            private set;
        }

        /// <summary>
        /// Button state 1 means on and any other value off; the property is set first so
        /// MultiSelectModeChanged handlers read the new mode.
        /// </summary>
        private void OnMultiSelectChanged(int buttonState)
        {
            _controller.SetMultiSelectMode(MultiSelectMode = (buttonState == 1));
            MultiSelectModeChanged?.Invoke(this, EventArgs.Empty);
        }
        
        public IEnumerable<MapAnnotation> GetSelectedAnnotations()
        {
            return _controller.GetSelectedAnnotations();
        }

        public event EventHandler MultiSelectModeChanged;

        /// <summary>
        /// Returns false while either coordinate is still NaN.
        /// </summary>
        public bool GetCenter(out double latitude, out double longitude)
        {
            latitude = _centerLat;
            longitude = _centerLng;
            return !double.IsNaN(latitude) && !double.IsNaN(longitude);
        }

        /// <summary>
        /// The controller always receives zoomLevel, but the cached zoom and SetZoom change only
        /// when it is non-negative. For example, SetCenter(lat, lng, -1, false) moves the center
        /// and keeps the current zoom.
        /// </summary>
        public void SetCenter(double latitude, double longitude, int zoomLevel, bool animate)
        {
            _centerLat = latitude;
            _centerLng = longitude;
            _controller.SetCenter(latitude, longitude, zoomLevel);

            if (zoomLevel >= 0)
            {
                _zoomLevel = zoomLevel;
                _controller.SetZoom(zoomLevel);
            }
        }

        /// <summary>
        /// Keeps GetCenter in step with panning done on the map itself.
        /// </summary>
        void IHtmlMapView.OnCenterChanged(double latitude, double longitude)
        {
            _centerLat = latitude;
            _centerLng = longitude;
        }


        /// <summary>
        /// True only when all four bounds are known.
        /// </summary>
        public bool GetRegion(out double minLat, out double minLng, out double maxLat, out double maxLng)
        {
            minLat = _minLat;
            minLng = _minLng;
            maxLat = _maxLat;
            maxLng = _maxLng;
            return !double.IsNaN(minLat) && !double.IsNaN(minLng) && !double.IsNaN(maxLat) && !double.IsNaN(maxLng);
        }

        /// <summary>
        /// The cached bounds are later overwritten by OnRegionChanged when the map reports its
        /// actual region.
        /// </summary>
        public void SetRegion(double minLat, double minLng, double maxLat, double maxLng, bool animate)
        {
            _minLat = minLat;
            _minLng = minLng;
            _maxLat = maxLat;
            _maxLng = maxLng;

            _controller.SetRegion(minLat, minLng, maxLat, maxLng);
        }

        /// <summary>
        /// The bounds are always cached, but the event is throttled. The first callback sets the
        /// pending flag and queues a UI-thread dispatch with a delay of 100. Later callbacks before
        /// that runs only refresh the bounds, so the handler reads the latest region through
        /// GetRegion. No dispatch is queued when there is no subscriber or the form is missing or
        /// disposed.
        /// </summary>
        void IHtmlMapView.OnRegionChanged(double minLat, double minLng, double maxLat, double maxLng)
        {
            _minLat = minLat;
            _minLng = minLng;
            _maxLat = maxLat;
            _maxLng = maxLng;
            var form = Form;
            if (RegionChanged != null && form != null && !form.IsDisposed && !_pendingRegionChangeEvent)
            {
                _pendingRegionChangeEvent = true;
                form.InvokeOnUIThread(_ =>
                {
                    // The flag is cleared before invoking, so a region change raised during the
                    // handler can queue a new dispatch.
                    _pendingRegionChangeEvent = false;
                    RegionChanged?.Invoke(this, EventArgs.Empty);
                }, 100);
            }
        }

        public event EventHandler RegionChanged;

        public void MarkCurrentLocation(string markerTitle, string markerSubtitle)
        {
            _controller.MarkCurrentLocation(markerTitle);
        }

        public event Action<double, double> CurrentLocationChanged;


        void IHtmlMapView.OnCurrentLocationChanged(double lat, double lon)
        {
            if (CurrentLocationChanged != null)
                CurrentLocationChanged(lat, lon);
        }

        /// <summary>
        /// Negative values and the current value are ignored, so SetZoom is sent only for a real,
        /// valid change.
        /// </summary>
        public int ZoomLevel
        {
            get
            {
                return _zoomLevel;
            }
            set
            {
                if (value != _zoomLevel && value >= 0)
                {
                    _zoomLevel = value;
                    _controller.SetZoom(value);
                }
            }
        }

        /// <summary>
        /// Zoom changed on the map updates the cache without calling SetZoom back.
        /// </summary>
        void IHtmlMapView.OnZoomChanged(int zoom)
        {
            _zoomLevel = zoom;
        }

        void IMapView.ShowNoDataMessage(string text)
        {
            _controller.ShowNoData(text);
        }

        IDisposable IMapView.ShowWait()
        {
            return null;
        }

        public event EventHandler<MapDirectionsFoundArgs> DirectionsFound;

        void IMapView.ShowDirections(bool showRegion, double[] coordinates)
        {
            _controller.ShowDirections(showRegion, coordinates);
        }

        /// <summary>
        /// A DirectionsFound handler must be attached before ShowDirections results arrive; with
        /// none, this call throws.
        /// </summary>
        void IHtmlMapView.OnDirectionsFound(MapDirectionsFoundArgs args)
        {
            Debug.Assert(DirectionsFound != null);
            DirectionsFound(this, args);
        }

        void IMapView2.ShowHeatMap(double[] coordinates)
        {
            _controller.ShowHeatMap(coordinates);
        }

        /// <summary>
        /// The returned object is the controller's handle for this line and is what RemovePolyline
        /// expects.
        /// </summary>
        object IMapView.AppendPolyline(double[] coordinates, int color)
        {
            return _controller.AppendPolyline(coordinates, color);
        }

        void IMapView.RemovePolyline(object polyline)
        {
            _controller.RemovePolyline(polyline);
        }

        void IMapView.GrabTouch(Action<double, double> handler)
        {
            _controller.GrabTouch(handler);
        }

        public event EventHandler<LongPressEventArgs> MapPointSelected;
        void IMapView.SelectPointOnMap(double latitude, double longitude, string message)
        {
            _controller.SelectPointOnMap(latitude, longitude, message);
        }
        /// <summary>
        /// Raised when the map reports a point chosen after SelectPointOnMap.
        /// </summary>
        void IHtmlMapView.OnMapPointSelected(LongPressEventArgs args)
        {
            if (MapPointSelected != null)
                MapPointSelected(this, args);
        }

        public event EventHandler MultiSelectionChanged;
        void IHtmlMapView.OnMultiSelectionChanged()
        {
            if (MultiSelectionChanged != null)
                MultiSelectionChanged(this, EventArgs.Empty);
        }

        public event EventHandler ListButtonClicked;
        /// <summary>
        /// Showing it adds a "FilterList" overlay button (passing 1) whose callback ignores the
        /// button state and raises ListButtonClicked on each press.
        /// </summary>
        public bool IsListButtonVisible
        {
            get
            {
                return _isListButtonVisible;
            }
            set
            {
                if (_isListButtonVisible != value)
                {
                    _isListButtonVisible = value;
                    if (_isListButtonVisible)
                    {
                        _controller.AddOverlayButton("FilterList", 1, _ =>
                        {
                            if (ListButtonClicked != null)
                                ListButtonClicked(this, EventArgs.Empty);
                        });
                    }
                    else
                        _controller.RemoveOverlayButton("FilterList");

                }
            }
        }

        /// <summary>
        /// With no data, or when the peer list yields no UIRowTemplate, an existing footer is
        /// removed. Otherwise the footer is created once and reused, and its template, height and
        /// data are refreshed on each call.
        /// </summary>
        public void SetFooterData(object data, IListView peerList)
        {
            // Stored before the template lookup because a TemplateSelector receives _footerData to
            // choose the row template.
            _footerData = data;
            if (data == null || GetFooterRowTemplate(peerList) is not Renvaren.UI.WindowsMobile.UIElements.UIRowTemplate rowTemplate)
            {
                if (_footer != null)
                {
                    this.Controls.Remove(_footer);
                    _footer = null;
                }
            }
            else
            {
                if (_footer == null)
                {
                    _footer = new HeaderRowWrapper(rowTemplate, OnCellClick) { Dock = DockStyle.Bottom };
                    this.Controls.Add(_footer);
                    // The new footer sits at the back of the z-order and docks first at the
                    // bottom. Bringing the fill-docked web view to the front makes it dock last,
                    // so it takes only the remaining space.
                    _webView.BringToFront();
                }
                // Scale is AutoScaleDimensions over 96 dpi; with 144x144 the factor is 1.5 in both
                // axes.
                var factor = new SizeF(AutoScaleDimensions.Width / 96f, AutoScaleDimensions.Height / 96f);
                rowTemplate.Scale(factor, factor);
                _footer.Control = rowTemplate;
                _footer.Height = rowTemplate.DefaultSize.Height;
                // The row binds to a one-element array holding the footer data.
                _footer.Control.DataContext = new object[] { _footerData };
            }
        }

        /// <summary>
        /// Only a ListView supplies a template: its TemplateSelector picks the index when present,
        /// otherwise FooterTemplateIndex is used. Any other list gives null, which removes the
        /// footer.
        /// </summary>
        private Renvaren.UI.WindowsMobile.UIElements.UIRowTemplate GetFooterRowTemplate(IListView peerList)
        {
            if (peerList is ListView lv)
            {
                int footerTemplateIndex = lv.TemplateSelector != null ? lv.TemplateSelector(this, _footerData, false, null) : lv.FooterTemplateIndex;
                return lv.GetRowTemplate(footerTemplateIndex);
            }
            return null;
        }
        public event EventHandler<FooterCellClickedEventArgs> FooterCellClicked;

        /// <summary>
        /// Only the cell index is passed on; the cell object itself is not.
        /// </summary>
        private void OnCellClick(int cellIndex, Renvaren.UI.WindowsMobile.UIElements.IUICell cell)
        {
            FooterCellClicked?.Invoke(this, new FooterCellClickedEventArgs(cellIndex));
        }

        /// <summary>
        /// The filter members below delegate to the search panel.
        /// </summary>
        bool IFilterView.IsFilterVisible
        {
            get { return _search.Visible; }
            set { _search.Visible = value; }
        }

        FilterGroup IFilterView.FilterGroup
        {
            get { return _search.FilterGroup; }
            set { _search.FilterGroup = value; }
        }

        string IFilterView.EmptyFilterText
        {
            get { return _search.PlaceHolderText; }
            set { _search.PlaceHolderText = value; }
        }

        string IFilterView.FilterText
        {
            get { return _search.Text; }
        }

        void IFilterView.SetFilterText(string text, bool raiseChangeEvent)
        {
            _search.SetText(text, raiseChangeEvent);
        }

        /// <summary>
        /// Routed through OnFilterChanged so subscribers see this view as the sender.
        /// </summary>
        void IFilterView.RaiseFilterChanged(FilterChangeKind changeKind)
        {
            OnFilterChanged(this, new FilterChangedEventArgs(changeKind));
        }

        public event EventHandler<FilterChangedEventArgs> FilterChanged;

        /// <summary>
        /// The incoming sender is dropped and the event is raised with this view as sender.
        /// </summary>
        public void OnFilterChanged(object sender, FilterChangedEventArgs args)
        {
            if (FilterChanged != null)
                FilterChanged(this, args);
        }

        string IView.Name
        {
            get { return Name; }
        }

        #endregion
    }
}
