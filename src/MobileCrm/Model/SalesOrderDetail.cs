/*
 * SalesOrderDetail is one line of a sales order, storing its values in the DynamicEntity attribute
 * store and pointing at its parent through the salesorderid lookup. Currency labels are formatted
 * on demand. Primary name, editability and property-change handling go to generic helpers with
 * SalesOrderDetail as the type argument, mirroring QuoteDetail. The selected price level, the list
 * of choices and ChangeLock are ordinary members of the object, not attribute values.
 */
using System;
using System.Collections.Generic;
using MobileCrm.Data;
using System.ComponentModel;

namespace MobileCrm.Model
{
    public class SalesOrderDetail : DynamicEntity, ISalesDetailEntity, IReference
    {
        /// <summary>
        /// Formatted on every read by CurrencyManager.Format from the line currency, the
        /// extendedamount attribute metadata and the current ExtendedAmount.
        /// </summary>
        public string ExtendedAmountLabel
        {
            get { return CurrencyManager.Format(TransactionCurrencyId, Meta["extendedamount"], ExtendedAmount); }
        }

        public string PricePerUnitLabel
        {
            get { return CurrencyManager.Format(TransactionCurrencyId, Meta["priceperunit"], PricePerUnit); }
        }

        /// <summary>
        /// Matches the lookup name SalesOrder.DetailCollection passes to GetChildren.
        /// </summary>
        public string ParentLookupName { get => "salesorderid"; }

        public override string PrimaryName
        {
            get { return this.MakePrimaryName<SalesOrderDetail>(); }
        }

        public override bool IsEditable
        {
            get { return this.CheckIsEditable<SalesOrderDetail>(); }
        }

        /// <summary>
        /// The base runs first; HandlePropertyChanged then gets the changed attribute name.
        /// </summary>
        protected override void OnDynamicPropertyChanged(string propertyName)
        {
            base.OnDynamicPropertyChanged(propertyName);
            this.HandlePropertyChanged<SalesOrderDetail>(propertyName);
        }

        /// <summary>
        /// Auto-property held on the object itself, outside the attribute store.
        /// </summary>
        public bool ChangeLock { get; set; }

        private ProductPriceLevel m_productPriceLevel;

        /// <summary>
        /// Getting returns the backing field; setting calls SetProductPriceLevel with true as the
        /// second argument instead of writing the field.
        /// </summary>
        public ProductPriceLevel ProductPriceLevel { get => m_productPriceLevel; set => this.SetProductPriceLevel(value, true); }

        /// <summary>
        /// Assigns the backing field directly, without the SetProductPriceLevel call the property
        /// setter makes.
        /// </summary>
        public void InternalSetProductPriceLevel(ProductPriceLevel value)
        {
            m_productPriceLevel = value;
        }

        /// <summary>
        /// Null until a caller assigns a list, since it is an auto-property of a reference type.
        /// </summary>
        public List<ProductPriceLevel> PriceLevels { get; set; }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public SalesOrderDetail()
            : base("salesorderdetail")
        {
        }

        public DateTime? CreatedOn 
        { 
            get { return (DateTime?)this["createdon"]; } 
            set { this["createdon"] = value; }
        }

        public decimal? ExtendedAmount 
        { 
            get { return (decimal?)this["extendedamount"]; } 
            set { this["extendedamount"] = value; }
        }

        /// <summary>
        /// A null stored value makes this non-nullable bool unboxing throw a
        /// NullReferenceException; IsProductOverridden works the same.
        /// </summary>
        public bool IsPriceOverridden 
        { 
            get { return (bool)this["ispriceoverridden"]; } 
            set { this["ispriceoverridden"] = value; }
        }

        public bool IsProductOverridden 
        { 
            get { return (bool)this["isproductoverridden"]; } 
            set { this["isproductoverridden"] = value; }
        }

        public decimal? ManualDiscountAmount 
        { 
            get { return (decimal?)this["manualdiscountamount"]; } 
            set { this["manualdiscountamount"] = value; }
        }

        public DateTime? ModifiedOn 
        { 
            get { return (DateTime?)this["modifiedon"]; } 
            set { this["modifiedon"] = value; }
        }

        public decimal? PricePerUnit 
        { 
            get { return (decimal?)this["priceperunit"]; } 
            set { this["priceperunit"] = value; }
        }

        public string ProductDescription 
        { 
            get { return (string)this["productdescription"]; } 
            set { this["productdescription"] = value; }
        }

        public IReference ProductId 
        { 
            get { return (IReference)this["productid"]; } 
            set { this["productid"] = value; }
        }

        public decimal? Quantity 
        { 
            get { return (decimal?)this["quantity"]; } 
            set { this["quantity"] = value; }
        }

        public Guid SalesOrderDetailId 
        { 
            get { return (Guid)this["salesorderdetailid"]; } 
            set { this["salesorderdetailid"] = value; }
        }

        /// <summary>
        /// Lookup to the parent order; the name matches ParentLookupName.
        /// </summary>
        public IReference SalesOrderId 
        { 
            get { return (IReference)this["salesorderid"]; } 
            set { this["salesorderid"] = value; }
        }

        public decimal? Tax 
        { 
            get { return (decimal?)this["tax"]; } 
            set { this["tax"] = value; }
        }

        public IReference TransactionCurrencyId 
        { 
            get { return (IReference)this["transactioncurrencyid"]; } 
            set { this["transactioncurrencyid"] = value; }
        }

        public IReference UoMId 
        { 
            get { return (IReference)this["uomid"]; } 
            set { this["uomid"] = value; }
        }

        public decimal? VolumeDiscountAmount 
        { 
            get { return (decimal?)this["volumediscountamount"]; } 
            set { this["volumediscountamount"] = value; }
        }

    }
}
