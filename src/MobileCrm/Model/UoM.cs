/*
 * Typed wrapper over a DynamicEntity for the "uom" entity. Each property reads or writes the base
 * indexer under its lower-case field name and casts the result to the declared type.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using MobileCrm.Data;
using Renvaren.Data;


#pragma warning disable 1591

namespace MobileCrm.Model
{
	public class UoM : MobileCrm.Data.DynamicEntity
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public UoM() : base("uom")
		{
		}
		
		/// <summary>
		/// The reference is returned as stored, or null when the field is unset.
		/// </summary>
		public MobileCrm.Data.IReference BaseUoM
		{
			get{ return (MobileCrm.Data.IReference)base["baseuom"]; }
			set{ base["baseuom"] = value; }
		}
		
		public System.Nullable<System.DateTime> CreatedOn
		{
			get{ return (System.Nullable<System.DateTime>)base["createdon"]; }
			set{ base["createdon"] = value; }
		}
		
		/// <summary>
		/// Unboxing to bool throws when the field holds null, so the field has to be present before
		/// this is read.
		/// </summary>
		public bool IsScheduleBaseUoM
		{
			get{ return (bool)base["isschedulebaseuom"]; }
			set{ base["isschedulebaseuom"] = value; }
		}
		
		public System.Nullable<System.DateTime> ModifiedOn
		{
			get{ return (System.Nullable<System.DateTime>)base["modifiedon"]; }
			set{ base["modifiedon"] = value; }
		}
		
		public string Name
		{
			get{ return (string)base["name"]; }
			set{ base["name"] = value; }
		}
		
		/// <summary>
		/// A nullable decimal cast, so an unset quantity reads as null.
		/// </summary>
		public System.Nullable<decimal> Quantity
		{
			get{ return (System.Nullable<decimal>)base["quantity"]; }
			set{ base["quantity"] = value; }
		}
		
		/// <summary>
		/// Non-nullable, so reading it throws if the field is null; set the id before reading it.
		/// </summary>
		public System.Guid UoMId
		{
			get{ return (System.Guid)base["uomid"]; }
			set{ base["uomid"] = value; }
		}
		
		public MobileCrm.Data.IReference UoMScheduleId
		{
			get{ return (MobileCrm.Data.IReference)base["uomscheduleid"]; }
			set{ base["uomscheduleid"] = value; }
		}
	}
}
