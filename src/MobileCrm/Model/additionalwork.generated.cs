/*
 * Wraps one additionalwork record in typed properties over the DynamicEntity base. Each property
 * reads and writes one attribute through the base string indexer under its own lowercase key,
 * casting the stored object on read, so all state lives in the base object and this class adds
 * none. Links to other records, such as appointmentid, employeeid and servicecallid, are held as
 * IReference values, and the amount figures are held as nullable decimals.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using MobileCrm.Data;


namespace MobileCrm.Model
{
	public class additionalwork : DynamicEntity
	{
		/// <summary>
		/// Passes the storage name "additionalwork" to the base. The attribute hides this public
		/// parameterless constructor from editor completion lists without restricting its use.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public additionalwork() : base("additionalwork")
		{
		}

		public IReference appointmentid
		{
			get { return (IReference)base["appointmentid"]; }
			set { base["appointmentid"] = value; }
		}

		public string contactname
		{
			get { return (string)base["contactname"]; }
			set { base["contactname"] = value; }
		}

		public string contactphone
		{
			get { return (string)base["contactphone"]; }
			set { base["contactphone"] = value; }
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

		public string description
		{
			get { return (string)base["description"]; }
			set { base["description"] = value; }
		}

		public IReference employeeid
		{
			get { return (IReference)base["employeeid"]; }
			set { base["employeeid"] = value; }
		}

		/// <summary>
		/// A read unboxes the stored object, so the value must have been stored as a decimal or
		/// null. A boxed int or double under this key would throw InvalidCastException. The same
		/// holds for laboramount, materialamount, otheramount and subcontractoramount.
		/// </summary>
		public decimal? equipmentamount
		{
			get { return (decimal?)base["equipmentamount"]; }
			set { base["equipmentamount"] = value; }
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

		public DateTime? gptransactiondate
		{
			get { return (DateTime?)base["gptransactiondate"]; }
			set { base["gptransactiondate"] = value; }
		}

		/// <summary>
		/// This cast targets the non-nullable Guid, so it throws if the stored value is null,
		/// unlike the nullable and reference-typed reads.
		/// </summary>
		public Guid id
		{
			get { return (Guid)base["id"]; }
			set { base["id"] = value; }
		}

		public decimal? laboramount
		{
			get { return (decimal?)base["laboramount"]; }
			set { base["laboramount"] = value; }
		}

		public decimal? materialamount
		{
			get { return (decimal?)base["materialamount"]; }
			set { base["materialamount"] = value; }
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

		public decimal? otheramount
		{
			get { return (decimal?)base["otheramount"]; }
			set { base["otheramount"] = value; }
		}

		public IReference servicecallid
		{
			get { return (IReference)base["servicecallid"]; }
			set { base["servicecallid"] = value; }
		}

		public decimal? subcontractoramount
		{
			get { return (decimal?)base["subcontractoramount"]; }
			set { base["subcontractoramount"] = value; }
		}
	}
}
