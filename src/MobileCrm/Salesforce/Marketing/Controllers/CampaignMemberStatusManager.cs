using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Salesforce.Common.Model;
using MobileCrm.Salesforce.Sales.Model;
using Order = MobileCrm.Data.FetchXml.Order;
using System.Collections.Generic;
using System.Linq;

namespace MobileCrm.Salesforce.Marketing.Controllers
{
    /// <summary>
    /// Helpers that tie a campaign member's status choices to the campaign it belongs to; statuses
    /// are the sf_campaignmemberstatus records whose campaignid matches.
    /// </summary>
    internal static class CampaignMemberStatusManager
    {
        /// <summary>
        /// Returns null when the entity is null or has no campaign set, so callers must handle a
        /// missing campaign.
        /// </summary>
        public static IReference GetCampaignId(DynamicEntity entity) => entity?.TryGetValue<IReference>("campaignid");

        /// <summary>
        /// Asynchronously loads campaign member statuses for the specified campaign member entity and invokes a callback
        /// with the results.
        /// </summary>
        /// <remarks>The method returns immediately, and the callback is invoked upon completion of the
        /// asynchronous operation. If the specified entity or its campaign ID is invalid, the callback is invoked with an
        /// empty collection. Sorting is always applied to the loaded status list.</remarks>
        /// <param name="entity">The campaign member entity for which to load available campaign member statuses.</param>
        /// <param name="entityManager">The entity manager used to perform the load operation.</param>
        /// <param name="continueWith">A callback that is invoked with the collection of loaded campaign member statuses, or an empty collection if
        /// the campaign member cannot load statuses.</param>
        public static void TryLoadCampaignMemberStatusesAsync(DynamicEntity entity, EntityManager entityManager, System.Action<IList<DynamicEntity>> continueWith)
        {
            // Also checked here so a direct caller still gets the empty-list callback instead of a
            // query that field permissions would reject.
            if (!CanLoadCampaignMemberStatuses(entity))
            {
                // The callback is always invoked with a new empty list, never null, so callers can
                // enumerate the result without a null check.
                continueWith(Enumerable.Empty<DynamicEntity>().ToList());
                return;
            }

            var campaignId = GetCampaignId(entity);
            if (campaignId == null)
            {
                continueWith(Enumerable.Empty<DynamicEntity>().ToList());
                return;
            }

            // Fetches only the columns the form reads later: label for options, isdefault for the
            // default, hasresponded for the flag, and sortorder for ordering.
            var fetchStatuses = new Fetch("sf_campaignmemberstatus")
            {
                Entity =
                {
                    Attributes = new List<Attribute>
                    {
                        new Attribute { Name = "label" },
                        new Attribute { Name = "isdefault" },
                        new Attribute { Name = "hasresponded" },
                        new Attribute { Name = "sortorder" },
                    },
                    Filter = new Filter("campaignid", campaignId.Id, "eq"),
                    Orders = new List<Order> { new Order { Attribute = "sortorder", IsDescending = false } },
                }
            };
            // If the load fails, continueWith is never called, so the caller keeps whatever
            // statuses it had before.
            entityManager.LoadReferencedEntityAsync<SalesforceEntity>(Configuration.Instance.IsOnline, fetchStatuses, result =>
            {
                if (!result.CheckSuccess()) return;
                continueWith(result.Values);
            });
        }

        /// <summary>
        /// True only when the status field may be written (create for a new record, otherwise
        /// update) and the status entity exposes campaignid, sortorder and isdefault for reading.
        /// </summary>
        public static bool CanLoadCampaignMemberStatuses(DynamicEntity entity)
        {
            var metaEntity = entity.Meta;
            // && binds tighter than ||, so update permission alone is enough even for a new
            // record.
            bool canLoadForNew = entity.IsNew && Metadata.IsPropertyEnabled(metaEntity, "status", PropertyPermission.Create) || Metadata.IsPropertyEnabled(metaEntity, "status", PropertyPermission.Update);
            if (!canLoadForNew) return false;

            var metaCampaignStatus = Metadata.TryGetEntity("sf_campaignmemberstatus");
            if (metaCampaignStatus != null)
            {
                return (metaCampaignStatus.FindProperty("campaignid")?.CanRead() ?? false)
                       && (metaCampaignStatus.FindProperty("sortorder")?.CanRead() ?? false)
                       && (metaCampaignStatus.FindProperty("isdefault")?.CanRead() ?? false);
            }

            return false;
        }

        public static KeyValuePair<string, string>[] GetComboOptionsForForm(ICollection<DynamicEntity> records)
        {
            return GetComboOptionsFromEntities(records, (k, v) => new KeyValuePair<string, string>(k, v), kv => kv.Key, items => items.ToArray());
        }

        public static List<KeyValuePair<string, object>> GetComboOptionsForList(ICollection<DynamicEntity> records)
        {
            return GetComboOptionsFromEntities(records, (k, v) => new KeyValuePair<string, object>(k, v), kv => kv.Key, items => items.ToList());
        }

        private static TCollection GetComboOptionsFromEntities<TResult, TCollection>(ICollection<DynamicEntity> records, System.Func<string, string, TResult> itemMaker, System.Func<TResult, string> getKey, System.Func<IEnumerable<TResult>, TCollection> collectionMaker)
        {
            // Assumes sf_campaignmember metadata exists; TryGetEntity returning null would throw
            // on FindProperty.
            var metaProp = Metadata.TryGetEntity("sf_campaignmember").FindProperty("status");
            var items = records
                .Select(e =>
                {
                    var label = e.TryGetValue<string>("label");
                    // The label is both the stored key and the lookup for the localized display
                    // text of the status option list.
                    var value = metaProp.GetLabelForStringListOption(label);
                    return itemMaker(label, value);
                })
                .Where(k => !string.IsNullOrEmpty(getKey(k)));
            return collectionMaker(items);
        }

        /// <summary>
        /// Updates the specified entity's status property based on the available campaign member statuses.
        /// </summary>
        /// <remarks>If the entity is new and its current status is not set or is not found in the
        /// provided list, the method sets the status to the label of the default status if available. If the status is
        /// already set and valid, no changes are made.</remarks>
        /// <param name="entity">The entity whose status property will be updated. Must be a new entity and must support status assignment.</param>
        /// <param name="statusRecords">A collection of campaign member status records used to determine the default status.</param>
        public static void UpdateDefaultState(DynamicEntity entity, ICollection<DynamicEntity> statusRecords)
        {
            // Only new records get a default; existing members keep their saved status even if it
            // is not among the campaign's statuses.
            if (entity.IsNew)
            {
                var currentStatus = entity.TryGetValue<string>("status");
                var hasStatusInList = statusRecords?.Any(e => e.TryGetValue<string>("label") == currentStatus) ?? false;
                // A status left over from a previous campaign is replaced, since it is not in this
                // campaign's list.
                if (string.IsNullOrEmpty(currentStatus) || !hasStatusInList)
                {
                    // Takes the first record flagged isdefault; with no such record, or a null
                    // list, status is set to null.
                    var defaultStatus = statusRecords?.FirstOrDefault(e => e.TryGetValue<bool>("isdefault"))?.TryGetValue<string>("label");
                    entity.TrySetValue("status", defaultStatus);
                }
            }
        }
    }
}
