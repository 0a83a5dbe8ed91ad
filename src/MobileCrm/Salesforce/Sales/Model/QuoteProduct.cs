/*
 * Models a quote line item, stored as "sf_quotelineitem" and tied to its quote through "quoteid".
 * Beyond what SalesDetailEntity does, it only refreshes product code, list price, unit price and
 * name when its price book entry changes while unlocked; the base handles unit price, quantity,
 * discount and total changes.
 */
using MobileCrm.Data;
using MobileCrm.Model;
using MobileCrm.Salesforce.Common.Model;

namespace MobileCrm.Salesforce.Sales.Model
{
    #region QuoteProduct

    public class QuoteProduct : SalesDetailEntity
    {
        #region Public members

        public QuoteProduct() : base("sf_quotelineitem") { }

        public override IReference ParentId
        {
            get { return this.TryGetValue<IReference>("quoteid"); }
            set { this.TrySetValue("quoteid", value); }
        }

        #endregion
        #region SalesForceEntity's members

        protected override void OnDynamicPropertyChanged(string propertyName)
        {
            if (!_isUpdateLocked)
            {
                switch (propertyName)
                {
                    case "pricebookentryid":
                        HandlePriceBookChange();
                        break;
                }
            }

            base.OnDynamicPropertyChanged(propertyName);
        }

        #endregion
    }

    #endregion
}
