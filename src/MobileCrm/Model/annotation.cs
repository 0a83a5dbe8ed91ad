/*
 * Models a note record as a dynamic entity whose properties read and write named values through
 * the base indexer. Static finders build a fetch on the annotation entity, add filters and return
 * the first matching note or null. The two UpdateOrDeleteResolutionNote overloads create, update
 * or delete the "Resolution" note attached to a service call, job or appointment. On new notes,
 * FillResolutionNoteValues stamps the reference and ownership fields. OnDynamicPropertyChanged
 * keeps the document flag and file metadata in line with documentbody.
 */
namespace MobileCrm.Model
{
	using System;
	using System.ComponentModel;
	using System.Linq;
	using MobileCrm.Data;
	using MobileCrm.Util;

	public class annotation : MobileCrm.Data.DynamicEntity
	{
		/// <summary>
		/// Holds the label produced by Note_Type; the getter recomputes it from gpnotetype on every
		/// read, so a value the setter stores lasts only until the next read.
		/// </summary>
		private string _notetype = "";
		/// <summary>
		/// Maps the one-letter gpnotetype code to a display label, e.g. "V" gives "Vendor"; a null
		/// code, like any unlisted one, gives "Note Type Unknown".
		/// </summary>
		public string Note_Type
		{
			get
			{
				switch (Convert.ToString(gpnotetype))
				{
					case "C": _notetype = "Change Order"; break;
					case "I": _notetype = "Job Invoice"; break;
					case "M": _notetype = "Job"; break;
					case "P": _notetype = "Forecast Revision"; break;
					case "S": _notetype = "Job Status"; break;
					case "T": _notetype = "Cost Code"; break;
					case "V": _notetype = "Vendor"; break;
					case "A": _notetype = "Resolution"; break;
					default: _notetype = "Note Type Unknown"; break;
				}
				return _notetype;
			}
			// Applies the same code-to-label mapping to the assigned value and keeps the label in
			// _notetype.
			set
			{
				switch (Convert.ToString(value))
				{
					case "C": _notetype = "Change Order"; break;
					case "I": _notetype = "Job Invoice"; break;
					case "M": _notetype = "Job"; break;
					case "P": _notetype = "Forecast Revision"; break;
					case "S": _notetype = "Job Status"; break;
					case "T": _notetype = "Cost Code"; break;
					case "V": _notetype = "Vendor"; break;
					case "A": _notetype = "Resolution"; break;
					default: _notetype = "Note Type Unknown"; break;
				}
			}
		}

		/// <summary>
		/// Returns the first note whose objectid matches the given record, or null when none
		/// matches; when a record has several notes only one of them comes back.
		/// </summary>
		public static annotation GetByObjectId(Guid id)
		{
			var fetch = new Data.FetchXml.Fetch("annotation");
			fetch.Entity.AddAttributes();
			fetch.Entity.Filter.Where("objectid", id);
			return DynamicRepository.ExecuteFetch<annotation>(fetch, true).FirstOrDefault();
		}

		/// <summary>
		/// Looks a note up by its own id and returns null when no note has that id.
		/// </summary>
		public static annotation GetById(Guid id)
		{
			var fetch = new Data.FetchXml.Fetch("annotation");
			fetch.Entity.AddAttributes();
			fetch.Entity.Filter.Where("id", id);
			return DynamicRepository.ExecuteFetch<annotation>(fetch, true).FirstOrDefault();
		}

		/// <summary>
		/// Selects the service call's resolution note by object, subject "Resolution" and note type
		/// "S", returning the first match or null.
		/// </summary>
		public static annotation GetServiceResolutionNote(Guid servicecallId)
		{
			var fetch = new Data.FetchXml.Fetch("annotation");
			fetch.Entity.AddAttributes();
			fetch.Entity.Filter.Where("objectid", servicecallId);
			fetch.Entity.Filter.Where("subject", "Resolution");
			fetch.Entity.Filter.Where("gpnotetype", "S");//S - ServiceCall, A - Appointment//
			return DynamicRepository.ExecuteFetch<annotation>(fetch, false).FirstOrDefault();
		}

