/*
 * Wraps a workcrewemployee record, which holds employeeid and workcrewid references plus string
 * gpemployeeid and gptechnicianid values, in typed properties over DynamicEntity. The
 * attribute-backed properties read and write through the base indexer. IsChecked and ErrorMessage
 * are ordinary auto-properties with their own backing fields, so setting them leaves the entity's
 * attribute values unchanged.
 */
using System;
using System.ComponentModel;
using MobileCrm.Data;

namespace MobileCrm.Model
{
	public class workcrewemployee : DynamicEntity
	{
        /// <summary>
        /// Control property, not part of entity
        /// </summary>
        public string IsChecked { get; set; }

        /// <summary>
        /// Control property, not part of entity
        /// </summary>
        public string ErrorMessage { get; set; }

		/// <summary>
		/// Gives the base the storage name "workcrewemployee" and hides the constructor from
		/// completion lists.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public workcrewemployee() : base("workcrewemployee")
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

		public IReference employeeid
		{
			get { return (IReference)base["employeeid"]; }
			set { base["employeeid"] = value; }
		}

		public string gpemployeeid
		{
			get { return (string)base["gpemployeeid"]; }
			set { base["gpemployeeid"] = value; }
		}

		public string gptechnicianid
		{
			get { return (string)base["gptechnicianid"]; }
			set { base["gptechnicianid"] = value; }
		}

		/// <summary>
		/// Reading id throws if the stored value is null, since the cast is to non-nullable Guid.
		/// The other properties return null instead.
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

		public IReference workcrewid
		{
			get { return (IReference)base["workcrewid"]; }
			set { base["workcrewid"] = value; }
		}
	}
}
