/*
 * Drives a map page in an embedded web view, with Google or Azure Maps chosen from the configured
 * keys. Calls from the app side become script calls on the page's bridge object. These calls are
 * queued until the page reports that it is ready, and then flushed in order. Page events come back
 * through named callbacks, which parse a semicolon-separated or JSON payload and forward the
 * result to the map view. Markers are kept in step with an annotation collection: the collection
 * calls back into this controller whenever it changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Renvaren.UI;
using Renvaren.UI.GVM;
using MobileCrm.Data.Logging.Usage;
using MobileCrm.Data;
using MobileCrm.UI;
using MobileCrm.UI.Controllers;

namespace MobileCrm.UI.Web
{
	public class HtmlMapController : WebController, IHtmlMapController, IMapAnnotationDelegete
	{
		/// <summary>
		/// Name of the page-side object that receives every script built by MakeScript.
		/// </summary>
		private const string JavascriptCommandBridgeObject = "CommandBridge";

		private readonly IJavascriptBridge _javascriptBridge;
		private readonly IHtmlMapView _mapView;
		private readonly MapProvider _provider;
		/// <summary>
		/// Scripts created before the page is ready, kept in call order; OnMapReady flushes them.
		/// </summary>
		private List<string> _pendingCommands = new List<string>();
		/// <summary>
		/// Set by OnMapReady and reset by Clear; while false, SendCommand queues instead of
		/// invoking.
		/// </summary>
		private bool _mapReady;
		/// <summary>
		/// NaN until the first valid location fix is stored by OnLocationUpdated.
		/// </summary>
		private double _currentLatitude = double.NaN;
		private double _currentLongitude = double.NaN;
		/// <summary>
		/// Maps each overlay button key to its click handler; created on the first AddOverlayButton
		/// call.
		/// </summary>
		private Dictionary<string, Action<int>> _overlayButtons;
		private ILocationService _locationService;
		/// <summary>
		/// Title for a one-shot current-location marker; the next usable location update consumes
		/// it.
		/// </summary>
		private string _centerCurrentLocation;

		/// <summary>
		/// Static, so polyline ids keep counting up across every controller in the process.
		/// </summary>
		private static int s_lastPolylineId;
		private bool _multiSelectMode;
		private HashSet<MapAnnotation> _selectedAnnotations = new HashSet<MapAnnotation>();
		private MapAnnotationCollection _annotations;

		/// <summary>
		/// Created lazily with this controller as its delegate, so adding, removing or updating
		/// annotations reaches the IMapAnnotationDelegete methods below.
		/// </summary>
		public MapAnnotationCollection Annotations => _annotations ?? (_annotations = new MapAnnotationCollection(this));

		public bool EnableVisualizations { get; set; }

		public static bool SupportsMapProvider(MapProvider provider, LoginInfo settings)
		{
			// Default counts as supported when either concrete provider has its keys: Google needs
			// both the API key and the map id, Azure Maps needs only its subscription key.
			return provider switch
			{
				MapProvider.Google => !string.IsNullOrEmpty(Platform.GoogleApiKey) && !string.IsNullOrEmpty(Platform.GoogleMapId),
				MapProvider.AzureMaps => !string.IsNullOrEmpty(settings.ProtectedSettings.ProjectSecrets.AzureMapsKey),
				MapProvider.Default => SupportsMapProvider(Renvaren.UI.MapProvider.Google, settings) || SupportsMapProvider(Renvaren.UI.MapProvider.AzureMaps, settings),
				_ => false,
			};
		}

		/// <summary>
		/// Private so that construction goes through Create, which also links the view back to this
		/// controller.
		/// </summary>
		private HtmlMapController(IHtmlMapView mapView, Renvaren.UI.MapProvider provider)
		{
			UsageLogger.LogFeature(nameof(HtmlMapController));
			_provider = provider;
			_mapView = mapView;
			View = mapView;
			// The bridge has to exist before RegisterCallbacks runs at the end, because that
			// method uses it.
			_javascriptBridge = mapView.CreateJavascriptBridge();

			string url = MakeLocalOrContentUrl("/MapView/index.html");
			Initialize(url);

			RegisterCallbacks();
		}

		/// <summary>
		/// Builds the controller and hands it to the view, so the view can call back into the same
		/// instance.
		/// </summary>
		public static IHtmlMapController Create(IHtmlMapView mapView, MapProvider provider)
		{
			var controller = new HtmlMapController(mapView, provider);
			mapView.SetMapController(controller);
			return controller;
		}

		protected override void Load(DynamicEntity entity)
		{
			// Drops scripts left from earlier content. The no-data message below is queued after
			// this clear, so it survives until the page is ready.
			_pendingCommands.Clear();
			if (string.IsNullOrEmpty(Platform.GoogleApiKey) || string.IsNullOrEmpty(Platform.GoogleMapId))
			{
				ShowNoData(Localization.Get("Alert.Err.MissingAppSecrets"));
			}

			base.Load(entity);
		}

		/// <summary>
		/// Resets readiness so later commands queue again until the next OnMapReady. It also
		/// detaches and disposes the location service, so MarkCurrentLocation will start a fresh
		/// one.
		/// </summary>
		protected override void Clear()
		{
			_mapReady = false;
			_pendingCommands.Clear();
			if (_locationService != null)
			{
				_locationService.LocationUpdated -= OnLocationUpdated;
				_locationService.Dispose();
				_locationService = null;
			}

			base.Clear();
		}

		/// <summary>
		/// Example: method "setZoom" and args "12" give "CommandBridge.setZoom(12)". Null args give
		/// "CommandBridge.setZoom()".
		/// </summary>
		private static string MakeScript(string method, string args)
		{
			return $"{JavascriptCommandBridgeObject}.{method}({args})";
		}

		private void SendCommand(string method, JsonNode args)
		{
			// A null node becomes an empty argument list. For example, SelectAnnotation with a
			// null annotation sends "CommandBridge.selectMarker()".
			string script = MakeScript(method, args?.ToJsonString());
			// Any command marks the controller as loaded, even one that is only queued.
			if (!IsLoaded)
				IsLoaded = true;
			// Runs the script at once only when the page has reported ready and the document has
			// loaded; otherwise it queues the script for PumpCommands.
			if (_mapReady && (_javascriptBridge?.IsDocumentLoaded ?? false))
				_javascriptBridge.InvokeScript(script, null, err => OnError(err));
			else
				_pendingCommands.Add(script);
		}

		private void PumpCommands()
		{
			// Takes a snapshot and clears the list first, so the loop walks a fixed copy. The
			// queue itself can change while the scripts are being invoked.
			var commands = _pendingCommands.ToArray();
			_pendingCommands.Clear();
			foreach (string cmd in commands)
				_javascriptBridge.InvokeScript(cmd, null, err => OnError(err));
		}

		private void OnError(string error)
		{
			_mapView?.Form?.SayText($"Map Error: {error}");
		}

		private void RegisterCallbacks()
		{
			// Each name here must match the name the page uses to call back; each handler receives
			// the page's payload string.
			_javascriptBridge.RegisterCallback("GetParams", GetParams);
			_javascriptBridge.RegisterCallback("OnMapReady", OnMapReady);
			_javascriptBridge.RegisterCallback("OnCenterChanged", OnCenterChanged);
			_javascriptBridge.RegisterCallback("OnRegionChanged", OnRegionChanged);
			_javascriptBridge.RegisterCallback("OnZoomChanged", OnZoomChanged);
			_javascriptBridge.RegisterCallback("OnAnnotationSelected", OnAnnotationSelected);
			_javascriptBridge.RegisterCallback("OnMultiSelectionChanged", OnMultiSelectionChanged);
			_javascriptBridge.RegisterCallback("OnAnnotationCallout", OnAnnotationCallout);
			_javascriptBridge.RegisterCallback("OnDirectionsFound", OnDirectionsFound);
			_javascriptBridge.RegisterCallback("OnOverlayButtonClick", OnOverlayButtonClick);
			_javascriptBridge.RegisterCallback("OnMapLongPress", OnMapLongPress);
			_javascriptBridge.RegisterCallback("OnMapPointSelected", OnMapPointSelected);
		}

		// Return map parameters
		private void GetParams(string data, Action<string> success, Action<string> failure)
		{
			JsonObject p = new JsonObject();

			p.Add("viewAreaCalloutButton", "Controls.arrow_right.png");
			p.Add("myLocationMarkerImage", "Controls.MyLocation.png");
			p.Add("selectionOverlayOff", "Controls.overlay_unselected.png");
			p.Add("selectionOverlayOn", "Controls.overlay_selected.png");
			p.Add("selectionOverlayIndeterminate", "Controls.overlay_indeterminate.png");

			// Azure Maps is used for the AzureMaps or Default provider only when its key is set.
			// Every other case falls through to Google below, including AzureMaps without a key.
			if (_provider == Renvaren.UI.MapProvider.AzureMaps || _provider == Renvaren.UI.MapProvider.Default)
			{
				if (!string.IsNullOrEmpty(Configuration.Instance.Settings.ProtectedSettings.ProjectSecrets.AzureMapsKey))
				{
					p.Add("provider", "AzureMaps");
					p.Add("subscriptionKey", Configuration.Instance.Settings.ProtectedSettings.ProjectSecrets.AzureMapsKey);
				}
			}
			if (!p.ContainsKey("provider"))
			{
				p.Add("provider", "Google");
				p.Add("apiKey", Platform.GoogleApiKey);
				p.Add("mapId", Platform.GoogleMapId);
				if (EnableVisualizations)
				{
					// The flag is added only when true and only for Google, so the page sees it as
					// absent otherwise.
					p.Add("enableVisualizations", EnableVisualizations);
				}
			}

			success(p.ToJsonString());
		}

		// JS map is ready
		private void OnMapReady(string data, Action<string> success, Action<string> failure)
		{
			// Set before the button is added, so the satellite button command is not queued behind
			// older commands if the document is loaded. PumpCommands then sends the queued ones in
			// their original order.
			_mapReady = true;

			// The page reports the button state as an int, and the handler passes it straight back
			// as the setSatelliteMode argument. For example, state 1 sends
			// "CommandBridge.setSatelliteMode(1)".
			AddOverlayButton("SatelliteMode", 0, state => SendCommand("setSatelliteMode", state), "Controls.Satellite.png", "Controls.Map.png");

			PumpCommands();
		}

		// JS map center changed
		void OnCenterChanged(string data, Action<string> success, Action<string> failure)
		{
			// Expects "lat;lng" with invariant-culture numbers, such as "47.5;19.04". A null
			// payload, or one with any other count of parts, is ignored.
			string[] dataVals = data?.Split(';');
			if (dataVals != null && dataVals.Length == 2) // latitude;longitude
			{
				var invCulture = CultureInfo.InvariantCulture;
				_mapView?.OnCenterChanged(double.Parse(dataVals[0], invCulture), double.Parse(dataVals[1], invCulture));
			}
		}

		// JS map region changed
		void OnRegionChanged(string data, Action<string> success, Action<string> failure)
		{
			// Expects four invariant-culture numbers, in the order minimum latitude, minimum
			// longitude, maximum latitude, maximum longitude.
			string[] dataVals = data?.Split(';');
			if (dataVals != null && dataVals.Length == 4) // minLat;minLng;maxLat;maxLng
			{
				var invCulture = CultureInfo.InvariantCulture;
				_mapView?.OnRegionChanged(double.Parse(dataVals[0], invCulture), double.Parse(dataVals[1], invCulture), double.Parse(dataVals[2], invCulture), double.Parse(dataVals[3], invCulture));
			}
		}

		// JS map zoom changed
		void OnZoomChanged(string data, Action<string> success, Action<string> failure)
		{
			if (string.IsNullOrEmpty(data)) return;

			// Payload shape: {"pinSpan":{"latitude":..,"longitude":..},"zoom":..}. Each part is
			// applied only if present.
			JsonNode jData = JsonNode.Parse(data);

			if (jData["pinSpan"] is JsonObject jSpan)
			{
				if (jSpan["latitude"] is JsonValue jLat)
				{
					if (jSpan["longitude"] is JsonValue jLong)
					{
						// The span is stored even when there is no view.
						SignificantDistance = new GvmPoint((double)jLat, (double)jLong);
					}
				}
			}
			if (_mapView != null)
			{
				if (jData["zoom"] is JsonValue jZoom)
				{
					// The zoom is read as a double and truncated, so 12.7 becomes 12.
					_mapView.OnZoomChanged((int)(double)jZoom);
				}
			}
		}

		// JS map selected annotation
		void OnAnnotationSelected(string data, Action<string> success, Action<string> failure)
		{
			// A null payload means the page cleared its selection, so the selection is reset and
			// the view is told with null. An id that matches no annotation changes nothing.
			if (data != null)
			{
				var annotation = GetAnnotation(data);
				if (annotation != null)
				{
					SelectedAnnotation = annotation;
					_mapView.OnAnnotationSelected(annotation);
				}
			}
			else
			{
				SelectedAnnotation = null;
				_mapView.OnAnnotationSelected(null);
			}
		}

		void OnMultiSelectionChanged(string data, Action<string> success, Action<string> failure)
		{
			if (data != null)
			{
				// Expects {"ids":[...]}. Each listed annotation has its selection toggled; ids
				// that match no annotation are skipped, and the view is notified once after all of
				// them are handled.
				if (JsonNode.Parse(data) is JsonObject args && args["ids"] is JsonArray selectors)
				{
					foreach (JsonValue selector in selectors)
					{
						MapAnnotation annotation = GetAnnotation((string)selector);
						if (annotation != null)
						{
							annotation.ToggleSelection(_selectedAnnotations);
						}
					}
					_mapView.OnMultiSelectionChanged();
				}
			}
		}

		// JS map annotation callout was clicked
		void OnAnnotationCallout(string data, Action<string> success, Action<string> failure)
		{
			if (data != null)
			{
				var annotation = GetAnnotation(data);
				if (annotation != null)
				{
					_mapView.OnAnnotationClick(annotation);
				}
			}
		}

		// JS map directions found
		void OnDirectionsFound(string data, Action<string> success, Action<string> failure)
		{
			if (data != null)
			{
				// The payload is a JSON array of steps, and a missing distance or duration counts
				// as 0. For example, [{"distance":100,"duration":20},{"distance":250}] gives a
				// total distance of 350 and a total time of 20.
				var steps = ((JsonArray)JsonNode.Parse(data)).Cast<JsonObject>().Select(step => new MapRouteStep
				{
					Distance = (step["distance"] as JsonValue)?.GetValue<int>() ?? 0,
					TravelTime = (step["duration"] as JsonValue)?.GetValue<int>() ?? 0,
				}).ToArray();

				_mapView?.OnDirectionsFound(new MapDirectionsFoundArgs
				{
					Steps = steps,
					TotalDistance = steps.Sum(step => step.Distance),
					TotalTime = steps.Sum(step => step.TravelTime),
				});
			}
		}

		void IHtmlMapController.SelectAnnotation(MapAnnotation annotation)
		{
			SendCommand("selectMarker", JsonValue.Create(GetAnnotationId(annotation)));
		}

		public void AddOverlayButton(string key, int priority, Action<int> clickHandler, params string[] stateImages)
		{
			// Registering a key that already exists replaces its handler, and a second add command
			// is still sent.
			_overlayButtons ??= new Dictionary<string, Action<int>>();

			// Without images, the key names its only image. For example, key "Layers" gives
			// "Controls.Layers.png".
			if (stateImages == null || stateImages.Length < 1) stateImages = new[] { "Controls." + key + ".png" };

			_overlayButtons[key] = clickHandler;

			var args = new JsonObject
			{
				new KeyValuePair<string, JsonNode>("key", key),
				new KeyValuePair<string, JsonNode>("priority", priority),
				new KeyValuePair<string, JsonNode>("stateImages", new JsonArray(stateImages.Select(i => JsonValue.Create(i)).ToArray())),
			};

			SendCommand("addOverlayButton", args);
		}

		void IHtmlMapController.RemoveOverlayButton(string image)
		{
			// The argument is used as the button key, both for the local handler table and for the
			// page.
			_overlayButtons?.Remove(image);

			SendCommand("removeOverlayButton", new JsonObject { new KeyValuePair<string, JsonNode>("key", image) });
		}

		void OnOverlayButtonClick(string data, Action<string> success, Action<string> failure)
		{
			if (_mapView != null)
			{
				// Payload example: {"key":"SatelliteMode","state":1}. The handler is called only
				// for a registered key with a non-null handler.
				if (JsonNode.Parse(data) is JsonObject args && _overlayButtons.TryGetValue((string)args["key"], out var handler) && handler != null)
				{
					handler((int)args["state"]);
				}
			}
		}

		public GvmPoint SignificantDistance { get; set; }

		// Set center of the map
		void IHtmlMapController.SetCenter(double latitude, double longitude, int zoomLevel)
		{
			var args = new JsonObject
			{
				new KeyValuePair<string, JsonNode>("latitude", latitude),
				new KeyValuePair<string, JsonNode>("longitude", longitude),
				new KeyValuePair<string, JsonNode>("zoomLevel", zoomLevel),
			};

			SendCommand("setCenter", args);
		}

		// Set region of the map
		void IHtmlMapController.SetRegion(double minLat, double minLng, double maxLat, double maxLng)
		{
			var args = new JsonObject
			{
				new KeyValuePair<string, JsonNode>("minLat", minLat),
				new KeyValuePair<string, JsonNode>("minLng", minLng),
				new KeyValuePair<string, JsonNode>("maxLat", maxLat),
				new KeyValuePair<string, JsonNode>("maxLng", maxLng),
			};

			SendCommand("setRegion", args);
		}

		// Mark and center current location
		void IHtmlMapController.MarkCurrentLocation(string title)
		{
			// Starts the location service once. Later calls only replace the pending title, which
			// OnLocationUpdated uses on its next usable fix.
			if (_locationService == null)
			{
				_locationService = Platform.GetService<ILocationService>();
				_locationService.LocationUpdated += OnLocationUpdated;
				_locationService.Start();
			}
			_centerCurrentLocation = title;
		}

		private void OnLocationUpdated(object sender, EventArgs e)
		{
			if (_locationService != null)
			{
				double latitude = _locationService.Latitude;
				double longitude = _locationService.Longitude;
				if (latitude != _currentLatitude || longitude != _currentLatitude)
				{
					// NaN coordinates are ignored and leave the stored position unchanged.
					if (!double.IsNaN(latitude) && !double.IsNaN(longitude))
					{
						_currentLatitude = latitude;
						_currentLongitude = longitude;
						// A reading of 0,0 with an error description means no fix yet. The values
						// are stored above, but the view and page are not told.
						if (latitude == 0 && longitude == 0 && !string.IsNullOrEmpty(_locationService.ErrorDescription))
						{
							return; // Location not yet determined
						}
						_mapView?.OnCurrentLocationChanged(latitude, longitude);
						// The first usable fix after MarkCurrentLocation places a titled marker
						// and clears the title. Later fixes only move the marker.
						if (!string.IsNullOrEmpty(_centerCurrentLocation))
						{
							string title = _centerCurrentLocation;
							_centerCurrentLocation = null;
							var args = new JsonObject
							{
								new KeyValuePair<string, JsonNode>("title", title),
								new KeyValuePair<string, JsonNode>("latitude", latitude),
								new KeyValuePair<string, JsonNode>("longitude", longitude),
							};

							SendCommand("markCurrentLocation", args);
						}
						else
						{
							var args = new JsonObject
							{
								new KeyValuePair<string, JsonNode>("latitude", latitude),
								new KeyValuePair<string, JsonNode>("longitude", longitude),
							};

							SendCommand("moveCurrentLocation", args);
						}
					}
				}
			}
		}

		// Set zoom level
		void IHtmlMapController.SetZoom(int zoom)
		{
			SendCommand("setZoom", zoom);
		}

		// Pass selected map point
		void IHtmlMapController.GrabTouch(Action<double, double> handler)
		{
			// Unlike SendCommand, nothing is queued here: before the page is ready the call does
			// nothing and the handler is never invoked.
			if (_mapReady)
			{
				string script = MakeScript("grabTouch", string.Empty);
				_javascriptBridge.InvokeScriptWithAsyncResult(script, (result, error) =>
				{
					if (_mapView != null)
					{
						// The result must be "lat;lng". A parsed point goes to the handler and
						// skips the error report; any other result reports only a non-empty error.
						if (result is string res)
						{
							string[] dataVals = res.Split(';');
							if (dataVals.Length == 2) // latitude;longitude
							{
								var invCulture = CultureInfo.InvariantCulture;
								handler?.Invoke(double.Parse(dataVals[0], invCulture), double.Parse(dataVals[1], invCulture));
								return;
							}
						}
					}
					if (!string.IsNullOrEmpty(error))
					{
						OnError(error);
					}
				});
			}
		}

		// Select desired location on the map
		void IHtmlMapController.SelectPointOnMap(double latitude, double longitude, string message)
		{
			var args = new JsonObject
			{
				new KeyValuePair<string, JsonNode>("latitude", latitude),
				new KeyValuePair<string, JsonNode>("longitude", longitude),
				new KeyValuePair<string, JsonNode>("message", message),
			};

			SendCommand("selectPointOnMap", args);
		}

		private void OnMapLongPress(string data, Action<string> success, Action<string> failure)
		{
			if (_mapView != null && data != null)
			{
				if (JsonNode.Parse(data) is JsonObject jData)
				{
					if (jData["latitude"] is JsonValue jLat)
					{
						if (jData["longitude"] is JsonValue jLong)
						{
							_mapView?.OnMapLongPress(new LongPressEventArgs
							{
								Latitude = (double)jLat,
								Longitude = (double)jLong,
							});
						}
					}
				}
			}
		}

		private void OnMapPointSelected(string data, Action<string> success, Action<string> failure)
		{
			if (_mapView != null && data != null)
			{
				if (JsonNode.Parse(data) is JsonObject jData)
				{
					if (jData["latitude"] is JsonValue jLat)
					{
						if (jData["longitude"] is JsonValue jLong)
						{
							_mapView?.OnMapPointSelected(new LongPressEventArgs
							{
								Latitude = (double)jLat,
								Longitude = (double)jLong,
							});
						}
					}
				}
			}
		}

		public void ShowNoData(string message)
		{
			// Goes through the queue, so a message sent during Load is shown once the page becomes
			// ready.
			SendCommand("showNoData", new JsonObject { new KeyValuePair<string, JsonNode>("message", message) });
		}

		void IHtmlMapController.ShowHeatMap(double[] coordinates)
		{
			SendCommand("showHeatMap", CoordinatesToJson(coordinates));
		}

		/// <summary>
		/// Turns a flat array into pairs. For example, [1,2,3,4] becomes [[1,2],[3,4]].
		/// </summary>
		private static JsonArray CoordinatesToJson(double[] coordinates)
		{
			var list = new List<JsonArray>();
			for (int i = 0; i < coordinates.Length; i += 2)
			{
				list.Add(new JsonArray(JsonValue.Create(coordinates[i]), JsonValue.Create(coordinates[i + 1])));
			}
			JsonNode[] points = list.ToArray();
			return new JsonArray(points);
		}

		void IHtmlMapController.ShowDirections(bool showRegion, double[] coordinates)
		{
			var args = new JsonObject()
			{
				new KeyValuePair<string, JsonNode>("showRegion", showRegion)
			};
			// Coordinates are optional; without them the page receives only the showRegion flag.
			if (coordinates != null && coordinates.Length > 0)
			{
				args["coordinates"] = CoordinatesToJson(coordinates);
			}
			SendCommand("showDirections", args);
		}

		private static string GenPolylineId(int id)
		{
			return $"PLID_{id}";
		}

		/// <summary>
		/// Writes the color as at least six uppercase hex digits. For example, 255 gives "#0000FF"
		/// and 0xFF8000 gives "#FF8000".
		/// </summary>
		private static string ColorToCSS(int color)
		{
			return string.Format("#{0:X6}", color);
		}

		object IHtmlMapController.AppendPolyline(double[] coordinates, int color)
		{
			// A polyline needs at least two points, which is four numbers in lat/lng pairs.
			// Anything shorter, or of odd length, returns null and sends nothing.
			if (coordinates == null || coordinates.Length < 4 || coordinates.Length % 2 != 0) return null;

			// Pre-increment makes the first id "PLID_1". The returned id is what RemovePolyline
			// casts back to a string.
			string id = GenPolylineId(++s_lastPolylineId);

			var args = new JsonObject
			{
				new KeyValuePair<string, JsonNode>("id", id),
				new KeyValuePair<string, JsonNode>("coordinates", CoordinatesToJson(coordinates)),
				new KeyValuePair<string, JsonNode>("color", ColorToCSS(color)),
			};

			SendCommand("appendPolyline", args);

			return id;
		}

		void IHtmlMapController.RemovePolyline(object id)
		{
			SendCommand("removePolyline", new JsonObject { new KeyValuePair<string, JsonNode>("id", (string)id) });
		}

		void IHtmlMapController.SetMultiSelectMode(bool active)
		{
			_multiSelectMode = active;
			SendCommand("setMultiSelectMode", JsonValue.Create(active));
			// Leaving multi-select empties the local set without notifying the view;
			// ClearSelection notifies it.
			if (!active)
			{
				_selectedAnnotations.Clear();
			}
		}

		IEnumerable<MapAnnotation> IHtmlMapController.GetSelectedAnnotations()
		{
			return _selectedAnnotations;
		}

		void IHtmlMapController.ClearSelection()
		{
			// The view hears about this only when something was actually selected. The single
			// selection is reset either way.
			if (_selectedAnnotations.Count > 0)
			{
				_selectedAnnotations.Clear();
				_mapView.OnMultiSelectionChanged();
			}
			SelectedAnnotation = null;
		}

		public MapAnnotation SelectedAnnotation { get; set; }

		/// <summary>
		/// Marker ids live in the annotation's UIElement. An id is made from the hash code the
		/// first time it is needed, for example "MID_1A2B3C", and reused after that.
		/// </summary>
		private string GetAnnotationId(MapAnnotation annotation)
		{
			if (annotation == null) return null;
			string tag = (string)annotation.UIElement;
			if (tag == null)
			{
				tag = $"MID_{annotation.GetHashCode():X}";
				annotation.UIElement = tag;
			}
			return tag;
		}

		private MapAnnotation GetAnnotation(string id)
		{
			// A linear search over the collection. It also assigns ids to annotations that do not
			// have one yet, and returns null if the collection was never created.
			return _annotations?.FirstOrDefault(ann => id.Equals(GetAnnotationId(ann)));
		}

		// Add markers to the map
		void IMapAnnotationDelegete.OnAnnotationsAdded(IList<MapAnnotation> annotations)
		{
			var args = new JsonArray();

			foreach (var annotation in annotations)
			{
				var markerArgs = AnnotationToJson(annotation);
				args.Add(markerArgs);
			}

			// An empty batch sends no command.
			if (args.Count > 0)
				SendCommand("appendMarkers", args);
		}

		private JsonObject AnnotationToJson(MapAnnotation annotation)
		{
			var marker = new JsonObject(){
				new KeyValuePair<string, JsonNode>("id", GetAnnotationId(annotation)),
				new KeyValuePair<string, JsonNode>("latitude", annotation.Latitude),
				new KeyValuePair<string, JsonNode>("longitude", annotation.Longitude),
				new KeyValuePair<string, JsonNode>("title", annotation.Title),
				new KeyValuePair<string, JsonNode>("subtitle", annotation.Subtitle),
				new KeyValuePair<string, JsonNode>("label", annotation.MarkerLabel),
				new KeyValuePair<string, JsonNode>("image", annotation.MarkerImage ?? "Controls.pinRed.png"),
			};
			if (annotation.HasCallout)
			{
				marker["callout"] = annotation.CalloutCommand ?? "Cmd.Info.png";
			}
			// Three-state selection: not selected gives false, selected but indeterminate gives
			// null, and fully selected gives true.
			bool? selected = annotation.IsAnnotationSelected(_selectedAnnotations, out bool indeterminate) ? indeterminate ? null : true : false;
			marker.Add("selected", JsonValue.Create(selected));
			// For a cluster, the page also gets its bounds as [southwest latitude, southwest
			// longitude, northeast latitude, northeast longitude].
			if (annotation is MapAnnotationCluster cluster)
			{
				var area = cluster.Area;
				var sw = area.SouthWest;
				var ne = area.NorthEast;

				var cfg = new JsonObject {
					new KeyValuePair<string, JsonNode>("area", new JsonArray(sw.Latitude, sw.Longitude, ne.Latitude, ne.Longitude)),
				};
				marker.Add("cluster", cfg);
			}
			return marker;
		}

		// This delegate is called when an annotation is removed from the specified collection
		void IMapAnnotationDelegete.OnAnnotationRemoved(MapAnnotation annotation)
		{
			// All annotations removed
			if (annotation == null)
			{
				// A null annotation stands for removing every annotation, and the page is told
				// with a single command.
				SendCommand("deleteAllMarkers", JsonValue.Create(string.Empty));
				return;
			}
			SendCommand("deleteMarker", JsonValue.Create(GetAnnotationId(annotation)));
		}

		// This delegate is called when an annotation in the annotation collection changes
		void IMapAnnotationDelegete.UpdateAnnotation(MapAnnotation oldAnnotation, MapAnnotation annotation)
		{
			// The old marker id moves to the new annotation, so the page updates the same marker.
			// This happens even when no command is sent.
			object tag = oldAnnotation.UIElement;
			annotation.UIElement = tag;
			// Before the page is ready, updates are not queued; the id is carried over but the
			// page is not told.
			if (_mapView != null && _mapReady && annotation != null)
			{
				var marker = AnnotationToJson(annotation);
				// drop unchanged properties
				if (oldAnnotation.Latitude == annotation.Latitude && oldAnnotation.Longitude == annotation.Longitude)
				{
					marker.Remove("latitude");
					marker.Remove("longitude");
				}
				if (oldAnnotation.MarkerImage == annotation.MarkerImage)
				{
					marker.Remove("image");
				}
				if (oldAnnotation.CalloutCommand == annotation.CalloutCommand)
				{
					marker.Remove("callout");
				}
				// Title, subtitle, label and selection are always sent. Position, image and
				// callout are sent only when they changed.
				SendCommand("updateMarker", marker);
			}
		}
	}
}
