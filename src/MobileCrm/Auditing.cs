#define AUDITING

#if AUDITING

using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using MobileCrm.Data;

using Renvaren.Data;
using Renvaren.UI;

using MobileCrm.Data.Logging.Usage;
using MobileCrm.Data.Synchronization;

using MobileCrm.UI;

namespace MobileCrm
{
	public class Auditing
	{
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
			GpsChanged = 512,
		}

		private Auditing() { }

		public void Initialize(bool discardEvents)
		{
			bool success = false;
			LogSyncEvent = false;
			LocationEnabled = true;
			_EntityActionMask.Clear();

			MetaEntity meta;
			if (Metadata.Entities.TryGetValue(MobileAuditEntity.MetaName, out meta) && meta.IsEnabled && meta.CanCreate())
			{
				using (StreamReader reader = OpenConfig(AuditingCfgFile))
				{
					if (reader != null && LoadCfg(reader))
						success = true;
				}
			}

			Active = success;

			if (success)
			{
				UsageLogger.LogFeature("Auditing", null, null);

				if (TrackGpsChanges)
				{
					CreateLocationService();
					UsageLogger.LogFeature("TrackGpsChanges", null, null);
				}
			}

			if (discardEvents || !success)
			{
				_Queue.Clear();
			}
			else
			{
				if (_Queue.Count > 0) {
					CreateLocationService();
				}
			}
			FormFactory.InvokeOnUIThread(LocationTrackingAudit.Init);
		}

		readonly List<MobileAuditEntity> _Queue = new List<MobileAuditEntity>();

		double _lastTrackLat = double.NaN;
		double _lastTrackLon = double.NaN;
		DateTime _lastTrackTime = DateTime.MinValue;

		Dictionary<string, ActionMask> _EntityActionMask = new Dictionary<string, ActionMask>();
		int TrackGpsChangesDelay = 600;
		int TrackGpsChangesDistance = 500;

		static StreamReader OpenConfig(string fileName)
		{
			Configuration config = Configuration.Instance;

			if (!string.IsNullOrEmpty(config.CustomizationDirectory))
			{
				string path = config.GetCustomDataConfigPath(fileName);
				if (config.FileExists(path))
				{
					return config.OpenStorageReader(path);
				}
			}
			return null;
		}

		public void Shutdown(bool discardRecords = false)
		{
			if (discardRecords)
			{
				_Queue.Clear();
				LocationTrackingAudit.Shutdown();
			}
			else
			{
				ResolveQueue(true, null, null);
			}

			Active = false;

			if (_LocationService != null)
			{
				_LocationService.LocationUpdated -= OnLocationUpdated;
				_LocationService.Stop();
				_LocationService.Dispose();
				_LocationService = null;
			}
		}

		public void DeleteQueue()
		{
			_Queue.Clear();
		}

		bool LoadCfg(StreamReader reader)
		{
			bool success = false;
			_EntityActionMask.Clear();
			EditStartedMonitored = false;
			EditEndedMonitored = false;

			string line;
			while (!string.IsNullOrEmpty(line = reader.ReadLine()))
			{
				line = line.ToLowerInvariant();
				string[] pair = line.Split(';');
				if (pair.Length > 1)
				{
					if (line[0] == '#')
					{
						switch (pair[0])
						{
							case "#gps":
								LocationEnabled = pair[1] == "on";
								break;

							case "#logsync":
								LogSyncEvent = pair[1] == "on";
								success = true;
								break;

							case "#logappstate":
								LogApplicationState = pair[1] == "on";
								success = true;
								break;

							case "#trackgpschanges":
								TrackGpsChanges = pair[1] == "on";
								success = true;
								if (pair.Length > 2)
									TrackGpsChangesDelay = int.Parse(pair[2]);
								if (pair.Length > 3)
									TrackGpsChangesDistance = int.Parse(pair[3]);
								break;
						}
					}
					else
					{
						MetaEntity meta;
						if (Metadata.Entities.TryGetValue(pair[0], out meta))
						{
							ActionMask act = ActionMask.None;
							foreach (string action in pair[1].Split('|'))
							{
								switch (action)
								{
									case "create":
										act |= ActionMask.Create;
										break;

									case "update":
										act |= ActionMask.Modify;
										break;

									case "delete":
										act |= ActionMask.Delete;
										break;

									case "startedit":
										act |= ActionMask.StartEdit;
										break;

									case "endedit":
										act |= ActionMask.EndEdit;
										break;
								}
							}
							if ((int)act != 0)
							{
								_EntityActionMask[meta.Name] = act;
								success = true;

								if ((act & ActionMask.StartEdit) == ActionMask.StartEdit)
									EditStartedMonitored = true;
								if ((act & ActionMask.EndEdit) == ActionMask.EndEdit)
									EditEndedMonitored = true;
							}
						}
					}
				}
			}

			return success;
		}