		/// <summary>
		/// Same lookup as GetServiceResolutionNote but with note type "A", so a service call's and
		/// an appointment's resolution notes are told apart by type.
		/// </summary>
		public static annotation GetAppointmentResolutionNote(Guid appointmentId)
		{
			var fetch = new Data.FetchXml.Fetch("annotation");
			fetch.Entity.AddAttributes();
			fetch.Entity.Filter.Where("objectid", appointmentId);
			fetch.Entity.Filter.Where("subject", "Resolution");
			fetch.Entity.Filter.Where("gpnotetype", "A");//S - ServiceCall, A - Appointment//
			return DynamicRepository.ExecuteFetch<annotation>(fetch, false).FirstOrDefault();
		}

		/// <summary>
		/// Selects a note on the task that is not read-only, has priority 1 and is marked as a
		/// document, returning the first such note or null.
		/// </summary>
		public static annotation GetPriorityImage(Guid taskId)
		{
			var fetch = new Data.FetchXml.Fetch("annotation");
			fetch.Entity.AddAttributes();
			fetch.Entity.Filter.Where("objectid", taskId);
			fetch.Entity.Filter.Where("isreadonly", false);
			fetch.Entity.Filter.Where("priority", 1);
			fetch.Entity.Filter.Where("isdocument", 1);
			return DynamicRepository.ExecuteFetch<annotation>(fetch, false).FirstOrDefault();
		}

		/// <summary>
		/// Persists a resolution note for a service call or appointment. Without an existing note
		/// it creates one typed "A" or "S"; with one, it deletes or updates it as the branches
		/// below decide. appointment is read only when isAppointmentNote is true, but servicecall
		/// is read on creation in both cases because FillResolutionNoteValues uses it.
		/// </summary>
		public static void UpdateOrDeleteResolutionNote(annotation note, bool isAppointmentNote, string noteText, bool isInternal, servicecall servicecall, appointment appointment)
		{
			var gpnotetype = isAppointmentNote ? "A" : "S";//S - ServiceCall, A - Appointment//
			// The GP reference is the appointment's or service call's GP id, matching the note
			// type chosen on the line above.
			var gpreferenceid = isAppointmentNote ? appointment.gpappointmentid : servicecall.gpservicecallid;
			if (note == null)
			{
				//create new//
				note = annotation.CreateNew<annotation>();
				note.gpnotetype = gpnotetype;
				note.gpreferenceid = gpreferenceid;
				// Casting both branches to IReference gives the conditional one type; the link
				// points at the same record whose GP id was stored above.
				note.objectid = isAppointmentNote ? (IReference)appointment : (IReference)servicecall;
				note.isinternal = isInternal;
				note.notetext = noteText;
				note.modifieduser = AppSettings.Instance.GPTechnicianId;
				note.modifieddate = DateTime.Now;
				// Runs after the assignments above, so its values for isinternal, modifieduser and
				// modifieddate replace those just set; modifieduser becomes the current system
				// user's technician id.
				FillResolutionNoteValues(servicecall, note, isInternal);
			}
			else
			{
				// Deletion happens only when nothing would remain: stored text, stored history and
				// the new text are all empty or whitespace. E.g. stored text "", history "old
				// entry" and new text "" keeps the note.
				if (String.IsNullOrWhiteSpace(note.notetext) && (String.IsNullOrWhiteSpace(note.notehistory)) && String.IsNullOrWhiteSpace(noteText))
				{
					note.Delete();
					return;
				}
				// A blank new text never overwrites stored text; it only lets a changed internal
				// flag through in the branch below.
				if (!String.IsNullOrWhiteSpace(noteText))
				{
					//update note text changed//
					note.isinternal = isInternal;
					note.notetext = noteText;
					note.modifieduser = AppSettings.Instance.GPTechnicianId;
					note.modifieddate = DateTime.Now;
				}
				else if (note.isinternal != isInternal)
				{
					//update internal changed//
					note.isinternal = isInternal;
					note.Save();
				}
			}
			// Reached by the create path and both update paths; the delete path has already
			// returned.
			note.Save();
		}

