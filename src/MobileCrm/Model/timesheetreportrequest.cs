/*
 * Typed wrapper for "timesheetreportrequest". Every property is a cast read and a direct write on
 * the DynamicEntity indexer keyed by the property's name, so all attribute names match the
 * property spellings exactly.
 */
using MobileCrm.Data;
using System;
using System.ComponentModel;

namespace MobileCrm.Model
{
	public class timesheetreportrequest : DynamicEntity
	{
		/// <summary>
		/// Hidden from editor completion; this constructor binds the instance to the
		/// "timesheetreportrequest" entity name.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public timesheetreportrequest()
			: base("timesheetreportrequest")
		{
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

		public string employeelist
		{
			get { return (string)this["employeelist"]; }
			set { this["employeelist"] = value; }
		}

		public string gpappointmentid
		{
			get { return (string)this["gpappointmentid"]; }
			set { this["gpappointmentid"] = value; }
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

		public string gptechnicianid
		{
			get { return (string)this["gptechnicianid"]; }
			set { this["gptechnicianid"] = value; }
		}

		/// <summary>
		/// Plain Guid cast; reading a null id throws.
		/// </summary>
		public Guid id
		{
			get { return (Guid)this["id"]; }
			set { this["id"] = value; }
		}

		/// <summary>
		/// Non-nullable bool, so a null stored value makes the getter throw instead of reading as
		/// false.
		/// </summary>
		public bool isattachment
		{
			get { return (bool)this["isattachment"]; }
			set { this["isattachment"] = value; }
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

		public string signature
		{
			get { return (string)this["signature"]; }
			set { this["signature"] = value; }
		}

		/// <summary>
		/// Nullable, so an unset end date reads as null when the indexer holds null.
		/// </summary>
		public DateTime? transactionenddate
		{
			get { return (DateTime?)this["transactionenddate"]; }
			set { this["transactionenddate"] = value; }
		}

		public string transactiontype
		{
			get { return (string)this["transactiontype"]; }
			set { this["transactiontype"] = value; }
		}
	}
}
