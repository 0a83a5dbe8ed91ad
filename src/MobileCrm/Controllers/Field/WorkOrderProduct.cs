/*
 * Represents a work order product line that keeps actual values (quantity, priceperunit) alongside
 * estimated ones (estimatedquantity, estimatedpriceperunit, discounts, tax, estimatedamount).
 * Every property change passes through OnDynamicPropertyChanged. That method mirrors the duration
 * and quantity fields, fills actual values when the line is marked used, and then calls
 * SalesDetailEntity.HandlePropertyChanged and HandleEstimatePropertyChanged. Assigning
 * ProductPriceLevel copies prices, unit and currency and recalculates both sides as one batch.
 * During that batch, ChangeLock holds back the per-field estimate recalculation until the end.
 */
using System;
using Renvaren.Data;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Model;
using System.Collections.Generic;

namespace MobileCrm.Controllers.Field
{
	public class WorkOrderProduct : DynamicEntity, ISalesDetailEntity, IReference
	{
        /// <summary>
        /// Price level of the product, set with recalculation through ProductPriceLevel or without
        /// it through InternalSetProductPriceLevel.
        /// </summary>
        private ProductPriceLevel m_productPriceLevel;

		public WorkOrderProduct() : base( "fs_workorderproduct") 
		{}

        public override void InitializeNewEntity(Guid? id = null)
        {
            base.InitializeNewEntity(id);

            // Values managed in C#
            EstimatedQuantity = 1;
        }

        public void UpdateEstimatedAmount()
        {
            // The estimated amount is the rounded line amount plus estimatedtax, with a missing
            // tax counting as 0, e.g. 21 + 4 = 25.
            decimal amount = CalculateEstimatedAmount() + TryGetValue<decimal?>("estimatedtax").GetValueOrDefault();
            TrySetValue("estimatedamount", amount);
        }

        /// <summary>
        /// Calculate the estimated amount for a workorderproduct or workorderincidentproduct
        /// </summary>
        /// <returns>The estimated amount for the workorderproduct or workorderincidentproduct</returns>
        public decimal CalculateEstimatedAmount()
        {
            var entity = this;
            // Unit price net of volume discount, with missing values counting as 0: a price of 10
            // with a volume discount of 1 gives 9.
            var estimatedPricePerUnit = entity.TryGetValue<decimal?>("estimatedpriceperunit").GetValueOrDefault() - entity.TryGetValue<decimal?>("estimatedvolumediscountamount").GetValueOrDefault();
            var estimatedManualDiscount = entity.TryGetValue<decimal?>("estimatedmanualdiscountamount").GetValueOrDefault();
            // A missing estimatedquantity counts as 0.
            decimal estimatedQuantity =  entity.EstimatedQuantity.GetValueOrDefault(); // estimatedquantity is required
            decimal amount;
            // The PricePerUnit method takes the manual discount off each unit, and the other
            // method takes it off the line total. With 9 per unit, a manual discount of 2 and
            // quantity 3, that gives (9 − 2) × 3 = 21 versus 9 × 3 − 2 = 25.
            if (Configuration.Instance.Settings.DiscountCalculationMethod == (int)MobileCrm.Configuration.DiscountCalculationMethodEnum.PricePerUnit)
            {
                amount = (estimatedPricePerUnit - estimatedManualDiscount) * estimatedQuantity;
            }
            else
            {
                amount = (estimatedPricePerUnit * estimatedQuantity) - estimatedManualDiscount;
            }

            return CurrencyManager.Round(amount);
        }

        public void UpdateEstimatedIsPriceOverridden()
        {
            var estimatedIsPriceOverridden = TryGetValue<bool?>("estimatedispriceoverridden").GetValueOrDefault();
            // An overridden estimated price, or a line with no price level, keeps its current
            // estimated price.
            if (!estimatedIsPriceOverridden && ProductPriceLevel != null)
            {
                EstimatedPricePerUnit = ProductPriceLevel.UnitPrice;
            }
        }

