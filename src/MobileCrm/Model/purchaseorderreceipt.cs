using System;
using System.ComponentModel;
using Renvaren.Data;
using MobileCrm.Data;

namespace MobileCrm.Model
{
	/// <summary>
	/// Represents entity <see cref="purchaseorderreceipt"/>.
	/// </summary>
	public class purchaseorderreceipt : DynamicEntity
	{
		/// <summary>
		/// Default constructor
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Advanced)]
		public purchaseorderreceipt() : base("purchaseorderreceipt") {}
			
		
		/// <summary>
		/// Unique identifier for Place Appointment associated with Purchase Order Receipt.
		/// </summary>
		public IReference appointmentid
		{
			// The getter casts the stored value directly, so the field must hold an IReference or
			// null; any other type throws InvalidCastException.
			get { return (IReference)this["appointmentid"];}
			set { this["appointmentid"] = value;}
		}
		
		/// <summary>
		/// Shows who created the record.
		/// </summary>
		public IReference createdby
		{
			get { return (IReference)this["createdby"];}
			set { this["createdby"] = value;}
		}
		
		/// <summary>
		/// Shows the date and time when the record was created. The date and time are displayed in the time zone selected in Microsoft Dynamics 365 options.
		/// </summary>
		public System.DateTime? createdon
		{
			// Reads back null when the field is empty, because the cast is to a nullable DateTime.
			get { return (System.DateTime?)this["createdon"];}
			set { this["createdon"] = value;}
		}
		
		/// <summary>
		/// Sum of the line items after adjustments of freight total.
		/// </summary>
		public decimal? freightamount
		{
			// Nullable, so an unset amount reads as null rather than zero; callers summing amounts
			// must handle null.
			get { return (decimal?)this["freightamount"];}
			set { this["freightamount"] = value;}
		}
		
		/// <summary>
		/// Job Number from Great Plains.
		/// </summary>
		public string gpjobnumber
		{
			get { return (string)this["gpjobnumber"];}
			set { this["gpjobnumber"] = value;}
		}
		
		/// <summary>
		/// Product Indicator from Great Plains.
		/// </summary>
		public int? gpproductindicator
		{
			// The stored value must be a boxed int or null; a boxed long or short fails the cast
			// even if it fits.
			get { return (int?)this["gpproductindicator"];}
			set { this["gpproductindicator"] = value;}
		}
		
		/// <summary>
		/// Purchase Order Number from Great Plains.
		/// </summary>
		public string gppurchaseordernumber
		{
			get { return (string)this["gppurchaseordernumber"];}
			set { this["gppurchaseordernumber"] = value;}
		}
		
		/// <summary>
		/// Unique identifier for entity instances
		/// </summary>
		public Guid id
		{
			// Casting to a non-nullable Guid throws when the field holds null, so read this only
			// after the id has been set.
			get { return (Guid)this["id"];}
			set { this["id"] = value;}
		}
		
		/// <summary>
		/// Information about whether processing of the entity is complete.
		/// </summary>
		public bool isprocessed
		{
			// Non-nullable bool: a null or missing field makes the unboxing cast throw
			// NullReferenceException.
			get { return (bool)this["isprocessed"];}
			set { this["isprocessed"] = value;}
		}
		
		/// <summary>
		/// Monetary value for miscellaneous fees.
		/// </summary>
		public decimal? miscellaneousamount
		{
			// Same nullable decimal rule as freightamount; a boxed double stored here fails the
			// cast.
			get { return (decimal?)this["miscellaneousamount"];}
			set { this["miscellaneousamount"] = value;}
		}
		
		/// <summary>
		/// Shows who last updated the record.
		/// </summary>
		public IReference modifiedby
		{
			get { return (IReference)this["modifiedby"];}
			set { this["modifiedby"] = value;}
		}
		
		/// <summary>
		/// Shows the date and time when the record was modified. The date and time are displayed in the time zone selected in Microsoft Dynamics 365 options.
		/// </summary>
		public System.DateTime? modifiedon
		{
			get { return (System.DateTime?)this["modifiedon"];}
			// Setting null clears the field; the getter then returns null.
			set { this["modifiedon"] = value;}
		}
		
		/// <summary>
		/// Name.
		/// </summary>
		public string name
		{
			get { return (string)this["name"];}
			set { this["name"] = value;}
		}
		
		/// <summary>
		/// Status of the purchase.
		/// </summary>
		public int? purchaseorderstatus
		{
			get { return (int?)this["purchaseorderstatus"];}
			// Holds the raw option value as an int; no range is checked here.
			set { this["purchaseorderstatus"] = value;}
		}
		
		/// <summary>
		/// Type of transaction.
		/// </summary>
		public int? purchaseordertype
		{
			get { return (int?)this["purchaseordertype"];}
			set { this["purchaseordertype"] = value;}
		}
		
		/// <summary>
		/// Date of the transaction.
		/// </summary>
		public System.DateTime? transactiondate
		{
			get { return (System.DateTime?)this["transactiondate"];}
			// Stored and returned as given; no time zone conversion happens in this accessor.
			set { this["transactiondate"] = value;}
		}
		
		/// <summary>
		/// Invoice Number (PO) from the Distributor.
		/// </summary>
		public string vendordocumentnumber
		{
			get { return (string)this["vendordocumentnumber"];}
			set { this["vendordocumentnumber"] = value;}
		}
		
		/// <summary>
		/// Choose the distributor associated with the purchase.
		/// </summary>
		public IReference vendorid
		{
			get { return (IReference)this["vendorid"];}
			// Assigning null clears the vendor link.
			set { this["vendorid"] = value;}
		}

	}
}
