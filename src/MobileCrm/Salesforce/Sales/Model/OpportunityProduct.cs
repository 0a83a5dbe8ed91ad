/*
 * Opportunity line item detail record that keeps its parent in the opportunity lookup field and
 * reruns pricebook handling when its pricebook entry changes, unless updates are locked.
 */
using System;
using MobileCrm.Data;
using MobileCrm.Data.WebService.Salesforce;
using MobileCrm.Model;

using MobileCrm.Salesforce.Common.Model;

namespace MobileCrm.Salesforce.Sales.Model
{
	public class OpportunityProduct : SalesDetailEntity
	{
		public OpportunityProduct() : base("sf_opportunitylineitem")
		{
		}

		public override IReference ParentId
		{
			get => TryGetValue<IReference>(OpportunityProductSchema.OpportunityId);
			set => TrySetValue(OpportunityProductSchema.OpportunityId, value);
		}

		public static bool IsDiscountSynchronizedWithSalesforce
		{
			get
			{
				// Metadata is read on every call; the result is true only when the line item
				// entity is known and its lookup finds a "discount" entry.
				var meta = Metadata.TryGetEntity("sf_opportunitylineitem");
				return meta != null && meta.IndexOf("discount") != -1;
			}
		}

		#region BaseEntity overrides

		protected override void OnDynamicPropertyChanged(string propertyName)
		{
			// While _isUpdateLocked is set, the pricebook handling is skipped, but the change
			// still reaches the base handler.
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
}
