using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Net;
using Renvaren.UI;
using System.Threading;
using Renvaren.Common;
using System.Json;
using MobileCrm.Data;
using MobileCrm.Data.Logging.Usage;
using MobileCrm.Data.RouteOptimization;
using MobileCrm.UI.Controllers;
using System.Globalization;

namespace MobileCrm.UI.RoutePlan
{
	public class RouteIFrame : WebController
	{
		private RouteController _routeController;
		private IRoutePlanView _routePlan;

		private DateTime _startTime = DateTime.MinValue;
		internal DateTime StartTime
		{
			// An explicit start time wins. While it is still DateTime.MinValue, the value is
			// derived each time from RouteDay, the default start hour and the current clock.
			get { return this._startTime > DateTime.MinValue ? this._startTime : GetEffectiveStartDateTime(); }
			set { this._startTime = value; }
		}

		internal DateTime GetEffectiveStartDateTime(TimeSpan? startHour = null)
		{
			var effectiveStartHour = startHour ?? _routeController.DefaultStartHour;
			var dayStartTime = _routeController.RouteDay + effectiveStartHour;
			var roundedNow = _routeController.RoundUp(DateTime.Now);
			// Only on the route day itself, once the rounded current time has passed the planned
			// day start, does the start move to "now". For example, with a day start of 08:00 and
			// the clock at 09:07, the start becomes the rounded 09:07. Any other day keeps the
			// planned start.
			return (_routeController.RouteDay.Date == DateTime.Now.Date && roundedNow > dayStartTime) ? roundedNow : dayStartTime;
		}

		internal bool IsStartTimeDirty
		{
			get
			{
				var time = StartTime.TimeOfDay;
				var saved = _routeController.GetSavedStartTime();
				// With no saved start time, the start counts as dirty only if it differs from the
				// derived default. With a saved value, it is compared to that value.
				return saved == null ? time != GetEffectiveStartDateTime().TimeOfDay : time != saved;
			}
		}

		internal IReference EntityToSelect { get; set; }

		private bool _iFrameInitiated;

		private const string NullJson = "null";

		public RouteIFrame(IWebView webView)
		{
			this.View = webView;
		}

		protected override void Load(DynamicEntity entity)
		{
			// Directions that arrive before the page finishes reloading are held back. They are
			// cached, and the reload callback replays them.
			_postponeDirections = true;

			base.Load(entity);
			_routePlan.Reset();
			_bridge = View.CreateJavascriptBridge();
			_bridge.RegisterCommandsForType(typeof(WebController));
			_bridge.ExposeObject("RoutePlanView", _routePlan);
		}

		protected override void Clear()
		{
			_iFrameInitiated = false;
			_bridge = null;

			base.Clear();
		}

		public void Init(RouteController routeController, IRoutePlanView view)
		{
			this._routeController = routeController;
			this._routePlan = view;
		}

		[JSBridgeInvoke(mainThread: true)]
		internal void Reload()
		{
			if (_bridge != null && _iFrameInitiated)
			{
				var idToSelect = string.Empty;
				if (EntityToSelect != null)
				{
					idToSelect = EntityToSelect.Id.ToString();
					// The selection is consumed so that later reloads keep the user's current
					// item.
					EntityToSelect = null; // do not re-select
				}
				_postponeDirections = true;
                try
                {
                    // The arguments are the start time, the id to select (empty selects nothing)
                    // and the dirty flag.
                    var command = "routePlanner.reload(" + Json.Stringify(StartTime) + ",'" + idToSelect + "'," + Json.Stringify(IsStartTimeDirty) + ")";
                    _bridge.InvokeScript(command, _ =>
                    {
                        // This runs once the page has reloaded. The newest cached directions are
                        // replayed on the UI thread so the itinerary matches the reloaded list.
                        _postponeDirections = false;
                        if (_cachedDirections != null)
                            this.View.Form.InvokeOnUIThread(o => OnDirectionsFound(((MapDirectionsFoundArgs)o)), _cachedDirections);
                    });
                }
                catch
                {
                    // Without this reset, a failed invoke would leave directions suppressed for
                    // good.
                    _postponeDirections = false;
                    throw;
                }
			}
		}

		private MapDirectionsFoundArgs _cachedDirections;
		internal void OnDirectionsFound(MapDirectionsFoundArgs args)
		{
			// The directions are cached even when they are not sent, so that Reload can replay
			// them later.
			_cachedDirections = args;
			if (_bridge != null && _iFrameInitiated && !_postponeDirections)
			{
				var json = Json.Stringify(args);
				// The second argument is 0 when a start location exists and 1 otherwise.
				_bridge.InvokeScript(string.Format("routePlanner.updateItinerary({0},{1})", json, (_routeController.HasStartLocation) ? 0 : 1));
			}
		}

		private bool _postponeDirections;
		internal void ResetDirections()
		{
			this._cachedDirections = null;
		}

