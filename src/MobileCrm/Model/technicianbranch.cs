/*
 * Typed wrapper for the "technicianbranch" entity. Each property passes straight through to the
 * DynamicEntity indexer keyed by its own name, with no check or conversion beyond a cast on read.
 * References come back as IReference; dates and isexceptionbranch are nullable.
 */
using MobileCrm.Data;
using System;
using System.ComponentModel;

namespace MobileCrm.Model
{
	public class technicianbranch : DynamicEntity
	{
		/// <summary>
		/// Hidden from editor completion; this parameterless constructor fixes the entity name
		/// passed to the base.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public technicianbranch()
			: base("technicianbranch")
		{
		}

		public string affiliate
		{
			get { return (string)this["affiliate"]; }
			set { this["affiliate"] = value; }
		}

		public string branch
		{
			get { return (string)this["branch"]; }
			set { this["branch"] = value; }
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

		public IReference employeeid
		{
			get { return (IReference)this["employeeid"]; }
			set { this["employeeid"] = value; }
		}

		public string gptechnicianid
		{
			get { return (string)this["gptechnicianid"]; }
			set { this["gptechnicianid"] = value; }
		}

		/// <summary>
		/// Unlike isexceptionbranch, this unboxes to a plain Boolean, so a null stored value makes
		/// the getter throw, and a boxed value of another type throws InvalidCastException.
		/// </summary>
		public Boolean homebranch
		{
			get { return (Boolean)this["homebranch"]; }
			set { this["homebranch"] = value; }
		}

		/// <summary>
		/// Non-nullable cast, so reading while the id is null throws.
		/// </summary>
		public Guid id
		{
			get { return (Guid)this["id"]; }
			set { this["id"] = value; }
		}

		public bool? isexceptionbranch
		{
			get { return (bool?)this["isexceptionbranch"]; }
			set { this["isexceptionbranch"] = value; }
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

		public string region
		{
			get { return (string)this["region"]; }
			set { this["region"] = value; }
		}
	}
}
