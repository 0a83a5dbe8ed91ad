/*
 * Edit form for an opportunity that keeps it in step with its synced quote. The remembered synced
 * quote is set on load and compared on save. When the two differ, the opportunity is synced to the
 * new quote before saving. When the quote is unchanged but line items were edited, changes are
 * pushed to the quote, either by the server when online or by a local two-way sync offline.
 * Loading can also pull line-item discounts from the quote, and a stage change applies the
 * matching stage record.
 */
using System;
using MobileCrm.Salesforce.Common.Model;
using MobileCrm.Salesforce.Sales.Model;
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.Salesforce.Common.Controllers;
using MobileCrm.UI;
using System.Collections.Generic;

namespace MobileCrm.Salesforce.Sales.Controllers
{
	public class OpportunityForm : SalesMasterEntityForm<Opportunity, OpportunityProduct, OpportunityProductForm>
	{
		/// <summary>
		/// Holds the synced quote as of load or the last successful save; Save compares it with the
		/// current value to tell whether the user picked a different quote.
		/// </summary>
		IReference _lastSyncedQuoteId;

		protected override void InitializeCommand(string configuration)
		{
			base.InitializeCommand(configuration);

			m_statusCommand.ReplaceCommand(
				new CreateAssociatedEntityCommand(
					"CreateQuote",
					"sf_quote",
					"opportunityid",
					() => Entity));
		}

		protected override void Load(Dictionary<string, object> options)
		{
			base.Load(options);
			_lastSyncedQuoteId = Entity.SyncedQuoteID;

			// Matching quote and opportunity lines are paired by IsMatchingDetailItem. Only
			// differing discounts are copied and repriced. Either mismatch callback raises the
			// warning but does not stop the copy.
			if (Entity.IsDiscountUpdateFromQuoteNeeded) {
				EntityManager.LoadReferencedEntityAsync<Quote>(Entity.IsOnline, Entity.SyncedQuoteID, result => {
					if (result.CheckSuccess(false, false, false) && result.HasValue) {
						bool hasSyncProblems = false;
						SalesMasterEntity<OpportunityProduct>.SynchronizeDetailItems<QuoteProduct, OpportunityProduct>(result.GetValue<Quote>(), Entity,
							(QuoteProduct sourceEntity, OpportunityProduct targetEntity) => {
								return sourceEntity.IsMatchingDetailItem(targetEntity);
							}, (QuoteProduct sourceEntity, OpportunityProduct targetEntity) => {
								if (sourceEntity.Discount != targetEntity.Discount) {
									targetEntity.Discount = sourceEntity.Discount;
									targetEntity.CalculatePrices(false);
								}
							}, items => hasSyncProblems = true, items => hasSyncProblems = true);
						if (hasSyncProblems) Form.SayLocalizedText("FailedToSyncQuoteLineItemToOpportunity");
						// Totals are recalculated after the line changes; if that left the form
						// dirty, the result is saved at once so the pulled discounts are kept.
						Entity.Calculate();
						if (IsDirty) {
							EntityManager.SaveEntityAsync(Entity, saveResult => {
								if (saveResult.CheckSuccess()) IsDirty = false;
							});
						}
					}
				}, false);
			}
		}

		protected override void OnDetailViewItemChanged(IDetailItem item)
		{
			// Ignored until the form has loaded, so filling the fields on open does not reapply
			// the stage.
			if (IsLoaded && item.Name == "stagename") HandleStageNameChangeAsync();
			base.OnDetailViewItemChanged(item);
		}

