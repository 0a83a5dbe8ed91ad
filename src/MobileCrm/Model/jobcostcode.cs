using MobileCrm;
using MobileCrm.Data;
using System;
using System.ComponentModel;

namespace MobileCrm.Model
{
	/// <summary>
    /// <para>Entity jobcostcode</para>
	/// </summary>
	public partial class jobcostcode: DynamicEntity
	{
		/// <summary>
		/// The base constructor fixes the entity name to jobcostcode, which
		/// GetJobCostCodeByAliasAndJobNumber fetches by.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public jobcostcode() : base("jobcostcode")
		{
		}

        /// <summary>
        /// <para>Crm Schema Name: costcodealias</para>
        /// </summary>
		public string costcodealias
		{
			// Matched exactly, together with gpjobnumber, by GetJobCostCodeByAliasAndJobNumber.
			get { return (string)base["costcodealias"]; }
			set { base["costcodealias"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: costelementid</para>
        /// </summary>
		public IReference costelementid
		{
			get { return (IReference)base["costelementid"]; }
			set { base["costelementid"] = value; }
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
        /// <para>Crm Schema Name: gpcostcodenumber1</para>
        /// </summary>
		public string gpcostcodenumber1
		{
			get { return (string)base["gpcostcodenumber1"]; }
			set { base["gpcostcodenumber1"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: gpcostcodenumber2</para>
        /// </summary>
		public string gpcostcodenumber2
		{
			get { return (string)base["gpcostcodenumber2"]; }
			set { base["gpcostcodenumber2"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: gpcostcodenumber3</para>
        /// </summary>
		public string gpcostcodenumber3
		{
			get { return (string)base["gpcostcodenumber3"]; }
			set { base["gpcostcodenumber3"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: gpcostcodenumber4</para>
        /// </summary>
		public string gpcostcodenumber4
		{
			get { return (string)base["gpcostcodenumber4"]; }
			set { base["gpcostcodenumber4"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: gpcostelement</para>
        /// </summary>
		public int? gpcostelement
		{
			// Nullable int; an unset element reads as null, not zero.
			get { return (int?)base["gpcostelement"]; }
			set { base["gpcostelement"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: gpjobnumber</para>
        /// </summary>
		public string gpjobnumber
		{
			// Second key in the alias lookup; text must match exactly.
			get { return (string)base["gpjobnumber"]; }
			set { base["gpjobnumber"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: id</para>
        /// </summary>
		public Guid id
		{
			// Non-nullable Guid unboxing throws when no id has been assigned.
			get { return (Guid)base["id"]; }
			set { base["id"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: jobid</para>
        /// </summary>
		public IReference jobid
		{
			get { return (IReference)base["jobid"]; }
			set { base["jobid"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: managerid</para>
        /// </summary>
		public string managerid
		{
			// Held as plain text, not a reference like the other id fields.
			get { return (string)base["managerid"]; }
			set { base["managerid"] = value; }
		}

        /// <summary>
        /// <para>Crm Schema Name: measurecodeid</para>
        /// </summary>
		public IReference measurecodeid
		{
			get { return (IReference)base["measurecodeid"]; }
			set { base["measurecodeid"] = value; }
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
        /// <para>Crm Schema Name: projectnumber</para>
        /// </summary>
		public string projectnumber
		{
			get { return (string)base["projectnumber"]; }
			set { base["projectnumber"] = value; }
		}
	}
}