		bool CreateLocationService()
		{
			if (_LocationService == null)
			{
				_LocationService = Platform.GetService<ILocationService>();
				if (_LocationService == null)
				{
					LocationEnabled = false;
					return false;
				}
				_LocationService.DesiredAccuracy = 3000.0;
				_LocationService.MaxAge = 600000.0;

				_LocationService.LocationUpdated += OnLocationUpdated;
			}

			if (_LocationService.IsStarted == false)
			{
				if (_LocationService.Start())
				{
					_LocationSvcStartTime = _LastActivityTime = _LastPositionTime = System.Environment.TickCount;
				}
			}

			return true;
		}

		public void OnSyncEvent(bool finished = false)
		{
			ResolveQueue(true, null, null);

			if (Active && LogSyncEvent)
			{
				MobileAuditEntity logRec = MobileAuditEntity.CreateNew();
				logRec.LoggedOn = DateTime.Now;
				logRec.LogEntityID = null;

				logRec.LogEntityName = "synchronization";
				logRec.Operation = MobileAuditEntity.EntityOperation.Synchronize;
				logRec.DeviceID = Configuration.Instance.Settings.DeviceIdentifier;

				if (LocationEnabled)
				{
					double lat, lon;
					if (_LocationService != null && GetLocation(out lat, out lon))
					{
						logRec.Latitude = lat;
						logRec.Longitude = lon;
					}
					else
					{
						_Queue.Add(logRec);
					}
				}

				try
				{
					logRec.Save(true);
				}
				catch (System.Exception) { /* let synchornization go on */ }
			}

			if (_LocationService != null)
			{
				_LocationService.Stop();
            }
			Active = false;
		}

		public static void AppendProjectInfo(System.Text.StringBuilder sb)
		{
			string customizationFolder = Configuration.Instance.CustomizationDirectory;
			if (!string.IsNullOrEmpty(customizationFolder))
			{
				string path = Path.Combine(Path.Combine(customizationFolder, "MobileCrm"), "GenDate.txt");
				ReadTextFile(sb, path, "<Project>", "</Project>");

				path = Path.Combine("WWW", "version.txt");
				ReadTextFile(sb, path, "<WWWVersion>", "</WWWVersion>");

				path = Path.Combine("WWW", "packageversion.txt");
				ReadTextFile(sb, path, "<PackageVersion>", "</PackageVersion>");
				sb.AppendLine();
			}
		}

		public static bool ReadTextFile(StringBuilder sb, string file, string header = null, string footer = null)
		{
			if (Configuration.Instance.FileExists(file))
			{
				if (header == null)
				{
					sb.AppendLine("=============================");
					sb.AppendLine("Log file: " + file);
				}
				else if (!string.IsNullOrEmpty(header))
				{
					sb.AppendLine(header);
				}

				using (StreamReader reader = Configuration.Instance.OpenStorageReader(file))
				{
					string line;
					while ((line = reader.ReadLine()) != null)
						sb.AppendLine(line);
				}

			    if (!string.IsNullOrEmpty(footer))
			    {
			        sb.AppendLine(footer);
			    }

			    return true;
			}
			return false;
		}

