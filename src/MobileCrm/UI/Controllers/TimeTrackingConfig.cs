/*
 * Turns a '#'-separated check-in/check-out record into field names and status value lists for one
 * entity, checks them against that entity's metadata, and collects localized error text instead of
 * throwing. Each constructor runs Initialize once, and that is the only place the properties are
 * assigned. Initialize splits the record, fills the properties, looks up the metadata into _meta
 * and then calls Validate. IsConfiguredAndUpdateable and the capability properties built on it
 * read _meta, so they depend on that lookup. Any exception is stored in Exception and its text is
 * added to ValidationErrors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MobileCrm.Data;

namespace MobileCrm.UI.Controllers
{
	public sealed class TimeTrackingConfig
	{
		/// <summary>
		/// Each record splits into eleven fields: the entity name, a start field, a stop field and
		/// eight empty fields. Duration, location, status and all four status lists therefore stay
		/// unset, and only start and stop are checked.
		/// </summary>
		public static readonly Dictionary<string, string> FallbackConfigs = new Dictionary<string, string>
		{
			{"appointment", "appointment#actualstart#actualend########"},
			{"sf_serviceappointment", "sf_serviceappointment#actualstarttime#actualendtime########"},
			{"fs_workorderschedule", "fs_workorderschedule#startedon#endedon########"}
		};
        
		private MetaEntity _meta;
		public string EntityName { get; private set; }
		public string Latitude { get; private set; }
		public string Longitude { get; private set; }
		public string StartTime { get; private set; }
		public string StopTime { get; private set; }
        public string Duration { get; private set; }
        public string Status { get; private set; }
        public string[] CanStartTracking { get; private set; }
        public string[] CanStopTracking { get; private set; }
        public string[] StopTracking { get; private set; }
        public string[] TrackingStatus { get; private set; }
        /// <summary>
        /// ValidationErrors is assigned in Initialize's finally block, so it is set after either
        /// constructor and IsValid can read its length.
        /// </summary>
        public bool IsValid => ValidationErrors.Length == 0;
        public string ValidationErrors { get; private set; }
		public bool IsDurationConfigured
		{
			get
			{
				return !string.IsNullOrEmpty(Duration) && IsConfiguredAndUpdateable(Duration);
			}
		}

		public bool isConnectedToSalesforce => Configuration.Instance.Settings.IsConnectedToSalesforce;
		
		public bool IsLocationCaptureEnabled
		{
			get
			{
				// Location capture needs both field names present and both updateable in _meta;
				// one field on its own never enables it.
				return !string.IsNullOrEmpty(Latitude) && !string.IsNullOrEmpty(Longitude) && IsConfiguredAndUpdateable(Latitude) && IsConfiguredAndUpdateable(Longitude);
			}
		}
		public bool AreTrackingStatusesSet
		{
			get
			{
				// The check-in and check-out status lists are required here, while the can-start
				// and can-stop lists are optional.
				return !string.IsNullOrEmpty(Status) && IsTrackingStatusConfigured && IsStopTrackingConfigured;
			}
		}
		public bool IsTrackingStatusConfigured => TrackingStatus != null;
		public bool IsStopTrackingConfigured => StopTracking != null;
		public bool IsCanStartTrackingStatusSet => CanStartTracking != null;
		public bool IsCanStopTrackingStatusSet => CanStopTracking != null;

		public Exception Exception { get; set; }
        
		private string DuplicateFields
		{
			get
			{
				var fields = new List<string>(new[] { StartTime, StopTime, Duration, Latitude, Longitude, Status });
				// Groups the six names and joins the repeated ones. With the fallback records,
				// Duration, Latitude, Longitude and Status are all "", so the only repeated key is
				// "", the result is "" and no duplicate error is raised. If StartTime and Duration
				// were both "x", the result is "x" (",x" if "" also repeats).
				return string.Join(",", fields.GroupBy(x => x).Where(x => x.Count() > 1).Select(x => x.Key));
			}
		}

		/// <summary>
		/// When meta is null or unreadable, no record is parsed and ValidationErrors reports missing data.
		/// </summary>
		public TimeTrackingConfig(MetaEntity meta)
		{
			if (meta != null && meta.CanRead())
			{
				string fallBackConfig = null;
				// An entity name with no fallback entry leaves fallBackConfig null, which ends the
				// same way as an unreadable meta.
				FallbackConfigs.TryGetValue(meta.Name, out fallBackConfig);
				Initialize(fallBackConfig);
			}
			else
				Initialize(null);
		}

		public TimeTrackingConfig(string configData)
		{
			Initialize(configData);
		}

		/// <summary>
		/// Returns false for a null array, any empty name, a name _meta does not know, or a
		/// property without the Update permission. An empty array returns true.
		/// </summary>
		public bool IsConfiguredAndUpdateable(params string[] fieldNames)
		{
			if (fieldNames == null)
				return false;
			foreach (var fieldName in fieldNames)
			{
				if (string.IsNullOrEmpty(fieldName))
					return false;
				var metaProperty = _meta[fieldName];
				if (metaProperty == null || (metaProperty.Permission & PropertyPermission.Update) == 0)
					return false;
			}
			return true;
		}
		
		private static string DecodePicklistValue(string value)
		{
			// Picklist values escape '#' as %23 so they survive the outer split on '#'. The decode
			// must run after that split, never before it.
			return value?.Replace("%23", "#");
		}

		/// <summary>
		/// Keeps the text after the last '.' in each comma-separated item, for example
		/// "A.Started,B.Done" gives ["Started","Done"]. An item without a dot is kept whole.
		/// </summary>
		private List<string> GetLastPartOfLocalizationString(string selectedValues)
		{
			var selectedValueList = selectedValues.Split(',').ToList();
			var lastPartOfSelectedValues = new List<string>();

			foreach (var selectedVal in selectedValueList)
			{
				var lastPartOf = selectedVal.Split('.').Last();
				lastPartOfSelectedValues.Add(lastPartOf);
			}
			return lastPartOfSelectedValues;
		}

		private void Initialize(string configData)
		{
			var errorBuilder = new StringBuilder();
			try
			{
				if (string.IsNullOrEmpty(configData))
				{
					errorBuilder.AppendLine(Localization.Get("Alert.NoCheckInOutConfigData"));
					return;
				}

				// Field order: 0 entity, 1 start, 2 stop, 3 duration, 4 latitude, 5 longitude, 6
				// status, 7 can-start list, 8 check-in statuses, 9 can-stop list, 10 check-out
				// statuses.
				var configValues = configData.Split('#');
				// Records with fewer than eleven fields are rejected, and any fields after index
				// 10 are ignored.
				if (configValues.Length >= 11)
				{
					EntityName = configValues[0];
					StartTime = configValues[1];
					StopTime = configValues[2];
					Duration = configValues[3];
					Latitude = configValues[4];
					Longitude = configValues[5];
					Status = configValues[6];
					if (isConnectedToSalesforce)
					{
						// An empty list field leaves its array null, and the Is*Configured
						// properties read null as not set.
						if (configValues[7].Length > 0)
						{
							var rowvalues = GetLastPartOfLocalizationString(DecodePicklistValue(configValues[7]));
							CanStartTracking = rowvalues.ToArray();
						}
						if (configValues[8].Length > 0)
						{
							var rowvalues = GetLastPartOfLocalizationString(DecodePicklistValue(configValues[8]));
							TrackingStatus = rowvalues.ToArray();
						}
						if (configValues[9].Length > 0)
						{
							var rowvalues = GetLastPartOfLocalizationString(DecodePicklistValue(configValues[9]));
							CanStopTracking = rowvalues.ToArray();
						}
						if (configValues[10].Length > 0)
						{
							var rowvalues = GetLastPartOfLocalizationString(DecodePicklistValue(configValues[10]));
							StopTracking = rowvalues.ToArray();
						}
					}
					else
					{
						if (configValues[7].Length > 0) CanStartTracking = DecodePicklistValue(configValues[7]).Split(',');
						if (configValues[8].Length > 0) TrackingStatus = DecodePicklistValue(configValues[8]).Split(',');
						if (configValues[9].Length > 0) CanStopTracking = DecodePicklistValue(configValues[9]).Split(',');
						if (configValues[10].Length > 0) StopTracking = DecodePicklistValue(configValues[10]).Split(',');
					}

					// _meta has to be assigned before Validate, because every updateability check
					// reads it. If the entity is unknown, no further validation runs.
					_meta = Metadata.TryGetEntity(EntityName);
					if (_meta == null)
					{
						errorBuilder.AppendLine(EntityName + ": " + Localization.Get("Alert.EntityNotFound"));
						return;
					}

					Validate(errorBuilder);
				}
				else
					errorBuilder.AppendLine(Localization.Get("Alert.InvalidCheckInConfiguration"));
			}
			catch (Exception ex)
			{
				// On a failure, the properties parsed so far stay assigned, and the full exception
				// text is added to the errors.
				Exception = ex;
				errorBuilder.AppendLine(ex.ToString());
			}
			finally
			{
				// Runs on every path, including the early returns, so ValidationErrors always
				// reflects the builder's contents.
				ValidationErrors = errorBuilder.ToString();
			}
		}

		private void Validate(StringBuilder errorBuilder)
		{
			// The start and stop checks stop at the first failure, so only one of them is
			// reported. The checks after them keep adding errors.
			if (string.IsNullOrEmpty(StartTime))
			{
				errorBuilder.AppendLine(Localization.Get("Alert.NoCheckInTimeField"));
				return;
			}

			if (string.IsNullOrEmpty(StopTime))
			{
				errorBuilder.AppendLine(Localization.Get("Alert.NoCheckOutTimeField"));
				return;
			}
			
			if (StartTime == StopTime)
			{
				errorBuilder.AppendLine(Localization.Get("Alert.SameCheckInOutFields"));
				return;
			}

			if (!IsConfiguredAndUpdateable(StartTime))
			{
				errorBuilder.AppendLine(StartTime + "\n" + Localization.Get("Alert.FieldNotConfiguredOrUpdateable"));
				return;
			}

			if (!IsConfiguredAndUpdateable(StopTime))
			{
				errorBuilder.AppendLine(StopTime + "\n" + Localization.Get("Alert.FieldNotConfiguredOrUpdateable"));
				return;
			}

			// Duration is optional, but when it is named it must be updateable.
			if (!string.IsNullOrEmpty(Duration) && !IsConfiguredAndUpdateable(Duration))
			{
				errorBuilder.AppendLine(Duration + "\n" + Localization.Get("Alert.FieldNotConfiguredOrUpdateable"));
			}

			// Fires when exactly one of the two location fields is named.
			if ((string.IsNullOrEmpty(Latitude) && !string.IsNullOrEmpty(Longitude)) || (!string.IsNullOrEmpty(Latitude) && string.IsNullOrEmpty(Longitude)))
			{
				errorBuilder.AppendLine(Localization.Get("Alert.OnlyOneLocationField"));
			}

			if (!string.IsNullOrEmpty(Latitude) && !string.IsNullOrEmpty(Longitude))
			{
				if (!IsConfiguredAndUpdateable(Latitude))
				{
					errorBuilder.AppendLine(Latitude + "\n" + Localization.Get("Alert.FieldNotConfiguredOrUpdateable"));
				}
				if (!IsConfiguredAndUpdateable(Longitude))
				{
					errorBuilder.AppendLine(Longitude + "\n" + Localization.Get("Alert.FieldNotConfiguredOrUpdateable"));
				}
				if (Latitude.Equals(Longitude))
				{
					errorBuilder.AppendLine(Localization.Get("Alert.SameLatitudeLongitudeFields"));
				}
			}

			if (!string.IsNullOrEmpty(DuplicateFields))
			{
				errorBuilder.AppendLine(Localization.Get("Alert.DuplicateFields"));
			}

			// A named status field needs both the check-in and check-out lists. Lists given
			// without a status field produce the error for whatever is still missing.
			if (!string.IsNullOrEmpty(Status))
			{
				if (IsConfiguredAndUpdateable(Status))
				{
					if (!IsTrackingStatusConfigured)
					{
						errorBuilder.AppendLine(Localization.Get("Alert.NoCheckInStatusValues"));
					}
					if (!IsStopTrackingConfigured)
					{
						errorBuilder.AppendLine(Localization.Get("Alert.NoCheckOutStatusValues"));
					}
				}
				else
				{
					errorBuilder.AppendLine(Status + ": " + Localization.Get("Alert.FieldNotConfiguredOrUpdateable"));
				}
			}
			else if (IsTrackingStatusConfigured)
			{
				if (IsStopTrackingConfigured)
				{
					if (string.IsNullOrEmpty(Status))
					{
						errorBuilder.AppendLine(Localization.Get("Alert.NoStatusField"));
					}
				}
				else
				{
					errorBuilder.AppendLine(Localization.Get("Alert.NoCheckOutStatusValues"));
				}
			}
			else if (IsStopTrackingConfigured)
			{
				errorBuilder.AppendLine(Localization.Get("Alert.NoCheckInStatusValuesAndField"));
			}

			// The can-start and can-stop lists are compared against the status field, so either
			// one needs that field named.
			if (IsCanStartTrackingStatusSet || IsCanStopTrackingStatusSet)
			{
				if (string.IsNullOrEmpty(Status))
				{
					errorBuilder.AppendLine(Localization.Get("Alert.NoStatusField"));
				}
			}

			// Check-in and check-out values must not overlap. For example, TrackingStatus
			// ["Started"] with StopTracking ["Done","Started"] reports SameCheckInOutStatusValues.
			if (IsTrackingStatusConfigured && IsStopTrackingConfigured && StopTracking.Any(s => TrackingStatus.Contains(s)))
			{
				errorBuilder.AppendLine(Localization.Get("Alert.SameCheckInOutStatusValues"));
			}
		}
	}
}
