/*
 * Records audit entries as "renvaren_mobileaudit" entities for configured entity changes, form
 * edit start and end, synchronization, application state changes and GPS movement, optionally
 * stamped with device coordinates. Initialize reads a semicolon-separated configuration into
 * per-entity bit masks and global switches, then sets Active, which hooks DynamicEntity.Modified.
 * Each event goes through CreateLogRecord, which saves the record when the database is connected
 * and also keeps it in _Queue when no reliable position exists yet or the database is
 * disconnected. Location updates, sync and Shutdown call ResolveQueue to fill in coordinates and
 * save queued records in one transaction. All state lives in the single Instance built by the
 * static constructor.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Renvaren.Data;
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.UI;

namespace MobileCrm
{
	public enum ApplicationState
	{
		Started = 0,
		Stopped,
		Paused,
		Resumed
	}

	public class Auditing
	{
		/// <summary>
		/// Bit values combined per entity; LoadCfg ORs them together, e.g. "create|update" gives
		/// 1|2 = 3, and IsAuditAction tests a single bit.
		/// </summary>
		private enum ActionMask
		{
			None = 0,
			Create = 1,
			Modify = 2,
			Delete = 4,
			StartEdit = 8,
			EndEdit = 16,
			AppStarted = 32,
			AppStopped = 64,
			AppPaused = 128,
			AppResumed = 256,
			GpsChanged = 512
		}

		/// <summary>
		/// Typed view of a "renvaren_mobileaudit" record; each property reads or writes one named
		/// attribute and returns null (or -1 for Operation) when the attribute is absent.
		/// </summary>
		private class MobileAuditEntity : DynamicEntity
		{
			public enum EntityOperation
			{
				Create = 473220000,
				Read = 473220001,
				Update = 473220002,
				Delete = 473220003,
				Synchronize = 473220004,
				StartEdit = 473220005,
				EndEdit = 473220006,
				AppStarted = 473220007,
				AppStopped = 473220008,
				AppPaused = 473220009,
				AppResumed = 473220010,
				GpsChanged = 473220011
			}

			/// <summary>
			/// Millisecond tick taken when the record object is built; ResolveQueue compares it
			/// with _LastPositionTime to decide whether a later fix still describes where the event
			/// happened.
			/// </summary>
			long _CreationTick = Environment.TickCount;

			public MobileAuditEntity() : base("renvaren_mobileaudit") { }

			public EntityOperation Operation
			{
				// Stored as the enum's integer value, so a missing attribute yields -1, which
				// matches no member.
				get { object val; if (!TryGetValue("renvaren_operation", out val)) return (EntityOperation)(-1); return (EntityOperation)(int)val; }
				set { TrySetValue("renvaren_operation", (int)value); }
			}

			public string LogEntityName
			{
				get { object val; if (!TryGetValue("renvaren_entityname", out val)) return null; return val as string; }
				set { TrySetValue("renvaren_entityname", value); }
			}

			public string LogEntityID
			{
				get { object val; if (!TryGetValue("renvaren_entityid", out val)) return null; return val as string; }
				set { TrySetValue("renvaren_entityid", value); }
			}

			public double? Latitude
			{
				get { object val; if (!TryGetValue("renvaren_latitude", out val)) return null; return val as double?; }
				set { TrySetValue("renvaren_latitude", value); }
			}

			public double? Longitude
			{
				get { object val; if (!TryGetValue("renvaren_longitude", out val)) return null; return val as double?; }
				set { TrySetValue("renvaren_longitude", value); }
			}

			public DateTime? LoggedOn
			{
				get { object val; if (!TryGetValue("renvaren_loggedon", out val)) return null; return val as DateTime?; }
				set { TrySetValue("renvaren_loggedon", value); }
			}

			public string DeviceID
			{
				get { object val; if (!TryGetValue("renvaren_deviceid", out val)) return null; return val as string; }
				set { TrySetValue("renvaren_deviceid", value); }
			}

			public long CreationTick { get { return _CreationTick; } }
		}

		/// <summary>
		/// Entity logical name to the actions configured for it in the auditing file; filled only
		/// by LoadCfg.
		/// </summary>
		Dictionary<string, ActionMask> _EntityActionMask = new Dictionary<string, ActionMask>();

		ILocationService _LocationService;

		/// <summary>
		/// These three hold Environment.TickCount values in milliseconds: when watching started,
		/// when something last needed a position, and when the service last reported one.
		/// </summary>
		long _LocationSvcStartTime;
		long _LastActivityTime;
		long _LastPositionTime;
		/// <summary>
		/// Also passed as the service's MaxAge, and the idle time after which OnLocationUpdated
		/// stops watching.
		/// </summary>
		const int PositionWaitTimeout = 600000; // 10 min
		/// <summary>
		/// Fixes arriving within this many milliseconds of starting the service are treated as not
		/// reliable enough to save.
		/// </summary>
		const int UnsafePositionInterval = 2000; // 2s

		/// <summary>
		/// Records still waiting for coordinates or for a database connection; they already exist
		/// as entities but may need another save.
		/// </summary>
		List<MobileAuditEntity> _Queue = new List<MobileAuditEntity>();

		/// <summary>
		/// Last position written by GenerateGpsRecord; NaN until the first tracked fix, which is
		/// always logged.
		/// </summary>
		double _lastTrackLat = double.NaN;
		double _lastTrackLon = double.NaN;
		DateTime _lastTrackTime = DateTime.MinValue;
		/// <summary>
		/// Seconds and meters respectively; LoadCfg can override both from the "#trackgpschanges"
		/// line.
		/// </summary>
		int TrackGpsChangesDelay = 600; // 10 min
		int TrackGpsChangesDistance = 500; // 500m


		/// <summary>
		/// Calls are removed at compile time unless the symbol is defined.
		/// </summary>
		[Conditional("_REPORT_AUDIT_DETAILS_")]
		static void LogDetails(string fmt, params object[] args)
		{
			if (args != null)
				return;
		}

		/// <summary>
		/// The single instance exists before any static member is read; the private constructor
		/// keeps others from creating more.
		/// </summary>
		static Auditing()
		{
			Instance = new Auditing();
		}

		private Auditing()
		{
		}

		public static Auditing Instance
		{
			get;
			private set;
		}

		private bool LocationEnabled
		{
			get;
			set;
		}

		private bool LogSyncEvent
		{
			get;
			set;
		}

		private bool LogApplicationState
		{
			get;
			set;
		}

		private bool TrackGpsChanges
		{
			get;
			set;
		}

		public bool Active
		{
			get { return _Active; }
			// Attaches or detaches the Modified handler only on an actual change, so repeated
			// assignments never subscribe twice.
			private set
			{
				if (_Active != value)
				{
					_Active = value;

					if (_Active)
						DynamicEntity.Modified += LogEntityOperation;
					else
						DynamicEntity.Modified -= LogEntityOperation;
				}
			}
		}

		bool WatchingLocation
		{
			get { return _WatchingLocation; }
			// When turning on, the service's Start result replaces the flag, so a failed start
			// leaves WatchingLocation false and a later assignment retries; the three timestamps
			// are reset so the unreliable-fix window and the idle timeout count from now. Without
			// a service, only the flag changes.
			set
			{
				if (_WatchingLocation != value)
				{
					_WatchingLocation = value;
					if (_LocationService != null)
					{
						if (_WatchingLocation)
						{
							_WatchingLocation = _LocationService.Start();
							_LocationSvcStartTime = _LastActivityTime = _LastPositionTime = Environment.TickCount;

						}
						else 
						{
							_LocationService.Stop();
						}
					}
				}
			}
		}

		/// <summary>
		/// Same pattern as Active, for the form's EditStarted event; LoadCfg turns it on when any
		/// entity lists "startedit".
		/// </summary>
		bool EditStartedMonitored
		{
			get { return _EditStartedMonitored; }
			set
			{
				if (value != _EditStartedMonitored)
				{
					_EditStartedMonitored = value;
					if (_EditStartedMonitored)
						BaseEntityForm.EditStarted += OnEditStarted;
					else
						BaseEntityForm.EditStarted -= OnEditStarted;
				}
			}
		}

		bool EditEndedMonitored
		{
			get { return _EditEndedMonitored; }
			set
			{
				if (value != _EditEndedMonitored)
				{
					_EditEndedMonitored = value;
					if (_EditEndedMonitored)
						BaseEntityForm.EditEnded += OnEditEnded;
					else
						BaseEntityForm.EditEnded -= OnEditEnded;
				}
			}
		}

		bool _Active;
		bool _WatchingLocation;
		bool _EditStartedMonitored;
		bool _EditEndedMonitored;

		private const string AditingCfgFile = "Auditing.csv";

		/// <summary>
		/// Rollback is recorded as an update in both maps. LogEntityOperation indexes these maps
		/// directly, so an operation missing here throws KeyNotFoundException inside the Modified
		/// handler.
		/// </summary>
		private static readonly Dictionary<EntityOperation, MobileAuditEntity.EntityOperation> _EntityOppMap = new Dictionary<EntityOperation, MobileAuditEntity.EntityOperation>()
		{
			{ EntityOperation.Created, MobileAuditEntity.EntityOperation.Create },
			{ EntityOperation.Updated, MobileAuditEntity.EntityOperation.Update },
			{ EntityOperation.Deleted, MobileAuditEntity.EntityOperation.Delete },
			{ EntityOperation.Rollback, MobileAuditEntity.EntityOperation.Update }
		};

		private static readonly Dictionary<EntityOperation, ActionMask> OpperationToActionMask = new Dictionary<EntityOperation,ActionMask>()
		{
			{ EntityOperation.Created, ActionMask.Create },
			{ EntityOperation.Updated, ActionMask.Modify },
			{ EntityOperation.Deleted, ActionMask.Delete },
			{ EntityOperation.Rollback, ActionMask.Modify }
		};

		/// <summary>
		/// Application states mapped to the operation values written on their audit records.
		/// </summary>
		private static readonly Dictionary<ApplicationState, MobileAuditEntity.EntityOperation> _AppStateToOperation = new Dictionary<ApplicationState, MobileAuditEntity.EntityOperation>()
		{
			{ ApplicationState.Started, MobileAuditEntity.EntityOperation.AppStarted },
			{ ApplicationState.Stopped, MobileAuditEntity.EntityOperation.AppStopped },
			{ ApplicationState.Paused, MobileAuditEntity.EntityOperation.AppPaused },
			{ ApplicationState.Resumed, MobileAuditEntity.EntityOperation.AppResumed }
		};

		/// <summary>
		/// Must run before anything is logged; discardEvents drops records queued before this call.
		/// Auditing turns on only if the audit entity exists, is enabled and creatable, the
		/// configuration file exists, and at least one line activates it.
		/// </summary>
		public void Initialize(bool discardEvents)
		{
			bool active = false;
			
			LogSyncEvent = false;
			LocationEnabled = true;
            _EntityActionMask.Clear();

            MetaEntity auditRecord;
			if (Metadata.Entities.TryGetValue("renvaren_mobileaudit", out auditRecord) 
				&& auditRecord.IsEnabled && auditRecord.CanCreate())
			{
				using (var reader = OpenAuditingConfig())
				{
                    if (reader != null && LoadCfg(reader))
						active = true;
				}
			}

			Active = active;
			if (active)
			{
			    EventLogger.Instance.LogFeature("Auditing");
			    if (TrackGpsChanges)
			    {
                    CreateLocationService();
                    EventLogger.Instance.LogFeature("TrackGpsChanges");
                }
			}

			// When auditing continues with queued records, start the location service so
			// OnLocationUpdated can give them coordinates and save them.
			if (discardEvents || !active)
				_Queue.Clear();
			else if (_Queue.Count > 0)
				CreateLocationService();
		}

		/// <summary>
		/// Returns null when there is no customization directory or no "Auditing.csv" in it; the
		/// caller disposes the reader.
		/// </summary>
		private StreamReader OpenAuditingConfig()
		{
			var cfg = Configuration.Instance;
			if (!string.IsNullOrEmpty(cfg.CustomizationDirectory))
			{
				string name = cfg.GetCustomDataConfigPath(AditingCfgFile);
				if (cfg.FileExists(name))
					return cfg.OpenStorageReader(name);
			}

			return null;
		}

		/// <summary>
		/// Without discardRecords, queued records are written by a forced ResolveQueue before
		/// location watching stops and the service is detached and disposed.
		/// </summary>
		public void Shutdown(bool discardRecords = false)
		{
			if (discardRecords)
				_Queue.Clear();
			else
				ResolveQueue(true, null, null);
			
			WatchingLocation = false;
			Active = false;

			if (_LocationService != null)
			{
				_LocationService.LocationUpdated -= OnLocationUpdated;
				_LocationService.Dispose();
				_LocationService = null;
			}
		}

		public void DeleteQueue()
		{
			_Queue.Clear();
		}

		/// <summary>
		/// Reading stops at the end of the stream or at the first empty line. Each line is
		/// lowercased and split on ';', and lines with fewer than two fields are skipped. Lines
		/// starting with '#' set global switches; "#gps" alone does not make auditing active. Other
		/// lines name an entity and '|'-separated actions, e.g. "account;create|delete" stores
		/// Create|Delete = 5 for account. Unknown entities and action words are ignored.
		/// </summary>
		private bool LoadCfg(StreamReader reader)
		{
			bool active = false;
            _EntityActionMask.Clear();

            EditStartedMonitored = false;
			EditEndedMonitored = false;

			string config;
			while (!string.IsNullOrEmpty(config = reader.ReadLine()))
			{
                config = config.ToLowerInvariant();
                var restrict = config.Split(new char[] { ';' });
				if (restrict.Length <= 1)
					continue;

				if (config[0] == '#') // global properties
				{
					switch (restrict[0])
					{
						case "#gps":
							LocationEnabled = restrict[1] == "on";
							break;
						case "#logsync":
							LogSyncEvent = (restrict[1] == "on");
							active = true;
							break;
						case "#logappstate":
							LogApplicationState = (restrict[1] == "on");
							active = true;
							break;
						case "#trackgpschanges":
							TrackGpsChanges = restrict[1] == "on";
							active = true;
					        // Optional third and fourth fields give delay seconds and distance
					        // meters; a non-numeric value makes int.Parse throw out of Initialize.
					        if (restrict.Length > 2) TrackGpsChangesDelay = int.Parse(restrict[2]);
					        if (restrict.Length > 3) TrackGpsChangesDistance = int.Parse(restrict[3]);
							break;
					}
				}
				else
				{
					MetaEntity meta;
					if (Metadata.Entities.TryGetValue(restrict[0], out meta))
					{
						ActionMask action = ActionMask.None;

						var actions = restrict[1].Split(new char[] { '|' });
						foreach (string a in actions)
						{
							switch (a)
							{
								case "create":
									action |= ActionMask.Create;
									break;
								case "update":
									action |= ActionMask.Modify;
									break;
								case "delete":
									action |= ActionMask.Delete;
									break;
								case "startedit":
									action |= ActionMask.StartEdit;
									break;
								case "endedit":
									action |= ActionMask.EndEdit;
									break;
							}
						}

						if (action != ActionMask.None)
						{
							_EntityActionMask[meta.Name] = action;
							active = true;

							if ((action & ActionMask.StartEdit) == ActionMask.StartEdit)
								EditStartedMonitored = true;
							if ((action & ActionMask.EndEdit) == ActionMask.EndEdit)
								EditEndedMonitored = true;
						}
					}
				}
			}

			return active;
		}

		/// <summary>
		/// Creates and configures the service once, then starts watching; returns false and turns
		/// LocationEnabled off when the platform provides no location service.
		/// </summary>
		private bool CreateLocationService()
		{
			if (_LocationService == null)
			{
				_LocationService = Platform.GetService<ILocationService>();
				if (_LocationService == null)
				{
					LocationEnabled = false;
					return false;
				}

				// MaxAge reuses the ten-minute timeout.
				_LocationService.DesiredAccuracy = 3000.0; // Desired position accurancy is 3km
				_LocationService.MaxAge = (double)PositionWaitTimeout;
				_LocationService.LocationUpdated += OnLocationUpdated;
			}

			WatchingLocation = true;
			return true;
		}

		public void OnSyncEvent()
		{
			// Flushes the queue with force first, so pending records are saved or dropped before
			// the sync record is written.
			ResolveQueue(true, null, null);

			if (_Active && LogSyncEvent)
			{
				var record = DynamicEntity.CreateNew<MobileAuditEntity>();
				record.LoggedOn = DateTime.Now;
				record.LogEntityID = null;
				record.LogEntityName = "synchronization";
				record.Operation = MobileAuditEntity.EntityOperation.Synchronize;
				record.DeviceID = Configuration.Instance.Settings.DeviceIdentifier;

				if (LocationEnabled)
				{
					double lat, lon;
					if (_LocationService != null && GetLocation(out lat, out lon))
					{
						record.Latitude = lat;
						record.Longitude = lon;
					}
					else
					{
						// The record is queued and still saved below; a later fix can add
						// coordinates and save it again.
						_Queue.Add(record);
					}
				}

				try
				{
					record.Save(true);
				}
				catch (Exception)
				{
				}
			}

			// Turning Active off unhooks entity logging, so nothing more is audited until
			// Initialize runs again.
			WatchingLocation = false;
			Active = false;
		}

		public void OnApplicationStateChanged(ApplicationState state, DateTime eventTime)
		{
		    MobileAuditEntity.EntityOperation action;
			// Coordinates are passed as NaN so CreateLogRecord looks up the current position.
			if (LogApplicationState && _AppStateToOperation.TryGetValue(state, out action))
		        CreateLogRecord("applicationstate", null, action, eventTime, double.NaN, double.NaN);
		}

		/// <summary>
		/// True only when the entity has the bit set; the audit entity itself is excluded so saving
		/// audit records never logs another audit record.
		/// </summary>
		private bool IsAuditAction(string entityName, ActionMask action)
		{
            ActionMask mask;
		    return _EntityActionMask.TryGetValue(entityName, out mask)
				&& (mask & action) != 0 && entityName != "renvaren_mobileaudit";
		}

		private void LogEntityOperation(object sender, EntityModifiedEventArgs args)
		{
			string entity = args.EntityName;
			EntityOperation operation = args.Operation;

			if (IsAuditAction(entity, OpperationToActionMask[operation]))
		        CreateLogRecord(entity, args.Entity, _EntityOppMap[operation], DateTime.Now, double.NaN, double.NaN);
		}

		private void OnEditStarted(DynamicEntity entity)
		{
            string entityname = entity.EntityName;
            if (IsAuditAction(entityname, ActionMask.StartEdit))
                CreateLogRecord(entityname, entity, MobileAuditEntity.EntityOperation.StartEdit, DateTime.Now, double.NaN, double.NaN);
        }

		private void OnEditEnded(DynamicEntity entity)
		{
            string entityname = entity.EntityName;
            if (IsAuditAction(entityname, ActionMask.EndEdit))
                CreateLogRecord(entityname, entity, MobileAuditEntity.EntityOperation.EndEdit, DateTime.Now, double.NaN, double.NaN);
		}

		private void GenerateGpsRecord(double lat, double lon)
	    {
            DateTime eventTime = DateTime.Now;
	        // The first fix is always logged; later ones need both the delay passed and the
	        // distance exceeded, since && binds before ||. With 600 s and 500 m, moving 800 m
	        // after 5 minutes logs nothing, after 11 minutes it logs a record.
	        if (Double.IsNaN(_lastTrackLat) || (eventTime - _lastTrackTime).TotalSeconds >= TrackGpsChangesDelay && GeoTools.GetDistanceInMeters(lat, lon, _lastTrackLat, _lastTrackLon) > TrackGpsChangesDistance)
	        {
                _lastTrackLat = lat;
                _lastTrackLon = lon;
	            _lastTrackTime = eventTime;
                CreateLogRecord("gps_tracking", null, MobileAuditEntity.EntityOperation.GpsChanged, eventTime, lat, lon);
	        }
	    }

        /// <summary>
        /// Returns null while inactive. NaN coordinates ask for the current safe position; given
        /// coordinates are used as they are. hasLocation is set to true whenever the record must
        /// also go to the queue.
        /// </summary>
        private MobileAuditEntity CreateLogRecord(string entityName, IReference entity, MobileAuditEntity.EntityOperation operation, DateTime eventTime, double latitude, double longitude)
		{
			if (_Active)
			{
				var record = DynamicEntity.CreateNew<MobileAuditEntity>();
				record.LoggedOn = eventTime;
				record.DeviceID = Configuration.Instance.Settings.DeviceIdentifier;
				if(entity != null)
					record.LogEntityID = entity.Id.ToString();
				record.LogEntityName = entityName;
				record.Operation = operation;

			    bool hasLocation = false;
                if (LocationEnabled)
                {
                    if (Double.IsNaN(latitude) || Double.IsNaN(longitude))
                    {
                        // Without a reliable fix the record keeps empty coordinates and is queued
                        // so OnLocationUpdated or ResolveQueue can fill them.
                        if (GetSafeLocation(out latitude, out longitude))
                        {
                            record.Latitude = latitude;
                            record.Longitude = longitude;    
                        }
                        else
                        {
                            hasLocation = true;
                        }
                        
                    }
                    else
                    {
                        record.Latitude = latitude;
                        record.Longitude = longitude;    
                    }
                }

				if (Database.Instance.IsConnected)
				{
					// Save failures are swallowed so auditing never interrupts the operation being
					// logged.
					try
					{
						record.Save(true);
					}
					catch (Exception)
					{
					}
				}
				else
				{
                    hasLocation = true;
				}

				if (hasLocation)
					_Queue.Add(record);
				return record;
			}
			return null;
		}


		/// <summary>
		/// Starts watching if needed and marks activity so the idle timeout does not stop the
		/// service. Returns true only when a fix exists and the service has run at least 2000 ms,
		/// e.g. started at tick 10,000 and asked at 11,500 gives false.
		/// </summary>
		private bool GetSafeLocation(out double lat, out double lon)
		{
			if (_LocationService == null || !WatchingLocation)
				CreateLocationService();
            int now = Environment.TickCount;
		    _LastActivityTime = now;

			if (_LocationService != null && GetLocation(out lat, out lon))
			{
				long span = now - _LocationSvcStartTime;
				return span >= UnsafePositionInterval;
			}

			lat = lon = double.NaN;
			return false;
		}

		/// <summary>
		/// Rejects NaN and exactly (0, 0) as no fix. Callers check that _LocationService is not
		/// null first.
		/// </summary>
		private bool GetLocation(out double lat, out double lon)
		{
			double nlat = _LocationService.Latitude;
			double nlon = _LocationService.Longitude;
			if (!Double.IsNaN(nlat) && !Double.IsNaN(nlon) && (nlat != 0.0 || nlon != 0.0))
			{
				lat = nlat;
				lon = nlon;
				return true;
			}

			lat = lon = double.NaN;
			return false;
		}

		/// <summary>
		/// Reacts only while there is work: queued records or GPS tracking. After the unreliable
		/// window, queued records are resolved and a tracking record may be added; inside it,
		/// queued records only get missing coordinates in memory. With no work, watching stops once
		/// the last activity is more than ten minutes old, e.g. activity at tick 1,000,000 and an
		/// update at 1,700,000.
		/// </summary>
		private void OnLocationUpdated(object sender, EventArgs e)
		{
			int now = Environment.TickCount;
			_LastPositionTime = now;

			if (_Active && (_Queue.Count > 0 || TrackGpsChanges))
			{
				double lat, lon;
				if (GetLocation(out lat, out lon))
				{
					if (now - _LocationSvcStartTime > UnsafePositionInterval)
					{
						ResolveQueue(false, lat, lon);

						if (TrackGpsChanges)
							GenerateGpsRecord(lat, lon);
					}
					else	// At this point just update record location without saving to database.
					{
						foreach (var record in _Queue)
						{
							if (record.Latitude == null || record.Longitude == null)
							{
								record.Latitude = lat;
								record.Longitude = lon;
							}
						}
					}
				}

				_LastActivityTime = now;
			}
			else if (now - _LastActivityTime > PositionWaitTimeout)
			{
				WatchingLocation = false;
			}
		}

		/// <summary>
		/// force drops the queue at the end even when saving was not possible. Age is
		/// _LastPositionTime minus CreationTick: records under 5 minutes (300000 ms) always take
		/// the new position, records from 5 to 30 minutes take it only if they have none, older
		/// ones keep what they have. For example, a record created at tick 0 with no latitude gets
		/// the fix reported at tick 400,000.
		/// </summary>
		private void ResolveQueue(bool force, double? lat, double? lon)
		{
			if (_Queue.Count == 0)
				return;

			if (_Active)
			{
				if (lat == null && _LocationService != null)
				{
					double nlat, nlon;
					if (GetLocation(out nlat, out nlon))
					{
						lat = nlat;
						lon = nlon;
					}
				}

				try
				{
					// Not forced and offline: only coordinates are updated in memory, and records
					// stay queued for a later save.
					if (!force && !Database.Instance.IsConnected)
					{
						if (lat != null)
						{
							foreach (var record in _Queue)
							{
								long span = _LastPositionTime - record.CreationTick;

								if (span >= 300000 && ((record.Latitude != null && record.Longitude != null) || span >= 1800000))
									continue;

								record.Latitude = lat.Value;
								record.Longitude = lon.Value;
							}
						}
					}
					else if (AppSettings.Instance.CanUsePassword)
					{
						// All queued records are saved in one transaction; when CanUsePassword is
						// false nothing is saved and, unless forced, the queue is kept.
						using (var tran = Database.Instance.BeginTransaction())
						using (var dw = Database.Instance.OpenTableOnPrimaryKey("renvaren_mobileaudit", null))
						{
							foreach (var record in _Queue)
							{
								// A failing record is skipped so the others are still saved.
								try
								{
                                   // New or changed records need saving even when no new position
                                   // applies.
                                   bool dirty = record.IsNew || record.IsDirty;

								    if (lat != null)
								    {
								        long span = _LastPositionTime - record.CreationTick;

								        if (span < 300000
								            || (record.Latitude == null && span < 1800000))
								        {
								            record.Latitude = lat.Value;
								            record.Longitude = lon.Value;
								            dirty = true;
								        }
								    }

                                    if (dirty)
							            record.Save(dw, true);
								}
								catch (Exception)
								{
								}
							}

							tran.Commit();
						}

						// Cleared after commit, including records whose save failed.
						_Queue.Clear();
					}
				}
				catch (Exception)
				{
				}
			}

			if (force)
				_Queue.Clear();
		}
	}
}
