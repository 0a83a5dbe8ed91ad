/*
 * Passes the load options to ExternalContactForm.InitializeEntityFromOptions for the Account
 * entity before the base Salesforce form's Load runs, so anything that call writes is already on
 * the entity when the base load proceeds.
 */
namespace MobileCrm.Salesforce.Common.Controllers {
	using MobileCrm.Salesforce.Common.Model;
	using System.Collections.Generic;
	using MobileCrm;
	using MobileCrm.Data;
	using MobileCrm.UI.Controllers;
	using MobileCrm.UI;
	using Renvaren.Controls.CommonControls;
	using Renvaren.Controls.OutlookControls;
	using MobileCrm.UI.AddressBook;

	public class AccountForm : SalesforceEntityForm<Account> {

		protected override void Load(Dictionary<string, object> options) {
            ExternalContactForm.InitializeEntityFromOptions(Entity, options);
            base.Load(options);
        }
	}
}
