/*
 * Work order line item model: the parent work order is stored in workorderid, and prices follow
 * the chosen pricebook entry. Choosing an entry loads its list price as the unit price and
 * recalculates. With no entry, every pricing field is cleared.
 */
using MobileCrm.Data;
using MobileCrm.Salesforce.Common.Model;
using MobileCrm.Salesforce.Sales.Model;
using SchemaService = MobileCrm.Data.WebService.Salesforce.SalesforceSchema;


namespace MobileCrm.Salesforce.Service.Model
{
	public class WorkOrderLineItem : SalesDetailEntity
	{
		public const string ParentWorkOrderLineItemIdRawProp = "parentworkorderlineitemid";
		public const string PricebookEntryIdRawProp = "pricebookentryid";
		public const string QuantityRawProp = "quantity";
		public const string TotalPriceRawProp = "totalprice";
		public const string UnitPriceRawProp = "unitprice";

		public WorkOrderLineItem() : base("sf_workorderlineitem")
		{
		}

		/// <summary>
		/// The parent work order is stored in workorderid.
		/// </summary>
		public override IReference ParentId
		{
			get { return TryGetValue<IReference>("workorderid"); }
			set { TrySetValue("workorderid", value); }
		}

		public IReference ParentWorkOrderLineItemId
		{
			get { return TryGetValue<IReference>("parentworkorderlineitemid"); }
			set { TrySetValue("parentworkorderlineitemid", value); }
		}

		public decimal? LocalPrice
		{
			get { return TryGetValue<decimal?>("listprice"); }
			set { TrySetValue("listprice", value); }
		}

		/// <summary>
		/// Always false for work order line items.
		/// </summary>
		protected override bool GetCanSetTotalPrice()
		{
			return false;
		}

		/// <summary>
		/// Without a pricebook entry every pricing property is set to null and the base calculation
		/// is skipped.
		/// </summary>
		public override void CalculatePrices(bool fromTotalPrice)
		{
			if (PricebookEntryId == null)
			{
				foreach (var pricingProperty in SchemaService.WorkOrderLineItem.PricingProperties)
				{
					TrySetValue(pricingProperty, null);
				}
				return;
			}
			base.CalculatePrices(fromTotalPrice);
		}

		/// <summary>
		/// Skipped while _isUpdateLocked is set. Otherwise a new pricebook entry sets the list
		/// price, copies it to the unit price and recalculates from the unit price, not from the
		/// total.
		/// </summary>
		protected override void OnDynamicPropertyChanged(string propertyName)
		{
			if (!_isUpdateLocked && propertyName == "pricebookentryid")
			{
				ListPrice = Sales.Model.PricebookEntry.GetListPrice(PricebookEntry);
				UnitPrice = ListPrice;
				CalculatePrices(false);
			}
			base.OnDynamicPropertyChanged(propertyName);
		}

	}
}
