/*
 * Wraps a Google Maps MapView so that it can serve as the app's map provider: it draws annotations
 * as markers, draws polylines and a driving route, and turns map events into the provider's own
 * events. The GoogleMap object arrives later through OnMapReady, so camera moves, markers, the
 * route polyline and the selection requested before then are held in fields and replayed there.
 * Directions are fetched on a background thread, in chunked web requests; the results are merged
 * in DirectionsResult and posted back to the UI thread as a polyline and a DirectionsFound event.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Android.Content;
using Android.Graphics;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Graphics.Drawables;
using Android.OS;
using Java.Lang;
using Java.Net;
using Org.Json;
using Color = Android.Graphics.Color;
using String = System.String;
using StringBuilder = System.Text.StringBuilder;
using System.Globalization;
using System.Collections;
using System.IO;
using Android.Views;

namespace Renvaren.UI.MonoDroid
{
	public class DefaultMapProvider : MapView, IMapProvider, GoogleMap.IInfoWindowAdapter, IOnMapReadyCallback
	{
		const int MaxClusterViewItems = 3;
		/// <summary>
		/// Annotation collection shared with the caller; it is searched to map Marker objects back
		/// to annotations and to clear every marker.
		/// </summary>
		MapAnnotationCollection _annotations;
		bool _myLocationEnabled;
		MapAnnotation _selectAnnotation;
		List<Polyline> _polylines;

		GoogleMap _map;
		LatLngBounds _initialRegion;
		LatLng _initialCenter;
		/// <summary>
		/// Zoom applied in OnMapReady when no region was queued before the map was ready.
		/// </summary>
		int _initialZoomLevel = 3;
		bool _initAnimate;
		PolylineOptions _directionPolylineOpts;
		Polyline _directionsPolyline;
		/// <summary>
		/// Cache of marker icons keyed by image name plus label, so that annotations that look the
		/// same share one BitmapDescriptor.
		/// </summary>
		Dictionary<string, BitmapDescriptor> _markerImages;
		MapInfoWindow _infoWindowView;
		Thread _directionsThread;
		/// <summary>
		/// Markers created before the map is ready, with their annotations; OnMapReady adds them
		/// and empties the list.
		/// </summary>
		List<KeyValuePair<MapAnnotation, MarkerOptions>> _markers;
		/// <summary>
		/// Camera move requested through SetCenter before the map is ready; OnMapReady applies it
		/// after the initial region or zoom, so it wins.
		/// </summary>
		CameraUpdate _initCameraUpdate;

		public DefaultMapProvider(Context context, MapAnnotationCollection annotations)
			: base(context)
		{
			// The map is delivered later through OnMapReady; until then _map is null and the
			// methods below buffer their work.
			this.GetMapAsync(this);
			this._annotations = annotations;
			_markerImages = new Dictionary<string, BitmapDescriptor>();
            _markers = new List<KeyValuePair<MapAnnotation, MarkerOptions>>();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Interrupting makes a running directions fetch stop after its current response
				// instead of posting its result.
				if (_directionsThread != null)
					_directionsThread.Interrupt();
				if (_directionPolylineOpts != null)
				{
					_directionPolylineOpts.Dispose();
					_directionPolylineOpts = null;
				}
				if (_markerImages != null)
				{
					foreach (var image in _markerImages.Values)
						image.Dispose();
					_markerImages = null;
				}
				if (_infoWindowView != null)
				{
					_infoWindowView.Dispose();
					_infoWindowView = null;
				}
				if (_polylines != null)
				{
					RemovePolyline(null);
					_polylines = null;
				}

				if (_map != null)
				{
					if (_directionsPolyline != null)
						_directionsPolyline.Remove();

					// Handlers are detached before the map is disposed, so that no callback
					// reaches this object after teardown.
					_map.InfoWindowClick -= this.OnAnnotationCallout;
					_map.MarkerClick -= this.OnMarkerClick;
					_map.MapClick -= this.OnMapClick;
                    _map.CameraChange -= OnRegionChanged;
					_map.MyLocationChange -= OnMyLocationChanged;
                    _map.MapLongClick -= OnLongClick;

					_map.Dispose();
					_map = null;
				}

				if (_directionsPolyline != null)
				{
					_directionsPolyline.Dispose();
					_directionsPolyline = null;
				}
			}

			base.Dispose(disposing);
		}
		#region IMapProvider Members

		public void OnStart()
		{
		}

		public void OnStop()
		{
		}

		public bool SatMode
		{
			get { return _map != null && _map.MapType == GoogleMap.MapTypeSatellite; }
            // Setting this before the map is ready is ignored, not stored.
            set { if (_map != null) _map.MapType = value ? GoogleMap.MapTypeSatellite : GoogleMap.MapTypeNormal;}
		}

		public int ZoomLevel
		{
			// Returns -1 until the map is ready; fractional zoom is truncated, so 12.7 reads as
			// 12.
			get { return _map != null ? (int)_map.CameraPosition.Zoom : -1; }
            set { SetZoomLevel(value); }
		}

		public bool ScrollEnabled { get; set; }

		public bool ZoomEnabled { get; set; }

		public bool MyLocationEnabled
		{
			get { return _myLocationEnabled; }
			set
			{
				if (_myLocationEnabled != value)
				{
					// The value is kept even without a map so that OnMapReady can apply it.
					_myLocationEnabled = value;
					if (_map != null)
						_map.MyLocationEnabled = _myLocationEnabled;
				}
			}
		}

		global::Android.Views.View IMapProvider.Map { get { return this; } }

		public event EventHandler MapRegionChanged;
		public event EventHandler MapClicked;
		public event EventHandler<LocationChangerArgs> MyLocationChange;
        public event EventHandler<MapAnnotationEventArgs> AnnotationSelected;
        public event EventHandler<MapAnnotationEventArgs> AnnotationCalloutTapped;
        public event EventHandler<MapDirectionsFoundArgs> DirectionsFound;
        public event EventHandler<LongPressEventArgs> MapLongPress;

        public void SetCenter(double latitude, double longitude, int zoom, bool animate)
        {
            var latlng = new LatLng(latitude, longitude);
            SetCenter(latlng, zoom, animate);
        }
        
        public bool GetCenter(out double latitude, out double longitude)
        {
            if (_map != null)
            {
                var latLng = _map.CameraPosition.Target;
                latitude = latLng.Latitude;
                longitude = latLng.Longitude;
                return true;
            }
            // NaN outputs and a false result signal that the map is not ready yet.
            latitude = longitude = double.NaN;
            return false;
        }

        public bool GetRegion(out double minLat, out double minLon, out double maxLat, out double maxLon)
		{
			if (_map != null)
			{
				// Reads the bounds of the visible area from the current projection: southwest
				// gives the minimums and northeast the maximums.
				var latlngBounds = _map.Projection.VisibleRegion.LatLngBounds;

				LatLng sw = latlngBounds.Southwest;
				LatLng ne = latlngBounds.Northeast;
				minLat = sw.Latitude;
				maxLat = ne.Latitude;
				minLon = sw.Longitude;
				maxLon = ne.Longitude;
				return true;
			}
			minLat = minLon = maxLat = maxLon = double.NaN;
			return false;
		}

		public bool SetRegion(double minLat, double minLon, double maxLat, double maxLon, bool animate)
		{
			var sw = new LatLng(minLat, minLon);
			var ne = new LatLng(maxLat, maxLon);
			var latlngBounds = new LatLngBounds(sw, ne);

			if (_map != null)
				SetRegion(latlngBounds, animate);
			else
			{
				// Before the map is ready only the latest request is kept: an older queued region,
				// center or camera update is discarded, and OnMapReady applies this bounds.
				if (_initialRegion != null)
					_initialRegion.Dispose();
				if (_initialCenter != null)
				{
					_initialCenter.Dispose();
					_initialCenter = null;
				}
				if (_initCameraUpdate != null)
				{
					_initCameraUpdate.Dispose();
					_initCameraUpdate = null;
				}
				_initialRegion = latlngBounds;
				_initAnimate = animate;
			}
			return true;
		}

		public bool ScreenToGeoPoint(float x, float y, out double lat, out double lon)
		{
			if (_map == null)
			{
				lat = lon = 0;
				return false;
			}

			// Screen coordinates are truncated to whole pixels before projection.
			using (var point = new global::Android.Graphics.Point((int)x, (int)y))
			using (var loc = _map.Projection.FromScreenLocation(point))
			{
				lat = loc.Latitude;
				lon = loc.Longitude;
				return true;
			}
		}

		public void ShowDirections(bool showRegion, double[] coordinates)
		{
			// Any earlier route, drawn or pending, is removed first, so a null or invalid array
			// simply clears the directions.
			if (_directionsPolyline != null)
			{
				_directionsPolyline.Remove();
				_directionsPolyline.Dispose();
				_directionsPolyline = null;
			}
			if (_directionPolylineOpts != null)
			{
				_directionPolylineOpts.Dispose();
				_directionPolylineOpts = null;
			}

			if (coordinates == null)
				return;

			int len = coordinates.Length;
			// The coordinates are latitude and longitude pairs, and at least two points are needed
			// for an origin and a destination.
			if (len < 4 || len % 2 == 1)
				return; //bad coordinates

			List<string> requests = new List<string>();
			int i = 0;
			// Splits the route into requests of at most 20 doubles (10 points); each step advances
			// by two doubles fewer, so the last point of one request is the origin of the next.
			// For 30 doubles: the first request covers 0..19, i becomes 18, and the second covers
			// 18..29. Because len and i stay even, every chunk has at least 4 doubles.
			while (i < len - 2)
			{
				int cntWp = System.Math.Min(len - i, 20);
				requests.Add(GenDirectionsReqUrl(coordinates, i, cntWp));
				i += cntWp - 2;
			}

			Thread thread = null;
			thread = new Thread(() =>
			{
				try
				{
					DirectionsResult result = new DirectionsResult();
					foreach (string reqUrl in requests)
					{
						using (var url = new URL(reqUrl))
						using (var stream = url.OpenStream())
						using (var reader = new StreamReader(stream))
						{
							string json = reader.ReadToEnd();
							// A zero Handle means this view was disposed; the thread also stops
							// when a newer request interrupted it. A response with an error
							// message aborts the whole route.
							if (Handle == IntPtr.Zero || thread.IsInterrupted)
								return;
							if (result.AddResponse(json) != null)
								return;
						}
					}

					// Post runs the drawing on the UI thread, which owns the map.
					Post(() => OnDirectionsResolved(showRegion, result));
				}
				catch
				{
					return;
				}
				finally
				{
					// The field is cleared only if it still refers to this thread, so a newer
					// request's thread is not forgotten.
					if (_directionsThread == thread)
						_directionsThread = null;
					thread.Dispose();
				}
			});
			// The new thread is recorded before the previous one is interrupted, so the old
			// thread's finally block leaves the field alone.
			var prev = _directionsThread;
			_directionsThread = thread;
			if (prev != null)
				prev.Interrupt();
			thread.Start();
		}

        public void OnAnnotationsAdded(IEnumerable<MapAnnotation> annotations)
        {
            foreach (var a in annotations)
            {
                var markerOptions = new MarkerOptions();
                markerOptions.SetPosition(new LatLng(a.Latitude, a.Longitude));
                markerOptions.SetTitle(a.Title);
                markerOptions.SetSnippet(a.Subtitle);

                var cluster = a as MapAnnotationCluster;
                markerOptions.SetIcon(GetAnnotationIcon(a));
                // Clusters are anchored at their center, and other markers at the bottom middle so
                // that the pin tip sits on the coordinate.
                markerOptions.Anchor(0.5f, cluster != null ? 0.5f : 1f);
                markerOptions.Visible(true);

                // Without a map the options are queued, and OnMapReady creates the marker and sets
                // UIElement.
                if (_map == null)
                    _markers.Add(new KeyValuePair<MapAnnotation, MarkerOptions>(a, markerOptions));
                else
                    a.UIElement = _map.AddMarker(markerOptions);
            }
        }

		public void OnAnnotationRemoved(MapAnnotation ann)
		{
			// A null annotation means everything was removed: the queued markers are dropped as
			// well.
			if (ann == null) //all annotations were removed
			{
				_markers.Clear();
                // While a route is shown, markers are removed one by one so that the route
                // polyline stays; otherwise the whole map is cleared, which removes everything
                // drawn on it.
                if (_directionsPolyline != null)
                {
                    foreach (var pt in _annotations)
                    {
                        var marker = pt.UIElement as Marker;
                        if (marker != null)
                        {
                            marker.Remove();
                            marker.Dispose();
                            pt.UIElement = null;
                        }
                    }
                }
                else
                {
                    if (_map != null) _map.Clear();
				    GC.Collect(); //remove old overlay items
                }
				return;
			}

			// Drops a still-pending marker for this annotation, then removes its drawn marker, if
			// any.
			_markers.RemoveAll(p => p.Key == ann);
			Marker pushpin = ann.UIElement as Marker;
			if (pushpin != null)
			{
				pushpin.Remove();
				pushpin.Dispose();
				ann.UIElement = null;
			}
		}

		public void OnAnnotationUpdated(MapAnnotation oldAnn, MapAnnotation ann)
		{
            // The icon is rebuilt only when the label or image changes; the title, snippet and
            // position are always copied.
            bool changeIcon = ann.MarkerLabel != oldAnn.MarkerLabel || ann.MarkerImage != oldAnn.MarkerImage;
			Marker pushpin = oldAnn.UIElement as Marker;
			if (pushpin != null)
			{
				pushpin.Title = ann.Title;
                pushpin.Snippet = ann.Subtitle; 
                if (changeIcon)
                    pushpin.SetIcon(GetAnnotationIcon(ann));
                pushpin.Position = new LatLng(ann.Latitude, ann.Longitude);
            }
            // The existing marker moves to the new annotation; if the old one had none, the new
            // one gets null.
            ann.UIElement = pushpin;
		}

		public bool SetZoomLevel(int zoom)
		{
            // Returns false and does nothing before the map is ready.
            if (_map != null) _map.AnimateCamera(CameraUpdateFactory.ZoomTo(zoom));
            return _map != null;
		}

        public void SelectAnnotation(MapAnnotation annotation)
        {
            // A null annotation hides every open info window.
            if (annotation == null)
            {
                foreach (var pt in _annotations)
                {
                    var marker = pt.UIElement as Marker;
                    if (marker != null && marker.IsInfoWindowShown)
                        marker.HideInfoWindow();
                }
                return;
            }

            if (_map != null)
            {
                var marker = annotation.UIElement as Marker;
                if (marker != null)
                    marker.ShowInfoWindow();
            }
            else
                _selectAnnotation = annotation;
        }

        public void DeselectAnnotation(MapAnnotation annotation)
        {
            var marker = annotation.UIElement as Marker;
            // The Handle check skips markers whose native object has already been released.
            if (marker != null && marker.Handle != IntPtr.Zero && marker.IsInfoWindowShown)
                marker.HideInfoWindow();
            if (annotation == _selectAnnotation)
                _selectAnnotation = null;
        }

        public void MoveToCurrentLocation()
		{
		}
		#endregion

		#region GoogleMap event handlers

		public void OnMapReady(GoogleMap googleMap)
		{
			_map = googleMap;
			// Applies the MyLocationEnabled value that was stored before the map existed.
			_map.MyLocationEnabled = MyLocationEnabled;

			_map.InfoWindowClick += this.OnAnnotationCallout;
			_map.MarkerClick += this.OnMarkerClick;
			_map.MapClick += OnMapClick;
            _map.CameraChange += OnRegionChanged;
            _map.MyLocationChange += OnMyLocationChanged;
            _map.MapLongClick += OnLongClick;
			// This object supplies the info window contents through GetInfoContents.
			_map.SetInfoWindowAdapter(this);

			// A queued region takes priority over a queued center, and the initial zoom is the
			// fallback.
			if (_initialRegion != null)
			{
				SetRegion(_initialRegion, _initAnimate);
				_initialRegion.Dispose();
				_initialRegion = null;
				_initAnimate = false;
			}
			else if (_initialCenter != null)
			{
				SetCenter(_initialCenter, _initialZoomLevel, _initAnimate);
				_initialCenter.Dispose();
				_initialCenter = null;
				_initAnimate = false;
			}
			else
				ZoomLevel = _initialZoomLevel;


			// A route resolved before the map was ready is drawn now.
			if (_directionPolylineOpts != null)
			{
				_directionsPolyline = _map.AddPolyline(_directionPolylineOpts);
				_directionPolylineOpts.Dispose();
				_directionPolylineOpts = null;
			}
			if (_initCameraUpdate != null)
			{
				if (_initAnimate)
					_map.AnimateCamera(_initCameraUpdate);
				else
					_map.MoveCamera(_initCameraUpdate);
				_initCameraUpdate.Dispose();
				_initCameraUpdate = null;
				_initAnimate = false;
			}
            // Markers are added before the pending selection, because SelectAnnotation needs the
            // annotation's Marker in UIElement.
            if (_markers.Count > 0)
            {
                foreach (var pair in _markers)
                    pair.Key.UIElement = _map.AddMarker(pair.Value);
                _markers.Clear();
            }
			if (_selectAnnotation != null)
			{
                SelectAnnotation(_selectAnnotation);
				_selectAnnotation = null;
			}
		}

		public object AppendPolyline(double[] coordinates, int color)
		{
			if (_polylines == null)
				_polylines = new List<Polyline>();
            using (var polylineOpts = new PolylineOptions())
            {
                // Accepts only a non-empty array of latitude and longitude pairs; otherwise it
                // returns null.
                if (coordinates.Length == 0 || coordinates.Length % 2 == 1)
                    return null;
                List<LatLng> points = new List<LatLng>();
                for (int i = 0; i < coordinates.Length; i++)
                    points.Add(new LatLng(coordinates[i++], coordinates[i]));
                polylineOpts.Add(points.ToArray());
                // Forces the alpha byte to 0xff, so an RGB value such as 0x00FF00 becomes the
                // opaque 0xFF00FF00.
                Color c = new Color((color | (0xff << 24)));
                polylineOpts.InvokeColor(c);
                // Without a map nothing is drawn or queued, and null is returned.
                if (_map != null)
                {
                    var polyline = _map.AddPolyline(polylineOpts);
                    _polylines.Add(polyline);
                    return polyline;
                }
                return null;
            }
		}

		public void RemovePolyline(object polyline)
		{
			// A Polyline removes and disposes just that line; null removes every line added
			// through AppendPolyline. Objects of any other type are ignored.
			if (polyline != null)
			{
				var pl = polyline as Polyline;
				if (pl != null)
				{
					pl.Remove();
					_polylines.Remove(pl);
					pl.Dispose();
				}
			}
			else
			{
			    foreach (var pl in _polylines)
				{
					pl.Remove();
					pl.Dispose();
				}
				_polylines.Clear();
			}
		}

        void OnRegionChanged(object sender, GoogleMap.CameraChangeEventArgs e)
        {
            EventHandler eh = MapRegionChanged;
            if (eh != null)
                eh(this, e);
        }

        private void OnLongClick(object sender, GoogleMap.MapLongClickEventArgs args)
        {
            var eh = MapLongPress;
            if (eh != null)
            {
                var longArgs = new LongPressEventArgs
                {
                    Latitude = args.Point.Latitude,
                    Longitude = args.Point.Longitude
                };
                eh(this, longArgs);
            }
        }

        void OnMapClick(object sender, GoogleMap.MapClickEventArgs args)
		{
			EventHandler eh = MapClicked;
			if (eh != null)
				eh(this, EventArgs.Empty);
		}

		void OnMarkerClick(object sender, GoogleMap.MarkerClickEventArgs args)
		{
		    Marker pushpin = args.Marker;
			if (pushpin == null) return;
			EventHandler<MapAnnotationEventArgs> eh = this.AnnotationSelected;
			// A marker click toggles its info window; closing it raises AnnotationSelected with
			// null arguments to signal deselection.
			if (pushpin.IsInfoWindowShown)
			{
				if (eh != null)
					eh(this, null);
				pushpin.HideInfoWindow();
			}
			else
			{
				MapAnnotation selAnn = FindAnnotation(pushpin);
				if (selAnn != null && eh != null)
					eh(this, new MapAnnotationEventArgs(selAnn, false, false));
				pushpin.ShowInfoWindow();
			}
        }

        void OnAnnotationCallout(object sender, GoogleMap.InfoWindowClickEventArgs e)
        {
            Marker pushpin = e.Marker;
            EventHandler<MapAnnotationEventArgs> eh = this.AnnotationCalloutTapped;
            if (pushpin != null && eh != null)
            {
                MapAnnotation ann = FindAnnotation(pushpin);
                // The event is raised only for annotations that have a callout.
                if (ann != null && ann.HasCallout)
                    eh(this, new MapAnnotationEventArgs(ann, true, true));
            }
        }

		void OnMyLocationChanged(object sender, GoogleMap.MyLocationChangeEventArgs e)
		{
			var eh = MyLocationChange;
			if (eh != null)
				eh(this, new LocationChangerArgs
				{
					Location = e.Location,
				});
		}
		#endregion
		#region Utility methods

		void SetRegion(LatLngBounds latlngBounds, bool animate)
		{
			// Fits the bounds into the view's current Width and Height with no padding.
			var update = CameraUpdateFactory.NewLatLngBounds(latlngBounds, Width, Height, 0);
			if(animate)
			    _map.AnimateCamera(update);
			else
			    _map.MoveCamera(update);
		}

		void SetCenter(LatLng latlng, int zoomLevel, bool animate)
		{
			// A negative zoom moves the center and keeps the current zoom.
			var update = zoomLevel >= 0 ? CameraUpdateFactory.NewLatLngZoom(latlng, zoomLevel) : CameraUpdateFactory.NewLatLng(latlng);
			// Before the map is ready the update is stored for OnMapReady instead of applied.
			if (_map == null)
			{
				_initCameraUpdate = update;
				_initAnimate = animate;
				return;
			}
			if(animate)
			    _map.AnimateCamera(update);
			else
			    _map.MoveCamera(update);
		}

        BitmapDescriptor GetAnnotationIcon(MapAnnotation ann)
        {
            string markerImg = ann.MarkerImage ?? String.Empty;
            string label = ann.MarkerLabel;
            // The cache key joins the image and the label, so image "a.png" with label "3" gives
            // "a.png#3"; an unlabeled marker uses the image name alone.
            string imageName = String.IsNullOrEmpty(label) ? markerImg : markerImg + '#' + label;

            BitmapDescriptor image;
            if (!_markerImages.TryGetValue(imageName, out image))
            {
                // Icons are 32 units scaled for the device; a missing image, or one the provider
                // cannot supply, falls back to the red pin with the same label.
                int imgSize = Renvaren.UI.Platform.Scale(32);
                Bitmap bitmap = null;
                if (!String.IsNullOrEmpty(markerImg))
                    bitmap = BaseForm.ImageProvider.GetTaggedImage(markerImg, label, imgSize);
                if (bitmap == null)
                    bitmap = BaseForm.ImageProvider.GetTaggedImage("Controls.pinRed.png", label, imgSize);
                image = BitmapDescriptorFactory.FromBitmap(bitmap);
                _markerImages[imageName] = image;
            }
            return image;
        }

        #endregion
        #region Implementation of IInfoWindowAdapter

        public global::Android.Views.View GetInfoContents(Marker marker)
		{

            Bitmap icon = null;
            MapAnnotation ann = FindAnnotation(marker);
            var cluster = ann as MapAnnotationCluster;
            // Only annotations with a callout get an icon: clusters show an arrow, others their
            // CalloutCommand image, or the info image when that is empty.
            if (ann != null && ann.HasCallout)
            {
                string name = cluster != null ? "Controls.arrow_right.png" : ann.CalloutCommand;
                if (string.IsNullOrEmpty(name))
                    name = "Cmd.Info.png";
                icon = BaseForm.ImageProvider.GetImage(name, Color.Blue.ToArgb());
            }
            // A single view is created once and refilled for each marker, since only one info
            // window is shown at a time.
            if (_infoWindowView == null)
                _infoWindowView = new MapInfoWindow(Context, null);
            _infoWindowView.Icon = icon;
            _infoWindowView.Annotation = ann;
            return _infoWindowView;
		}

        private MapAnnotation FindAnnotation(Marker marker)
        {
            // Matches by marker Id with a linear scan, so any Marker object that refers to the
            // same map marker finds its annotation.
            string annId = marker.Id;
            foreach (var ann in _annotations)
            {
                Marker pushpin = ann.UIElement as Marker;
                if (pushpin != null && pushpin.Id == annId)
                    return ann;
            }
            return null;
        }

		public global::Android.Views.View GetInfoWindow(Marker p0)
		{
            // Returning null keeps the default info window frame and uses GetInfoContents for its
            // body.
            return null;
		}
		#endregion
		
        public void SetStyle(string style)
		{
		}

		public event EventHandler<StyleEventArgs> MapStyleWillChange;

		#region Utility methods

		string UrlPathEncode(string input)
		{
			string badChars = "\"#%<>?[\\]^`{|}";
			if (input == null) return null;

			char[] cc = new char[1];
			StringBuilder sb = new StringBuilder(input.Length * 3); // overkill, but safe
			foreach (var c in input)
			{
				// Control characters, space, non-ASCII characters and the listed reserved
				// characters are percent-encoded; other printable ASCII passes through unchanged.
				if (c < 33 || c > 126 || badChars.IndexOf(c) >= 0)
					UrlEncodeChar(sb, c, cc);
				else
					sb.Append(c);
			}
			return sb.ToString();
		}

		void UrlEncodeChar(StringBuilder sb, char c, char[] cc)
		{
			// ASCII is written as a single escape, such as space as %20; other characters become
			// their UTF-8 bytes, so 'é' becomes %c3%a9. The hex digits are lowercase.
			if (c < 128)
			{
				sb.AppendFormat("%{0:x2}", (int)c);
				return;
			}
			cc[0] = c;
			byte[] bb = Encoding.UTF8.GetBytes(cc);
			foreach (var b in bb)
				sb.AppendFormat("%{0:x2}", b);
		}

		string GenDirectionsReqUrl(double[] coordinates, int i, int len)
		{
			int end = i + len;
			StringBuilder sbURL = new StringBuilder(@"https://maps.googleapis.com/maps/api/directions/json?key=");
			sbURL.Append(UrlPathEncode(Renvaren.UI.Platform.GoogleApiKey));
			sbURL.Append("&origin=");
			// The first pair is the origin. With more than two points the middle pairs are joined
			// with '|' as waypoints, and the loop stops when only the last pair is left for the
			// destination. For len 8: the origin is 0,1, the waypoints are 2,3|4,5 and the
			// destination is 6,7.
			AddCoordinateToURL(sbURL, coordinates[i++], coordinates[i++]);
			//split waypoints
			if (len > 4)
			{
				sbURL.Append("&waypoints=");
				do
				{
					AddCoordinateToURL(sbURL, coordinates[i++], coordinates[i++]);
					if (end - i < 4)
						break;
					sbURL.Append('|');
				}
				while (true);
			}
			sbURL.Append("&destination=");
			AddCoordinateToURL(sbURL, coordinates[i++], coordinates[i++]);

			return sbURL.ToString();
		}

		void OnDirectionsResolved(bool showRegion, DirectionsResult result)
		{
			// The merged route is drawn in the app's route color; without a map the options are
			// kept for OnMapReady.
			var polOpts = new PolylineOptions();
			polOpts.Add(result.GetPoints());
			polOpts.InvokeColor(Design.AppColors.RouteStroke);

			if (_map != null)
			{
				_directionsPolyline = _map.AddPolyline(polOpts);
				polOpts.Dispose();
			}
			else
				_directionPolylineOpts = polOpts;

			// Zooms to the padded bounds of the whole route, animated.
			if (showRegion)
				result.SetMapRegion(this);

			EventHandler<MapDirectionsFoundArgs> eh = DirectionsFound;
			if (eh != null)
				eh(this, result.GetDirectionsArgs());

		}

		/// <summary>
		/// Merges the JSON responses of all the chunked requests into one route: encoded polylines
		/// in order, the union of the bounding boxes, one step per leg, and the summed distance and
		/// time.
		/// </summary>
		class DirectionsResult
		{
			List<string> _polylines = new List<string>();

			int _totalDistance = 0;
			int _totalTime = 0;
			List<MapRouteStep> _steps;
			double _minLat, _maxLat, _minLon, _maxLon;


			//returns errMsg or null
			public string AddResponse(String json)
			{
				using (JSONObject jObject = new JSONObject(json))
				using (JSONArray jRoutes = jObject.GetJSONArray("routes"))
				{
					// Only the first route of each response is used.
					int routes = jRoutes.Length();
					if (routes > 0)
					{
						JSONObject jRoute = jRoutes.GetJSONObject(0);
						//putting all the points together 
						string pl = jRoute.GetJSONObject("overview_polyline").GetString("points");
						_polylines.Add(pl);

						JSONObject jBounds = jRoute.GetJSONObject("bounds");
						JSONObject jNe = jBounds.GetJSONObject("northeast");
						double maxLat = jNe.GetDouble("lat");
						double maxLon = jNe.GetDouble("lng");
						JSONObject jSw = jBounds.GetJSONObject("southwest");
						double minLat = jSw.GetDouble("lat");
						double minLon = jSw.GetDouble("lng");
						// A null _steps marks the first response, whose bounds start the union;
						// later responses only widen it.
						if (_steps == null)
						{
							_steps = new List<MapRouteStep>();
							_minLat = minLat;
							_maxLat = maxLat;
							_minLon = minLon;
							_maxLon = maxLon;
						}
						else
						{
							if (_minLat > minLat)
								_minLat = minLat;
							if (_maxLat < maxLat)
								_maxLat = maxLat;
							if (_minLon > minLon)
								_minLon = minLon;
							if (_maxLon < maxLon)
								_maxLon = maxLon;
						}

						AppendSteps(jRoute);
						return null;
					}

					// When there are no routes, the service's error message, if any, or a generic
					// message is returned.
					if (jObject.Has("error_message"))
						return jObject.GetString("error_message");
					return "Directions were not found.";
				}
			}

			void AppendSteps(JSONObject route)
			{
				JSONArray jLegs = route.GetJSONArray("legs");
				int legs = jLegs.Length();
				for (int i = 0; i < legs; i++)
				{
					JSONObject jLeg = jLegs.GetJSONObject(i);
					// Distance and duration come from each leg's numeric "value" fields, and the
					// totals are summed across all requests.
					int distance = jLeg.GetJSONObject("distance").GetInt("value");
					int time = jLeg.GetJSONObject("duration").GetInt("value");
					_steps.Add(new MapRouteStep
					{
						Distance = distance,
						TravelTime = time,
					});

					_totalTime += time;
					_totalDistance += distance;
				}
			}

			static void DecodePoly(string encoded, List<LatLng> points)
			{
				int index = 0;
				int len = encoded.Length;
				int lat = 0, lng = 0;

				int shift = 0;
				int result = 0;

				// Decodes the encoded polyline format: each value is read in 5-bit chunks offset
				// by 63, and bit 0x20 means another chunk follows. An odd result is negative,
				// through bitwise NOT of half. For example, "A" gives 2, so a delta of +1, and "@"
				// gives 1, so -1.
				while (index < len)
				{
					int b;
					shift = 0;
					result = 0;
					do
					{
						b = encoded[index++] - 63;
						result |= (b & 0x1f) << shift;
						shift += 5;
					} while (b >= 0x20);
					int dlat = ((result & 1) == 1)
										? ~(result >> 1)
										: (result >> 1);
					// The values are deltas, accumulated from the previous point, and divided by
					// 1E5 to get degrees, so a delta of 1 is 0.00001 degrees.
					lat += dlat;
					shift = 0;
					result = 0;
					do
					{
						b = encoded[index++] - 63;
						result |= (b & 0x1f) << shift;
						shift += 5;
					} while (b >= 0x20);
					int dlng = ((result & 1) == 1)
										? ~(result >> 1)
										: (result >> 1);
					lng += dlng;

					LatLng pos = new LatLng((double)lat / 1E5, (double)lng / 1E5);
					points.Add(pos);
				}
			}

			public LatLng[] GetPoints()
			{
				List<LatLng> points = new List<LatLng>();
				// The chunk polylines are decoded in order into one list; the shared point at each
				// chunk boundary appears twice.
				foreach (string pl in _polylines)
				{
					DecodePoly(pl, points);
				}
				return points.ToArray();
			}

			public MapDirectionsFoundArgs GetDirectionsArgs()
			{
				return new MapDirectionsFoundArgs
				{
					TotalDistance = _totalDistance,
					TotalTime = _totalTime,
					Steps = _steps != null ? _steps.ToArray() : new MapRouteStep[0],
				};
			}

            public void SetMapRegion(DefaultMapProvider mapView)
            {
                // Pads the bounds by 0.002 degrees on every side, so the route ends are not drawn
                // at the view's edge.
                mapView.SetRegion(_minLat - 0.002, _minLon - 0.002,
                    _maxLat + 0.002, _maxLon + 0.002, true);
            }
		}

		static void AddCoordinateToURL(StringBuilder sb, double lat, double lon)
		{
			// The invariant culture keeps '.' as the decimal separator, so the ',' between
			// latitude and longitude stays unambiguous.
			sb.Append(lat.ToString(NumberFormatInfo.InvariantInfo));
			sb.Append(',');
			sb.Append(lon.ToString(NumberFormatInfo.InvariantInfo));
		}
		#endregion
		#region IMapProvider Members

		/// <summary>
		/// A MapView needs the host's lifecycle calls forwarded to it; these explicit members pass
		/// each one to the base MapView.
		/// </summary>
		void IMapProvider.OnCreate(Bundle savedInstanceState)
		{
			OnCreate(savedInstanceState);
		}

		void IMapProvider.OnResume()
		{
			OnResume();
		}

		void IMapProvider.OnPause()
		{
			OnPause();
		}

		void IMapProvider.OnDestroy()
		{
			OnDestroy();
		}

		void IMapProvider.OnLowMemory()
		{
			OnLowMemory();
		}

		void IMapProvider.OnSaveInstanceState(Bundle outState)
		{
			OnSaveInstanceState(outState);
		}
		#endregion
	}
}
