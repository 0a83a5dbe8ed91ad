/*
 * Quote is a sales header whose typed properties read and write values in the DynamicEntity
 * attribute store under lowercase attribute names. Its line items are QuoteDetail children found
 * through the quoteid lookup. Edits to that child collection reach ChildrenCollectionChanged and
 * go on to TryRecalculate. Edits to the discount or freight fields reach OnDynamicPropertyChanged
 * and go on to Recalculate, and a change of currency clears the price list. In each override the
 * base handler runs before the extra step.
 */
using System;
using MobileCrm.Data;
using System.ComponentModel;

namespace MobileCrm.Model
{
    public class Quote : DynamicEntity, ISalesEntity<QuoteDetail>, IEntityWithChildren<QuoteDetail>
    {
        /// <summary>
        /// Runs base initialization first, then sets the total to 0, so a new quote carries an
        /// explicit zero total from the start.
        /// </summary>
        public override void InitializeNewEntity(Guid? id = null)
        {
            base.InitializeNewEntity(id);
            TotalAmount = 0;
        }

		/// <summary>
		/// Calls GetChildren on every read, asking for quotedetail entities whose quoteid lookup
		/// points at this quote; QuoteDetail.ParentLookupName names the same lookup.
		/// </summary>
		public DynamicEntityCollection<QuoteDetail> DetailCollection { get { return GetChildren<QuoteDetail>("quotedetail", "quoteid"); } }

		/// <summary>
		/// Lets the base handle the list change first, then passes the same sender and event
		/// arguments to TryRecalculate.
		/// </summary>
		protected override void ChildrenCollectionChanged(object sender, ListChangedEventArgs e)
		{
			base.ChildrenCollectionChanged(sender, e);
			this.TryRecalculate(sender, e);
		}

		protected override void OnDynamicPropertyChanged(string propertyName)
		{
			base.OnDynamicPropertyChanged(propertyName);
			// Only these four attribute names trigger extra work; any other change is left to the
			// base handler alone.
			switch (propertyName)
			{
				case "discountpercentage":
				case "discountamount":
				case "freightamount":
					this.Recalculate();
					break;
				case "transactioncurrencyid":
					// A currency change clears the selected price list, after the base handler has
					// already processed the change.
					PriceLevelId = null;
					break;
			}
		}

        /// <summary>
        /// Hidden from IntelliSense; passes the entity name quote to the base.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public Quote()
            : base("quote")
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

        public QuoteFreightTerms FreightTermsCode 
        { 
            get { return (QuoteFreightTerms)this["freighttermscode"]; } 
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
        /// Unboxes to a non-nullable Guid, so a read while the stored value is null throws a
        /// NullReferenceException; FreightTermsCode and StatusCode unbox to enums the same way.
        /// </summary>
        public Guid QuoteId 
        { 
            get { return (Guid)this["quoteid"]; } 
            set { this["quoteid"] = value; }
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

        public QuoteStatus StatusCode 
        { 
            get { return (QuoteStatus)this["statuscode"]; } 
            set { this["statuscode"] = value; }
        }

        /// <summary>
        /// Nullable, so a total can be absent, although InitializeNewEntity sets it to 0 for new
        /// quotes.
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
        /// Explicit interface member, reachable only through an ISalesEntity&lt;QuoteDetail&gt;
        /// reference; it reads and writes the base IsOnline.
        /// </summary>
        bool ISalesEntity<QuoteDetail>.IsOnline 
        {
            get { return base.IsOnline; }
            set { base.IsOnline = value; }
        }

        /// <summary>
        /// Explicit interface member that forwards to the base TrySetValue and returns its result
        /// unchanged.
        /// </summary>
        bool ISalesEntity<QuoteDetail>.TrySetValue(string propertyName, object value) 
        {
            return base.TrySetValue (propertyName, value);
        }
			
    }
}