        public void UpdateEstimatedQuantity()
        {
            var pricelevel = ProductPriceLevel;
            if (pricelevel != null)
            {
                // Under whole-unit selling a fractional estimated quantity is truncated toward
                // zero, e.g. 2.7 becomes 2. The value is written only when it actually changes.
                if (EstimatedQuantity.HasValue && pricelevel.QuantitySellingCode == ProductPriceLevelQuantitySelling.Whole)
                {
                    decimal decimalQuantity = EstimatedQuantity.Value;
                    decimal newQuantity = Decimal.Truncate(decimalQuantity);
                    if (decimalQuantity != newQuantity)
                    {
                        EstimatedQuantity = newQuantity;
                    }
                }
            }
        }

        public void UpdateEstimatedVolumeDiscount()
        {
            decimal? estimatedVolumeDiscount = null;
            var pricelevel = ProductPriceLevel;
            if (pricelevel != null)
            {
                // With no price level or no estimated quantity the discount becomes null. The
                // field is written in every case, so an earlier discount is cleared.
                if (EstimatedQuantity.HasValue)
                {
                    estimatedVolumeDiscount = pricelevel.CalculateVolumeDiscount(EstimatedQuantity.Value, EstimatedPricePerUnit);
                }
            }

            TrySetValue("estimatedvolumediscountamount", estimatedVolumeDiscount);
        }

        public string ParentLookupName
        {
            get
            {
                // Lookup to the parent work order; a line without it skips the used-state handling
                // and the estimate recalculation.
                return "workorderid";
            }
        }

        public override string PrimaryName
        {
            get
            {
                return SalesDetailEntity.MakePrimaryName(this);
            }
        }

        public override bool IsEditable
        {
            get
            {
                return SalesDetailEntity.CheckIsEditable(this);
            }
        }

        protected override void OnDynamicPropertyChanged(string propertyName)
        {
            // Choosing a product or typing a description copies the value's string form into the
            // primary field; null values and entities without a primary field are skipped.
            if (propertyName == "productid" || propertyName == "productdescription")
            {
                var primaryField = Meta.PrimaryFieldName;
                if (!String.IsNullOrEmpty(primaryField))
                {
                    var value = TryGetValue<object>(propertyName);
                    if (value != null)
                    {
                        TrySetValue(primaryField, value.ToString());
                    }
                }
            }

            // Duration and quantity are mirrored both ways, but duration is copied into quantity
            // only for services. Either write sets isused to whether the value is above 0, so a
            // quantity of 0 or null leaves the line unused.
            if (propertyName == "duration" && IsService)
            {
                int? realValue = (int?)this["duration"];
                TrySetValue("quantity", realValue);
                TrySetValue("isused", realValue.HasValue && realValue.Value > 0);
            }
            else if (propertyName == "quantity")
            {
                decimal? realValue = (decimal?)this["quantity"];
                TrySetValue("duration", realValue);
                TrySetValue("isused", realValue.HasValue && realValue.Value > 0);
            }
            else if (propertyName == "estimatedduration" && IsService)
            {
                TrySetValue("estimatedquantity", this["estimatedduration"]);
            }
            else if (propertyName == "estimatedquantity")
            {
                TrySetValue("estimatedduration", this["estimatedquantity"]);
            }

            // When a line with a parent is marked used, a zero or missing quantity takes the
            // estimated quantity. With ispriceoverridden set, a zero or missing price per unit
            // also takes the estimated price.
            if (propertyName == "isused")
            {
                if (TryGetValue<IReference>(ParentLookupName) != null)
                {
                    if (TryGetValue<bool>("isused"))
                    {
                        if (Quantity.GetValueOrDefault() == decimal.Zero)
                        {
                            Quantity = EstimatedQuantity;
                        }

                        if (TryGetValue<bool?>("ispriceoverridden").GetValueOrDefault())
                        {
                            if (PricePerUnit.GetValueOrDefault() == decimal.Zero)
                            {
                                PricePerUnit = EstimatedPricePerUnit;
                            }
                        }
                    }
                }
            }

            // Base handling runs after the mirroring above, followed by the sales detail handler
            // and then the estimate handler.
            base.OnDynamicPropertyChanged(propertyName);

            SalesDetailEntity.HandlePropertyChanged(this, propertyName);
            HandleEstimatePropertyChanged(propertyName);
        }

