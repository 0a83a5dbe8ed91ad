/*
 * Form controller for work orders. It supplies a WorkOrderLineItemList for the line item view. It
 * checks a changed parent work order by walking up the parent chain to detect cycles. When the
 * account changes, it reloads the account and copies addresses. The pricebook field is enabled
 * only when the entity allows choosing a pricebook.
 */
using System;
using MobileCrm.Controllers;
using MobileCrm.Data;
using MobileCrm.Salesforce.Common.Controllers;
using MobileCrm.Salesforce.Common.Model;
using MobileCrm.Salesforce.Sales.Controllers;
using MobileCrm.Salesforce.Sales.Model;
using MobileCrm.Salesforce.Service.Model;
using MobileCrm.UI;
using MobileCrm.UI.Controllers;
using Renvaren.UI;

namespace MobileCrm.Salesforce.Service.Controllers
{
	public class WorkOrderForm : SalesMasterEntityForm<WorkOrder, WorkOrderLineItem, WorkOrderLineItemForm>
	{
		protected override BaseEntityList CreateAssociatedViewController(string sourceEntity)
		{
			if (sourceEntity == "sf_workorderlineitem")
			{
				// The list is kept in m_list and given this form as its parent.
				m_list = (WorkOrderLineItemList)ControllerFactory.Instance.GetListController(sourceEntity, typeof(WorkOrderLineItemList), true);
				m_list.ParentForm = this;
				return m_list;
			}

			return base.CreateAssociatedViewController(sourceEntity);
		}

		protected override void OnDetailViewItemChanged(IDetailItem item)
		{
			// The checks run only once the form is loaded, or for a new record.
			if (IsLoaded || Entity.IsNew)
			{
				if (item.Name == WorkOrder.ParentWorkOrderIdRawProp)
				{
					// The callback writes null or the cycle message into the item's error before
					// passing the item on.
					ValidateParent(err =>
					{
						item.ErrorMessage = err;
						base.OnDetailViewItemChanged(item);
					}, Entity, item);
				}
				else if (item.Name == WorkOrder.AccountIdRawProp && Entity.AccountId != null)
				{
					EntityManager.TryLoadReferencePropertyAsync<Account>(this, WorkOrder.AccountIdRawProp, Entity, null, entity =>
					{
						Entity.CopyAddresses();
					}, null, true);
				}
			}

			base.OnDetailViewItemChanged(item);
		}

		/// <summary>
		/// The parent chain is walked recursively. A null parent ends with no error, and a parent
		/// whose id equals the form's work order reports a cycle; otherwise the parent is loaded
		/// and the check repeats. For example, if A has parent B and B's parent is A, the chain
		/// loads B and then finds A. A load failure shows the error, clears the field and ends
		/// without a message.
		/// </summary>
		private void ValidateParent(Action<string> continueWith, WorkOrder workOrder, IDetailItem item)
		{
			var parentRef = workOrder.ParentWorkOrderId;

			if (parentRef == null)
			{
				continueWith(null);
				return;
			}
			
			if (parentRef.Id == base.Entity.Id)
			{
				continueWith(Localization.Get("Allert.WorkOrderCyclingReference"));
				return;
			}

			workOrder.Repository.LoadInstanceById(workOrder.IsOnline, parentRef.Id, (parent, ex) =>
			{
				if (ex != null)
				{
					Form.SayError(ex);
					item.Value = null;
					continueWith(null);
				}
				else
				{
					ValidateParent(continueWith, (WorkOrder) parent, item);
				}
			}, () => Form.ShowLocalizedWait("Msg.Loading"));
		}

		protected override void ApplyFormBusinessRules()
		{
			this.TrySetPropertyEnabled(WorkOrder.PriceBook2IdRawProp, base.Entity.CanSelectPriceBook);
		}
	}
}
