/*
 * Exposes a callresolution record as typed properties that read and write the DynamicEntity base
 * by attribute key. The record holds only id, name, description and created/modified fields.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using MobileCrm.Data;


namespace MobileCrm.Model
{
	public class callresolution : DynamicEntity
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public callresolution() : base("callresolution")
		{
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

		/// <summary>
		/// Unlike the nullable properties here, this read throws when the stored value is null.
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
