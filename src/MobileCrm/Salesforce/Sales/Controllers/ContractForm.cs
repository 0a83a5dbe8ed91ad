/*
 * Edit form for a contract that adds Create Quote and Create Order commands, each opening a new
 * record linked back through its "contractid" field. Choosing an account loads it and copies its
 * billing address onto the contract. Choosing the customer-signed contact copies that contact's
 * title.
 */
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.Salesforce.Common.Model;
using MobileCrm.Salesforce.Sales.Model;
using MobileCrm.UI;
using MobileCrm.Salesforce.Common.Controllers;

namespace MobileCrm.Salesforce.Sales.Controllers
{
	public class ContractForm : SalesforceEntityForm<Contract>
	{
		protected override void InitializeCommand(string configuration)
		{
			base.InitializeCommand(configuration);

			m_statusCommand.ReplaceCommand(new CreateAssociatedEntityCommand(
				"CreateQuote",
				"sf_quote",
				"contractid",
				() => Entity));

			m_statusCommand.ReplaceCommand(new CreateAssociatedEntityCommand(
				"CreateOrder",
				"sf_order",
				"contractid",
				() => Entity));
		}

		protected override void OnDetailViewItemChanged(IDetailItem item)
		{
			switch (item.Name) {
				case "accountid":
					// The address copy runs in the load callback, so it happens only once the
					// account record has actually loaded.
					EntityManager.TryLoadReferencePropertyAsync<Account>(this, "accountid", Entity, null, account => {
						Entity.AccountId = account;
						SalesforceEntity.CopyAddress("billing", account, Entity, "billing");
					});
					break;
				case "customersignedid":
					// The title is left alone during the initial load, so an existing contract
					// keeps its stored title.
					if (IsLoaded) {
						if (item.Value == null) {
							Entity.TrySetValue("customersignedtitle", null);
						} else {
							EntityManager.TryLoadReferencePropertyAsync<Contact>(this, "customersignedid", Entity, null, contact => {
								Entity.TrySetValue("customersignedtitle", contact.Title);
							});
						}
					}
					break;
			}
			base.OnDetailViewItemChanged(item);
		}

		protected override void ApplyFormBusinessRules()
		{
			// A new contract whose status is already filled in cannot change it; saved contracts,
			// or new ones with an empty status, can.
			this.TrySetPropertyEnabled("status", string.IsNullOrEmpty(Entity.StatusSF) || !Entity.IsNew);
			if (!this.IsAccountFilteringDisabled()) {
				DetailViews.TrySetExtraFilterOnLookup("customersignedid", "sf_contact",
					() => Contact.GetFetchAllForAccount(Entity.AccountId), true);
			}
		}
	}
}
