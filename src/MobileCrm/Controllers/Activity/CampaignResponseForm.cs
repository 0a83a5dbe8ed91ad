/*
 * Activity form for campaign responses that turns off automatic date-field updates. When it is
 * opened regarding an account, contact or lead, that record goes into the customer list instead of
 * through the default relationship setup.
 */
using System.Collections.Generic;
using MobileCrm.Data;
using MobileCrm.UI;

namespace MobileCrm.Controllers.Activity
{
	public class CampaignResponseForm : ActivityForm
	{
		public CampaignResponseForm()
		{
			AutoUpdateDateFields = false;
		}

		protected override void InitializeRelationshipProperty(DynamicEntity result, Relationship relationship)
		{
			var target = relationship.Target;
			var targetEntity = target.EntityName;
			if (relationship.SourceProperty == "regardingobjectid")
			{
				if (targetEntity == "account" || targetEntity == "contact" || targetEntity == "lead")
				{
					var customer = result.TryGetValue<IList<IReference>>("customer");
					// With no customer list, the target is not stored, yet the base setup is still
					// skipped.
					if (customer != null)
						customer.Add(target);
					return;
				}
			}

			base.InitializeRelationshipProperty(result, relationship);
		}
	}
}
