/*
 * Typed accessors for the "techniciansite" entity. Each getter casts the indexer value stored
 * under the same name, and each setter stores the given value unchanged.
 */
using MobileCrm.Data;
using System;
using System.ComponentModel;

namespace MobileCrm.Model
{
	public class techniciansite : DynamicEntity
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public techniciansite()
			: base("techniciansite")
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

		/// <summary>
		/// Read back as IReference; any other type stored under this name makes the getter throw
		/// InvalidCastException.
		/// </summary>
		public IReference employeeid
		{
			get { return (IReference)this["employeeid"]; }
			set { this["employeeid"] = value; }
		}

		public string gpsiteid
		{
			get { return (string)this["gpsiteid"]; }
			set { this["gpsiteid"] = value; }
		}

		public string gptechnicianid
		{
			get { return (string)this["gptechnicianid"]; }
			set { this["gptechnicianid"] = value; }
		}

		/// <summary>
		/// Unboxed to a plain Guid, so a null value here throws on read.
		/// </summary>
		public Guid id
		{
			get { return (Guid)this["id"]; }
			set { this["id"] = value; }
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
	}
}
