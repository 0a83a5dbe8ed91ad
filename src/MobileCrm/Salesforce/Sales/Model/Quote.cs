/*
 * Models a quote header, stored as "sf_quote", whose line items are QuoteProduct records in
 * "sf_quotelineitem" linked back through "quoteid". A quote can point to an opportunity or a
 * contract; when either link changes, account and price book are copied from the linked record.
 * SyncWithOpportunity first checks that the quote and the opportunity agree on opportunity, price
 * book and account, then fills whichever side is missing, links both ways and can replace the line
 * items with copies of the opportunity's. CalculateTotals refreshes total, subtotal, discount and
 * grand total after changes to tax, shipping or the line items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Model;
using MobileCrm.Salesforce.Common.Model;

namespace MobileCrm.Salesforce.Sales.Model
{
    public class Quote : SalesMasterEntity<QuoteProduct>
    {
        #region Public members

        public Quote() : base("sf_quote") { }

        public IReference OpportunityId
        {
            get { return this.TryGetValue<IReference>("opportunityid"); }
            set { TrySetValue("opportunityid", value); }
        }

        public IReference ContractId
        {
            get { return this.TryGetValue<IReference>("contractid"); }
            set { TrySetValue("contractid", value); }
        }

        /// <summary>
        /// Yields the opportunity only when the reference is an Opportunity instance, and null
        /// otherwise; Contract below works the same way.
        /// </summary>
        public Opportunity Opportunity { get { return OpportunityId as Opportunity; } }

        public Contract Contract { get { return ContractId as Contract; } }
        

        #endregion
        #region SalesforceEntity's members

        public double? Discount
        {
            get { return this.TryGetValue<double?>("discount"); }
            set { this.TrySetValue("discount", value); }
        }

        public decimal? GrandTotal
        {
            get { return this.TryGetValue<decimal?>("grandtotal"); }
            set { this.TrySetValue("grandtotal", value); }
        }

        public decimal? Subtotal
        {
            get { return this.TryGetValue<decimal?>("subtotal"); }
            set { this.TrySetValue("subtotal", value); }
        }

        /// <summary>
        /// Hides the inherited TotalPrice and reads and writes the header's own "totalprice" field.
        /// </summary>
        public new decimal? TotalPrice
        {
            get { return this.TryGetValue<decimal?>("totalprice"); }
            set { this.TrySetValue("totalprice", value); }
        }

        public decimal? Tax
        {
            get { return this.TryGetValue<decimal?>("tax"); }
            set { this.TrySetValue("tax", value); }
        }

        public decimal? ShippingHandling
        {
            get { return this.TryGetValue<decimal?>("shippinghandling"); }
            set { this.TrySetValue("shippinghandling", value); }
        }

        public bool? IsSyncing
        {
            get { return this.TryGetValue<bool?>("issyncing"); }
            set { this.TrySetValue("issyncing", value); }
        }

        public string Email
        {
            get { return this.TryGetValue<string>("email"); }
            set { TrySetValue("email", value); }
        }

        public string Fax
        {
            get { return this.TryGetValue<string>("fax"); }
            set { TrySetValue("fax", value); }
        }

        public string Phone
        {
            get { return this.TryGetValue<string>("phone"); }
            set { TrySetValue("phone", value); }
        }

        public MobileCrm.Data.IReference ContactId
        {
            get { return this.TryGetValue<MobileCrm.Data.IReference>("contactid"); }
            set { this.TrySetValue("contactid", value); }
        }

        #endregion
        #region Protected members

        /// <summary>
        /// These two names tell the base master entity which entity and lookup field hold the line
        /// items.
        /// </summary>
        protected override string DetailEntityName { get { return "sf_quotelineitem"; } }
        protected override string DetailEntityLookupName { get { return "quoteid"; } }

        #endregion
        #region Private members

        /// <summary>
        /// The discount is derived as the percentage the total falls below the subtotal: subtotal
        /// 200 and total 150 give 100 − 150/200 × 100 = 25. A zero subtotal gives 0 and avoids a
        /// division by zero. The grand total adds tax and shipping, with missing values counted as
        /// 0, e.g. 150 + 12 + 8 = 170.
        /// </summary>
        void CalculateTotals()
        {
            

            const int percentMax = 100;
            var totalPrice = CalculateTotalPrice();
            TotalPrice = totalPrice;

            var subtotalPrice = CalculateSubtotalPrice();
            Subtotal = subtotalPrice;

            var newDiscount = subtotalPrice == 0 ? 
                // either  no subtotal or empty quote
                0 : 
                (double?)Convert.ToDouble(percentMax - (totalPrice / subtotalPrice
                                                     * percentMax));
            Discount = newDiscount;

            var tax                 = Tax ?? 0;
            var shippingHandling    = ShippingHandling ?? 0;

            GrandTotal = totalPrice + tax + shippingHandling;
        }

        #endregion

        #region Overrides
        //UI state property for cross screen logic
        public bool CanChangeOpportunityId
        {
            // Only a quote that is still new can have its opportunity changed.
            get { return IsNew; }
        }

        //UI state property for cross screen logic
        public bool CanChangeAccountId
        {
            // The account is editable only when neither an opportunity nor a contract is linked,
            // because either link supplies the account.
            get { return OpportunityId == null && ContractId == null; }
        }

        /// <summary>
        /// A linked opportunity supplies the price book, so one can be picked only without an
        /// opportunity.
        /// </summary>
        public override bool CanSelectPricebook { get { return OpportunityId == null; } }

        public bool CanSyncWithOpportunity
        {
            get { return !IsNew; }
        }

        /// <summary>
        /// Throws InvalidOperationException unless the opportunity is present as an Opportunity
        /// instance, then lets the base initialize from it.
        /// </summary>
        public void InitFromParentOpportunity()
        {
            if (Opportunity == null)
                throw new InvalidOperationException("Cannot synchronize with parent opportunity because it is not loaded.");

            InitializeFromSourceEntity(Opportunity);
        }

        public void InitFromParentContract()
        {
            if (Contract == null)
                throw new InvalidOperationException("Cannot synchronize with parent Contract because it is not loaded.");

            InitializeFromSourceEntity(Contract);
        }

        /// <summary>
        /// The three checks reject any mismatch with values already set on the quote. After they
        /// pass, each side's missing price book and account are filled from the other. The quote
        /// and opportunity are then linked both ways and the quote is flagged as syncing. With
        /// updateItems, the quote's lines are replaced by merged copies of the opportunity's lines
        /// and the totals are recomputed.
        /// </summary>
        public void SyncWithOpportunity(Opportunity oppty, bool updateItems)
        {
            if (OpportunityId != null && !OpportunityId.Compare(oppty))
                throw new InvalidOperationException("Cannot sync Quote with an Opportunity associated with different Quote.");

            if (PricebookId != null && !PricebookId.Compare(oppty.PricebookId))
                throw new InvalidOperationException("Cannot sync Quote with an Opportunity associated with different Pricebook.");

            if (AccountId != null && !AccountId.Compare(oppty.AccountId))
                throw new InvalidOperationException("Cannot sync Quote with an Opportunity associated with different Account.");            
            
            if (PricebookId == null)
                PricebookId = oppty.PricebookId;
            if (oppty.PricebookId  == null)
                oppty.PricebookId = PricebookId;
            
            if (AccountId == null)
                AccountId = oppty.AccountId;
            if (oppty.AccountId == null)
                oppty.AccountId = AccountId;

            oppty.SyncedQuoteID = this;
            OpportunityId = oppty;
            IsSyncing = true;

            if (updateItems)
            {
                // Remove current Quote items
                foreach (var item in DetailCollection.ToList())
                    DetailCollection.Remove(item);

                // Copy Line Items from Opportunity to Quote
                foreach (var optyItem in oppty.DetailCollection)
                {
                    var item = DetailCollection.CreateNew();
                    item.MergeFrom(optyItem);

                    DetailCollection.Add(item);
                }

                CalculateTotals(); 
            }
        }

        /// <summary>
        /// An opportunity link always overwrites the account and price book, while a contract link
        /// overwrites the account and sets the price book only when none is set. Tax or shipping
        /// changes refresh the totals. The base handler runs in every case.
        /// </summary>
        protected override void OnDynamicPropertyChanged(string propertyName)
        {
            switch (propertyName)
            {
                case "opportunityid":
                    var oppty = Opportunity;
                    if (oppty == null)
                        break;
                    AccountId = oppty.AccountId;
                    PricebookId = oppty.PricebookId;
                    break;
                
                case "contractid":
                    var contract = ContractId as Contract;
                    if (contract == null)
                        break;

                    AccountId = contract.AccountId;
                    if (PricebookId == null)
                        PricebookId = contract.Pricebook2Id;

                    break;

                case "tax":
                case "shippinghandling":
                    CalculateTotals();
                    break;
            }

            base.OnDynamicPropertyChanged(propertyName);
        }

        /// <summary>
        /// Passes CalculateTotals so that changes to the line collection can refresh the header
        /// totals, then lets the base handle the event.
        /// </summary>
        protected override void ChildrenCollectionChanged(object sender, System.ComponentModel.ListChangedEventArgs e)
        {
            this.HandleChildrenCollectionChanged(sender, e, CalculateTotals);

            base.ChildrenCollectionChanged(sender, e);
        }

        #endregion
    }
}
