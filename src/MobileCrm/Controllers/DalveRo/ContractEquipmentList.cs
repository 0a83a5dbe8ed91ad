/*
 * Opens the parent contract of a tapped contract equipment row in an edit dialog instead of the
 * row's own record; if either the equipment record or its contract cannot be loaded, the tap does
 * nothing.
 */
using System;
using MobileCrm.UI;
using MobileCrm.Model;
using MobileCrm.Data;


namespace MobileCrm.Controllers.DalveRo
{
    public class ContractEquipmentList : DynamicEntityList
    {
		protected override void OnRowClick(object sender, EventArgs args)
		{
			contractequipment _contractequipment = DynamicEntity.LoadByPK<contractequipment>("contractequipment", this.Selected.Id);
			if (_contractequipment != null)
			{
				contract contract = DynamicEntity.LoadByPK<contract>("contract", _contractequipment.contractid.Id);
                if (contract != null)
                {
                    MobileCrm.UI.FormManager.Instance.ShowEditDialog(contract);
                }
			}
		}
    }

}