		public void OnSyncFinishEvent()
		{
			if (LogSyncEvent && Active)
			{
                DateTime eventTime = DateTime.Now;
				MobileAuditEntity logRec = CreateAuditEntity("synchronization_finish", null, MobileAuditEntity.EntityOperation.Synchronize, eventTime);
				if (logRec.Meta["renvaren_description"] != null)
				{
					StringBuilder sb = new System.Text.StringBuilder();
					AppendProjectInfo(sb);
					string log = sb.ToString() + SyncEngine.GetLastSyncLog(Configuration.Instance);
					if (!string.IsNullOrEmpty(log))
					{
						logRec["renvaren_description"] = log;
					}
				}
				logRec.IsOnline = true;
				DynamicRepository.SaveInstance(logRec, ex =>
				{
					if (ex != null && logRec.IsNew)
					{
						logRec.IsOnline = false;
						PrvCreateLogRecord(logRec, 0, 0);
					}
				});
			}
		}

		public void OnApplicationStateChanged(ApplicationState state, DateTime eventTime)
		{
			MobileAuditEntity.EntityOperation operation;
			if (LogApplicationState && _AppStateToOperation.TryGetValue(state, out operation))
			{
				CreateLogRecord("applicationstate", null, operation, eventTime, double.NaN, double.NaN);
			}
		}

		private bool IsAuditAction(string entityName, ActionMask action)
    {
			ActionMask supported;
			return _EntityActionMask.TryGetValue(entityName, out supported) && (supported & action) != 0 && entityName != MobileAuditEntity.MetaName;
		}

		void LogEntityOperation(object sender, EntityModifiedEventArgs args)
		{
			string entityName = args.EntityName;
			EntityOperation operation = args.Operation;

			if (IsAuditAction(entityName, OpperationToActionMask[operation]))
			{
				CreateLogRecord(entityName, args.Entity, _EntityOppMap[operation], DateTime.Now, double.NaN, double.NaN);
			}
		}

		void OnEditStarted(DynamicEntity entity)
		{
			string entityName = entity.EntityName;

			if (IsAuditAction(entityName, ActionMask.StartEdit))
			{
				CreateLogRecord(entityName, entity, MobileAuditEntity.EntityOperation.StartEdit, System.DateTime.Now, double.NaN, double.NaN);
			}
		}

		void OnEditEnded(DynamicEntity entity)
		{
			string entityName = entity.EntityName;

			if (IsAuditAction(entityName, ActionMask.EndEdit))
			{
				CreateLogRecord(entityName, entity, MobileAuditEntity.EntityOperation.EndEdit, DateTime.Now, double.NaN, double.NaN);
			}
		}

		private void GenerateGpsRecord(double lat, double lon)
		{
			DateTime now = DateTime.Now;
			if (double.IsNaN(_lastTrackLon) || 
				((now - _lastTrackTime).TotalSeconds >= TrackGpsChangesDelay &&
				System.GeoTools.GetDistanceInMeters(lat, lon, _lastTrackLat, _lastTrackLon) > TrackGpsChangesDistance))
			{
				_lastTrackLat = lat;
				_lastTrackLon = lon;
				_lastTrackTime = now;
				CreateLogRecord(MobileAuditEntity.GpsEntityName, null, MobileAuditEntity.EntityOperation.GpsChanged, now, lat, lon);
			}
		}

		MobileAuditEntity CreateAuditEntity(string entityName, IReference entity, MobileAuditEntity.EntityOperation operation, DateTime? eventTime = null)
		{
			var logRec = MobileAuditEntity.CreateNew();
			logRec.LoggedOn = eventTime ?? System.DateTime.Now;
			logRec.DeviceID = Configuration.Instance.Settings.DeviceIdentifier;
			if (entity != null)
				logRec.LogEntityID = entity.Id.ToString();

			logRec.LogEntityName = entityName;
			logRec.Operation = operation;
			return logRec;
		}

