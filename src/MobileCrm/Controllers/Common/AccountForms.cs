/*
 * Account detail and edit forms; the edit form seeds the entity from options and then fills
 * telephone1.
 */
using System.Collections.Generic;
using MobileCrm.Data;
using Renvaren.UI;
using MobileCrm.Model;
using MobileCrm.UI.AddressBook;
using MobileCrm.UI;

namespace MobileCrm.Controllers.Common
{
	public class AccountDetail : DynamicEntityDetailForm<Account>
	{
	}

	public class AccountForm : DynamicEntityForm<Account>
	{
		protected override void Load(Dictionary<string, object> options)
		{
			// This runs before base.Load so that the loaded form sees the seeded values.
			ExternalContactForm.InitializeEntityFromOptions(this.Entity, options);
			base.Load(options);

			InitProperty(options, "telephone1");
		}
	}
}
