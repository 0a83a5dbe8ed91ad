/*
 * Form controller for work order line items. New items get a placeholder primary name. When the
 * parent line item changes, the form loads that parent and requires it to belong to the same work
 * order. It then walks up the parent chain to reject cycles, reporting the outcome through
 * SetItemError. Pricing fields are required and shown only when the item has a product. The
 * pricebook entry is shown only when the parent work order has a pricebook.
 */
using System;
using System.Collections.Generic;
using MobileCrm.Data;
using MobileCrm.Data.WebService.Salesforce;
using MobileCrm.Salesforce.Common.Controllers;
using MobileCrm.Salesforce.Sales.Controllers;
using MobileCrm.Salesforce.Sales.Model;
using MobileCrm.Salesforce.Service.Model;
using Renvaren.UI;
using MobileCrm.UI;

namespace MobileCrm.Salesforce.Service.Controllers
{
	public class WorkOrderLineItemForm : SalesDetailEntityForm<WorkOrderLineItem>
	{
		private WorkOrder WorkOrder => ParentEntity as WorkOrder;

		protected override void Load(Dictionary<string, object> options)
		{
			base.Load(options);

			if (Entity.IsNew)
			{
				// The placeholder is "*" followed by the localized entity name.
				Entity.PrimaryName = "*" + Localization.Get("sf_workorderlineitem");
			}
		}

		protected override void OnDetailViewItemChanged(IDetailItem item)
		{
			if (item.Name == WorkOrderLineItem.ParentWorkOrderLineItemIdRawProp)
			{
				var parentRef = Entity.ParentWorkOrderLineItemId;
				// Clearing the reference skips all checks and only reaches the base handler.
				if (parentRef != null)
				{
					Entity.Repository.LoadInstanceById(Entity.IsOnline, parentRef.Id, (parent, ex) =>
					{
						var parentItem = (WorkOrderLineItem)parent;

						if (ex != null)
						{
							SetItemError(item, ex, true);
						}
						else if (
							(Entity.ParentId != null && parentItem.ParentId == null)
							|| (Entity.ParentId == null && parentItem.ParentId != null)
							|| (Entity.ParentId != null && Entity.ParentId.Id != parentItem.ParentId.Id)
						)
						{
							SetItemError(
								item,
								new Exception(Localization.Get("Allert.WorkOrderLineItemsParentNotTheSame")),
								false
							);
						}
						else
						{
							ValidateParent((exception, bSayError) => SetItemError(item, exception, bSayError), (WorkOrderLineItem) parent);
						}
					}, () => Form.ShowLocalizedWait("Msg.Loading"));
				}
			}

			base.OnDetailViewItemChanged(item);
		}

		/// <summary>
		/// There are two failure modes. With bSayError true, the error is shown in a dialog and the
		/// value and message are cleared. With it false, the value is kept and the message goes on
		/// the field. A null exception clears the message. Every path then forwards the item to the
		/// base handler.
		/// </summary>
		private void SetItemError(IDetailItem item, Exception ex, bool bSayError)
		{
			if (ex != null)
			{
				if (bSayError)
				{
					Form.SayError(ex);
					item.Value = null;
					item.ErrorMessage = null;
				}
				else
				{
					item.ErrorMessage = ex.Message;
				}
			}
			else
			{
				item.ErrorMessage = null;
			}

			base.OnDetailViewItemChanged(item);
		}

		/// <summary>
		/// An item equal to the edited entity is a cycle and reports an error on the field.
		/// Reaching an item with no parent ends with no error. Otherwise the parent is loaded and
		/// checked in turn. Load failures are passed on with bSayError true.
		/// </summary>
		private void ValidateParent(Action<Exception, bool> continueWith, WorkOrderLineItem workOrderLineItem)
		{
			if (Entity.Id == workOrderLineItem.Id)
			{
				continueWith(new Exception(Localization.Get("Allert.WorkOrderLineItemCyclingReference")), false);
			}
			else if (workOrderLineItem.ParentWorkOrderLineItemId == null)
			{
				continueWith(null, false);
			}
			else
			{
				workOrderLineItem.Repository.LoadInstanceById(
					workOrderLineItem.IsOnline,
					workOrderLineItem.ParentWorkOrderLineItemId.Id,
					(parent, ex) =>
					{
						if (ex != null)
						{
							continueWith(ex, true);
						}
						else
						{
							ValidateParent(continueWith, (WorkOrderLineItem)parent);
						}
					},
					() => Form.ShowLocalizedWait("Msg.Loading")
				);
			}
		}
		protected override void ApplyFormBusinessRules()
		{
			if (Entity != null)
			{
				// Having a product decides whether pricing fields are required and visible;
				// enabling them also needs the entity's own permission flags.
				var canBePriced = Entity.HasProduct;

				this.TrySetPropertiesRequired(canBePriced, WorkOrderLineItem.UnitPriceRawProp, WorkOrderLineItem.QuantityRawProp);

				this.TrySetPropertyEnabled(WorkOrderLineItem.QuantityRawProp, canBePriced && Entity.CanUpdateQuantity);
				this.TrySetPropertyEnabled(WorkOrderLineItem.TotalPriceRawProp, canBePriced && Entity.CanSetTotalPrice);
				this.TrySetPropertyEnabled(WorkOrderLineItem.UnitPriceRawProp, canBePriced && Entity.CanSetUnitPrice);

				this.TrySetPropertiesVisible(canBePriced, SalesforceSchema.WorkOrderLineItem.PricingProperties);

				var parentWorkOrder = WorkOrder;
				// Pricebook entry selection is shown only when a parent work order exists and has
				// a pricebook.
				this.TrySetPropertyVisible(WorkOrderLineItem.PricebookEntryIdRawProp, parentWorkOrder != null && parentWorkOrder.PricebookId != null);
			}
		}
	}
}