		[JavascriptCallback("getConfig")]
		async void OnGetConfig(string data, Action<string> success, Action<string> failure)
		{
            var wait = _routePlan.Form.ShowLocalizedWait("Msg.Loading");
            try
            {
                if (this._routeController.UserSettingLoading != null)
                {
                    // The config depends on user settings, so this waits for them to finish
                    // loading first.
                    await this._routeController.UserSettingLoading;
                }

                var config = this._routeController.GetConfig();
                success(Json.Stringify(config));
                // The page counts as initiated only after its config has been delivered. Until
                // then, InvokeScript, Reload and OnDirectionsFound send nothing to the page.
                _iFrameInitiated = true;
            }
            catch (Exception ex)
            {
                failure(ex.Message);
            }
            finally
            {
                wait.Dispose();
            }
		}

		[JavascriptCallback("getData")]
		void OnGetData(string data, Action<string> success, Action<string> failure)
		{
			// Each entry ends with a comma, and the last one is trimmed after the loop. The value
			// is true only if the user may update that field on this entity.
			string GetPermissionJson(DynamicEntity e, string permName, string fieldName)
			{
				return string.Format("\"{0}\": {1},", permName, _routeController.CanUserUpdateField(e, fieldName) ? "true" : "false");
			}

			var myRoute = _routeController.MyRoute;
			string json;
			if (myRoute == null)
				json = "[]";
			else
			{
				var permsJson = new StringBuilder();
				foreach (var item in myRoute)
				{
					permsJson.Append("{");
					permsJson.Append(GetPermissionJson(item, "subjectField", this._routeController.DisplayNameField));
					permsJson.Append(GetPermissionJson(item, "statusField", this._routeController.StatusField));
					permsJson.Append(GetPermissionJson(item, "startField", this._routeController.StartField));
					permsJson.Append(GetPermissionJson(item, "endField", this._routeController.EndField));
					permsJson.Append(GetPermissionJson(item, "isFixedVisitField", this._routeController.FixedVisitField));
					permsJson.Append(GetPermissionJson(item, "altLocLatField", this._routeController.AlternativeVisitLocationLatField));
					permsJson.Append(GetPermissionJson(item, "altLocLngField", this._routeController.AlternativeVisitLocationLngField));

					var openingHoursFieldName = this._routeController.GetCustomOpeningHoursField(item);
					var openingHoursMetaEntity = this._routeController.GetCustomOpeningHoursLookup(item)?.Meta;
					// Opening hours live on a related record, so they are writable only if that
					// record's metadata enables the field as required or optional writable. With
					// no related record, the value is false.
					permsJson.Append($"\"{"customOpeningHoursField"}\": {((openingHoursMetaEntity != null && (Metadata.IsPropertyEnabled(openingHoursMetaEntity, openingHoursFieldName, PropertyPermission.Update) || Metadata.IsPropertyEnabled(openingHoursMetaEntity, openingHoursFieldName, PropertyPermission.Update))) ? "true" : "false")},");

					// remove last comma
					permsJson.Remove(permsJson.Length - 1, 1);
					permsJson.Append("}");

					// The page reads permissions and the unsaved-changes state from these custom
					// properties on each visit.
					item.AddCustomProperty("__perms__", permsJson.ToString());
					item.AddCustomProperty("__isdirty__", item.IsDirty);
					// The builder is reused for every visit, so it must be emptied between items.
					permsJson.Clear();
				}
				json = Json.Stringify(myRoute);
			}
			success(json);
		}

		[JavascriptCallback("onOptimize")]
		void OnOptimize(string data, Action<string> success, Action<string> failure)
		{
			var myRoute = this._routeController.MyRoute;
			// Optimization always starts from the saved day start hour, not from the time
			// currently shown in the page.
			this.StartTime = GetEffectiveStartDateTime(this._routeController.GetSavedStartTime());
			if (this._routeController.IsEnhancedOptimization)
			{
				// Enhanced optimization needs a start time aligned to the configured rounding
				// step.
				this.StartTime = this._routeController.RoundUp(StartTime);
			}
			OptimizeRoute(myRoute, data, FinishOptimization);
		}

