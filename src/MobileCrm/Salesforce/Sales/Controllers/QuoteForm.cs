/*
 * Drives the quote edit form. When a new quote loads, it takes defaults from a parent opportunity
 * or contract. Field changes keep the account, contract, contact details and addresses consistent.
 * Save and delete first update the parent opportunity's synced-quote link through
 * SalesEntitySynchronizer before the base operation runs. The account is held both on the entity
 * and on the "Oppty.accountid" detail item, and SetAccountId and GetAccountId keep the two in
 * step.
 */
using MobileCrm.Salesforce.Common.Controllers;
using MobileCrm.Salesforce.Common.Model;
using MobileCrm.Salesforce.Sales.Model;
using MobileCrm.Data;
using MobileCrm.UI;
using Renvaren.UI;
using System;
using System.Collections.Generic;

namespace MobileCrm.Salesforce.Sales.Controllers
{
    public class QuoteForm : SalesMasterEntityForm<Quote, QuoteProduct, QuoteProductForm>
    {
        /// <summary>
        /// Holds IsSyncing as it was while the form was still loading; Save compares it with the
        /// current value to detect a change of sync setting. It stays null if no "issyncing" change
        /// arrived before load finished.
        /// </summary>
        private bool? _isSyncingInitialValue;
        /// <summary>
        /// True for a new quote whose contract is already set or given as an init property; it
        /// locks the contract and account fields.
        /// </summary>
        private bool _isNewWithContract;
        /// <summary>
        /// True for a new quote whose opportunity is already set or given as an init property; it
        /// locks the opportunity and account fields.
        /// </summary>
        private bool _isNewWithOpportunity;

        protected override void InitializeCommand(string configuration)
        {
            base.InitializeCommand(configuration);
            // Replaces the status command with one that creates an order linked to this quote
            // through quoteid.
            m_statusCommand.ReplaceCommand(new CreateAssociatedEntityCommand(
                                                    "CreateOrder", "sf_order", "quoteid", () => Entity));
        }

        protected override void Load(Dictionary<string, object> options)
        {
            _isNewWithOpportunity = Entity.IsNew && (Entity.OpportunityId != null || HasInitPropertyInOptions(options, "opportunityid"));
            _isNewWithContract = Entity.IsNew && (Entity.ContractId != null || HasInitPropertyInOptions(options, "contractid"));
            base.Load(options);
            if (Entity.IsNew)
            {
                if (HasInitPropertyInOptions(options, "accountid"))
                    SetAccountId(GetInitProperty<IReference>(options, "accountid", null));

                // The opportunity wins over the contract when both are present. The parent is
                // loaded first, then its account if it has one, and only after that are the
                // quote's defaults copied from the parent.
                if (_isNewWithOpportunity)
                {
                    LoadReferencePropertyAsync<Opportunity>("opportunityid", null, null,
                        oppty =>
                        {
                            if (oppty.AccountId == null)
                                Entity.InitFromParentOpportunity();
                            else
                                LoadReferencePropertyAsync<Account>("accountid", oppty, accountResult => Entity.InitFromParentOpportunity(), null,
                                    stopOnFail: true, dialogOwner: true);
                        },
                        stopOnFail: true, dialogOwner: true);
                }
                else if (_isNewWithContract)
                {
                    LoadReferencePropertyAsync<Contract>("contractid", null, null,
                        contract =>
                        {
                            if (contract.AccountId == null)
                                Entity.InitFromParentContract();
                            else
                                LoadReferencePropertyAsync<Account>("accountid", contract, accountResult => Entity.InitFromParentContract(), account => SetAccountId(account),
                                    stopOnFail: true, dialogOwner: true);
                        },
                        stopOnFail: true, dialogOwner: true);
                }
            }
            else if (Entity.PricebookId == null && Entity.OpportunityId != null)
            {
                LoadReferencePropertyAsync<Opportunity>("opportunityid", null, null,
                    oppty =>
                    {
                        if (oppty.PricebookId != null)
                        {
                            Entity.PricebookId = oppty.PricebookId;
                            Form.SayLocalizedText("PricebookUpdateFromParentOpportunity");
                        }
                    },
                    stopOnFail: true, dialogOwner: true);
            }
        }

