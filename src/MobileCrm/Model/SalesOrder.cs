/*
 * SalesOrder is an order header whose typed properties are thin casts over the DynamicEntity
 * attribute store, keyed by lowercase attribute names. Its lines are SalesOrderDetail children
 * found through the salesorderid lookup. Recalculation is triggered from two places:
 * ChildrenCollectionChanged passes list changes to TryRecalculate, and OnDynamicPropertyChanged
 * calls Recalculate when a discount or freight field changes. Changing the currency clears
 * PriceLevelId. Each override lets the base run first, and the order can also hold a lookup to a
 * quote.
 */
using System;
using MobileCrm.Data;
using System.ComponentModel;

namespace MobileCrm.Model
{
    public class SalesOrder : DynamicEntity, ISalesEntity<SalesOrderDetail>, IEntityWithChildren<SalesOrderDetail>
    {
        /// <summary>
        /// Base initialization runs first; the total is then set to 0, so a new order starts with
        /// an explicit zero total.
        /// </summary>
        public override void InitializeNewEntity(Guid? id = null)
        {
            base.InitializeNewEntity(id);
            TotalAmount = 0;
        }

		/// <summary>
		/// Evaluated anew on each access through GetChildren, which selects salesorderdetail
		/// entities whose salesorderid lookup points here; SalesOrderDetail.ParentLookupName
		/// returns that same name.
		/// </summary>
		public DynamicEntityCollection<SalesOrderDetail> DetailCollection { get { return GetChildren<SalesOrderDetail>("salesorderdetail", "salesorderid"); } }

		/// <summary>
		/// The base reacts to the list change before TryRecalculate gets the same sender and event
		/// arguments.
		/// </summary>
		protected override void ChildrenCollectionChanged(object sender, ListChangedEventArgs e)
		{
			base.ChildrenCollectionChanged(sender, e);
			this.TryRecalculate(sender, e);
		}

		protected override void OnDynamicPropertyChanged(string propertyName)
		{
			base.OnDynamicPropertyChanged(propertyName);
			// Only these four attribute names get extra handling; all other names stop after the
			// base call.
			switch (propertyName)
			{
				case "discountpercentage":
				case "discountamount":
				case "freightamount":
					this.Recalculate();
					break;
				case "transactioncurrencyid":
					// The price list selection is dropped whenever the currency changes, after the
					// base has handled that change.
					PriceLevelId = null;
					break;
			}
		}

        /// <summary>
        /// Hidden from IntelliSense; hands the entity name salesorder to the base.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public SalesOrder()
            : base("salesorder")
        {
        }

        public DateTime? CreatedOn 
        { 
            get { return (DateTime?)this["createdon"]; } 
            set { this["createdon"] = value; }
        }

        public IReference CustomerId 
        { 
            get { return (IReference)this["customerid"]; } 
            set { this["customerid"] = value; }
        }

        public decimal? DiscountAmount 
        { 
            get { return (decimal?)this["discountamount"]; } 
            set { this["discountamount"] = value; }
        }

        public decimal? DiscountPercentage 
        { 
            get { return (decimal?)this["discountpercentage"]; } 
            set { this["discountpercentage"] = value; }
        }

        public decimal? FreightAmount 
        { 
            get { return (decimal?)this["freightamount"]; } 
            set { this["freightamount"] = value; }
        }

        public SalesOrderFreightTerms FreightTermsCode 
        { 
            get { return (SalesOrderFreightTerms)this["freighttermscode"]; } 
            set { this["freighttermscode"] = value; }
        }

        public DateTime? ModifiedOn 
        { 
            get { return (DateTime?)this["modifiedon"]; } 
            set { this["modifiedon"] = value; }
        }

        public string Name 
        { 
            get { return (string)this["name"]; } 
            set { this["name"] = value; }
        }

        public IReference OwnerId 
        { 
            get { return (IReference)this["ownerid"]; } 
            set { this["ownerid"] = value; }
        }

        public IReference PriceLevelId 
        { 
            get { return (IReference)this["pricelevelid"]; } 
            set { this["pricelevelid"] = value; }
        }

        /// <summary>
        /// Lookup to a quote, stored under quoteid like any other reference attribute.
        /// </summary>
        public IReference QuoteId 
        { 
            get { return (IReference)this["quoteid"]; } 
            set { this["quoteid"] = value; }
        }

        /// <summary>
        /// Unboxing to a non-nullable Guid means a null stored value throws a
        /// NullReferenceException on read; FreightTermsCode and StatusCode cast to enums in the
        /// same way.
        /// </summary>
        public Guid SalesOrderId 
        { 
            get { return (Guid)this["salesorderid"]; } 
            set { this["salesorderid"] = value; }
        }

        public string ShipTo_City 
        { 
            get { return (string)this["shipto_city"]; } 
            set { this["shipto_city"] = value; }
        }

        public string ShipTo_Country 
        { 
            get { return (string)this["shipto_country"]; } 
            set { this["shipto_country"] = value; }
        }

        public string ShipTo_Line1 
        { 
            get { return (string)this["shipto_line1"]; } 
            set { this["shipto_line1"] = value; }
        }

        public string ShipTo_Line2 
        { 
            get { return (string)this["shipto_line2"]; } 
            set { this["shipto_line2"] = value; }
        }

        public string ShipTo_Line3 
        { 
            get { return (string)this["shipto_line3"]; } 
            set { this["shipto_line3"] = value; }
        }

        public string ShipTo_PostalCode 
        { 
            get { return (string)this["shipto_postalcode"]; } 
            set { this["shipto_postalcode"] = value; }
        }

        public string ShipTo_StateOrProvince 
        { 
            get { return (string)this["shipto_stateorprovince"]; } 
            set { this["shipto_stateorprovince"] = value; }
        }

        public SalesOrderStatus StatusCode 
        { 
            get { return (SalesOrderStatus)this["statuscode"]; } 
            set { this["statuscode"] = value; }
        }

        /// <summary>
        /// Nullable, so the total can be absent, though InitializeNewEntity gives new orders 0.
        /// </summary>
        public decimal? TotalAmount 
        { 
            get { return (decimal?)this["totalamount"]; } 
            set { this["totalamount"] = value; }
        }

        public IReference TransactionCurrencyId 
        { 
            get { return (IReference)this["transactioncurrencyid"]; } 
            set { this["transactioncurrencyid"] = value; }
        }

        /// <summary>
        /// Explicit interface member, visible only through an ISalesEntity&lt;SalesOrderDetail&gt;
        /// reference, backed by the base IsOnline.
        /// </summary>
        bool ISalesEntity<SalesOrderDetail>.IsOnline 
        {
            get { return base.IsOnline; }
            set { base.IsOnline = value; }
        }

        /// <summary>
        /// Forwards to the base TrySetValue so callers holding the interface can reach it; the
        /// result is returned as is.
        /// </summary>
        bool ISalesEntity<SalesOrderDetail>.TrySetValue(string propertyName, object value) 
        {
            return base.TrySetValue (propertyName, value);
        }
			
    }
}
