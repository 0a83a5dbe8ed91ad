/*
 * Declares two map contracts: a controller that carries commands to a map, such as centering,
 * zooming, annotations, polylines, overlay buttons and selection, and a view that receives a
 * controller through SetMapController and declares callbacks named for map changes and gestures.
 * The view also extends the general map, view, filter and web view interfaces.
 */
using System;
using System.Collections.Generic;

namespace Renvaren.UI
{
    public interface IHtmlMapController
    {
        MapAnnotationCollection Annotations { get; }
        Renvaren.UI.GVM.GvmPoint SignificantDistance { get; }
        bool EnableVisualizations { get; set; }
        /// <summary>
        /// Omitting zoomLevel passes -1.
        /// </summary>
        void SetCenter(double latitude, double longitude, int zoomLevel = -1);
        /// <summary>
        /// The bounds are given as minimum latitude, minimum longitude, maximum latitude and
        /// maximum longitude, in that order.
        /// </summary>
        void SetRegion(double minLat, double minLng, double maxLat, double maxLng);
        void SetZoom(int zoom);
        void MarkCurrentLocation(string title);
        void SelectAnnotation(MapAnnotation annotation);
        void ShowNoData(string text);
        void ShowDirections(bool showRegion, double[] coordinates);
        void ShowHeatMap(double[] coordinates);
        /// <summary>
        /// The returned object is what RemovePolyline takes back; its type is left open.
        /// </summary>
        object AppendPolyline(double[] coordinates, int color);
        void RemovePolyline(object polyline);
        void GrabTouch(Action<double, double> handler);
        /// <summary>
        /// RemoveOverlayButton takes the same buttonKey, and stateImages may be passed as separate
        /// arguments or left out.
        /// </summary>
        void AddOverlayButton(string buttonKey, int priority, Action<int> clickHandler, params string[] stateImages);
        void RemoveOverlayButton(string buttonKey);
        void SelectPointOnMap(double latitude, double longitude, string message);
        void SetMultiSelectMode(bool active);
        IEnumerable<MapAnnotation> GetSelectedAnnotations();
        void ClearSelection();
    }

    public interface IHtmlMapView : IMapView, IView, IFilterView, IWebView
    {
        void SetMapController(IHtmlMapController controller);
        void Unload();
        void OnCenterChanged(double latitude, double longitude);
        void OnRegionChanged(double minLat, double minLng, double maxLat, double maxLng);
        void OnZoomChanged(int zoom);
        void OnCurrentLocationChanged(double lat, double lon);
        void OnDirectionsFound(MapDirectionsFoundArgs args);
        void OnAnnotationSelected(MapAnnotation annotation);
        void OnAnnotationClick(MapAnnotation annotation);
        void OnMapLongPress(LongPressEventArgs args);
        void OnMapPointSelected(LongPressEventArgs args);
        void OnMultiSelectionChanged();
    }
}
