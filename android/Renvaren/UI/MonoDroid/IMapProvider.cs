/*
 * Abstraction over a disposable map widget whose Android View is exposed through Map. It moves the
 * camera by center, region and zoom, and manages annotations, polylines and route directions. It
 * converts screen points to coordinates and reports map interaction through events. The On*
 * lifecycle methods mirror Android's activity callbacks and take the same Bundle arguments for
 * saving and restoring state.
 */
using System;
using Android.OS;
using Android.Graphics;
using Android.Views;
using System.Collections.Generic;

namespace Renvaren.UI.MonoDroid
{
	public interface IMapProvider : IDisposable
	{
		#region Public properties

		bool SatMode { get; set; }

		int ZoomLevel { get; set; }

		bool ScrollEnabled { get; set; }

		bool ZoomEnabled { get; set; }

		bool MyLocationEnabled { get; set; }

		ViewStates Visibility { get; set; }

		View Map { get; }

		#endregion

		#region Events

		event EventHandler MapRegionChanged;

		event EventHandler MapClicked;

		event EventHandler<LongPressEventArgs> MapLongPress;

		event EventHandler<LocationChangerArgs> MyLocationChange;

		event EventHandler<MapAnnotationEventArgs> AnnotationSelected;

		event EventHandler<MapAnnotationEventArgs> AnnotationCalloutTapped;

		event EventHandler<MapDirectionsFoundArgs> DirectionsFound;

		event EventHandler<StyleEventArgs> MapStyleWillChange;

		#endregion

		#region Public methods

		void SetStyle(string style);

		void SetCenter(double latitude, double longitude, int zoom, bool animate);

		bool GetCenter(out double latitude, out double longitude);

		bool GetRegion(out double minLat, out double minLon, out double maxLat, out double maxLon);

		bool SetRegion(double minLat, double minLon, double maxLat, double maxLon, bool animate);

		void ShowDirections(bool showRegion, double[] coordinates);

		bool ScreenToGeoPoint(float x, float y, out double lat, out double lon);

		/// <summary>
		/// The annotation methods are notifications that the annotation set has changed.
		/// OnAnnotationUpdated receives the previous annotation and its replacement together.
		/// </summary>
		void OnAnnotationsAdded(IEnumerable<MapAnnotation> annotations);

		void OnAnnotationRemoved(MapAnnotation ann);

		void OnAnnotationUpdated(MapAnnotation oldAnn, MapAnnotation ann);

		bool SetZoomLevel(int zoom);

		void SelectAnnotation(MapAnnotation annotation);

		void DeselectAnnotation(MapAnnotation annotation);

		void MoveToCurrentLocation();

		/// <summary>
		/// Lifecycle callbacks named after Android's. OnSaveInstanceState receives the Bundle to
		/// write state into. OnCreate receives the Bundle saved earlier, or null on first creation.
		/// </summary>
		void OnCreate(Bundle savedInstanceState);

		void OnStart();

		void OnResume();

		void OnPause();

		void OnStop();

		void OnDestroy();

		void OnLowMemory();

		void OnSaveInstanceState(Bundle outState);

		object AppendPolyline(double[] coordinates, int color);

		void RemovePolyline(Object polyline = null);

		#endregion
	}
}