		MobileAuditEntity CreateLogRecord(string entityName, IReference entity, MobileAuditEntity.EntityOperation operation, DateTime eventTime, double latitude, double longitude)
		{
			if (Active)
			{
				var logRec = CreateAuditEntity(entityName, entity, operation, eventTime);
				PrvCreateLogRecord(logRec, latitude, longitude);
				return logRec;
			}
			return null;
		}

		void PrvCreateLogRecord(MobileAuditEntity logRec, double latitude, double longitude)
		{
			bool putToQueue = false;

			#region Coordinates
			if (LocationEnabled)
			{
				if (double.IsNaN(latitude) || double.IsNaN(longitude))
				{
					if (GetSafeLocation(out latitude, out longitude))
					{
						logRec.Latitude = latitude;
						logRec.Longitude = longitude;
					}
					else
					{
						putToQueue = true;
					}
				}
				else
				{
						logRec.Latitude = latitude;
						logRec.Longitude = longitude;
				}
			}
			#endregion

			if (Database.Instance.IsConnected)
			{
				try
				{
					logRec.Save(true);
				}
				catch (System.Exception)
				{
					/* do not distract synchronization or other activities */
				}
			}
			else
			{
				putToQueue = true;
			}

			if (putToQueue)
				_Queue.Add(logRec);
		}

		bool GetSafeLocation(out double lat, out double lon)
		{
			CreateLocationService();
            int tick = System.Environment.TickCount;
            _LastActivityTime = tick;
            if (_LocationService != null && GetLocation(out lat, out lon))
            {
                return tick - _LocationSvcStartTime >= UnsafePositionInterval;
            }
            lat = lon = double.NaN;
		    return false;
		}

		bool GetLocation(out double lat, out double lon)
		{
			double latitude = _LocationService.Latitude;
			double longitude = _LocationService.Longitude;
			if (!double.IsNaN(latitude) && !double.IsNaN(longitude))
			{
				if (latitude != 0 || longitude != 0)
				{
					lat = latitude;
					lon = longitude;
					return true;
				}
			}
			lat = lon = double.NaN;
			return false;
		}

		void OnLocationUpdated(object sender, System.EventArgs e)
		{
            int tick = System.Environment.TickCount;
            _LastPositionTime = tick;
            if (Active && (_Queue.Count > 0 || TrackGpsChanges))
			{
				double lat, lon;
                if (GetLocation(out lat, out lon))
                {
                    if (tick - _LocationSvcStartTime > UnsafePositionInterval)
                    {
                        ResolveQueue(false, lat, lon);
                        if (TrackGpsChanges)
                            GenerateGpsRecord(lat, lon);
                    }
                    else
                    { // update queue
                        foreach (MobileAuditEntity logRec in _Queue)
                        {
                            if (logRec.Latitude == null || logRec.Longitude == null)
                            {
                                logRec.Latitude = lat;
                                logRec.Longitude = lon;
                            }
                        }
                    }
                }
				_LastActivityTime = tick;
			}
			else
			{ // save energy
				if (tick - _LastActivityTime > 600000 && _LocationService != null)
				{
					_LocationService.Stop();
				}
			}
		}

