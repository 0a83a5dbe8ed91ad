using MobileCrm;
using MobileCrm.Data;
using System;
using System.ComponentModel;

namespace MobileCrm.Model
{
	/// <summary>
    /// <para>Entity costcode</para>
	/// </summary>
	public partial class costcode: DynamicEntity
	{
		/// <summary>
		/// Hidden from IntelliSense; the base constructor ties the instance to the costcode entity
		/// name used in fetches.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public costcode() : base("costcode")
		{
		}

        /// <summary>
        /// <para>Crm Schema Name: code</para>
        /// </summary>
		public int? code
		{
			// Nullable, so an unset code reads as null rather than zero.
			get { return (int?)base["code"]; }
			set { base["code"] = value; }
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
        /// <para>Crm Schema Name: description</para>
        /// </summary>
		public string description
		{
			get { return (string)base["description"]; }
			set { base["description"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: id</para>
        /// </summary>
		public Guid id
		{
			// Unboxed as a non-nullable Guid, so reading it before an id is set throws instead of
			// returning Guid.Empty.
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
