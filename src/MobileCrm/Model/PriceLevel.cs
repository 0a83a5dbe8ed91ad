/*
 * Typed wrapper over a DynamicEntity for the "pricelevel" entity. Each property reads or writes
 * the base indexer under its lower-case field name with a cast to the declared type.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using MobileCrm.Data;
using Renvaren.Data;


#pragma warning disable 1591

namespace MobileCrm.Model
{
	public class PriceLevel : MobileCrm.Data.DynamicEntity
	{
		[EditorBrowsable(EditorBrowsableState.Never)]
		public PriceLevel() : base("pricelevel")
		{
		}
		
		/// <summary>
		/// Nullable dates read as null when the field is unset, and the cast does not convert any
		/// time zone.
		/// </summary>
		public System.Nullable<System.DateTime> BeginDate
		{
			get{ return (System.Nullable<System.DateTime>)base["begindate"]; }
			set{ base["begindate"] = value; }
		}
		
		public System.Nullable<System.DateTime> CreatedOn
		{
			get{ return (System.Nullable<System.DateTime>)base["createdon"]; }
			set{ base["createdon"] = value; }
		}
		
		public System.Nullable<System.DateTime> EndDate
		{
			get{ return (System.Nullable<System.DateTime>)base["enddate"]; }
			set{ base["enddate"] = value; }
		}
		
		public System.Nullable<System.DateTime> ModifiedOn
		{
			get{ return (System.Nullable<System.DateTime>)base["modifiedon"]; }
			set{ base["modifiedon"] = value; }
		}
		
		/// <summary>
		/// A string cast passes null through, so an unset name reads as null.
		/// </summary>
		public string Name
		{
			get{ return (string)base["name"]; }
			set{ base["name"] = value; }
		}
		
		/// <summary>
		/// Unboxing to a non-nullable Guid throws if the field is null, so the id must be present
		/// before reading.
		/// </summary>
		public System.Guid PriceLevelId
		{
			get{ return (System.Guid)base["pricelevelid"]; }
			set{ base["pricelevelid"] = value; }
		}
		
		/// <summary>
		/// Returns the stored reference object as it is, or null when the field is unset.
		/// </summary>
		public MobileCrm.Data.IReference TransactionCurrencyId
		{
			get{ return (MobileCrm.Data.IReference)base["transactioncurrencyid"]; }
			set{ base["transactioncurrencyid"] = value; }
		}
	}
}