		void ResolveQueue(bool force, double? lat, double? lon)
		{
			int queueCount = _Queue.Count;
			if (queueCount == 0)
				return;

            if (Active)
			{
                if (lat == null)
				{
                    double lat2, lon2;
                    if (_LocationService != null && GetLocation(out lat2, out lon2))
                    {
                        lat = lat2;
                        lon = lon2;
                    }
				}

				try
				{
					if (!force && !Database.Instance.IsConnected)
					{
						if (lat != null)
						{
							foreach (MobileAuditEntity logRec in _Queue)
							{
								long age = _LastPositionTime - logRec.CreationTick;
								if (age < 300000 ||
										((logRec.Latitude == null || logRec.Longitude == null) && age < 1800000)
									)
								{
									logRec.Latitude = lat.Value;
									logRec.Longitude = lon.Value;
								}
							}
						}
					}
					else if (Configuration.Instance.Settings.CanUsePassword)
					{
						using (ITransaction trans = Database.Instance.BeginTransaction())
						{
							using (IDataWriter writer = Database.Instance.OpenTableOnPrimaryKey(MobileAuditEntity.MetaName))
							{
								foreach (MobileAuditEntity logRec in _Queue)
								{
									try
									{
										bool save = logRec.IsNew || logRec.IsDirty;
										if (lat != null)
										{
											long age = _LastPositionTime - logRec.CreationTick;
											if ((age < 300000 ||
												(logRec.Latitude == null && age < 1800000))
												)
											{
												logRec.Latitude = lat.Value;
												logRec.Longitude = lon.Value;
												save = true;
											}
										}
										if (save)
										{
											logRec.Save(writer, true);
										}
									}
									catch (System.Exception) { /* do not distract synchronization or other activitis, try to save the whole queue */ }
								}
							}
							trans.Commit();
						}
						_Queue.Clear();
					}
				}
				catch (System.Exception) { /* do not distract synchronization or other activitis */ }
			}

			if (force) {
				_Queue.Clear();
			}
		}

		public static Auditing Instance { get; private set; }
		private const string AuditingCfgFile = "Auditing.csv";

		private Renvaren.UI.ILocationService _LocationService;
		private long _LocationSvcStartTime;
		private long _LastActivityTime;
		private long _LastPositionTime;

		private const int PositionWaitTimeout = 600000; // 10 min
		private const int UnsafePositionInterval = 2000; // 2 sec

		[System.Diagnostics.Conditional("_REPORT_AUDIT_DETAILS_")]
		static void LogDetails(string fmt, params object[] args)
		{
		}

		private bool LocationEnabled { get; set; }
		internal bool LogSyncEvent { get; set; }
		private bool LogApplicationState { get; set; }
		private bool TrackGpsChanges { get; set; }

		private bool _Active;

		public bool Active
		{
			get { return _Active; }
			private set
			{
				if (_Active != value)
				{
					_Active = value;
					if (_Active)
					{
						DynamicEntity.Modified += LogEntityOperation;
			    }
			    else
			    {
			      DynamicEntity.Modified -= LogEntityOperation;
			    }
			  }
			}
		}

		private bool _EditStartedMonitored;

		private bool EditStartedMonitored
		{
			get { return _EditStartedMonitored; }
			set
			{
				if (value != _EditStartedMonitored)
				{
					_EditStartedMonitored = value;
					if (_EditStartedMonitored)
					{
						BaseEntityForm.EditStarted += OnEditStarted;
					}
					else
					{
						BaseEntityForm.EditStarted -= OnEditStarted;

					}
				}
			}
		}

		private bool _EditEndedMonitored;

		private bool EditEndedMonitored
		{
			get { return _EditEndedMonitored; }
			set
			{
				if (value != _EditEndedMonitored)
				{
					_EditEndedMonitored = value;
					if (_EditEndedMonitored)
					{
						BaseEntityForm.EditEnded += OnEditEnded;
					}
					else
					{
						BaseEntityForm.EditEnded -= OnEditEnded;
					}
				}
			}
		}

		static readonly Dictionary<EntityOperation, MobileAuditEntity.EntityOperation> _EntityOppMap = new Dictionary<EntityOperation, MobileAuditEntity.EntityOperation>()
		{
			{ EntityOperation.Created, MobileAuditEntity.EntityOperation.Create },
			{ EntityOperation.Updated, MobileAuditEntity.EntityOperation.Update },
			{ EntityOperation.Deleted, MobileAuditEntity.EntityOperation.Delete },
			{ EntityOperation.Associated, MobileAuditEntity.EntityOperation.Update } // maybe better to distinguish
		};