		/// <summary>
		/// Job variant of the method above: the note type is "J", the GP reference is the job
		/// number, and FillResolutionNoteValues copies job fields. The delete and update rules
		/// match the service call variant. On creation, job is read even for appointment notes.
		/// </summary>
		public static void UpdateOrDeleteResolutionNote(annotation note, bool isAppointmentNote, string noteText, bool isInternal, job job, appointment appointment)
		{
			var gpnotetype = isAppointmentNote ? "A" : "J";//J - Job, A - Appointment//
			var gpreferenceid = isAppointmentNote ? appointment.gpappointmentid : job.gpjobnumber;
			if (note == null)
			{
				//create new//
				note = annotation.CreateNew<annotation>();
				note.gpnotetype = gpnotetype;
				note.gpreferenceid = gpreferenceid;
				note.objectid = isAppointmentNote ? (IReference)appointment : (IReference)job;
				note.isinternal = isInternal;
				note.notetext = noteText;
				note.modifieduser = AppSettings.Instance.GPTechnicianId;
				note.modifieddate = DateTime.Now;
				FillResolutionNoteValues(job, note, isInternal);
			}
			else
			{
				if (string.IsNullOrWhiteSpace(note.notetext) && (String.IsNullOrWhiteSpace(note.notehistory)) && String.IsNullOrWhiteSpace(noteText))
				{
					note.Delete();
					return;
				}
				if (!String.IsNullOrWhiteSpace(noteText))
				{
					//update note text changed//
					note.isinternal = isInternal;
					note.notetext = noteText;
					note.modifieduser = AppSettings.Instance.GPTechnicianId;
					note.modifieddate = DateTime.Now;
				}
				else if (note.isinternal != isInternal)
				{
					//update internal changed//
					note.isinternal = isInternal;
					note.Save();
				}
			}
			note.Save();
		}

		/// <summary>
		/// Stamps a new service call resolution note with customer, location and service call
		/// numbers and the subject and name "Resolution". It makes the current system user both
		/// modifier and owner, and sets file size and priority to zero.
		/// </summary>
		static void FillResolutionNoteValues(servicecall serviceCall, annotation resolutionNote, bool isInternal)
		{
			resolutionNote.gpcustomernumber = serviceCall.gpcustomernumber;
			resolutionNote.gplocationnumber = serviceCall.gplocationnumber;
			resolutionNote.gpservicecallid = serviceCall.gpservicecallid;
			// Chained assignment: subject is set first and the same value is then stored in name.
			resolutionNote.name = resolutionNote.subject = "Resolution";
			resolutionNote.isinternal = isInternal;
			resolutionNote.modifiedon = DateTime.Now;
			// The returned user is dereferenced for gptechnicianid, so a current system user must
			// exist when a note is created.
			var user = SystemUserUtil.GetCurrentSystemUser();
			resolutionNote.modifiedby = user;
			resolutionNote.modifieduser = user.gptechnicianid;
			resolutionNote.modifieddate = DateTime.Now;
			resolutionNote.ownerid = user;
			resolutionNote.filesize = 0;
			resolutionNote.priority = 0;
		}

		/// <summary>
		/// Job counterpart of the method above; it copies the job number instead of a service call
		/// id.
		/// </summary>
		static void FillResolutionNoteValues(job job, annotation resolutionNote, bool isInternal)
		{
			resolutionNote.gpcustomernumber = job.gpcustomernumber;
			resolutionNote.gplocationnumber = job.gplocationnumber;
			resolutionNote.gpjobnumber = job.gpjobnumber;
			resolutionNote.name = resolutionNote.subject = "Resolution";
			resolutionNote.isinternal = isInternal;
			resolutionNote.modifiedon = DateTime.Now;
			var user = SystemUserUtil.GetCurrentSystemUser();
			resolutionNote.modifiedby = user;
			resolutionNote.modifieduser = user.gptechnicianid;
			resolutionNote.modifieddate = DateTime.Now;
			resolutionNote.ownerid = user;
			resolutionNote.filesize = 0;
			resolutionNote.priority = 0;
		}

