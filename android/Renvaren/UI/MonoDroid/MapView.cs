/*
 * Hosts an interactive map inside a custom Android view group and overlays a search bar,
 * satellite, list and current-location buttons, a wait ring, a no-data message and a point-picking
 * bubble. The map provider, Mapbox or a default one, is created lazily by ShowMap, which most map
 * operations call first. After that, the hosting activity's lifecycle events, window attach and
 * detach, and visibility changes drive the provider's lifecycle. Provider events for region,
 * selection, callout, clicks, long presses, directions and location are re-raised with this view
 * as sender. OnMeasure and OnLayout put the search bar at the top, the map under it, and a row of
 * buttons along the top-left. Dispose unhooks the handlers it added and releases the overlays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Util;

namespace Renvaren.UI.MonoDroid
{

    /// <summary>
    /// Child views are added as features are first needed, not in the constructor, so nearly every
    /// field below may still be null. Members check for that before use.
    /// </summary>
    public class MapView : ViewGroupEx, IMapView, IView, IFilterView, IFilterGroupView, IMapAnnotationDelegete
    {
        /// <summary>
        /// Stays null until ShowMap first runs. GetCenter, ShowDirections, AppendPolyline,
        /// RemovePolyline and OnLocationButtonClick use it without calling ShowMap, so they need
        /// the map to exist already.
        /// </summary>
        private IMapProvider _view;
        private TextView _NoMapData;
        private SearchBar _searchBar;
        private Button _currentLocationBtn;
        private Button _satelliteModeBtn;
        private BitmapDrawable _satelliteBtnDrawable;
        private BitmapDrawable _mapBtnDrawable;
        private Button _listBtn;
        private bool _isListButtonVisible;
        /// <summary>
        /// OnMapWillChange sets this to false so the next satellite toggle leaves the button image
        /// alone. The toggle then sets it back to true.
        /// </summary>
        private bool _changeSatelliteButton = true;
        private MapProvider _provider;
        /// <summary>
        /// Runnable posted when the view stops being visible. It is cancelled when the view is
        /// shown again, detached or disposed, so a quick hide-and-show never removes a map that is
        /// back on screen.
        /// </summary>
        private ActionRunnable _postRemoveView;
        private bool _isLocationBtnVis;
        /// <summary>
        /// ZoomLevel returns this while no provider exists. The ZoomLevel setter stores a value
        /// here when ShowMap reports no provider.
        /// </summary>
        private int _initialZoomLevel = 3;

        public IForm Form { get; set; }

        /// <summary>
        /// Only records which provider to use; the map itself is built on first demand.
        /// BeforeDescendants lets this group take focus before any child does.
        /// </summary>
        public MapView(MapProvider mapProvider, Context context) : base(context)
        {
            _provider = mapProvider;
            Focusable = true;
            FocusableInTouchMode = true;
            DescendantFocusability = DescendantFocusability.BeforeDescendants;
        }

        /// <summary>
        /// Chooses and builds the provider and passes it the shared Annotations collection. It then
        /// moves the provider straight through OnCreate, OnStart and OnResume, because the activity
        /// lifecycle events that normally drive it have already fired. The provider handlers are
        /// subscribed last; Dispose removes the same set, plus MyLocationChange, which
        /// MarkCurrentLocation adds.
        /// </summary>
        private void CreateMapView()
        {
            if (_provider == MapProvider.MapBox)
            {
                // The Mapbox singleton must be initialised with the access key before any Mapbox
                // map view is constructed.
                Com.Mapbox.Mapboxsdk.Mapbox.GetInstance(Context, Renvaren.UI.Platform.MapBoxApiKey);
                _view = new MapBoxMapProvider(Context, Annotations);
                // Setting this to true creates the location button through the property setter;
                // the default provider sets it to false instead.
                IsLocationBtnVisible = true;
                RequestLayout();
            }
            else if (_provider == MapProvider.Default)
            {
                _view = new DefaultMapProvider(Context, Annotations);
                IsLocationBtnVisible = false;
            }
            var activity = Context as BaseActivity;
            try
            {
                // Restores provider state from the bundle the activity kept. The catch below
                // retries with no saved state, so an unreadable bundle costs only the previous map
                // state.
                _view.OnCreate(activity.SavedInstanceState);
            }
            catch (Android.OS.BadParcelableException)
            {
                //this can happend on some devices (e.g. MOTOROLA devices with android 6 or lower)
                _view.OnCreate(null);
            }
            _view.OnStart();
            _view.OnResume();

            _view.MapRegionChanged += OnRegionChanged;
            _view.AnnotationSelected += OnAnnotationSelected;
            _view.AnnotationCalloutTapped += OnAnnotationCallout;
            _view.DirectionsFound += OnDirectionsFound;
            _view.MapClicked += OnMapClick;
            _view.MapStyleWillChange += OnMapWillChange;
            _view.MapLongPress += OnMapLongPressed;
        }

        /// <summary>
        /// Makes sure a map exists and is showing, and hides any no-data message. The first call
        /// builds the provider and the satellite button, subscribes to activity lifecycle events
        /// and adds the full-size map view. Later calls only undo what ShowNoDataMessage hid.
        /// Returns whether a provider is present.
        /// </summary>
        private bool ShowMap()
        {
            if (_NoMapData != null)
                _NoMapData.Visibility = ViewStates.Gone;
            if (_view == null)
            {
                var activity = Context as BaseActivity;
                this.CreateMapView();
                this.CreateSatelliteBtn();

                RequestLayout();
                activity.LifecycleEvent += OnLifecycleEvent;
                // The map fills the view group; OnMeasure and OnLayout later shrink it to the area
                // below the search bar.
                this.AddView(_view.Map, new LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent));
                // The search bar is added here only if IsFilterVisible created it before the map
                // existed; otherwise that setter adds it itself.
                if (_searchBar != null)
                    this.AddView(_searchBar, new LayoutParams(LayoutParams.MatchParent, LayoutParams.WrapContent));
            }
            else if (_view.Visibility != ViewStates.Visible)
            {
                _view.Visibility = ViewStates.Visible;
                if (_satelliteModeBtn != null)
                    _satelliteModeBtn.Visibility = ViewStates.Visible;
                // The location button exists exactly when IsLocationBtnVisible is true, so the
                // flag guards the dereference.
                if (IsLocationBtnVisible)
                    _currentLocationBtn.Visibility = ViewStates.Visible;
            }

            return _view != null;
        }

        /// <summary>
        /// Creates the location button when the flag turns on. When the flag turns off, it removes
        /// and disposes the button rather than hiding it, so the button is rebuilt the next time
        /// the flag is set. Setting the current value again does nothing.
        /// </summary>
        private bool IsLocationBtnVisible
        {
            get { return _isLocationBtnVis; }
            set
            {
                if (_isLocationBtnVis != value)
                {
                    _isLocationBtnVis = value;
                    if (_isLocationBtnVis && _currentLocationBtn == null)
                    {
                        CreateLocationButton();
                        RequestLayout();
                    }
                    else if (_currentLocationBtn != null)
                        RemoveCurrentLocationButton();
                }
            }
        }

        public event EventHandler<MapDirectionsFoundArgs> DirectionsFound;

        /// <summary>
        /// Forwards to the provider without calling ShowMap, so the map must already exist.
        /// </summary>
        public void ShowDirections(bool showRegion, double[] coordinates)
        {
            _view.ShowDirections(showRegion, coordinates);
        }

        private void OnDirectionsFound(object sender, MapDirectionsFoundArgs e)
        {
            DirectionsFound?.Invoke(this, e);
        }

        /// <summary>
        /// Maps each activity lifecycle event onto the matching provider callback. Any exception is
        /// swallowed, so a provider failure never reaches the activity's event dispatch. ShowMap
        /// subscribes this handler, and Dispose unsubscribes it.
        /// </summary>
        void OnLifecycleEvent(object sender, BaseActivity.LifecycleEventType e)
        {
            if (_view != null)
            {
                try
                {
                    switch (e)
                    {
                        case BaseActivity.LifecycleEventType.Started:
                            _view.OnStart();
                            break;
                        case BaseActivity.LifecycleEventType.Paused:
                            _view.OnPause();
                            break;
                        case BaseActivity.LifecycleEventType.Resumed:
                            _view.OnResume();
                            break;
                        case BaseActivity.LifecycleEventType.LowMemory:
                            _view.OnLowMemory();
                            break;
                        case BaseActivity.LifecycleEventType.SaveInstanceState:
                            // The provider writes its state into the activity's SavedInstanceState
                            // bundle, which CreateMapView reads back on the next OnCreate. The
                            // sender must be a BaseActivity.
                            _view.OnSaveInstanceState(((BaseActivity)sender).SavedInstanceState);
                            break;
                        case BaseActivity.LifecycleEventType.Destroyed:
                            _view.OnDestroy();
                            break;
                        case BaseActivity.LifecycleEventType.Stoped:
                            _view.OnStop();
                            break;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// The lifecycle handler is removed first so no activity callback reaches a provider that
        /// is being torn down. The pending removal runnable is cancelled next, then provider events
        /// are unhooked before Pause, Stop and Destroy run. Provider errors during shutdown are
        /// ignored so the remaining cleanup still happens.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                (Context as BaseActivity).LifecycleEvent -= OnLifecycleEvent;
                // Cancelling before disposal keeps the posted runnable from running later against
                // a torn-down view.
                if (_postRemoveView != null)
                {
                    this.RemoveCallbacks(_postRemoveView);
                    _postRemoveView.Dispose();
                    _postRemoveView = null;
                }
                if (_view != null)
                {
                    _view.MapRegionChanged -= OnRegionChanged;
                    _view.AnnotationSelected -= OnAnnotationSelected;
                    _view.AnnotationCalloutTapped -= OnAnnotationCallout;
                    _view.DirectionsFound -= OnDirectionsFound;
                    _view.MyLocationChange -= OnMyLocationChange;
                    _view.MapClicked -= OnMapClick;
                    _view.MapStyleWillChange -= OnMapWillChange;
                    _view.MapLongPress -= OnMapLongPressed;
                    try
                    {
                        // Follows the same Pause, Stop, Destroy order the activity would drive.
                        _view.OnPause();
                        _view.OnStop();
                        _view.OnDestroy();
                    }
                    catch { }
                    _view.Dispose();
                }
                if (_NoMapData != null)
                    _NoMapData.Dispose();
                if (_satelliteModeBtn != null)
                {
                    _satelliteModeBtn.Click -= OnSatelliteModeButtonClick;
                    _satelliteModeBtn.Dispose();
                }
                if (_satelliteBtnDrawable != null)
                {
                    _satelliteBtnDrawable.Dispose();
                    _satelliteBtnDrawable = null;
                }
                if (_mapBtnDrawable != null)
                {
                    _mapBtnDrawable.Dispose();
                    _mapBtnDrawable = null;
                }
                if (_listBtn != null)
                {
                    _listBtn.Click -= OnListButtonClick;
                    RemoveView(_listBtn);
                    _listBtn.Dispose();
                    _listBtn = null;
                }
                if (_searchBar != null)
                {
                    _searchBar.Changed -= OnSearchBarChanged;
                    _searchBar.Dispose();
                    _searchBar = null;
                }
                if (_wait != null)
                {
                    _wait.Dispose();
                    _wait = null;
                }
                // Both helpers check for null themselves, so they are safe to call even when no
                // location button or bubble was ever made.
                RemoveCurrentLocationButton();
                this.RemoveBubble();
                if (this.Form != null)
                    Form.FormClosed -= OnFormClosing;
            }
            // These references are dropped even when disposing is false, so no managed child stays
            // reachable from this view.
            _satelliteModeBtn = null;
            _view = null;
            _annotations = null;
            _NoMapData = null;
            _grabTouchHandler = null;
            base.Dispose(disposing);
        }

        /// <summary>
        /// Loads both the satellite and map images once and keeps them, so
        /// OnSatelliteModeButtonClick can swap backgrounds without reloading. The button is
        /// measured exactly to the satellite image size here because OnMeasure never measures the
        /// buttons. OnLayout relies on this fixed measurement.
        /// </summary>
        private void CreateSatelliteBtn()
        {
            _satelliteModeBtn = new Button(Context);
            int width = 0;
            int height = 0;
            if (_satelliteBtnDrawable == null)
            {
                var bitmap = BaseForm.ImageProvider.GetImage("Controls", "Satellite.png");
                _satelliteBtnDrawable = new BitmapDrawable(bitmap);
                width = bitmap.Width;
                height = bitmap.Height;
            }
            if (_mapBtnDrawable == null)
            {
                var bitmap = BaseForm.ImageProvider.GetImage("Controls", "Map.png");
                _mapBtnDrawable = new BitmapDrawable(bitmap);
            }

            _satelliteModeBtn.Background = this._satelliteBtnDrawable;
            _satelliteModeBtn.Click += OnSatelliteModeButtonClick;
            _satelliteModeBtn.Measure(View.MeasureSpec.MakeMeasureSpec(width, MeasureSpecMode.Exactly), View.MeasureSpec.MakeMeasureSpec(height, MeasureSpecMode.Exactly));
            this.AddView(_satelliteModeBtn);
        }

        /// <summary>
        /// Builds the location button with its image as background and measures it exactly to the
        /// bitmap size, because OnMeasure skips buttons. OnLayout places it at the end of the
        /// button row.
        /// </summary>
        private void CreateLocationButton()
        {
            int width = 0;
            int height = 0;
            if (_currentLocationBtn == null)
            {
                _currentLocationBtn = new Button(Context);
                _currentLocationBtn.Click += OnLocationButtonClick;

                var bitmap = BaseForm.ImageProvider.GetImage("Controls", "Location.png");
                using (var currentLocationBtnDrawable = new BitmapDrawable(bitmap))
                    _currentLocationBtn.Background = currentLocationBtnDrawable;
                width = bitmap.Width;
                height = bitmap.Height;
            }

            _currentLocationBtn.Measure(View.MeasureSpec.MakeMeasureSpec(width, MeasureSpecMode.Exactly), View.MeasureSpec.MakeMeasureSpec(height, MeasureSpecMode.Exactly));
            this.AddView(_currentLocationBtn);
        }

        /// <summary>
        /// Unhooks, hides, detaches and disposes the button, then clears the field so the
        /// IsLocationBtnVisible setter can build a new one later.
        /// </summary>
        private void RemoveCurrentLocationButton()
        {
            if (_currentLocationBtn != null)
            {
                _currentLocationBtn.Click -= OnLocationButtonClick;
                _currentLocationBtn.Visibility = ViewStates.Gone;
                _currentLocationBtn.RemoveFromParent();
                _currentLocationBtn.Dispose();
                _currentLocationBtn = null;
            }
        }

        void OnLocationButtonClick(object sender, EventArgs e)
        {
            _view.MoveToCurrentLocation();
        }

        /// <summary>
        /// Toggles satellite mode. The background becomes the map image while in satellite mode and
        /// the satellite image otherwise, unless a style prompt has just cleared
        /// _changeSatelliteButton. Tapping before any provider exists creates the map instead.
        /// </summary>
        void OnSatelliteModeButtonClick(object sender, EventArgs e)
        {
            if (_view != null)
            {
                _view.SatMode = !_view.SatMode;
                if (_changeSatelliteButton)
                {
                    _satelliteModeBtn.Background = _view.SatMode ? _mapBtnDrawable : _satelliteBtnDrawable;
                }
                _changeSatelliteButton = true;
            }
            else
                ShowMap();
        }

        /// <summary>
        /// Always claims the full size it is offered. The search bar is measured first, and the map
        /// gets what height remains; for example, an offer of 1000 with a 120-high search bar
        /// leaves the map AtMost 880. The no-data message is measured at the full size exactly.
        /// Buttons keep the exact sizes set when they were created.
        /// </summary>
        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            var width = MeasureSpec.GetSize(widthMeasureSpec);
            var height = MeasureSpec.GetSize(heightMeasureSpec);
            var wSpec = MeasureSpec.MakeMeasureSpec(width, MeasureSpecMode.AtMost);
            var hSpec = MeasureSpec.MakeMeasureSpec(height, MeasureSpecMode.AtMost);

            if (_searchBar != null && _searchBar.Visibility != ViewStates.Gone)
            {
                _searchBar.Measure(wSpec, hSpec);
                hSpec = MeasureSpec.MakeMeasureSpec(height - _searchBar.MeasuredHeight, MeasureSpecMode.AtMost);
            }
            if (_view != null && _view.Visibility != ViewStates.Gone)
                _view.Map.Measure(wSpec, hSpec);
            if (_NoMapData != null && _NoMapData.Visibility != ViewStates.Gone)
                _NoMapData.Measure(MeasureSpec.MakeMeasureSpec(width, MeasureSpecMode.Exactly), MeasureSpec.MakeMeasureSpec(height, MeasureSpecMode.Exactly));
            if (_bubble != null)
                _bubble.Measure(width, height);
            // Reports the spec sizes whatever their mode, so this view needs a parent that gives
            // it a bounded size.
            this.SetMeasuredDimension(width, height);
        }

        /// <summary>
        /// Lays out the search bar across the top at its measured height, then the map and the
        /// no-data message from that offset to the bottom. The wait ring, the button row and the
        /// bubble are placed over them.
        /// </summary>
        protected override void OnLayout(bool changed, int l, int t, int r, int b)
        {
            int top = 0;
            var width = r - l;
            var height = b - t;
            if (_searchBar != null && _searchBar.Visibility != ViewStates.Gone)
            {
                top = _searchBar.MeasuredHeight;
                _searchBar.Layout(0, 0, r - l, top);
            }
            if (_NoMapData != null && _NoMapData.Visibility != ViewStates.Gone)
                _NoMapData.Layout(0, top, width, height);
            if (_view != null && _view.Visibility != ViewStates.Gone)
                _view.Map.Layout(0, top, width, height);


            int h;
            // With margin m and ring side s, the ring is centred horizontally one margin below the
            // search bar. For example, if Scale(48) gives 144 in a 1080-wide view, its left edge
            // is (1080 - 144) / 2 = 468.
            int margin = Platform.Scale(9);

            if (_wait != null)
            {
                h = Platform.Scale(48);
                int waitLeft = (width - h) / 2;
                int waitTop = top + margin;
                _wait.Layout(waitLeft, waitTop, waitLeft + h, waitTop + h);
            }
            
            // Buttons go left to right from pos, each advancing pos by its width plus a margin.
            // For example, with margin 27 and a 100-wide satellite button, the satellite button
            // spans 27 to 127 and the list button starts at 154. The top margin is added only when
            // a satellite or list button exists, and the location button uses the same top.
            int pos = margin;
            if (_satelliteModeBtn != null || _listBtn != null)
            {
                top += margin;

                if (_satelliteModeBtn != null && _satelliteModeBtn.Visibility != ViewStates.Gone)
                {
                    // From here on, width holds a button width rather than the view width; the
                    // bubble code below reads the map's own Width.
                    width = _satelliteModeBtn.MeasuredWidth;
                    _satelliteModeBtn.Layout(pos, top, pos + width, top + _satelliteModeBtn.MeasuredHeight);
                    pos += width + margin;
                }

                if (_listBtn != null && _listBtn.Visibility != ViewStates.Gone)
                {
                    width = _listBtn.MeasuredWidth;
                    _listBtn.Layout(pos, top, pos + width, top + _listBtn.MeasuredHeight);
                    pos += width + margin;
                }
            }
            if (IsLocationBtnVisible && _currentLocationBtn.Visibility != ViewStates.Gone)
            {
                width = _currentLocationBtn.MeasuredWidth;
                _currentLocationBtn.Layout(pos, top, pos + width, top + _currentLocationBtn.MeasuredHeight);
                pos += width + margin;
            }

            // Anchors the bubble's arrow tip, its bottom centre, at the centre of the map, which
            // is where SelectPointOnMap has just centred the chosen point. For example, a map 1080
            // by 1800 with Top 120 gives the point (540, 1020); a 600 by 300 bubble then spans 240
            // to 840 across and 720 to 1020 down.
            if (_bubble != null)
            {
                var v = _view.Map;
                var p = new Point(v.Width / 2, v.Height / 2 + v.Top);
                var w = _bubble.MeasuredWidth;
                _bubble.Layout(p.X - w / 2, p.Y - _bubble.MeasuredHeight, p.X + w / 2, p.Y);
            }
        }

        /// <summary>
        /// Only the Mapbox provider is handled. When the view becomes visible, a Mapbox view
        /// without a parent is re-added and started. When the view is hidden, its stop and removal
        /// are posted to the message queue rather than done inside the visibility callback. One
        /// runnable is created and reused, and it re-checks the provider and parent when it finally
        /// runs.
        /// </summary>
        protected override void OnVisibilityChanged(View changedView, ViewStates visibility)
        {
            // Cancelling first means a hide quickly followed by a show does not remove the map
            // that was just shown again.
            if (_postRemoveView != null)
                RemoveCallbacks(_postRemoveView);
            var mapBoxView = _view as MapBoxMapProvider;
            if (mapBoxView != null && visibility == ViewStates.Visible && mapBoxView.Map.Parent == null)
            {
                // Re-added without layout params; OnMeasure and OnLayout size it like the original
                // map child.
                this.AddView(mapBoxView.Map);
                mapBoxView.OnStart();
            }
            base.OnVisibilityChanged(changedView, visibility);
            if (mapBoxView != null && visibility != ViewStates.Visible && mapBoxView.Map.Parent != null)
            {
                if (_postRemoveView == null)
                    _postRemoveView = new ActionRunnable(() =>
                    {
                        var mb = _view as MapBoxMapProvider;
                        if (mb != null && mb.Map.Parent != null)
                        {
                            mb.OnStop();
                            RemoveView(mb.Map);
                        }
                    });
                this.Post(_postRemoveView);
            }
        }

        /// <summary>
        /// Restarts a Mapbox provider that is still parented when the view returns to a window, to
        /// match the stop done in OnDetachedFromWindow.
        /// </summary>
        protected override void OnAttachedToWindow()
        {
            base.OnAttachedToWindow();
            var mapBoxView = _view as MapBoxMapProvider;
            if (mapBoxView != null && mapBoxView.Parent != null)
            {
                mapBoxView.OnStart();
            }
        }

        /// <summary>
        /// Cancels any posted removal first, so the runnable cannot act after the view has left the
        /// window, then stops a parented Mapbox provider.
        /// </summary>
        protected override void OnDetachedFromWindow()
        {
            if (_postRemoveView != null)
                RemoveCallbacks(_postRemoveView);
            var mapBoxView = _view as MapBoxMapProvider;
            if (mapBoxView != null && mapBoxView.Parent != null)
            {
                mapBoxView.OnStop();
            }
            base.OnDetachedFromWindow();
        }

        #region ICaptionedElement Members

        private string _caption;
        /// <summary>
        /// Caption and FilterGroup raise the same change event with empty arguments, so listeners
        /// have to re-read both values.
        /// </summary>
        public string Caption
        {
            get { return _caption; }
            set
            {
                _caption = value;
                CaptionFilterGroupChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler CaptionFilterGroupChanged;

        #endregion

        #region IFilterGroupView Members

        private FilterGroup _filterGroup;

        public FilterGroup FilterGroup
        {
            get { return this._filterGroup; }
            set
            {
                _filterGroup = value;
                CaptionFilterGroupChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        #endregion

        #region IFilterView Members

        /// <summary>
        /// Raises a Forced change even if the text is unchanged. It is still dropped while
        /// SetFilterText is suppressing events.
        /// </summary>
        public void RaiseFilterChanged()
        {
            OnFilterChanged(new FilterChangedEventArgs(FilterChangeKind.Forced));
        }

        /// <summary>
        /// Returns the search text trimmed, for example " cafe " becomes "cafe". Returns an empty
        /// string when there is no search bar or its text is null.
        /// </summary>
        public string FilterText
        {
            get
            {
                if (_searchBar != null)
                {
                    var s = _searchBar.Text;
                    if (s != null)
                        return s.Trim();
                }
                return string.Empty;
            }
        }

        private string _EmptyFilterText;
        /// <summary>
        /// The hint is kept here as well, so a search bar created later by IsFilterVisible starts
        /// with it.
        /// </summary>
        public string EmptyFilterText
        {
            get { return _EmptyFilterText; }
            set
            {
                _EmptyFilterText = value;
                if (_searchBar != null)
                    _searchBar.Hint = _EmptyFilterText;
            }
        }

        private bool _ignoreFilterChangedEvent;
        /// <summary>
        /// Suppression covers only the Changed events the search bar raises while the Text setter
        /// runs; the flag is reset right after. Null becomes an empty string. Without a search bar
        /// the text is dropped.
        /// </summary>
        public void SetFilterText(string text, bool raiseChangeEvent)
        {
            if (_searchBar != null)
            {
                _ignoreFilterChangedEvent = !raiseChangeEvent;
                _searchBar.Text = text ?? string.Empty;
                _ignoreFilterChangedEvent = false;
            }
        }

        private bool _isFilterVisible;
        /// <summary>
        /// The first time this turns true it creates and styles the search bar. After that it only
        /// toggles the bar between Visible and Gone. The bar is added as a child only when the map
        /// already exists; otherwise ShowMap adds it.
        /// </summary>
        public bool IsFilterVisible
        {
            get { return _isFilterVisible; }
            set
            {
                if (_isFilterVisible != value)
                {
                    _isFilterVisible = value;
                    if (_searchBar == null && _isFilterVisible)
                    {
                        _searchBar = new SearchBar(Context, ImeAction.Go)
                        {
                            Hint = _EmptyFilterText
                        };
                        _searchBar.Changed += OnSearchBarChanged;
                        // The background is two layers: a list-coloured fill, and over it a
                        // rounded rectangle with corner radius r inset by r on every side. The
                        // padding is then 2r, so the text clears the rounded edge.
                        using (var baseDrawable = new ColorDrawable(Design.AppColors.ListBackground))
                        {
                            int r = Platform.Scale(3);
                            using (var shapeDrawable = new ShapeDrawable(new Android.Graphics.Drawables.Shapes.RoundRectShape(new float[] { r, r, r, r, r, r, r, r }, null, null)))
                            {
                                shapeDrawable.Paint.Color = Design.AppColors.SearchBackground;
                                using (var drawables = new LayerDrawable(new Android.Graphics.Drawables.Drawable[] { baseDrawable, shapeDrawable }))
                                {
                                    // Layer index 1 is the rounded shape; the fill at index 0
                                    // stays full size.
                                    drawables.SetLayerInset(1, r, r, r, r);
                                    _searchBar.Background = drawables;
                                }
                            }
                            r *= 2;
                            _searchBar.SetPadding(r, r, r, r);
                        }
                        if (_view != null)
                        {
                            this.AddView(_searchBar, new LayoutParams(LayoutParams.MatchParent, LayoutParams.WrapContent));
                            // Keeps the bar drawn above the map, which was added earlier.
                            BringChildToFront(_searchBar);
                        }
                    }
                    else if (_searchBar != null)
                        _searchBar.Visibility = _isFilterVisible ? ViewStates.Visible : ViewStates.Gone;
                }
            }
        }

        public event EventHandler<FilterChangedEventArgs> FilterChanged;
        /// <summary>
        /// The only place FilterChanged is raised, so _ignoreFilterChangedEvent gates every filter
        /// notification.
        /// </summary>
        protected virtual void OnFilterChanged(FilterChangedEventArgs args)
        {
            if (!_ignoreFilterChangedEvent)
                FilterChanged?.Invoke(this, args);
        }

        /// <summary>
        /// Text edits become TextChanged and the end of editing becomes TextAccepted. Any other
        /// search bar change type is ignored.
        /// </summary>
        void OnSearchBarChanged(object sender, SearchBar.SearchBarChangedEventArgs e)
        {
            FilterChangeKind kind;
            switch (e.Type)
            {
                case SearchBar.ChangeType.TextChanged: kind = FilterChangeKind.TextChanged; break;
                case SearchBar.ChangeType.EditingEnded: kind = FilterChangeKind.TextAccepted; break;
                default: return;
            }
            OnFilterChanged(new FilterChangedEventArgs(kind));
        }

        #endregion

        #region IMapView Members

        private MapAnnotationCollection _annotations;
        /// <summary>
        /// Created on first access with this view as its delegate, so adding, removing and updating
        /// items call the IMapAnnotationDelegete methods below. CreateMapView reads it, so it
        /// always exists before the provider.
        /// </summary>
        public MapAnnotationCollection Annotations
        {
            get
            {
                if (_annotations == null)
                    _annotations = new MapAnnotationCollection(this);
                return _annotations;
            }
        }

        /// <summary>
        /// Adding annotations creates and shows the map if needed before handing them to the
        /// provider.
        /// </summary>
        void IMapAnnotationDelegete.OnAnnotationsAdded(IList<MapAnnotation> annotations)
        {
            if (ShowMap())
                _view.OnAnnotationsAdded(annotations);
        }

        /// <summary>
        /// The selection is cleared before the provider hears of the removal, so the provider never
        /// keeps a selected annotation that is gone. A null argument also clears the selection.
        /// </summary>
        void IMapAnnotationDelegete.OnAnnotationRemoved(MapAnnotation ann)
        {
            if (ann == null || SelectedAnnotation == ann)
                SelectedAnnotation = null;

            if (ShowMap())
                _view.OnAnnotationRemoved(ann);
        }

        /// <summary>
        /// If the replaced annotation was selected, the provider deselects it and the field is
        /// cleared directly, without an event. After the provider swaps in the new annotation, it
        /// is selected through the property, which raises AnnotationSelected. oldAnn must not be
        /// null.
        /// </summary>
        void IMapAnnotationDelegete.UpdateAnnotation(MapAnnotation oldAnn, MapAnnotation ann)
        {
            if (ShowMap())
            {
                var equation = oldAnn.Equals(_selectedAnnotation);
                if (equation)
                {
                    _view.DeselectAnnotation(oldAnn);
                    // Clearing the field directly makes the setter below see a change, and keeps
                    // it from deselecting oldAnn a second time.
                    _selectedAnnotation = null;
                }
                _view.OnAnnotationUpdated(oldAnn, ann);
                if (equation)
                    SelectedAnnotation = ann;
            }
        }

        private MapAnnotation _selectedAnnotation;
        /// <summary>
        /// Assigning the current value does nothing. With a provider, a new value is selected after
        /// deselecting the old one, and null deselects the old one. AnnotationSelected is raised
        /// for any change, even before the map exists.
        /// </summary>
        public MapAnnotation SelectedAnnotation
        {
            get { return _selectedAnnotation; }
            set
            {
                if (_selectedAnnotation != value)
                {
                    if (_view != null)
                    {
                        if (value != null)
                        {
                            if (_selectedAnnotation != null)
                                _view.DeselectAnnotation(_selectedAnnotation);
                            _view.SelectAnnotation(value);
                        }
                        else
                            _view.DeselectAnnotation(_selectedAnnotation);
                    }
                    _selectedAnnotation = value;
                    this.AnnotationSelected?.Invoke(this, new MapAnnotationEventArgs(value));
                }
            }
        }

        public int ZoomLevel
        {
            // Before the map exists, this reports the stored initial level, 3 unless set.
            get { return _view != null ? _view.ZoomLevel : _initialZoomLevel; }
            set
            {
                if (ShowMap())
                    _view.ZoomLevel = value;
                else
                    _initialZoomLevel = value;
            }
        }

        public event EventHandler<LongPressEventArgs> MapLongPress;

        public event EventHandler RegionChanged;
        private bool _moveToMyLocation;

        /// <summary>
        /// Any region change cancels a pending move to the user's location. A pan made before the
        /// first location fix therefore stops OnMyLocationChange from recentring the map.
        /// </summary>
        private void OnRegionChanged(object sender, System.EventArgs args)
        {
            _moveToMyLocation = false;
            RegionChanged?.Invoke(this, EventArgs.Empty);
        }

        // deselect the annotation on map click
        private void OnMapClick(object sender, EventArgs args)
        {
            SelectedAnnotation = null;
        }

        void OnFormClosing(object sender, System.EventArgs args)
        {
            RemoveBubble();
        }

        private void OnMapLongPressed(object sender, LongPressEventArgs e)
        {
            MapLongPress?.Invoke(this, e);
        }

        public event EventHandler<LongPressEventArgs> MapPointSelected;

        /// <summary>
        /// Centres the map on the point at its current zoom, with animation, and shows the bubble
        /// with the given message. The existing bubble is reused if there is one. FormClosed is
        /// subscribed each time the bubble is added as a child, so Form must be set. Does nothing
        /// without a provider.
        /// </summary>
        public void SelectPointOnMap(double latitude, double longitude, string message)
        {
            if (_view != null)
            {
                _view.SetCenter(latitude, longitude, _view.ZoomLevel, true);

                if (_bubble == null)
                {
                    _bubble = new CustomBubbleView(message, "Controls.Add.png", Context);
                    _bubble.CancelPressed += this.OnCancelPressed;
                    _bubble.ActionPressed += this.OnActionPressed;
                }
                if (_bubble.Parent == null)
                {
                    // Caps the bubble at 500 pixels in each direction, then adds it at its
                    // measured size and brings it above the map.
                    _bubble.Measure(View.MeasureSpec.MakeMeasureSpec(500, MeasureSpecMode.AtMost), View.MeasureSpec.MakeMeasureSpec(500, MeasureSpecMode.AtMost));
                    this.AddView(_bubble, _bubble.MeasuredWidth, _bubble.MeasuredHeight);
                    BringChildToFront(_bubble);
                    Form.FormClosed += OnFormClosing;
                }
            }
        }

        /// <summary>
        /// Cancelling reports 0, 0 with Canceled set, so handlers must check Canceled before
        /// reading the coordinates.
        /// </summary>
        private void OnCancelPressed(object sender, EventArgs e)
        {
            OnMapPointSelected(0, 0, true);
        }

        /// <summary>
        /// Reports the current map centre, which lies under the bubble's arrow tip. The user may
        /// have panned since SelectPointOnMap, so it can differ from the first point.
        /// </summary>
        private void OnActionPressed(object sender, EventArgs e)
        {
            double lat, lon;
            _view.GetCenter(out lat, out lon);
            OnMapPointSelected(lat, lon, false);
        }

        private void OnMapPointSelected(double lat, double lon, bool canceled)
        {
            // The bubble is removed before handlers run, so a handler can call SelectPointOnMap
            // again to show a fresh one.
            RemoveBubble();

            var handler = MapPointSelected;
            if (handler != null)
            {
                LongPressEventArgs args = new LongPressEventArgs
                {
                    Canceled = canceled,
                    Latitude = lat,
                    Longitude = lon
                };
                handler(this, args);
            }
        }

        private void RemoveBubble()
        {
            if (_bubble != null)
            {
                _bubble.CancelPressed -= this.OnCancelPressed;
                _bubble.ActionPressed -= this.OnActionPressed;
                _bubble.RemoveFromParent();
                _bubble.Dispose();
                _bubble = null;
            }
        }

        /// <summary>
        /// Offers the style names in a message box and applies the key of the chosen entry.
        /// ElementAt(i) on Styles has to line up with the order of Styles.Values. Clearing
        /// _changeSatelliteButton stops the next satellite toggle from swapping the button image.
        /// </summary>
        void OnMapWillChange(object sender, StyleEventArgs args)
        {
            _changeSatelliteButton = false;

            this.Form.MessageBox(i =>
            {
                _view.SetStyle(args.Styles.ElementAt(i).Key);

            }, "Choose style", true, "cancel", args.Styles.Values.ToArray());
        }

        #endregion

        public event EventHandler<MapAnnotationEventArgs> AnnotationSelected;

        /// <summary>
        /// Provider selections go through SelectedAnnotation, so the provider state, the field and
        /// the AnnotationSelected event stay in step.
        /// </summary>
        protected virtual void OnAnnotationSelected(object sender, MapAnnotationEventArgs args)
        {
            SelectedAnnotation = args.Annotation;
        }

        public event EventHandler<MapAnnotationEventArgs> AnnotationCallout;

        private void OnAnnotationCallout(object sender, MapAnnotationEventArgs e)
        {
            AnnotationCallout?.Invoke(this, e);
        }

        public event Action<double, double> CurrentLocationChanged;

        private void OnCurrentLocationChanged(double lat, double lon)
        {
            CurrentLocationChanged?.Invoke(lat, lon);
        }

        /// <summary>
        /// Uses the provider directly, so the map must already exist.
        /// </summary>
        public bool GetCenter(out double latitude, out double longitude)
        {
            return _view.GetCenter(out latitude, out longitude);
        }

        public void SetCenter(double latitude, double longitude, int zoomLevel, bool animate)
        {
            if (ShowMap())
                _view.SetCenter(latitude, longitude, zoomLevel, animate);
        }

        /// <summary>
        /// Does not create the map. Without a provider, all four outputs are NaN and the method
        /// returns false.
        /// </summary>
        public bool GetRegion(out double minLat, out double minLon, out double maxLat, out double maxLon)
        {
            if (_view != null)
            {
                _view.GetRegion(out minLat, out minLon, out maxLat, out maxLon);
                return true;
            }
            minLat = maxLat = minLon = maxLon = Double.NaN;
            return false;
        }

        public void SetRegion(double minLat, double minLon, double maxLat, double maxLon, bool animate)
        {
            if (ShowMap()) { _view.SetRegion(minLat, minLon, maxLat, maxLon, animate); }
        }

        /// <summary>
        /// Creates the map if needed. If the location layer is off, it requests coarse and fine
        /// location permission; when either is granted it enables the layer, subscribes to fixes
        /// and flags the next fix to recentre the map. Nothing happens if the layer is already on.
        /// </summary>
        public void MarkCurrentLocation(string markerTitle, string markerSubtitle)
        {
            this.ShowMap();
            if (!_view.MyLocationEnabled)
            {
                (BaseActivity.Instance).CheckPermissions(new string[] { Android.Manifest.Permission.AccessCoarseLocation,
                                                                        Android.Manifest.Permission.AccessFineLocation },
                (p, r)=>
                {
                    // Expects two results in request order, one per permission. Either grant is
                    // enough.
                    if (r.Length == 2 && (r[0] == Android.Content.PM.Permission.Granted || r[1] == Android.Content.PM.Permission.Granted))
                    {
                        //everything needed is set
                        _moveToMyLocation = true;
                        _view.MyLocationEnabled = true;
                        _view.MyLocationChange += OnMyLocationChange;
                    }
                }
                );
            }
        }

        /// <summary>
        /// Only the first fix after MarkCurrentLocation recentres the map, animated with 0 passed
        /// as the zoom level. Every fix is then forwarded as CurrentLocationChanged.
        /// </summary>
        private void OnMyLocationChange(object sender, LocationChangerArgs e)        {
            double lat = e.Location.Latitude;
            double lon = e.Location.Longitude;
            if (_moveToMyLocation)
            {
                _moveToMyLocation = false;
                SetCenter(lat, lon, 0, true);
            }
            this.OnCurrentLocationChanged(lat, lon);
        }

        #region IFormElement Members

        /// <summary>
        /// Builds the message view once; later calls update its text, show it and bring it to the
        /// front. Hides the map and the satellite button, which ShowMap makes visible again.
        /// </summary>
        public void ShowNoDataMessage(string text)
        {
            if (_NoMapData == null)
            {
                _NoMapData = new TextView(Context)
                {
                    Text = text,
                    Gravity = GravityFlags.Center
                };
                // The size is given in raw pixels, after Platform.Scale.
                _NoMapData.SetTextSize(ComplexUnitType.Px, Platform.Scale(16f));
                _NoMapData.SetTypeface(FontFactory.Default, TypefaceStyle.Normal);
                _NoMapData.SetBackgroundColor(Color.White);
                _NoMapData.SetTextColor(Color.Navy);
                this.AddView(_NoMapData);
            }
            else
            {
                _NoMapData.Text = text;
                _NoMapData.Visibility = ViewStates.Visible;
                _NoMapData.BringToFront();
            }
            this.RequestLayout();
            if (_view != null)
                _view.Visibility = ViewStates.Gone;
            if (_satelliteModeBtn != null)
                _satelliteModeBtn.Visibility = ViewStates.Gone;
        }

        #endregion

        private Action<double, double> _grabTouchHandler;
        /// <summary>
        /// Registers a one-shot handler for the next touch-down. OnInterceptTouchEvent consumes and
        /// clears it.
        /// </summary>
        public void GrabTouch(Action<double, double> handler)
        {
            _grabTouchHandler = handler;
        }

        /// <summary>
        /// On each touch-down, a pending GrabTouch handler gets the touched map coordinates. If the
        /// conversion succeeds, the gesture is intercepted so the map child does not see it. The
        /// handler is cleared after that first down even when conversion fails. Every down also
        /// asks the parent not to intercept, so the map keeps its drag gestures inside scrolling
        /// containers.
        /// </summary>
        public override bool OnInterceptTouchEvent(MotionEvent ev)
        {
            var result = base.OnInterceptTouchEvent(ev);
            // Masking drops the pointer-index bits, so secondary pointers do not count as downs.
            if ((ev.Action & MotionEventActions.Mask) == MotionEventActions.Down)
            {
                if (_grabTouchHandler != null)
                {
                    if (_view != null)
                    {
                        var v = (View)_view;
                        // Converts to coordinates relative to the map view. For example, a touch
                        // at y 500 on a map whose Top is 120 gives y 380.
                        var x = ev.GetX() - v.Left;
                        var y = ev.GetY() - v.Top;
                        double lat, lon;
                        if (_view.ScreenToGeoPoint(x, y, out lat, out lon))
                        {
                            _grabTouchHandler(lat, lon);
                            result = true;
                        }
                    }
                    _grabTouchHandler = null;
                }
                var p = this.Parent;
                if (p != null)
                    p.RequestDisallowInterceptTouchEvent(true);
            }
            return result;
        }

        public event EventHandler ListButtonClicked;

        /// <summary>
        /// The first true creates the button, sized exactly to its image and placed after the
        /// satellite button in OnLayout. Later changes only toggle its visibility.
        /// </summary>
        public bool IsListButtonVisible
        {
            get { return _isListButtonVisible; }
            set
            {
                if (value != _isListButtonVisible)
                {
                    _isListButtonVisible = value;
                    if (_isListButtonVisible && _listBtn == null)
                    {
                        _listBtn = new Button(Context);
                        var bitmap = BaseForm.ImageProvider.GetImage("Controls", "FilterList.png");
                        using (var drawable = new BitmapDrawable(bitmap))
                        {
                            _listBtn.Background = drawable;
                            _listBtn.Measure(View.MeasureSpec.MakeMeasureSpec(bitmap.Width, MeasureSpecMode.Exactly), View.MeasureSpec.MakeMeasureSpec(bitmap.Height, MeasureSpecMode.Exactly));
                        }
                        _listBtn.Click += OnListButtonClick;
                        this.AddView(_listBtn);
                    }
                    if (_listBtn != null)
                        _listBtn.Visibility = _isListButtonVisible ? ViewStates.Visible : ViewStates.Gone;
                }
            }
        }

        private void OnListButtonClick(object sender, EventArgs e)
        {
            ListButtonClicked?.Invoke(this, EventArgs.Empty);
        }


        #region == Significant distance ==

        /// <summary>
        /// Size of the cluster pin image plus 20 percent, loaded lazily. If the image is missing it
        /// stays 0 and the load is tried again on the next read.
        /// </summary>
        int _pinW;
        int _pinH;

        /// <summary>
        /// Converts the pin's pixel size into degrees across the visible region. For example, a
        /// 60-pixel pin over a 0.5 degree latitude span shown in 1200 pixels gives 60 * 0.5 / 1200
        /// = 0.025 degrees. Without a provider, GetRegion returns NaN, so both parts are NaN.
        /// </summary>
        public GVM.GvmPoint SignificantDistance
        {
            get
            {
                UpdatePinSize();

                double minLat, minLon, maxLat, maxLon;
                GetRegion(out minLat, out minLon, out maxLat, out maxLon);

                double deltaLat = maxLat - minLat;
                double deltaLon = maxLon - minLon;

                return new GVM.GvmPoint(Math.Abs(_pinH * deltaLat / Height), Math.Abs(_pinW * deltaLon / Width));
            }
        }

        private void UpdatePinSize()
        {
            if (_pinW <= 0)
            {
                var themeName = "Controls.ClusterPin.png";
                var bitmap = BaseForm.ImageProvider.GetImage(themeName);
                if (bitmap != null)
                {
                    // For example, a 50 by 40 image gives 60 by 48.
                    _pinW = (int)(bitmap.Width * 1.2);
                    _pinH = (int)(bitmap.Height * 1.2);
                }
            }
        }

        #endregion


        #region == Wait ==

        private ProgressBar _wait;

        /// <summary>
        /// Disposing hides the shared ring instead of removing it, so ShowWait can show it again.
        /// The handle check skips ring views whose native peer is already gone. Each ShowWait call
        /// returns a new token, and disposing any one of them hides the ring.
        /// </summary>
        private class WaitRingDisposable : IDisposable
        {
            ProgressBar _ring;

            public WaitRingDisposable(ProgressBar ring)
            {
                _ring = ring;
            }

            public void Dispose()
            {
                if (_ring.Handle != IntPtr.Zero)
                {
                    _ring.Visibility = ViewStates.Gone;
                }
            }
        }

        /// <summary>
        /// Creates the indeterminate ring once, above the other children, and shows the existing
        /// ring on later calls. OnLayout centres it below the search bar.
        /// </summary>
        public IDisposable ShowWait()
        {
            if (_wait == null)
            {
                _wait = new ProgressBar(Context, null, 16842873) { Indeterminate = true };
                this.AddView(_wait);
                _wait.BringToFront();
                RequestLayout();
            }
            else
                _wait.Visibility = ViewStates.Visible;
            return new WaitRingDisposable(_wait);
        }
        #endregion

        /// <summary>
        /// Needs an existing provider. The returned object is the provider's own handle, which is
        /// passed back to RemovePolyline.
        /// </summary>
        public object AppendPolyline(double[] coordinates, int color)
        {
            return _view.AppendPolyline(coordinates, color);
        }

        public void RemovePolyline(object polyline = null)
        {
            _view.RemovePolyline(polyline);
        }



        private CustomBubbleView _bubble;

        /// <summary>
        /// A bubble with a cancel icon on the left, a message in the middle and an action icon on
        /// the right. Its white background has a downward arrow at the bottom centre, built in
        /// OnSizeChanged.
        /// </summary>
        class CustomBubbleView : ViewGroup
        {
            private TextView _label;
            private ImageView _cancel;
            private ImageView _button;
            private string _cancelImageName = "Buttons.Delete.png";
            /// <summary>
            /// Plain public delegate fields rather than events; MapView attaches to them with +=
            /// and removes with -= in RemoveBubble.
            /// </summary>
            public EventHandler CancelPressed, ActionPressed;

            public CustomBubbleView(Context context) : this("", "", context) { }

            /// <summary>
            /// Field initialisers run before the constructor body, so both values are
            /// Platform.Scale(15).
            /// </summary>
            private int _padding = 15, _arrowSize = 15;

            public CustomBubbleView(string message, string imageName, Context context)
                : base(context)
            {
                _padding = Platform.Scale(_padding);
                _arrowSize = Platform.Scale(_arrowSize);
                _label = new TextView(context)
                {
                    Text = message,
                    Gravity = GravityFlags.Center
                };
                _label.TextAlignment = TextAlignment.Center;
                _label.SetTextColor(Android.Graphics.Color.Black);
                this._button = new ImageView(context);
                _button.SetScaleType(ImageView.ScaleType.CenterInside);
                // If no image is found, the ImageView stays empty but can still be clicked.
                var img = BaseForm.ImageProvider.GetImage(imageName, Android.Graphics.Color.Rgb(92, 227, 255));
                if (img != null)
                    _button.SetImageBitmap(img);
                _button.Clickable = true;
                _button.Click += this.OnActionClicked;

                this._cancel = new ImageView(context);
                _cancel.SetScaleType(ImageView.ScaleType.CenterInside);
                img = BaseForm.ImageProvider.GetImage(_cancelImageName, Android.Graphics.Color.Rgb(255, 92, 92));
                if (img != null)
                    _cancel.SetImageBitmap(img);
                _cancel.Clickable = true;
                _cancel.Click += this.OnCancelClicked;

                this.AddView(_label);
                this.AddView(_button);
                this.AddView(_cancel);
            }


            private void OnActionClicked(object sender, EventArgs e)
            {
                this.ActionPressed?.Invoke(this, EventArgs.Empty);
            }

            private void OnCancelClicked(object sender, EventArgs e)
            {
                this.CancelPressed?.Invoke(this, EventArgs.Empty);
            }

            public string Message
            {
                get { return _label.Text; }
                set { _label.Text = value; }
            }

            /// <summary>
            /// Every child is measured with the parent's spec. Unless the width is exact, the
            /// preferred width is the three children plus four paddings, and the preferred height
            /// is the tallest child plus two paddings plus the arrow, each clamped to the spec
            /// size. For example, a 200 label, two 48 icons and padding 45 give a width of 476.
            /// </summary>
            protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
            {
                var wmode = MeasureSpec.GetMode(widthMeasureSpec);
                _label.Measure(widthMeasureSpec, heightMeasureSpec);
                int messageW = _label.MeasuredWidth;
                int messageH = _label.MeasuredHeight;
                _button.Measure(widthMeasureSpec, heightMeasureSpec);
                int actionW = _button.MeasuredWidth;
                int actionH = _button.MeasuredHeight;
                _cancel.Measure(widthMeasureSpec, heightMeasureSpec);
                int cancelW = _cancel.MeasuredWidth;
                int cancelH = _cancel.MeasuredHeight;

                float w = MeasureSpec.GetSize(widthMeasureSpec);
                float h = MeasureSpec.GetSize(heightMeasureSpec);
                if (wmode != MeasureSpecMode.Exactly)
                {
                    int prefW = messageW + actionW + cancelW + 4 * _padding;
                    int prefH = Math.Max(Math.Max(cancelH, actionH), messageH) + 2 * _padding + _arrowSize;
                    // take the actual smaller dimension
                    w = Math.Min(prefW, w);
                    h = Math.Min(prefH, h);
                }
                this.SetMeasuredDimension((int)w, (int)h);
            }

            /// <summary>
            /// The arrow strip is left out of h. The cancel icon sits at the left padding and the
            /// action icon at the right, and the label fills the gap between them. Every child's
            /// vertical extent stops one padding above the arrow.
            /// </summary>
            protected override void OnLayout(bool changed, int left, int top, int right, int bottom)
            {
                var w = right - left;
                var h = bottom - top - _arrowSize;
                _cancel.Layout(_padding, _padding, _cancel.MeasuredWidth + _padding, h - _padding);
                _button.Layout(w - _button.MeasuredWidth - _padding, _padding, w - _padding, h - _padding);
                _label.Layout(_cancel.Right + _padding, _padding, _button.Left - _padding, h - _padding);
            }

            /// <summary>
            /// The outline is rebuilt on every size change. It starts at the right base of the
            /// arrow, runs down to the tip at the bottom centre, back up to the left base, then
            /// around the top-left, top-right and bottom-right corners of the box, and closes. The
            /// standard size equals the view size, so the path draws at one-to-one scale.
            /// </summary>
            protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
            {
                base.OnSizeChanged(w, h, oldw, oldh);
                using (var path = new Android.Graphics.Path())
                {
                    path.MoveTo(w / 2 + _arrowSize / 2, h - _arrowSize);
                    path.LineTo(w / 2, h);
                    path.LineTo(w / 2 - _arrowSize / 2, h - _arrowSize);
                    path.LineTo(0, h - _arrowSize);
                    path.LineTo(0, 0);
                    path.LineTo(w, 0);
                    path.LineTo(w, h - _arrowSize);
                    path.Close();
                    using (var pathShape = new Android.Graphics.Drawables.Shapes.PathShape(path, w, h))
                    {
                        using (var myShapeDrawable = new ShapeDrawable(pathShape))
                        {
                            myShapeDrawable.Paint.Color = Android.Graphics.Color.White;
                            this.SetBackgroundDrawable(myShapeDrawable);
                        }
                    }
                }
            }
        }
    }
}
