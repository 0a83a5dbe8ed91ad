using MobileCrm.UI;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.UI.Controllers;
using Renvaren.Controls.AdvancedComboBox;
using MobileCrm.Model;
using MobileCrm.UI.WorkingHoursEditor;

namespace MobileCrm.Controllers.Field
{
	/// <summary>
	/// Lookup list of assets; when opened from a record linked to a work order, the list is
	/// narrowed to that work order's customer.
	/// </summary>
	public class AssetList : DynamicEntityList
	{
		protected override void CustomizeQuery(string filterText, Fetch fetch)
		{
			base.CustomizeQuery(filterText, fetch);

			if (LookupSource != null)
			{
				if (LookupSource.Target is DynamicEntity target)
				{
					// Each missing link leaves the base query unfiltered, so a lookup without a
					// work order or customer shows all assets. A work order held only as a reference
					// (as a loaded record holds it) is read by its id.
					if (target.TryGetValue<IReference>("workorderid") is IReference workOrderRef
						&& (workOrderRef as DynamicEntity ?? DynamicEntity.LoadByPK<DynamicEntity>(workOrderRef.EntityName, workOrderRef.Id)) is DynamicEntity workOrder)
					{
						if (workOrder.TryGetValue<IReference>("customerid") is IReference customer)
						{
							fetch.Entity.Filter.Where("customerid", customer.Id);
						}
					}
				}
			}
		}

	}
}
