/*
 * Models an opportunity as a master record whose detail rows are OpportunityProduct line items.
 * Field edits and changes to the line item collection drive recalculation: Amount becomes the
 * total of the line prices, ExpectedAmount becomes Amount times Probability as a percentage, and
 * HasOpportunityLineItem records whether any lines exist. Stage data can be copied in from an
 * OpportunityStage. SyncWithQuote links the opportunity to a quote, fills whichever side lacks the
 * pricebook, opportunity or account reference, and can replace the line items with copies of the
 * quote's products. The Can... flags combine these fields with metadata to decide what may be
 * edited.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Data.WebService.Salesforce;
using MobileCrm.Model;
using MobileCrm.Salesforce.Common.Model;


namespace MobileCrm.Salesforce.Sales.Model
{
	public class Opportunity : SalesMasterEntity<OpportunityProduct>
	{
		public Opportunity() : base(OpportunitySchema.EntityName)
		{
		}

		public double? Probability
		{
			get => TryGetValue<double?>(OpportunitySchema.Probability);
			set => TrySetValue(OpportunitySchema.Probability, value);
		}

		public string ForecastCategory
		{
			get => TryGetValue<string>(OpportunitySchema.ForecastCategory);
			set => TrySetValue(OpportunitySchema.ForecastCategory, value);
		}

		public string StageName
		{
			get => TryGetValue<string>(OpportunitySchema.StageName);
			set => TrySetValue(OpportunitySchema.StageName, value);
		}

		public string ForecastCategoryName
		{
			get => TryGetValue<string>(OpportunitySchema.ForecastCategoryName);
			set => TrySetValue(OpportunitySchema.ForecastCategoryName, value);
		}

		public bool? IsClosed
		{
			get => TryGetValue<bool?>(OpportunitySchema.IsClosed);
			set => TrySetValue(OpportunitySchema.IsClosed, value);
		}

		public DateTime? CloseDate
		{
			get => TryGetValue<DateTime?>(OpportunitySchema.CloseDate);
			set => TrySetValue(OpportunitySchema.CloseDate, value);
		}

		public bool? IsWon
		{
			get => TryGetValue<bool?>(OpportunitySchema.IsWon);
			set => TrySetValue(OpportunitySchema.IsWon, value);
		}

		public bool? HasOpportunityLineItem
		{
			get => TryGetValue<bool?>(OpportunitySchema.HasOpportunityLineItem);
			set => TrySetValue(OpportunitySchema.HasOpportunityLineItem, value);
		}

		public decimal? ExpectedAmount
		{
			get => TryGetValue<decimal?>(OpportunitySchema.ExpectedRevenue);
			set => TrySetValue(OpportunitySchema.ExpectedRevenue, value);
		}

		public decimal? Amount
		{
			get => TryGetValue<decimal?>(OpportunitySchema.Amount);
			set => TrySetValue(OpportunitySchema.Amount, value);
		}

		/// <summary>
		/// The sync state comes only from whether SyncedQuoteID holds a reference; no separate flag
		/// is stored.
		/// </summary>
		public bool IsSyncedWithQuote => SyncedQuoteID != null;

		public IReference SyncedQuoteID
		{
			get => TryGetValue<IReference>(OpportunitySchema.SyncedQuoteID);
			set => TrySetValue(OpportunitySchema.SyncedQuoteID, value);
		}

		public string LeadSource
		{
			get => TryGetValue<string>(OpportunitySchema.LeadSource);
			set => TrySetValue(OpportunitySchema.LeadSource, value);
		}

		/// <summary>
		/// A null HasOpportunityLineItem counts as having no items, so the pricebook stays
		/// selectable until a line item is recorded or detail rows are loaded.
		/// </summary>
		public override bool CanSelectPricebook => HasOpportunityLineItem != true && !HasDetailEntitiesLoaded;
		public bool CanEditAmount => HasOpportunityLineItem != true && !HasDetailEntitiesLoaded;
		public bool CanSetProbability => !string.IsNullOrEmpty(StageName);
		/// <summary>
		/// Both fields must be enabled in metadata and both values present. When this is false,
		/// CalculateExpectedAmount leaves the previous expected amount untouched.
		/// </summary>
		public bool CanCalculateExpectedAmount => AreFieldsEnabled(OpportunitySchema.Amount, OpportunitySchema.Probability) && Amount.HasValue && Probability.HasValue;
		/// <summary>
		/// The stage can be applied only when a stage name is set, the field is enabled, and the
		/// stage entity exists in metadata.
		/// </summary>
		public bool CanApplyStageName => StageName != null && IsFieldEnabled(OpportunitySchema.StageName) && Metadata.TryGetEntity(OpportunityStageSchema.EntityName) != null;
		public bool AreQuotesEnabled => Metadata.IsEntityEnabled(QuoteSchema.EntityName);

		/// <summary>
		/// True only when quotes are enabled, the record is offline, it is synced to a quote, the
		/// line item metadata has no discount field, and line items exist or are loaded.
		/// </summary>
		public bool IsDiscountUpdateFromQuoteNeeded
		{
			get
			{
				return
					AreQuotesEnabled 
					&& !IsOnline
					&& IsSyncedWithQuote
					&& !OpportunityProduct.IsDiscountSynchronizedWithSalesforce
					&& (HasOpportunityLineItem == true || HasDetailEntitiesLoaded);
			}
		}

		private void CalculateExpectedAmount()
		{
			if (CanCalculateExpectedAmount)
			{
				// Probability is a percentage, so Amount 2000 with Probability 25 gives 2000 * (25
				// / 100) = 500.
				ExpectedAmount = Amount * (Convert.ToDecimal(Probability) / 100);
			}
		}

		public void SetOpportunityStage(OpportunityStage stage)
		{
			if (stage != null)
			{
				ForecastCategory = stage.ForecastCategory;
				ForecastCategoryName = stage.ForecastCategoryName;
				IsClosed = stage.IsClosed;
				IsWon = stage.IsWon;
				// The forecast and closed/won values are copied even when null, but a null default
				// probability keeps the current Probability.
				if (stage.DefaultProbability != null) Probability = stage.DefaultProbability;
			}
		}

		private void HandleAddDeleteProduct()
		{
			// Called on add and delete, so the flag follows the live row count; an empty
			// collection sets it to false.
			HasOpportunityLineItem = DetailCollection.Count > 0;
		}

		private void CalculateTotalAmount()
		{
			Amount = CalculateTotalPrice();
		}

		public void Calculate()
		{
			// The order matters: the expected amount is derived from the total computed just
			// before it.
			CalculateTotalAmount();
			CalculateExpectedAmount();
		}

		public void UnsyncWithQuote(Quote quote)
		{
			// The link is cleared only when it points to the given quote; a link to any other
			// quote is left in place.
			if (SyncedQuoteID != null && SyncedQuoteID.Compare(quote))
			{
				SyncedQuoteID = null;
			}
		}

		public void SyncWithQuote(Quote quote, bool updateItems)
		{
			// All three conflict checks run before any field is assigned, so a mismatch throws
			// without changing either record. A null reference on the quote side is not treated as
			// a conflict.
			if (quote.OpportunityId != null && !quote.OpportunityId.Compare(this))
				throw new InvalidOperationException("Cannot sync Opportunity with a quote associated with different Opportunity.");
		

			if (quote.PricebookId != null && !quote.PricebookId.Compare(PricebookId))
				throw new InvalidOperationException("Cannot sync Opportunity with a quote associated with different Pricebook.");


			if (quote.AccountId != null && !quote.AccountId.Compare(AccountId))
				throw new InvalidOperationException("Cannot sync Opportunity with a quote associated with different Account.");
		
			// After the checks, each null reference is filled from the other side. For example, a
			// quote with no pricebook receives the opportunity's pricebook. If both sides are
			// null, the reference stays null.
			if (PricebookId == null)
			{
				PricebookId = quote.PricebookId;
			}

			if (quote.PricebookId == null)
			{
				quote.PricebookId = PricebookId;
			}

			if (quote.OpportunityId == null)
			{
				quote.OpportunityId = this;
			}

			if (quote.AccountId == null)
			{
				quote.AccountId = AccountId;
			}

			if (AccountId == null)
			{
				AccountId = quote.AccountId;
			}

			SyncedQuoteID = quote;

			quote.IsSyncing = true;

			// The existing lines are marked as throw-away local records and removed. ToList takes
			// a snapshot first, because the collection is modified inside the loop.
			if (updateItems)
			{
				foreach (var item in DetailCollection.ToList())
				{
					item.MarkAsLocalRecord(StatusInfo.ThrowAwayLocalRecord);
					DetailCollection.Remove(item);
				}

				foreach (var  quoteProduct in quote.DetailCollection.ToList())
				{
					// detach relation between quote product and quote, for later use
					var detachedQuoteProduct = quote.DetailCollection.CreateNew();
					detachedQuoteProduct.MergeFrom(quoteProduct);

					// The original product is swapped for its copy in the quote's collection,
					// while the original is used below as the source for the new line.
					quote.DetailCollection.Remove(quoteProduct);
					quote.DetailCollection.Add(detachedQuoteProduct);

					// Create opportunity line items
					var oppProd = DetailCollection.CreateNew();
					// Each copied line points to this opportunity and is marked as a throw-away
					// local record before its prices are recalculated.
					oppProd.MergeFrom(quoteProduct);
					oppProd.ParentId = this; // Opportunity
					oppProd.MarkAsLocalRecord(StatusInfo.ThrowAwayLocalRecord);

					// calculate fields
					oppProd.CalculatePrices(false);

					DetailCollection.Add(oppProd);
				}

				// Totals are recomputed once, after all the lines have been replaced.
				Calculate();
			}

		}

		#region SalesMasterEntity overrides

		protected override string DetailEntityName => "sf_opportunitylineitem";
		protected override string DetailEntityLookupName => "opportunityid";

		protected override void OnDynamicPropertyChanged(string propertyName)
		{
			switch (propertyName)
			{
				// Only these two inputs trigger recalculation. ExpectedRevenue is not in the list,
				// so setting ExpectedAmount does not re-enter this case.
				case OpportunitySchema.Probability:
				case OpportunitySchema.Amount:

					CalculateExpectedAmount();

					break;
			}

			base.OnDynamicPropertyChanged(propertyName);
		}

		protected override void ChildrenCollectionChanged(object sender, ListChangedEventArgs e)
		{
			// Every list change recomputes the totals; added or deleted rows also refresh the line
			// item flag first.
			this.HandleChildrenCollectionChanged<OpportunityProduct>(
				sender,
				e,
				() =>
				{
					if (e.ListChangedType == ListChangedType.ItemAdded || e.ListChangedType == ListChangedType.ItemDeleted)
					{
						HandleAddDeleteProduct();
					}

					CalculateTotalAmount();
					CalculateExpectedAmount();
				}
			);

			base.ChildrenCollectionChanged(sender, e);
		}

		#endregion

		/// <summary>
		/// A null account gives a fetch with no filter, which covers every opportunity.
		/// </summary>
		public static string GetFetchAllForAccount(IReference accountId)
		{
			var fetch = new Fetch(OpportunitySchema.EntityName);

			if (accountId != null)
			{
				fetch.Entity.Filter.Where(OpportunitySchema.AccountId, accountId.Id);
			}

			return fetch.Serialize();
		}



	}
}
