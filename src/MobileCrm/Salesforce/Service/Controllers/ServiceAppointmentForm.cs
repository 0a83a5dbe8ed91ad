/*
 * Form controller for service appointments. It keeps the scheduled start, end and duration in step
 * as fields change. For a new appointment, it prefills the address and other fields from a work
 * order or an account loaded through the "what" reference.
 */
using MobileCrm.Controllers.Activity;
using MobileCrm.Salesforce.Common.Controllers;
using MobileCrm.Salesforce.Common.Model;
using MobileCrm.Salesforce.Service.Model;
using Renvaren.UI;

namespace MobileCrm.Salesforce.Service.Controllers
{
	public class ServiceAppointmentForm : SalesforceActivityForm<ServiceAppointment>
	{
		/// <summary>
		/// One static instance is shared by every form; it maps the start, end and duration field
		/// names used here.
		/// </summary>
		private static readonly ActivityScheduledDateController ScheduledDateController = new ActivityScheduledDateController(null, "schedstarttime", "schedendtime", "durationinminutes", null);
		protected override void OnDetailViewItemChanged(IDetailItem item)
		{
			// The first detail view is the one passed for the date field updates.
			ScheduledDateController.UpdateDateFields(item, Entity, IsLoaded, DetailViews[0]);
			base.OnDetailViewItemChanged(item);
		}

		protected sealed override void OnWhatIdLoaded(SalesforceEntity value)
		{
			if (Entity.IsNew && value != null)
			{
				if (value.EntityName == "sf_workorder")
				{
					SalesforceEntity.CopyAddress(null, value, Entity, null, true);
					// The arrays are read as source and target name pairs. For example, the work
					// order's startdate fills schedstarttime and its enddate fills schedendtime.
					SalesforceEntity.CopyProperties(value, Entity, false, new[] { "accountid", "accountid", "contactid", "contactid", "serviceterritoryid", "serviceterritoryid" });
					SalesforceEntity.CopyProperties(value, Entity, true, new[] { "startdate", "schedstarttime", "enddate", "schedendtime", "subject", "subject" });
				}

				if (value.EntityName == "sf_account")
				{
					SalesforceEntity.CopyAddress("shipping", value, Entity, string.Empty, true);
					SalesforceEntity.CopyAddress("billing", value, Entity, string.Empty, false);
				}
			}
			

			base.OnWhatIdLoaded(value);
		}
	}
}
