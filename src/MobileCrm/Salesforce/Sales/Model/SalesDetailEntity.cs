/*
 * Shared base for order and quote line items, holding price book entry, quantity, unit price,
 * discount, subtotal and total as dynamic fields. It keeps prices consistent in two directions. A
 * change to unit price, quantity or discount recomputes subtotal and total; a change to total
 * recomputes unit price and subtotal. The _isUpdateLocked flag stops the writes made inside a
 * recalculation or in MergeFrom from starting another round of change handling, and derived
 * classes check the same flag. The matching methods compare two items when lines are reconciled.
 */
using System;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Model;
using MobileCrm.Salesforce.Common.Model;

namespace MobileCrm.Salesforce.Sales.Model
{

    public abstract class SalesDetailEntity : SalesEntity
    {
        #region SalesforceEntity's members

        protected SalesDetailEntity(string entityName) : base(entityName) { }

        /// <summary>
        /// True while recalculation or MergeFrom is writing fields; change handlers here and in
        /// derived classes skip their own logic while it is set.
        /// </summary>
        protected bool _isUpdateLocked;

        public abstract IReference ParentId { get; set; }

        /// <summary>
        /// Items match when they share a price book entry and both quantity and unit price differ
        /// by under a cent, with missing values counted as 0. For example, 2.005 against 2.01
        /// matches, but 2.00 against 2.01 does not.
        /// </summary>
        public bool IsMatchingDetailItem(SalesDetailEntity targetItem)
        {
            if (targetItem == null)
                return false;

            if (!Reference.Compare(this.PricebookEntryId, targetItem.PricebookEntryId))
                return false;

            if (Math.Abs((Quantity ?? 0) - (targetItem.Quantity ?? 0))
                > 0.00999M)
                return false;

            if (Math.Abs((UnitPrice ?? 0) - (targetItem.UnitPrice ?? 0))
                > 0.00999M)
                return false;

            return true;
        }

        /// <summary>
        /// Ignores quantity and price; requires only that this item was created on the server and
        /// shares the target's price book entry.
        /// </summary>
        public bool IsMatchingDetailItemForSync(SalesDetailEntity targetItem)
        {
            if (targetItem == null)
                return false;

            return IsCreatedOnServer
                   && Reference.Compare(this.PricebookEntryId, targetItem.PricebookEntryId);
         }
    

        #endregion

        #region Public members

        public IReference PricebookEntryId
        {
            get
            {
                return this.TryGetValue<IReference>("pricebookentryid");
            }
            set
            {
                this.TrySetValue("pricebookentryid", value);
            }
        }
        
        public bool HasProduct
        {
            get { return PricebookEntryId != null; }
        }

        /// <summary>
        /// Non-null only when the reference is a loaded DynamicEntity, so the entry's fields can be
        /// read.
        /// </summary>
        protected DynamicEntity PricebookEntry
        {
            get { return PricebookEntryId as DynamicEntity; }
            set { PricebookEntryId = value; }
        }


        public double? Discount
        {
            get { return this.TryGetValue<double?>("discount"); }
            set { this.TrySetValue("discount", value); }
        }

        public decimal? ListPrice
        {
            get { return this.TryGetValue<decimal?>("listprice"); }
            set { this.TrySetValue("listprice", value); }
        }

        /// <summary>
        /// The field is read as double? and converted to decimal, while the setter writes a
        /// decimal.
        /// </summary>
        public decimal? Quantity
        {
            get
            {
                var val = this.TryGetValue<double?>("quantity");
                return val.HasValue ? Convert.ToDecimal(val) : (decimal?)null;
            }
            set { this.TrySetValue("quantity", value); }
        }

        public string ProductCode
        {
            get { return this.TryGetValue<string>("productcode"); }
            set { this.TrySetValue("productcode", value); }
        }

        public IReference ProductId
        {
            get { return this.TryGetValue<IReference>("product2id"); }
            set { this.TrySetValue("product2id", value); }
        }

        public decimal? Subtotal
        {
            get { return this.TryGetValue<decimal?>("subtotal"); }
            set { this.TrySetValue("subtotal", value); }
        }

        public decimal? UnitPrice
        {
            get { return this.TryGetValue<decimal?>("unitprice"); }
            set { this.TrySetValue("unitprice", value); }
        }

        public virtual decimal? TotalPrice
        {
            get { return this.TryGetValue<decimal?>("totalprice"); }
            set { this.TrySetValue("totalprice", value); }
        }

        public bool HasSchedule
        {
            get
            {
                return this.TryGetValue<bool>("hasschedule");
            }
        }

        public bool HasRevenueSchedule
        {
            get
            {
                return this.TryGetValue<bool>("hasrevenueschedule");
            }
        }

        public bool HasQuantitySchedule
        {
            get
            {
                return this.TryGetValue<bool>("hasquantityschedule");
            }
        }

        /// <summary>
        /// Marks the item as saved into memory (by user in UI).
        /// </summary>
        public bool IsSavedInMemory { get; set; }

