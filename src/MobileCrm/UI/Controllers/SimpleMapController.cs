/*
 * Shows the form entity's position on a map from latitude and longitude properties named in
 * configuration, falling back to geocoding the entity's address through OsmService. Load places
 * the annotation and navigate command, or shows a no-data or loading message.
 * Entity_PropertyChanged reloads when the derived location changes, and FindPositionCompleted
 * reloads on the UI thread once geocoding returns. Geocoded coordinates are cached in m_gpsLat and
 * m_gpsLon and take precedence over entity values until Clear or a location change resets them.
 * With Target set, directions are requested and their summary is written to the entity's
 * "DirectionsInfo" value.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.Data.WebService;

namespace MobileCrm.UI.Controllers
{
	public class SimpleMapController : ViewController<IMapView>
	{
		#region Fields

		/// <summary>
		/// Location of the last load or geocode, compared in Entity_PropertyChanged to decide
		/// whether a reload is needed.
		/// </summary>
		private MapLocation m_currentLocation;
		/// <summary>
		/// NaN in either cached value means no geocoded position is available.
		/// </summary>
		private double m_gpsLat = double.NaN;
		private double m_gpsLon = double.NaN;

		/// <summary>
		/// Set once a geocode request is issued so later loads do not repeat it; clearing it also
		/// makes a late geocode callback do nothing.
		/// </summary>
		private bool m_resolveGps = false;
		private string m_latitude;
		private string m_longitude;

		#endregion  //Fields

		#region Properties

		public MapAnnotation Target { get; set; }

		#endregion  //Properties

		#region Methods

		#region IViewController impl

		/// <summary>
		/// Text before the first ';' names the latitude property and the rest the longitude;
		/// without ';' both names stay null and every position read yields NaN.
		/// </summary>
		public override void Initialize(string configuration)
		{
			// format latitude;longitude
			int delim = configuration.IndexOf(';');
			if (delim >= 0)
			{
				m_latitude = configuration.Substring(0, delim);
				m_longitude = configuration.Substring(delim + 1);
			}
		}

		public override IView CreateView(IForm form, string name, string label)
		{
			var result = base.CreateView(form, name, label);
			// View is available only after base.CreateView, so the filter is hidden afterwards.
			View.IsFilterVisible = false;
			return result;
		}
		#endregion

		public static void NavigateTo(DynamicEntity entity, string latitudeField, string longitudeField)
		{
			double latitude = GetEntityGpsValue(entity, latitudeField);
			double longitude = GetEntityGpsValue(entity, longitudeField);
			NavigateTo(entity, latitude, longitude);
		}

		/// <summary>
		/// Nothing happens unless both values are numbers; coordinates are formatted invariantly,
		/// e.g. "48.15,17.11", and failures are logged rather than thrown.
		/// </summary>
		private static void NavigateTo(DynamicEntity entity, double latitude, double longitude)
		{
			if (!double.IsNaN(latitude) && !double.IsNaN(longitude))
			{
				try
				{
					string coordinates = string.Format(CultureInfo.InvariantCulture, "{0},{1}", latitude, longitude);
					string label = null;
					if (!string.IsNullOrEmpty(entity.Meta.PrimaryFieldName))
						label = entity.PrimaryName;
					label = label ?? string.Empty;
					Platform.Execute(PlatformAction.RequestGpsCoordinates, coordinates, label);
				}
				catch (Exception ex)
				{
					ex.Log();
				}
			}
		}

		/// <summary>
		/// Missing or null values give NaN; a string "48.15" converts to 48.15, while "abc" is
		/// logged and also gives NaN.
		/// </summary>
		public static double GetEntityGpsValue(Data.DynamicEntity entity, string property)
		{
			double ret = double.NaN;
			object value;
			if (!string.IsNullOrEmpty(property) && entity.TryGetValue(property, out value) && value != null)
				try
				{
					ret = (double)Convert.ChangeType(value, typeof(double), CultureInfo.InvariantCulture);
				}
				catch (Exception ex)
				{
					ex.Log();
				}
			return ret;
		}

		private bool GetGpsFields(out double latitude, out double longitude)
		{
			latitude = m_gpsLat;
			if (double.IsNaN(latitude))
				latitude = GetEntityGpsValue(Entity, m_latitude);
			longitude = m_gpsLon;
			if (double.IsNaN(longitude))
				longitude = GetEntityGpsValue(Entity, m_longitude);

			// Both values must be numbers and latitude within -90..90, so a latitude of 95 sends
			// Load to the address fallback; longitude is not range-checked.
			return !double.IsNaN(latitude) && !double.IsNaN(longitude) &&
					latitude >= -90 && latitude <= 90;
			// longitude goes from -180 to 180 but wraps around
		}

		public void Reload()
		{
			if (IsLoaded)
				Load(Entity);
		}

		public string ImageName { get; set; }

		protected override void Load(DynamicEntity entity) 
		{
			var map = View;
			if (map == null)
				return;

			// Removing before adding keeps repeated loads from subscribing the handler more than
			// once.
			Entity.DynamicPropertyChanged -= new PropertyChangedEventHandler(Entity_PropertyChanged);
			Entity.DynamicPropertyChanged += new PropertyChangedEventHandler(Entity_PropertyChanged);
			map.DirectionsFound -= OnDirectionsFound;
			map.Annotations.Clear();

			double lat, lon;
			if (!GetGpsFields(out lat, out lon))
			{
				PrimaryCommand = null;
				string msg = "Map.NoMapData";
				// Only the first failed load starts geocoding; the callback checks m_resolveGps so
				// a reset in between discards the result, and it marshals to the UI thread.
				if (!m_resolveGps)
				{
					m_resolveGps = true;
					var addr = entity.GetAddressForOsm();
					if (addr != null)
					{
						msg = "Msg.Loading";
						OsmService.FindPositionAsync(addr, (p1, p2, ex) => {
							if (m_resolveGps)
							{
								m_currentLocation = new MapLocation(addr);
								m_gpsLat = p1;
								m_gpsLon = p2;
								IFormExtensions.InvokeOnUIThread(View.Form, FindPositionCompleted, null);
							}});
					}
				}
				map.ShowNoDataMessage(Localization.Get(msg));
			}
			else
			{
				m_currentLocation = new MapLocation(lat, lon);
				PrimaryCommand = Command.Create<SimpleMapController>(this, "NavigateTo", f => f.NavigateTo());
				var ann = new MapAnnotation(lat, lon, entity.PrimaryName, Localization.Get(entity.EntityName), ImageName);
				map.Annotations.Add(ann);
				var target = Target;
				if(target != null)
				{
					map.Annotations.Add(target);
					// Directions are requested with entity latitude, entity longitude, target
					// latitude, target longitude in that order, and OnDirectionsFound is attached
					// to receive the result.
					map.ShowDirections(true, new []{ lat, lon, target.Latitude, target.Longitude});
					lat = target.Latitude;
					lon = target.Longitude;
					map.DirectionsFound += OnDirectionsFound;
				}
				else 
				{
					// Without a target the map centers on the entity at zoom 14 and selects its
					// annotation.
					map.SetCenter(lat, lon, 14, false);
					map.SelectedAnnotation = ann;
				}
			}
			OnCommandChanged();
		}

		private void Entity_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			MapLocation newLocation = null;
			double lat, lon;
			if (!GetGpsFields(out lat, out lon))
			{
				var addr = ((DynamicEntity)sender).GetAddressForOsm();
				if (addr != null)
					newLocation = new MapLocation(addr);
			}
			else
				newLocation = new MapLocation(lat, lon);

			// Reloads when a location disappears or differs from the current one; going from no
			// location to one does not reload here, and the cache is cleared first so the reload
			// reads fresh values.
			if ((newLocation == null && m_currentLocation != null) ||
				(newLocation != null && m_currentLocation != null && !m_currentLocation.CompareTo(newLocation)))

			{
				m_resolveGps = false;
				m_gpsLat = double.NaN;
				m_gpsLon = double.NaN;
				Load(Entity);
			}
		}

		/// <summary>
		/// Example: 12340 m and 3600 s in metric give "12.34 km, 60min" because exactly one hour is
		/// not above 1; 5400 s gives "1 h 30min"; miles use 1610 m.
		/// </summary>
		private void OnDirectionsFound(object sender, MapDirectionsFoundArgs e)
		{
			if (Entity != null)
			{
				TimeSpan t = TimeSpan.FromSeconds(e.TotalTime);
				var sb = new System.Text.StringBuilder();
				// distance // use Platform Settings
				if (Platform.Instance.UsesMetricSystem)
					sb.AppendFormat("{0:0.00} km, ", e.TotalDistance / 1000);
				else
					sb.AppendFormat("{0:0.00} miles, ", e.TotalDistance / 1610);
				// time
				if (t.TotalHours > 1)
				{
					int h = (int)t.TotalHours;
					sb.Append(h);
					sb.Append(" h");
					t = t.Subtract(TimeSpan.FromHours(h));
					sb.Append(' ');
				}
				sb.Append((int)Math.Ceiling(t.TotalMinutes));
				sb.Append("min");
				Entity.TrySetValue("DirectionsInfo", sb.ToString());
			}
		}

		/// <summary>
		/// Ignored if the controller is no longer loaded; a NaN in either value means geocoding
		/// found nothing.
		/// </summary>
		private void FindPositionCompleted(object context)
		{
			if (IsLoaded)
			{
				if (!double.IsNaN(m_gpsLat) && !double.IsNaN(m_gpsLon))
					Load(Entity); // location found
				else
					View.ShowNoDataMessage(Localization.Get("Map.NoMapData"));
			}
		}

		private void NavigateTo()
		{
			double latitude, longitude;
			if (GetGpsFields(out latitude, out longitude))
				NavigateTo(Entity, latitude, longitude);
		}
		/// <summary>
		/// Unsubscribes both handlers and resets the geocode state so the next load starts fresh.
		/// </summary>
		protected override void Clear()
		{
			if (Entity != null)
				Entity.DynamicPropertyChanged -= Entity_PropertyChanged;
			if (View != null)
				View.DirectionsFound -= OnDirectionsFound;
			m_resolveGps = false;
			m_gpsLat = double.NaN;
			m_gpsLon = double.NaN;
			base.Clear();
		}

		#endregion  //Methods

		private class MapLocation
		{
			public OsmAddress Address;
			public double Latitude = double.NaN;
			public double Longitude = double.NaN;

			public MapLocation(OsmAddress a)
			{
				Address = a;
			}

			public MapLocation(double lat, double lon)
			{
				Latitude = lat;
				Longitude = lon;
			}

			/// <summary>
			/// Address-based and coordinate-based locations never match; addresses compare field by
			/// field, coordinates by exact equality.
			/// </summary>
			public bool CompareTo(MapLocation other)
			{
				if ((Address != null) != (other.Address != null))
					return false;
				if (Address != null)
					return Address.Street == other.Address.Street && Address.StreetNumber == other.Address.StreetNumber &&
						Address.City == other.Address.City && Address.Zip == other.Address.Zip && Address.Country == other.Address.Country;
				return Latitude == other.Latitude && Longitude == other.Longitude;
			}
		}
	}
}
