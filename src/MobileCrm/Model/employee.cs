using MobileCrm;
using MobileCrm.Data;
using System;
using System.ComponentModel;

namespace MobileCrm.Model
{
	/// <summary>
    /// <para>Entity employee</para>
	/// </summary>
	public partial class employee: DynamicEntity
	{
		/// <summary>
		/// The base constructor fixes the entity name to employee, matching the name the lookups
		/// fetch.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public employee() : base("employee")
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
        /// <para>Crm Schema Name: departmentid</para>
        /// </summary>
		public IReference departmentid
		{
			get { return (IReference)base["departmentid"]; }
			set { base["departmentid"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: employeename</para>
        /// </summary>
		public string employeename
		{
			get { return (string)base["employeename"]; }
			set { base["employeename"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: epacertification</para>
        /// </summary>
		public string epacertification
		{
			get { return (string)base["epacertification"]; }
			set { base["epacertification"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: gpemployeeid</para>
        /// </summary>
		public string gpemployeeid
		{
			// Key used by GetEmployeeByGpEmployeeId; compared as text, so formatting must match
			// exactly.
			get { return (string)base["gpemployeeid"]; }
			set { base["gpemployeeid"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: gptechnicianid</para>
        /// </summary>
		public string gptechnicianid
		{
			// Key used by GetEmployeeByGpTechnicianId, matched exactly as a string.
			get { return (string)base["gptechnicianid"]; }
			set { base["gptechnicianid"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: id</para>
        /// </summary>
		public Guid id
		{
			// Cast to a non-nullable Guid, so reading it on a record without an id throws.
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

        /// <summary>
        /// <para>Crm Schema Name: positionid</para>
        /// </summary>
		public IReference positionid
		{
			get { return (IReference)base["positionid"]; }
			set { base["positionid"] = value; }
		}
	}
}
