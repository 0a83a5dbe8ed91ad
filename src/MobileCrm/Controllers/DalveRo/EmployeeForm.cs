/*
 * Shows an employee read-only: before the base load both commands are removed and every item in
 * the first detail view is disabled with its error cleared, and CanEdit refuses editing while
 * marking the form to be disposed on close.
 */
using MobileCrm.UI;
using MobileCrm.Model;
using MobileCrm.Data;
using Renvaren.UI;
using System.Collections.Generic;
using MobileCrm.Util;


namespace MobileCrm.Controllers.DalveRo
{
    public class EmployeeForm : DynamicEntityForm<employee>
    {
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
