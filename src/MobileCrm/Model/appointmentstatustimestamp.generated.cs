/*
 * Holds one appointmentstatustimestamp record as typed properties over the DynamicEntity base.
 * Each getter casts the object stored under its attribute key, and each setter stores the value
 * back, so all state lives in the base. A record pairs an appointmentstatus string and its
 * appointmentstatusdate with an IReference to an appointment, alongside string gpappointmentid and
 * gpservicecallid values.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using MobileCrm.Data;


namespace MobileCrm.Model
{
	public class appointmentstatustimestamp : DynamicEntity
	{
		/// <summary>
		/// Gives the base the storage name "appointmentstatustimestamp" and hides the constructor
		/// from completion lists.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public appointmentstatustimestamp() : base("appointmentstatustimestamp")
		{
		}

		public IReference appointmentid
		{
			get { return (IReference)base["appointmentid"]; }
			set { base["appointmentid"] = value; }
		}

		public string appointmentstatus
		{
			get { return (string)base["appointmentstatus"]; }
			set { base["appointmentstatus"] = value; }
		}

		public DateTime? appointmentstatusdate
		{
			get { return (DateTime?)base["appointmentstatusdate"]; }
			set { base["appointmentstatusdate"] = value; }
		}

		public IReference createdby
		{
			get { return (IReference)base["createdby"]; }
			set { base["createdby"] = value; }
		}

		public DateTime? createdon
		{
			get { return (DateTime?)base["createdon"]; }
			set { base["createdon"] = value; }
		}

		public string gpappointmentid
		{
			get { return (string)base["gpappointmentid"]; }
			set { base["gpappointmentid"] = value; }
		}

		public string gpservicecallid
		{
			get { return (string)base["gpservicecallid"]; }
			set { base["gpservicecallid"] = value; }
		}

		/// <summary>
		/// A null stored value makes this non-nullable Guid cast throw. The DateTime? and string
		/// reads return null in the same case.
		/// </summary>
		public Guid id
		{
			get { return (Guid)base["id"]; }
			set { base["id"] = value; }
		}

		public IReference modifiedby
		{
			get { return (IReference)base["modifiedby"]; }
			set { base["modifiedby"] = value; }
		}

		public DateTime? modifiedon
		{
			get { return (DateTime?)base["modifiedon"]; }
			set { base["modifiedon"] = value; }
		}

		public string name
		{
			get { return (string)base["name"]; }
			set { base["name"] = value; }
		}
	}
}
