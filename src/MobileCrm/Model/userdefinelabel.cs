/*
 * Typed wrapper for the "userdefinelabel" entity. Besides the common audit fields and name, it
 * exposes gprowid and eleven string attributes, userdefine21 through userdefine31. Each property
 * passes through the DynamicEntity indexer under its own name.
 */
using MobileCrm.Data;
using System;
using System.ComponentModel;

namespace MobileCrm.Model
{
	public class userdefinelabel : DynamicEntity
	{
		/// <summary>
		/// Hidden from editor completion; passes "userdefinelabel" as the entity name to the base.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public userdefinelabel()
			: base("userdefinelabel")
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
		/// Read as int?; a null value reads as null, while a boxed long or other numeric type fails
		/// the cast.
		/// </summary>
		public int? gprowid
		{
			get { return (int?)this["gprowid"]; }
			set { this["gprowid"] = value; }
		}

		/// <summary>
		/// Plain Guid cast, so a null id throws on read.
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

		/// <summary>
		/// This and the following ten properties, through userdefine31, share identical string
		/// pass-through accessors; none of them is checked or trimmed.
		/// </summary>
		public string userdefine21
		{
			get { return (string)this["userdefine21"]; }
			set { this["userdefine21"] = value; }
		}

		public string userdefine22
		{
			get { return (string)this["userdefine22"]; }
			set { this["userdefine22"] = value; }
		}

		public string userdefine23
		{
			get { return (string)this["userdefine23"]; }
			set { this["userdefine23"] = value; }
		}

		public string userdefine24
		{
			get { return (string)this["userdefine24"]; }
			set { this["userdefine24"] = value; }
		}

		public string userdefine25
		{
			get { return (string)this["userdefine25"]; }
			set { this["userdefine25"] = value; }
		}

		public string userdefine26
		{
			get { return (string)this["userdefine26"]; }
			set { this["userdefine26"] = value; }
		}

		public string userdefine27
		{
			get { return (string)this["userdefine27"]; }
			set { this["userdefine27"] = value; }
		}

		public string userdefine28
		{
			get { return (string)this["userdefine28"]; }
			set { this["userdefine28"] = value; }
		}

		public string userdefine29
		{
			get { return (string)this["userdefine29"]; }
			set { this["userdefine29"] = value; }
		}

		public string userdefine30
		{
			get { return (string)this["userdefine30"]; }
			set { this["userdefine30"] = value; }
		}

		public string userdefine31
		{
			get { return (string)this["userdefine31"]; }
			set { this["userdefine31"] = value; }
		}
	}
}