		static readonly Dictionary<EntityOperation, ActionMask> OpperationToActionMask = new Dictionary<EntityOperation, ActionMask>()
		{
			{ EntityOperation.Created, ActionMask.Create },
			{ EntityOperation.Updated, ActionMask.Modify },
			{ EntityOperation.Deleted, ActionMask.Delete },
			{ EntityOperation.Associated, ActionMask.Modify } // maybe better to distinguish
		};

		static readonly Dictionary<ApplicationState, MobileAuditEntity.EntityOperation> _AppStateToOperation = new Dictionary<ApplicationState, MobileAuditEntity.EntityOperation>()
		{
			{ ApplicationState.Started, MobileAuditEntity.EntityOperation.AppStarted },
			{ ApplicationState.Stopped, MobileAuditEntity.EntityOperation.AppStopped },
			{ ApplicationState.Paused, MobileAuditEntity.EntityOperation.AppPaused },
			{ ApplicationState.Resumed, MobileAuditEntity.EntityOperation.AppResumed }
		};

    static Auditing()
    {
      Instance = new Auditing();
    }
	}

	public class MobileAuditEntity: DynamicEntity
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

		public MobileAuditEntity()
			: base(MetaName)
		{
		}

		public static MobileAuditEntity CreateNew()
		{
			var instance = DynamicEntity.CreateNew<MobileAuditEntity>();
			var settings = Configuration.Instance.Settings;
			if(settings.IsExternalMode)
			{
				var cust = settings.CustomerUserId;
				if (cust != null)
					instance.ExternalUserID = cust.Id.ToString();
			}
			return instance;
		}

		public const string MetaName = "renvaren_mobileaudit";
		public const string GpsEntityName = "gps_tracking";

		public EntityOperation Operation
		{
			get
			{
				object value;
				return TryGetValue("renvaren_operation", out value) ? (EntityOperation)(int)value : (EntityOperation)(-1);
			}
			set { TrySetValue("renvaren_operation", (int)value); }
		}

		public string LogEntityName
		{
			get
			{
				object val;
				return TryGetValue("renvaren_entityname", out val) ? val as string : null;
			}
			set { TrySetValue("renvaren_entityname", value); }
		}

		public string LogEntityID
		{
			get
			{
				object val;
				return TryGetValue("renvaren_entityid", out val) ? val as string : null;
			}
			set { TrySetValue("renvaren_entityid", value); }
		}

		public double? Latitude
		{
			get
			{
				object val;
				return TryGetValue("renvaren_latitude", out val) ? val as double? : null;
			}
			set { TrySetValue("renvaren_latitude", value); }
		}

		public double? Longitude
		{
			get
			{
				object val;
				return TryGetValue("renvaren_longitude", out val) ? val as double? : null;
			}
			set { TrySetValue("renvaren_longitude", value); }
		}

		public DateTime? LoggedOn
		{
			get
			{
				object val;
				return TryGetValue("renvaren_loggedon", out val) ? val as DateTime? : null;
			}
			set { TrySetValue("renvaren_loggedon", value); }
		}

		public string DeviceID
		{
			get
			{
				object val;
				return TryGetValue("renvaren_deviceid", out val) ? val as string : null;
			}
			set { TrySetValue("renvaren_deviceid", value); }
		}

		public string ExternalUserID
		{
			get
			{
				object val;
				return TryGetValue("renvaren_externaluserid", out val) ? val as string : null;
			}
			set { TrySetValue("renvaren_externaluserid", value); }
		}

		long _CreationTick = Environment.TickCount;
		internal long CreationTick { get { return _CreationTick; } }
	}
}
#endif