        protected override void OnDetailViewItemChanged(IDetailItem item)
        {
            // "Oppty.accountid" mirrors the entity's account. Choosing an opportunity while the
            // quote has no name gives the quote the opportunity's name.
            if (item.Name == "Oppty.accountid")
                Entity.AccountId = (IReference)item.Value;
            else if (item.Name == "opportunityid" && item.Value != null && string.IsNullOrEmpty(Entity.PrimaryName))
                Entity.TrySetValue("name", Entity.OpportunityId.PrimaryName);

            // During loading only the initial sync flag is captured; the dependent-field logic
            // below runs only for changes made after load.
            if (!IsLoaded)
            {
                if (item.Name == "issyncing")
                    _isSyncingInitialValue = Entity.IsSyncing;
            }
            else
            {
                switch (item.Name)
                {
                    case "accountid":
                    case "Oppty.accountid":
                        // A selected contract that belongs to a different account than the current
                        // one is cleared.
                        if (Entity.ContractId != null)
                            LoadReferencePropertyAsync<Contract>("contractid", null, null, contract =>
                                {
                                    if (Reference.Compare(GetAccountId(), contract.AccountId)) return;
                                    Entity.ContractId = null;
                                },
                                true, true);

                        //don't load account if already have values for billing and shipping addresses
                        if (!SalesforceEntity.IsAddressEmpty(Entity, "billing") && !SalesforceEntity.IsAddressEmpty(Entity, "shipping"))
                            break;

                        // The fetched account is applied through SetAccountId and its addresses
                        // are copied onto the quote.
                        EntityManager.LoadReferencedEntityAsync<Account>(Entity.IsOnline, Entity.AccountId, result =>
                            {
                                if (result.CheckSuccess() && result.HasValue)
                                {
                                    SetAccountId(result.GetValue<Account>());
                                    Entity.CopyAddresses();
                                }
                            });
                        break;

                    // Selecting an opportunity moves the quote to that opportunity's account.
                    case "opportunityid":
                        if (Entity.OpportunityId != null)
                            TryLoadReferencePropertyAsync<Opportunity>("opportunityid", null, null,
                                oppty => SetAccountId(oppty.AccountId), stopOnFail: true);
                        break;

                    // Selecting a contract moves the quote to that contract's account.
                    case "contractid":
                        if (Entity.ContractId != null)
                            TryLoadReferencePropertyAsync<Contract>("contractid", null, null,
                                contract => SetAccountId(contract.AccountId), stopOnFail: true);
                        break;

                    // Picking a contact copies its email, fax and primary phone, and adopts its
                    // account if it differs. Clearing the contact clears those three fields.
                    case "contactid":
                        if (Entity.ContactId != null)
                            TryLoadReferencePropertyAsync<Contact>("contactid", Entity, null,
                                contact =>
                                {
                                    Entity.Email = contact.Email;
                                    Entity.Fax = contact.Fax;
                                    Entity.Phone = contact.FindPrimaryPhoneNumber();
                                    
                                    if (!Reference.Compare(contact.AccountId, Entity.AccountId))
                                        SetAccountId(contact.AccountId);
                                }, stopOnFail: true);
                        else
                        {
                            Entity.Email = null;
                            Entity.Fax = null;
                            Entity.Phone = null;
                        }
                        break;
                }
            }

            // The base handler runs after the quote-specific updates.
            base.OnDetailViewItemChanged(item);
        }

        /// <summary>
        /// Writes the account to both the entity and the detail item so they stay equal.
        /// </summary>
        private void SetAccountId(IReference value)
        {
            Entity.AccountId = value;
            DetailViews.TrySetItemValue("Oppty.accountid", value);
        }

        private IReference GetAccountId()
        {
            // Falls back to the detail item when the entity has no account yet, so lookup filters
            // also see an account chosen only in the view.
            return Entity.AccountId ?? DetailViews.TryGetItemValue<IReference>("Oppty.accountid");
        }

        protected override void Delete()
        {
            // Before an offline quote synced with an opportunity is deleted, the opportunity's
            // SyncedQuoteID is cleared and saved. The quote is deleted in the save callback
            // whatever the save result, and the opportunity's open form is reloaded only when the
            // save succeeded.
            if (!Entity.IsOnline && Entity.IsSyncing == true && Entity.OpportunityId != null)
            {
                EntityManager.LoadReferencedEntityAsync<Opportunity>(Entity.IsOnline, Entity.OpportunityId, loadResult =>
                    {
                        if (loadResult.CheckSuccess() && loadResult.HasValue)
                        {
                            var oppty = (Opportunity)loadResult.Value;
                            oppty.SyncedQuoteID = null;
                            EntityManager.SaveEntityAsync(oppty, saveResult =>
                                {
                                    if (saveResult.CheckSuccess())
                                        SalesEntitySynchronizer.RefreshDependentForms(oppty);
                                    base.Delete();
                                });
                        }
                    }
                    );
                // Returning here keeps base.Delete from running before the opportunity has been
                // updated.
                return;
            }

            base.Delete();
        }

