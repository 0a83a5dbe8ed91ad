/*
 * Lists work order line items and adds a new one under the work order resolved from the list's
 * relationship, nesting it under a line item when the relationship targets one.
 */
using MobileCrm.Data;
using MobileCrm.Salesforce.Sales.Controllers;
using MobileCrm.Salesforce.Service.Model;

namespace MobileCrm.Salesforce.Service.Controllers
{
	public class WorkOrderLineItemList : SalesDetailEntityList<WorkOrder, WorkOrderLineItem, WorkOrderLineItemForm>
	{
		/// <summary>
		/// Resolves to the target itself when it is a work order, or to a line item target's parent
		/// when that parent is a WorkOrder; otherwise null.
		/// </summary>
		private WorkOrder ParentWorkOrder
		{
			get
			{
				if (Relationship != null)
				{
					IReference reference = Relationship.Target;
					if (reference is WorkOrder)
						return (WorkOrder)reference;
					if (reference is WorkOrderLineItem)
						return ((WorkOrderLineItem)reference).ParentId as WorkOrder;
				}
				return null;
			}
		}

		private IReference ParentWorkOrderLineItem
		{
			get { return Relationship != null ? Relationship.Target as WorkOrderLineItem : null; }
		}

		/// <summary>
		/// Does nothing without a parent work order. The new line gets its parent set and is added
		/// to the collection before the dialog opens.
		/// </summary>
		protected override void OnCommand()
		{
			if (ParentWorkOrder != null)
			{
				var detail = ParentWorkOrder.DetailCollection.CreateNew();
				detail.ParentId = ParentWorkOrder;
				if (ParentWorkOrderLineItem != null)
					detail.ParentWorkOrderLineItemId = ParentWorkOrderLineItem;
				ParentWorkOrder.DetailCollection.Add(detail);
				ShowEntityDialog(detail, Relationship);
			}
		}
	}
}