		private async void FinishOptimization(int[] waypointOrder, int[] durations, int[] droppedWaypoints, string oldDurationSeconds, int departureTimeChange, Exception ex)
		{
			if (ex == null && waypointOrder != null && waypointOrder.Length >= 1 && durations != null && durations.Length >= 1)
			{
				if (departureTimeChange > 0)
				{
					// The service may shift departure later by this many seconds. The result is
					// rounded to the step again.
					var roundedTime = this.StartTime.AddSeconds(departureTimeChange);
					this.StartTime = this._routeController.RoundUp(roundedTime);
				}

				// Dropped indices refer to the current visit order. They must be resolved to
				// entities before ReorderWaypoints changes that order.
				var visitsToReschedule = droppedWaypoints?.Select((index) => this._routeController.MyRoute[index]).ToArray();
				this._routeController.ReorderWaypoints(waypointOrder, durations);

				if (visitsToReschedule != null && visitsToReschedule.Length > 0)
				{
					var message = Localization.Format("RoutePlanner.RescheduleVisits", visitsToReschedule.Length);
					var buttons = new[] { Localization.Get("Cmd.Yes"), Localization.Get("Cmd.No") };
					var decision = await this.View.Form.MessageBoxAsync(message, true, buttons);
					// Button 0 is Yes.
					await this._routeController.RescheduleVisits(visitsToReschedule, decision == 0);
				}

				if (!String.IsNullOrEmpty(oldDurationSeconds))
				{
					// The saving is the old total in seconds minus the sum of the new legs. For
					// example, 3600 minus 3000 is 600 seconds, which is reported as 10 minutes. A
					// result of zero or less gets the plain success message.
					TimeSpan timeChange = TimeSpan.FromSeconds(Int32.Parse(oldDurationSeconds) - durations.Sum());
					if (timeChange.TotalMinutes > 0)
					{
						this.View.Form.SayText(Localization.Format("RoutePlanner.OptimizeSuccessMinutes", Math.Round(timeChange.TotalMinutes)));
						return;
					}
				}
				this.View.Form.SayText(Localization.Get("RoutePlanner.OptimizeSuccess"));
			}
			else
			{
				string message = null, logMessage = null;
				if (ex != null)
				{
					FormExtensions.Logger?.Invoke(ex, false);
					logMessage = ex.Message;
					var httpException = ex as System.Net.HttpException;
					if (httpException != null)
					{
						if (httpException.StatusCode == 404)
							message = Localization.Get("RoutePlanner.OptimizationServiceNotFound");
						else if (httpException.StatusCode == 401)
							message = Localization.Get("RoutePlanner.Unauthorized");
						else if (!String.IsNullOrEmpty(httpException.ResponseText))
						{
							logMessage = httpException.ResponseText;
							if (logMessage.StartsWith("ROUTING"))
								message = Localization.Get("RoutePlanner.CannotOptimizeSmart");
							else if (logMessage.StartsWith("UNAUTHORIZED"))
								message = Localization.Get("RoutePlanner.Unauthorized");
						}
					}
				}
				else
				{
					message = Localization.Get("RoutePlanner.CannotOptimizeSmart");
					FormExtensions.Logger?.Invoke("Error - RouteOptimizationService returned empty solution.", false);
				}

				if (String.IsNullOrEmpty(message))
					message = Localization.Get("RoutePlanner.CannotOptimize") + "\n\n" + logMessage;
				// 497 characters plus "..." keeps the message at exactly 500.
				if (message.Length > 500) // message is too long
					message = message.Substring(0, 497) + "...";

				await this.View.Form.SayTextAsync(message);
				// After a failure, the route is reloaded from the controller so the page does not
				// show a half-applied order.
				this._routeController.ReloadRouteAfterCleanup();
			}
		}