		/// <summary>
		/// Clearing documentbody resets file size, name, MIME type and isdocument; any non-null
		/// body, even an empty string, sets isdocument true. Change notifications raised by these
		/// assignments carry other property names, so they don't re-enter this branch.
		/// </summary>
		protected override void OnDynamicPropertyChanged(string propertyName)
		{
			if (propertyName == nameof(documentbody))
			{
				if (documentbody == null)
				{
					filesize = 0;
					filename = null;
					mimetype = null;
					isdocument = false;
				}
				else
				{
					isdocument = true;
				}
			}            
			// The base handler runs for every property, after the adjustments above.
			base.OnDynamicPropertyChanged(propertyName);
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public annotation() : base("annotation")
		{
		}

		/// <summary>
		/// Each property below reads and writes one named value through the base indexer and casts
		/// it on read; casts to non-nullable types such as Guid and bool need a stored value.
		/// </summary>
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

		public string documentbody
		{
			get { return (string)this["documentbody"]; }
			set { this["documentbody"] = value; }
		}

		public int? documenttype
		{
			get { return (int?)this["documenttype"]; }
			set { this["documenttype"] = value; }
		}

		public string filename
		{
			get { return (string)this["filename"]; }
			set { this["filename"] = value; }
		}

		public int? filesize
		{
			get { return (int?)this["filesize"]; }
			set { this["filesize"] = value; }
		}

		public string gpcostcodenumber1
		{
			get { return (string)this["gpcostcodenumber1"]; }
			set { this["gpcostcodenumber1"] = value; }
		}

		public string gpcostcodenumber2
		{
			get { return (string)this["gpcostcodenumber2"]; }
			set { this["gpcostcodenumber2"] = value; }
		}

		public string gpcostcodenumber3
		{
			get { return (string)this["gpcostcodenumber3"]; }
			set { this["gpcostcodenumber3"] = value; }
		}

		public string gpcostcodenumber4
		{
			get { return (string)this["gpcostcodenumber4"]; }
			set { this["gpcostcodenumber4"] = value; }
		}

		public string gpcustomernumber
		{
			get { return (string)this["gpcustomernumber"]; }
			set { this["gpcustomernumber"] = value; }
		}

		public string gpjobnumber
		{
			get { return (string)this["gpjobnumber"]; }
			set { this["gpjobnumber"] = value; }
		}

		public string gplocationnumber
		{
			get { return (string)this["gplocationnumber"]; }
			set { this["gplocationnumber"] = value; }
		}

		public string gpnotetype
		{
			get { return (string)this["gpnotetype"]; }
			set { this["gpnotetype"] = value; }
		}

		public string gpreferenceid
		{
			get { return (string)this["gpreferenceid"]; }
			set { this["gpreferenceid"] = value; }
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

		public string gptransactionnumber
		{
			get { return (string)this["gptransactionnumber"]; }
			set { this["gptransactionnumber"] = value; }
		}

		public Guid id
		{
			get { return (Guid)this["id"]; }
			set { this["id"] = value; }
		}

		public bool isdocument
		{
			get { return (bool)this["isdocument"]; }
			set { this["isdocument"] = value; }
		}

		public bool isinternal
		{
			get { return (bool)this["isinternal"]; }
			set { this["isinternal"] = value; }
		}

		public bool isreadonly
		{
			get { return (bool)this["isreadonly"]; }
			set { this["isreadonly"] = value; }
		}

		public string mimetype
		{
			get { return (string)this["mimetype"]; }
			set { this["mimetype"] = value; }
		}

		public IReference modifiedby
		{
			get { return (IReference)this["modifiedby"]; }
			set { this["modifiedby"] = value; }
		}

		public DateTime? modifieddate
		{
			get { return (DateTime?)this["modifieddate"]; }
			set { this["modifieddate"] = value; }
		}

		public DateTime? modifiedon
		{
			get { return (DateTime?)this["modifiedon"]; }
			set { this["modifiedon"] = value; }
		}

		public string modifieduser
		{
			get { return (string)this["modifieduser"]; }
			set { this["modifieduser"] = value; }
		}

		public string name
		{
			get { return (string)this["name"]; }
			set { this["name"] = value; }
		}

		public string notehistory
		{
			get { return (string)this["notehistory"]; }
			set { this["notehistory"] = value; }
		}

		public string notetext
		{
			get { return (string)this["notetext"]; }
			set { this["notetext"] = value; }
		}

		public IReference objectid
		{
			get { return (IReference)this["objectid"]; }
			set { this["objectid"] = value; }
		}

		public IReference ownerid
		{
			get { return (IReference)this["ownerid"]; }
			set { this["ownerid"] = value; }
		}

		public int? priority
		{
			get { return (int?)this["priority"]; }
			set { this["priority"] = value; }
		}

		public string subject
		{
			get { return (string)this["subject"]; }
			set { this["subject"] = value; }
		}
	}
}