        private bool IsService
        {
            get { return TryGetValue<bool>("isservice"); }
        }

        public override object GetPropertyValue(int index, bool formatted)
        {
            // An invalid binding yields the text Invalid in a list cell and throws elsewhere. A
            // valid binding is mapped to its raw property index and can force formatting.
            var bindingInfo = GetBindingInfo(index);
            if (bindingInfo.IsInvalid)
            {
                if (bindingInfo.IsListViewCellBinding)
                {
                    return "Invalid";
                }
                else
                {
                    throw new IndexOutOfRangeException(bindingInfo.ErrorMessage);
                }
            }

            index = bindingInfo.RawBindingIndex;
            formatted = formatted || bindingInfo.IsFormatted;

            // Service lines hold quantity and estimatedquantity as minutes and show them as hh:mm,
            // adding a leading day count from 1440 minutes. For example, 90 gives 01:30, 1500
            // gives 1:01:00, and null gives 00:00.
            if (formatted && IsService)
            {
                var properties = Repository.Properties;
                if (properties.IndexOf("quantity") == index || properties.IndexOf("estimatedquantity") == index)
                {
                    // format as hh:mm
                    int rawValue = 0;
                    var val = base.GetPropertyValue(index, false);
                    if (val != null)
                    {
                        rawValue = Convert.ToInt32(val);
                    }

                    string mins = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:00}:{1:00}", (rawValue % 1440) / 60, rawValue % 60);
                    if (rawValue >= 1440) // add days 
                    {
                        mins = (rawValue / 1440).ToString() + ":" + mins;
                    }

                    return mins;
                }
            }

            return base.GetPropertyValue(index, formatted);
        }

        private void HandleEstimatePropertyChanged(string propertyName)
        {
            if (TryGetValue<IReference>(ParentLookupName) == null)
                return;   // product not set yet

            // While ChangeLock is set the per-field recalculation is skipped, but the parent's
            // detail collection is still marked dirty at the end.
            if (!ChangeLock)
            {
                switch (propertyName)
                {
                    // This case returns before the dirty flag is set. The estimated price is reset
                    // from the price level when not overridden, and then the amount is recomputed.
                    case "estimatedispriceoverridden":
                        UpdateEstimatedIsPriceOverridden();
                        UpdateEstimatedAmount();
                        return;
                    case "estimatedpriceperunit":
                        // A new estimated price changes the volume discount, which feeds into the
                        // amount, so the discount is updated first.
                        UpdateEstimatedVolumeDiscount();
                        UpdateEstimatedAmount();
                        break;
                    case "estimatedquantity":
                        // Truncation comes first so that the discount and the amount use the final
                        // quantity.
                        UpdateEstimatedQuantity();
                        UpdateEstimatedVolumeDiscount();
                        UpdateEstimatedAmount();
                        break;
                    case "estimatedmanualdiscountamount":
                    case "estimatedtax":
                        UpdateEstimatedAmount();
                        break;
                }
            }

            (TryGetValue<IReference>(ParentLookupName) as WorkOrder).DetailCollection.IsDirty = true;
        }

        /// <summary>
        /// Set by SetProductPriceLevel to suppress the estimate recalculation in
        /// HandleEstimatePropertyChanged while it assigns several fields.
        /// </summary>
        public bool ChangeLock { get; set; }

        public ProductPriceLevel ProductPriceLevel
        {
            get
            {
                return m_productPriceLevel;
            }
            set
            {
                // Assigning through this property always recalculates prices and amounts.
                SetProductPriceLevel(value, true);
			}
        }

        /// <summary>
        /// Use only when copying a record. This method sets the associated price level without performing any calculations.
        /// </summary>
        public void InternalSetProductPriceLevel(ProductPriceLevel value)
        {
            m_productPriceLevel = value;
        }