		private async void OptimizeRoute(List<DynamicEntity> myRoute, string oldDuration, Action<int[], int[], int[], string, int, Exception> callback)
		{
			var form = this._routePlan.Form;
			var wait = form.ShowLocalizedWait("RoutePlanner.MsgOptimizing");

			void HideWaitIndicatorOnUIThread()
			{
				if (wait != null)
					form.InvokeOnUIThread(_ => wait.Dispose(), null);
			}

			int?[,] timeWindows = null;
			if (this._routeController.IsEnhancedOptimization)
			{
				bool problematicEntity;
				// These windows are indexed like the waypoint rows, with start first and end last.
				// They are read in the worker thread only in the enhanced branch, which is the
				// only branch that fills them.
				timeWindows = this._routeController.GetTimeWindows(StartTime, out problematicEntity);
				if (problematicEntity)
				{
					string msg = Localization.Get("RoutePlanner.ContinueWithInvalidOpeningHours");
					string[] buttons = new[] { Localization.Get("Cmd.Yes"), Localization.Get("Cmd.No") };
					int result = await this.View.Form.MessageBoxAsync(msg, true, buttons);
					// Button 1 is No, which cancels the optimization.
					if (result == 1)
					{
						HideWaitIndicatorOnUIThread();
						return;
					}
				}
			}

			var checkStartTime = DateTime.Now;
			if (this._routeController.HasPastFixedVisits(myRoute, checkStartTime))
			{
				// Past fixed visits are cleaned up first. If the user chooses to go on,
				// optimization restarts on the refreshed route with a fresh wait indicator, and
				// this call ends either way.
				var doOptimization = await this._routeController.CleanupPastFixedVisitsAsync(myRoute, checkStartTime, true);
				HideWaitIndicatorOnUIThread();
				if (doOptimization)
				{
					this.OptimizeRoute(this._routeController.MyRoute, oldDuration, callback);
				}
				return;
			}

			// The routing call is blocking, so it runs off the UI thread. Results and errors are
			// always passed back through the callback on the UI thread.
			new Thread(delegate ()
			{
				Exception ex = null;
				int[] newWaypointOrder = null;
				int[] durations = null;
				int[] droppedWaypoints = null;
				int departureTimeChange = 0;
				try
				{
					using (var rws = new RouteOptimizationService())
					{
						double[,] waypointLocations = GetWaypointLocations(myRoute);
						if (waypointLocations != null)
						{
							if (this._routeController.IsEnhancedOptimization)
							{
								// build optimization request
								var visitDurations = GetVisitDurations(myRoute);
								var timeFixations = GetFixedFlags(myRoute);
								var waypoints = new MobileCrm.Data.RouteOptimization.Waypoint[visitDurations.Length];
								for (int i = 0; i < visitDurations.Length; i++)
									waypoints[i] = new MobileCrm.Data.RouteOptimization.Waypoint(i, waypointLocations[i, 0], waypointLocations[i, 1], visitDurations[i], timeFixations[i], timeWindows[i, 0], timeWindows[i, 1], timeWindows[i, 2], timeWindows[i, 3]);

								var result = rws.OptimizeRoute(waypoints, this.StartTime, this._routeController.OptimizationSettings.VisitBufferMinutes, this._routeController.OptimizationSettings.VisitRoundUpMinutes, this._routeController.OptimizationSettings.AllowDepartureTimeChange);

								// apply new waypoint order
								var orderedVisits = result.planedVisits.OrderBy(v => v.orderIndex).ToList();
								// The planned visits include the start and end points. Skipping
								// the first and last entry and subtracting 1 from each id turns
								// them into visit indices. For example, start, three visits and
								// end give 5 entries and 3 indices.
								newWaypointOrder = orderedVisits.GetRange(1, result.planedVisits.Count - 2).Select(v => v.waypointId - 1).ToArray();
								// There is one leg per planned visit except the last. For example,
								// 5 entries give 4 leg durations.
								durations = orderedVisits.GetRange(0, result.planedVisits.Count - 1).Select(v => v.durationToNext).ToArray();
								// Dropped ids use the same offset, where waypoint 0 is the start.
								droppedWaypoints = result.droppedWaypointIds.Select(d => d - 1).ToArray();
								departureTimeChange = result.departureTimeChange;
							}
							else
							{
								newWaypointOrder = rws.OptimizeRouteGoogle(Platform.GoogleApiKey, waypointLocations, out durations);
							}
						}
						else
						{
							// A missing start or end location is reported through the normal error
							// path.
							ex = new Exception(Localization.Get("RoutePlanner.NoStartLocation"));
						}
					}
				}
				catch (Exception e)
				{
					ex = e;
				}

				form.InvokeOnUIThread(a =>
				{
					wait?.Dispose();
					callback(newWaypointOrder, durations, droppedWaypoints, oldDuration, departureTimeChange, ex);
				}, null);
			}).Start();
		}

		private double[,] GetWaypointLocations(List<DynamicEntity> myRoute)
		{
			double[] startLocation;
			double[] endLocation;
			if (this._routeController.GetStartEndLocation(out startLocation, out endLocation))
			{
				// Rows are laid out as 0 for the start, 1 to n for the visits and n+1 for the end.
				// Three visits give 5 rows of latitude and longitude.
				var waypoints = new double[myRoute.Count + 2, 2];
				waypoints[0, 0] = startLocation[0];
				waypoints[0, 1] = startLocation[1];
				waypoints[myRoute.Count + 1, 0] = endLocation[0];
				waypoints[myRoute.Count + 1, 1] = endLocation[1];
				for (int i = 0; i < myRoute.Count; i++)
				{
					double lat, lng;
					this._routeController.GetRouteEntityLocation(myRoute[i], out lat, out lng);
					waypoints[i + 1, 0] = lat;
					waypoints[i + 1, 1] = lng;
				}
				return waypoints;
			}
			return null;
		}

		private int[] GetVisitDurations(List<DynamicEntity> myRoute)
		{
			// This array has the same layout as the waypoint rows, and durations are in seconds.
			// For example, a visit from 09:00 to 09:45 gives 2700.
			var durations = new int[myRoute.Count + 2];
			// these are for start and end which are not tasks
			durations[0] = durations[durations.Length - 1] = 0;
			for (var i = 0; i < myRoute.Count; i++)
			{
				var start = this._routeController.GetStartValue(myRoute[i]);
				var end = this._routeController.GetEndValue(myRoute[i]);
				var duration = (end - start);
				durations[i + 1] = Convert.ToInt32(duration.TotalSeconds);
			}
			return durations;
		}

		private bool[] GetFixedFlags(List<DynamicEntity> myRoute)
		{
			var flags = new bool[myRoute.Count + 2];
			// these are for start and end which are not tasks
			flags[0] = flags[flags.Length - 1] = false;
			for (var i = 0; i < myRoute.Count; i++)
			{
				var f = this._routeController.IsFixedVisit(myRoute[i]);
				flags[i + 1] = f;
			}
			return flags;
		}

		[JavascriptCallback("changeStartTime")]
		void OnChangeStartDate(string data, Action<string> success, Action<string> failure)
		{
			// Picking a date moves the route day with it. RouteDay keeps only the date part.
			this._startTime = (DateTime)Convert.ChangeType(data, typeof(DateTime));
			this._routeController.RouteDay = this._startTime.Date;
			success(NullJson);
		}

