/*
 * Matches geolocated audit records against map annotations and labels each annotation with the
 * number of distinct user-days logged within a precision radius of it, optionally also collecting
 * heat map coordinates. LoadRegion sets the query bounds, clears the place list and queues an
 * online request; ResolveAnnotations must then supply annotations before the response arrives.
 * Each result page adds visits and the request is resubmitted for further pages; after the last
 * one both events fire and collected state is cleared.
 */
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.Online;
using MobileCrm.UI;
using static MobileCrm.UI.MapController;
using Renvaren.Data;
using Renvaren.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MobileCrm
{
	public class AuditAnalyzer : Disposable
	{
		#region Event Args

		/// <summary>
		/// Changed holds annotations whose label was updated; Hidden holds those over the visit
		/// limit, whose labels are left as they were.
		/// </summary>
		public class AnnotationsResolvedEventArgs : EventArgs
		{
			public IList<EntityAnnotation> Changed
			{
				get;
				set;
			}

			public IList<EntityAnnotation> Hidden
			{
				get;
				set;
			}
		}

		#endregion

		#region Options

		/// <summary>
		/// Represents user preferences to be saved and restored.
		/// </summary>
		class AuditAnalyzerOptions
		{
			const string ConfigFilePath = "AuditAnalyzer.json";

			[JsonProperty]
			public bool Active
			{
				get;
				set;
			}
			[JsonProperty]
			public string DateOperator
			{
				get;
				set;
			}
			[JsonProperty]
			public DateTime Since
			{
				get;
				set;
			}
			[JsonProperty]
			public DateTime To
			{
				get;
				set;
			}
			[JsonProperty]
			public int Precision
			{
				get;
				set;
			}
			/// <summary>
			/// Stored under the key nVisitsLimit; zero or less disables hiding.
			/// </summary>
			[JsonProperty("nVisitsLimit")]
			public int VisitsLimit
			{
				get;
				set;
			}

			public static AuditAnalyzerOptions Load()
			{
				var result = new AuditAnalyzerOptions();
				var cfg = Configuration.Instance;
				if (cfg.FileExists(ConfigFilePath))
				{
					using (var reader = cfg.OpenStorageReader(ConfigFilePath))
						Json.Parse(reader.ReadToEnd(), result);
				}
				else
					result.SetDefaults();

				result.ResetDateInterval();
				return result;
			}

			public static void Save(string json)
			{
				using (var writer = Configuration.Instance.OpenStorageWriter(ConfigFilePath, false))
					writer.Write(json);
			}

			void SetDefaults()
			{
				Active = true;
				Precision = 500;
				DateOperator = "last-x-weeks";
				VisitsLimit = 99;
			}

			/// <summary>
			/// Keeps the stored span length but ends it today: Since on the 1st and To on the 8th
			/// give days = -7, so Since = today - 7. Equal dates, as after SetDefaults, or Since
			/// after To fall back to 14 days.
			/// </summary>
			void ResetDateInterval()
			{
				var now = DateTime.Today;
				var days = (int)(Since - To).TotalDays;
				if (days >= 0)
					days = -14;

				Since = now.AddDays(days);
				To = now;
			}
		}

		#endregion

		#region Setup Form

		class AuditSetupForm : IFrameForm
		{
			public event EventHandler<AuditAnalyzerOptions> Changed;
			AuditAnalyzerOptions _options;

			public AuditSetupForm(AuditAnalyzerOptions options) 
				: base(Localization.Get("AuditMap"), "content://www/AuditAnalyzer/Setup.html", FormPlacementPolicy.CenterScreen, true)
			{
				_options = options;
				m_registerCommands = true;	// BridgeExtension
			}

			protected override void Initialize()
			{
				base.Initialize();
				m_web.View.CreateJavascriptBridge().DocumentLoaded += AuditSetupForm_DocumentLoaded;
			}

			void AuditSetupForm_DocumentLoaded(object sender, DocumentLoadedEventArgs e)
			{
				var bridge = (IJavascriptBridge)sender;
				var script = "AuditAnalyzer.SetupPage.Init(" + Json.Stringify(_options) + ")";
				bridge.InvokeScript(script);
			}

			/// <summary>
			/// Options are saved and parsed only when a Changed handler is attached; the form
			/// closes in every case.
			/// </summary>
			[JavascriptCallback("applyChanges")]
			void OnApply(string json, Action<string> s, Action<string> f)
			{
				var ev = Changed;
				if (ev != null)
				{
					AuditAnalyzerOptions.Save(json);
					var options = new AuditAnalyzerOptions();
					Json.Parse(json, options);
					ev(this, options);
				}

				CloseForm();
			}
		}

		#endregion

		#region Place and Visit

		class Place
		{
			private double _lat, _lon;

			/// <summary>
			/// Gets or sets a marker holding geographical coordinates of this place.
			/// </summary>
			public EntityAnnotation Annotation;
			/// <summary>
			/// Gets or sets a set of visits that were paid to this place.
			/// </summary>
			public HashSet<Visit> Visits;
			/// <summary>
			/// Gets or sets a distance from Lat=0, Lng=0.
			/// </summary>
			public double EquatorianDistance;

			public Place(EntityAnnotation annotation)
			{
				Annotation = annotation;
				_lat = annotation.Latitude;
				_lon = annotation.Longitude;
				// Origin distance is the sort key for _places; ProcessAuditRecords relies on a
				// place within the allowance of a point having an origin distance within that
				// allowance of the point's own.
				EquatorianDistance = GeoTools.GetDistanceInMeters(_lat, _lon, 0, 0);
				Visits = new HashSet<Visit>();
			}

			public double DistanceFrom(double latitude, double longitude)
			{
				return GeoTools.GetDistanceInMeters(latitude, longitude, _lat, _lon);
			}
		}

		/// <summary>
		/// Identity is user plus day number, so each place's HashSet counts a user at most once per
		/// day however many records fall nearby.
		/// </summary>
		class Visit : IEquatable<Visit>
		{
			private Guid _userId;
			private int _date;

			public Visit(Guid userId, int date)
			{
				_userId = userId;
				_date = date;
			}

			public override int GetHashCode()
			{
				return _userId.GetHashCode() + _date * 997;
			}

			public override bool Equals(object obj)
			{
				return Equals(obj as Visit);
			}

			public bool Equals(Visit obj)
			{
				return obj != null && obj._userId.Equals(_userId) && obj._date == _date;
			}
		}

		#endregion

		private Fetch _fetch;
		private LoadRequest _request;
		/// <summary>
		/// Tomorrow at midnight, fixed at construction: a record logged today at 10:00 lies 14
		/// hours before it (day 0), one yesterday at 10:00 lies 1 day 14 hours before (day 1).
		/// </summary>
		private DateTime _refDay = DateTime.Today.AddDays(1);
		private List<double> _heatMapPoints;
		private List<Place> _places;
		private AuditAnalyzerOptions _options;

		/// <summary>
		/// Creates an instance of the class.
		/// </summary>
		public AuditAnalyzer()
		{
			_options = AuditAnalyzerOptions.Load();
		}

		/// <summary>
		/// Tells whether the analyzed entity renvaren_mobileaudit is present in system (meta).
		/// </summary>
		public static bool IsEnabled()
		{
			MetaEntity meta;
			return
				Metadata.Entities.TryGetValue("renvaren_mobileaudit", out meta) &&
				meta.IsEnabled;
		}

		protected override void Dispose(bool disposing)
		{
			_fetch = null;
			StopRequest();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Clearing _request makes OnRegionResolved ignore the dropped request's callback; places
		/// and heat map points reset so the next load starts empty.
		/// </summary>
		private void StopRequest()
		{
			if (_request != null)
			{
				_request.Dispose();
				_request = null;
			}
			_places = new List<Place>();
			_heatMapPoints = null;
		}

		/// <summary>
		/// Creates a fetch xml to query records of the analyzed entity.
		/// </summary>
		private void CreateFetch()
		{
			_fetch = new Fetch("renvaren_mobileaudit");
			_fetch.Entity.AddAttribute("renvaren_loggedon");
			_fetch.Entity.AddAttribute("renvaren_latitude");
			_fetch.Entity.AddAttribute("renvaren_longitude");

			// The user column must be the fourth attribute because ProcessAuditRecords reads it at
			// index 3; createdby is preferred, then ownerid, then a systemuser link.
			if (Configuration.Instance.Settings.IsExternalMode)
				_fetch.Entity.AddAttribute("renvaren_externaluserid");
			else
			{
				var metaOwnerColumn = _fetch.Entity.Meta.FindProperty("createdby");
				if (metaOwnerColumn != null)
					_fetch.Entity.AddAttribute("createdby");
				else
				{
					metaOwnerColumn = _fetch.Entity.Meta.FindProperty("ownerid");
					if (metaOwnerColumn != null)
						_fetch.Entity.AddAttribute("ownerid");
					else
					{
						var metaSystemUser = Metadata.FindEntity("systemuser");
						_fetch.Entity.AddLink("systemuser", metaSystemUser.PrimaryKeyName, "createdby").AddAttribute(metaSystemUser.PrimaryKeyName);
					}
				}
			}

			// These must stay the first two filter conditions: LoadRegion overwrites conditions[0]
			// and [1] with latitude and longitude bounds on each call.
			var filter = _fetch.Entity.Filter;
			const double empty = 0;
			filter.Between("renvaren_latitude", empty, empty);
			filter.Between("renvaren_longitude", empty, empty);


			// last-x operators get the value 2, so last-x-weeks covers two weeks; other operators
			// get no value.
			if (_options.DateOperator == "custom")
			{
				// since is at 0:00 so add 24h to include the entire day in result set
				filter.Between("renvaren_loggedon", _options.Since, _options.To.AddDays(1));
			}
			else
				filter.Where("renvaren_loggedon", _options.DateOperator, _options.DateOperator.StartsWith("last-x") ? (object)2 : null);
		}

		/// <summary>
		/// Loads map pins of all audit visits inside the provided region.
		/// </summary>
		/// <param name="region">[north, west, south, east]</param>
		public void LoadRegion(params double[] region)
		{
			if (!_options.Active)
				return;

			if (_fetch == null)
				CreateFetch();

			var conditions = _fetch.Entity.Filter.Conditions;
			// The margin has the sign of region[2] - region[0], so subtracting it from region[0]
			// and adding it to region[2] widens the latitude interval either way.
			var inflation = CalcRegionInflation(region[0], region[1], region[2], region[3]);
			conditions[0].Values = new List<object> { region[0] - inflation, region[2] + inflation };
			conditions[1].Values = new List<object> { region[1] - inflation, region[3] + inflation };

			StopRequest();

			var req = new LoadRequest()
			{
				Fetch = _fetch,
				Repository = new DynamicRepository(_fetch),
				IsOnline = true,
				MaxCount = 10000,
				PageSize = 5000,
				Callback = OnRegionResolved,
			};
			AddRequest(req);
		}

		/// <summary>
		/// Converts the precision radius to latitude degrees and adds half again: a 0.1 degree tall
		/// region spans about 11,100 m, so precision 500 gives 1.5 * 0.1 * 500 / 11100, about
		/// 0.0068 degrees or 750 m.
		/// </summary>
		private double CalcRegionInflation(double lat1, double lng1, double lat2, double lng2)
		{
			// compute how much is the precision in lat/lon units
			// precision is in meters, so approximation for lat and lng as semi-euclidian is enough
			var dlat = lat2 - lat1;
			var lon = (lng1 + lng2) / 2; // use lng in the middle due to east-west screw existing in projection
			var dr = GeoTools.GetDistanceInMeters(lat1, lon, lat2, lon);
			return (1.5 * dlat) * _options.Precision / dr;
		}

		public event EventHandler<AnnotationsResolvedEventArgs> AnnotationsResolved;
		public event Action<double[]> HeatMapUpdated;

		/// <summary>
		/// Clearing HasMoreRecords and Result lets the same request be resubmitted for its next
		/// page; _request marks it as the one accepted.
		/// </summary>
		private void AddRequest(LoadRequest req)
		{
			req.HasMoreRecords = false;
			req.Result = null;
			_request = req;
			OnlineRepository.AddRequest(req, true);
		}

		public void ResolveAnnotations(IEnumerable<EntityAnnotation> annotations)
		{
			if (!_options.Active)
				return;

			_places.AddRange(annotations.Select(a => new Place(a)));
			// The int cast makes places less than a meter apart in origin distance compare as
			// equal.
			_places.Sort((p1, p2) => (int)(p1.EquatorianDistance - p2.EquatorianDistance));
		}

		private int GetDay(DateTime date)
		{
			return (_refDay - date).Days;
		}

		/// <summary>
		/// A failed request ends processing without raising any event.
		/// </summary>
		private void OnRegionResolved(object r)
		{
			var req = (LoadRequest)r;
			if (_request != req)
				return;

			_request = null;
			if (req.Exception != null)
				return;

			if (HeatMapUpdated != null && _heatMapPoints == null)
				_heatMapPoints = new List<double>();

			ProcessAuditRecords(req.Result);

			// Visits stay in _places while the next page loads, so counts accumulate across pages.
			if (req.HasMoreRecords)
			{
				AddRequest(req);
				return;
			}

			var visible = new List<EntityAnnotation>();
			var hidden = new List<EntityAnnotation>();
			var limit = _options.VisitsLimit;
			if (limit <= 0)
				limit = int.MaxValue;

			foreach (var place in _places)
			{
				var a = place.Annotation;
				var c = place.Visits.Count;
				if (c > limit)
				{
					hidden.Add(a);
					continue;
				}
				// Only annotations whose label actually changed are reported; counts above 99 show
				// as 99+.
				var label = c > 99 ? "99+" : c.ToString(CultureInfo.InvariantCulture);
				if (label != a.MarkerLabel)
				{
					a.MarkerLabel = label;
					visible.Add(a);
				}
			}

			if (AnnotationsResolved != null)
				AnnotationsResolved(this, new AnnotationsResolvedEventArgs() { Changed = visible, Hidden = hidden });

			if (HeatMapUpdated != null)
				HeatMapUpdated(_heatMapPoints.ToArray());

			_heatMapPoints = null;
			_places = new List<Place>();
		}

		/// <summary>
		/// Columns are read by position in CreateFetch's order: time, latitude, longitude, user. A
		/// linear scan finds the first place with origin distance at least dist - allowance, then
		/// places are checked until one exceeds dist + allowance; e.g. dist 1,000,200 m and
		/// allowance 500 checks places between 999,700 and 1,000,700 m.
		/// </summary>
		private void ProcessAuditRecords(List<DynamicEntity> auditRecords)
		{
			foreach (DynamicEntity ar in auditRecords)
			{
				int index;
				var lat = (double)ar[1];
				var lng = (double)ar[2];
				if (_heatMapPoints != null)
				{
					_heatMapPoints.Add(lat);
					_heatMapPoints.Add(lng);
				}
				var dist = (int)GeoTools.GetDistanceInMeters(lat, lng, 0, 0);
				var allowance = _options.Precision;
				if (allowance <= 0)
					allowance = 500;

				for (index = 0; index < _places.Count; index++)
				{
					if (_places[index].EquatorianDistance >= dist - allowance)
						break;
				}
				while (index < _places.Count)
				{
					var p = _places[index];
					if (p.EquatorianDistance > dist + allowance)
						break;

					if (p.DistanceFrom(lat, lng) < allowance)
					{
						var start = (DateTime)ar[0];
						var userId = ar[3];
						// The user value may be a Guid, a Reference whose Id is used, or otherwise
						// a string parsed into a Guid.
						var toGuid = userId as Guid?;
						if (toGuid == null)
						{
							var toReference = userId as Reference;
							if (toReference == null)
								toGuid = new Guid((string)userId);
							else
								toGuid = toReference.Id;
						}
						var v = new Visit(toGuid.Value, GetDay(start));
						p.Visits.Add(v);
					}
					index++;
				}
			}
		}

		/// <summary>
		/// Displays a form with audit analyzer options. If the user confirms his decisions, then this method
		/// updates options, starts/finishes audit analyzer and calls an action to refresh the screen.
		/// </summary>
		public void ShowSetup(IForm owner, Action apply)
		{
			// The fetch is rebuilt on the next load only when the date operator changes or, for
			// custom ranges, either date changes; deactivating sends null to HeatMapUpdated.
			var frm = new AuditSetupForm(_options);
			frm.Changed += (o, e) =>
			{
				var wasOptions = _options;
				_options = e;
				StopRequest();
				if (wasOptions.DateOperator != _options.DateOperator ||
					(_options.DateOperator == "custom" && (_options.Since != wasOptions.Since || _options.To != wasOptions.To)))
				{
					_fetch = null;
				}
				if (wasOptions.Active && !_options.Active)
					if (HeatMapUpdated != null)
						HeatMapUpdated(null);
				apply();
			};
			frm.ShowModal(owner);
		}
	}
}
