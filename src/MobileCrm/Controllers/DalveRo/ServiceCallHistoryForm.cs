/*
 * Shows a service call history record as read-only: Initialize shows only the date part of the
 * completion date, Load disables every detail item and clears its error before base loading, and
 * CanEdit always refuses edits.
 */
using System.Collections.Generic;
using MobileCrm.Data;
using MobileCrm.Model;
using MobileCrm.UI;
using Renvaren.UI;

namespace MobileCrm.Controllers.DalveRo
{
	/// <summary>
	/// Service Call History Entity Form
	/// </summary>
	public class ServiceCallHistoryForm : DynamicEntityForm<servicecallhistory>
	{
		protected override void Initialize()
		{
			base.Initialize();
			((IDetailItemDateTime) DetailViews[0]["completiondate"]).Parts = ItemDateTimeParts.Date;
		}

		protected override void Load(Dictionary<string, object> options)
		{
			foreach (var view in DetailViews)
			{
				for (int i = 0; i < view.Count; i++)
				{
					view[i].IsEnabled = false;
					view[i].ErrorMessage = null;
				}
			}

			base.Load(options);
		}

		protected override bool CanEdit()
		{
			// Refusing edits also marks the form to be disposed when it closes.
			DisposeOnClose = true;
			return false;
		}
	}
}