        /// <summary>
        /// The forward path needs a nonzero unit price, e.g. unit 20, quantity 5, discount 10 give
        /// subtotal 100 and total 100 × 0.9 = 90. Otherwise, or when fromTotalPrice is set, it
        /// works backward: total 90 with discount 10 gives 90 × 100/90 = 100, so unit price 20 and
        /// subtotal 100. A discount of 100 or a quantity of 0 gives a unit price of 0.
        /// </summary>
        public virtual void CalculatePrices(bool fromTotalPrice)
        {
            const int percentMax = 100;

            var discount = Convert.ToDecimal(Discount ?? 0);
            var quantity = Quantity ?? 0M;
            var unitPrice = UnitPrice ?? 0M;

            if (!fromTotalPrice && unitPrice != 0)
            {
                var discountFactor = (percentMax - discount) / percentMax;

                var subtotal = unitPrice * quantity;
                Subtotal = subtotal;
                TotalPrice = subtotal * discountFactor;
            }
            else
            {
                var totalPrice = TotalPrice ?? 0;
                var discountedUnitPrice = discount == percentMax ? 0 :
                    totalPrice * (percentMax / (percentMax - discount));

                var newUnitPrice = quantity == 0 ? 0 :
                    discountedUnitPrice / quantity;

                UnitPrice = newUnitPrice;

                Subtotal = newUnitPrice * quantity;
            }
        }

        
        /// <summary>
        /// Quantity is locked by a schedule, and total by a revenue schedule; derived classes can
        /// change the total rule through GetCanSetTotalPrice.
        /// </summary>
        public bool CanUpdateQuantity { get { return !HasSchedule; } }
        public bool CanSetUnitPrice { get { return true; } }
        public bool CanSetTotalPrice { get { return GetCanSetTotalPrice(); } }
        protected virtual bool GetCanSetTotalPrice() { return !this.HasRevenueSchedule; }

        /// <summary>
        /// IsSavedInMemory is a plain property rather than a dynamic field, so it is copied
        /// explicitly after the base copy.
        /// </summary>
        public override void Copy(DynamicEntity source)
        {
            base.Copy(source);

            var srcProd = source as SalesDetailEntity;
            if (srcProd != null)
            {
                IsSavedInMemory = srcProd.IsSavedInMemory;
            }
        }

        #endregion

        #region Other members

        #region SalesforceEntity's members

        

        /// <summary>
        /// Sets the lock before recalculating so the price writes it makes do not recurse; the
        /// finally block clears it even if recalculation throws, and base handlers are always
        /// notified.
        /// </summary>
        protected override void OnDynamicPropertyChanged(string propertyName)
        {
            if (!_isUpdateLocked)
            {
                _isUpdateLocked = true;

                try
                {
                    HandlePropertyChanged(propertyName);
                }
                finally
                {
                    _isUpdateLocked = false;
                }
            }

            base.OnDynamicPropertyChanged(propertyName);
        }

        #endregion

        #region Private members

        private void HandlePropertyChanged(string propertyName)
        {
            switch (propertyName)
            {
                    case "unitprice":
                    case "quantity":
                    case "discount":
                        CalculatePrices(false);
                        break;
                    case "totalprice":
                        CalculatePrices(true);
                        break;
            }
        }

        #endregion

        #region Overridden methods

        public override string ToString()
        {
            return string.Join("|", base.ToString(), SalesforceId, Quantity, UnitPrice, Discount, PricebookEntryId);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Copies product code and list price only from a loaded entry, but always resets the unit
        /// price to the list price, which keeps its previous value when the entry is not loaded.
        /// The name is taken from the entry reference.
        /// </summary>
        protected void HandlePriceBookChange()
        {
            if (PricebookEntry != null)
            {
                ProductCode = MobileCrm.Salesforce.Sales.Model.PricebookEntry.GetProductCode(PricebookEntry);
                ListPrice = MobileCrm.Salesforce.Sales.Model.PricebookEntry.GetListPrice(PricebookEntry);
            }

            UnitPrice = ListPrice;
                
            if (PricebookEntryId != null)
                PrimaryName = PricebookEntryId.PrimaryName;
        }

        /// <summary>
        /// Throws ArgumentNullException for a null source. The lock is held so that copying each
        /// field does not trigger recalculation, which means totals are taken as stored rather than
        /// recomputed.
        /// </summary>
        public virtual void MergeFrom(SalesDetailEntity op)
        {
            if (op == null)
                throw new ArgumentNullException("Cannot sync item of type "
                    + GetType() + " with null " + typeof(SalesDetailEntity) + ".");

            _isUpdateLocked = true;

            try
            {
                PricebookEntryId = op.PricebookEntryId;
                UnitPrice = op.UnitPrice;
                Discount = op.Discount;
                ListPrice = op.ListPrice;
                ProductCode = op.ProductCode;
                ProductId = op.ProductId;
                Quantity = op.Quantity;
                Subtotal = op.Subtotal;
                TotalPrice = op.TotalPrice;
            }
            finally
            {
                _isUpdateLocked = false;
            }
        }

        #endregion

        #endregion
    }
}
