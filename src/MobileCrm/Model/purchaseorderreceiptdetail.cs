using System;
using System.ComponentModel;
using Renvaren.Data;
using MobileCrm.Data;

namespace MobileCrm.Model
{
	/// <summary>
	/// Represents entity <see cref="purchaseorderreceiptdetail"/>.
	/// </summary>
	public class purchaseorderreceiptdetail : DynamicEntity
	{
		/// <summary>
		/// Default constructor
		/// </summary>
		[EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
		public purchaseorderreceiptdetail() : base("purchaseorderreceiptdetail") {}
			
		
		/// <summary>
		/// Cost code alias for the line item.
		/// </summary>
		public string costcodealias
		{
			// Null and empty string are both stored as given; no trimming or validation is done
			// here.
			get { return (string)this["costcodealias"];}
			set { this["costcodealias"] = value;}
		}
		
		/// <summary>
		/// Type of Cost.
		/// </summary>
		public int? costtype
		{
			// The raw integer code is kept; an unknown value is accepted without complaint.
			get { return (int?)this["costtype"];}
			set { this["costtype"] = value;}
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
			get { return (System.DateTime?)this["createdon"];}
			set { this["createdon"] = value;}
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
			get { return (int?)this["gpproductindicator"];}
			// Same int rule as the receipt's product indicator: only a boxed int or null casts
			// cleanly.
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
		/// Purchase Order Sequence Number from Great Plains.
		/// </summary>
		public int? gppurchaseorderord
		{
			get { return (int?)this["gppurchaseorderord"];}
			// Nullable, so a line without a sequence number reads as null, not zero.
			set { this["gppurchaseorderord"] = value;}
		}
		
		/// <summary>
		/// Unique identifier for entity instances
		/// </summary>
		public Guid id
		{
			get { return (Guid)this["id"];}
			// Throws on read if the id has never been set, because Guid cannot hold null.
			set { this["id"] = value;}
		}
		
		/// <summary>
		/// Information about whether the detail is selected to send part order or not.
		/// </summary>
		public bool isselected
		{
			get { return (bool)this["isselected"];}
			// Non-nullable: a record whose isselected field is null throws when read.
			set { this["isselected"] = value;}
		}
		
		/// <summary>
		/// Item Description.
		/// </summary>
		public string itemdescription
		{
			get { return (string)this["itemdescription"];}
			set { this["itemdescription"] = value;}
		}
		
		/// <summary>
		/// Item Number.
		/// </summary>
		public string itemnumber
		{
			get { return (string)this["itemnumber"];}
			set { this["itemnumber"] = value;}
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
		/// Type of Inventory.
		/// </summary>
		public int? noninventory
		{
			get { return (int?)this["noninventory"];}
			// Despite the name this is an int, not a bool; it holds whatever integer the field
			// carries.
			set { this["noninventory"] = value;}
		}
		
		/// <summary>
		/// Unique identifier for Purchase Order Receipt associated with Purchase Order Receipt.
		/// </summary>
		public IReference purchaseorderreceiptid
		{
			get { return (IReference)this["purchaseorderreceiptid"];}
			// Links the line to its parent receipt; null leaves the line without a parent.
			set { this["purchaseorderreceiptid"] = value;}
		}
		
		/// <summary>
		/// Type a quantity of items for the line item.
		/// </summary>
		public decimal? quantity
		{
			get { return (decimal?)this["quantity"];}
			// Quantity and unit cost are separate nullable decimals; a line total such as 3 ×
			// 12.50 = 37.50 must be computed by the caller, and either null means no total.
			set { this["quantity"] = value;}
		}
		
		/// <summary>
		/// Unit cost of the line item.
		/// </summary>
		public decimal? unitcost
		{
			get { return (decimal?)this["unitcost"];}
			set { this["unitcost"] = value;}
		}
		
		/// <summary>
		/// Select the unit of measurement for the line item.
		/// </summary>
		public string unitofmeasureid
		{
			get { return (string)this["unitofmeasureid"];}
			// A plain string, not a reference, so no lookup is done on assignment.
			set { this["unitofmeasureid"] = value;}
		}
		
		/// <summary>
		/// Item Description from Distributor.
		/// </summary>
		public string vendoritemdescription
		{
			get { return (string)this["vendoritemdescription"];}
			set { this["vendoritemdescription"] = value;}
		}
		
		/// <summary>
		/// Choose the vendor item ID associated with the line item.
		/// </summary>
		public string vendoritemnumber
		{
			get { return (string)this["vendoritemnumber"];}
			set { this["vendoritemnumber"] = value;}
		}

	}
}
