using MobileCrm;
using MobileCrm.Data;
using System;
using System.ComponentModel;

namespace MobileCrm.Model
{
	/// <summary>
    /// <para>Entity customer</para>
	/// </summary>
	public partial class customer: DynamicEntity
	{
		/// <summary>
		/// The base constructor binds this type to the customer entity name that
		/// GetAllCustomersLocations and other fetches rely on.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public customer() : base("customer")
		{
		}

        /// <summary>
        /// <para>Crm Schema Name: createdby</para>
        /// </summary>
		public IReference createdby
		{
			get { return (IReference)base["createdby"]; }
			set { base["createdby"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: createdon</para>
        /// </summary>
		public DateTime? createdon
		{
			get { return (DateTime?)base["createdon"]; }
			set { base["createdon"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: customername</para>
        /// </summary>
		public string customername
		{
			get { return (string)base["customername"]; }
			set { base["customername"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: disablefieldinvoicing</para>
        /// </summary>
		public bool disablefieldinvoicing
		{
			// Non-nullable cast: an unset value throws on read rather than yielding false.
			get { return (bool)base["disablefieldinvoicing"]; }
			set { base["disablefieldinvoicing"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: gpcustomernumber</para>
        /// </summary>
		public string gpcustomernumber
		{
			// Same gpcustomernumber text that EquipmentExist filters equipment by.
			get { return (string)base["gpcustomernumber"]; }
			set { base["gpcustomernumber"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: id</para>
        /// </summary>
		public Guid id
		{
			// Non-nullable Guid unboxing throws when the record has no id yet.
			get { return (Guid)base["id"]; }
			set { base["id"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: modifiedby</para>
        /// </summary>
		public IReference modifiedby
		{
			get { return (IReference)base["modifiedby"]; }
			set { base["modifiedby"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: modifiedon</para>
        /// </summary>
		public DateTime? modifiedon
		{
			get { return (DateTime?)base["modifiedon"]; }
			set { base["modifiedon"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: name</para>
        /// </summary>
		public string name
		{
			get { return (string)base["name"]; }
			set { base["name"] = value; }
		}
	}
}
