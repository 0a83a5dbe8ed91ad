/*
 * Lists for opportunities and price levels; the opportunity list adds nothing to the base dynamic
 * list. When the price level list opens as a lookup from a parent record, SetView stores that
 * record's transaction currency and CustomizeQuery then filters on it. SetView must therefore run
 * before the query is built for the filter to apply.
 */
using System.Linq;
using MobileCrm.UI;
using Renvaren.UI;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data;
using MobileCrm.Model;

namespace MobileCrm.Controllers.Sales {
    public class OpportunityList : DynamicEntityList
    {
        public OpportunityList() {}
    }

    public class PriceLevelList : DynamicEntityList
    {
        private System.Guid? m_filterCurrency = null;

        public override void SetView(ViewMode mode, IFilterListView listView)
        {
            base.SetView(mode, listView);
            
            // Cleared on every view change so a currency from an earlier lookup never carries over
            // to a later one.
            m_filterCurrency = null;
            if (LookupSource != null)
            {
                var parentEntity = LookupSource.Target as DynamicEntity;
                if (parentEntity != null)
                {
                    object unit;
                    if (parentEntity.TryGetValue("transactioncurrencyid", out unit) && unit != null)
                    {                       
                        m_filterCurrency = ((IReference)unit).Id;
                    }
                }
            }
        }

        protected override void CustomizeQuery(string filterText, Fetch fetch)
        {
            base.CustomizeQuery(filterText, fetch);
            if (m_filterCurrency != null)
            {
                fetch.Entity.Filter.Where("transactioncurrencyid", m_filterCurrency.Value);
            }
        }

    }
}
