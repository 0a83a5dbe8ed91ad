/*
 * Wraps a contract record stored under the entity name "sf_contract" and gives typed access to its
 * dynamic fields. New records get a "Draft" status when none is set. Validation adds an alert for
 * a contract term of zero or less. Whenever the term or the start date changes, the end date is
 * recomputed from them. A static helper builds a serialized fetch for contracts, filtered by
 * account when one is given.
 */
using System;
using System.Collections.Generic;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Salesforce.Common.Model;

namespace MobileCrm.Salesforce.Sales.Model
{
	public class Contract : SalesforceEntity
	{
		private const string DefaultStatusSFValue = "Draft";

		public Contract() : base("sf_contract")
		{
		}

		public IReference AccountId
		{
			get => TryGetValue<IReference>(ContractSchema.AccountId);
			set => TrySetValue(ContractSchema.AccountId, value);
		}
		
		public IReference Pricebook2Id
		{
			get => TryGetValue<IReference>(ContractSchema.Pricebook2Id);
			set => TrySetValue(ContractSchema.Pricebook2Id, value);
		}

		private DateTime? StartDate => TryGetValue<DateTime?>(ContractSchema.StartDate);
		private DateTime? EndDate { set => TrySetValue(ContractSchema.EndDate, value); }
		
		private int? ContractTerm => TryGetValue<int?>(ContractSchema.ContractTerm);

		public string StatusSF
		{
			get => TryGetValue<string>(ContractSchema.Status);
			set => TrySetValue(ContractSchema.Status, value);
		}

		public static string GetFetchAllForAccount(IReference accountId)
		{
			var fetch = new Fetch("sf_contract");

			if (accountId != null)
			{
				fetch.Entity.Filter.Where(ContractSchema.AccountId, accountId.Id);
			}

			return fetch.Serialize();
		}

		public override void InitializeNewEntity(Guid? id = null)
		{
			base.InitializeNewEntity(id);

			// The status is filled only when initialization left it null or empty, so a value
			// already set is kept.
			if (string.IsNullOrEmpty(StatusSF)) StatusSF = DefaultStatusSFValue;
		}
		
		public override ICollection<EntityValidationResult> Validate(ICollection<EntityValidationResult> previousResults = null)
		{
			// A null term passes validation; only a term that is set and is zero or less adds the
			// alert.
			if (ContractTerm.HasValue)
			{
				if (ContractTerm.Value <= 0)
				{
					// The list is created here only when an alert must be added to a null input.
					if (previousResults == null) previousResults = new List<EntityValidationResult>();
					previousResults.Add(new EntityValidationResult("Alert.TermDateCannotBeZeroOrNegative", null));
				}
			}

			return base.Validate(previousResults);
		}

		protected override void OnDynamicPropertyChanged(string propertyName)
		{
			switch (propertyName)
			{
				case ContractSchema.ContractTerm:
				case ContractSchema.StartDate:
					var contractTerm = ContractTerm;
					var startDate = StartDate;

					// The end date is the start date plus the term in months, minus one day. For
					// example, start 1 January with a 12-month term gives 31 December of the same
					// year. If either value is missing, the end date is left as it was.
					if (contractTerm.HasValue && startDate.HasValue)
					{
						var endDate = startDate.Value;
						endDate = endDate.AddMonths(contractTerm.Value);
						EndDate = endDate.AddDays(-1);
					}

					break;
			}

			base.OnDynamicPropertyChanged(propertyName);
		}
	}
}