		[JavascriptCallback("moveStartDate")]
		void OnMoveStartDate(string data, Action<string> success, Action<string> failure)
		{
			var days = int.Parse(data);
			// An explicit start time shifts together with the day. A derived start follows
			// RouteDay on its own.
			if (this._startTime > DateTime.MinValue)
				this._startTime = this._startTime.AddDays(days);
			this._routeController.RouteDay = this._routeController.RouteDay.AddDays(days);
			success(NullJson);
		}

        internal void SelectEntity(DynamicEntity entity, bool closeEditor)
        {
            if (closeEditor && this._routePlan.EditMode)
            {
                this._routePlan.IFrameCollapsed = true;
            }

			InvokeScript(string.Format("routePlanner.editEntity('{0}')", entity != null ? entity.Id.ToString() : string.Empty));
        }

#if __ANDROID__
        private double minVertSize
        {
            get
            {
                return Renvaren.UI.MonoDroid.Platform.Scale(270);
            }
        }
#endif

		[JavascriptCallback("grabLocation")]
		void OnGrabLocation(string img, Action<string> success, Action<string> failure)
		{
			// show message
			var message = Localization.Get("RoutePlanner.TapMapForLocation");
			var newToastShow = FormFactory.ShowToastInfo;
			if (newToastShow != null)
				newToastShow(message, "Controls." + img);
			else
				this.View.Form.SayText(message);
			
			// grab touch
			this._routeController.View.GrabTouch((lat, lng) =>
				success("{lat: " + lat.ToString(CultureInfo.InvariantCulture) + ", lng: " + lng.ToString(CultureInfo.InvariantCulture) + "}")
			);
		}

		[JavascriptCallback("createTempAnnotation")]
		void OnCreateTempAnnotation(string data, Action<string> success, Action<string> failure)
		{
			var visitLocation = JsonParser.ParseAsDictionary(data);

			var latParam = visitLocation.GetStringProperty("lat");
			var lngParam = visitLocation.GetStringProperty("lng");
			var ci = CultureInfo.InvariantCulture;
			var lat = Double.Parse(latParam, ci);
			var lng = Double.Parse(lngParam, ci);

			this._routeController.CreateTempAnnotation(lat, lng);			
			success(NullJson);
		}

		[JavascriptCallback("setCenter")]
		void SetCenter(string data, Action<string> success, Action<string> failure)
		{
			var split = data.Split(',');
			var ci = CultureInfo.InvariantCulture;
			var lat = Double.Parse(split[0], ci);
			var lng = Double.Parse(split[1], ci);
            // Out-of-range coordinates are ignored, but the page still receives success.
            if (-90 <= lat && lat <= 90 && -180 <= lng && lng <= 180)
            {
                this._routeController.View.SetCenter(lat, lng, this._routeController.SelectedZoomLevel, true);
            }
			success(NullJson);
		}

		[JavascriptCallback("setLocation")]
		void SetLocation(string data, Action<string> success, Action<string> failure)
		{
			var visitLocation = JsonParser.ParseAsDictionary(data);
			var itemType = visitLocation.GetPropertyValue<int>("itemType");

			var startType = visitLocation.GetPropertyValue<int>("startType");
			var endType = visitLocation.GetPropertyValue<int>("endType");
			var lat = visitLocation.GetPropertyValue<double>("lat");
			var lng = visitLocation.GetPropertyValue<double>("lng");
			var title = visitLocation.GetStringProperty("title") ?? "";
			bool mapOnly = visitLocation.GetPropertyValue<bool>("mapOnly");
			
			// An itemType of 0 means the start location is being edited. Any other value means the
			// end.
			var locationType = itemType == 0 ? startType : endType;
			// A stored location is "lat,lng,title" in the invariant culture.
			var latLng = String.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", lat, lng, title);
			if (locationType == 1)
			{
				this._routeController.HomeLocation = latLng;
			}
			else if (locationType == 2)
			{
				this._routeController.WorkLocation = latLng;
			}
			else if(locationType > 2 && !string.IsNullOrEmpty(title))
			{
				// Types above 2 are custom locations, keyed by their type number. They need a
				// title.
				var key = locationType.ToString(CultureInfo.InvariantCulture);
				this._routeController.AddCustomLocation(key, latLng);
			}
			else
			{
				// Nothing was stored, so settings are not saved and the page gets no reply.
				return;
			}
			
			Configuration.Instance.SaveSettings(false);

			// The new place is applied to whichever of start and end uses this location type,
			// possibly both.
			if (startType == locationType)
				this._routeController.SetStartEndLocation(true, startType, true, mapOnly, true);
			if (endType == locationType)
				this._routeController.SetStartEndLocation(false, endType, true, mapOnly, true);
			this._routeController.RequestDirectionsRefresh(false);
			success(NullJson);
		}

		[JavascriptCallback("deleteCustomLocation")]
		void DeleteCustomLocation(string key, Action<string> success, Action<string> failure)
		{
			if (this._routeController.CustomLocations.ContainsKey(key))
			{
				this._routeController.RemoveCustomLocation(key);
				this._routeController.RemoveCustomAnnotation(key);
				this._routeController.RequestDirectionsRefresh(false);
			}
			success(NullJson);
		}

