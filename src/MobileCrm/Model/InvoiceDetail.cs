/*
 * Typed view of an invoice line entity: each data property reads or writes one attribute through
 * the base indexer, cast to its declared type. Labels, primary name, editability and change
 * handling are passed to generic extension methods called with InvoiceDetail as the type argument.
 * The price level is set through one of these methods, while a second method stores it directly.
 */
using System;
using System.Collections.Generic;
using MobileCrm.Data;
using System.ComponentModel;

namespace MobileCrm.Model
{
    /// <summary>
    /// One invoice line; price, quantity and discounts feed ExtendedAmount, and changes are routed
    /// through the shared sales-line handling.
    /// </summary>
    public class InvoiceDetail : DynamicEntity, ISalesDetailEntity, IReference
    {
        /// <summary>
        /// Formats ExtendedAmount in the line's transaction currency, using the metadata of the
        /// extendedamount attribute; PricePerUnitLabel below does the same for priceperunit.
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
        /// Must stay equal to the foreign key name Invoice uses in GetChildren, since shared code
        /// finds the parent through it.
        /// </summary>
        public string ParentLookupName { get => "invoiceid"; }

        /// <summary>
        /// Primary name, editability and property-change handling are each computed by a generic
        /// extension method called with InvoiceDetail as the type argument.
        /// </summary>
        public override string PrimaryName
        {
            get { return this.MakePrimaryName<InvoiceDetail>(); }
        }

        public override bool IsEditable
        {
            get { return this.CheckIsEditable<InvoiceDetail>(); }
        }

        /// <summary>
        /// The base handler runs first; only after it does the shared handling for this line type
        /// see the change.
        /// </summary>
        protected override void OnDynamicPropertyChanged(string propertyName)
        {
            base.OnDynamicPropertyChanged(propertyName);
            this.HandlePropertyChanged<InvoiceDetail>(propertyName);
        }

        public bool ChangeLock { get; set; }

        private ProductPriceLevel m_productPriceLevel;

        /// <summary>
        /// Setting goes through SetProductPriceLevel with true; within this class the backing field
        /// is written only by InternalSetProductPriceLevel, which stores the value without any
        /// further step.
        /// </summary>
        public ProductPriceLevel ProductPriceLevel { get => m_productPriceLevel; set => this.SetProductPriceLevel(value, true); }

        public void InternalSetProductPriceLevel(ProductPriceLevel value)
        {
            m_productPriceLevel = value;
        }

        public List<ProductPriceLevel> PriceLevels { get; set; }

        /// <summary>
        /// Hidden from editor completion; it passes the entity name invoicedetail to DynamicEntity.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public InvoiceDetail()
            : base("invoicedetail")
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
        /// Unlike the nullable properties, this casts to bool, so a null stored value makes the
        /// getter throw; IsProductOverridden behaves the same.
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

        /// <summary>
        /// The Guid cast follows the same rule: a null stored value makes the getter throw.
        /// </summary>
        public Guid InvoiceDetailId 
        { 
            get { return (Guid)this["invoicedetailid"]; } 
            set { this["invoicedetailid"] = value; }
        }

        /// <summary>
        /// Reference to the parent invoice; its attribute name matches ParentLookupName.
        /// </summary>
        public IReference InvoiceId 
        { 
            get { return (IReference)this["invoiceid"]; } 
            set { this["invoiceid"] = value; }
        }

        public decimal? Tax 
        { 
            get { return (decimal?)this["tax"]; } 
            set { this["tax"] = value; }
        }

        /// <summary>
        /// The two label properties use this currency when they format amounts.
        /// </summary>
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
