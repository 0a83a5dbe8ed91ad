/*
 * Typed view of a "timelog" DynamicEntity. Properties map one-to-one onto indexer attributes of
 * the same name: references as IReference, times and amounts as nullable values, and id and
 * isprocessed as non-nullable values.
 */
using MobileCrm.Data;
using System;
using System.ComponentModel;

namespace MobileCrm.Model
{
	public class timelog : DynamicEntity
	{
		/// <summary>
		/// "new" hides a base member named EntityName. The constant matches the name passed to the
		/// base constructor, so callers can name the entity without an instance.
		/// </summary>
		public new const string EntityName = "timelog";
		[EditorBrowsable(EditorBrowsableState.Never)]
		public timelog()
			: base("timelog")
		{
		}

		public IReference appointmentid
		{
			get { return (IReference)this["appointmentid"]; }
			set { this["appointmentid"] = value; }
		}

		/// <summary>
		/// Read as int?; a boxed value of any other numeric type, such as a long, fails the cast
		/// instead of converting.
		/// </summary>
		public int? appointmenttype
		{
			get { return (int?)this["appointmenttype"]; }
			set { this["appointmenttype"] = value; }
		}

		public string costcodealias
		{
			get { return (string)this["costcodealias"]; }
			set { this["costcodealias"] = value; }
		}

		public IReference costcodeid
		{
			get { return (IReference)this["costcodeid"]; }
			set { this["costcodeid"] = value; }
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

		public string gpappointmentid
		{
			get { return (string)this["gpappointmentid"]; }
			set { this["gpappointmentid"] = value; }
		}

		public string gpservicecallid
		{
			get { return (string)this["gpservicecallid"]; }
			set { this["gpservicecallid"] = value; }
		}

		public DateTime? gptimein
		{
			get { return (DateTime?)this["gptimein"]; }
			set { this["gptimein"] = value; }
		}

		public DateTime? gptimeout
		{
			get { return (DateTime?)this["gptimeout"]; }
			set { this["gptimeout"] = value; }
		}

		/// <summary>
		/// A null id throws on read because of the plain Guid cast.
		/// </summary>
		public Guid id
		{
			get { return (Guid)this["id"]; }
			set { this["id"] = value; }
		}

		/// <summary>
		/// Plain bool cast, so a null stored value makes the getter throw NullReferenceException.
		/// </summary>
		public bool isprocessed
		{
			get { return (bool)this["isprocessed"]; }
			set { this["isprocessed"] = value; }
		}

		public IReference jobcostcodeid
		{
			get { return (IReference)this["jobcostcodeid"]; }
			set { this["jobcostcodeid"] = value; }
		}

		/// <summary>
		/// The decimal? cast returns null for a null attribute, while a boxed double or int fails
		/// the cast.
		/// </summary>
		public decimal? laborhours
		{
			get { return (decimal?)this["laborhours"]; }
			set { this["laborhours"] = value; }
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

		public IReference ownerid
		{
			get { return (IReference)this["ownerid"]; }
			set { this["ownerid"] = value; }
		}

		public IReference paycodeid
		{
			get { return (IReference)this["paycodeid"]; }
			set { this["paycodeid"] = value; }
		}
	}
}