		[JavascriptCallback("itemEditorClosed")]
		void OnItemEditorClosed(string data, Action<string> success, Action<string> failure)
		{
			this._routeController.RemoveTempAnnotation();

			var entityAnnotation = this._routeController.View.SelectedAnnotation as MapController.EntityAnnotation;
			Guid id;
			if (entityAnnotation != null && Guid.TryParse(data, out id))
			{
				if (entityAnnotation.Entity.Id.Equals(id))
				{
					this._routeController.View.SelectedAnnotation = null;
				}
			}
			success(NullJson);
		}

		[JavascriptCallback("getOpeningHours")]
		void OnGetOpeningHours(string visitId, Action<string> success, Action<string> failure)
		{
			try
			{
				var id = new Guid(visitId);
				var entity = this._routeController.MyRoute.Find(e => e.Id.Equals(id));
				var openingHours = this._routeController.GetOpeningHours(entity, out bool isCustom, out bool invalidCustomHours);

				var result = new Dictionary<string, object>
				{
					["hasCustomField"] = !string.IsNullOrEmpty(openingHours?.customHoursField),
					["periods"] = openingHours?.periods,
					["isCustom"] = isCustom,
					["invalidCustomHours"] = invalidCustomHours
				};

				var sb = new StringBuilder();
				JsonFactory.StringifyDictionary(sb, result, new StringifyOptions(false, false, false));
				success(sb.ToString());
			}
			catch (Exception ex)
			{
				failure(ex.Message);
			}
		}

		[JavascriptCallback("setCustomOpeningHours")]
		void OnSetCustomOpeningHours(string data, Action<string> success, Action<string> failure)
		{
			try
			{
				var dictionary = JsonParser.ParseAsDictionary(data);
				var entityId = Guid.Parse(dictionary.GetStringProperty("entityId"));
				var newOpeningHours = dictionary.GetStringProperty("openingHours");

				var entity = this._routeController.MyRoute.Find(e => e.Id.Equals(entityId));
				if (entity != null && !string.IsNullOrEmpty(newOpeningHours))
				{
					this._routeController.SetCustomOpeningHours(entity, newOpeningHours);
				}
				success(NullJson);
			}
			catch (Exception ex)
			{
				failure(ex.Message);
			}
		}

		[JavascriptCallback("selectAnnotation")]
		void OnSelectAnnotation(string data, Action<string> success, Action<string> failure)
		{
			var view = this._routeController.View;

			Guid id;
			if (Guid.TryParse(data, out id))
			{
				foreach (MapController.EntityAnnotation ann in view.Annotations)
				{
					if (id.Equals(ann.Entity.Id))
					{
						// The selection is set only on a change, so it is not re-triggered.
						if (ann != view.SelectedAnnotation)
							view.SelectedAnnotation = ann;
						double minLat, minLng, maxLat, maxLng;
						if (!view.GetRegion(out minLat, out minLng, out maxLat, out maxLng))
							break;
						var lat = ann.Latitude;
						var lng = ann.Longitude;
						// The map is recentred only when the annotation lies outside the visible
						// region. The zoom level stays as it is.
						if (lat >= minLat && lat <= maxLat && lng >= minLng && lng <= maxLng)
							break;
						view.SetCenter(lat, lng, zoomLevel: -1, animate: true);
						break;
					}
				}
			}
			else
			{
				view.SelectedAnnotation = null;
			}
			success(NullJson);
		}

		[JavascriptCallback("fixItemStart")]
		void OnFixItemStart(string data, Action<string> success, Action<string> failure)
		{
			// data = index:hour:min
			var nums = data.Split(':');
			var index = int.Parse(nums[0]);
			// Only the first visit receives an explicit hour and minute on its own date. For later
			// indices, MinValue is passed and the time is left to FixItemStart.
			var time = index == 0 ?
				this._routeController.GetStartValue(this._routeController.MyRoute[0]).Date.AddHours(int.Parse(nums[1])).AddMinutes(int.Parse(nums[2])) :
				DateTime.MinValue;
			var entity = this._routeController.FixItemStart(index, time);
			if (entity != null)
			{
				this._routeController.UpdateRouteAnnotation(entity, index);
				success(Json.Stringify(new[] { this._routeController.GetStartValue(entity), this._routeController.GetEndValue(entity) }));
			}
			else
				success(NullJson);
		}

		[JavascriptCallback("fixall")]
		void OnFixAll(string data, Action<string> success, Action<string> failure)
		{
			var nums = data.Split(':');
			this._routeController.View.SelectedAnnotation = null;
			var json = new StringBuilder("[ ");
			var myRoute = this._routeController.MyRoute;
			if (myRoute.Count > 0)
			{
				// The hour and minute apply to the date of the first visit.
				var time = this._routeController.GetStartValue(myRoute[0]).Date.AddHours(int.Parse(nums[0])).AddMinutes(int.Parse(nums[1]));
				for (int i = 0; i < myRoute.Count; i++)
				{
					DynamicEntity fixedEntity;
					if ((fixedEntity = this._routeController.FixItemStart(i, time)) != null)
					{
						this._routeController.UpdateRouteAnnotation(fixedEntity, i);
						json.Append('[');
						json.Append(i);
						json.Append(',');
						json.Append(Json.Stringify(this._routeController.GetStartValue(fixedEntity)));
						json.Append(',');
						json.Append(Json.Stringify(this._routeController.GetEndValue(fixedEntity)));
						json.Append("],");
					}
				}
			}
			// This replaces the final trailing comma, or the space after "[" when nothing was
			// fixed, which yields "[]".
			json[json.Length - 1] = ']';
			success(json.ToString());
		}

