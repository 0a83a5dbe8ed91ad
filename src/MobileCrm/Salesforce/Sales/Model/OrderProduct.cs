/*
 * Models an order line item, stored as "sf_orderitem" and tied to its order through "orderid",
 * with an optional link to the quote line item it came from. Most pricing logic comes from
 * SalesDetailEntity; this class adds a lazily filled total and its own merge rule for quote items.
 * Reading TotalPrice when no total is stored computes unit price × quantity and stores it. When
 * merged from a QuoteProduct, the item points back to that quote item, drops the discount and
 * derives the unit price from total ÷ quantity. Unlocked changes to unit price or quantity
 * recompute the total.
 */
using MobileCrm.Data;
using MobileCrm.Model;

namespace MobileCrm.Salesforce.Sales.Model
{
    #region OrderProduct

    public class OrderProduct : SalesDetailEntity
    {
        #region Public members

        public OrderProduct() : base("sf_orderitem") { }

        public override MobileCrm.Data.IReference ParentId
        {
            get { return this.TryGetValue<MobileCrm.Data.IReference>("orderid"); }
            set { this.TrySetValue("orderid", value); }
        }

        public MobileCrm.Data.IReference QuoteLineItemID
        {
            get { return this.TryGetValue<MobileCrm.Data.IReference>("quotelineitemid"); }
            set { this.TrySetValue("quotelineitemid", value); }
        }


        /// <summary>
        /// When no total is stored, the getter computes one and writes it through the setter, so
        /// later reads find a stored value; if unit price or quantity is missing it stays null.
        /// </summary>
        public override decimal? TotalPrice
        {
            get
            {
                if (!base.TotalPrice.HasValue)
                    TotalPrice = CalculateTotalPrice();

                return base.TotalPrice;
            }
            set            
            {
                base.TotalPrice = value;
            }
        }


        /// <summary>
        /// After the base copy, a quote source also sets the quote item link and clears the
        /// discount; the unit price is then derived from the copied total, e.g. total 90 and
        /// quantity 3 give 30, or null when either is missing.
        /// </summary>
        public override void MergeFrom(SalesDetailEntity op)
        {
            base.MergeFrom(op);

            var quoteProduct = op as QuoteProduct;
            if (quoteProduct != null)
            {
                QuoteLineItemID = op;
                Discount = null;

                var totalPrice = TotalPrice;
                var quantity = Quantity;
                UnitPrice = totalPrice.HasValue && quantity.HasValue ?
                    totalPrice.Value / quantity.Value :
                    (decimal?)null;
            }
        }

        /// <summary>
        /// Formats the total in the default currency, going through the lazy TotalPrice getter.
        /// </summary>
        public string TotalPriceLabel
        {
            get { return CurrencyManager.Format(CurrencyManager.Instance.DefaultCurrency, null, TotalPrice); }
        }

        #endregion
        #region Private members

        /// <summary>
        /// Returns null when either value is missing; e.g. unit price 12.50 × quantity 4 gives 50.
        /// </summary>
        decimal? CalculateTotalPrice()
        {
            var quantity = Quantity;
            var unitPrice = UnitPrice;

            if (!unitPrice.HasValue || !quantity.HasValue)
                return null;

            return unitPrice.Value * quantity.Value;
        }

        #endregion
        #region SalesforceEntity's members

        /// <summary>
        /// Runs only while no recalculation or merge holds the lock; the base handler is then
        /// always called and does its own price handling.
        /// </summary>
        protected override void OnDynamicPropertyChanged(string propertyName)
        {
            if (!_isUpdateLocked)
            {
                switch (propertyName)
                {
                    case "pricebookentryid":
                        HandlePriceBookChange();
                        break;
                    case "unitprice":
                    case "quantity":
                        // this is necessary to show totalprice in lists where quantity/price can be edited
                        TotalPrice = CalculateTotalPrice();
                        break;
                }
            }

            base.OnDynamicPropertyChanged(propertyName);
        }

        #endregion

    }

    #endregion
}
