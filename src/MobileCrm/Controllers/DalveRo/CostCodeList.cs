/*
 * Filters the cost code lookup by the record the lookup was opened from. SetView records that
 * context and CustomizeQuery turns it into filters on the numeric code field, so SetView must run
 * before the query is built.
 */
using System;
using MobileCrm.UI;
using MobileCrm.Model;
using MobileCrm.Data;
using Renvaren.UI;
using MobileCrm.Data.FetchXml;

using MobileCrm.Util;
using System.Linq;

namespace MobileCrm.Controllers.DalveRo
{
    public class CostCodeList : DynamicEntityList
    {
		private LaborExpenseCostType laborExpenseType;

        private bool _purchaseOrderCostCodes;

        /// <summary>
        /// Purchase order lines get code &lt; 6 and code != 3. Otherwise Labor gets code &gt; 5,
        /// Travel only code 5, and Expense the same range as purchase orders; any other cost type
        /// adds no filter.
        /// </summary>
        protected override void CustomizeQuery(string filterText, Fetch fetch)
		{
            if (_purchaseOrderCostCodes)
            {
                fetch.Entity.Filter.Where("code", "lt", 6);
                fetch.Entity.Filter.Where("code", "ne", 3);
            }
            else
            {
                switch (laborExpenseType)
                {
                    case LaborExpenseCostType.Labor:
                        fetch.Entity.Filter.Where("code", "gt", 5);
                        break;

                    case LaborExpenseCostType.Travel:
                        fetch.Entity.Filter.Where("code", "eq", 5);
                        break;

                    case LaborExpenseCostType.Expense:
                        fetch.Entity.Filter.Where("code", "lt", 6);
                        fetch.Entity.Filter.Where("code", "ne", 3);
                        break;
                }
            }
            
			base.CustomizeQuery(filterText, fetch);
		}

		/// <summary>
		/// A purchase order detail target returns at once. For other targets the cost type comes
		/// from the target's costtype value when present, and a timelog target is then forced to
		/// Labor, overriding any costtype it carries.
		/// </summary>
		public override void SetView(ViewMode mode, IFilterListView listView)
		{
			base.SetView(mode, listView);
			if (base.LookupSource != null && base.LookupSource.Target != null && base.LookupSource.Target.EntityName == "purchaseorderdetail") 
			{ 
				this._purchaseOrderCostCodes = true;
				return;
			}
			if (base.LookupSource != null && base.LookupSource.Target != null) 
			{
				Object costType;
				if (((DynamicEntity)base.LookupSource.Target).TryGetValue("costtype", out costType) && costType != null)
				{
					this.laborExpenseType = (LaborExpenseCostType)Convert.ToInt32(costType);
				}
				if (base.LookupSource.Target.EntityName == "timelog".ToLower())
				{
					this.laborExpenseType = LaborExpenseCostType.Labor;
				}
			}
		}	
    }
}
