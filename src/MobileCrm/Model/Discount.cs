/*
 * Typed wrapper over a DynamicEntity for the "discount" entity. Each property reads or writes the
 * base indexer under its lower-case field name and casts the stored object to the declared type.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using MobileCrm.Data;
using Renvaren.Data;

#pragma warning disable 1591

namespace MobileCrm.Model
{
	public class Discount : MobileCrm.Data.DynamicEntity
	{
		/// <summary>
		/// Passes the entity name to DynamicEntity; EditorBrowsable keeps this constructor out of
		/// IntelliSense.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public Discount() : base("discount")
		{
		}
		
		/// <summary>
		/// A nullable cast returns null when the field holds no value, so an unset amount reads as
		/// null.
		/// </summary>
		public System.Nullable<decimal> Amount
		{
			get{ return (System.Nullable<decimal>)base["amount"]; }
			set{ base["amount"] = value; }
		}
		
		public System.Nullable<System.DateTime> CreatedOn
		{
			get{ return (System.Nullable<System.DateTime>)base["createdon"]; }
			set{ base["createdon"] = value; }
		}
		
		/// <summary>
		/// A non-nullable cast: reading it throws if the field holds null, so the id must be set
		/// before it is read.
		/// </summary>
		public System.Guid DiscountId
		{
			get{ return (System.Guid)base["discountid"]; }
			set{ base["discountid"] = value; }
		}
		
		public MobileCrm.Data.IReference DiscountTypeId
		{
			get{ return (MobileCrm.Data.IReference)base["discounttypeid"]; }
			set{ base["discounttypeid"] = value; }
		}
		
		public System.Nullable<decimal> HighQuantity
		{
			get{ return (System.Nullable<decimal>)base["highquantity"]; }
			set{ base["highquantity"] = value; }
		}
		
		/// <summary>
		/// Like DiscountId, the unboxing cast to bool throws when the field is null, so code
		/// reading it needs the field loaded first.
		/// </summary>
		public bool IsAmountType
		{
			get{ return (bool)base["isamounttype"]; }
			set{ base["isamounttype"] = value; }
		}
		
		public System.Nullable<decimal> LowQuantity
		{
			get{ return (System.Nullable<decimal>)base["lowquantity"]; }
			set{ base["lowquantity"] = value; }
		}
		
		public System.Nullable<System.DateTime> ModifiedOn
		{
			get{ return (System.Nullable<System.DateTime>)base["modifiedon"]; }
			set{ base["modifiedon"] = value; }
		}
		
		public System.Nullable<decimal> Percentage
		{
			get{ return (System.Nullable<decimal>)base["percentage"]; }
			set{ base["percentage"] = value; }
		}
	}
}
