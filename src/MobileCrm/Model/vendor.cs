/*
 * Typed wrapper for the "vendor" entity. Each property reads the DynamicEntity indexer value under
 * its own name with a cast and writes it back unchanged, so type mismatches show up only when a
 * getter runs.
 */
using MobileCrm.Data;
using System;
using System.ComponentModel;

namespace MobileCrm.Model
{
	public class vendor : DynamicEntity
	{
		/// <summary>
		/// Hidden from editor completion; binds the instance to the "vendor" entity name.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public vendor()
			: base("vendor")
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

		public string description
		{
			get { return (string)this["description"]; }
			set { this["description"] = value; }
		}

		public string gpvendorid
		{
			get { return (string)this["gpvendorid"]; }
			set { this["gpvendorid"] = value; }
		}

		/// <summary>
		/// Unboxed to a plain Guid, so reading while the id is null throws.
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

		public string region
		{
			get { return (string)this["region"]; }
			set { this["region"] = value; }
		}
	}
}