		protected override void Save(Action continueWith)
		{
			// With quotes disabled, none of the quote sync logic applies.
			if (!Entity.AreQuotesEnabled) {
				base.Save(continueWith);
				return;
			}
			var isOnline = Entity.IsOnline;
			if (!Reference.Compare(_lastSyncedQuoteId, Entity.SyncedQuoteID)) {
				SyncOpportunityWithSelectedQuote(isSuccess => {
					if (isSuccess) {
						base.Save(() => {
							// The old value is captured before being overwritten, so the refresh
							// and cleanup below still reach the previously synced quote.
							var lastSyncedQuoteId = _lastSyncedQuoteId;
							_lastSyncedQuoteId = Entity.SyncedQuoteID;
							// Online, the save alone is enough and only the dependent forms of the
							// new and old quotes are refreshed; offline, the quote and the old
							// quote's cleanup must be saved locally.
							if (isOnline) {
								SalesEntitySynchronizer.RefreshDependentForms(Entity.SyncedQuoteID, lastSyncedQuoteId);
								continueWith();
							} else {
								// SyncOpportunityWithSelectedQuote assigns the loaded Quote object
								// to SyncedQuoteID, which is why this cast can succeed.
								var quote = Entity.SyncedQuoteID as Quote;
								if (quote != null) {
									EntityManager.SaveEntityAsync(quote, resultSaveQuote => {
										if (resultSaveQuote.CheckSuccess()) {
											SalesEntitySynchronizer.RefreshDependentForms(quote);
											if (lastSyncedQuoteId != null)
												SalesEntitySynchronizer.CleanupOldSyncedQuoteAsync(lastSyncedQuoteId, EntityManager,
													success => {
														SalesEntitySynchronizer.RefreshDependentForms(lastSyncedQuoteId);
														continueWith();
													}, false);
											else
												continueWith();
										}
									});
								} else continueWith();
							}
						});
					}
					else {
						continueWith();
					}
				});
			} else if (Entity.IsSyncedWithQuote && Entity.DetailCollection.IsDirty) {
				if (isOnline) {
					base.Save(() => {
						SalesEntitySynchronizer.RefreshDependentForms(Entity.SyncedQuoteID);
						continueWith();
					});
				} else {
					EntityManager.LoadReferencedEntityAsync<Quote>(Entity.IsOnline, Entity.SyncedQuoteID, result => {
						if (result.CheckSuccessWithValue(false, false)) {
							var quote = result.GetValue<Quote>();
							try {
								// Both directions are synced in memory first; the quote is saved
								// before the opportunity.
								quote.SyncWithOpportunity(Entity, true);
								Entity.SyncWithQuote(quote, true);
							} catch (Exception ex) {
								Form.SayError(ex);
								return;
							}
							EntityManager.SaveEntityAsync(quote, resultSaveQuote => {
								if (resultSaveQuote.CheckSuccess()) {
									SalesEntitySynchronizer.RefreshDependentForms(quote);
									base.Save(continueWith);
								}
							});
						}
					}, false);
				}
			} else {
				base.Save(continueWith);
			}
		}

		void HandleStageNameChangeAsync()
		{
			// The stage record is looked up by matching its "apiname" to the chosen stage name.
			if (Entity.CanApplyStageName) {
				var stageName = Entity.StageName;
				if (stageName == null) return;
				EntityManager.LoadReferencedEntityAsync<OpportunityStage>(Entity.IsOnline, new Data.FetchXml.Fetch(Data.Metadata.TryGetEntity("sf_opportunitystage")) { Entity = { Filter = new Data.FetchXml.Filter("apiname", stageName) } }, OpportunityStageLoadCompleted);
			}
		}

		private void SyncOpportunityWithSelectedQuote(Action<bool> continueWith)
		{
			// Clearing the synced quote only needs the previously synced quote cleaned up; its
			// success flag goes straight to the caller.
			if (Entity.SyncedQuoteID == null) SalesEntitySynchronizer.CleanupOldSyncedQuoteAsync(_lastSyncedQuoteId, EntityManager, continueWith, Entity.IsOnline);
			else EntityManager.LoadReferencedEntityAsync<Quote>(Entity.IsOnline, Entity.SyncedQuoteID, resultLoadQuote => {
				if (!resultLoadQuote.CheckSuccessWithValue(false, false)) {
					continueWith(false);
					return;
				}
				var quote = resultLoadQuote.GetValue<Quote>();
				// IsSyncing is set on the quote before SyncQuoteWithOppty runs; the new quote is
				// stored only when that sync succeeds.
				quote.IsSyncing = true;
				var success = SalesEntitySynchronizer.SyncQuoteWithOppty(quote, Entity, Form);
				if (success) Entity.SyncedQuoteID = quote;
				continueWith(success);
			}, false);
		}

		void OpportunityStageLoadCompleted(EntityManager.Result result)
		{
			if (result.CheckSuccessWithValue(false, false))
				Entity.SetOpportunityStage((OpportunityStage)result.Value);
		}

		protected override void ApplyFormBusinessRules()
		{
			this.TrySetPropertyEnabled("pricebook2id", Entity.CanSelectPricebook);
			this.TrySetPropertyEnabled("amount", Entity.CanEditAmount);
			this.TrySetPropertyEnabled("probability", Entity.CanSetProbability);
			this.TrySetPropertyVisible("syncedquoteid", Entity.AreQuotesEnabled);
		}
	}
}
