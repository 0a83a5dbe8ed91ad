/*
 * Drives a map view that shows entity records as pins, loading them page by page for whatever
 * region the view reports. Region changes flow into ResolveCurrentRegion, which works out the area
 * still to be queried, asks the subclass for fetches through OnPrepareQueries and hands them to a
 * MapLoadRequest. Pages come back through AppendAnnotations, which adds pins directly, feeds them
 * into GvmClusters for aggregation, or passes them to an AuditAnalyzer. Searches take a parallel
 * path, through MapSearchRequest or a synchronous offline loop, to find the entity nearest the map
 * centre and select its pin. Load subscribes to the view's events and Clear unsubscribes them and
 * disposes pending requests, so the two calls come as a pair.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Online;
using Renvaren.UI;
using Renvaren.UI.GVM;

namespace MobileCrm.UI
{
    
    /// <summary>
    /// Subclasses supply the fetches (OnPrepareQueries), the position of an entity
    /// (GetEntityLocation) and its pin (GetEntityAnnotation); this class decides when to load, how
    /// to merge the results and what to select.
    /// </summary>
    public abstract class MapController : Controllers.ViewController<IMapView>
    {
        /// <summary>
        /// Set only while an entity callout is handled, so that region changes caused by that
        /// handling do not start a new load.
        /// </summary>
        private bool m_disableAnnotAppend;
       
        /// <summary>
        /// Zoom used by SetDefaultRegion when no initial zoom is configured.
        /// </summary>
        private int _defaultZoomLevel = 2;
        /// <summary>
        /// Zoom used whenever the map is centred on one point: the current location, a selected
        /// entity or a cluster with no extent.
        /// </summary>
        private int _selectedZoomLevel = 14;

        /// <summary>
        /// Last region read from the view; an identical region is ignored so repeated RegionChanged
        /// events do not start duplicate loads.
        /// </summary>
        private GvmArea _lastRegion;
        /// <summary>
        /// Union of all areas already requested since the last reset; new queries exclude it so
        /// only the newly visible part is fetched.
        /// </summary>
        private GvmArea _queryArea;
        /// <summary>
        /// Zoom level at the previous aggregated load; zooming in beyond it discards the clusters
        /// and reloads, because they were built for a coarser scale.
        /// </summary>
        private int _lastZoomLevel;
        private bool _enablePinAggregation;
        private bool _enablePinExpansion;
        private GvmClusters _gvm;
        /// <summary>
        /// Tick count of the last cluster flush; throttles interim flushes in AppendAnnotations and
        /// bounds the selection wait in OnAnnotationSelected.
        /// </summary>
        private int _lastMapRefresh;
        /// <summary>
        /// Passed to GvmClusters as its constructor argument whenever a cluster set is created.
        /// </summary>
        private const int MaxKeepPins = 500;
        /// <summary>
        /// Pin chosen by a search while aggregation is on; it is added and selected at the next
        /// cluster flush, because the flush rebuilds the annotation list.
        /// </summary>
        private MapAnnotation _annotationToSelect;
        private double _defaultLatitude;
        private double _defaultLongitude;
        private AuditAnalyzer _AuditAnalyser; 

        [JsonProperty]
        public IMapView MapView
        {
            get { return View; }
        }

        [JsonProperty]
        public int DefaultZoomLevel
        {
            get { return _defaultZoomLevel; }
            set { _defaultZoomLevel = value; }
        }

        [JsonProperty]
        public int SelectedZoomLevel
        {
            get { return _selectedZoomLevel; }
            set { _selectedZoomLevel = value; }
        }

        [JsonProperty]
        public double DefaultLatitude
        {
            get { return _defaultLatitude; }
            set { _defaultLatitude = value; }
        }

        [JsonProperty]
        public double DefaultLongitude
        {
            get { return _defaultLongitude; }
            set { _defaultLongitude = value; }
        }

        protected bool EnablePinAggregation
        {
            get
            {
                return _enablePinAggregation;
            }
            set
            {
                _enablePinAggregation = value;
            }
        }

        protected bool EnablePinExpansion
        {
            get
            {
                return _enablePinExpansion;
            }
            set
            {
                _enablePinExpansion = value;
            }
        }

        public AuditAnalyzer AuditAnalyser
        {
            get { return _AuditAnalyser; }
            // Swapping analyzers detaches the old one from both events, disposes it and turns pin
            // aggregation off, then hooks the new one and reloads if the map is already showing,
            // so the pins are rebuilt through the analyzer.
            set
            {
                if(ReferenceEquals(value, _AuditAnalyser)) 
                    return;

                // Heat maps need the extended IMapView2 interface; on a plain IMapView only the
                // annotation event is wired.
                var mapView = View as IMapView2;

                if(_AuditAnalyser != null)
                {
                    _enablePinAggregation = false;
                    _AuditAnalyser.AnnotationsResolved -= _AuditAnalyser_AnnotationsResolved;
                    if(mapView != null)
                        _AuditAnalyser.HeatMapUpdated -= mapView.ShowHeatMap;
                    _AuditAnalyser.Dispose();
                }
                _AuditAnalyser = value;
                if(_AuditAnalyser != null)
                {
                    _AuditAnalyser.AnnotationsResolved += _AuditAnalyser_AnnotationsResolved;
                    if(mapView != null)
                        _AuditAnalyser.HeatMapUpdated += mapView.ShowHeatMap;

                    if(IsLoaded)
                        Reload();
                }
            }
        }

        /// <summary>
        /// Applies the analyzer's verdict to the pins on the map: hidden ones are removed and
        /// changed ones are added through AddRange with true as its second argument.
        /// </summary>
        void _AuditAnalyser_AnnotationsResolved(object sender, AuditAnalyzer.AnnotationsResolvedEventArgs args)
        {
            var anns = View.Annotations;
            args.Hidden.ForEach(a => anns.Remove(a));
            anns.AddRange(args.Changed, true);
        }

        /// <summary>
        /// Reloads the pins only once the controller is loaded; before that the call only sets
        /// IsLoaded.
        /// </summary>
        public void Reload()
        {
            if(IsLoaded)
            {
                LoadMap();
            }
            else
                IsLoaded = true;
       }

        protected virtual void UpdateCaption()
        {
        }

        /// <summary>
        /// Pin aggregation and expansion start from the login settings; SetupAllowedViews can still
        /// override both from its XML.
        /// </summary>
        public MapController()
        {
            LoginInfo settings = Configuration.Instance.Settings;
            _enablePinAggregation = settings.MapPinAggregation;
            _enablePinExpansion = settings.MapPinExpansion;
            ResetLastRegion();
        }

        public virtual void SetView(IMapView mapView)
        {
            View = mapView;
        }

        /// <summary>
        /// Centres on the first location fix only: watching stops at once, and a NaN latitude (no
        /// fix) leaves the map where it is.
        /// </summary>
        protected virtual void OnCurrentLocationChanged(double lat, double lon)
        {
            StopWatchingLocation();
            if(!double.IsNaN(lat))
                View.SetCenter(lat, lon, _selectedZoomLevel, true);
        }

        protected void StopWatchingLocation()
        {
            View.CurrentLocationChanged -= OnCurrentLocationChanged;
        }

        /// <summary>
        /// Reads an XML fragment whose root element is skipped and whose children set the start
        /// position, zoom, entity coordinate fields and pin options. Unknown children are skipped,
        /// and empty Latitude, Longitude, Zoom, AggregatePins and ExpandPins elements keep their
        /// defaults. Each ReadElementContentAs call moves past its element, which is why every case
        /// continues the loop instead of calling Skip.
        /// </summary>
        public void SetupAllowedViews(string configuration)
        {
            if(!String.IsNullOrEmpty(configuration))
            {
                using(StringReader stringReader = new StringReader(configuration))
                {
                    XmlReader xmlr = XmlReader.Create(stringReader, new XmlReaderSettings { IgnoreComments = true, IgnoreProcessingInstructions = true, IgnoreWhitespace = true });
                    xmlr.ReadStartElement();
                    double lon = double.NaN;
                    double lat = double.NaN;
                    string lonField = null;
                    string latField = null; 

                    // The loop stops at the first node that is not an element, which is normally
                    // the root's end tag consumed just below.
                    while(xmlr.NodeType == XmlNodeType.Element)
                    {
                        switch(xmlr.LocalName)
                        {
                            case "Latitude":
                                if(xmlr.IsEmptyElement)
                                {
                                    xmlr.Skip();
                                    continue;
                                }
                                lat = xmlr.ReadElementContentAsDouble();
                                continue;
                            case "Longitude":
                                if(xmlr.IsEmptyElement)
                                {
                                    xmlr.Skip();
                                    continue;
                                }
                                lon = xmlr.ReadElementContentAsDouble();
                                continue;
                            case "Zoom":
                                if(xmlr.IsEmptyElement)
                                {
                                    xmlr.Skip();
                                    continue;
                                }
                                m_initialZoom = xmlr.ReadElementContentAsInt();
                                continue;
                            case "LatitudeField":
                                latField = xmlr.ReadElementContentAsString();
                                continue;
                            case "LongitudeField":
                                lonField = xmlr.ReadElementContentAsString();
                                continue;
                            case "AggregatePins":
                                if(xmlr.IsEmptyElement)
                                {
                                    xmlr.Skip();
                                    continue;
                                }
                                _enablePinAggregation = xmlr.ReadElementContentAsBoolean();
                                continue;
                            case "ExpandPins":
                                if(xmlr.IsEmptyElement)
                                {
                                    xmlr.Skip();
                                    continue;
                                }
                                _enablePinExpansion = xmlr.ReadElementContentAsBoolean();
                                continue;
                        }
                        xmlr.Skip();
                    }
                    xmlr.ReadEndElement();

                    // Both field names are needed; if only one is given, no entity position is
                    // set.
                    if(latField != null && lonField != null)
                        m_initialEntityPosition = new string[] { latField, lonField };
                    // A start position is stored only when both coordinates were read, e.g. a
                    // Latitude with no Longitude leaves m_initialPosition null and the map falls
                    // back to its default region.
                    if(!double.IsNaN(lat) && !double.IsNaN(lon))
                        m_initialPosition = new double[] { lat, lon };
                }
            }
        }

        protected string[] m_initialEntityPosition;
        protected double[] m_initialPosition;
        /// <summary>
        /// -1 means no zoom was configured; Load applies only values above zero.
        /// </summary>
        private int m_initialZoom = -1;

        /// <summary>
        /// A configured start position becomes the default centre before loading, so later calls to
        /// SetDefaultRegion return to it.
        /// </summary>
        protected override void Load(DynamicEntity entity)
        {
            if(m_initialPosition != null && View != null)
            {
                if(m_initialZoom > 0)
                    DefaultZoomLevel = m_initialZoom;
                DefaultLatitude = m_initialPosition[0];
                DefaultLongitude = m_initialPosition[1];
                View.SetCenter(m_initialPosition[0], m_initialPosition[1], DefaultZoomLevel, false);
            }

            base.Load(entity);
            // Handlers are attached after base.Load and removed again in Clear; adding them twice
            // would double every load and selection.
            View.RegionChanged += OnMapRegionChanged;
            View.AnnotationCallout += OnAnnotationCallout;
            View.FilterChanged += OnFilterChanged;
            View.CurrentLocationChanged += OnCurrentLocationChanged;
            View.MapLongPress += OnLongPress;
            View.MapPointSelected += OnMapPointSelected;
            LoadMap();

            // With a fixed start position, watching the device location stops so a later fix does
            // not pull the map away from it.
            if(m_initialPosition != null)
                StopWatchingLocation();
        }

        /// <summary>
        /// Starts from an empty map and empty query state; when no usable region can be read, the
        /// view is set to the default centre and the current location is marked instead.
        /// </summary>
        private void LoadMap()
        {
            View.Annotations.Clear();
            ResetLastRegion();

            if(!ResolveCurrentRegion())
            {
                SetDefaultRegion();
                View.MarkCurrentLocation(Localization.Get("Map.CurrentLocation"), String.Empty);
            }
            UpdateCaption();
        }

        protected virtual void SetDefaultRegion()
        {
            View.SetCenter(DefaultLatitude, DefaultLongitude, DefaultZoomLevel, false);
        }

        /// <summary>
        /// Unsubscribes every view event, including AnnotationSelected, which SelectAnnotation may
        /// have attached, and drops the analyzer, both requests, the clusters and any temporary
        /// new-record pin before closing forms owned by the view.
        /// </summary>
        protected override void Clear()
        {
            base.Clear();
            // Going through the setter detaches and disposes the old analyzer.
            AuditAnalyser = null;
            ClearOnlineRequest(ref m_mapLoadRequest);
            ClearOnlineRequest(ref m_mapSearchRequest);
            _gvm = null;
            View.RegionChanged -= OnMapRegionChanged;
            View.AnnotationCallout -= OnAnnotationCallout;
            View.FilterChanged -= OnFilterChanged;
            View.CurrentLocationChanged -= OnCurrentLocationChanged;
			View.AnnotationSelected -= OnAnnotationSelected;
            View.MapLongPress -= OnLongPress;
            View.MapPointSelected -= OnMapPointSelected;
            RemoveNewEntityAnnotation();
            FormManager.Instance.CloseOwnedForms(View.Form);
        }

        /// <summary>
        /// Cancels the running load and forgets both the loaded area and the last region, so the
        /// next ResolveCurrentRegion queries the whole visible area.
        /// </summary>
        public void ResetLastRegion()
        {
            if(_gvm != null)
                _gvm.Clear();
            ClearOnlineRequest(ref m_mapLoadRequest);
            _queryArea.MakeEmpty();
            _lastRegion.MakeEmpty();
        }

        /// <summary>
        /// Once some area has been loaded, any region change counts as user navigation and stops
        /// location following.
        /// </summary>
        private void OnMapRegionChanged(object sender, EventArgs e)
        {
            if(!_queryArea.IsEmpty)
                StopWatchingLocation();
            if(!m_disableAnnotAppend)
                ResolveCurrentRegion();
        }

        /// <summary>
        /// Long presses are ignored until a first region has been queried.
        /// </summary>
        private void OnLongPress(object sender, LongPressEventArgs e)
        {
            if(!_queryArea.IsEmpty)
                LongPress(sender, e);
        }

        protected virtual void LongPress(object sender, LongPressEventArgs e)
        {
            MapView.SelectPointOnMap(e.Latitude, e.Longitude, Localization.Get("Map.PickLocation"));
        }

        /// <summary>
        /// Only one temporary pin exists at a time: a previous one is removed before the form for
        /// the new point is opened.
        /// </summary>
        private void OnMapPointSelected(object sender, LongPressEventArgs e)
        {
            if(e.Canceled)
                return;

            if(_tmpAnnotation != null)
                RemoveNewEntityAnnotation();

            // The callback receives null when no form was opened; in that case no pin is placed
            // and nothing is tracked.
            OpenNewEntityForm(this, e, (form) =>
            {
                if(form != null)
                {
                    _longPressForm = form;
                    // When the new-record form closes, OnNewFormCleared removes the temporary pin
                    // and reloads, so a saved record appears as a real pin.
                    _longPressForm.Cleared += OnNewFormCleared;
                    _tmpAnnotation = new MapAnnotation(e.Latitude, e.Longitude, string.Format(Localization.Get("Map.NewAnnotation"), form.EntityName), string.Empty, string.Empty, 0, false);
                    MapView.Annotations.Add(_tmpAnnotation);
                }
            });
        }

        public virtual void OpenNewEntityForm(MapController sender, LongPressEventArgs e, Action<BaseEntityForm> formOpened)
        {
        }

        private void OnNewFormCleared(object sender, EventArgs e)
        {
            RemoveNewEntityAnnotation();
            LoadMap();
        }

        /// <summary>
        /// Detaches from the form as well as removing the pin, so a closed form cannot trigger a
        /// second reload.
        /// </summary>
        private void RemoveNewEntityAnnotation()
        {
            if(_tmpAnnotation != null)
                MapView.Annotations.Remove(_tmpAnnotation);
            _tmpAnnotation = null;
            if(_longPressForm != null)
            {
                _longPressForm.Cleared -= OnNewFormCleared;
                _longPressForm = null;
            }
        }

        private MapAnnotation _tmpAnnotation;
        private BaseEntityForm _longPressForm;

        /// <summary>
        /// Reloads after a background sync, or when a modified entity belongs to this map's list;
        /// EntityModified arguments are cast to EntityModifiedEventArgs.
        /// </summary>
        public override void OnApplicationEvent(ApplicationEvent e)
        {
            if(IsLoaded)
            {
                bool reload = e.Kind == ApplicationEventKind.BackgroundSyncCompleted;

                if(e.Kind == ApplicationEventKind.EntityModified)
                {
                    IReference entity = ((EntityModifiedEventArgs)e.Arguments).Entity;
                    reload = entity != null && IsEntityFromList(entity);
                }

                if(reload)
                    LoadMap();
            }
        }

        public virtual bool IsEntityFromList(IReference entity)
        {
            return false;
        }

        /// <summary>
        /// Returns true only when a load was started. The region must be readable, span less than
        /// 90 degrees of latitude and differ from the last one. GvmArea is copied by value, so
        /// queryArea keeps the previous area while _queryArea is replaced, and emptying queryArea
        /// marks that nothing is to be excluded.
        /// </summary>
        private bool ResolveCurrentRegion()
        {
            GvmArea thisRegion;
            if(View.GetRegion(out thisRegion.SouthWest.Latitude, out thisRegion.SouthWest.Longitude, out thisRegion.NorthEast.Latitude, out thisRegion.NorthEast.Longitude) && thisRegion.LatitudeDelta < 90.0 && !thisRegion.Equals(_lastRegion))
            {
                GvmArea queryArea = _queryArea;
                _lastRegion = thisRegion;
                GvmPoint minVisibleWindowFraction = View.SignificantDistance;
                // Without aggregation a region inside the loaded area needs nothing; any other
                // region discards the loaded pins and queries only the visible area.
                if(!_enablePinAggregation)
                {
                    if(queryArea.Contains(thisRegion))
                        return false;
                    ResetLastRegion();
                    _queryArea = thisRegion;
                    queryArea.MakeEmpty();
                }
                else
                {
                    // With aggregation the region is enlarged by the view's significant distance
                    // so clusters near the edges are complete.
                    thisRegion.InflateBy(minVisibleWindowFraction.Latitude, minVisibleWindowFraction.Longitude);
                    int zoomLevel = View.ZoomLevel;
                    if(queryArea.IsEmpty)
                        _queryArea = thisRegion;
                    else if(zoomLevel > _lastZoomLevel)
                    {
                        ResetLastRegion();
                        _queryArea = thisRegion;
                        queryArea.MakeEmpty();
                    }
                    else
                    {
                        // Zooming out or panning: if the region is already covered nothing loads;
                        // otherwise the query area becomes the union of old and new, and the old
                        // area is passed as excluded so only the difference is fetched.
                        if(queryArea.Contains(thisRegion))
                            return false;
                        _queryArea = thisRegion;
                        _queryArea.Inflate(queryArea);
                    }
                    _lastZoomLevel = zoomLevel;
                }
                // Backdating the refresh by one second lets the 3000 ms interim flush in
                // AppendAnnotations happen about two seconds after the load starts.
                _lastMapRefresh = Environment.TickCount - 1000;
                				
                List<Fetch> r = new List<Fetch>();
                double[] excluded = queryArea.IsEmpty ? null : queryArea.AsArray();
				OnPrepareQueries(r, MapView.FilterText, _queryArea.AsArray(), excluded);

                bool isOnline = Configuration.Instance.IsOnline;
                // A running load is extended with the new fetches instead of being restarted, so
                // pages already on their way are kept.
                if(m_mapLoadRequest == null)
                {
                    m_mapLoadRequest = new MapLoadRequest(this, r, isOnline);
                }
                else
                {
                    ((MapLoadRequest)m_mapLoadRequest).AddRequests(r);
                }
                // The analyzer receives the region as it was used for the query, enlarged when
                // aggregation is on.
                if(_AuditAnalyser != null)
                    _AuditAnalyser.LoadRegion(thisRegion.AsArray());
                return true;
            }
            return false;
        }

        /// <summary>
        /// After the last page the clusters are flushed one final time, then the finished request
        /// is disposed so the next region starts a new one.
        /// </summary>
        protected virtual void OnLoadCompleted()
        {
            if(_enablePinAggregation && _gvm != null)
            {
                DisplayGvmResults();
            }
            ClearOnlineRequest(ref m_mapLoadRequest);
        }

        /// <summary>
        /// Writes the current clusters to the view's annotations and, if a search target is waiting
        /// and nothing is selected, adds and selects it after the flush.
        /// </summary>
        private void DisplayGvmResults()
        {
            MapAnnotationCollection annots = View.Annotations;
            
            _enablePinExpansion = false;
            _gvm.FlushToMap(View.SignificantDistance, annots, _enablePinExpansion);
            

            if(_annotationToSelect != null && View.SelectedAnnotation == null)
            {
                annots.Add(_annotationToSelect);
                View.SelectedAnnotation = _annotationToSelect;
            }
            _lastMapRefresh = Environment.TickCount;
        }

        /// <summary>
        /// Search text only selects the nearest match; any other filter change reloads the whole
        /// map.
        /// </summary>
        protected virtual void OnFilterChanged(object sender, FilterChangedEventArgs args)
        {
            if(args.Kind == FilterChangeKind.Search)
            {
                SelectNearestAnnotation(((IMapView)sender).FilterText);
            }
            else
            {
                LoadMap();
            }
        }

        /// <summary>
        /// Searches ignore the visible area (no area or exclusion is passed) and measure distance
        /// from the map centre, or from (0, 0) if the centre is unavailable.
        /// </summary>
        protected void SelectNearestAnnotation(string searchText)
        {
            double curLat;
            double curLon;
            if(!MapView.GetCenter(out curLat, out curLon))
                curLat = curLon = 0.0;

            List<Fetch> fetch = new List<Fetch>();
			OnPrepareQueries(fetch, searchText, null, null);
            ExecuteSearch(fetch, curLat, curLon);
        }

        /// <summary>
        /// Runs through an asynchronous MapSearchRequest when online or when offline loading is
        /// asynchronous, replacing any running search; otherwise each fetch is run synchronously
        /// and the closest entity is selected at once.
        /// </summary>
        private void ExecuteSearch(List<Fetch> requests, double curLat, double curLon)
        {
            bool isOnline = Configuration.Instance.IsOnline;
            if(Configuration.AsyncOffline || isOnline)
            {
                ClearOnlineRequest(ref m_mapSearchRequest);
                m_mapSearchRequest = new MapSearchRequest(this, requests, curLat, curLon, isOnline);
            }
            else
            {
                DynamicEntity bestMatch = null;
                double minSqDif = double.MaxValue;
                foreach(Fetch fetch in requests)
                {
                    foreach(DynamicEntity entity in DynamicRepository.ExecuteFetch(fetch, false))
                        FindNearestEntity(entity, ref bestMatch, ref minSqDif, curLat, curLon);
                }
                if(bestMatch != null)
                    SelectAnnotation(bestMatch);
            }
        }

        /// <summary>
        /// Uses squared degree differences, not true distance; e.g. from (0, 0) an entity at (3, 4)
        /// scores 9 + 16 = 25. The strict comparison keeps the first of equally near entities, and
        /// entities without a location are skipped.
        /// </summary>
        private void FindNearestEntity(DynamicEntity entity, ref DynamicEntity bestMatch, ref double minSqDif, double curLat, double curLon)
        {
            double lat;
            double lon;
            if(GetEntityLocation(entity, out lat, out lon))
            {
                double dLat = Math.Abs(lat - curLat);
                double dLon = Math.Abs(lon - curLon);
                double dif = dLat * dLat + dLon * dLon;
                if(dif < minSqDif)
                {
                    minSqDif = dif;
                    bestMatch = entity;
                }
            }
        }

        /// <summary>
        /// Entity pins open the entity through the overridable handler, with region-driven loading
        /// suspended until it returns; clusters either list their pins or zoom to their bounds.
        /// </summary>
        private void OnAnnotationCallout(object sender, MapAnnotationEventArgs e)
        {
            EntityAnnotation ann = e.Annotation as EntityAnnotation;
            if(ann != null)
            {
                m_disableAnnotAppend = true;
                try
                {
                    OnAnnotationCallout(ann);
                }
                finally
                {
                    m_disableAnnotAppend = false;
                }
            }
            else
            {
                MapAnnotationCluster cluster = e.Annotation as MapAnnotationCluster;
                if(cluster != null)
                {
                    if(e.ListAnnotations)
                    {
                        List<MapAnnotation> annots = cluster.Annotations;
                        // At most 50 pins are listed, in their cluster order.
                        if(annots.Count > 50)
                            annots = annots.Take(50).ToList();
                        if(e.IncludeViewArea)
                        {
                            View.Form.MessageBox(
                                (index) =>
                                {
                                    // Index 0 is the added "view area" choice, so entity choices
                                    // are shifted by one; e.g. index 3 opens annots[2].
                                    if(index == 0) ViewArea(cluster.Area); else OnAnnotationCallout((EntityAnnotation)annots[index - 1]);
                                },
                                "Msg.OpenForm", "Cmd.Cancel",
                                new string[] { Localization.Get("Map.ViewArea") }.Concat(annots.Select(a => a.Title)).ToArray());
                        }
                        else
                        {
                            View.Form.MessageBox((index) => OnAnnotationCallout((EntityAnnotation)annots[index]),
                                "Msg.OpenForm", "Cmd.Cancel",
                                annots.Select(a => a.Title).ToArray());
                        }
                    }
                    else
                        ViewArea(cluster.Area);
                }
            }
        }

        protected virtual void OnAnnotationCallout(EntityAnnotation annotation)
        {
            FormManager.Instance.TryShowDetailDialog(annotation.Entity, View.Form);
        }

        /// <summary>
        /// A cluster with no width or height cannot be fitted, so the map centres on it at the
        /// selected zoom; otherwise its bounds are widened with InflateBy(0.05) and shown.
        /// </summary>
        private void ViewArea(GvmArea area)
        {
            if(area.LatitudeDelta == 0.0 || area.LongitudeDelta == 0.0)
            {
                var center = area.Center;
                View.SetCenter(center.Latitude, center.Longitude, _selectedZoomLevel, true);
            }
            else
            {
                area.InflateBy(0.05);
                View.SetRegion(area.SouthWest.Latitude, area.SouthWest.Longitude, area.NorthEast.Latitude, area.NorthEast.Longitude, true);
            }
        }

        /// <summary>
        /// Returns null without changing the map when the entity has no pin. With aggregation the
        /// pin is only remembered for the next flush, and the AnnotationSelected handler is removed
        /// before being added so it is never attached twice.
        /// </summary>
        protected EntityAnnotation SelectAnnotation(DynamicEntity entity)
        {
            EntityAnnotation ann = GetEntityAnnotation(entity);
            if(ann != null)
            {
                StopWatchingLocation();
                if(EnablePinAggregation)
                {
                    _annotationToSelect = ann;
                    View.AnnotationSelected -= OnAnnotationSelected;
                    View.AnnotationSelected += OnAnnotationSelected;
                }
                else
                {
                    MapView.Annotations.Add(ann);
                    MapView.SelectedAnnotation = ann;
                }
                MapView.SetCenter(ann.Latitude, ann.Longitude, _selectedZoomLevel, true);
            }
            return ann;
        }

        /// <summary>
        /// Keeps tracking while the target is selected, or while nothing is selected less than 1500
        /// ms after the last refresh, since a flush may briefly clear the selection; any other
        /// selection ends tracking.
        /// </summary>
        private void OnAnnotationSelected(object sender, MapAnnotationEventArgs e)
        {
            if(_annotationToSelect != e.Annotation && (e.Annotation != null || Environment.TickCount - _lastMapRefresh > 1500))
            {
                ((IMapView)sender).AnnotationSelected -= OnAnnotationSelected;
                _annotationToSelect = null;
            }
        }

        public abstract bool GetEntityLocation(DynamicEntity entity, out double lat, out double lon);

        public abstract EntityAnnotation GetEntityAnnotation(DynamicEntity entity);

        /// <summary>
        /// Entities without a pin are dropped. The pin query is lazy, so it is turned into a list
        /// before the analyzer gets it.
        /// </summary>
        private void AppendAnnotations(List<DynamicEntity> entities, bool canCleanup, bool hasMoreRecords)
        {
            if(entities.Count > 0)
            {
                IEnumerable<EntityAnnotation> annots = from entity in entities
                                                       let annot = GetEntityAnnotation(entity)
                                                       where annot != null
                                                       select annot;
                if(_AuditAnalyser != null)
                {
                    annots = annots.ToList();
                    _AuditAnalyser.ResolveAnnotations(annots);
                }
                else if(_enablePinAggregation)
                {
                    // Clusters are created on the first page and kept until ResetLastRegion or
                    // Clear.
                    if(_gvm == null)
                        _gvm = new GvmClusters(MaxKeepPins);
                    foreach(EntityAnnotation a in annots)
                        _gvm.Add(a.Weight, new GvmPoint(a.Latitude, a.Longitude), a);

                    // While more pages follow, the clusters are flushed at most every 3000 ms, so
                    // a long load shows progress without redrawing on each page.
                    if(hasMoreRecords && Environment.TickCount - _lastMapRefresh > 3000)
                        DisplayGvmResults();
                }
                else
                {
                    MapView.Annotations.AddRange(annots, true);
                }
            }
        }

        /// <summary>
        /// Restricts the subclass's queries to the entity's type and its primary key, then selects
        /// the match; when no query covers that type nothing happens. The search point (0, 0) does
        /// not matter, as only the one record can match.
        /// </summary>
        public void CenterEntity(IReference entity)
        {
            List<Fetch> fetch = new List<Fetch>();
            OnPrepareQueries(fetch, string.Empty, null, null);
            fetch.RemoveAll(f => f.Entity.Name != entity.EntityName);
            if(fetch.Count == 0)
                return;

            Fetch req = fetch[0];
            MetaEntity meta = req.Entity.Meta;
            req.Entity.Filter.Where(meta.PrimaryKeyName, entity.Id);

            ExecuteSearch(fetch, 0.0, 0.0);
        }

        /// <summary>
        /// Disposes the request and clears the caller's field, so a later call with the same field
        /// does nothing.
        /// </summary>
        private void ClearOnlineRequest(ref LoadRequest request)
        {
            if(request != null)
            {
                request.Dispose();
                request = null;
            }
        }

        public abstract void OnPrepareQueries(List<Fetch> requests, string searchText, double[] areaToLoad, double[] excludedArea);

        public class EntityAnnotation : MapAnnotation
        {
            private DynamicEntity _entity;

            public DynamicEntity Entity
            {
                get { return _entity; }
            }

            /// <summary>
            /// The hash mixes entity and coordinates as (e*37) ^ (lat*23) ^ (lon*47), since
            /// multiplication binds tighter than XOR.
            /// </summary>
            public EntityAnnotation(DynamicEntity entity, double lat, double lon, string title, string subTitle, string image, int color)
                : base(lat, lon, title, subTitle, image, color, true)
            {
                _entity = entity;
                _hashCode = entity.GetHashCode() * 37 ^ lat.GetHashCode() * 23 ^ lon.GetHashCode() * 47;
            }

            /// <summary>
            /// Differing hash codes reject quickly; equal ones are confirmed by entity equality and
            /// exact coordinates.
            /// </summary>
            public override bool Equals(object obj)
            {
                EntityAnnotation other = obj as EntityAnnotation;
                return other != null && _hashCode == other.GetHashCode() && _entity.Equals(other._entity) && other.Latitude == Latitude && other.Longitude == Longitude;
            }

            public override int GetHashCode()
            {
                return _hashCode;
            }
        }

        private LoadRequest m_mapSearchRequest;

        /// <summary>
        /// Keeps the nearest entity across all pages and fetches, and selects it once loading
        /// finishes.
        /// </summary>
        private class MapSearchRequest : MapRequest
        {
            private double m_lat;
            private double m_lon;
            private DynamicEntity m_bestMatch;
            private double m_minSqDiff;

            public MapSearchRequest(MapController form, List<Fetch> req, double lat, double lon, bool isOnline)
                : base(form, req, isOnline)
            {
                m_lat = lat;
                m_lon = lon;
                m_minSqDiff = double.MaxValue;
            }

            protected override void OnDataLoaded(List<DynamicEntity> entities, bool hasMoreRecords)
            {
                foreach(DynamicEntity entity in entities)
                    m_mapForm.FindNearestEntity(entity, ref m_bestMatch, ref m_minSqDiff, m_lat, m_lon);
            }

            protected override void OnCompleted()
            {
                base.OnCompleted();
                if(m_bestMatch != null)
                    m_mapForm.SelectAnnotation(m_bestMatch);
            }
        }

        private LoadRequest m_mapLoadRequest;

        /// <summary>
        /// Forwards each page to AppendAnnotations and ends with OnLoadCompleted; AddRequests can
        /// extend it while it runs.
        /// </summary>
        private class MapLoadRequest : MapRequest
        {
            /// <summary>
            /// True only for the first page delivered, passed on as AppendAnnotations' canCleanup
            /// argument.
            /// </summary>
            private bool _firstBunch;

            public MapLoadRequest(MapController form, List<Fetch> req, bool isOnline)
                : base(form, req, isOnline)
            {
                _firstBunch = true;
            }

            protected override void OnDataLoaded(List<DynamicEntity> entities, bool hasMoreRecords)
            {
                m_mapForm.AppendAnnotations(entities, _firstBunch, hasMoreRecords);
                _firstBunch = false;
            }

            protected override void OnCompleted()
            {
                base.OnCompleted();
                m_mapForm.OnLoadCompleted();
            }
        }

        /// <summary>
        /// Runs its fetches one after another, paging through each, and shows a wait indicator from
        /// the first send until completion, cancellation or error.
        /// </summary>
        private abstract class MapRequest : LoadRequest
        {
            protected MapController m_mapForm;
            private List<DynamicRepository> m_requests;
            private int m_currentRequest;
           
            private IDisposable m_wait;
            private int m_toLoad;
            private bool _completed;

            protected MapRequest(MapController form, List<Fetch> req, bool isOnline)
            {
                // Sending starts in the constructor, so creating the object issues the first page
                // request.
                m_requests = req.Select(fetch => new DynamicRepository(fetch)).ToList();
                m_mapForm = form;
                IsOnline = isOnline;
                SendRequest();
            }

            /// <summary>
            /// If the earlier fetches have finished, sending restarts with the newly queued ones;
            /// otherwise they run after the current one.
            /// </summary>
            public void AddRequests(List<Fetch> req)
            {
                m_requests.AddRange(req.Select(fetch => new DynamicRepository(fetch)));
                if(_completed)
                    SendRequest();
            }

            protected abstract void OnDataLoaded(List<DynamicEntity> entities, bool hasMoreRecords);

            protected virtual void OnCompleted()
            {
                HideWait();
            }

            private void HideWait()
            {
                if(m_wait != null)
                {
                    m_wait.Dispose();
                    m_wait = null;
                }
            }

            /// <summary>
            /// Each non-empty page lowers the record budget and is reported with hasMoreRecords
            /// true while more pages or fetches remain. On cancel or error the wait is hidden and
            /// the request is marked complete without calling OnCompleted.
            /// </summary>
            public override void Completed()
            {
                base.Completed();
                if(!Cancel && Result != null && Result.Count > 0)
                {
                    m_toLoad -= Result.Count;
                    OnDataLoaded(Result, HasMoreRecords || m_currentRequest < m_requests.Count);
                }
                if(!Cancel && Exception == null)
                {
                    if(!SendRequest())
                    {
                        _completed = true;
                        OnCompleted();
                    }
                }
                else
                {
                    HideWait();
                    _completed = true;
                }
            }

            /// <summary>
            /// Moves to the next fetch when the current one has no more pages or its budget is
            /// spent; returns false when no fetch is left. Pages are 200 records online and 1000
            /// offline, and each fetch may load up to 100 pages, e.g. 20,000 records online.
            /// </summary>
            private bool SendRequest()
            {
                if(!HasMoreRecords || m_toLoad <= 0)
                {
                    if(m_currentRequest < m_requests.Count)
                    {
                        DynamicRepository repository = m_requests[m_currentRequest];
                        Repository = repository;
                        IsDistinct = repository.Fetch.CheckNeedsDistinct();
                        Cookie = null;

                        string count = repository.Fetch.Count;
                        int countNum;
                        // A count attribute on the fetch, parsed with the invariant culture, caps
                        // the records loaded for it.
                        if(!string.IsNullOrEmpty(count) && int.TryParse(count, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out countNum))
                            MaxCount = countNum;
                        Page = 1;

                        PageSize = IsOnline ? 200 : 1000;
                        m_toLoad = PageSize * 100;
                        m_currentRequest++;
                    }
                    else
                        return false;
                }

                if(m_wait == null)
                    m_wait = m_mapForm.View.ShowWait();

                // HasMoreRecords and Result are cleared before queuing so Completed sees only what
                // this page returns.
                HasMoreRecords = false;
                Result = null;
                OnlineRepository.AddRequest(this, IsOnline);
                return true;
            }
        }
        
    }
}
