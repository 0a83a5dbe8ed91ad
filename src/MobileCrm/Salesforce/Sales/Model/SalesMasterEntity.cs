/*
 * Base for sales header entities that own a collection of detail lines, linking header and lines
 * through the detail entity name and its lookup field. The header holds pricebook and account
 * references; a pricebook change notification removes lines that have a product, and the price
 * helpers sum the lines' totals and subtotals. Initialization from another entity copies the
 * standard references, then the account's addresses, then, for another master entity, its lines as
 * new in-memory items. SynchronizeDetailItems pairs lines of two masters through caller-supplied
 * callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MobileCrm.Data;
using MobileCrm.Model;
using MobileCrm.Salesforce.Common.Model;
using Account = MobileCrm.Salesforce.Common.Model.Account;

namespace MobileCrm.Salesforce.Sales.Model
{
    /// <summary>
    ///     Abstract base class for Sales entities with child relationship to another Sales entity (such as Opportunity/OpportunityProduct and Order(Product).
    /// </summary>
    public abstract class SalesMasterEntity<TDetail> : SalesEntity, IEntityWithChildren<TDetail> where TDetail : SalesDetailEntity
    {
        protected SalesMasterEntity(string entityName) : base(entityName)
        { }

        /// <summary>
        /// Together with DetailEntityLookupName, this is passed to GetChildren to select the lines
        /// that belong to this header.
        /// </summary>
        protected abstract string DetailEntityName { get; }

        protected abstract string DetailEntityLookupName { get; }

        /// <summary>
        /// Pricebook for this SalesMaster entity. Required for any products.
        /// </summary>
        public IReference PricebookId
        {
            get => TryGetValue<IReference>("pricebook2id");
            set => TrySetValue("pricebook2id", value);
        }

        public IReference AccountId
        {
            get => TryGetValue<IReference>("accountid");
            set => TrySetValue("accountid", value);
        }

        public Account Account => AccountId as Account;

        /// <summary>
        /// Obtained through GetChildren on each access, using the two abstract names.
        /// </summary>
        public DynamicEntityCollection<TDetail> DetailCollection => GetChildren<TDetail>(DetailEntityName, DetailEntityLookupName);

        /// <summary>
        /// Counts lines present in the collection, so it is false both for a header without lines
        /// and for one whose lines are not loaded.
        /// </summary>
        public bool HasDetailEntitiesLoaded => DetailCollection.Count > 0;

        protected bool HasDetailItemsWithProduct
        {
            get
            {
                var detailCollecionTmp = DetailCollection;
                return detailCollecionTmp != null && detailCollecionTmp.OfType<SalesDetailEntity>().Any(di => di.HasProduct);
            }
        }

        protected override void OnDynamicPropertyChanged(string propertyName)
        {
            // A new pricebook invalidates product lines, so every line with a product is removed
            // before the base handler runs.
            if (propertyName == "pricebook2id")
            {
                DeleteFromDetailCollection(item => item.HasProduct);
            }

            base.OnDynamicPropertyChanged(propertyName);
        }

        /// <summary>
        /// Sums TotalPrice over all lines from 0, skipping nulls, so an empty collection gives 0;
        /// example: 10, null and 5 give 15. Returns null when the detail entity's "totalprice"
        /// field is disabled, except for "sf_orderitem" lines, which are always summed.
        /// </summary>
        protected decimal? CalculateTotalPrice()
        {
            return IsEntityFieldEnabled(DetailEntityName, "totalprice") || DetailEntityName == "sf_orderitem"
                ? DetailCollection.Aggregate((decimal?)0, (aggr, item) =>
                {
                    if (item.TotalPrice != null)
                    {
                        return aggr + item.TotalPrice;
                    }

                    return aggr;
                })
                : null;
        }

        /// <summary>
        /// Same summing for Subtotal, with null whenever the "subtotal" field is disabled and no
        /// entity-name exception.
        /// </summary>
        protected decimal? CalculateSubtotalPrice()
        {
            return IsEntityFieldEnabled(DetailEntityName, "subtotal")
                ? DetailCollection.Aggregate((decimal?)0, (aggr, item) =>
                {
                    if (item.Subtotal != null)
                    {
                        return aggr + item.Subtotal;
                    }

                    return aggr;
                })
                : null;
        }

        public virtual bool IsChildrenEditableByState => true;

        /// <summary>
        /// References are copied first because CopyAddresses reads Account, which comes from
        /// AccountId.
        /// </summary>
        public virtual void InitializeFromSourceEntity(SalesforceEntity sourceEntity)
        {
            CopyStandardReferences(sourceEntity);
            CopyAddresses();
        }

        /// <summary>
        /// After the shared initialization, the source master's lines are appended as new items
        /// without deleting existing ones.
        /// </summary>
        public virtual void InitializeFromSourceEntity<TDetailEntity>(SalesMasterEntity<TDetailEntity> sourceEntity)
            where TDetailEntity : SalesDetailEntity
        {
            InitializeFromSourceEntity((SalesforceEntity)sourceEntity);
            CopyDetailCollection(sourceEntity.DetailCollection);
        }

        /// <summary>
        /// Each source line becomes a new TDetail merged from the source and pointed at this
        /// header; deleteExisting clears all current lines first.
        /// </summary>
        private void CopyDetailCollection<TSourceDetail>(DynamicEntityCollection<TSourceDetail> sourceDetailCollection, bool deleteExisting = false) where TSourceDetail : SalesDetailEntity
        {
            if (deleteExisting)
            {
                DeleteFromDetailCollection();
            }

            foreach (TSourceDetail sourceDetail in sourceDetailCollection)
            {
                TDetail newDetail = DetailCollection.CreateNew();
                newDetail.MergeFrom(sourceDetail);
                // CreateNew doesnt fill master lookup automatically(master entity not inserted yet)
                newDetail.ParentId = this;
                newDetail.CalculatePrices(false);
                newDetail.IsSavedInMemory = true;
                DetailCollection.Add(newDetail);
            }
        }

        /// <summary>
        /// A null source leaves both references unchanged.
        /// </summary>
        protected virtual void CopyStandardReferences(SalesforceEntity sourceEntity)
        {
            // Standard fields/references
            if (sourceEntity != null)
            {
                PricebookId = sourceEntity.TryGetValue<IReference>("pricebook2id");
                AccountId = sourceEntity.TryGetValue<IReference>("accountid");
            }
        }

        /// <summary>
        /// Addresses are copied only when AccountId holds an Account object; a reference of another
        /// type makes Account null and skips both copies.
        /// </summary>
        internal protected virtual void CopyAddresses()
        {
            // Copy billing and shipping address
            if (Account != null)
            {
                CopyAddress("shipping", Account, this, null, true);
                CopyAddress("billing", Account, this, null, false);
            }
        }

        /// <summary>
        /// Matching lines are gathered first and removed in a second pass, so the collection is not
        /// modified while being enumerated; a null predicate removes every line.
        /// </summary>
        private void DeleteFromDetailCollection(Func<TDetail, bool> shouldDeletePredicate = null)
        {
            var toDelete = new List<TDetail>();
            foreach (TDetail item in DetailCollection)
            {
                if (shouldDeletePredicate == null || shouldDeletePredicate(item))
                {
                    toDelete.Add(item);
                }
            }

            foreach (TDetail deleteItem in toDelete)
            {
                DetailCollection.Remove(deleteItem);
            }
        }

        /// <summary>
        /// Pairs each target line, in order, with the first still-free source line that
        /// matchingFunction accepts; a matched source is removed from the pool, so it pairs at most
        /// once. Leftovers go to the unmatched callbacks only when non-empty and the callback is
        /// set. Example: sources A, B and targets b, c with b matching B give
        /// actionOnMatchedItems(B, b), unmatched sources [A] and unmatched targets [c].
        /// </summary>
        public static void SynchronizeDetailItems<TChildSource, TChildTarget>(SalesMasterEntity<TChildSource> sourceParentEntity, SalesMasterEntity<TChildTarget> targetParentEntity, Func<TChildSource, TChildTarget, bool> matchingFunction, Action<TChildSource, TChildTarget> actionOnMatchedItems, Action<List<TChildSource>> actionOnUnmatchedSourceItems, Action<List<TChildTarget>> actionOnUnmatchedTargetItems)
            where TChildSource : SalesDetailEntity where TChildTarget : SalesDetailEntity
        {
            List<TChildSource> freeSourceItems = new List<TChildSource>(sourceParentEntity.DetailCollection).ToList();
            List<TChildTarget> freeTargetItems = new List<TChildTarget>();
            // Iterating a ToList snapshot lets the callbacks change the target collection without
            // disturbing the loop.
            foreach (TChildTarget targetItem in targetParentEntity.DetailCollection.ToList())
            {
                TChildTarget targetItemCopy = targetItem;
                int idx = freeSourceItems.IndexOf(si => matchingFunction(si, targetItemCopy));
                if (idx != -1)
                {
                    actionOnMatchedItems(freeSourceItems[idx], targetItemCopy);
                    freeSourceItems.RemoveAt(idx);
                }
                else
                {
                    freeTargetItems.Add(targetItem);
                }
            }

            if (actionOnUnmatchedSourceItems != null && freeSourceItems.Count > 0)
            {
                actionOnUnmatchedSourceItems(freeSourceItems);
            }

            if (actionOnUnmatchedTargetItems != null && freeTargetItems.Count > 0)
            {
                actionOnUnmatchedTargetItems(freeTargetItems);
            }
        }
    }
}