        protected override void Save(Action continueWith)
        {
            // Example: a quote loaded with IsSyncing false and switched to true gives true here,
            // so the sync runs. A quote that is still syncing is synced again on every save.
            bool syncSettingsChanged = _isSyncingInitialValue != Entity.IsSyncing;

            if (Entity.IsSyncing == true || syncSettingsChanged)
                SyncQuoteWithParentOpportunityAsync(success =>
                    {
                        // base.Save runs only after a successful sync with the opportunity.
                        if (success)
                        {
                            SalesEntitySynchronizer.RefreshDependentForms(Entity.OpportunityId);
                            base.Save(continueWith);
                        }
                    });
            else
                base.Save(continueWith);
        }

        /// <summary>
        /// Loads the parent opportunity and applies the quote's sync setting to it. It then saves
        /// the opportunity and, offline, unsyncs the quote that was synced before.
        /// </summary>
        private void SyncQuoteWithParentOpportunityAsync(Action<bool> continueWith)
        {
            if (Entity.OpportunityId != null)
            {
                EntityManager.LoadReferencedEntityAsync<Opportunity>(Entity.IsOnline, Entity.OpportunityId, resultLoadOppty =>
                    {
                        if (!resultLoadOppty.CheckSuccessWithValue())
                        {
                            continueWith(false);
                            return;
                        }

                        var oppty = resultLoadOppty.GetValue<Opportunity>();
                        // Read before the sync call so SaveSyncedOpportunityAsync can compare it
                        // with the value afterwards.
                        var oldSyncedQuoteId = oppty.SyncedQuoteID;

                        if (SalesEntitySynchronizer.SyncQuoteWithOppty(Entity, oppty, Form))
                            SalesEntitySynchronizer.SaveSyncedOpportunityAsync(oppty, oldSyncedQuoteId, EntityManager, continueWith);
                        else
                            continueWith(false);
                    });
            }
        }

        protected override void ApplyFormBusinessRules()
        {
            if (Entity != null)
            {
                // The opportunity is always required.
                this.TrySetPropertiesRequired(true, "opportunityid");
                this.TrySetPropertyEnabled("opportunityid", Entity.CanChangeOpportunityId && !_isNewWithOpportunity);
                this.TrySetPropertyEnabled("contractid", !_isNewWithContract);

                // The account stays locked when the quote was created from an opportunity or a
                // contract, and the same rule covers the view's "Oppty.accountid" item.
                var isAccountIdEditable = Entity.CanChangeAccountId && !_isNewWithOpportunity && !_isNewWithContract;
                this.TrySetPropertyEnabled("accountid", isAccountIdEditable);
                this.TrySetItemEnabled("Oppty.accountid", isAccountIdEditable);
                this.TrySetPropertyEnabled("issyncing", Entity.CanSyncWithOpportunity);
                this.TrySetPropertyEnabled("pricebook2id", Entity.CanSelectPricebook);

                // Unless account filtering is disabled, the contract, contact and opportunity
                // lookups list only records of the current account. The lambdas call GetAccountId
                // each time they run, so later account changes apply.
                if (!this.IsAccountFilteringDisabled())
                {
                    DetailViews.TrySetExtraFilterOnLookup("contractid", "sf_contract", () => Contract.GetFetchAllForAccount(GetAccountId()));
                    DetailViews.TrySetExtraFilterOnLookup("contactid", "sf_contact", () => Contact.GetFetchAllForAccount(GetAccountId()));
                    DetailViews.TrySetExtraFilterOnLookup("opportunityid", "sf_opportunity", () => Opportunity.GetFetchAllForAccount(GetAccountId()));
                }
            }
        }

        protected sealed override void RunMobileReport(FormCommand command, Func<DynamicEntity> attachmentCreator = null, string reportName = null)
        {
            // When sf_quotedocument is enabled and no creator is given, CreateQuotePdfEntity
            // becomes the attachment creator.
            if (attachmentCreator == null && Metadata.IsEntityEnabled("sf_quotedocument"))
                attachmentCreator = CreateQuotePdfEntity;

            // The report name is always the quote's primary name plus a yyMMdd_HHmmss stamp of the
            // local time, and it replaces any reportName passed in.
            base.RunMobileReport(command, attachmentCreator, string.Format("{0} {1:yyMMdd_HHmmss}", Entity.PrimaryName, DateTime.Now));
        }

        private DynamicEntity CreateQuotePdfEntity()
        {
            // Creates a new sf_quotedocument record typed as QuotePdf and fills it from this
            // quote.
            var quotePdf = (QuotePdf)(DynamicRepository.GetInstance("sf_quotedocument", typeof(QuotePdf), false).CreateNewInstance());
            quotePdf.FillFromQuote(Entity);
            return quotePdf;
        }
    }
}
