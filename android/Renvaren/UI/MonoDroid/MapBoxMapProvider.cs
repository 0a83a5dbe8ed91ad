/*
 * Hosts a Mapbox map as an Android view behind the app's IMapProvider interface, turning app
 * annotations into markers and forwarding map gestures, location changes and camera moves as app
 * events. The map object arrives asynchronously in OnMapReady, so markers, a camera update and a
 * selection requested earlier are queued in fields and applied there. The shared annotation
 * collection links each app annotation to its Marker through UIElement, and FindAnnotation walks
 * it to map clicks back to annotations. Offline region metadata found at construction adds extra
 * style URLs, which changes how the SatMode setter behaves. ActionRunnable wraps a managed
 * delegate so it can be posted to the view's message queue.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Com.Mapbox.Mapboxsdk.Camera;
using Com.Mapbox.Mapboxsdk.Geometry;
using Com.Mapbox.Mapboxsdk.Annotations;
using Com.Mapbox.Mapboxsdk.Maps;
using Org.Json;
using Com.Mapbox.Mapboxsdk.Offline;
using System.Text;

namespace Renvaren.UI.MonoDroid
{
    /// <summary>
    /// Implements several Mapbox callback interfaces itself, so the same instance is passed as the
    /// map-ready callback, info window adapter, map-change listener and offline-region list
    /// callback.
    /// </summary>
    [Android.App.Activity(Label = "MapBoxMapProvider")]
    public class MapBoxMapProvider : MapView, IMapProvider, IOnMapReadyCallback, MapboxMap.IInfoWindowAdapter, 
        MapView.IOnMapChangedListener, OfflineManager.IListOfflineRegionsCallback
    {
        public event EventHandler<StyleEventArgs> MapStyleWillChange;

        /// <summary>
        /// Shared with the caller, which adds and removes annotations and then calls the
        /// OnAnnotation* methods; each annotation's UIElement holds its Marker once the map exists.
        /// </summary>
        MapAnnotationCollection _annotations;
        /// <summary>
        /// Icon cache keyed by marker image name, plus "#" and the label when a label is set;
        /// created in OnCreate, so GetAnnotationIcon needs OnCreate to have run first.
        /// </summary>
        Dictionary<string, Icon> _markerImages;
        MapboxMap _map;
        MapInfoWindow _infoWindowView;
        /// <summary>
        /// Marker options built before the map was ready, paired with their annotation; OnMapReady
        /// adds and disposes them, then empties the list.
        /// </summary>
        List<KeyValuePair<MapAnnotation, MarkerViewOptions>> _markers;
        /// <summary>
        /// Holds a single pending camera move and whether to animate it, for calls made before the
        /// map exists.
        /// </summary>
        ICameraUpdate _initCameraUpdate;
        ActionRunnable _regionChangeRunnable;
        bool _initAnimate;
        /// <summary>
        /// Style URL to display label; starts with the two built-in styles, and offline regions can
        /// add more.
        /// </summary>
        Dictionary<string, string> _styles;
        int _zoomLevel;
        bool _myLocationEnabled;
        /// <summary>
        /// A selection requested before the map was ready, replayed once by OnMapReady.
        /// </summary>
        MapAnnotation _selectAnnotation;

        public MapBoxMapProvider(Context context, MapAnnotationCollection annotations)
            : base(context)
        {
            _annotations = annotations;
            _markers = new List<KeyValuePair<MapAnnotation, MarkerViewOptions>>();
            _regionChangeRunnable = new ActionRunnable(OnMapRegionChanged);
            InitStyles();
            // The offline region list arrives later through OnList or OnError, with this instance
            // as the callback.
            OfflineManager.GetInstance(context).ListOfflineRegions(this);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_regionChangeRunnable != null)
                {
                    // Removes a pending region-change post before disposal so the runnable cannot
                    // fire on a disposed view.
                    RemoveCallbacks(_regionChangeRunnable);
                    _regionChangeRunnable.Dispose();
                    _regionChangeRunnable = null;
                }

                if (_polylines != null)
                {
                    // A null argument removes and disposes every polyline added so far.
                    RemovePolyline(null);
                    _polylines = null;
                }

                if (_map != null)
                {
                    // Unhooks every handler attached in OnMapReady before disposing the map so no
                    // event reaches this object afterwards.
                    _map.InfoWindowAdapter = null;
                    _map.MyLocationChange -= OnMyLocationChanged;
                    _map.InfoWindowClick -= OnInfoWindowClicked;
                    _map.MarkerClick -= OnMarkerClicked;
                    _map.MapClick -= OnMapClick;
                    _map.MapLongClick -= OnLongClick;
                    _map.Dispose();
                    _map = null;
                }

                if (_infoWindowView != null)
                {
                    _infoWindowView.Dispose();
                    _infoWindowView = null;
                }

                if (_markerImages != null)
                {
                    _markerImages.Clear();
                    _markerImages = null;
                }

                if (_markers != null)
                {
                    _markers.Clear();
                    _markers = null;
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Resets the style table to the two built-in styles; OnList calls it again before adding
        /// the styles from offline regions.
        /// </summary>
        void InitStyles() {
            _styles = new Dictionary<string, string>
            {
                { "mapbox://styles/mapbox/streets-v9", "Streets"},
                { "mapbox://styles/mapbox/satellite-v9", "Satellite" }
            };
        }

        protected override void OnDetachedFromWindow()
        {
            if (_regionChangeRunnable != null)
            {
                RemoveCallbacks(_regionChangeRunnable);
            }

            base.OnDetachedFromWindow();
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            _markerImages = new Dictionary<string, Icon>();
            // Calls OnStart of the base map view right after OnCreate, so the map lifecycle
            // reaches the started state without a separate call.
            OnStart();
        } 

        public override void OnResume()
        {
            if (_map == null)
            {
                // Asks for the map only while none has been delivered yet; OnMapReady fills _map.
                GetMapAsync(this);
            }
            base.OnResume();
        }

        public void OnMapReady(MapboxMap map)
        {
            _map = map;
            _map.InfoWindowAdapter = this;
            // Applies a MyLocationEnabled value that was stored before the map existed.
            _map.MyLocationEnabled = _myLocationEnabled;
            _map.MyLocationChange += OnMyLocationChanged;
            _map.InfoWindowClick += OnInfoWindowClicked;
            _map.MarkerClick += OnMarkerClicked;
            _map.MapClick += OnMapClick;
            _map.MapLongClick += OnLongClick;
            AddOnMapChangedListener(this);

            // Flushes markers queued by OnAnnotationsAdded, keeping the order in which they were
            // queued.
            if (_markers.Count > 0)
            {
                foreach (var marker in _markers)
                {
                    marker.Key.UIElement = _map.AddMarker(marker.Value);
                    marker.Value.Dispose();
                }

                _markers.Clear();
            }

            // Runs the last camera update stored by SetCenter or SetRegion, animated or not as
            // requested, then disposes and clears it so it runs only once.
            if (_initCameraUpdate != null)
            {
                if (_initAnimate)
                {
                    _map.AnimateCamera(_initCameraUpdate);
                }
                else
                {
                    _map.MoveCamera(_initCameraUpdate);
                }

                _initCameraUpdate.Dispose();
                _initCameraUpdate = null;
                _initAnimate = false;
            }

            if (_selectAnnotation != null)
            {
                SelectAnnotation(_selectAnnotation);
                _selectAnnotation = null;
            }

            // Raises MyLocationChange at once when a location fix is already known, without
            // waiting for the next location change.
            if (_map.MyLocationEnabled && _map.MyLocation != null)
            {
                OnMyLocationChanged(this, new MapboxMap.MyLocationChangeEventArgs(_map.MyLocation));
            }
        }

        /// <summary>
        /// Raises AnnotationCalloutTapped only when the tapped marker belongs to an annotation that
        /// has a callout.
        /// </summary>
        private void OnInfoWindowClicked(object sender, MapboxMap.InfoWindowClickEventArgs e)
        {
            var marker = e.P0;
            var handler = this.AnnotationCalloutTapped;
            if (marker != null && handler != null)
            {
                MapAnnotation ann = FindAnnotation(marker);
                if (ann != null && ann.HasCallout)
                {
                    handler(this, new MapAnnotationEventArgs(ann, false, false));
                }
            }
        }

        /// <summary>
        /// Passed to MapInfoWindow as its callback, so taps inside the custom callout view raise
        /// AnnotationCalloutTapped with the view's own arguments.
        /// </summary>
        void OnAnnotationCallout(MapAnnotationEventArgs args)
        {
            var handler = this.AnnotationCalloutTapped;
            if (handler != null)
            {
                handler(this, args);
            }
        }

        /// <summary>
        /// Linear search by marker id through the shared collection; returns null when no
        /// annotation's UIElement is a Marker with that id.
        /// </summary>
        MapAnnotation FindAnnotation(Marker marker)
        {
            long id = marker.Id;
            foreach (MapAnnotation ann in _annotations)
            {
                var m = ann.UIElement as Marker;
                if (m != null && m.Id == id)
                {
                    return ann;
                }
            }
            return null;
        }

        private void OnMyLocationChanged(object sender, MapboxMap.MyLocationChangeEventArgs e)
        {
            var handler = this.MyLocationChange;
            if (handler != null)
            {
                handler(this, new LocationChangerArgs() { Location = e.P0 });
            }
        }

        private void OnMarkerClicked(object sender, MapboxMap.MarkerClickEventArgs e)
        {
            var handler = this.AnnotationSelected;
            if (handler != null)
            {
                // The annotation passed on is null when the clicked marker belongs to no
                // annotation in the collection.
                handler(this, new MapAnnotationEventArgs(FindAnnotation(e.P0), false, false));
            }
        }

        private void OnMapClick(object sender, MapboxMap.MapClickEventArgs e)
        {
            var handler = this.MapClicked;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void OnLongClick(object sender, MapboxMap.MapLongClickEventArgs args)
        {
            var handler = MapLongPress;
            if (handler != null)
            {
                // Passes only the latitude and longitude of the pressed point.
                LongPressEventArgs e = new LongPressEventArgs() { Latitude = args.P0.Latitude, Longitude = args.P0.Longitude };
                handler(this, e);
            }
        }

        public void OnMapChanged(int state)    // MapView.OnMapChangedListener
        {
            if ((state == 3 || state == 4) && _regionChangeRunnable != null)
            {
                this.RemoveCallbacks(_regionChangeRunnable);
                // Every region-change signal removes the pending callback and posts it again 200
                // ms later, so a burst of signals produces a single MapRegionChanged once they
                // stop for 200 ms. Only states 3 and 4 restart this timer; every other state is ignored.
                this.PostDelayed(_regionChangeRunnable, 200);
            }
        }

        /// <summary>
        /// Runs through ActionRunnable once the 200 ms delay set in OnMapChanged has passed with no
        /// newer state 3 or 4 signal.
        /// </summary>
        void OnMapRegionChanged()
        {
            var handler = this.MapRegionChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        public bool SatMode
        {
            // True only when the map is ready and its current style URL is exactly the satellite
            // style.
            get { return _map != null && _map.StyleUrl == "mapbox://styles/mapbox/satellite-v9"; }
            set
            {
                // With only the two built-in styles known, the setter switches directly between
                // satellite and streets; once OnList has added a third style, or while the map is
                // missing, it raises MapStyleWillChange with the style table instead of choosing a
                // style.
                if (_map != null && _styles.Count < 3) {
                    _map.StyleUrl = value ? "mapbox://styles/mapbox/satellite-v9" : "mapbox://styles/mapbox/streets-v9";
                } else {
                    EventHandler<StyleEventArgs> handler = MapStyleWillChange;
                    if (handler != null) {
                        handler(this, new StyleEventArgs() { Styles = _styles });
                    }
                }
            }
        }

        public void SetStyle(string style)
        {
            SetStyleUrl(style);
        }

        public int ZoomLevel
        {
            get
            {
                if (_map != null)
                {
                    // The camera zoom is truncated, so a zoom of 12.7 reads as 12; the cached
                    // value is returned only before the map exists.
                    return (int)this._map.CameraPosition.Zoom;
                }
                return _zoomLevel;
            }
            set
            {
                // Setting the same value again does nothing; before the map is ready only the
                // cached value changes, because SetZoomLevel returns false without moving the
                // camera.
                if (_zoomLevel != value)
                {
                    _zoomLevel = value;
                    SetZoomLevel(_zoomLevel);
                }
            }
        }

        public bool ScrollEnabled { get; set; }
        public bool ZoomEnabled { get; set; }

        public bool MyLocationEnabled
        {
            get { return _myLocationEnabled; }
            set
            {
                // Once the map exists the value goes straight to the map; before that it is stored
                // and applied in OnMapReady.
                if (_map != null)
                {
                    _map.MyLocationEnabled = value;
                }
                else
                {
                    _myLocationEnabled = value;
                }
            }
        }

        public override ViewStates Visibility
        {
            get { return base.Visibility; }
            set { base.Visibility = value; }
        }

        public Android.Views.View Map
        {
            get { return this; }
        }

        public event EventHandler MapRegionChanged;
        public event EventHandler MapClicked;
        public event EventHandler<LocationChangerArgs> MyLocationChange;
        public event EventHandler<MapAnnotationEventArgs> AnnotationSelected;
        public event EventHandler<MapAnnotationEventArgs> AnnotationCalloutTapped;
        public event EventHandler<MapDirectionsFoundArgs> DirectionsFound;
        public event EventHandler<LongPressEventArgs> MapLongPress;

        public void SetCenter(double latitude, double longitude, int zoom, bool animate)
        {
            using (var position = new LatLng(latitude, longitude))
            {
                // A negative zoom keeps the current zoom and only moves the target; for example,
                // zoom -1 builds NewLatLng while zoom 14 builds NewLatLngZoom at 14.
                ICameraUpdate update = (zoom >= 0) ? CameraUpdateFactory.NewLatLngZoom(position, zoom) : CameraUpdateFactory.NewLatLng(position);
                if (_map == null)
                {
                    // Replaces any earlier pending update, which OnMapReady will apply.
                    _initCameraUpdate = update;
                    _initAnimate = animate;
                }
                else if (animate)
                {
                    _map.AnimateCamera(update);
                }
                else
                {
                    _map.MoveCamera(update);
                }
            }
        }

        /// <summary>
        /// Returns false with NaN coordinates while the map is not ready.
        /// </summary>
        public bool GetCenter(out double latitude, out double longitude)
        {
            if (_map != null)
            {
                var p = this._map.CameraPosition.Target;
                latitude = p.Latitude;
                longitude = p.Longitude;
                return true;
            }
            latitude = longitude = double.NaN;
            return false;
        }

        public bool GetRegion(out double minLat, out double minLon, out double maxLat, out double maxLon)
        {
            if (_map != null)
            {
                var point = this._map.CameraPosition.Target;
                var zoom = this._map.CameraPosition.Zoom;
                var bounds = _map.Projection.VisibleRegion;
                // Latitude bounds come from the near-left and far-left corners and longitude
                // bounds from the near-left and near-right corners of the visible region.
                minLat = bounds.NearLeft.Latitude;
                maxLat = bounds.FarLeft.Latitude;
                minLon = bounds.NearLeft.Longitude;
                maxLon = bounds.NearRight.Longitude;
                return true;
            }
            minLat = minLon = maxLat = maxLon = double.NaN;
            return false;
        }

        public bool SetRegion(double minLat, double minLon, double maxLat, double maxLon, bool animate)
        {
            using (LatLng min = new LatLng(minLat, minLon))
            using (LatLng max = new LatLng(maxLat, maxLon))
            using (LatLngBounds bounds = new LatLngBounds.Builder().Include(min).Include(max).Build())
            {
                // Fits both corners on screen with 20 pixels of padding; since the builder
                // includes both points, the bounds are built from those two corners as passed.
                ICameraUpdate update = CameraUpdateFactory.NewLatLngBounds(bounds, 20);
                if (_map != null)
                {
                    if (animate)
                    {
                        _map.AnimateCamera(update);
                    }
                    else
                    {
                        _map.MoveCamera(update);
                    }
                    update.Dispose();
                }
                else
                {
                    // Disposes a pending update before replacing it, so only the newest region
                    // request is kept.
                    if (_initCameraUpdate != null)
                    {
                        _initCameraUpdate.Dispose();
                        _initCameraUpdate = null;
                    }
                    _initCameraUpdate = update;
                    _initAnimate = animate;
                }
                return true;
            }
        }

        public bool ScreenToGeoPoint(float x, float y, out double lat, out double lon)
        {
            if (this._map == null)
            {
                // Returns false with zero coordinates, not NaN, when the map is not ready.
                lat = lon = 0;
                return false;
            }
            using (PointF point = new PointF(x, y))
            using (LatLng loc = this._map.Projection.FromScreenLocation(point))
            {
                lat = loc.Latitude;
                lon = loc.Longitude;
                return true;
            }
        }

        public void ShowDirections(bool showRegion, double[] coordinates)
        {
        }

        /// <summary>
        /// Turns each annotation into marker options; the options are queued when the map is
        /// missing, otherwise added now and the resulting Marker stored in the annotation's
        /// UIElement.
        /// </summary>
        public void OnAnnotationsAdded(IEnumerable<MapAnnotation> annotations)
        {
            foreach (MapAnnotation ann in annotations)
            {
                var m = new MarkerViewOptions();
                m.InvokeTitle(ann.Title);
                m.InvokeSnippet(ann.Subtitle);
                m.InvokePosition(new LatLng(ann.Latitude, ann.Longitude));
                var cluster = ann as MapAnnotationCluster;
                m.InvokeIcon(GetAnnotationIcon(ann));
                // Cluster icons are anchored at their center, while other icons are anchored at
                // bottom center so the pin tip sits on the coordinate.
                m.Anchor(0.5f, cluster != null ? 0.5f : 1f);
                if (_map == null)
                {
                    _markers.Add(new KeyValuePair<MapAnnotation, MarkerViewOptions>(ann, m));
                }
                else
                {
                    ann.UIElement = _map.AddMarker(m);
                    m.Dispose();
                }
            }
        }

        /// <summary>
        /// Builds each icon once per image and label pair; for example, image "a.png" with label
        /// "3" uses key "a.png#3", and with no label just "a.png".
        /// </summary>
        Icon GetAnnotationIcon(MapAnnotation ann)
        {
            string image = ann.MarkerImage ?? string.Empty;
            string label = ann.MarkerLabel;
            string key = string.IsNullOrEmpty(label) ? image : (image + "#" + label);
            Icon icon;
            if (!_markerImages.TryGetValue(key, out icon))
            {
                var size = Platform.Scale(32);
                Bitmap bitmap = null;
                if (!string.IsNullOrEmpty(image))
                {
                    bitmap = BaseForm.ImageProvider.GetTaggedImage(image, label, size);
                }
                // Falls back to the red pin bitmap, tagged with the same label, when no image is
                // named or the named image gives no bitmap.
                if (bitmap == null)
                {
                    bitmap = BaseForm.ImageProvider.GetTaggedImage("Controls.pinRed.png", label, size);
                }
                icon = IconFactory.GetInstance(Context).FromBitmap(bitmap);
                _markerImages[key] = icon;
            }
            return icon;
        }

        /// <summary>
        /// A null annotation means remove all, so every marker in the shared collection is cleared
        /// and the map itself is cleared too.
        /// </summary>
        public void OnAnnotationRemoved(MapAnnotation ann)
        {
            if (ann == null)
            {
                foreach (MapAnnotation a in _annotations)
                {
                    ClearAnnotation(a);
                }

                if (this._map != null)
                {
                    this._map.Clear();
                }
            }
            else
            {
                ClearAnnotation(ann);
            }
        }

        private void ClearAnnotation(MapAnnotation ann)
        {
            // Also drops the annotation from the pending queue so OnMapReady will not add a marker
            // for an annotation that has already been removed.
            _markers.RemoveAll(kv => kv.Key == ann);
            var m = ann.UIElement as Marker;
            if (m != null)
            {
                if (m.IsInfoWindowShown)
                {
                    m.HideInfoWindow();
                }
                m.Remove();
                m.Dispose();
                ann.UIElement = null;
            }
        }

        /// <summary>
        /// Reuses the old annotation's marker and moves it to the new annotation; the icon is
        /// rebuilt only when the label or image differ, and when the old annotation had no marker
        /// the new one's UIElement becomes null.
        /// </summary>
        public void OnAnnotationUpdated(MapAnnotation oldAnn, MapAnnotation ann)
        {
            bool isIconChanged = ann.MarkerLabel != oldAnn.MarkerLabel || ann.MarkerImage != oldAnn.MarkerImage;

            var m = oldAnn.UIElement as Marker;
            if (m != null)
            {
                m.Title = ann.Title;
                m.Snippet = ann.Subtitle;
                if (isIconChanged)
                {
                    m.Icon = GetAnnotationIcon(ann);
                }
                m.Position = new LatLng(ann.Latitude, ann.Longitude);
            }
            ann.UIElement = m;
        }

        public bool SetZoomLevel(int zoom)
        {
            if (this._map != null)
            {
                this._map.AnimateCamera(CameraUpdateFactory.ZoomTo(zoom));
            }
            return this._map != null;
        }

        /// <summary>
        /// A null annotation deselects every marker whose info window is open; with no map, a
        /// non-null selection is kept in _selectAnnotation for OnMapReady.
        /// </summary>
        public void SelectAnnotation(MapAnnotation annotation)
        {
            if (annotation == null)
            {
                // deselect
                if (this._map != null)
                {
                    foreach (var a in _annotations)
                    {
                        var m = a.UIElement as Marker;
                        if (m != null)
                        {
                            if (m.IsInfoWindowShown)
                            {
                                _map.DeselectMarker(m);
                            }
                        }
                    }
                }
            }
            else if (this._map != null)
            {
                var m = annotation.UIElement as Marker;
                if (m != null)
                {
                    double l, t, r, b;
                    // The outputs land as t = min latitude, l = min longitude, b = max latitude, r
                    // = max longitude, matching the comparisons below.
                    GetRegion(out t, out l, out b, out r);
                    var pos = m.Position;
                    // With a visible region of latitude 10 to 20 and longitude 30 to 40, a marker
                    // at latitude 25 is outside, so the camera animates to the marker at the
                    // current zoom before it is selected.
                    if (pos.Latitude < t || pos.Latitude > b || pos.Longitude > r || pos.Longitude < l)
                    {
                        SetCenter(m.Position.Latitude, m.Position.Longitude, (int)_map.CameraPosition.Zoom, true);
                    }
                    if (!m.IsInfoWindowShown)
                    {
                        _map.SelectMarker(m);
                    }
                }
            }
            else
            {
                _selectAnnotation = annotation;
            }
        }

        public void DeselectAnnotation(MapAnnotation annotation)
        {
            var m = annotation.UIElement as Marker;
            if (_map != null && m != null && m.IsInfoWindowShown)
            {
                _map.DeselectMarker(m);
            }

            // Also cancels a pending selection, so OnMapReady does not select an annotation that
            // was deselected before the map was ready.
            if (annotation == _selectAnnotation)
            {
                _selectAnnotation = null;
            }
        }


        /// <summary>
        /// Does nothing unless the map is ready, location display is on and a location fix exists;
        /// otherwise it animates to the fix at the current zoom.
        /// </summary>
        public void MoveToCurrentLocation()
        {
            if (_map != null && _map.MyLocationEnabled && _map.MyLocation != null)
            {
                var loc = _map.MyLocation;
                SetCenter(loc.Latitude, loc.Longitude, (int)_map.CameraPosition.Zoom, true);
            }
        }

        #region IInfoWindowAdapter

        /// <summary>
        /// A single MapInfoWindow view is created on first use and reused for every marker, with
        /// only its icon and annotation replaced on each call.
        /// </summary>
        public Android.Views.View GetInfoWindow(Marker marker)
        {
            Bitmap image = null;
            MapAnnotation ann = FindAnnotation(marker);
            MapAnnotationCluster cluster = ann as MapAnnotationCluster;
            if (ann != null && ann.HasCallout)
            {
                // Clusters always show the arrow image; other annotations use their CalloutCommand
                // as the image name, or the info image when that is empty.
                string calloutImage = cluster != null ? "Controls.arrow_right.png" : ann.CalloutCommand;
                string imageName = string.IsNullOrEmpty(calloutImage) ? "Cmd.Info.png" : calloutImage;
                image = BaseForm.ImageProvider.GetImage(imageName, Color.Blue.ToArgb());
            }
            if (_infoWindowView == null)
            {
                _infoWindowView = new MapInfoWindow(Context, OnAnnotationCallout);
            }
            _infoWindowView.Icon = image;
            _infoWindowView.Annotation = ann;
            return _infoWindowView;
        }

        #endregion

        #region Directions
        /// <summary>
        /// Tracks polylines added to the map so RemovePolyline and Dispose can remove and dispose
        /// them.
        /// </summary>
        private List<Polyline> _polylines;

        public object AppendPolyline(double[] coordinates, int color)
        {
            if (_polylines == null)
            {
                _polylines = new List<Polyline>();
            }

            using (PolylineOptions poly = new PolylineOptions())
            {
                // Coordinates are flat latitude, longitude pairs; an empty or odd-length array
                // adds nothing and returns null.
                if (coordinates.Length > 0 && coordinates.Length % 2 == 0)
                {
                    List<LatLng> points = new List<LatLng>();
                    // The loop advances i twice per pass, so [1, 2, 3, 4] becomes the points (1,
                    // 2) and (3, 4).
                    for (int i = 0; i < coordinates.Length; i++)
                    {
                        points.Add(new LatLng(coordinates[i++], coordinates[i]));
                    }
                    poly.Add(points.ToArray());
                    // Forces the alpha byte to full opacity, so 0x00FF0000 becomes 0xFFFF0000, an
                    // opaque red.
                    var arColor = new Android.Graphics.Color(color | unchecked((int)0xff000000));
                    poly.InvokeColor(arColor);
                    poly.InvokeWidth(5);

                    // Before the map is ready the options are discarded and null is returned, so
                    // nothing is drawn later.
                    if (_map != null)
                    {
                        var r2 = _map.AddPolyline(poly);
                        _polylines.Add(r2);
                        return r2;
                    }
                }
            }
            return null;
        }

        public void RemovePolyline(object polyline)
        {
            if (polyline == null)
            {
                if (_polylines == null)
                {
                    return;
                }
                foreach (var r in _polylines)
                {
                    r.Remove();
                    r.Dispose();
                }
                _polylines.Clear();
            }
            else
            {
                // Only a Polyline returned by AppendPolyline is removed; any other object is
                // ignored.
                var r2 = polyline as Polyline;
                if (r2 != null)
                {
                    r2.Remove();
                    _polylines.Remove(r2);
                    r2.Dispose();
                }
            }
        }

        #endregion Directions

        #region OfflineManager.OfflineRegionCallback

        public void OnError(string p0)
        {
        }

        /// <summary>
        /// Rebuilds the style table from the two built-ins plus one style per offline region whose
        /// metadata is UTF-8 JSON with a style_url; a URL already present is skipped, so duplicates
        /// keep their first label.
        /// </summary>
        public void OnList(OfflineRegion[] regions)
        {
            InitStyles();
	        foreach (OfflineRegion region in regions)
	        {
                // add new styles
		        byte[] metadata =  region.GetMetadata();
		        if (metadata != null) {
			        string json = Encoding.UTF8.GetString(metadata);
                    if (json != null)
                    {
                        var obj = new JSONObject(json);
                        string style_url = (string)obj.Get("style_url");
                        string label = (string)obj.Get("label") ?? "Error getting label";
                        if (style_url != null && !_styles.ContainsKey(style_url)) {
                                _styles.Add(style_url, label);
                        }
                    }
		        }
	        }
        }

        #endregion

    }

    /// <summary>
    /// Wraps a managed Action as a Java Runnable, so OnMapRegionChanged can be posted with
    /// PostDelayed and removed with RemoveCallbacks.
    /// </summary>
    public class ActionRunnable : Java.Lang.Object, Java.Lang.IRunnable
    {
        Action _command;

        public ActionRunnable(Action command)
        {
            _command = command;
        }

        /// <summary>
        /// Used by the Xamarin runtime when it wraps an existing Java object; _command stays null,
        /// so Run does nothing.
        /// </summary>
        protected ActionRunnable(IntPtr javaReference, JniHandleOwnership transfer)
            : base(javaReference, transfer)
        {
        }

        protected override void Dispose(bool disposing)
        {
            // Clears the delegate so a Run that still arrives after disposal does nothing.
            _command = null;
            base.Dispose(disposing);
        }

        #region IRunnable

        public void Run()
        {
            if (_command != null)
            {
                _command();
            }
        }

        #endregion
    }
}
