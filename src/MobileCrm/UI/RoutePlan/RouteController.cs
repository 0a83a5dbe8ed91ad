/*
 * Plans one day's visit route on a map. Setup reads a line-by-line configuration that names the
 * visit entity, its fields, its statuses and the related entities whose records can be added as
 * visits. On each load or day change, the per-user settings (start and end locations, start time,
 * custom locations) are loaded first. Then the day's visits are fetched and kept in visit order in
 * _myRoute. Adding, dragging, reordering, optimizing or completing a visit recalculates start and
 * end times and requests directions from the map view; a request made while loading is recorded
 * and replayed in OnLoadCompleted. Save sends visits, completions and settings in one batch,
 * optionally after a hidden web view validates it, and Load subscribes the event handlers that
 * Clear removes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Json;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Renvaren.Common;
using Renvaren.UI;
using MobileCrm;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Logging;
using MobileCrm.Data.Logging.Usage;
using MobileCrm.Data.Online;
using MobileCrm.Data.RouteOptimization.OpeningHours;
using MobileCrm.Data.WebService.Salesforce;
using MobileCrm.UI.Calendar;
using MobileCrm.UI.Controllers;
using MobileCrm.UI.Workflow;
using Renvaren.Workflow;
using FetchAttribute = MobileCrm.Data.FetchXml.Attribute;
using FetchEntity = MobileCrm.Data.FetchXml.Entity;

namespace MobileCrm.UI.RoutePlan
{
	/// <summary>
	/// The map shows the route's visits and the records of the related entity maps, which can be
	/// added to the route. Visit order is kept in _myRoute, not in the map annotations, and the pin
	/// labels are derived from that order.
	/// </summary>
	public class RouteController : MapController
	{
		/// <summary>
		/// Controls how directions are refreshed and it's map location after the refresh is complete.
		/// </summary>
		[Flags]
		private enum DirectionsRequest
		{
			/// <summary>
			/// Values are combined with |= and tested with &gt; None in OnLoadCompleted;
			/// RefreshAndMove also makes the refresh fit the map region to the route, and once set
			/// it stays set until the refresh runs.
			/// </summary>
			None = 0,
			Refresh = 1,
			RefreshAndMove = 2
		}

		/// <summary>
		/// Device-stored settings used when server-side user settings are not supported. The
		/// controller writes the location and last start/end setters through its own properties.
		/// </summary>
		public interface IRouteSettings
		{
			string HomeLocation { get; set; }
			string WorkLocation { get; set; }
			string CustomLocations { get; set; }

			/// <summary>
			/// Start and end option numbers as SetStartEndLocation reads them: 0 none, 1 home, 2
			/// work, and 3 or more a custom location key.
			/// </summary>
			int? LastRouteStart { get; set; }
			int? LastRouteEnd { get; set; }

			bool UseMetricSystem { get; }
			string DefaultEntityName { get; }
			string DefaultStatusField { get; }
			string DefaultOrganizerField { get; }
			int DefaultCompletedStatus { get; }
			int DefaultCanceledStatus { get; }

			/// <summary>
			/// Called before a new visit is finished when a record type must be chosen; the action
			/// continues the creation after the choice.
			/// </summary>
			void SetSelectedRecordType(DynamicEntity entity, Action onDone);
		}

		/// <summary>
		/// Stored as JSON in the global user settings under OptimizationSettingsKey, with all three
		/// values written as quoted strings.
		/// </summary>
		public sealed class RouteOptimizationSettings : IJsonSerializable
		{
			public RouteOptimizationSettings(int visitBufferMinutes, int visitRoundUpMinutes, bool allowDepartureTimeChange)
			{
				VisitBufferMinutes = visitBufferMinutes;
				VisitRoundUpMinutes = visitRoundUpMinutes;
				AllowDepartureTimeChange = allowDepartureTimeChange;
			}

			public int VisitBufferMinutes { get; set; }
			public int VisitRoundUpMinutes { get; set; }
			public bool AllowDepartureTimeChange { get; set; }

			/// <summary>
			/// Used for each key missing in FromJson and whenever nothing is stored or parsing
			/// fails; the OptimizationSettings getter can return this same instance.
			/// </summary>
			public static readonly RouteOptimizationSettings Default = new RouteOptimizationSettings(10, 5, false);

			public static RouteOptimizationSettings FromJson(string json)
			{
				// Each numeric value is cast to string and parsed invariantly, so it must be
				// quoted text as ToJson writes it; a non-string or non-numeric value throws, and
				// the OptimizationSettings getter catches that and falls back to the defaults.
				var dict = JsonParser.ParseAsDictionary(json);

				var visitBufferMinutes = dict.TryGetValue("visitBuffer", out var buf) ? int.Parse((string)buf, CultureInfo.InvariantCulture) : Default.VisitBufferMinutes;
				var visitRoundUpMinutes = dict.TryGetValue("visitRoundUp", out var rnd) ? int.Parse((string)rnd, CultureInfo.InvariantCulture) : Default.VisitRoundUpMinutes;
				// The comparison is on ToString().ToLower(), so "True" and "true" both enable the
				// option and any other text disables it.
				var allowDeapartureTimeChange = dict.TryGetValue("departureChange", out var ch) ? ch.ToString().ToLower() == "true" : Default.AllowDepartureTimeChange;

				return new RouteOptimizationSettings(visitBufferMinutes, visitRoundUpMinutes, allowDeapartureTimeChange);
			}

			public string ToJson()
			{
				var changeOption = AllowDepartureTimeChange ? "true" : "false";
				// With the defaults this produces {"visitBuffer":"10", "visitRoundUp":"5",
				// "departureChange":"false"}, which FromJson reads back unchanged.
				return $"{{\"visitBuffer\":\"{VisitBufferMinutes}\", \"visitRoundUp\":\"{VisitRoundUpMinutes}\", \"departureChange\":\"{changeOption}\"}}";
			}
		}

		private const string RouteAnnotationImage = "Controls.pinGrey.png";
		/// <summary>
		/// Minutes added to DefaultDuration when computing the end of a newly created visit in
		/// FinishCreatingNewRoutePlanEntity.
		/// </summary>
		private const int FallbackTravelTime = 10;
		private FilterGroup _filterGroup;
		private List<EntityMap> _relatedMaps;
		private readonly RouteIFrame _routeIFrame;
		private readonly IRouteSettings _routeSettings;
		/// <summary>
		/// Read once at construction; together with a non-checkbox status field that has string
		/// options it selects the string-status path (IsStringListStatus).
		/// </summary>
		private readonly bool _isSalesforceConnected = Configuration.Instance.Settings.IsConnectedToSalesforce;
		public TimeSpan DefaultStartHour { get; set; }
		private int DefaultDuration { get; set; }
		private bool _loadingEntities;
		/// <summary>
		/// Directions requests made while entities or the route were loading; RefreshDirections
		/// resets it to None.
		/// </summary>
		private DirectionsRequest _refreshDirectionsPending;
		private List<DynamicEntity> _myRoute;
		private List<DynamicEntity> _completedList;
		private MapDirectionsFoundArgs _directions;
		/// <summary>
		/// Static, so the last device position is shared by every controller instance and kept
		/// across Clear; it is the fallback whenever no start or end option gives coordinates.
		/// </summary>
		private static double[] _currentLocation;
		/// <summary>
		/// [lat, lon] of the chosen start and end options, or null for option 0 or a location that
		/// does not parse.
		/// </summary>
		private double[] _startLocation, _endLocation;

		private MetaEntity _routeEntity;
		private string _statusField, _lookupField;
		/// <summary>
		/// Status values that take a visit off the route: the fetch excludes them, the completion
		/// menu lists them, and an update that sets one of them removes the visit.
		/// </summary>
		private string[] _statusDeletedValues;
		private bool _disableCompletion, _startAtWork, _userOwnedRecordsOnly;
		/// <summary>
		/// String-list options of the status field sorted by Value; in string-status mode a status
		/// number is an index into this list.
		/// </summary>
		private List<KeyValuePair<string, string>> _customTranslatedOptions;
		/// <summary>
		/// The user's answer about removing today's past fixed visits; null means not asked yet for
		/// this day, and both ChangeRouteDay and Clear reset it.
		/// </summary>
		private bool? _removeTodayPastFixedAppointments;
		/// <summary>
		/// One-shot flag consumed by the next OnDirectionsFound, which then snaps travel times to
		/// the planned visit starts.
		/// </summary>
		private bool _fixArrivalTimesInDirections;

		private bool IsStringListStatus
		{
			// True only when connected to Salesforce, the status field is not the iscompleted
			// checkbox, and SetupStatusFields loaded string options for it.
			get { return _isSalesforceConnected && !_statusField.Equals("renvaren_iscompleted__c") && _customTranslatedOptions != null; }
		}
		/// <summary>
		/// Non-null while a load is in flight; RequestDirectionsRefresh defers while it is set, and
		/// DiscardChanges disposes it.
		/// </summary>
		private LoadRequest m_loadRequest;
		/// <summary>
		/// Non-null while a save is in flight, which is what Saving reports and what makes Save
		/// skip a second call.
		/// </summary>
		private SaveRequest m_saveRequest;
		/// <summary>
		/// Latitude and longitude attributes of the joined related entities in pairs, latitude at
		/// even indexes; PrepareRouteFetch fills it and GetRouteEntityLocation uses the first pair
		/// with both values.
		/// </summary>
		private FetchAttribute[] _relatedLinksGpsAttrs;
		/// <summary>
		/// Current value of each header filter field by name; the fetch filters on it, new visits
		/// copy it, and an "ownerid" value selects whose day settings are loaded.
		/// </summary>
		private Dictionary<string, object> _filterFields = new Dictionary<string, object>();
		/// <summary>
		/// Always a midnight date, because the RouteDay setter keeps only the date part; the fetch
		/// takes starts in [day, day + 1).
		/// </summary>
		private DateTime _routeDay = DateTime.Today;
		/// <summary>
		/// Work location from the legacy configuration lines, used only when neither the day
		/// settings nor the stored setting give one.
		/// </summary>
		private string _homeLocation, _workLocation, _defaultWorkLocation;
		internal const string OptimizationSettingsKey = "RouteOptimizationSettings";
		private RouteOptimizationSettings _optimizationSettings;
		private const string CustomLocationsSettingsKey = "CustomLocations";
		private IDictionary<string, object> _customLocations;
		/// <summary>
		/// Start and end options loaded from the day's settings; null falls back to the stored last
		/// option in RouteStart and RouteEnd.
		/// </summary>
		private int? _routeStart, _routeEnd;
		/// <summary>
		/// Hidden web view running the configured script URL; while loaded it validates saves and
		/// receives route events through the bridge methods.
		/// </summary>
		private WebController _hiddenIFrame;

		private readonly string _title;

		/// <summary>
		/// The title leads the form caption, before the route day.
		/// </summary>
		public RouteController(string title, RouteIFrame routeIFrame, IRouteSettings routeSettings)
			: this(routeIFrame, routeSettings)
		{
			_title = title;
		}

		/// <summary>
		/// Defaults of 8:00 start and 30-minute visit length, which Setup may override from the
		/// legacy configuration lines; pin aggregation and expansion are off so each visit keeps
		/// its own numbered pin.
		/// </summary>
		public RouteController(RouteIFrame routeIFrame, IRouteSettings routeSettings)
		{
			_routeIFrame = routeIFrame;
			_routeSettings = routeSettings;
			DefaultStartHour = TimeSpan.FromHours(8);
			DefaultDuration = 30;

			EnablePinAggregation = false;
			EnablePinExpansion = false;
		}

		/// <summary>
		/// Serialized for the route web view in visit order. ReorderWaypoints, OnRouteLoaded and
		/// CleanupPastFixedVisitsAsync replace the list object, so a reference taken earlier can go
		/// stale.
		/// </summary>
		[JsonProperty]
		public List<DynamicEntity> MyRoute
		{
			get { return _myRoute; }
		}

		/// <summary>
		/// Visits whose status CompleteEntity changed: they are off the route but saved with it,
		/// and the list is cleared after a successful save.
		/// </summary>
		[JsonProperty]
		public List<DynamicEntity> CompletedEntities
		{
			get { return _completedList; }
		}

		[JsonProperty]
		public string RouteEntityName
		{
			get { return _routeEntity.Name; }
		}

		/// <summary>
		/// Only the date part is compared and kept. With unsaved changes the user is asked first:
		/// answer 0 saves and then switches, and any other answer drops the day settings and
		/// switches without saving.
		/// </summary>
		[JsonProperty]
		public DateTime RouteDay
		{
			get { return _routeDay; }
			set
			{
				// when we get this value from js, we end up with hours and minutes
				var newDate = value.Date;
				if (newDate != _routeDay)
				{
					if (IsDirty)
					{
						View.Form.AskSave((int r) =>
						{
							if (r == 0)
								Save(() => ChangeRouteDay(newDate));
							else
							{
								// Dropping the cached day settings keeps their unsaved values out
								// of later saves; ChangeRouteDay then loads the new day's
								// settings.
								_dayUserSettings = null;
								ChangeRouteDay(newDate);
							}
						});
					}
					else
						ChangeRouteDay(newDate);
				}
			}
		}

		/// <summary>
		/// The getter prefers the home location from the day settings and falls back to the stored
		/// setting; the setter writes both. The format is "lat,lon[,title]", as StringToLatLng
		/// parses it.
		/// </summary>
		[JsonProperty]
		internal string HomeLocation
		{
			get { return _homeLocation ?? _routeSettings.HomeLocation; }
			set { _homeLocation = _routeSettings.HomeLocation = value; }
		}

		[JsonProperty]
		internal string WorkLocation
		{
			// Falls back from the day value to the stored setting to the legacy default from the
			// configuration, so clearing the first two exposes the legacy one.
			get { return _workLocation ?? _routeSettings.WorkLocation ?? _defaultWorkLocation; }
			set { _workLocation = _routeSettings.WorkLocation = value; }
		}

		/// <summary>
		/// Set from the configuration in Setup. It switches the round-up rules, ReorderWaypoints
		/// rounding and directions snapping, and Setup drops fixed visits when it is off.
		/// </summary>
		public bool IsEnhancedOptimization { get; private set; }

		/// <summary>
		/// Lazy: reads the global user settings once and caches the result until ResetSettings
		/// clears it; a JSON error is logged and the defaults are used.
		/// </summary>
		public RouteOptimizationSettings OptimizationSettings
		{
			get
			{
				if (_optimizationSettings == null)
				{
					var settings = RouteOptimizationSettings.Default;

					if (UserSettings.AreSupported)
					{
						var settingsJson = _globalUserSettings?.GetValue(OptimizationSettingsKey, null);
						if (!string.IsNullOrEmpty(settingsJson))
						{
							try
							{
								settings = RouteOptimizationSettings.FromJson(settingsJson);
							}
							catch (Exception e)
							{
								FormExtensions.Log("Failed to deserialize RouteOptimizationSettings.\r\n" + e, false);
							}
						}
					}

					_optimizationSettings = settings;
				}

				return _optimizationSettings;
			}
		}

		/// <summary>
		/// With enhanced optimization the configured round-up is used, where 0 means no rounding
		/// unless the caller asks for 1 instead; otherwise the value is always 5 minutes.
		/// </summary>
		private int GetDefaultRoundUpMinutes(bool returnOneForNoRoundup = false)
		{
			if (IsEnhancedOptimization) // different values for Salesforce Enhanced and Online
			{
				var configValue = OptimizationSettings.VisitRoundUpMinutes;
				// minimal round-up must be 1 because some calculations are based on rounding up
				if (returnOneForNoRoundup && configValue == 0)
					configValue = 1;
				return configValue;
			}
			else
				return 5;
		}

		/// <summary>
		/// Rounds up to the next multiple of the rounding, counted in ticks. Example with 5
		/// minutes: 9:03:20 gives (ticks + 5 min − 1 tick) / 5 min = the 9:05 slot, while 9:05:00
		/// stays 9:05:00. A zero rounding returns dt unchanged.
		/// </summary>
		internal DateTime RoundUp(DateTime dt, TimeSpan? roundupValue = null, bool keepTimeIfMatchingRoundup = false, bool useOneForNoRoundup = false)
		{
			var rounding = roundupValue ?? TimeSpan.FromMinutes(GetDefaultRoundUpMinutes(useOneForNoRoundup));
			if (rounding.TotalMinutes == 0)
				return dt;
			// Returns a whole-minute time unchanged when its minute is a multiple of the rounding,
			// for example 14:30:00 with 5 minutes.
			if (keepTimeIfMatchingRoundup && dt.Second == 0 && dt.Millisecond == 0 && dt.Minute % rounding.TotalMinutes == 0)
				return dt;
			return new DateTime((dt.Ticks + rounding.Ticks - 1) / rounding.Ticks * rounding.Ticks, dt.Kind);
		}

		/// <summary>
		/// Writes the current settings as JSON into the global settings object; Save later collects
		/// that object's pending entities with the route.
		/// </summary>
		public void SaveOptimizationSettings()
		{
			if (UserSettings.AreSupported)
				_globalUserSettings.SetValue(OptimizationSettingsKey, OptimizationSettings.ToJson());
		}

		/// <summary>
		/// Lazily parsed dictionary keyed by the option number as text ("3" and up), each value
		/// "lat,lon,title". It comes from the global user settings when supported, else from the
		/// device setting, and ResetSettings clears the cache.
		/// </summary>
		internal IDictionary<string, object> CustomLocations
		{
			get
			{
				if (_customLocations == null)
				{
					string customLocations;
					if (UserSettings.AreSupported)
						customLocations = _globalUserSettings?.GetValue(CustomLocationsSettingsKey, null);
					else
						customLocations = _routeSettings.CustomLocations;

					// A missing value, and with user settings also a missing global settings
					// object, gives an empty dictionary, so callers always get a non-null map.
					if (customLocations != null)
						_customLocations = JsonParser.ParseAsDictionary(customLocations);
					else
						_customLocations = new Dictionary<string, object>();
				}

				return _customLocations;
			}
		}

		internal void AddCustomLocation(string key, string value)
		{
			UsageLogger.LogFeature("RoutePlanner.CustomLocation");
			CustomLocations[key] = value;
			SaveCustomLocations();
		}

		internal void RemoveCustomLocation(string key)
		{
			CustomLocations.Remove(key);
			SaveCustomLocations();
		}

		private void SaveCustomLocations()
		{
			// Serializes the cached dictionary, which AddCustomLocation and RemoveCustomLocation
			// populate by reading CustomLocations first. Without user settings the device
			// configuration is saved immediately.
			string newValue = Json.Stringify(_customLocations);
			if (UserSettings.AreSupported)
				_globalUserSettings.SetValue(CustomLocationsSettingsKey, newValue);
			else
			{
				_routeSettings.CustomLocations = newValue;
				Configuration.Instance.SaveSettings();
			}
		}

		/// <summary>
		/// Resets the per-day fixed-visit state so the past-fixed-visit question is asked again for
		/// the new day, then updates the caption and reloads settings and route.
		/// </summary>
		private void ChangeRouteDay(DateTime newDate)
		{
			_routeDay = newDate;
			_removeTodayPastFixedAppointments = null;
			_fixArrivalTimesInDirections = false;
			UpdateFormCaption();
			ReloadRouteAsync();
		}

		/// <summary>
		/// Applies an optimizer result: newOrder[k] is the old index of the visit now at position
		/// k, and durations[k] is the gap before it. Each visit keeps its length and starts after
		/// the previous end plus the gap. Example: start 8:00, durations [900, 600], 30-minute
		/// visits gives 8:15–8:45 and 8:55–9:25. A fixed visit keeps its stored times because the
		/// setters skip it, but the running time still advances by its length.
		/// </summary>
		internal void ReorderWaypoints(int[] newOrder, int[] durations)
		{
			if (newOrder == null || newOrder.Length < 1 || durations == null || durations.Length < 1)
				return;

			View.SelectedAnnotation = null;
			var start = _routeIFrame.StartTime;

			var newList = new List<DynamicEntity>();
			int posIdx = 0;
			foreach (var newToOldMap in newOrder)
			{
				var duration = durations[posIdx];
				// Each gap is divided by 60 in integer arithmetic before being added as minutes,
				// so 150 adds 2 minutes and 59 adds none.
				start = start.AddMinutes(duration / 60);
				if (!IsEnhancedOptimization)
					start = RoundUp(start);

				var item = MyRoute[newToOldMap];
				var oldStart = GetStartValue(item);
				var oldDuration = GetEndValue(item) - oldStart;
				SetStartValue(item, start);
				start = start.Add(oldDuration);
				SetEndValue(item, start);

				newList.Add(item);
				OnRouteEntityUpdated(item);
				UpdateRouteAnnotation(item, posIdx);
				posIdx++;
			}

			_myRoute = newList;
			IsDirty = true;
			// Only enhanced optimization asks the next directions result to align travel times
			// with these new starts.
			RequestDirectionsRefresh(false, IsEnhancedOptimization);
		}

		/// <summary>
		/// With moveToNexDay the visits leave the map and the route, move one day later with their
		/// lengths kept, and are saved at once in their own request. Otherwise they are appended
		/// back to back after the last route visit, for example a last end of 15:00 and a 45-minute
		/// visit give 15:00–15:45.
		/// </summary>
		internal async Task RescheduleVisits(DynamicEntity[] entities, bool moveToNexDay)
		{
			if (entities == null || entities.Length == 0)
				return;

			if (moveToNexDay)
			{
				var view = View;
				var annotations = view.Annotations;

				foreach (var entity in entities)
				{
					// The selection is cleared before its annotation is removed from the map.
					if (view.SelectedAnnotation is EntityAnnotation selected && selected.Entity.Equals(entity))
						view.SelectedAnnotation = null;

					var annotation = annotations.FirstOrDefault((ann) => ann is EntityAnnotation other && other.Entity.Equals(entity));
					if (annotation != null)
						annotations.Remove(annotation);
					_myRoute?.Remove(entity);

					// startValue and endValue will return calculated end dateTime from the duration if there is no endField
					var startValue = GetStartValue(entity);
					var endValue = GetEndValue(entity);

					// Shifting both ends by one day keeps the length. For a numeric end field,
					// SetEndValue stores the difference to the already shifted start, which is the
					// same duration. Fixed visits are left unchanged by both setters.
					SetStartValue(entity, startValue.AddDays(1));
					SetEndValue(entity, endValue.AddDays(1));
				}

				m_saveRequest = new SaveMultipleRequest {
					Entities = entities,
					WaitWindow = View.Form.ShowLocalizedWait("Msg.Saving")
				};

				try
				{
					// Awaited directly instead of queued. m_saveRequest is cleared on both
					// outcomes so Saving becomes false again.
					await m_saveRequest.ExecuteAsync(Configuration.Instance.IsOnline);
					m_saveRequest = null;
				}
				catch (Exception e)
				{
					m_saveRequest = null;

					View.Form.SayError(e);
				}
			}
			else
			{
				var start = GetEndValue(_myRoute[_myRoute.Count - 1]);
				foreach (var item in entities)
				{
					var oldStart = GetStartValue(item);
					var oldDuration = GetEndValue(item) - oldStart;
					SetStartValue(item, start);
					start = start.Add(oldDuration);
					SetEndValue(item, start);

					_myRoute.Add(item);
				}
			}

			// Both branches redraw directions: moved visits drop out of the route line, and
			// appended ones extend it.
			RequestDirectionsRefresh();
		}

		/// <summary>
		/// Re-runs FixItemStart for every visit, passing its own start as the base for index 0.
		/// This pushes later any visit that the last directions say cannot be reached in time, and
		/// renumbers every pin.
		/// </summary>
		private void FixOptimizedItems()
		{
			for (int idx = 0; idx < MyRoute.Count; idx++)
			{
				FixItemStart(idx, GetStartValue(MyRoute[idx]));
				UpdateRouteAnnotation(MyRoute[idx], idx);
			}
		}

		/// <summary>
		/// True when a start option or the device position is known; FixItemStart uses it to decide
		/// whether step 0 is the leg into the first visit.
		/// </summary>
		internal bool HasStartLocation => (_startLocation ?? _currentLocation) != null;

		private void UpdateFormCaption()
		{
			string day = EntityCalendar.MakeLocalizedDateString(_routeDay);
			// With a title the caption reads "title - date", for example "Route - " followed by
			// the localized day; without one it is just the date.
			View.Form.Caption = string.IsNullOrEmpty(_title) ? day : _title + " - " + day;
		}

		internal string StatusField => _statusField;

		internal string DisplayNameField { get; private set; }

		internal string StartField { get; private set; }

		internal string EndField { get; private set; }

		internal string AlternativeVisitLocationLatField { get; private set; }
		internal string AlternativeVisitLocationLngField { get; private set; }
		internal string FixedVisitField { get; private set; }

		/// <summary>
		/// False whenever no fixed field is configured, and Setup clears that field unless enhanced
		/// optimization is on.
		/// </summary>
		internal bool IsFixedVisit(DynamicEntity entity)
		{
			return !string.IsNullOrEmpty(FixedVisitField) && entity.TryGetValue<bool>(FixedVisitField);
		}

		internal bool SetVisitFixed(DynamicEntity entity, bool isFixed = true)
		{
			if (string.IsNullOrEmpty(FixedVisitField))
				return false;
			else
				return entity.TrySetValue(FixedVisitField, isFixed);
		}

		/// <summary>
		/// Past means a fixed visit that starts today at or before now; ongoing adds an end at or
		/// after now. A 9:00–10:00 visit is past and ongoing at 9:30, and only past at 10:30.
		/// </summary>
		internal bool IsPastFixedVisit(DynamicEntity entity, DateTime now)
		{
			return IsFixedVisit(entity) && entity.TryGetValue<DateTime>(StartField).Date == now.Date && entity.TryGetValue<DateTime>(StartField) <= now;
		}

		internal bool HasPastFixedVisits(IEnumerable<DynamicEntity> route, DateTime now)
		{
			return route.Any(e => IsPastFixedVisit(e, now));
		}

		internal bool IsOngoingFixedVisit(DynamicEntity e, DateTime now)
		{
			return IsPastFixedVisit(e, now) && e.TryGetValue<DateTime>(EndField) >= now;
		}

		public bool ViewingMode { get; set; }

		/// <summary>
		/// Resolution order: the option loaded for the day, then the stored last option, then work
		/// (2) when StartAtWork is set and a work location exists, else none (0). A custom option
		/// whose key no longer exists falls through to the next source.
		/// </summary>
		internal int RouteStart
		{
			get
			{
				var startEnd = getValidStartEndOrNull(_routeStart);
				return startEnd ?? getValidStartEndOrNull(_routeSettings.LastRouteStart) ?? ((_startAtWork && !string.IsNullOrEmpty(WorkLocation)) ? 2 : 0);
			}
			set { _routeSettings.LastRouteStart = _routeStart = value; }
		}

		internal int RouteEnd
		{
			get
			{
				var startEnd = getValidStartEndOrNull(_routeEnd);
				return startEnd ?? getValidStartEndOrNull(_routeSettings.LastRouteEnd) ?? ((_startAtWork && !string.IsNullOrEmpty(WorkLocation)) ? 2 : 0);
			}
			set { _routeSettings.LastRouteEnd = _routeEnd = value; }
		}

		/// <summary>
		/// Options below 3 (none, home, work) pass unchanged; a custom option is kept only while
		/// its key exists, so 4 becomes null after custom location "4" is removed.
		/// </summary>
		private int? getValidStartEndOrNull(int? startEnd)
		{
			if (startEnd == null || startEnd < 3)
				return startEnd;

			var key = startEnd.Value.ToString(CultureInfo.InvariantCulture);
			return CustomLocations.ContainsKey(key) ? startEnd : null;
		}

		/// <summary>
		/// Direct unboxing cast: the start field must hold a DateTime, and a null value throws.
		/// </summary>
		internal DateTime GetStartValue(DynamicEntity entity)
		{
			return (DateTime)entity[StartField];
		}

		/// <summary>
		/// The end field is either a DateTime or a numeric duration in minutes; for a duration the
		/// end is start plus those minutes, so 8:00 with 45 gives 8:45.
		/// </summary>
		internal DateTime GetEndValue(DynamicEntity entity)
		{
			var endValue = entity[EndField];
			if (entity.Meta.FindProperty(EndField).Type == CrmType.DateTime)
				return (DateTime)endValue;
			else
			{
				var duration = (double)Convert.ChangeType(endValue, typeof(double));
				return GetStartValue(entity).AddMinutes(duration);
			}
		}

		/// <summary>
		/// Fixed visits are left unchanged unless setIfFixed is true; false means either skipped or
		/// rejected by TrySetValue.
		/// </summary>
		internal bool SetStartValue(DynamicEntity entity, DateTime val, bool setIfFixed = false)
		{
			return (setIfFixed || !IsFixedVisit(entity)) && entity.TrySetValue(StartField, val);
		}

		/// <summary>
		/// For a numeric end field the value stored is the minutes from the start the entity holds
		/// at the time of the call, converted to the field's native type: start 9:00 and val 9:40
		/// store 40.
		/// </summary>
		internal bool SetEndValue(DynamicEntity entity, DateTime val, bool setIfFixed = false)
		{
			if (setIfFixed || !IsFixedVisit(entity))
			{
				var endType = entity.Meta.FindProperty(EndField).Type;
				object finalVal;
				if (endType == CrmType.DateTime)
					finalVal = val;
				else
					finalVal = Convert.ChangeType((val - GetStartValue(entity)).TotalMinutes, MetaProperty.GetNativeType(endType));

				return entity.TrySetValue(EndField, finalVal); ;
			}
			return false;
		}

		/// <summary>
		/// In string-status mode the status number indexes the sorted options and the option's
		/// Value forms the localization key; otherwise the key ends with the number itself, as in
		/// entity.status.2.
		/// </summary>
		private string GetStatusName(int status)
		{
			if (IsStringListStatus && _customTranslatedOptions.Count > status)
			{
				var option = _customTranslatedOptions[status];
				if (!option.Equals(default(KeyValuePair<string, string>)))
				{
					return Localization.Get(_routeEntity.Name + "." + _statusField + "." + _customTranslatedOptions[status].Value);
				}
			}
			return Localization.Get(_routeEntity.Name + "." + _statusField + "." + status);
		}

		/// <summary>
		/// Maps a status code to its label for the completion choices; null when there is no status
		/// field or completion is disabled. A numeric configured value maps to its own label, and a
		/// text value maps from its position in _statusDeletedValues to the matching option's
		/// Value.
		/// </summary>
		internal Dictionary<int, string> GetCompletionStatusVals()
		{
			Dictionary<int, string> completedStatusVals = null;
			if (HasStatusField && !_disableCompletion)
			{
				completedStatusVals = new Dictionary<int, string>();
				foreach (var status in _statusDeletedValues)
				{
					int statusIntValue;
					if (int.TryParse(status, out statusIntValue))
					{
						completedStatusVals[statusIntValue] = GetStatusName(statusIntValue);
					}
					else
					{
						// Text values match on the part after the last dot; when no option
						// matches, FirstOrDefault yields a default pair with a null Value and the
						// entry is skipped.
						var valueName = _customTranslatedOptions.FirstOrDefault(o => o.Key == status.Split('.').Last()).Value;
						var statusValueIndex = Array.IndexOf(_statusDeletedValues, status);
						if (valueName != null && statusValueIndex > -1)
						{
							completedStatusVals[statusValueIndex] = valueName;
						}
					}
				}
			}
			return completedStatusVals;
		}

		/// <summary>
		/// Reads configuration lines in a fixed order. The version comes first (V1, or V2 followed
		/// by the add and complete script lines), then route entity, status, show-filters, related
		/// maps, filter fields, flags, up to three legacy lines, alternative location fields, fixed
		/// visit field, enhanced flag and script URL. The route entity line must come before the
		/// others because they validate their fields against it.
		/// </summary>
		public void Setup(IMapView mapView, IFilterListView listView, System.IO.TextReader config)
		{
			_filterGroup = new FilterGroup();
			var ver = config.ReadLine();
			if (ver == "V2")
			{
				InitScripts(config.ReadLine(), config.ReadLine());
			}
			else if (ver != "V1")
				throw new InvalidOperationException("Unsupported RoutePlannerForm version" + ver);

			SetupRouteEntity(config.ReadLine());
			SetupStatusFields(config.ReadLine());
			var showFilters = config.ReadLine();
			SetupRelatedMaps(listView, config.ReadLine());
			SetupFilterFields(config.ReadLine());
			SetupAdditionalFlags(config.ReadLine());

			// Each legacy line is read only if the previous one exists, so a configuration can
			// stop after any of them; an empty line counts as present and keeps the default, which
			// keeps later lines aligned. Example: "07:30" sets the start, "45" the duration, and
			// "50.5,14.2" the fallback work location, while out-of-range coordinates are ignored.
			var oldConfig = config.ReadLine();
			if (oldConfig != null)
			{
				// old configuration
				TimeSpan defaultStart;
				if (TimeSpan.TryParse(oldConfig, CultureInfo.InvariantCulture, out defaultStart))
				{
					DefaultStartHour = defaultStart;
				}
				oldConfig = config.ReadLine();
				if (oldConfig != null)
				{
					// old configuration
					int defaultDuration;
					if (int.TryParse(oldConfig, out defaultDuration) && defaultDuration > 0)
					{
						DefaultDuration = defaultDuration;
					}
					oldConfig = config.ReadLine();
					if (oldConfig != null)
					{
						// old configuration
						var c = oldConfig.Split(',');
						double lat, lng;
						if (c.Length == 2 &&
							double.TryParse(c[0], NumberStyles.Float, CultureInfo.InvariantCulture, out lat) &&
							double.TryParse(c[1], NumberStyles.Float, CultureInfo.InvariantCulture, out lng) &&
							lat >= -90 && lat <= 90 &&
							lng >= -180 && lng <= 180)
						{
							_defaultWorkLocation = oldConfig;
						}
					}
				}
			}

			SetupAlternativeVisitLocationFields(config.ReadLine());
			SetupFixedVisitField(config.ReadLine());

			// Without a parsable true or false the feature is off and the fixed visit field is
			// cleared, so IsFixedVisit is always false.
			var routeOptEnhanced = config.ReadLine();
			if (!string.IsNullOrEmpty(routeOptEnhanced) && bool.TryParse(routeOptEnhanced, out var isOptEnhanced))
			{
				IsEnhancedOptimization = isOptEnhanced;
			}
			else
			{
				IsEnhancedOptimization = false;
				FixedVisitField = null; // fixed visit feature only with enhanced optimization
			}

			// A non-empty URL creates a hidden web view tied to this controller; Load marks it
			// loaded and Clear unmarks it.
			var jsUrl = config.ReadLine();
			if (!string.IsNullOrEmpty(jsUrl))
			{
				_hiddenIFrame = new WebController();
				_hiddenIFrame.Initialize(jsUrl);
				_hiddenIFrame.CreateHiddenWebView(mapView.Form, "", "");
				_hiddenIFrame.AssociateRoutePlan(this);
			}

			mapView.EmptyFilterText = Localization.Format("FmtSearch", string.Empty);
			// In viewing mode the filter group is discarded and not attached to the view, so
			// UpdateCaption leaves the caption alone and OnPrepareQueries loads no related
			// records.
			if (ViewingMode)
				_filterGroup = null;
			else
				mapView.FilterGroup = _filterGroup;
			mapView.IsFilterVisible = true;
			SetView(mapView);
			UpdateFormCaption();
		}

		/// <summary>
		/// Default opening hours per related entity name, read from a JSON configuration; a
		/// repeated entity name makes ToDictionary throw.
		/// </summary>
		public void SetupOpeningHours(System.IO.TextReader configReader)
		{
			if (configReader == null)
				return;

			var jsonConfig = configReader.ReadToEnd();
			if (string.IsNullOrEmpty(jsonConfig))
				return;

			UsageLogger.LogFeature("RoutePlanner.DefautOpeningHours");
			var config = JsonFactory.Deserialize(typeof(Config), null, jsonConfig) as Config;
			OpeningHours = config.items.ToDictionary(i => i.entityName, i => i);
		}
		/// <summary>
		/// Null until SetupOpeningHours reads content; lookups guard with ?. and then treat the
		/// visit as having no hours.
		/// </summary>
		Dictionary<string, Item> OpeningHours;

		/// <summary>
		/// Resolves hours through the visit's lookup: the entity-level defaults, replaced by JSON
		/// in the related record's custom hours field when it parses and has periods. isCustom
		/// reports which one was used; invalidCustomHours is set when that JSON throws, and then
		/// the defaults are returned. The related record is loaded by primary key on every call.
		/// </summary>
		internal Item GetOpeningHours(DynamicEntity visit, out bool isCustom, out bool invalidCustomHours)
		{
			isCustom = false;
			invalidCustomHours = false;
			var customLookup = GetCustomOpeningHoursLookup(visit);
			if (customLookup != null && OpeningHours?.ContainsKey(customLookup.EntityName) == true)
			{
				var hoursItem = OpeningHours[customLookup.EntityName];
				if(!string.IsNullOrEmpty(hoursItem.customHoursField) && DynamicEntity.LoadByPK<DynamicEntity>(customLookup.Meta, customLookup.Id) is DynamicEntity customEntity && customEntity.TryGetValue(hoursItem.customHoursField, out var customHours) &&
					customHours is string customHoursJson && !string.IsNullOrEmpty(customHoursJson))
				{
					try
					{
						var overriden = JsonFactory.Deserialize(typeof(Item), null, customHoursJson) as Item;
						if(overriden?.periods != null)
						{
							isCustom = true;
							return overriden;
						}
					}
					catch
					{
						invalidCustomHours = true;
					}
				}
				return OpeningHours[customLookup.EntityName];
			}
			return null;
		}

		/// <summary>
		/// Writes the JSON onto the related record and saves it directly, outside the route's batch
		/// save. An empty value does nothing, and a user without update permission on the field
		/// only gets a message.
		/// </summary>
		internal void SetCustomOpeningHours(DynamicEntity visit, string openingHours)
		{
			UsageLogger.LogFeature("RoutePlanner.CustomOpeningHours");
			var customHoursField = GetCustomOpeningHoursField(visit);
			if (!string.IsNullOrEmpty(customHoursField) && GetCustomOpeningHoursLookup(visit) is IReference customField && DynamicEntity.LoadByPK<DynamicEntity>(customField.Meta, customField.Id) is DynamicEntity customEntity)
			{
				if (!string.IsNullOrEmpty(openingHours))
				{
					if(!CanUserUpdateField(customEntity, customHoursField))
					{
						View.Form.SayText(string.Format(Localization.Get("RoutePlanner.OpeningHoursUpdateNotAllowed"), customField.PrimaryName));
						return;
					}
					customEntity.TrySetValue(customHoursField, openingHours);
					customEntity.Save();
				}
			}
		}

		internal IReference GetCustomOpeningHoursLookup(DynamicEntity visit)
		{
			return visit?.TryGetValue<IReference>(_lookupField);
		}

		internal string GetCustomOpeningHoursField(DynamicEntity visit)
		{
			var lookup = GetCustomOpeningHoursLookup(visit);
			if (lookup != null && OpeningHours?.ContainsKey(lookup.EntityName) == true)
				return OpeningHours[lookup.EntityName].customHoursField;
			return null;
		}

		/// <summary>
		/// Builds a (visits + 2) × 4 array of seconds after startTime. Row 0 is the start location
		/// and row i + 1 is visit i; the columns are morning open, morning close, afternoon open
		/// and afternoon close, with null meaning no limit. Example: start 8:00 and hours
		/// 9:00–12:00 and 13:00–17:00 give [3600, 14400, 18000, 32400]. Negative offsets clamp to
		/// 0.
		/// </summary>
		internal int?[,] GetTimeWindows(DateTime startTime, out bool invalidCustomHours)
		{
			// the start location has index 0, so every visit is shifted by one
			int startDateSeconds = Convert.ToInt32(startTime.TimeOfDay.TotalSeconds);
			invalidCustomHours = false;
			var forbidden = new int?[_myRoute.Count + 2, 4];
			for (var i = 0; i < _myRoute.Count; i++)
			{
				var visit = _myRoute[i];
				if (IsFixedVisit(visit))
				{
					int startSeconds, durationSeconds;
					startSeconds = Convert.ToInt32(GetStartValue(visit).TimeOfDay.TotalSeconds);
					// A fixed visit fills only columns 0 and 3 with its own start and end, so with
					// start 8:00 a visit at 10:00–10:30 gives 7200 and 9000.
					durationSeconds = Convert.ToInt32(GetEndValue(visit).TimeOfDay.TotalSeconds) - startSeconds;
					forbidden[i + 1, 0] = Math.Max(0, startSeconds - startDateSeconds);
					forbidden[i + 1, 3] = forbidden[i + 1, 0] + durationSeconds;
				}
				else
				{
					var tw = GetTimeWindow(visit, startTime, out invalidCustomHours);
					if (tw != null)
					{
						if (tw[0] != null)
							forbidden[i + 1, 0] = Math.Max(0, tw[0].Value - startDateSeconds);
						if (tw[1] != null)
							forbidden[i + 1, 1] = Math.Max(0, tw[1].Value - startDateSeconds);
						if (tw[2] != null)
							forbidden[i + 1, 2] = Math.Max(0, tw[2].Value - startDateSeconds);
						if (tw[3] != null)
							forbidden[i + 1, 3] = Math.Max(0, tw[3].Value - startDateSeconds);
					}
				}
			}
			return forbidden;
		}

		// return time windows as seconds from midnight, null for fields that can be ignored (or when the end visit location is not closed)
		private int?[] GetTimeWindow(DynamicEntity visit, DateTime startTime, out bool invalidCustomHours)
		{
			var hours = GetOpeningHours(visit, out bool isCustom, out invalidCustomHours);
			if (hours?.periods != null)
			{
				// DayOfWeek counts from Sunday as 0, so periodId values 0–6 are matched starting
				// with Sunday.
				var currentDay = (int)startTime.DayOfWeek;
				var today = hours.periods.Find((period) => period.periodId == currentDay);
				if (today != null)
				{
					var mmin = StringTimeSpanToSeconds(today.morningOpen);
					var mmax = StringTimeSpanToSeconds(today.morningClose);
					var amin = StringTimeSpanToSeconds(today.afternoonOpen);
					var amax = StringTimeSpanToSeconds(today.afternoonClose);
					return new[] { mmin, mmax, amin, amax };
				}
			}
			return null;
		}

		/// <summary>
		/// Parses with the current culture: "13:30" gives 48600, and empty or unparsable text gives
		/// null, which leaves that window column open.
		/// </summary>
		private int? StringTimeSpanToSeconds(string time)
		{
			if (!string.IsNullOrEmpty(time) && TimeSpan.TryParse(time, out var span))
			{
				return Convert.ToInt32(span.TotalSeconds);
			}
			return null;
		}

		/// <summary>
		/// Expects exactly "latField;lngField", both fields of the route entity; any other part
		/// count throws.
		/// </summary>
		private void SetupAlternativeVisitLocationFields(string config)
		{
			if (!string.IsNullOrEmpty(config))
			{
				string[] split = config.Split(';');
				if (split.Length == 2)
				{
					ValidateRouteField(AlternativeVisitLocationLatField = split[0]);
					ValidateRouteField(AlternativeVisitLocationLngField = split[1]);
				}
				else
					throw new Exception("Invalid route entity config.");
			}
		}

		private void SetupFixedVisitField(string fieldName)
		{
			if (!string.IsNullOrEmpty(fieldName))
			{
				ValidateRouteField(FixedVisitField = fieldName);
			}
		}

		/// <summary>
		/// Format "entity;start;end;lookup[;displayName]". A null line, fewer than four parts, a
		/// disabled entity or an unknown field throws; the display name falls back to the entity's
		/// primary field.
		/// </summary>
		private void SetupRouteEntity(string config)
		{
			if (config != null)
			{
				string[] split = config.Split(';');
				_routeEntity = Metadata.TryGetEntity(split[0]);
				if (_routeEntity == null)
					throw new Exception($"Route entity {split[0]} is not enabled");
				if (split.Length >= 4)
				{
					ValidateRouteField(StartField = split[1]);
					ValidateRouteField(EndField = split[2]);
					ValidateRouteField(_lookupField = split[3]);
					if (split.Length >= 5 && !string.IsNullOrEmpty(split[4]))
						ValidateRouteField(DisplayNameField = split[4]);
					else
						DisplayNameField = _routeEntity.PrimaryFieldName;
					return;
				}
			}
			throw new Exception("Invalid route entity config.");
		}

		/// <summary>
		/// Throws when the route entity does not have the field and otherwise returns it, which
		/// SetupRelatedMaps uses to read the lookup's targets.
		/// </summary>
		private MetaProperty ValidateRouteField(string fieldName)
		{
			var field = _routeEntity[fieldName];
			if (field == null)
				throw new Exception($"Route entity '{_routeEntity.Name}' field '{fieldName}' is not enabled.");
			return field;
		}

		/// <summary>
		/// Format "statusField;value;value…". Without a line, the default entity uses the completed
		/// and canceled defaults from IRouteSettings. If no usable field results, the first
		/// iscompleted field of boolean or numeric type is used with the single value "1".
		/// </summary>
		private void SetupStatusFields(string config)
		{
			if (!string.IsNullOrEmpty(config))
			{
				string[] split = config.Split(';');
				_statusField = split[0];
				// "status;Picklist.Done;Canceled" takes the string path and stores "Done" and
				// "Canceled" with the field's options loaded, while "status;3;4" keeps the numbers
				// as written.
				if (_isSalesforceConnected && split.Length > 1 && !int.TryParse(split[1], out var _))
				{
					_statusDeletedValues = split.Skip(1).Select(v => v.Split('.').Last()).ToArray();

					var statusField = _routeEntity.Properties.FirstOrDefault(p => p.Name.Equals(_statusField));
					if (statusField != null)
						_customTranslatedOptions = statusField.GetStringListOptions().OrderBy(o => o.Value).ToList();
				}
				else
				{
					_statusDeletedValues = split.Skip(1).ToArray();
				}
			}
			else if (_routeEntity.Name == _routeSettings.DefaultEntityName)
			{
				ValidateRouteField(_statusField = _routeSettings.DefaultStatusField);
				_statusDeletedValues = new[] { _routeSettings.DefaultCompletedStatus.ToString(), _routeSettings.DefaultCanceledStatus.ToString() };
			}
			// HasStatusField also fails when a configured field name is not in the metadata, so an
			// unknown name falls back to the iscompleted fields too.
			if (!HasStatusField)
			{
				// no or invalid custom config -> try standard completion field
				var isCompleted = _routeEntity["renvaren_iscompleted__c"] ?? _routeEntity["renvaren_iscompleted_c"] ?? _routeEntity["renvaren_iscompleted"];
				if (isCompleted != null && (isCompleted.Type == CrmType.Boolean || isCompleted.Type.IsNumeric()))
				{
					ValidateRouteField(_statusField = isCompleted.Name);
					_statusDeletedValues = new[] { "1" }; // boolean is 0/1, int must be 1 to be completed
				}
			}
		}

		/// <summary>
		/// Flags are "|"-separated, for example "ViewMode|StartAtWork"; unknown names are ignored.
		/// </summary>
		private void SetupAdditionalFlags(string flagList)
		{
			if (string.IsNullOrEmpty(flagList))
				return;

			foreach (var flag in flagList.Split('|'))
			{
				switch (flag)
				{
					case "DisableCompletion":
						_disableCompletion = true;
						break;
					case "ViewMode":
						ViewingMode = true;
						break;
					case "StartAtWork":
						_startAtWork = true;
						break;
					case "UserOwnedRecordsOnly":
						_userOwnedRecordsOnly = true;
						break;
				}
			}
		}

		/// <summary>
		/// Creates one EntityMap per allowed entity and view, each with its own list controller. A
		/// map's position in _relatedMaps becomes the fetch Tag that GetChildController uses to
		/// find it again. The entities come from the configuration, or from the lookup field's
		/// targets when it names none.
		/// </summary>
		private void SetupRelatedMaps(IFilterListView listView, string config)
		{
			_relatedMaps = new List<EntityMap>();
			var entityFilter = new FilterItem("entity", Localization.Get("Entity")) { IsMultiSelect = true };
			Dictionary<string, string> initialViewDict;
			BaseEntityList.SetupAllowedEntities(config, out initialViewDict);
			IEnumerable<string> entityNames;
			if (initialViewDict != null)
				entityNames = initialViewDict.Keys;
			else
				entityNames = ValidateRouteField(_lookupField).Targets;
			var colors = new[] { "Red", "Green", "Yellow", "Blue" };
			if (entityNames != null)
				foreach (var entityName in entityNames)
				{
					if (!Metadata.IsEntityEnabled(entityName)) continue;
					string initialView;
					foreach (var viewName in EnumerateViews(entityName, config, out initialView))
					{
						var entityList = ControllerFactory.Instance.GetListController(entityName);
						entityList.InitialView = viewName;
						entityList.AllowedViews = new Dictionary<string, string> { { viewName, viewName } };
						var entityLabel = Localization.GetPlural(entityName);
						if (viewName != "Default")
							entityLabel = Localization.GetComponentLabel(entityName, "View", viewName);
						entityList.SetView(ViewMode.Map, listView);
						var entityMap = EntityMap.TryCreate(entityList);
						if (entityMap != null)
						{
							// Pin colors cycle by creation order, so the fifth map reuses Red (4 %
							// 4 = 0).
							entityMap.DefaultPinImage = string.Format("Controls.pin{0}.png", colors[_relatedMaps.Count % colors.Length]);
							_relatedMaps.Add(entityMap);
							entityFilter.AddOption(entityLabel, entityMap);
							// The map of the list's initial view starts selected in the entity
							// filter; the others start unselected.
							if (viewName == initialView)
								entityFilter.SelectedItems.Add(entityFilter.Values.Count - 1);
						}
					}
				}
			if (_relatedMaps.Count > 0)
				_filterGroup.Filters.Add(entityFilter);
		}

		/// <summary>
		/// Builds a header detail view above the route web view with one editor per listed field;
		/// unknown fields are skipped, and a type without an editor throws. Each editor starts at
		/// the field's runtime default, which is recorded in _filterFields before the first fetch
		/// uses it.
		/// </summary>
		private void SetupFilterFields(string config)
		{
			if (!string.IsNullOrEmpty(config))
			{
				var itemStyle = ControllerFactory.Instance.DefaultDetailItemStyle;
				string[] split = config.Split(';');
				var iFrame = _routeIFrame.View;
				var header = (IDetailView)iFrame.Form.CreateView(typeof(IDetailView));
				header.DataSource = _filterFields;
				for (int idx = 0; idx < split.Length; idx++)
				{
					var fieldName = split[idx];
					var prop = _routeEntity.FindProperty(fieldName);
					if (prop != null)
					{
						var item = DetailViewBuilder.CreateDetailItem(header, _routeEntity.Name + "." + prop.Name, prop.NativeType, prop, false, false, null);
						if (item == null)
							throw new ArgumentException("Unsupported filter field type.", _routeEntity.Name + "." + prop.Name);
						item.IsEnabled = true;
						item.Name = fieldName;
						var defaultVal = prop.RuntimeDefaultValue;
						if (defaultVal != null)
							item.Value = defaultVal;
						_filterFields[fieldName] = item.Value;

						header.InsertItem(idx, item, itemStyle);
					}
				}
				// Edits go to OnFilterFieldChanged, which asks about unsaved changes before
				// reloading.
				header.ItemChanged += OnFilterFieldChanged;

				iFrame.HeaderView = header;
			}
		}

		/// <summary>
		/// When the list has a View filter with more than one value, every view is returned and the
		/// selected one becomes initialView; otherwise the result holds only the list's initial
		/// view, or is empty.
		/// </summary>
		private List<string> EnumerateViews(string entityName, string configuration, out string initialView)
		{
			var entityList = ControllerFactory.Instance.GetListController(entityName);
			entityList.SetupAllowedViews(configuration);
			var loadable = (IDynamicEntityList)entityList;
			loadable.LoadConfiguration(ViewMode.Map);
			var filterGroup = loadable.FilterGroup;
			if (filterGroup != null && filterGroup["View"] != null && filterGroup["View"].Values.Count > 1)
			{
				var viewFilter = filterGroup["View"];
				initialView = (string)viewFilter.SelectedValue;
				return viewFilter.Values.Select(kv => (string)kv.Value).ToList();
			}
			var result = new List<string>();
			initialView = entityList.InitialView;
			if (!string.IsNullOrEmpty(initialView))
				result.Add(initialView);
			return result;
		}

		/// <summary>
		/// The handlers added here are removed in Clear. The base load runs first, then the hidden
		/// web view is marked loaded, and settings and route are reloaded.
		/// </summary>
		protected override void Load(DynamicEntity entity)
		{
			base.Load(entity);
			View.AnnotationSelected += OnAnnotationSelected;
			View.CurrentLocationChanged += _OnCurrentLocationChanged;
			View.DirectionsFound += OnDirectionsFound;
			DynamicEntity.Modified += DynamicEntity_Modified;
			if (_hiddenIFrame != null && !string.IsNullOrEmpty(_hiddenIFrame.Url))
			{
				_hiddenIFrame.IsLoaded = true;
			}

			StopWatchingLocation();
			ReloadRouteAsync();
		}

		/// <summary>
		/// Empties the route, in-flight requests and both settings caches through DiscardChanges,
		/// then removes the handlers added in Load. m_vars is reset so the next RunScript builds
		/// the script variables again.
		/// </summary>
		protected override void Clear()
		{
			base.Clear();
			_removeTodayPastFixedAppointments = null;
			_fixArrivalTimesInDirections = false;

			if (m_entityVar != null)
				m_entityVar.Entity = null;

			if (_hiddenIFrame != null)
			{
				_hiddenIFrame.IsLoaded = false;
			}
			m_vars = null;

			DiscardChanges();
			_myRoute = null;
			_completedList = null;
			DynamicEntity.Modified -= DynamicEntity_Modified;
			View.CurrentLocationChanged -= _OnCurrentLocationChanged;
			View.AnnotationSelected -= OnAnnotationSelected;
			View.DirectionsFound -= OnDirectionsFound;
		}

		/// <summary>
		/// Disposes in-flight requests, empties the route lists in place and resets the start time.
		/// Dropping both settings caches makes the next ReloadUserSettings load them from scratch.
		/// </summary>
		private void DiscardChanges()
		{
			if (m_loadRequest != null)
			{
				m_loadRequest.Dispose();
				m_loadRequest = null;
			}
			if (m_saveRequest != null)
			{
				m_saveRequest.Dispose();
				m_saveRequest = null;
			}
			if (_myRoute != null)
			{
				_myRoute.Clear();
			}
			if (_completedList != null)
				_completedList.Clear();
			_routeIFrame.StartTime = _routeIFrame.GetEffectiveStartDateTime();
			_globalUserSettings = null;
			_dayUserSettings = null;
		}

		/// <summary>
		/// Dirty when any route visit is dirty, the start time was edited, a completion waits to be
		/// saved, or either settings object has changes; false before the route loads. Setting
		/// false discards everything, and setting true has no effect here.
		/// </summary>
		[JsonProperty]
		public override bool IsDirty
		{
			get
			{
				if (_myRoute == null)
					return false;
				if (_myRoute.Any(e => e.IsDirty) ||
					_routeIFrame.IsStartTimeDirty ||
					_completedList.Count > 0 ||
					_dayUserSettings?.IsDirty == true ||
					_globalUserSettings?.IsDirty == true)
					return true;
				return false;
			}
			set
			{
				if (!value)
					DiscardChanges();
			}
		}

		/// <summary>
		/// Empty override, so a long press on the map does nothing in the route planner.
		/// </summary>
		protected override void LongPress(object sender, LongPressEventArgs e)
		{
		}

		public bool Saving
		{
			get { return m_saveRequest != null; }
		}

		/// <summary>
		/// Collects route visits, completed visits and both settings objects' pending entities into
		/// one save list and one delete list. For new visits it adds assigned-resource records when
		/// a service resource is known, then queues the request once the hidden web view validates.
		/// It does nothing when clean or while a save runs. The Modified handler is removed until
		/// OnSaveRequestCompleted, so saved entities do not feed back into the route.
		/// </summary>
		public void Save(Action continueWith)
		{
			if (IsDirty && !Saving)
			{
				UsageLogger.LogFeature("RoutePlanner.UpdateEntity");

				DynamicEntity.Modified -= DynamicEntity_Modified;

				// Union drops entities that appear in both lists, so each is saved once.
				var itemsToSave = _myRoute.Union(_completedList);
				var itemsToDelete = Enumerable.Empty<DynamicEntity>();
				if (_dayUserSettings != null)
				{
					if (_routeIFrame.IsStartTimeDirty)
						SaveDayStartTime(_routeIFrame.StartTime.TimeOfDay);
					itemsToSave = itemsToSave.Union(_dayUserSettings.EntitiesTosave);
					itemsToDelete = itemsToDelete.Union(_dayUserSettings.EntitiesToDelete);
				}
				if (_globalUserSettings != null)
				{
					itemsToSave = itemsToSave.Union(_globalUserSettings.EntitiesTosave);
					itemsToDelete = itemsToDelete.Union(_globalUserSettings.EntitiesToDelete);
				}
				var itemsListToSave = itemsToSave.ToList();
				var itemsListToDelete = itemsToDelete.ToList();

				if (ServiceResourceId != null)
				{
					// The bound is fixed before the loop, so assigned-resource records appended
					// inside it are not visited again.
					for (int idx = itemsListToSave.Count, i = 0; i < idx; i++)
					{
						var assgnResource = CreateAssignedResourceIfNeeded(itemsListToSave[i]);
						if (assgnResource != null)
							itemsListToSave.Add(assgnResource);
					}
				}

				JSBridgeValidate(null, () =>
				{
				var def = Configuration.Instance.IsOnline;
				m_saveRequest = new SaveMultipleRequest {
						Callback = OnSaveRequestCompleted,
						Entities = itemsListToSave,
						DeletedEntities = itemsListToDelete,
				};
				if (_hiddenIFrame != null && _hiddenIFrame.IsLoaded)
				{
					// With a loaded hidden web view, the caller's continuation runs after its
					// post-save hook.
					m_saveRequest.ContinueWith = () => _hiddenIFrame.RoutePostSaveAsync(continueWith);
				}
				else
				{
					m_saveRequest.ContinueWith = continueWith;
				}
				m_saveRequest.WaitWindow = View.Form.ShowLocalizedWait("Msg.Saving");
				OnlineRepository.AddRequest(m_saveRequest, def);
				});
			}
		}

		/// <summary>
		/// On success it clears the dirty flags of the saved entities, empties the completed list,
		/// runs the continuation and resets dirty flags in the route web view; on error it only
		/// shows the message. Modified is subscribed again in both cases, but only while the
		/// controller is loaded.
		/// </summary>
		private void OnSaveRequestCompleted(object r)
		{
			var request = (SaveMultipleRequest)r;
			m_saveRequest = null;
			if (IsLoaded)
			{
				if (request.Exception != null)
				{
					View.Form.SayError(request.Exception);
				}
				else
				{
					foreach (DynamicEntity entity in request.Entities)
					{
						entity.IsDirty = false;
					}

					_completedList.Clear();

					if (request.ContinueWith != null)
					{
						request.ContinueWith();
					}

					_routeIFrame.InvokeScript("routePlanner.resetDirtyFlags()");
				}
				DynamicEntity.Modified += DynamicEntity_Modified;
			}
		}

		/// <summary>
		/// Clears the cached settings, loads the global settings once and the route day's settings
		/// for the owner in the filter, stopping after each await if the controller was cleared
		/// meanwhile. It then applies the stored locations and start time, recomputes start and
		/// end, and sends the new configuration to the route web view. Errors are shown only while
		/// loaded.
		/// </summary>
		internal async Task ReloadUserSettings()
		{
			try
			{
				ResetSettings();
				if (UserSettings.AreSupported)
				{
					// load settings if the cache is empty
					if (_globalUserSettings == null)
					{
						var globalUserSettings = await UserSettings.Load(null, "RoutePlan", null, null);
						if (!IsLoaded) return;
						_globalUserSettings = globalUserSettings;
					}
					// The day key is the route day formatted as yyyy-MM-dd; a null subject loads
					// the current user's settings.
					var dateStr = _routeDay.ToString("yyyy-MM-dd");
					var subject = _filterFields.TryGetValue("ownerid", out var owner) ? owner as IReference : null;
					var settings = await UserSettings.Load(null, "RoutePlan", dateStr, subject);
					if (!IsLoaded) return;
					_dayUserSettings = settings;

					LoadDayUserSettings(StartLocationSettingsKey);
					LoadDayUserSettings(EndLocationSettingsKey);
					LoadDayUserSettings(StartTimeSettingsKey);

					var changedStart = SetStartEndLocation(true, RouteStart, false, false, false);
					var changedEnd = SetStartEndLocation(false, RouteEnd, false, false, false);
					// A changed start or end makes the next OnLoadCompleted redraw directions and
					// fit the map to them.
					if (changedStart || changedEnd)
						_refreshDirectionsPending |= DirectionsRequest.RefreshAndMove;

					var config = GetConfig();
					_routeIFrame.InvokeScript("routePlanner.onConfigChanged(" + Json.Stringify(config) + ")");
				}
			}
			catch (Exception ex)
			{
				if (IsLoaded)
					View.Form.SayError(ex, true);
			}
		}
		/// <summary>
		/// Clears every cached value that comes from settings; the start time returns to
		/// DateTime.MinValue until LoadDayUserSettings supplies a saved one.
		/// </summary>
		private void ResetSettings()
		{
			_homeLocation = _workLocation = null;
			_customLocations = null;
			_routeStart = _routeEnd = null;
			_routeIFrame.StartTime = DateTime.MinValue;
			_optimizationSettings = null;
		}

		/// <summary>
		/// Location values are "lat,lon,option" as SetStartEndLocation writes them. Options 1 and 2
		/// override home and work for the day; any other option updates that custom location's
		/// coordinates and keeps its stored title, or creates it titled by its key. Example:
		/// "50.1,14.4,3" with custom "3" titled Depot becomes "50.1,14.4,Depot".
		/// </summary>
		private void LoadDayUserSettings(string settingName)
		{
			var locationString = _dayUserSettings?.GetValue(settingName, null);
			if (!string.IsNullOrEmpty(locationString))
			{
				if (settingName == StartLocationSettingsKey || settingName == EndLocationSettingsKey)
				{
					var latLng = StringToLatLng(locationString, out string title);
					if (int.TryParse(title, NumberStyles.Integer, CultureInfo.InvariantCulture, out var option))
					{
						switch (option)
						{
							case 1:
								_homeLocation = locationString;
								break;
							case 2:
								_workLocation = locationString;
								break;
							default:
								if (CustomLocations.ContainsKey(title))
								{
									StringToLatLng((string)CustomLocations[title], out var customTitle);
									CustomLocations[title] = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", latLng[0], latLng[1], customTitle);
								}
								else
								{
									CustomLocations[title] = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", latLng[0], latLng[1], title);
								}
								break;
						}

						// The option number also becomes the day's start or end choice, which
						// RouteStart and RouteEnd prefer over the stored last option.
						if (settingName == StartLocationSettingsKey)
							_routeStart = option;
						else if (settingName == EndLocationSettingsKey)
							_routeEnd = option;
					}
				}
				else if (settingName == StartTimeSettingsKey)
				{
					// The start time is stored as minutes after midnight; an unparsable value
					// leaves the current start time.
					var time = TryParseSavedStartTime(locationString);
					if (time != null)
						_routeIFrame.StartTime = _routeIFrame.GetEffectiveStartDateTime(time);
				}
			}
		}

		/// <summary>
		/// Settings sent as JSON to the route web view through onConfigChanged. startTime is
		/// minutes after midnight, and startType and endType are option numbers.
		/// </summary>
		internal Dictionary<string, object> GetConfig()
		{
			var dateTimeFormat = DateTimeFormatInfo.CurrentInfo;
			var time = DateTime.Now.ToShortTimeString();
			// The designators are sent only when the current short time contains the AM or PM
			// text, which identifies a 12-hour clock; otherwise the value is null.
			var timeDesignators = !string.IsNullOrEmpty(dateTimeFormat.AMDesignator) && time.Contains(dateTimeFormat.AMDesignator) || !string.IsNullOrEmpty(dateTimeFormat.PMDesignator) && time.Contains(dateTimeFormat.PMDesignator) ? new[] { dateTimeFormat.AMDesignator, dateTimeFormat.PMDesignator } : null;

			return new Dictionary<string, object>
			{
				{ "routeEntityName", Localization.Get(RouteEntityName) },
				{ "routeEntityPlural", Localization.GetPlural(RouteEntityName)},
				{ "startField", StartField },
				{ "endField", EndField },
				{ "alternativeVisitLocationLatField", AlternativeVisitLocationLatField },
				{ "alternativeVisitLocationLngField", AlternativeVisitLocationLngField },
				{ "useMetricUnits", _routeSettings.UseMetricSystem },
				{ "timeDesignators", timeDesignators },
				{ "startTime", _routeIFrame.StartTime.TimeOfDay.TotalMinutes },
				{ "startType", RouteStart },
				{ "endType", RouteEnd },
				{ "completionStatuses", GetCompletionStatusVals() },
				{ "viewingMode", ViewingMode },
				{ "googleApiKey", Renvaren.UI.Platform.GoogleApiKey },
				{ "customLocations", CustomLocations},
				{ "fixedVisitField", FixedVisitField },
				{ "displayNameField", DisplayNameField },
				{ "dpiCoef", 1.0 } // screen density over the device's own base density: 1 on the desktop (Android divides by its DensityDpi)
			};
		}

		/// <summary>
		/// Non-null only while ReloadRouteAsync awaits the settings load.
		/// </summary>
		internal Task UserSettingLoading { get; private set; }

		/// <summary>
		/// Settings load first so that locations and start time are known before the fetch. For
		/// service appointments the user's service resource is resolved before the load, and
		/// OnRouteLoaded receives the result.
		/// </summary>
		public async void ReloadRouteAsync()
		{
			UserSettingLoading = ReloadUserSettings();
			await UserSettingLoading;
			UserSettingLoading = null;

			Action load = () =>
			{
				// Checked again because the form may have been cleared during the await or the
				// resource lookup.
				if (IsLoaded)
				{
					var fetch = PrepareRouteFetch();
					m_loadRequest = new LoadRequest {
						Fetch = fetch,
						IsOnline = Configuration.Instance.IsOnline,
						Repository = new DynamicRepository(fetch, null),
						IsDistinct = fetch.CheckNeedsDistinct(),
						WaitWindow = View.Form.ShowLocalizedWait("Msg.Loading"),
						Callback = OnRouteLoaded
					};
					OnlineRepository.AddRequest(m_loadRequest, m_loadRequest.IsOnline);
				}
			};

			if (IsServiceResourceNeeded)
			{
				TryLoadServiceResourceIdAsync(load);
			}
			else
			{
				load();
			}
		}

		/// <summary>
		/// Selects all attributes of the visits starting on the route day, sorted by start,
		/// excluding removal statuses, with the sync filter when online, an owner or resource
		/// restriction when configured, and an equality filter for each set filter field. It also
		/// outer-joins every related map's entity through the lookup field and records their GPS
		/// attributes in _relatedLinksGpsAttrs.
		/// </summary>
		private Fetch PrepareRouteFetch()
		{
			var fetch = new Fetch(_routeEntity);
			var entity = fetch.Entity;
			var filter = entity.Filter;
			entity.AddAttributes();

			if (_routeEntity.FindProperty(StartField) != null)
			{
				entity.Orders = new List<Order> { new Order { Attribute = StartField, IsDescending = false} };
				// The range is [day, next day), so a visit starting exactly at midnight belongs to
				// the later day.
				filter.Where(StartField, "ge", _routeDay);
				filter.Where(StartField, "lt", _routeDay.AddDays(1));
			}
			if (HasStatusField && _routeEntity.FindProperty(_statusField) != null)
				filter.Where(_statusField, "not-in", _statusDeletedValues);
			if (Configuration.Instance.IsOnline)
				DynamicEntityList<DynamicEntity>.ApplySyncFilter(fetch);

			// External mode adds no owner filter. Salesforce entities join the assigned resource
			// when a service resource is known and otherwise filter by ownerid2; other entities
			// filter by ownerid's runtime default.
			if (_userOwnedRecordsOnly)
			{
				MetaProperty meta = null;
				IReference val = null;
				if (!Configuration.Instance.Settings.IsExternalMode)
				{
					if (SalesforceMetadata.IsSalesforceEntity(_routeEntity.Name))
					{
						if (ServiceResourceId != null)
						{
							entity.AddLink(SalesforceSchema.AssignedResource.Name, "serviceappointmentid", "id", "inner").Filter =
								new Filter("serviceresourceid", ServiceResourceId.Id, "eq");
						}
						else
						{
							meta = _routeEntity.FindProperty("ownerid2");
							val = SalesforceMetadata.CurrentUserId;
						}
					}
					else
					{
						meta = _routeEntity.FindProperty("ownerid");
						val = meta?.RuntimeDefaultValue as IReference;
					}
				}

				if (val != null)
					filter.Where(meta.Name, val.Id);
			}

			if (_routeEntity.FindProperty(_lookupField) != null)
			{
				var gpsAttrs = new List<FetchAttribute>();
				var plainGpsAttrs = new List<FetchAttribute>();
				// Pairs found in the related lists' own queries come first and plain entity
				// lat/lon fields after, because GetRouteEntityLocation takes the first pair that
				// has both values.
				foreach (var map in _relatedMaps)
				{
					var entityName = map.EntityName;
					var entityMeta = Metadata.TryGetEntity(entityName);
					var link = entity.AddLink(entityName, entityMeta.PrimaryKeyName, _lookupField, "outer");
					// The related list's map query shows which link path carries its GPS fields;
					// CopyGpsLink repeats that path under this outer join.
					var childFetch = map.PairedList.LoadDataQuery(null);
					var gpsLink = CopyGpsLink(link, childFetch.Entity);
					if (gpsLink != null)
						gpsAttrs.AddRange(gpsLink);
					else
					{
						var latField = DynamicEntity.FindGpsFields(entityMeta, DynamicEntity.LatitudeSuffixes);
						var lonField = DynamicEntity.FindGpsFields(entityMeta, DynamicEntity.LongitudeSuffixes);
						if (latField.Length >= 1 && lonField.Length >= 1)
						{
							plainGpsAttrs.Add(link.AddAttribute(latField[0].Name));
							plainGpsAttrs.Add(link.AddAttribute(lonField[0].Name));
						}
					}
				}
				gpsAttrs.AddRange(plainGpsAttrs);
				_relatedLinksGpsAttrs = gpsAttrs.ToArray();
			}
			foreach (var kv in _filterFields)
			{
				var fieldName = kv.Key;
				var prop = _routeEntity[fieldName];
				if (prop != null)
				{
					var val = kv.Value;
					if (val != null)
					{
						// Reference filter values are compared by Id.
						if (prop.IsReference)
							val = ((IReference)val).Id;
						filter.Where(fieldName, val);
					}
				}
			}
			return fetch;
		}

		/// <summary>
		/// True only for service appointments when the assigned-resource and service-resource
		/// entities are both enabled.
		/// </summary>
		private bool IsServiceResourceNeeded =>
			_routeEntity.Name == "sf_serviceappointment" &&
			Metadata.IsEntityEnabled(SalesforceSchema.AssignedResource.Name) &&
			Metadata.IsEntityEnabled(SalesforceSchema.ServiceResource.Name);

		/// <summary>
		/// Looks up the current user's active service resource of type "T" once per controller; the
		/// result, even null, is cached behind _isServiceResourceIdLoadTried. A failed query shows
		/// the error and leaves the flag unset, so the next load retries, and the route load
		/// continues either way.
		/// </summary>
		private void TryLoadServiceResourceIdAsync(Action continueWith)
		{
			if (!IsLoaded)
				return;

			if (_isServiceResourceIdLoadTried)
			{
				continueWith();
				return;
			}

			var fetch = new Fetch(SalesforceSchema.ServiceResource.Name);
			fetch.Entity.Filter = new Filter("relatedrecordid", SalesforceMetadata.CurrentUserId.Id);
			fetch.Entity.Filter.Conditions.Add(new Condition
			{
				Attribute = "isactive",
				Operator = "eq",
				Value = true
			});
			fetch.Entity.Filter.Conditions.Add(new Condition
			{
				Attribute = "resourcetype",
				Operator = "eq",
				Value = "T"
			});
			fetch.Entity.AddAttribute("id");
			fetch.Entity.AddAttribute("name");

			m_loadRequest = new LoadRequest {
				Fetch = fetch,
				IsOnline = Configuration.Instance.IsOnline,
				Repository = new DynamicRepository(fetch, null),
				IsDistinct = fetch.CheckNeedsDistinct(),
				WaitWindow = View.Form.ShowLocalizedWait("Msg.Loading"),
				Callback = objLoadResult =>
				{
					var lr = (LoadRequest)objLoadResult;
					if (lr == m_loadRequest)
					{
						m_loadRequest = null;
					}
					if (lr.Exception != null)
					{
						View.Form.SayError(lr.Exception);
					}
					else
					{
						// Only the first match is used. Null means the owner filter uses ownerid2
						// and no assigned-resource records are created on save.
						ServiceResourceId = lr.Result?.FirstOrDefault();
						_isServiceResourceIdLoadTried = true;
					}

					continueWith();
				}
			};
			OnlineRepository.AddRequest(m_loadRequest, m_loadRequest.IsOnline);
		}

		private bool _isServiceResourceIdLoadTried;
		internal IReference ServiceResourceId;

		/// <summary>
		/// Only a record not yet saved gets a new assigned-resource record linking it to
		/// ServiceResourceId; callers check that the id is set.
		/// </summary>
		internal DynamicEntity CreateAssignedResourceIfNeeded(DynamicEntity itemToSave)
		{
			if (itemToSave.IsNew)
			{
				var assignedResource = DynamicRepository.GetInstance(SalesforceSchema.AssignedResource.Name, null, false).CreateNewInstance();
				assignedResource["serviceresourceid"] = ServiceResourceId;
				assignedResource["serviceappointmentid"] = itemToSave;
				return assignedResource;
			}
			return null;
		}

		/// <summary>
		/// Depth-first: uses srcEntity's own lat/lon attributes when both exist; otherwise it tries
		/// each link recursively and adds to dstEntity only the first outer-link chain that yields
		/// a pair. It returns the two attributes added at the deepest level, or null.
		/// </summary>
		private FetchAttribute[] CopyGpsLink(FetchEntity dstEntity, FetchEntity srcEntity)
		{
			var attributes = srcEntity.Attributes;
			if (attributes != null)
			{
				var lat = attributes.FirstOrDefault(p => DynamicEntity.IsGpsField(p.GetMetaProperty(srcEntity), DynamicEntity.LatitudeSuffixes));
				var lon = attributes.FirstOrDefault(p => DynamicEntity.IsGpsField(p.GetMetaProperty(srcEntity), DynamicEntity.LongitudeSuffixes));
				if (lat != null && lon != null)
					return new[] { dstEntity.AddAttribute(lat.Name), dstEntity.AddAttribute(lon.Name) };
			}
			var links = srcEntity.Links;
			if (links != null)
			{
				foreach (var link in links)
				{
					var newLink = new LinkEntity {
						Name = link.Name,
						From = link.From,
						To = link.To,
						LinkType = "outer"
					};
					var gpsAttrs = CopyGpsLink(newLink, link);
					if (gpsAttrs != null)
					{
						if (dstEntity.Links == null)
							dstEntity.Links = new List<LinkEntity>{newLink};
						else
							dstEntity.Links.Add(newLink);
						return gpsAttrs;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Clears the pending load, starts a new completed list and, on error, an empty route with
		/// the message shown.
		/// </summary>
		private void OnRouteLoaded(object r)
		{
			var request = (LoadRequest)r;
			if (request == m_loadRequest)
			{
				m_loadRequest = null;
			}
			_completedList = new List<DynamicEntity>();
			if (request.Exception != null)
			{
				_myRoute = new List<DynamicEntity>();
				View.Form.SayError(request.Exception);
			}
			else
			{
				// Visits without any location never enter the route; RefreshDirections repeats
				// this check later.
				_myRoute = request.Result.Where(e => GetRouteEntityLocation(e, out _, out _)).ToList();
				ReloadRouteAfterCleanup();

				RaiseJSBridgeEvent("onRouteReloaded", null, null);
			}
		}

		/// <summary>
		/// The pending flag makes OnLoadCompleted, which runs after Reload queries the map, redraw
		/// directions and fit the region.
		/// </summary>
		internal void ReloadRouteAfterCleanup()
		{
			_refreshDirectionsPending |= DirectionsRequest.RefreshAndMove;
			Reload();
		}

		/// <summary>
		/// Applies only to today, with fixed visits configured, when a fixed visit has already
		/// started. It asks whether to drop them, once per day unless forced; on yes it offers to
		/// start the route at the end of the latest ongoing fixed visit, rounded up, and removes
		/// all past fixed visits. Example: at 10:20 with fixed 9:00–10:00 and 10:00–11:00 both are
		/// past and the second is ongoing, so 11:00 is offered. Returns true when visits were
		/// removed.
		/// </summary>
		internal async Task<bool> CleanupPastFixedVisitsAsync(List<DynamicEntity> route, DateTime now, bool forcePastFixedVisitsCheck = false)
		{
			var removePastFixed = _removeTodayPastFixedAppointments == true;
			List<DynamicEntity> newRoute = route;
			if (RouteDay.Date == now.Date && !string.IsNullOrEmpty(FixedVisitField) && HasPastFixedVisits(route, now))
			{
				if (forcePastFixedVisitsCheck || !_removeTodayPastFixedAppointments.HasValue)
				{
					var question = Localization.Get("RoutePlanner.PastFixedVisitsDetected");
					var pastFixedOptions = new[] { Localization.Get("RoutePlanner.PastFixedVisitsDetectedYes"), Localization.Get("RoutePlanner.PastFixedVisitsDetectedNo") };
					var removePastFixedRes = await View.Form.MessageBoxAsync(question, true, pastFixedOptions);

					removePastFixed = removePastFixedRes == 0;
				}
				if (removePastFixed)
				{
					var ongoing = route.Where(e => IsOngoingFixedVisit(e, now)).OrderByDescending(e => e.TryGetValue<DateTime>(EndField)).FirstOrDefault();
					if (ongoing != null)
					{
						var newStartDateTime = ongoing.TryGetValue<DateTime>(EndField);
						if (newStartDateTime != DateTime.MinValue)
						{
							var newStart = newStartDateTime.ToShortTimeString();
							var meetingQuestion = string.Format(Localization.Get("RoutePlanner.OngoingFixedMeetingDetected"), ongoing.TryGetValue<string>(DisplayNameField), newStart);
							var meetingOptions = new[] { string.Format(Localization.Get("RoutePlanner.OngoingFixedMeetingDetectedYes"), newStart), Localization.Get("RoutePlanner.OngoingFixedMeetingDetectedNo") };
							var meetingRes = await View.Form.MessageBoxAsync(meetingQuestion, true, meetingOptions);
							if (meetingRes == 0)
								_routeIFrame.StartTime = RoundUp(newStartDateTime);
						}
					}
					newRoute = route.Where(e => !IsPastFixedVisit(e, now)).ToList();
				}
			}
			// The answer is remembered; when nothing needed cleaning, a stored null becomes false,
			// so a later call without force does not ask.
			_removeTodayPastFixedAppointments = removePastFixed;
			_myRoute = newRoute;

			return route != newRoute;
		}

		/// <summary>
		/// With a route loaded the region follows the directions; otherwise it centers on the
		/// device position, or falls back to the base default.
		/// </summary>
		protected override void SetDefaultRegion()
		{
			if (_myRoute != null)
				RequestDirectionsRefresh(true);
			else if (_currentLocation != null)
				View.SetCenter(_currentLocation[0], _currentLocation[1], SelectedZoomLevel, true);
			else
				base.SetDefaultRegion();
		}

		/// <summary>
		/// Empty hook, called after each change of a visit's times or membership.
		/// </summary>
		internal void OnRouteEntityUpdated(DynamicEntity entity)
		{
		}

		/// <summary>
		/// Reacts to records saved elsewhere: an update of a route visit merges its values, and a
		/// delete removes it.
		/// </summary>
		private void DynamicEntity_Modified(object sender, EntityModifiedEventArgs args)
		{
			if (_myRoute != null)
			{
				if (args.EntityName == _routeEntity.Name)
				{
					var index = _myRoute.IndexOf(e => e.Compare(args.Entity));
					if (index >= 0)
					{
						switch (args.Operation)
						{
							case EntityOperation.Updated:
								if (args.Entity is DynamicEntity changedEntity)
								{
									UpdateEntityValues(index, changedEntity);
								}
								break;
							case EntityOperation.Deleted:
								RemoveAnnotationAndRefresh(index);
								break;
						}
						return;
					}
				}
				// Any other modified record that is a visit's lookup target makes the web view
				// reload that visit's opening hours.
				if (sender is DynamicEntity changedRecord)
				{
					var entity = MyRoute.Find(e => e.TryGetValue<IReference>(_lookupField)?.Id.Equals(changedRecord.Id) == true);
					if (entity != null)
						_routeIFrame.InvokeScript($"routePlanner.reloadOpeningHours('{entity.Id}')");
				}
			}
		}

		/// <summary>
		/// A route visit gets its callout command and is selected in the web view; a record not on
		/// the route gets the add command, and the web view is told about an addition candidate
		/// with no visit selected.
		/// </summary>
		private void OnAnnotationSelected(object sender, MapAnnotationEventArgs e)
		{
			if (_myRoute != null)
			{
				bool isAdd = false;
				DynamicEntity entity = null;
				if (e.Annotation is EntityAnnotation annot)
				{
					entity = annot.Entity;
					if (entity != null)
					{
						var idx = _myRoute.IndexOf(entity);
						if (idx >= 0)
						{
							entity = _myRoute[idx];
							annot.CalloutCommand = GetCalloutCommand(entity);
						}
						else
						{
							entity = null;
							isAdd = true;
							annot.CalloutCommand = AddToRouteImg;
						}
					}
				}
				_routeIFrame.SelectEntity(entity, isAdd);
			}
		}

		/// <summary>
		/// Unsaved visits can be removed; saved ones can be completed when a status field exists
		/// and completion is enabled; otherwise there is no command.
		/// </summary>
		private string GetCalloutCommand(DynamicEntity entity)
		{
			if (entity.IsNew)
				return RemoveFromRouteImg;

			if (HasStatusField && !_disableCompletion)
				return CompleteImg;

			return null;
		}

		private bool HasStatusField => _statusField != null && _routeEntity.FindProperty(_statusField) != null;

		/// <summary>
		/// Only the first position fix triggers a refresh, and only when start or end is unset and
		/// falls back to it; later fixes are stored without a refresh.
		/// </summary>
		private void _OnCurrentLocationChanged(double lat, double lon)
		{
			bool startLocSet = _currentLocation == null && (_startLocation == null || _endLocation == null);
			_currentLocation = new[] { lat, lon };
			if (startLocSet)
			{
				RequestDirectionsRefresh();
			}
		}

		/// <param name="fixArrivalTimesInDirections">
		/// If true, when it processes DirectionsFound event from plugin, it modifies the TravelTime of following visit,
		/// so predicted visit arrival time in calculated directions will be set to exactly the start time of the entity.
		/// Set to false when refreshing due to settings/location change and we only need to visualize possible route.
		/// </param>
		internal void RequestDirectionsRefresh(bool setMapRegion = false, bool fixArrivalTimesInDirections = false)
		{
			if (fixArrivalTimesInDirections && !_fixArrivalTimesInDirections)
				_fixArrivalTimesInDirections = true;
			// While entities or the route load, the request is only recorded for OnLoadCompleted;
			// RefreshAndMove stays once set because the flags are OR-ed.
			if (_loadingEntities || m_loadRequest != null)
				_refreshDirectionsPending |= setMapRegion ? DirectionsRequest.RefreshAndMove : DirectionsRequest.Refresh;
			else
				RefreshDirections(setMapRegion);
		}

		/// <summary>
		/// Stores the directions for FixItemStart, aligns travel times once when asked, and passes
		/// them to the web view. If a visit was appended, it then reschedules from that index on.
		/// </summary>
		private void OnDirectionsFound(object sender, MapDirectionsFoundArgs args)
		{
			_directions = args;

			if (_fixArrivalTimesInDirections)
			{
				_fixArrivalTimesInDirections = false;
				FixFoundDirections(args, _myRoute);
			}

			_routeIFrame.OnDirectionsFound(args);
			if (_startFixIndex >= 0)
			{
				if (_startFixIndex == 0)
					FixEntities(_routeIFrame.StartTime);
				else
					FixEntities(DateTime.MinValue);
			}
		}

		/// <summary>
		/// Runs only when there is one step per visit plus one. For each visit the arrival is the
		/// previous end (or the route start) plus the travel time; if that is later than the
		/// planned start, the step's travel time is shortened by the difference. Example: start
		/// 8:00, travel 1800 s and a visit at 8:20 give diff 600 and travel time 1200.
		/// </summary>
		private void FixFoundDirections(MapDirectionsFoundArgs args, ICollection<DynamicEntity> myRoute)
		{
			if (myRoute != null)
			{
				if (args?.Steps != null && args.Steps.Length == myRoute.Count + 1)
				{
					var arrivalTime = _routeIFrame.StartTime;
					for (int i = 0; i < myRoute.Count; i++)
					{
						var oldTT = args.Steps[i].TravelTime;
						var expectedVisitArrival = arrivalTime.AddSeconds(oldTT);
						var actualVisitArrival = GetStartValue(_myRoute[i]);
						if (expectedVisitArrival > actualVisitArrival)
						{
							var diff = Convert.ToInt32((expectedVisitArrival - actualVisitArrival).TotalSeconds);
							// expected and actual are rounded to seconds, so the difference may be 0 and there is nothing to subtract
							if (diff > 0)
							{
								var newTT = oldTT - diff;
								args.Steps[i].TravelTime = newTT;
							}
						}
						arrivalTime = GetEndValue(_myRoute[i]);
					}
				}
			}
		}

		/// <summary>
		/// Starting at _startFixIndex, later visits that cannot be reached in time are pushed
		/// later, with pins and web view times updated, and then the index is cleared. Passing
		/// MinValue for a later index has no effect, since FixItemStart uses the previous visit's
		/// end for any index above 0.
		/// </summary>
		private void FixEntities(DateTime start)
		{
			if (_startFixIndex >= 0)
			{
				for (int idx = _startFixIndex; idx < _myRoute.Count; idx++)
				{
					var changed = FixItemStart(idx, start);
					if (changed != null)
					{
						UpdateRouteAnnotation(changed, idx);
						_routeIFrame.UpdateTimeField(idx, true, GetStartValue(changed));
						_routeIFrame.UpdateTimeField(idx, false, GetEndValue(changed));
					}
				}
				_startFixIndex = -1;
			}
		}

		/// <summary>
		/// Picks the travel leg: step index when the directions have more steps than visits, or
		/// with a start location and the index in range; otherwise the previous step, or 600 s when
		/// none fits. The arrival is the route start (index 0) or the previous end plus travel,
		/// rounded up with at least 1-minute granularity, and the visit only moves later with its
		/// length kept. Example: previous end 10:00 and 720 s at 5-minute rounding give 10:15, so a
		/// visit at 10:10 moves there and one at 10:30 stays.
		/// </summary>
		internal DynamicEntity FixItemStart(int index, DateTime startTime)
		{
			var item = _myRoute[index];
			var steps = _directions.Steps;
			var oldStart = GetStartValue(item);
			var duration = GetEndValue(item) - oldStart;
			var travelTime = 600;
			if (steps.Length > _myRoute.Count)
			{
				travelTime = steps[index].TravelTime;
			}
			else if (HasStartLocation && index < steps.Length)
			{
				travelTime = steps[index].TravelTime;
			}
			else if (index > 0 && index <= steps.Length)
				travelTime = steps[index - 1].TravelTime;

			var arrival = index == 0 ? startTime : GetEndValue(_myRoute[index - 1]);

			arrival = arrival.AddSeconds(travelTime);
			arrival = RoundUp(arrival, useOneForNoRoundup: true);

			if (arrival > oldStart)
			{
				SetStartValue(item, arrival);
				SetEndValue(item, arrival + duration);
				OnRouteEntityUpdated(item);
				return item;
			}
			return null;
		}

		/// <summary>
		/// Moves the visit with id src to dstIdx. The visits in between shift one slot toward src's
		/// old place, and every moved visit takes the start of the slot it lands in while keeping
		/// its length. Example: A 8:00, B 9:00, C 10:00, dragging C to 0 gives C 8:00, A 9:00, B
		/// 10:00.
		/// </summary>
		internal void DragRouteEntity(Guid src, int dstIdx)
		{
			var srcIdx = _myRoute.IndexOf(e => e.Id.Equals(src));
			if (srcIdx >= 0 && dstIdx >= 0 && dstIdx < _myRoute.Count && srcIdx != dstIdx)
			{
				int end = dstIdx;
				int step = 0;
				DynamicEntity prev = null;
				var dstStart = default(DateTime);
				if (srcIdx > dstIdx)
				{
					step = 1;
				}
				else if (srcIdx < dstIdx)
				{
					step = -1;
				}
				var startStreak = Math.Min(srcIdx, dstIdx);
				var endStreak = Math.Max(srcIdx, dstIdx);
				// For adjacent slots the two visits trade places: prev is the visit at the drop
				// slot, and the shifting loop below does not run.
				if (srcIdx == dstIdx + step)
				{
					// simple swap
					dstStart = GetStartValue(_myRoute[end]);
					prev = _myRoute[dstIdx];
				}
				// shift the entities between the drop position and the drag position
				while (startStreak < endStreak - 1)
				{
					DynamicEntity srcEntity;
					if (end == dstIdx)
					{
						// first run, store the start of the drop position
						srcEntity = _myRoute[end];
						dstStart = GetStartValue(srcEntity);
					}
					else
					{
						srcEntity = prev;
					}
					var dstEntity = _myRoute[end + step];
					prev = dstEntity;
					var srcStart2 = GetStartValue(srcEntity);
					var srcEnd2 = GetEndValue(srcEntity);
					var prevStart2 = GetStartValue(dstEntity);
					var duration = srcEnd2 - srcStart2;
					SetEndValue(srcEntity, prevStart2 + duration);
					SetStartValue(srcEntity, prevStart2);
					end = end + step;
					_myRoute[end] = srcEntity;
					OnRouteEntityUpdated(dstEntity);
					UpdateRouteAnnotation(srcEntity, end);
					startStreak++;
				}
				DateTime srcStart;
				{
					// update src
					var srcEntity = _myRoute[srcIdx];
					var dstEntity = _myRoute[dstIdx];
					// srcStart is the dragged visit's old start, which prev (the last shifted
					// visit, or the swap partner) takes below.
					srcStart = GetStartValue(srcEntity);
					var duration = GetEndValue(srcEntity) - srcStart;
					SetEndValue(srcEntity, dstStart + duration);
					SetStartValue(srcEntity, dstStart);

					_myRoute[dstIdx] = srcEntity;

					OnRouteEntityUpdated(dstEntity);
					UpdateRouteAnnotation(srcEntity, dstIdx);
				}
				{
					// update dst
					var dstEntity = prev;
					var srcEntity = _myRoute[srcIdx];
					var prevStart = GetStartValue(dstEntity);
					var prevEnd = GetEndValue(dstEntity);
					var duration = prevEnd - prevStart;
					SetEndValue(dstEntity, srcStart + duration);
					SetStartValue(dstEntity, srcStart);

					_myRoute[srcIdx] = dstEntity;

					OnRouteEntityUpdated(srcEntity);
					UpdateRouteAnnotation(dstEntity, srcIdx);
				}

				RequestDirectionsRefresh();
			}
		}

		/// <summary>
		/// After the start of the visit at changedPos was edited, moves it up past earlier visits
		/// that start later, or down past later ones that start earlier, like one insertion-sort
		/// pass. Example: starts 8:00, 9:00, 10:00 with the third changed to 8:30 end up in the
		/// order 8:00, 8:30, 9:00. Directions refresh only if something moved.
		/// </summary>
		internal bool ReorderAfterChange(int changedPos)
		{
			bool changed = false;
			var item = _myRoute[changedPos];
			var start = GetStartValue(item);
			if (changedPos > 0)
			{
				// reorder M to top
				int i = changedPos;
				while (--i >= 0)
				{
					if (GetStartValue(_myRoute[i]) > start)
					{
						_myRoute[i + 1] = _myRoute[i];
						changed = true;
					}
					else break;
				}
				i++;
				if (i != changedPos)
					_myRoute[i] = item;
			}
			if (changedPos < _myRoute.Count - 1)
			{
				// reorder M to bottom
				int i = changedPos;
				while (++i < _myRoute.Count)
				{
					if (GetStartValue(_myRoute[i]) < start)
					{
						_myRoute[i - 1] = _myRoute[i];
						changed = true;
					}
					else break;
				}
				i--;
				if (i != changedPos)
					_myRoute[i] = item;
			}
			if (changed)
				RequestDirectionsRefresh();
			return changed;
		}

		/// <summary>
		/// Builds a flat lat,lon list of the start, each visit and the end, with start and end
		/// falling back to the device position. Visits without a location are removed from the
		/// route and their names returned newline-separated. Directions are requested only for a
		/// non-empty route whose points differ from the last request; an empty route clears them
		/// and recenters when zoomed far out.
		/// </summary>
		private string RefreshDirections(bool setMapRegion)
		{
			string missingEntities = string.Empty;
			var locations = new List<double>();
			_refreshDirectionsPending = DirectionsRequest.None;
			RemoveTempAnnotation();
			if (_myRoute != null)
			{
				var start = _startLocation ?? _currentLocation;
				if (start != null)
					locations.AddRange(start);
				var toRemove = new List<DynamicEntity>();
				foreach (var e in _myRoute)
				{
					if (GetRouteEntityLocation(e, out var lat, out var lon))
					{
						locations.Add(lat);
						locations.Add(lon);
					}
					else
					{
						toRemove.Add(e);
						missingEntities += e.PrimaryName + "\n";
					}
				}
				// Removal happens after the loop because the route cannot change while it is being
				// enumerated.
				toRemove.ForEach(e => _myRoute.Remove(e));
				var end = _endLocation ?? _currentLocation;
				if (end != null)
					locations.AddRange(end);
			}

			_routeIFrame.Reload();
			if (_myRoute?.Count > 0)
			{
				var directionPoints = locations.ToArray();
				// Unchanged points skip the directions request, so repeated refreshes of the same
				// route cost nothing.
				if (DirectionsPointsChanged(directionPoints))
				{
					_cachedDirectionsPoints = directionPoints;
					_routeIFrame.ResetDirections();
					View.ShowDirections(setMapRegion, directionPoints);
				}
			}
			else
			{
				// remove directions
				_cachedDirectionsPoints = null;
				_routeIFrame.ResetDirections();
				View.ShowDirections(false, null);
				if (_currentLocation != null && View.ZoomLevel < 5)
					View.SetCenter(_currentLocation[0], _currentLocation[1], SelectedZoomLevel, true);
			}
			return missingEntities;
		}

		/// <summary>
		/// Compares element by element with the last requested points; no cache or a different
		/// length counts as changed.
		/// </summary>
		private bool DirectionsPointsChanged(double[] newDirectionPoints)
		{
			if (_cachedDirectionsPoints?.Length == newDirectionPoints.Length)
			{
				for (int i = 0; i < newDirectionPoints.Length; i++)
				{
					if (_cachedDirectionsPoints[i] != newDirectionPoints[i])
						return true;
				}
				return false;
			}
			return true;
		}

		private int FindAnnotationIndex(DynamicEntity entity)
		{
			return _myRoute?.IndexOf(entity) ?? -1;
		}

		/// <summary>
		/// Removing by index shifts later visits up; Reload then renumbers the pins and redraws the
		/// directions.
		/// </summary>
		private void RemoveAnnotationAndRefresh(int annIndex)
		{
			_myRoute.RemoveAt(annIndex);
			View.SelectedAnnotation = null;
			_refreshDirectionsPending |= DirectionsRequest.Refresh;
			Reload();
		}

		/// <summary>
		/// Lets the hidden web view handle onItemRemoved first; without one the visit is removed at
		/// once.
		/// </summary>
		internal void RemoveEntity(DynamicEntity entity)
		{
			var annIndex = FindAnnotationIndex(entity);
			if (annIndex >= 0)
			{
				RaiseJSBridgeEvent("onItemRemoved", entity, () => RemoveAnnotationAndRefresh(annIndex));
			}
		}

		/// <summary>
		/// Requires update permission on the status field, and only saved visits on the route can
		/// be completed. After the OnCompleted script and the web view event succeed, the status is
		/// set; the visit joins _completedList if dirty and leaves the route on the UI thread.
		/// </summary>
		internal void CompleteEntity(DynamicEntity entity, int status)
		{
			if (!CanUserUpdateField(entity, _statusField))
			{
				View.Form.SayText(string.Format(Localization.Get("RoutePlanner.VisitFieldUpdateForbidden"), _statusField));
				return;
			}
			if (_myRoute != null)
			{
				var annIndex = _myRoute.IndexOf(entity);
				if (annIndex >= 0)
				{
					if (!entity.IsNew && !string.IsNullOrEmpty(_statusField))
					{
						RunScript(RouteScript.OnCompleted, entity, res =>
						{
							if (res)
							{
								RaiseJSBridgeEvent("onItemCompleted", entity, () =>
								{
									// String-status mode maps the code to its label and then to
									// the option whose Value equals it, storing that option's Key;
									// for example, code 1 labelled Done stores the Key of the Done
									// option.
									if (IsStringListStatus && _customTranslatedOptions.Count > status && GetCompletionStatusVals().TryGetValue(status, out var textValue))
									{
										// Get the string value of the new status
										var newValueIndex = _customTranslatedOptions.FindIndex(a => string.Equals(a.Value, textValue, StringComparison.OrdinalIgnoreCase));
										entity.IsDirty = newValueIndex != -1 && entity.TrySetValue(_statusField, _customTranslatedOptions[newValueIndex].Key);
									}
									else
									{
										entity[_statusField] = status;
									}
									// dirty only mean that we need to save entity and completion status change is saved separately
									if (entity.IsDirty)
										_completedList.Add(entity);
									View.Form.InvokeOnUIThread((_) => RemoveAnnotationAndRefresh(annIndex), null);
								});
							}
						});
					}
				}
			}
		}

		/// <summary>
		/// Without a loaded hidden web view the callback runs at once. When ValidateAsync returns
		/// null, this method returns and the message handler decides: a null message continues, an
		/// empty message stops silently, and other text is shown. Any other return value falls
		/// through to the direct call below.
		/// </summary>
		private void JSBridgeValidate(DynamicEntity entity, Action callback)
		{
			if (_hiddenIFrame != null && _hiddenIFrame.IsLoaded)
			{
				if (_hiddenIFrame.ValidateAsync(entity, message =>
				{
					if (message == null)
						callback?.Invoke();
					else if (message == string.Empty)
						return;
					else // validation returned error message
					{
						View.Form.SayText(message);
						return;
					}
				}) == null)
					return;
			}
			callback?.Invoke();
		}

		/// <summary>
		/// The web view decides when to invoke the callback; without one the callback runs at once.
		/// </summary>
		private void RaiseJSBridgeEvent(string eventName, DynamicEntity entity, Action callback)
		{
			if (_hiddenIFrame != null && _hiddenIFrame.IsLoaded)
				_hiddenIFrame.RaiseRoutePlanEvent(eventName, entity, callback);
			else
				callback?.Invoke();
		}

		/// <summary>
		/// Records not yet on the server (new, flagged new for the server, or Salesforce records
		/// without id2) need create permission, others update permission. A non-editable record or
		/// an empty field name gives false.
		/// </summary>
		internal bool CanUserUpdateField(DynamicEntity entityToChange, string fieldName)
		{
			bool result = false;
			if (!string.IsNullOrEmpty(fieldName))
			{
				var entity = entityToChange;
				if (entity.IsEditable)
				{
					var visitSyncType = entity.IsNew || (entity.IsNewForServer == true) || (SalesforceMetadata.IsSalesforceEntity(entity.EntityName) && string.IsNullOrEmpty(entity["id2"] as string))
				? PropertyPermission.Create : PropertyPermission.Update;
					result = Metadata.IsPropertyEnabled(entity.Meta, fieldName, visitSyncType);
				}
			}
			return result;
		}

		/// <summary>
		/// Merges a copy saved elsewhere into the route item. A new removal status, or a start
		/// moved to another day, takes the visit off the route, and a changed alternative location
		/// reloads the map. Otherwise changed name and times go to the web view, every property is
		/// copied, the item is marked clean, and the pin is rebuilt when name or times changed.
		/// </summary>
		private void UpdateEntityValues(int index, DynamicEntity changedEntity)
		{
			bool nameChanged = false;
			var item = _myRoute[index];
			if (HasStatusField)
			{
				var status = changedEntity[_statusField];
				if (item[_statusField] != status && _statusDeletedValues.Contains(status.ToString()))
				{
					RemoveAnnotationAndRefresh(index);
					return;
				}
			}

			var name = changedEntity.TryGetValue<string>(DisplayNameField);
			if (item.TryGetValue<string>(DisplayNameField) != name)
			{
				_routeIFrame.UpdateNameField(index, name);
				nameChanged = true;
			}
			var itemStart = GetStartValue(changedEntity);
			if (!itemStart.Equals(GetStartValue(item)))
			{
				if (itemStart.Date != _routeDay)
				{
					RemoveAnnotationAndRefresh(index);
					return;
				}
				_routeIFrame.UpdateTimeField(index, true, itemStart);
				nameChanged = true;
			}
			var itemEnd = GetEndValue(changedEntity);
			if (!itemEnd.Equals(GetEndValue(item)))
			{
				_routeIFrame.UpdateTimeField(index, false, itemEnd);
				nameChanged = true;
			}
			// The old and new location values are compared only when both copies have the field.
			if (!string.IsNullOrEmpty(AlternativeVisitLocationLatField) && !string.IsNullOrEmpty(AlternativeVisitLocationLngField))
			{
				if (changedEntity.TryGetValue(AlternativeVisitLocationLatField, out var latFieldValue) &&
					item.TryGetValue(AlternativeVisitLocationLatField, out var latFieldValueOld) && !Equals(latFieldValue, latFieldValueOld) ||
					changedEntity.TryGetValue(AlternativeVisitLocationLngField, out var lngFieldValue) &&
					item.TryGetValue(AlternativeVisitLocationLngField, out var lngFieldValueOld) && !Equals(lngFieldValue, lngFieldValueOld))
				{
					Reload();
					return;
				}
			}
			foreach (var prop in changedEntity.Meta.Properties)
			{
				item.TrySetValue(prop.Name, changedEntity[prop.Name]);
			}
			item.IsDirty = false;
			if (nameChanged)
				UpdateRouteAnnotation(item, index);
			OnRouteEntityUpdated(item);
		}

		/// <summary>
		/// Sends an edited visit's name and times to the web view row, and rebuilds its pin only
		/// when the title or time differs and no load is running.
		/// </summary>
		public void ApplyRouteEntityChanges(DynamicEntity entity)
		{
			var index = _myRoute.IndexOf(entity);
			if (index >= 0)
			{
				// update annotation from entity
				var name = entity.TryGetValue<string>(DisplayNameField);
				var start = GetStartValue(entity);
				var ann = View.Annotations.FirstOrDefault(a => a is EntityAnnotation other && entity.Equals(other.Entity)) as EntityAnnotation;
				if (ann != null && !_loadingEntities)
				{
					var time = start.ToShortTimeString();
					if (name != ann.Title || time != ann.Subtitle)
						UpdateRouteAnnotation(entity, index);
				}
				_routeIFrame.UpdateNameField(index, name);
				_routeIFrame.UpdateTimeField(index, true, start);
				_routeIFrame.UpdateTimeField(index, false, GetEndValue(entity));
			}
			OnRouteEntityUpdated(entity);
		}

		/// <summary>
		/// Dispatches on the callout command to complete, remove or add. Adding an existing visit
		/// record runs OnAdded and appends it. Adding a related record creates a visit linked to
		/// it, prefilled with its name and the filter values, and may ask for a record type first.
		/// </summary>
		protected override void OnAnnotationCallout(EntityAnnotation annotation)
		{
			var entity = annotation.Entity;
			if (annotation.CalloutCommand == CompleteImg)
			{
				// For text statuses this parse fails and code 0 is used, which
				// GetCompletionStatusVals maps from the first entry's position.
				if (!int.TryParse(_statusDeletedValues[0], out var completedState))
					completedState = 0;

				CompleteEntity(entity, completedState);
			}
			else if (annotation.CalloutCommand == RemoveFromRouteImg)
			{
				RemoveEntity(entity);
			}
			else if (annotation.CalloutCommand == AddToRouteImg)
			{
				if (_myRoute == null)
					return;

				if (entity.EntityName == _routeEntity.Name)
				{
					// Existing visit records are added at the end by AddNewRouteEntity once the
					// OnAdded script succeeds.

					RunScript(RouteScript.OnAdded, entity, res =>
					{
						if (res)
							AddNewRouteEntity(entity, annotation);
					});
				}
				else if (!_myRoute.Contains(entity))
				{
					// A null repository leaves the callout without effect.
					var repo = DynamicRepository.GetInstance(_routeEntity);
					if (repo != null)
					{
						var newEntity = repo.CreateNewInstance();
						newEntity.IsOnline = Configuration.Instance.IsOnline;
						newEntity[_routeEntity.PrimaryFieldName] = entity.PrimaryName;
						if (_routeEntity.PrimaryFieldName != DisplayNameField)
							newEntity[DisplayNameField] = entity.PrimaryName;
						newEntity[_lookupField] = new Reference(entity.Id, entity.EntityName, entity.PrimaryName);
						foreach (var kv in _filterFields)
						{
							newEntity.TrySetValue(kv.Key, kv.Value);
						}

						// An empty organizer list gets the filtered owner, or the system user when
						// no owner filter is set.
						var organizers = newEntity.TryGetValue<IList<IReference>>(_routeSettings.DefaultOrganizerField);
						if (organizers != null && organizers.Count == 0)
						{
							var organizer = _filterFields.TryGetValue("ownerid", out var owner) ? (IReference) owner : Metadata.SystemUserId;
							organizers.Add(organizer);
						}

						// When a record type must be chosen, creation continues in the settings
						// callback instead of below.
						if (Configuration.Instance.Settings.IsConnectedToSalesforce && !Configuration.Instance.Settings.SalesforceDisableRecordTypePrompt)
						{
							var sfNewEntity = SalesforceMetadata.GetEntityByRenvarenName(newEntity.EntityName);
							if (sfNewEntity != null && sfNewEntity.HasRecordTypeEnabled && sfNewEntity.CanUserSetRecordType)
							{
								_routeSettings.SetSelectedRecordType(newEntity, () => FinishCreatingNewRoutePlanEntity(annotation, newEntity, entity));
								return;
							}
						}

						FinishCreatingNewRoutePlanEntity(annotation, newEntity, entity);
					}
				}
			}
			else
				base.OnAnnotationCallout(annotation);
		}

		/// <summary>
		/// Sets ownerid2 to the current user on Salesforce records that lack it, schedules the
		/// visit, copies the related record's coordinates onto it, marks it Generated, then runs
		/// OnAdded and the onItemAdded event before appending it.
		/// </summary>
		private void FinishCreatingNewRoutePlanEntity(EntityAnnotation annotation, DynamicEntity newEntity, DynamicEntity entity)
		{

			if (SalesforceMetadata.IsSalesforceEntity(newEntity.EntityName) && newEntity.TryGetValue<IReference>("ownerid2") == null)
			{
				newEntity.TrySetValue("ownerid2", SalesforceMetadata.CurrentUserId);
			}

			DateTime lastEnd;
			// Example with defaults: a last end of 14:00 gives a visit from 14:10 to 14:40, that
			// is 10 minutes, then FallbackTravelTime plus DefaultDuration after the base. With an
			// empty route whose start today has passed, the base is now rounded up.
			if (_myRoute.Count > 0)
			{
				lastEnd = GetEndValue(_myRoute.Last());
			}
			else
			{
				lastEnd = _routeIFrame.StartTime;
				var today = DateTime.Today;
				var now = DateTime.Now;
				if (lastEnd.Date == today && now > lastEnd)
					lastEnd = RoundUp(now, keepTimeIfMatchingRoundup: true);
			}
			SetStartValue(newEntity, lastEnd.AddMinutes(10), true);
			SetEndValue(newEntity, lastEnd.AddMinutes(FallbackTravelTime + DefaultDuration), true);

			// The coordinates go into the first GPS pair so the unsaved visit has a location for
			// GetRouteEntityLocation.
			if (GetChildController(entity).GetEntityLocation(entity, out var lat, out var lon))
			{
				// set inner join lat/lon target fields to create a map entity. use all targetfield links to make sure it works even
				// with longer links (e.g. from contactphone maps go to 2 entitites away -> we need to set values on account, non visible for the user)
				SetEntityGpsProperty(newEntity, _relatedLinksGpsAttrs[0].FullName, lat);
				SetEntityGpsProperty(newEntity, _relatedLinksGpsAttrs[1].FullName, lon);
			}

			// OnLoadCompleted keeps the callout that a generated visit got when it was added
			// instead of recomputing it.
			newEntity.AddCustomProperty("Generated", true, CrmType.Boolean);
			RunScript(RouteScript.OnAdded, newEntity, res =>
			{
				if (res)
				{
					RaiseJSBridgeEvent("onItemAdded", newEntity, () => AddNewRouteEntity(newEntity, annotation));
				}
			});

		}

		/// <summary>
		/// Remembers the first appended index so the next directions result reschedules from there,
		/// appends the visit, removes the related record's pin, selects the visit in the web view
		/// and reloads with a directions refresh.
		/// </summary>
		private void AddNewRouteEntity(DynamicEntity newEntity, EntityAnnotation annotation)
		{
			if (_startFixIndex < 0)
				_startFixIndex = _myRoute.Count;
			_myRoute.Add(newEntity);
			OnRouteEntityUpdated(newEntity);
			View.Annotations.Remove(annotation);
			_routeIFrame.EntityToSelect = newEntity;
			_refreshDirectionsPending |= DirectionsRequest.Refresh;
			Reload();
		}

		private bool IsEntityGenerated(DynamicEntity entity)
		{
			return entity.TryGetPropertyIndex("Generated", out _);
		}

		/// <summary>
		/// Saves one visit, plus an assigned-resource record when needed, after validation. The
		/// callback gets null on success (after the web view's post-save hook) or the error
		/// message.
		/// </summary>
		internal void SaveItem(DynamicEntity entity, Action<string> callback)
		{
			JSBridgeValidate(entity, () =>
			{
				List<DynamicEntity> changed = new List<DynamicEntity> { entity };
				if(ServiceResourceId != null)
				{
					var assgnResource = CreateAssignedResourceIfNeeded(entity);
					if (assgnResource != null)
						changed.Add(assgnResource);
				}
				m_saveRequest = new SaveMultipleRequest {
					Callback = r =>
					{
						var request = (SaveMultipleRequest)r;
						m_saveRequest = null;
						if (IsLoaded)
						{
							if (request.Exception != null)
							{
								View.Form.SayError(request.Exception);
								callback(request.Exception.Message);
							}
							else
							{
								foreach (DynamicEntity saveEntity in request.Entities)
								{
									saveEntity.IsDirty = false;
								}
								if (_hiddenIFrame != null && _hiddenIFrame.IsLoaded)
									_hiddenIFrame.RoutePostSaveAsync(() => callback(null), entity);
								else
									callback?.Invoke(null);
							}
						}
					},
					Entities = changed,
					WaitWindow = View.Form.ShowLocalizedWait("Msg.Saving")
				};
			OnlineRepository.AddRequest(m_saveRequest, entity.IsOnline);
			});
		}

		/// <summary>
		/// The caption follows the selected View filter when present, else the entity filter;
		/// without a filter group it is left as is.
		/// </summary>
		protected override void UpdateCaption()
		{
			if (_filterGroup != null)
			{
				if (_filterGroup.TryGetValue("View", out var f))
					MapView.Caption = f.SelectedText;
				else if (_filterGroup.TryGetValue("entity", out f))
					MapView.Caption = f.SelectedText;
			}
		}

		/// <summary>
		/// True for the route entity and for any record that a related map claims.
		/// </summary>
		public override bool IsEntityFromList(IReference entity)
		{
			return entity.EntityName == _routeEntity.Name || _relatedMaps?.Any(m => m.IsEntityFromList(entity)) == true;
		}

		/// <summary>
		/// Route records get route pins; related records get their own list's pin with the add
		/// command.
		/// </summary>
		public override EntityAnnotation GetEntityAnnotation(DynamicEntity entity)
		{
			if (entity.EntityName == _routeEntity.Name)
				return GetRouteEntityAnnotation(entity);

			var annotation = GetChildController(entity).GetEntityAnnotation(entity);
			if (annotation != null)
				annotation.CalloutCommand = AddToRouteImg;
			return annotation;
		}

		/// <summary>
		/// Skipped during loads because OnLoadCompleted rebuilds every pin.
		/// </summary>
		internal void UpdateRouteAnnotation(DynamicEntity entity, int index)
		{
			if (!_loadingEntities)
			{
				var annotation = GetRouteEntityAnnotation(entity);
				// The label is the 1-based route position, so index 0 shows 1.
				annotation.MarkerLabel = (index + 1).ToString();

				var view = View;
				if (view.SelectedAnnotation is EntityAnnotation a && a.Entity.Equals(annotation.Entity))
				{
					// remove the handler while selection is null to prevent an exception caused by
					// removal of the selected annotation by ControlExtensions.RotateItem
					view.AnnotationSelected -= OnAnnotationSelected;
					view.SelectedAnnotation = null;
					view.Annotations.Add(annotation);
					view.SelectedAnnotation = annotation;
					view.AnnotationSelected += OnAnnotationSelected;
				}
				else
				{
					view.Annotations.Add(annotation);
				}
			}
		}

		public override bool GetEntityLocation(DynamicEntity entity, out double lat, out double lon)
		{
			return GetChildController(entity).GetEntityLocation(entity, out lat, out lon);
		}

		/// <summary>
		/// Related records carry their map's index in the fetch Tag that OnPrepareQueries set;
		/// route records have no child map and give null.
		/// </summary>
		private EntityMap GetChildController(DynamicEntity entity)
		{
			if (entity.EntityName == _routeEntity.Name)
				return null;

			var tag = (int)entity.Repository.Fetch.Tag;
			return _relatedMaps[tag];
		}

		/// <summary>
		/// Empty text counts as null. With unsaved changes the editor shows the old value while the
		/// user is asked: answer 0 saves first, any other answer applies without saving. Applying
		/// the value reloads settings and route for the new filter.
		/// </summary>
		private void OnFilterFieldChanged(object sender, DetailViewItemArgs e)
		{
			var dvItem = e.Item;
			var newValue = dvItem.Value;
			if (string.Empty.Equals(newValue))
				newValue = null;
			if (newValue != _filterFields[dvItem.Name])
			{
				if (IsDirty)
				{
					// restore the original value
					dvItem.Value = _filterFields[dvItem.Name];
					View.Form.AskSave((r) =>
					{
						if (r == 0)
							Save(() => ApplyFilterFieldValue(dvItem, newValue));
						else
							ApplyFilterFieldValue(dvItem, newValue);
					});
				}
				else
					ApplyFilterFieldValue(dvItem, newValue);
			}
		}

		private void ApplyFilterFieldValue(IDetailItem dvItem, object val)
		{
			_filterFields[dvItem.Name] = val;
			dvItem.Value = val;
			ReloadRouteAsync();
			UpdateCaption();
		}

		/// <summary>
		/// Does nothing before the route loads. Outside viewing mode it queries each related map
		/// shown in the entity filter, tags each new query with the map's index, and sets
		/// _loadingEntities until OnLoadCompleted.
		/// </summary>
		public override void OnPrepareQueries(List<Fetch> requests, string searchText, double[] location, double[] excludedArea)
		{
			if (_myRoute == null)
				return;

			if (!ViewingMode)
			{
				List<EntityMap> showMaps;
				if (_filterGroup != null && _filterGroup.TryGetValue("entity", out var fi))
					showMaps = fi.SelectedItems.Select(x => (EntityMap)fi.Values[x].Value).ToList();
				else
					showMaps = _relatedMaps;

				// Set before the queries so that directions requests made meanwhile wait for
				// OnLoadCompleted.
				_loadingEntities = true;
				for (int i = 0; i < _relatedMaps.Count; i++)
				{
					var map = _relatedMaps[i];
					if (showMaps.Contains(map))
					{
						var cntReqs = requests.Count;
						map.OnPrepareQueries(requests, searchText, location, excludedArea);
						// Only the queries this map just appended get its index as Tag.
						for (int entReqs = cntReqs; entReqs < requests.Count; entReqs++)
							requests[entReqs].Tag = i;
					}
				}
			}
			if (requests.Count == 0)
				OnLoadCompleted();
		}

		/// <summary>
		/// Rebuilds the route pins numbered from 1, removing any other pin at exactly the same
		/// coordinates, and adds the home, work and custom location pins. Then it runs any deferred
		/// directions refresh and lists the visits without GPS.
		/// </summary>
		protected override void OnLoadCompleted()
		{
			_loadingEntities = false;
			base.OnLoadCompleted();
			var mapAnnotations = View.Annotations;
			var annotations = new List<MapAnnotation>();
			for (int i = 0; i < _myRoute.Count; i++)
			{
				DynamicEntity entity = _myRoute[i];
				var annotation = GetRouteEntityAnnotation(entity);
				if (!IsEntityGenerated(entity)) // we show generated directly. after save, we reload the route and show it again
					annotation.CalloutCommand = GetCalloutCommand(entity);
				annotation.MarkerLabel = (i + 1).ToString();
				annotations.Add(annotation);
				// remove other annotation on same location
				mapAnnotations.Where(a => !a.Equals(annotation) && a.Latitude == annotation.Latitude && a.Longitude == annotation.Longitude)
					.ToArray().ForEach((a) => mapAnnotations.Remove(a));
			}
			// Home and work pins appear whenever the locations are set, whether or not they are
			// chosen as start or end.
			if (!string.IsNullOrEmpty(HomeLocation))
				annotations.Add(CreateHomeAnnotation(StringToLatLng(HomeLocation, out _)));
			if (!string.IsNullOrEmpty(WorkLocation))
				annotations.Add(CreateWorkAnnotation(StringToLatLng(WorkLocation, out _)));
			CustomLocations.ForEach(kv =>
			{
				if (kv.Value is string value && !string.IsNullOrEmpty(value))
					annotations.Add(CreateCustomAnnotation(kv.Key, StringToLatLng(value, out var title), title));
			});
			mapAnnotations.AddRange(annotations);
			// A request made during loading is replayed here with the move flag it accumulated.
			if (_refreshDirectionsPending > DirectionsRequest.None)
			{
				// some changes were made, that requested directions refresh, that was ignored, because we were loading entities
				var geoProblem = RefreshDirections(_refreshDirectionsPending.HasFlag(DirectionsRequest.RefreshAndMove));
				if (!string.IsNullOrEmpty(geoProblem))
					View.Form.SayText(Localization.Get("RoutePlanner.MissingGPS") + "\n" + geoProblem);
			}
		}

		/// <summary>
		/// Format "lat,lon[,title]" in invariant culture: fewer than two parts give null, a bad
		/// number throws, and a title containing a comma is cut at it. Example: "50.08,14.42,Depot"
		/// gives [50.08, 14.42] and the title Depot.
		/// </summary>
		private double[] StringToLatLng(string location, out string title)
		{
			title = null;
			if (!string.IsNullOrEmpty(location))
			{
				var split = location.Split(',');
				if (split.Length > 2)
					title = split[2];
				var ci = CultureInfo.InvariantCulture;
				if (split.Length > 1)
					return new[] { double.Parse(split[0], ci), double.Parse(split[1], ci) };
			}
			return null;
		}

		/// <summary>
		/// Pins are created once and reused; SetStartEndLocation drops the cached one on reset so
		/// new coordinates take effect.
		/// </summary>
		private MapAnnotation _homeAnn, _workAnn, _tempAnn;
		private Dictionary<string, MapAnnotation> _customAnnDic;

		private MapAnnotation CreateHomeAnnotation(double[] location)
		{
			if (_homeAnn == null)
				_homeAnn = new MapAnnotation(location[0], location[1], "Home", null, "Controls.pinGrey-Home.png");
			return _homeAnn;
		}

		private MapAnnotation CreateWorkAnnotation(double[] location)
		{
			if (_workAnn == null)
				_workAnn = new MapAnnotation(location[0], location[1], "Work", null, "Controls.pinGrey-Work.png");
			return _workAnn;
		}

		private MapAnnotation CreateCustomAnnotation(string id, double[] location, string title)
		{
			if (_customAnnDic == null)
				_customAnnDic = new Dictionary<string, MapAnnotation>();
			if (!_customAnnDic.ContainsKey(id))
			{
				var annot = new MapAnnotation(location[0], location[1], title, null, "Controls.pinGrey-Custom.png");
				_customAnnDic.Add(id, annot);
			}
			return _customAnnDic[id];
		}

		/// <summary>
		/// Only one temporary pin exists at a time, and RefreshDirections removes it.
		/// </summary>
		internal MapAnnotation CreateTempAnnotation(double lat, double lng)
		{
			RemoveTempAnnotation();
			_tempAnn = new MapAnnotation(lat, lng, null, null, "Controls.pinGrey-Select.png");
			View.Annotations.Add(_tempAnn);
			return _tempAnn;
		}

		internal void RemoveTempAnnotation()
		{
			if (_tempAnn != null)
			{
				View.Annotations.Remove(_tempAnn);
				_tempAnn = null;
			}
		}

		/// <summary>
		/// Resolves an option (0 none, 1 home, 2 work, others custom keys) to coordinates; reset
		/// rebuilds that option's pin. An unknown custom key returns false and changes nothing.
		/// </summary>
		internal bool SetStartEndLocation(bool start, int opt, bool reset, bool mapOnly = false, bool storeLocation = true)
		{
			double[] loc;
			string title;
			switch (opt)
			{
				case 0:
					loc = null;
					break;
				case 1:
					loc = StringToLatLng(HomeLocation, out title);
					if (reset)
					{
						var annotations = View.Annotations;
						if (_homeAnn != null)
						{
							annotations.Remove(_homeAnn);
							_homeAnn = null;
						}
						if (loc != null)
							annotations.Add(CreateHomeAnnotation(loc));
					}
					break;
				case 2:
					loc = StringToLatLng(WorkLocation, out title);
					if (reset)
					{
						var annotations = View.Annotations;
						if (_workAnn != null)
						{
							annotations.Remove(_workAnn);
							_workAnn = null;
						}
						if (loc != null)
							annotations.Add(CreateWorkAnnotation(loc));
					}
					break;
				default:
					var key = opt.ToString(CultureInfo.InvariantCulture);
					// custom locations have key as string
					if (!string.IsNullOrEmpty(key) && CustomLocations.TryGetValue(key, out var value) && value is string studLoc)
					{
						loc = StringToLatLng(studLoc, out title);
						if (!reset)
							break;

						var annotations = View.Annotations;
						if (_customAnnDic != null && _customAnnDic.TryGetValue(key, out var annot))
						{
							annotations.Remove(annot);
							_customAnnDic.Remove(key);
						}
						if (loc != null)
							annotations.Add(CreateCustomAnnotation(key, loc, title));
					}
					else
						return false;
					break;
			}

			// Unless mapOnly, the coordinates become the start or end. When storeLocation is set
			// and they are known, "lat,lon,option" is written into the day settings, which
			// LoadDayUserSettings reads back. The return value reports a coordinate change.
			var changed = false;
			if (!mapOnly)
			{
				if (start)
				{
					changed = !LocationsEqual(_startLocation, loc);
					_startLocation = loc;
				}
				else
				{
					changed = !LocationsEqual(_endLocation, loc);
					_endLocation = loc;
				}

				if (storeLocation && loc != null)
				{
					var ci = CultureInfo.InvariantCulture;
					_dayUserSettings?.SetValue(start ? StartLocationSettingsKey : EndLocationSettingsKey, loc[0].ToString(ci) + "," + loc[1].ToString(ci) + "," + opt.ToString(ci));
				}
			}

			return changed;
		}

		/// <summary>
		/// Two nulls are equal, null and a value are not, and two values compare both coordinates
		/// exactly.
		/// </summary>
		private static bool LocationsEqual(double[] a, double[] b)
		{
			if ((a != null) != (b != null))
				return false;
			if (a == null)
				return true;
			return a[0] == b[0] && a[1] == b[1];
		}

		internal void RemoveCustomAnnotation(string key)
		{
			if (_customAnnDic != null && _customAnnDic.TryGetValue(key, out var annot))
			{
				View.Annotations.Remove(annot);
				_customAnnDic.Remove(key);
			}
		}

		/// <summary>
		/// Both ends fall back to the device position; false while either is still unknown.
		/// </summary>
		internal bool GetStartEndLocation(out double[] origin, out double[] destination)
		{
			var startLocation = _startLocation ?? _currentLocation;
			var endLocation = _endLocation ?? _currentLocation;
			if (startLocation != null && endLocation != null)
			{
				origin = startLocation;
				destination = endLocation;
				return true;

			}
			origin = null;
			destination = null;
			return false;
		}

		/// <summary>
		/// Alternative location fields win when both hold non-zero doubles. Otherwise the first
		/// joined GPS pair with both values is converted, where (0,0) or a failed conversion means
		/// no location. False leaves both coordinates NaN.
		/// </summary>
		internal bool GetRouteEntityLocation(DynamicEntity entity, out double lat, out double lon)
		{
			object altLat, altLon;
			if (!string.IsNullOrEmpty(AlternativeVisitLocationLatField) && !string.IsNullOrEmpty(AlternativeVisitLocationLngField) &&
				entity.TryGetValue(AlternativeVisitLocationLatField, out altLat) && entity.TryGetValue(AlternativeVisitLocationLngField, out altLon) &&
				altLat is double && (double)altLat != 0 && altLon is double && (double)altLon != 0)
			{
				lat = (double)altLat;
				lon = (double)altLon;
				return true;
			}
			else
			{
				object latValue = null, longValue = null;
				// Steps by two because the array holds latitude and longitude pairs.
				for (int nAttr = 0; nAttr < _relatedLinksGpsAttrs.Length; nAttr += 2)
				{
					latValue = entity[_relatedLinksGpsAttrs[nAttr].FullName];
					longValue = entity[_relatedLinksGpsAttrs[nAttr + 1].FullName];
					if (latValue != null && longValue != null)
						break;
				}
				if (latValue != null && longValue != null)
				{
					try
					{
						lat = Convert.ToDouble(latValue, CultureInfo.InvariantCulture);
						lon = Convert.ToDouble(longValue, CultureInfo.InvariantCulture);
						// Here one non-zero coordinate suffices, whereas the alternative pair
						// needs both non-zero.
						if (lat != 0 || lon != 0)
							return true;
					}
					catch
					{
						// if it fails, we just ignore it (invalid conversion)
					}
				}
			}
			lat = lon = double.NaN;
			return false;
		}

		/// <summary>
		/// Joined attribute names are not entity fields, so when TrySetValue fails a custom
		/// property of that name is added for GetRouteEntityLocation to read.
		/// </summary>
		private static void SetEntityGpsProperty(DynamicEntity entity, string propName, double coord)
		{
			if (!entity.TrySetValue(propName, coord))
				entity.AddCustomProperty(propName, coord, CrmType.Double);
		}

		/// <summary>
		/// Null for a visit without a location. The subtitle is the start as a short time, which
		/// ApplyRouteEntityChanges compares when deciding whether to rebuild the pin.
		/// </summary>
		private EntityAnnotation GetRouteEntityAnnotation(DynamicEntity entity)
		{
			double lat, lon;
			if (!GetRouteEntityLocation(entity, out lat, out lon))
				return null;

			var time = GetStartValue(entity).ToShortTimeString();
			return new EntityAnnotation(entity, lat, lon, entity.TryGetValue<string>(DisplayNameField), time, RouteAnnotationImage, 0xABABAB) { CalloutCommand = GetCalloutCommand(entity) };
		}

		/// <summary>
		/// Builds "lat,lon/lat,lon/…" from the visits in order, skipping consecutive identical
		/// points, appends the end or device position, and hands the string to the platform's
		/// navigation action.
		/// </summary>
		public void Navigate()
		{
			if (_myRoute != null && _myRoute.Count > 0)
			{
				var strLoc = new StringBuilder();
				double curLat, curLon;
				double lastLat = double.MinValue, lastLon = double.MinValue;
				foreach (var item in _myRoute)
				{
					if (GetRouteEntityLocation(item, out curLat, out curLon))
					{
						// Only consecutive duplicates are skipped, so two visits at one address in
						// a row form one stop.
						if (lastLat != curLat || lastLon != curLon)
						{
							if (strLoc.Length > 0)
								strLoc.Append("/");
							strLoc.AppendFormat(CultureInfo.InvariantCulture, "{0},{1}", curLat, curLon);
							lastLat = curLat;
							lastLon = curLon;
						}
					}
				}
				// The start location is not included; navigation begins from wherever the device
				// is.
				var finish = _endLocation ?? _currentLocation;
				if (finish != null)
					strLoc.AppendFormat(CultureInfo.InvariantCulture, "/{0},{1}", finish[0], finish[1]);

				Renvaren.UI.Platform.Execute(PlatformAction.NavigateToAddress, strLoc.ToString(), string.Empty);
			}
		}

		internal TimeSpan? GetSavedStartTime()
		{
			if (UserSettings.AreSupported)
			{
				var strValue = _dayUserSettings?.GetValue(StartTimeSettingsKey, null);
				return TryParseSavedStartTime(strValue);
			}
			return null;
		}

		/// <summary>
		/// The stored value is minutes after midnight, rounded to whole minutes and placed in the
		/// minutes argument of TimeSpan(days, hours, minutes, seconds), so "450" gives 7:30.
		/// Anything unparsable shows a message and returns null.
		/// </summary>
		private TimeSpan? TryParseSavedStartTime(string strValue)
		{
			if (!string.IsNullOrEmpty(strValue))
			{
				try
				{
					double totalMinutes;
					if (double.TryParse(strValue, NumberStyles.Any, CultureInfo.InvariantCulture, out totalMinutes))
					{
						// The rounded count is minutes despite the variable name; it goes into the
						// minutes argument below.
						int totalSeconds = Convert.ToInt32(totalMinutes);
						return new TimeSpan(0, 0, totalSeconds, 0);
					}
				}
				catch (Exception ex)
				{
					FormExtensions.Log(ex, false);
				}

				View.Form.SayText("Failed to parse saved start time for this day (" + strValue + "). Using default.");
			}

			return null;
		}

		/// <summary>
		/// Stores minutes after midnight, so 7:30 is saved as "450".
		/// </summary>
		internal void SaveDayStartTime(TimeSpan time)
		{
			if (UserSettings.AreSupported)
				_dayUserSettings?.SetValue(StartTimeSettingsKey, time.TotalMinutes.ToString(CultureInfo.InvariantCulture));
		}

		private const string StartLocationSettingsKey = "StartLocation";
		private const string EndLocationSettingsKey = "EndLocation";
		private const string StartTimeSettingsKey = "StartTime";
		private const string AddToRouteImg = "Controls.Add.png";
		private const string RemoveFromRouteImg = "Controls.Remove.png";
		private const string CompleteImg = "Controls.CheckMark.png";
		private double[] _cachedDirectionsPoints;
		private UserSettings _dayUserSettings;
		private UserSettings _globalUserSettings;
		/// <summary>
		/// -1 when nothing is pending; otherwise the first route index that FixEntities reschedules
		/// after the next directions result.
		/// </summary>
		private int _startFixIndex = -1;

		#region RoutePlanner scripts

		/// <summary>
		/// Two slots indexed by the RouteScript constants, add and complete, each null when no
		/// script is configured. A slot is passed by ref to Engine.Setup, so it holds whatever
		/// Setup stores there.
		/// </summary>
		private object[] m_scripts;
		private Dictionary<string, IVariable> m_vars;
		private EntityVariable m_entityVar;
		private SimpleVariable m_errorVar;

		/// <summary>
		/// Empty script text becomes null, which RunScript treats as success without running
		/// anything.
		/// </summary>
		private void InitScripts(string addScript, string completeScript)
		{
			m_scripts = new object[] { string.IsNullOrEmpty(addScript) ? null : addScript, string.IsNullOrEmpty(completeScript) ? null : completeScript };
		}

		/// <summary>
		/// Binds the visit to the shared Entity variable, clears ErrorMessage and runs the script.
		/// Afterwards a non-null ErrorMessage turns the result into failure and is shown unless
		/// empty, a failed run is logged and reported, and continueWith gets the final result.
		/// </summary>
		private void RunScript(int index, DynamicEntity entity, Action<bool> continueWith)
		{
			if (m_scripts?[index] == null)
			{
				continueWith?.Invoke(true);
				return;
			}
			if (m_entityVar == null)
			{
				m_entityVar = new EntityVariable(entity);
				m_errorVar = new SimpleVariable("ErrorMessage", null);
			}
			else
			{
				m_entityVar.Entity = entity;
				m_errorVar.Value = null;
			}
			// Built once and reset by Clear, so the Configuration variable captures the settings
			// at its first use after a load.
			if (m_vars == null)
				m_vars = new Dictionary<string, IVariable> { { "Entity", m_entityVar }, { m_errorVar.Name, m_errorVar }, { "Configuration", new ConfigurationVariable(Configuration.Instance.Settings) } };

			var form = View.Form;

			// A script that cannot be prepared reports a message and fails without running.
			if (!Engine.Setup(ref m_scripts[index], out var steps))
			{
				form.SayText(Localization.Get("Err.FormRuleMissingContext"));
				continueWith(false);
				return;
			}

			var ec = new MobileCrmExecutionContext(_routeEntity.Name, steps, m_vars, new ExternalActions(form), (sender, res) =>
				{
					var success = res;
					if (m_entityVar != null)
						m_entityVar.Entity = null;
					var errorMessage = m_errorVar.Value as string;
					m_errorVar.Value = null;
					if (errorMessage != null)
					{
						success = false;
						if (errorMessage != string.Empty)
							form.SayText(errorMessage);
					}
					// The log and generic message follow the engine's own result; failure caused
					// only by ErrorMessage was already shown above.
					if (!res)
					{
						var script = string.Empty;
						switch (index)
						{
							case RouteScript.OnAdded:
								script = "OnAdded";
								break;
							case RouteScript.OnCompleted:
								script = "OnCompleted";
								break;
						}
						Engine.Log(null, "RoutePlanner", m_entityVar?.EntityName, script, null);
						View.Form.SayText(Localization.Format("Err.FmtFormRule", "See About Log."));
					}
					continueWith?.Invoke(success);
				});
			ec.Execute();
		}
		#endregion RoutePlannerScripts
	}
}
