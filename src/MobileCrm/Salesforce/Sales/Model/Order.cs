/*
 * Order master record with OrderProduct detail rows stored under "sf_orderitem". Any change to
 * those rows recomputes TotalAmount from the line prices. New orders default to "Draft" status.
 * Once the status is "Activated", the child rows are not editable by state, and validation flags
 * any added or deleted line. When the order is created from a quote, the quote's opportunity
 * reference is copied as well.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using MobileCrm.Data;
using MobileCrm.Data.WebService.Salesforce;
using MobileCrm.Model;
using MobileCrm.Salesforce.Common.Model;

namespace MobileCrm.Salesforce.Sales.Model
{
	public class Order : SalesMasterEntity<OrderProduct>
	{
		public const string DefaultStatusSFValue = "Draft";

		public Order() : base(OrderSchema.EntityName)
		{
		}

		public decimal? TotalAmount
		{
			get => TryGetValue<decimal?>(OrderSchema.TotalAmount);
			set => TrySetValue(OrderSchema.TotalAmount, value);
		}

		public IReference ContractId
		{
			get => TryGetValue<IReference>(OrderSchema.ContractId);
			set => TrySetValue(OrderSchema.ContractId, value);
		}

		public string StatusSF
		{
			get => TryGetValue<string>(OrderSchema.Status);
			set => TrySetValue(OrderSchema.Status, value);
		}

		public IReference QuoteID
		{
			get => TryGetValue<IReference>(OrderSchema.QuoteID);
			set => TrySetValue(OrderSchema.QuoteID, value);
		}

		public IReference OpportunityId
		{
			get => TryGetValue<IReference>(OrderSchema.OpportunityId);
			set => TrySetValue(OrderSchema.OpportunityId, value);
		}

		#region SalesMasterEntity overrides

		protected override string DetailEntityName => "sf_orderitem";
		protected override string DetailEntityLookupName => "orderid";

		protected override void ChildrenCollectionChanged(object sender, ListChangedEventArgs e)
		{
			this.HandleChildrenCollectionChanged<OrderProduct>(sender, e, CalculateTotalAmount);
			base.ChildrenCollectionChanged(sender, e);
		}

		#endregion

		private void CalculateTotalAmount()
		{
			TotalAmount = CalculateTotalPrice();
		}

		/// <summary>
		/// Before detail rows are loaded, the pricebook can be chosen. For an order tied to a
		/// contract, metadata must also contain the pricebook field.
		/// </summary>
		public override bool CanSelectPricebook => !HasDetailEntitiesLoaded && (ContractId == null || Meta.FindProperty(OrderSchema.Pricebook2Id) != null);
		public override bool IsChildrenEditableByState => StatusSF != "Activated";

		public override ICollection<EntityValidationResult> Validate(
			ICollection<EntityValidationResult> previousResults = null)
		{
			if (StatusSF == "Activated")
			{
				var itemCollection = DetailCollection;
				// Any deleted row counts as a change at once. Otherwise the loop stops at the
				// first new row. Edits to rows that already exist are not counted.
				var hasChanged = itemCollection.Deleted != null && itemCollection.Deleted.Count > 0;
				for (var i = 0; !hasChanged && i < DetailCollection.Count; i++)
				{
					if (itemCollection[i].IsNew)
					{
						hasChanged = true;
					}
				}

				if (hasChanged)
				{
					if (previousResults == null) previousResults = new List<EntityValidationResult>();
					previousResults.Add(new EntityValidationResult("Alert.CannotModifyChildCollection", null));
				}
			}

			return base.Validate(previousResults);
		}

		protected override void CopyStandardReferences(SalesforceEntity sourceEntity)
		{
			base.CopyStandardReferences(sourceEntity);

			// Only a quote source adds the opportunity reference; any other source gets just the
			// base references.
			var quote = sourceEntity as Quote;
			if (quote != null)
				OpportunityId = quote.OpportunityId;
		}

		public override void InitializeNewEntity(Guid? id = null)
		{
			base.InitializeNewEntity(id);

			// The status is filled only when it is null or empty, so a value already set during
			// initialization is kept.
			if (string.IsNullOrEmpty(StatusSF)) StatusSF = DefaultStatusSFValue;
		}
	}
}