        /// <summary>
        /// Plain storage with no side effects, unlike ProductPriceLevel.
        /// </summary>
        List<ProductPriceLevel> m_priceLevels; 
        public List<ProductPriceLevel> PriceLevels 
        { 
            get { return m_priceLevels; }
            set { m_priceLevels = value; }
        }

        private void SetProductPriceLevel(ProductPriceLevel value, bool recalculate)
        {
            this.InternalSetProductPriceLevel(value);
            // When recalculating, value must not be null, since its unit price, unit and currency
            // are read.
            if (!recalculate)
                return;

            // The lock is released in finally even if a step throws. Extended and estimated
            // amounts are then computed once, after all inputs are set, and the ProductPriceLevel
            // notification is raised last.
            ChangeLock = true;
            try
            {
                // Actual and estimated prices that are not overridden both take the level's unit
                // price; a null flag counts as not overridden.
                if (!TryGetValue<bool?>("ispriceoverridden").GetValueOrDefault())
                    PricePerUnit = value.UnitPrice;
                if (!TryGetValue<bool?>("estimatedispriceoverridden").GetValueOrDefault())
                    EstimatedPricePerUnit = value.UnitPrice;

                this.UoMId = value.UoMId;
                this.TransactionCurrencyId = value.TransactionCurrencyId;

                // Quantities are updated before volume discounts, so the estimated discount is
                // based on the truncated estimated quantity.
                SalesDetailEntity.UpdateQuantity(this);
                SalesDetailEntity.UpdateVolumeDiscount(this);
                UpdateEstimatedQuantity();
                UpdateEstimatedVolumeDiscount();
            }
            finally
            {
                ChangeLock = false;
            }
            SalesDetailEntity.UpdateExtendedAmount(this);
            UpdateEstimatedAmount();

            OnPropertyChanged("ProductPriceLevel");
        }

        #region CRM Properties
        /// <summary>
        /// Typed wrappers over the entity's field indexer; each one reads and writes the named
        /// field with a cast.
        /// </summary>
        public decimal? ExtendedAmount
        {
            get
            {
                return (decimal?)this["extendedamount"];
            }
            set
            {
                this["extendedamount"] = value;
            }
        }

        public bool IsPriceOverridden
        {
            get
            {
                return (bool)this["ispriceoverridden"];
            }
            set
            {
                this["ispriceoverridden"] = value;
            }
        }

        public decimal? PricePerUnit
        {
            get
            {
                return (decimal?)this["priceperunit"];
            }
            set
            {
                this["priceperunit"] = value;
            }
        }

        public MobileCrm.Data.IReference ProductId
        {
            get
            {
                return (MobileCrm.Data.IReference)this["productid"];
            }
            set
            {
                this["productid"] = value;
            }
        }

        public decimal? Quantity
        {
            get
            {
                return (decimal?)this["quantity"];
            }
            set
            {
                this["quantity"] = value;
            }
        }

        public decimal? Tax
        {
            get
            {
                return (decimal?)this["tax"];
            }
            set
            {
                this["tax"] = value;
            }
        }

        public MobileCrm.Data.IReference TransactionCurrencyId
        {
            get
            {
                return (MobileCrm.Data.IReference)this["transactioncurrencyid"];
            }
            set
            {
                this["transactioncurrencyid"] = value;
            }
        }

        public MobileCrm.Data.IReference UoMId
        {
            get
            {
                return (MobileCrm.Data.IReference)this["uomid"];
            }
            set
            {
                this["uomid"] = value;
            }
        }

        public decimal? EstimatedQuantity
        {
            get
            {
                return (decimal?)this["estimatedquantity"];
            }
            set
            {
                this["estimatedquantity"] = value;
            }
        }

        public decimal? EstimatedPricePerUnit
        {
            get
            {
                return (decimal?)this["estimatedpriceperunit"];
            }
            set
            {
                this["estimatedpriceperunit"] = value;
            }
        }

        #endregion
    }
}
