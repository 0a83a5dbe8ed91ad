/*
 * Wraps an appointment record kept in a DynamicEntity, where most properties read and write a
 * keyed value through the base indexer and cast it to the declared type. A few members compute
 * values instead: resolutionhistory and isinternal consult setup options and annotation notes tied
 * to the service call or to the appointment itself, and isinternal caches its answer in a field
 * after the first read. Static helpers build Fetch queries and run them through DynamicRepository
 * to find open appointments on a service call, consumed inventory, labor expenses or one
 * appointment by id. Changes to scheduledstart or scheduledend are intercepted so the end is moved
 * to stay after the start, and listeners of Duration are notified.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;

using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Model;
using MobileCrm.Util;

namespace MobileCrm.Model
{
	/// <summary>
	/// The new modifier makes this EntityName constant hide the base member of the same name, and
	/// the constructor passes the same string to the base.
	/// </summary>
	public class appointment : DynamicEntity
	{
		public new const string EntityName = "appointment";
        /// <summary>
        /// Null means not yet computed; the isinternal getter fills it on first read, and the
        /// setter overwrites it, after which setup options and notes are not consulted again for
        /// this instance.
        /// </summary>
        private bool? _isInternal;

        /// <summary>
        /// Only yields text when the appointment has a service call and the
        /// UseAppointmentResolutionNote option is false (its default); then it returns the service
        /// call's resolution note history, and in every other case an empty string.
        /// </summary>
        public string resolutionhistory
        {
            get
            {
                bool useApptResolutionNote = SetupOptionLookup.GetSetupOptionValue<bool>("UseAppointmentResolutionNote", false);
                if (servicecallid != null && !useApptResolutionNote)
                {
                    var noteResolution = annotation.GetServiceResolutionNote(servicecallid.Id);
                    if (noteResolution == null || noteResolution.notehistory == null)
                    {
                        return String.Empty;
                    }

                    // Bare carriage returns become CRLF pairs, so "a\rb" is returned as "a\r\nb".
                    return noteResolution.notehistory.Replace("\r", "\r\n");
                }

                return String.Empty;
            }
            // Assignments are discarded; the getter always rebuilds the value from the note.
            set { }
        }

        public bool isinternal
        {
            get
            {
                // Lazy load: the first read computes the flag once and stores it, so later reads
                // return the cached value even if the underlying note changes.
                if (!_isInternal.HasValue)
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
        /// Decision table for the flag: no service call gives false; otherwise
        /// UseAppointmentResolutionNote picks which note is read, the appointment's own note found
        /// by this.id or the service call's note found by its id. When the chosen note is missing,
        /// the DefaultNewNotesAsInternal option decides, false when that option is unset.
        /// </summary>
        private bool GetIsInternalValue()
        {
            if (servicecallid == null)
            {
                return false;
            }

            bool defaultNewNotesAsInternal = SetupOptionLookup.GetSetupOptionValue<bool>("DefaultNewNotesAsInternal", false);
            bool useAppointmentResolutionNote = SetupOptionLookup.GetSetupOptionValue<bool>("UseAppointmentResolutionNote", false);

            if (useAppointmentResolutionNote)
            {
                var noteResolution = annotation.GetAppointmentResolutionNote(this.id);
                if (noteResolution == null)
                {
                    return defaultNewNotesAsInternal;
                }

                return noteResolution.isinternal;
            }
            else
            {
                var noteResolution = annotation.GetServiceResolutionNote(servicecallid.Id);
                if (noteResolution == null)
                {
                    return defaultNewNotesAsInternal;
                }

                return noteResolution.isinternal;
            }
        }

		/// <summary>
		/// An appointment counts as open when its status id differs from the id of the status named
		/// COMPLETE. If no such status exists the lookup gives Guid.Empty, so the "ne" filter then
		/// matches every appointment on the service call. Only id and servicecallid are requested
		/// because just existence is tested.
		/// </summary>
		public static bool AnyOpenAppointmentsOnServiceCall(Guid servicecallid)
		{
			var fetch = new Fetch("appointment");
			fetch.Entity.AddAttribute("id", false);
			fetch.Entity.AddAttribute("servicecallid", false);

			// The COMPLETE status id is fetched by name on every call, adding one query per call.
			Guid status = appointmentstatus.GetAppointmentStatusIdByName("COMPLETE");

			fetch.Entity.Filter.Where("servicecallid", "eq", servicecallid);
			fetch.Entity.Filter.Where("appointmentstatusid", "ne", status);

			var appointments = DynamicRepository.ExecuteFetch<appointment>(fetch, false);
			return appointments.Any();
		}

		/// <summary>
		/// Same open-appointment filter as AnyOpenAppointmentsOnServiceCall, but loads all
		/// attributes and returns the matches as a list, empty when none are open.
		/// </summary>
		public static List<appointment> OpenAppointmentsOnServiceCall(Guid servicecallid)
		{
			var fetch = new Fetch("appointment");
			fetch.Entity.AddAttributes();

			Guid status = appointmentstatus.GetAppointmentStatusIdByName("COMPLETE");

			fetch.Entity.Filter.Where("servicecallid", "eq", servicecallid);
			fetch.Entity.Filter.Where("appointmentstatusid", "ne", status);

			var appointments = DynamicRepository.ExecuteFetch<appointment>(fetch, false);
			return appointments.ToList();
		}

		/// <summary>
		/// Requests only the id column, since the caller needs just a yes or no for whether any
		/// consumed inventory row references the appointment.
		/// </summary>
		public static bool HasConsumedInventory(Guid appointmentId)
		{
			Fetch fetch = new Fetch("consumedinventory");
			fetch.Entity.AddAttribute("id", false);
			fetch.Entity.Filter.Where("appointmentid", appointmentId);

			var consumedinventorys = DynamicRepository.ExecuteFetch<consumedinventory>(fetch, false);
			return consumedinventorys.Any();
		}

		/// <summary>
		/// Loads every attribute of each consumed inventory row whose appointmentid matches,
		/// returning the fetch result as given by ExecuteFetch.
		/// </summary>
		public static IEnumerable<consumedinventory> GetConsumedInventory(Guid appointmentId)
		{
			Fetch fetch = new Fetch("consumedinventory");

			fetch.Entity.AddAttributes();
			fetch.Entity.Filter.Where("appointmentid", appointmentId);

			var consumedinventorys = DynamicRepository.ExecuteFetch<consumedinventory>(fetch, false);
			return consumedinventorys;
		}

		/// <summary>
		/// Filters by appointment and by the cost type's integer value; employeeId defaults to new
		/// Guid(), that is Guid.Empty, which means no employee filter.
		/// </summary>
		public static IEnumerable<laborexpense> GetLaborExpenseByCostType(Guid appointmentId, LaborExpenseCostType costtype, Guid employeeId = new Guid())
		{
			Fetch fetch = new Fetch("laborexpense");

			fetch.Entity.AddAttributes();
			fetch.Entity.Filter.Where("appointmentid", appointmentId);
			fetch.Entity.Filter.Where("costtype", (int)costtype);

			// Example: called with only an appointment id and a cost type, employeeId is
			// Guid.Empty, this test fails, and expenses of every employee are returned; passing a
			// real employee id narrows the result to that employee.
			if (employeeId != new Guid())
			{
				fetch.Entity.Filter.Where("employeeid", employeeId);
			}
			var laborexpenses = DynamicRepository.ExecuteFetch<laborexpense>(fetch, false);
			return laborexpenses;
		}

		/// <summary>
		/// Returns the first appointment with a matching id, or null when none exists.
		/// </summary>
		public static appointment GetAppointmentData(Guid appointmentId)
		{
			Fetch fetch = new Fetch("appointment");

			fetch.Entity.AddAttributes();
			fetch.Entity.Filter.Where("id", appointmentId);

			appointment appt = DynamicRepository.ExecuteFetch<appointment>(fetch, false).FirstOrDefault();

			return appt;
		}


		/// <summary>
		/// Hidden from editor member lists; the base receives the entity name that selects which
		/// record type this instance represents.
		/// </summary>
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
		public appointment() : base("appointment")
		{
		}

		public int? actualdurationminutes
		{
			// Like every keyed property here, the getter casts the stored value, so a missing key
			// yields null for nullable types and reference types.
			get { return (System.Int32?)this["actualdurationminutes"]; }
			set { this["actualdurationminutes"] = value; }
		}

		public decimal? actualhours
		{
			get { return (System.Decimal?)this["actualhours"]; }
			set { this["actualhours"] = value; }
		}

		public MobileCrm.Data.IReference appointmentstatusid
		{
			get { return (MobileCrm.Data.IReference)this["appointmentstatusid"]; }
			set { this["appointmentstatusid"] = value; }
		}

		public DateTime? completiondate
		{
			get { return (System.DateTime?)this["completiondate"]; }
			set { this["completiondate"] = value; }
		}

		public MobileCrm.Data.IReference createdby
		{
			get { return (MobileCrm.Data.IReference)this["createdby"]; }
			set { this["createdby"] = value; }
		}

		public DateTime? createdon
		{
			get { return (System.DateTime?)this["createdon"]; }
			set { this["createdon"] = value; }
		}

		public string description
		{
			get { return (System.String)this["description"]; }
			set { this["description"] = value; }
		}

		public MobileCrm.Data.IReference employeeid
		{
			get { return (MobileCrm.Data.IReference)this["employeeid"]; }
			set { this["employeeid"] = value; }
		}

		public decimal? estimatehours
		{
			get { return (System.Decimal?)this["estimatehours"]; }
			set { this["estimatehours"] = value; }
		}

		public string gpactivityid
		{
			get { return (System.String)this["gpactivityid"]; }
			set { this["gpactivityid"] = value; }
		}

		public string gpappointmentid
		{
			get { return (System.String)this["gpappointmentid"]; }
			set { this["gpappointmentid"] = value; }
		}

		public int? gpappointmenttype
		{
			get { return (System.Int32?)this["gpappointmenttype"]; }
			set { this["gpappointmenttype"] = value; }
		}

		public string gpcostcodealias
		{
			get { return (System.String)this["gpcostcodealias"]; }
			set { this["gpcostcodealias"] = value; }
		}

		public string gpjobnumber
		{
			get { return (System.String)this["gpjobnumber"]; }
			set { this["gpjobnumber"] = value; }
		}

		public string gpservicecallid
		{
			get { return (System.String)this["gpservicecallid"]; }
			set { this["gpservicecallid"] = value; }
		}

		public string gptechnicianid
		{
			get { return (System.String)this["gptechnicianid"]; }
			set { this["gptechnicianid"] = value; }
		}

		public Guid id
		{
			// Unboxing to a non-nullable Guid throws when no id value is stored.
			get { return (System.Guid)this["id"]; }
			set { this["id"] = value; }
		}

		public MobileCrm.Data.IReference jobcostcodeid
		{
			get { return (MobileCrm.Data.IReference)this["jobcostcodeid"]; }
			set { this["jobcostcodeid"] = value; }
		}

		public MobileCrm.Data.IReference jobid
		{
			get { return (MobileCrm.Data.IReference)this["jobid"]; }
			set { this["jobid"] = value; }
		}

		public DateTime? jobsafetydate
		{
			get { return (System.DateTime?)this["jobsafetydate"]; }
			set { this["jobsafetydate"] = value; }
		}

		public double? latitude
		{
			get { return (System.Double?)this["latitude"]; }
			set { this["latitude"] = value; }
		}

		public string location
		{
			get { return (System.String)this["location"]; }
			set { this["location"] = value; }
		}

		public double? longitude
		{
			get { return (System.Double?)this["longitude"]; }
			set { this["longitude"] = value; }
		}

		public MobileCrm.Data.IReference modifiedby
		{
			get { return (MobileCrm.Data.IReference)this["modifiedby"]; }
			set { this["modifiedby"] = value; }
		}

		public DateTime? modifiedon
		{
			get { return (System.DateTime?)this["modifiedon"]; }
			set { this["modifiedon"] = value; }
		}

		public string name
		{
			get { return (System.String)this["name"]; }
			set { this["name"] = value; }
		}

		public IList<MobileCrm.Data.IReference> organizer
		{
			get { return (IList<MobileCrm.Data.IReference>)this["organizer"]; }
			set { this["organizer"] = value; }
		}

		public MobileCrm.Data.IReference ownerid
		{
			get { return (MobileCrm.Data.IReference)this["ownerid"]; }
			set { this["ownerid"] = value; }
		}

		public appointmentprioritycode? prioritycode
		{
			get {
                // The integer is stored as is and mapped to the enum on read; a missing value
                // gives a null enum rather than a default member.
                var prioritycode = (Int32?)this["prioritycode"];
                return prioritycode.HasValue ? (appointmentprioritycode)prioritycode : new Nullable<appointmentprioritycode>();
            }
			set { this["prioritycode"] = value; }
		}

		public MobileCrm.Data.IReference regardingobjectid
		{
			get { return (MobileCrm.Data.IReference)this["regardingobjectid"]; }
			set { this["regardingobjectid"] = value; }
		}

		public IList<MobileCrm.Data.IReference> requiredattendees
		{
			get { return (IList<MobileCrm.Data.IReference>)this["requiredattendees"]; }
			set { this["requiredattendees"] = value; }
		}

		public string resolutionnote
		{
			get { return (System.String)this["resolutionnote"]; }
			set { this["resolutionnote"] = value; }
		}

		public DateTime? scheduledend
		{
			get { return (System.DateTime?)this["scheduledend"]; }
			set { this["scheduledend"] = value; }
		}

		public DateTime? scheduledstart
		{
			get { return (System.DateTime?)this["scheduledstart"]; }
			set { this["scheduledstart"] = value; }
		}

		public MobileCrm.Data.IReference servicecallid
		{
			get { return (MobileCrm.Data.IReference)this["servicecallid"]; }
			set { this["servicecallid"] = value; }
		}

		public DateTime? startdate
		{
			get { return (System.DateTime?)this["startdate"]; }
			set { this["startdate"] = value; }
		}

		public appointmentStatus StatusCode
		{
			// Unboxing to Int32 throws when statuscode holds no value, because the target is not
			// nullable.
			get { return (appointmentStatus)(Int32)this["statuscode"]; }
			set { this["statuscode"] = value; }
		}

		public string subject
		{
			get { return (System.String)this["subject"]; }
			set { this["subject"] = value; }
		}

		public MobileCrm.Data.IReference technicianactivityid
		{
			get { return (MobileCrm.Data.IReference)this["technicianactivityid"]; }
			set { this["technicianactivityid"] = value; }
		}

        /// <summary>
        /// Entire appointment duration.
        /// </summary>
        public TimeSpan? Duration
        {
            // Null unless both ends are set; otherwise end minus start, for example 09:00 to 11:30
            // gives 2 hours 30 minutes.
            get
            {
                var start = this.scheduledstart;
                var end = this.scheduledend;
                if (start.HasValue && end.HasValue)
                    return end - start;
                return null;
            }
            // Keeps whichever end already exists fixed: with a start of 09:00 and a value of 2
            // hours, the end becomes 11:00; with no start but an end of 17:00, the start becomes
            // 15:00; with neither set, nothing changes.
            set
            {
                var start = this.scheduledstart;
                var end = this.scheduledend;
                if (start.HasValue)
                    this.scheduledend = start + value;
                else if (end.HasValue)
                    this.scheduledstart = end - value;
            }
        }

        /// <summary>
        /// Only the two schedule keys are handled; every other property goes straight to the base
        /// handler.
        /// </summary>
        protected override void OnDynamicPropertyChanged(string propertyName)
        {
            if (propertyName == "scheduledstart" || propertyName == "scheduledend")
            {
                // Gap used when one end must be moved: 24 hours if isalldayevent reads true,
                // otherwise 1 hour.
                int alldayDuration = this.TryGetValue<bool>("isalldayevent") ? 24 : 1;
                DateTime? start = (DateTime?)this["scheduledstart"];
                DateTime? end = (DateTime?)this["scheduledend"];
                // Example: start set to 10:00 while the end is 09:00 on a normal event moves the
                // end to 11:00, or to 10:00 the next day for an all-day event. Setting the end to
                // 08:00 while the start is 09:00 moves the start to 07:00. After either change the
                // start is before the end, so a repeated call for the other key alters nothing
                // more.
                if (propertyName == "scheduledstart")
                {
                    if (start != null && (end == null || start.Value >= end.Value))
                        this["scheduledend"] = start.Value.AddHours(alldayDuration);
                }
                else
                {
                    if (end != null && (start == null || start.Value >= end.Value))
                        this["scheduledstart"] = end.Value.AddHours(-alldayDuration);
                }
                // Duration is derived from both keys, so it must be announced whenever either
                // changes, including when neither end was moved.
                this.OnPropertyChanged("Duration");
            }
            // Runs after the adjustment so base handling sees the corrected start and end.
            base.OnDynamicPropertyChanged(propertyName);
        }

        /// <summary>
        /// Takes AppointmentStatus, a type distinct from the appointmentStatus returned by
        /// StatusCode, and passes its integer value along with the entity name to the two-argument
        /// IsEditableStatus.
        /// </summary>
        public static bool IsEditableStatus(AppointmentStatus status)
        {
            return IsEditableStatus("appointment", (int)status);
        }
    }
}
