/*
 * Edit form for an order that can start from a parent quote or contract. On load, a new order
 * copies the parent's data through a chain of reference loads. If both parents are present, the
 * quote wins. Account and contract changes keep each other consistent, and the form rules lock or
 * reveal fields based on status and whether a quote or contract is set.
 */
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.Salesforce.Common.Controllers;
using MobileCrm.Salesforce.Common.Model;
using MobileCrm.Salesforce.Sales.Model;
using MobileCrm.UI;
using System.Collections.Generic;

namespace MobileCrm.Salesforce.Sales.Controllers
{
	public class OrderForm : SalesMasterEntityForm<Order, OrderProduct, OrderProductForm>
	{
		bool _isNewWithContract;
		bool _isNewWithQuote;

		protected override void Load(Dictionary<string, object> options)
		{
			// These flags are computed before base.Load, from either an already-set reference or
			// an init property passed in options.
			_isNewWithQuote = Entity.IsNew && (
				Entity.QuoteID != null || HasInitPropertyInOptions(options, "quoteid"));
			_isNewWithContract = Entity.IsNew && (
				Entity.ContractId != null || HasInitPropertyInOptions(options, "contractid"));

			base.Load(options);

			if (Entity.IsNew) {
				if (_isNewWithQuote) {
					InitializeFromParentQuoteAsync();
				} else if (_isNewWithContract) {
					InitializeFromParentContractAsync();
				}
			}
		}

		void InitializeFromParentContractAsync()
		{
			this.TryLoadReferencePropertyAsync<Contract>("contractid", null, null, contract => {
				// The contract's account is loaded into the order, and the order is initialized
				// from the contract.
				this.TryLoadReferencePropertyAsync<Account>("accountid", contract, _ => Entity.InitializeFromSourceEntity(contract), account => Entity.AccountId = account, null, true);
			});
		}

		void InitializeFromParentQuoteAsync()
		{
			// The chain runs quote, then its opportunity, then that opportunity's account; the
			// order is initialized from the quote, and the account is also written back onto the
			// quote.
			this.TryLoadReferencePropertyAsync<Quote>("quoteid", null, null, quote => {
				Entity.OpportunityId = quote.OpportunityId;
				this.TryLoadReferencePropertyAsync<Opportunity>("opportunityid", quote, null, oppty => {
					Entity.OpportunityId = oppty;
					Entity.AccountId = oppty.AccountId;
					this.TryLoadReferencePropertyAsync<Account>("accountid", oppty, _ => Entity.InitializeFromSourceEntity(quote), account => {
						Entity.AccountId = quote.AccountId = account;
					});
				});
			});
		}

		protected override void OnDetailViewItemChanged(IDetailItem item)
		{
			//sometimes when opening the form the item.Value was not set, so check for IsLoaded
			if (IsLoaded || Entity.IsNew) {
				switch (item.Name) {
					case "accountid":
						// Clearing the account after load also clears the contract, because a
						// contract belongs to an account.
						if (Entity.AccountId == null && IsLoaded) {
							Entity.ContractId = null;
						}
						if (Entity.AccountId != null) {
							if (Entity.ContractId != null) {
								// A contract whose account differs from the newly chosen one is
								// cleared.
								EntityManager.LoadReferencedEntityAsync<Contract>(Entity.IsOnline, Entity.ContractId, result => {
									if (result.CheckSuccess(false, true, false) && result.HasValue) {
										var contract = result.GetValue<Contract>();
										if (!Reference.Compare(Entity.AccountId, contract.AccountId))
											Entity.ContractId = null;
									}
								}, true);
							}
							// Addresses are copied only after the account reference has loaded.
							EntityManager.TryLoadReferencePropertyAsync<Account>(this, "accountid", Entity, null, result => Entity.CopyAddresses());
						}
						break;
					case "contractid":
						if (Entity.ContractId != null) {
							// Choosing a contract sets the order's account, and its pricebook when
							// the contract's pricebook differs.
							this.TryLoadReferencePropertyAsync<Contract>("contractid", null, null, contract => {
								Entity.AccountId = contract.AccountId;
								if (!Reference.Compare(Entity.PricebookId, contract.Pricebook2Id))
									Entity.PricebookId = contract.Pricebook2Id;
							});
						}
						break;
				}
			}
			base.OnDetailViewItemChanged(item);
		}

		protected override void ApplyFormBusinessRules()
		{
			this.TrySetPropertyEnabled("status", Entity.IsCreatedOnServer);
			this.TrySetPropertiesRequired(!Entity.IsNew, "status");
			// Contract and account are both required only while neither is set; choosing either
			// one satisfies the rule.
			this.TrySetPropertiesRequired(Entity.ContractId == null && Entity.AccountId == null, "contractid", "accountid");
			// Account and opportunity become read-only once the order is Activated or came from a
			// quote.
			this.TrySetPropertiesEnabled(Entity.StatusSF != "Activated" && Entity.QuoteID == null, "accountid", "opportunityid");
			this.TrySetPropertyEnabled("contractid", Entity.StatusSF != "Activated");
			this.TrySetPropertyEnabled("quoteid", false);
			this.TrySetPropertyVisible("quoteid", Entity.QuoteID != null);
			// An Activated order with no contract hides the contract field.
			this.TrySetPropertyVisible("contractid", Entity.ContractId != null || Entity.StatusSF != "Activated");
			this.TrySetPropertyEnabled("pricebook2id", Entity.CanSelectPricebook);
			if (!this.IsAccountFilteringDisabled()) {
				DetailViews.TrySetExtraFilterOnLookup("contractid", "sf_contract",
					() => Contract.GetFetchAllForAccount(Entity.AccountId), true);
				const string customerAuthorizedById = "customerauthorizedbyid";
				DetailViews.TrySetExtraFilterOnLookup(customerAuthorizedById, "sf_contact",
					delegate { return Contact.GetFetchAllForAccount(Entity.AccountId); }, true);
			}
		}
	}
}