		[JavascriptCallback("dragEntity")]
		void OnDragEntity(string data, Action<string> success, Action<string> failure)
		{
			var split = data.Split(',');
			var id = new Guid(split[0]);
			this._routeController.DragRouteEntity(id, int.Parse(split[1]));
			success(NullJson);
		}

		[JavascriptCallback("updateEntityLocation")]
		void OnUpdateEntityLocation(string data, Action<string> success, Action<string> failure)
		{
			if (!string.IsNullOrEmpty(this._routeController.AlternativeVisitLocationLatField) &&
			!string.IsNullOrEmpty(this._routeController.AlternativeVisitLocationLngField))
			{
				UsageLogger.LogFeature("RoutePlanner.AlternativeVisitLocation");

				var visitLocation = JsonParser.ParseAsDictionary(data);

				var id = new Guid(visitLocation.GetPropertyValue<string>("id"));
				var index = this._routeController.MyRoute.IndexOf(e => e.Id.Equals(id));
				var entity = this._routeController.MyRoute[index];

				var altLocFields = new[] { this._routeController.AlternativeVisitLocationLatField, this._routeController.AlternativeVisitLocationLngField }
					.Where((f) => !this._routeController.CanUserUpdateField(entity, f)).ToArray();
				if (altLocFields.Length > 0)
				{
					this.View.Form.SayText(String.Format(Localization.Get("RoutePlanner.VisitFieldUpdateForbidden"), String.Join(",", altLocFields)));
					return;
				}

				var lat = visitLocation.GetPropertyValue<double>("lat");
				var lng = visitLocation.GetPropertyValue<double>("lng");

				entity.TrySetValue(this._routeController.AlternativeVisitLocationLatField, lat);
				entity.TrySetValue(this._routeController.AlternativeVisitLocationLngField, lng);
				this._routeController.OnRouteEntityUpdated(entity);

				var view = this._routeController.View;

				var ann = view.Annotations.FirstOrDefault(
					(a) =>
					{
						var entityAnn = a as MapController.EntityAnnotation;
						return entityAnn != null && entityAnn.Entity.Equals(entity);
					});
				// The route annotation is rebuilt first. The old annotation found above is then
				// removed from the map.
				this._routeController.UpdateRouteAnnotation(entity, this._routeController.MyRoute.IndexOf(entity));
				if (ann != null)
				{
					view.Annotations.Remove(ann);
				}

				this._routeController.RequestDirectionsRefresh(false);

				success(NullJson);
			}
			else
			{
				failure("Alternative visit location fields not set.");
			}
		}

