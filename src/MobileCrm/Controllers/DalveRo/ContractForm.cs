/*
 * Shows a contract read-only: start and end dates show only their date part, every item in the
 * first detail view is disabled with its error cleared and both commands are removed before the
 * base load, and CanEdit refuses editing while marking the form to be disposed on close.
 */
using MobileCrm.UI;
using MobileCrm.Model;
using MobileCrm.Data;
using Renvaren.UI;
using System.Collections.Generic;


namespace MobileCrm.Controllers.DalveRo
{
    public class ContractForm : DynamicEntityForm<contract>
    {
		protected override void Initialize()
		{
			base.Initialize();
			((IDetailItemDateTime)base.DetailViews[0]["startdate"]).Parts = ItemDateTimeParts.Date;
			((IDetailItemDateTime)base.DetailViews[0]["enddate"]).Parts = ItemDateTimeParts.Date;
		}
		protected override void Load(Dictionary<string, object> options)
		{
			base.PrimaryCommand = null;
			base.SecondaryCommand = null;
			for (int i = 0; i < base.DetailViews[0].Count; i++)
			{
				base.DetailViews[0][i].IsEnabled = false;
				base.DetailViews[0][i].ErrorMessage = null;
			}
			base.Load(options);
		}
		protected override bool CanEdit()
		{
			base.DisposeOnClose = true;
			return false;
		}
    }
}
