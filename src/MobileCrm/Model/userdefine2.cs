/*
 * Accessors for the "userdefine2" entity. Each one casts the indexer value stored under its own
 * name on get and stores the value unchanged on set.
 */
using MobileCrm.Data;
using System;
using System.ComponentModel;

namespace MobileCrm.Model
{
	public class userdefine2 : DynamicEntity
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public userdefine2()
			: base("userdefine2")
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
		/// Reading a null id throws, because the value is unboxed to a plain Guid.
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