		[JavascriptCallback("updateEntity")]
		void OnUpdateEntity(string data, Action<string> success, Action<string> failure)
		{
			var hasChanged = false;
			var visitUpdate = JsonFactory.ParseAsArray<string>(data);
			var id = new Guid(visitUpdate[0]);
			var index = this._routeController.MyRoute.IndexOf(e => e.Id.Equals(id));
			var entity = this._routeController.MyRoute[index];
			var meta = entity.Meta;
			var field = visitUpdate[1];
			var newValue = visitUpdate[2];
			var permitted = true;

			// An empty field name means a rename of the display name.
			if (string.IsNullOrEmpty(field))
			{
				if (newValue != entity.TryGetValue<string>(this._routeController.DisplayNameField))
				{
					field = this._routeController.DisplayNameField;
					permitted = this._routeController.CanUserUpdateField(entity, field);
					if (permitted)
						hasChanged = entity.TrySetValue(field, newValue);
				}
			}
			else if (field == this._routeController.StartField)
			{
				var start = this._routeController.GetStartValue(entity);
				// Moving the start keeps the duration, which is why both the start and end fields
				// must be writable.
				var duration = this._routeController.GetEndValue(entity) - start;

				var timeParts = newValue.Split(':');

				// Only the hour and minute change. The date and kind stay those of the existing
				// value.
				var newStart = new DateTime(
					start.Year, start.Month, start.Day,
					int.Parse(timeParts[0]), int.Parse(timeParts[1]), 0,
					start.Kind);
				if (newStart != start)
				{
					permitted = this._routeController.CanUserUpdateField(entity, this._routeController.StartField)
						&& this._routeController.CanUserUpdateField(entity, this._routeController.EndField);
					if (permitted)
					{
						hasChanged = this._routeController.SetStartValue(entity, newStart) || this._routeController.SetEndValue(entity, newStart + duration);
						// If the change did not reorder the route, the page is told the new times
						// for this row. A reorder refreshes the page separately.
						if (!this._routeController.ReorderAfterChange(index))
						{
							UpdateTimeField(index, true, newStart);
							UpdateTimeField(index, false, newStart + duration);
						}
					}
				}
			}
			else if (field == this._routeController.EndField)
			{
				var end = this._routeController.GetEndValue(entity);
				var timeParts = newValue.Split(':');
				var newEnd = new DateTime(
					end.Year, end.Month, end.Day,
					int.Parse(timeParts[0]), int.Parse(timeParts[1]), 0,
					end.Kind);
				if (newEnd != end)
				{
					permitted = this._routeController.CanUserUpdateField(entity, this._routeController.EndField);
					if (permitted)
					{
						hasChanged = this._routeController.SetEndValue(entity, newEnd);
						// Only the end time changes, so this call alone updates the page.
						UpdateTimeField(index, false, newEnd);
					}
				}
			}
			else if (field == this._routeController.FixedVisitField)
			{
				UsageLogger.LogFeature("RoutePlanner.FixedVisit");

				var wasFixed = this._routeController.IsFixedVisit(entity);
				bool isFixed;
				if (bool.TryParse(newValue, out isFixed) && isFixed != wasFixed)
				{
					permitted = this._routeController.CanUserUpdateField(entity, this._routeController.FixedVisitField);
					if (permitted)
					{
						hasChanged = this._routeController.SetVisitFixed(entity, isFixed);
					}
				}
			}

			if (!permitted)
			{
				var sayText = string.Format(Localization.Get("RoutePlanner.VisitFieldUpdateForbidden"), field);
				this._routeController.View.Form.SayText(sayText);

				failure(sayText);
				return;
			}

			if (hasChanged)
			{
				this._routeController.OnRouteEntityUpdated(entity);
				// A change to the end time alone does not need the map annotation rebuilt.
				if (field != this._routeController.EndField)
				{
					this._routeController.UpdateRouteAnnotation(entity, this._routeController.MyRoute.IndexOf(entity));
				}
			}
			success(NullJson);
		}

		internal void UpdateTimeField(int pos, bool start, DateTime time)
		{
			this.InvokeScript(string.Format("routePlanner.updateTimeField({0},{1},{2})", pos, Json.Stringify(start), Json.Stringify(time)));
		}

		internal void UpdateNameField(int pos, string name)
		{
			this.InvokeScript(string.Format("routePlanner.updateNameField({0},{1})", pos, Json.Stringify(name)));
		}

		[JavascriptCallback("startTimeChanged")]
		void OnStartTimeChanged(string data, Action<string> success, Action<string> failure)
		{
			TimeSpan start;
			if (!String.IsNullOrEmpty(data) && TimeSpan.TryParse(data, out start))
			{
				// The start time becomes explicit for the current route day and is also saved as
				// the day's start hour.
				this._startTime = this._routeController.RouteDay + start;
				this._routeController.SaveDayStartTime(start);
			}

			success(NullJson);
		}

		[JavascriptCallback("startLocationChanged")]
		void OnStartLocationChanged(string data, Action<string> success, Action<string> failure)
		{
			var index = int.Parse(data);
			this._routeController.SetStartEndLocation(true, index, false);
			this._routeController.RequestDirectionsRefresh(false);
			this._routeController.RouteStart = index;
			Configuration.Instance.SaveSettings(false);
			success(NullJson);
		}

		[JavascriptCallback("endLocationChanged")]
		void OnEndLocationChanged(string data, Action<string> success, Action<string> failure)
		{
			var index = int.Parse(data);
			this._routeController.SetStartEndLocation(false, index, false);
			this._routeController.RequestDirectionsRefresh(false);
			this._routeController.RouteEnd = index;
			Configuration.Instance.SaveSettings(false);
			success(NullJson);
		}

		[JavascriptCallback("menuAction")]
		void OnMenuAction(string data, Action<string> success, Action<string> failure)
		{
			var split = data.Split(':');
			var id = new Guid(split[1]);
			// The data has the form "action:id". Any action that is not a known name is read as a
			// status code.
			var item = this._routeController.MyRoute.First(e => e.Id.Equals(id));
			
			string actionName = split[0];
			if (actionName == "Edit")
			{
				FormManager.Instance.TryShowDetailDialog(item, this.View.Form);
			}
			else if (actionName == "Save")
			{
				this._routeController.SaveItem(item, err =>
				{
					if (err == null)
						success(NullJson);
					else
						failure(err);
				});
			}
			else if (actionName == "Delete")
			{
				this._routeController.RemoveEntity(item);
			}
			else
			{
				// complete status
				int statusValue;
				if (Int32.TryParse(actionName, out statusValue))
					this._routeController.CompleteEntity(item, statusValue);
			}
		}

		internal void InvokeScript(string script)
		{
			// Scripts sent before the page has loaded its config, or after Clear, are dropped.
			if (_bridge != null && _iFrameInitiated)
				_bridge.InvokeScript(script);
		}
	}
}
