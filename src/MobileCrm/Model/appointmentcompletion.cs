/*
 * Models an appointment completion record as a dynamic entity whose properties read and write
 * named values through the base indexer. Duration is derived from scheduledstart and scheduledend.
 * Whenever either one changes, OnDynamicPropertyChanged keeps end after start by setting the other
 * bound one hour away. The internal flag is loaded lazily from the resolution note that setup
 * options select, then cached in _isInternal. Static helpers fetch a service call's open
 * appointments and an appointment's consumed inventory and labor expenses.
 */
namespace MobileCrm.Model
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Linq;
	using MobileCrm.Data;
	using MobileCrm.Util;

	public class appointmentcompletion : MobileCrm.Data.DynamicEntity
	{
		/// <summary>
		/// Returns end minus start when both are set, otherwise null; e.g. 09:00 to 10:30 gives
		/// 1:30.
		/// </summary>
		public TimeSpan? Duration
		{
			get
			{
				var scheduledStart = scheduledstart;
				var scheduledEnd = scheduledend;
				if (scheduledStart != null && scheduledEnd != null)
				{
					return scheduledEnd - scheduledStart;
				}
				return null;
			}
			// Keeps start fixed and moves end when start is set; otherwise it moves start back
			// from end. With neither set the value is dropped, and a null value makes the moved
			// bound null.
			set
			{
				var scheduledStart = scheduledstart;
				var scheduledEnd = scheduledend;
				if (scheduledStart != null)
				{
					// E.g. start 09:00 and value 2:00 give end 11:00. A zero or negative value
					// leaves end not after start, which OnDynamicPropertyChanged, when raised for
					// this change, corrects by moving start.
					scheduledend = scheduledStart + value;
				}
				else if (scheduledEnd != null)
				{
					scheduledstart = scheduledEnd - value;
				}
			}
		}

		/// <summary>
		/// When start changes and end is null or not after it, end becomes start plus one hour.
		/// When end changes to a value not after start, or start is null, start becomes end minus
		/// one hour. E.g. start set to 14:00 with end 13:00 gives end 15:00; end set to 08:00 with
		/// start 09:00 gives start 07:00.
		/// </summary>
		protected override void OnDynamicPropertyChanged(string propertyName)
		{
			if (propertyName == nameof(scheduledstart)
				|| propertyName == nameof(scheduledend))
			{
				const int limit = 1;
				// Indexer reads return the values already stored, including the one whose change
				// is being handled.
				var start = (DateTime?)this["scheduledstart"];
				var end = (DateTime?)this["scheduledend"];
				if (propertyName == nameof(scheduledstart))
				{
					if (start != null && (end == null || start.Value >= end.Value))
					{
						this["scheduledend"] = start.Value.AddHours(limit);
					}
				}
				else if (end != null)
				{
					if (start == null || start.Value >= end.Value)
					{
						this["scheduledstart"] = end.Value.AddHours(-limit);
					}
				}
				// Duration is computed, so listeners are told it changed after any adjustment
				// above.
				OnPropertyChanged(nameof(Duration));
			}
			base.OnDynamicPropertyChanged(propertyName);
		}

		/// <summary>
		/// Cache for isinternal: null means not yet loaded. A value assigned through isinternal is
		/// kept here and is not written to the entity's named values.
		/// </summary>
		private bool? _isInternal = null;

		/// <summary>
		/// Returns true for any status, so every status counts as editable.
		/// </summary>
		public static bool IsEditableStatus(appointmentstatus status)
		{
			return true;
		}

		public string resolutionhistory
		{
			get
			{
				// History is shown only from the service call's resolution note; with no service
				// call, or with the UseAppointmentResolutionNote option on, the result is empty.
				var useAppointmentResolutionNote = MobileCrm.Util.SetupOptionLookup.GetSetupOptionValue("UseAppointmentResolutionNote", false);
				if (servicecallid != null && !useAppointmentResolutionNote)
				{
					var resolutionNote = annotation.GetServiceResolutionNote(servicecallid.Id);
					if (resolutionNote == null || resolutionNote.notehistory == null)
						return string.Empty;

					// Each carriage return gains a line feed, e.g. "a\rb" becomes "a\r\nb".
					return resolutionNote.notehistory.Replace("\r", "\r\n");
				}
				return string.Empty;
			}
			set
			{
				// Property used only for displaying //
			}
		}
		/// <summary>
		/// The first read loads the value through GetIsInternalValue, and later reads reuse the
		/// cached bool.
		/// </summary>
		public bool isinternal
		{
			get
			{
				if (_isInternal == null)
				{
					_isInternal = GetIsInternalValue();
				}
				return Convert.ToBoolean(_isInternal);
			}
			set
			{
				_isInternal = value;
			}
		}

		/// <summary>
		/// Without a service call the answer is false, before any option is read. Otherwise
		/// UseAppointmentResolutionNote picks either the appointment's note, looked up by this
		/// record's id, or the service call's note, and that note's flag is returned. With no note,
		/// DefaultNewNotesAsInternal decides.
		/// </summary>
		private bool GetIsInternalValue()
		{
			if (servicecallid == null)
			{
				return false;
			}

			var defaultNotesAsInternal = SetupOptionLookup.GetSetupOptionValue("DefaultNewNotesAsInternal", false);
			var useAppointmentResolutionNote = SetupOptionLookup.GetSetupOptionValue("UseAppointmentResolutionNote", false);

			if (useAppointmentResolutionNote)
			{
				var resolutionNote = annotation.GetAppointmentResolutionNote(this.id);
				if (resolutionNote != null)
				{
					return resolutionNote.isinternal;
				}
				else
				{
					return defaultNotesAsInternal;
				}
			}
			else
			{
				var resolutionNote = annotation.GetServiceResolutionNote(servicecallid.Id);
				if (resolutionNote != null)
				{
					return resolutionNote.isinternal;
				}
				else
				{
					return defaultNotesAsInternal;
				}
			}
		}

		/// <summary>
		/// True when the service call has an appointment whose status differs from the one named
		/// "COMPLETE"; only id and servicecallid are fetched because only existence matters.
		/// </summary>
		public static bool AnyOpenAppointmentsOnServiceCall(Guid servicecallid)
		{
			var fetch = new Data.FetchXml.Fetch("appointment");
			fetch.Entity.AddAttribute(nameof(appointment.id), false);
			fetch.Entity.AddAttribute(nameof(appointment.servicecallid), false);
			var statusid = appointmentstatus.GetAppointmentStatusIdByName("COMPLETE");
			fetch.Entity.Filter.Where(nameof(appointment.servicecallid), "eq", servicecallid);
			fetch.Entity.Filter.Where(nameof(appointment.appointmentstatusid), "ne", statusid);
			return DynamicRepository.ExecuteFetch<appointment>(fetch, false).Any();
		}

		/// <summary>
		/// Same filters as the check above but fetching all attributes, collected into a list that
		/// is empty when no appointment on the call is open.
		/// </summary>
		public static List<appointment> OpenAppointmentsOnServiceCall(Guid servicecallid)
		{
			var fetch = new Data.FetchXml.Fetch("appointment");
			fetch.Entity.AddAttributes();
			var statusid = appointmentstatus.GetAppointmentStatusIdByName("COMPLETE");
			fetch.Entity.Filter.Where(nameof(appointment.servicecallid), "eq", servicecallid);
			fetch.Entity.Filter.Where(nameof(appointment.appointmentstatusid), "ne", statusid);
			return DynamicRepository.ExecuteFetch<appointment>(fetch, false).ToList();
		}

		/// <summary>
		/// Existence check on the appointment's consumed inventory rows, fetching only their ids.
		/// </summary>
		public static bool HasConsumedInventory(Guid appointmentId)
		{
			var fetch = new Data.FetchXml.Fetch("consumedinventory");
			fetch.Entity.AddAttribute(nameof(consumedinventory.id), false);
			fetch.Entity.Filter.Where(nameof(consumedinventory.appointmentid), appointmentId);
			return DynamicRepository.ExecuteFetch<consumedinventory>(fetch, false).Any();
		}

		/// <summary>
		/// Returns the appointment's consumed inventory rows with all attributes.
		/// </summary>
		public static IEnumerable<consumedinventory> GetConsumedInventory(Guid appointmentId)
		{
			var fetch = new Data.FetchXml.Fetch("consumedinventory");
			fetch.Entity.AddAttributes();
			fetch.Entity.Filter.Where(nameof(consumedinventory.appointmentid), appointmentId);
			return DynamicRepository.ExecuteFetch<consumedinventory>(fetch, false);
		}

		/// <summary>
		/// The enum is compared by its integer value against the costtype attribute.
		/// </summary>
		public static IEnumerable<laborexpense> GetLaborExpenseByCostType(Guid appointmentId, LaborExpenseCostType costtype)
		{
			var fetch = new Data.FetchXml.Fetch("laborexpense");
			fetch.Entity.AddAttributes();
			fetch.Entity.Filter.Where(nameof(laborexpense.appointmentid), appointmentId);
			fetch.Entity.Filter.Where(nameof(laborexpense.costtype), (int)costtype);
			return DynamicRepository.ExecuteFetch<laborexpense>(fetch, false);
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public appointmentcompletion() : base("appointmentcompletion")
		{
		}

		public int? actualdurationminutes
		{
			get { return (int?)this["actualdurationminutes"]; }
			set { this["actualdurationminutes"] = value; }
		}

		public decimal? actualhours
		{
			get { return (decimal?)this["actualhours"]; }
			set { this["actualhours"] = value; }
		}

		public IReference appointmentstatusid
		{
			get { return (IReference)this["appointmentstatusid"]; }
			set { this["appointmentstatusid"] = value; }
		}

		public DateTime? completiondate
		{
			get { return (DateTime?)this["completiondate"]; }
			set { this["completiondate"] = value; }
		}

		public IReference createdby
		{
			get { return (IReference)this["createdby"]; }
			set { this["createdby"] = value; }
		}

		public DateTime? createdon
		{
			get { return (DateTime?)this["createdon"]; }
			set { this["createdon"] = value; }
		}

		public string description
		{
			get { return (string)this["description"]; }
			set { this["description"] = value; }
		}

		public IReference employeeid
		{
			get { return (IReference)this["employeeid"]; }
			set { this["employeeid"] = value; }
		}

		public decimal? estimatehours
		{
			get { return (decimal?)this["estimatehours"]; }
			set { this["estimatehours"] = value; }
		}

		public string gpactivityid
		{
			get { return (string)this["gpactivityid"]; }
			set { this["gpactivityid"] = value; }
		}

		public string gpappointmentid
		{
			get { return (string)this["gpappointmentid"]; }
			set { this["gpappointmentid"] = value; }
		}

		public int? gpappointmenttype
		{
			get { return (int?)this["gpappointmenttype"]; }
			set { this["gpappointmenttype"] = value; }
		}

		public string gpcostcodealias
		{
			get { return (string)this["gpcostcodealias"]; }
			set { this["gpcostcodealias"] = value; }
		}

		public string gpjobnumber
		{
			get { return (string)this["gpjobnumber"]; }
			set { this["gpjobnumber"] = value; }
		}

		public string gpservicecallid
		{
			get { return (string)this["gpservicecallid"]; }
			set { this["gpservicecallid"] = value; }
		}

		public string gptechnicianid
		{
			get { return (string)this["gptechnicianid"]; }
			set { this["gptechnicianid"] = value; }
		}

		public Guid id
		{
			get { return (Guid)this["id"]; }
			set { this["id"] = value; }
		}

		public IReference jobid
		{
			get { return (IReference)this["jobid"]; }
			set { this["jobid"] = value; }
		}

		public DateTime? jobsafetydate
		{
			get { return (DateTime?)this["jobsafetydate"]; }
			set { this["jobsafetydate"] = value; }
		}

		public double? latitude
		{
			get { return (double?)this["latitude"]; }
			set { this["latitude"] = value; }
		}

		public string location
		{
			get { return (string)this["location"]; }
			set { this["location"] = value; }
		}

		public double? longitude
		{
			get { return (double?)this["longitude"]; }
			set { this["longitude"] = value; }
		}

		public IReference modifiedby
		{
			get { return (IReference)this["modifiedby"]; }
			set { this["modifiedby"] = value; }
		}

		public DateTime? modifiedon
		{
			get { return (DateTime?)this["modifiedon"]; }
			set { this["modifiedon"] = value; }
		}

		public string name
		{
			get { return (string)this["name"]; }
			set { this["name"] = value; }
		}

		public IList<IReference> organizer
		{
			get { return (IList<IReference>)this["organizer"]; }
			set { this["organizer"] = value; }
		}

		public IReference ownerid
		{
			get { return (IReference)this["ownerid"]; }
			set { this["ownerid"] = value; }
		}

		/// <summary>
		/// A stored null stays null, and any other integer is cast to the enum, including values
		/// that match no named member; the setter stores the enum value as given.
		/// </summary>
		public appointmentcompletionprioritycode? prioritycode
		{
			get
			{
				var code = (int?)this["prioritycode"];
				if (code == null)
				{
					return null;
				}
				return (appointmentcompletionprioritycode)code.Value;
			}
			set { this["prioritycode"] = value; }
		}

		public IReference regardingobjectid
		{
			get { return (IReference)this["regardingobjectid"]; }
			set { this["regardingobjectid"] = value; }
		}

		public IList<IReference> requiredattendees
		{
			get { return (IList<IReference>)this["requiredattendees"]; }
			set { this["requiredattendees"] = value; }
		}

		public string resolutionnote
		{
			get { return (string)this["resolutionnote"]; }
			set { this["resolutionnote"] = value; }
		}

		public DateTime? scheduledend
		{
			get { return (DateTime?)this["scheduledend"]; }
			set { this["scheduledend"] = value; }
		}

		public DateTime? scheduledstart
		{
			get { return (DateTime?)this["scheduledstart"]; }
			set { this["scheduledstart"] = value; }
		}

		public IReference servicecallid
		{
			get { return (IReference)this["servicecallid"]; }
			set { this["servicecallid"] = value; }
		}

		public DateTime? startdate
		{
			get { return (DateTime?)this["startdate"]; }
			set { this["startdate"] = value; }
		}

		/// <summary>
		/// Reads unbox statuscode as an int before converting it to the enum, so a value must be
		/// stored.
		/// </summary>
		public appointmentcompletionStatus StatusCode
		{
			get { return (appointmentcompletionStatus)(int)this["statuscode"]; }
			set { this["statuscode"] = value; }
		}

		public string subject
		{
			get { return (string)this["subject"]; }
			set { this["subject"] = value; }
		}

		public IReference technicianactivityid
		{
			get { return (IReference)this["technicianactivityid"]; }
			set { this["technicianactivityid"] = value; }
		}
	}
}
