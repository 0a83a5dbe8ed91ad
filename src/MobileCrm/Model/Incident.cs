/*
 * Wraps a dynamic record of entity type "incident" in typed properties backed by lowercase keys on
 * the inherited indexer, and adds a static check of whether a status value permits editing.
 */
namespace MobileCrm.Model
{
	public class Incident : MobileCrm.Data.DynamicEntity
	{
		/// <summary>
		/// Converts the enum to its integer value and defers to the inherited overload keyed by
		/// entity name, so the decision comes from that shared check for "incident".
		/// </summary>
		public static bool IsEditableStatus(MobileCrm.Model.IncidentStatus status)
		{
			return IsEditableStatus("incident", (int)status);
		}

		/// <summary>
		/// Hidden from editor completion; the base receives "incident" as the entity name.
		/// </summary>
		[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
		public Incident()
			: base("incident")
		{
		}

		public MobileCrm.Model.IncidentCaseType CaseTypeCode
		{
			get { return (MobileCrm.Model.IncidentCaseType)this["casetypecode"]; }
			set { this["casetypecode"] = value; }
		}

		public System.DateTime? CreatedOn
		{
			get { return (System.DateTime?)this["createdon"]; }
			set { this["createdon"] = value; }
		}

		public MobileCrm.Data.IReference CustomerId
		{
			get { return (MobileCrm.Data.IReference)this["customerid"]; }
			set { this["customerid"] = value; }
		}

		public MobileCrm.Model.IncidentCustomerSatisfaction CustomerSatisfactionCode
		{
			get { return (MobileCrm.Model.IncidentCustomerSatisfaction)this["customersatisfactioncode"]; }
			set { this["customersatisfactioncode"] = value; }
		}

		public System.Guid IncidentId
		{
			// Unboxes to a non-nullable Guid, so the value under "incidentid" must be a boxed Guid
			// when read.
			get { return (System.Guid)this["incidentid"]; }
			set { this["incidentid"] = value; }
		}

		public System.DateTime? ModifiedOn
		{
			get { return (System.DateTime?)this["modifiedon"]; }
			set { this["modifiedon"] = value; }
		}

		public MobileCrm.Data.IReference OwnerId
		{
			get { return (MobileCrm.Data.IReference)this["ownerid"]; }
			set { this["ownerid"] = value; }
		}

		public MobileCrm.Model.IncidentPriority PriorityCode
		{
			get { return (MobileCrm.Model.IncidentPriority)this["prioritycode"]; }
			set { this["prioritycode"] = value; }
		}

		public MobileCrm.Model.IncidentStatus StatusCode
		{
			// The value read here is the kind IsEditableStatus accepts, so callers can test the
			// current record with IsEditableStatus(StatusCode).
			get { return (MobileCrm.Model.IncidentStatus)this["statuscode"]; }
			set { this["statuscode"] = value; }
		}

		public MobileCrm.Data.IReference SubjectId
		{
			get { return (MobileCrm.Data.IReference)this["subjectid"]; }
			set { this["subjectid"] = value; }
		}

		public int? TimeZoneRuleVersionNumber
		{
			get { return (int?)this["timezoneruleversionnumber"]; }
			set { this["timezoneruleversionnumber"] = value; }
		}

		public string Title
		{
			get { return (string)this["title"]; }
			set { this["title"] = value; }
		}
	}
}
