/*
 * Typed accessors for the "workcrew" entity. Every property is a cast read and a direct write on
 * the DynamicEntity indexer under the same attribute name.
 */
using MobileCrm.Data;
using System;
using System.ComponentModel;

namespace MobileCrm.Model
{
	public class workcrew : DynamicEntity
	{
		/// <summary>
		/// Hidden from editor completion; passes "workcrew" to the base as the entity name.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public workcrew()
			: base("workcrew")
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

		public string description
		{
			get { return (string)this["description"]; }
			set { this["description"] = value; }
		}

		public string gptechnicianid
		{
			get { return (string)this["gptechnicianid"]; }
			set { this["gptechnicianid"] = value; }
		}

		/// <summary>
		/// Non-nullable Guid cast, so a null stored id throws on read.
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
