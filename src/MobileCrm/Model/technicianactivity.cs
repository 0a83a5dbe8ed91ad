/*
 * Typed wrapper over a DynamicEntity named "technicianactivity". Each property reads or writes the
 * base indexer under its own name and casts the stored object to the property type.
 */
using MobileCrm.Data;
using System;
using System.ComponentModel;

namespace MobileCrm.Model
{
	public class technicianactivity : DynamicEntity
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public technicianactivity()
			: base("technicianactivity")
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
		/// This is a non-nullable Guid cast, so reading while the attribute holds null throws
		/// instead of returning an empty Guid.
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
	}
}
