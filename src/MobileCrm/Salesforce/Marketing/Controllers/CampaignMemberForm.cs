using MobileCrm.Data;
using MobileCrm.Salesforce.Common.Controllers;
using MobileCrm.Salesforce.Common.Model;
using MobileCrm.UI;
using Renvaren.UI;
using System.Collections.Generic;
using System.Linq;

namespace MobileCrm.Salesforce.Marketing.Controllers
{
    public class CampaignMemberForm : SalesforceEntityForm
    {
        private IReference _statusLoadedForCampaignId;
        private IList<DynamicEntity> _loadedStatuses;
        private bool? _hasStatusOnForm;
        /// <summary>
        /// Computed once and cached, since the detail items do not change after the form is built.
        /// </summary>
        private bool HasStatusOnForm => _hasStatusOnForm ?? (_hasStatusOnForm = DetailViews.DetailItems.Any(i => i.Name == "status")).Value;

        /// <summary>
        /// Handles changes to a detail view item and updates related campaign member status information as appropriate.
        /// </summary>
        /// <remarks>This method updates campaign member status lists and defaults when the campaign or
        /// status field changes. If the campaign changes, related status options are reloaded and applied to available
        /// controls. If the status for the loaded campaign is unchanged, only the default state is updated. This method
        /// ensures that status-related UI and business logic remain consistent with the selected campaign and status
        /// values.</remarks>
        /// <param name="item">The detail view item whose value has changed. The method checks whether the changed item is the campaign or
        /// status field to determine how to process related updates.</param>
        protected override void OnDetailViewItemChanged(IDetailItem item)
        {
            // Skips all status handling when the form has no status field or the user cannot write
            // status.
            if (HasStatusOnForm && CampaignMemberStatusManager.CanLoadCampaignMemberStatuses(EntityInstance))
            {
                if (item.Name == "campaignid")
                {
                    var campaignId = CampaignMemberStatusManager.GetCampaignId(EntityInstance);
                    // Reloads only when the campaign really changed; picking the same campaign
                    // again just reapplies the default.
                    if (!Reference.Compare(_statusLoadedForCampaignId, campaignId))
                    {
                        //Load any new statuses for this campaign
                        CampaignMemberStatusManager.TryLoadCampaignMemberStatusesAsync(EntityInstance, EntityManager, (results) =>
                        {
                            //Update the form/detail view controllers to use the lookup statuses for the loaded campaign
                            UpdateLinkHandlers(results, campaignId);

                            //Set the default status
                            UpdateDefaultState();
                        });
                    }
                    else
                    {
                        //Set the default status
                        UpdateDefaultState();
                    }
                }
                else if (item.Name == "status" && IsLoaded)
                {
                    // Copies hasresponded from the status chosen in the loaded list; a label not
                    // in the list leaves the flag unchanged.
                    var statusForCurrentCampaign = _loadedStatuses?.FirstOrDefault(e => e.TryGetValue<string>("label") == (item.Value as string));
                    if (statusForCurrentCampaign != null) Entity.TrySetValue("hasresponded", statusForCurrentCampaign.TryGetValue<bool>("hasresponded"));
                }
            }

            base.OnDetailViewItemChanged(item);
        }

        /// <summary>
        /// Applies form-specific business rules, including setting required properties based on campaign member
        /// relationships.
        /// </summary>
        /// <remarks>This method extends the base implementation by marking certain properties as
        /// required when neither a lead nor a contact is associated with the campaign member. It should be called after
        /// initializing the form to ensure all business rules are enforced.</remarks>
        protected override void ApplyFormBusinessRules()
        {
            // Both lookups become required while both are empty; once either is set, neither is
            // required, so a member needs a lead or a contact.
            bool neitherLeadNorContact = Entity.TryGetValue<IReference>("leadid") == null
                && Entity.TryGetValue<IReference>("contactid") == null;
            this.TrySetPropertiesRequired(neitherLeadNorContact,
                "leadid",
                "contactid");

            base.ApplyFormBusinessRules();
        }

        /// <summary>
        /// Updates the link handlers for campaign member statuses in the detail views based on the specified campaign ID
        /// and status records.
        /// </summary>
        /// <remarks>This method updates all link handlers for the status item in
        /// the detail views, ensuring that the dropdown options reflect the current campaign context. This is typically
        /// called when the campaign changes to refresh the available status options.</remarks>
        /// <param name="results">The collection of status records to be used for updating the link handlers.</param>
        /// <param name="campaignId">The reference to the campaign for which the statuses are being updated.</param>
        private void UpdateLinkHandlers(IList<DynamicEntity> results, IReference campaignId)
        {
            //Update the form/detail view controllers to use the lookup statuses
            foreach (var view in DetailViews)
            {
                // The loaded list and campaign are stored on every item pass, so an empty view
                // leaves them unset.
                for (int i = 0; i < view.Count; i++)
                {
                    if (view[i] is IDetailItemInlineLink link && link.Name == "status")
                    {
                        // Only combo-style handlers are replaced; the new handler reuses their
                        // display format and reads options lazily from this campaign's statuses.
                        if (link.Handler is BaseStringListController comboController)
                        {
                            link.Handler = new LateBindStringListController(view, link,
                                comboController.DisplayFormat,
                                () => CampaignMemberStatusManager.GetComboOptionsForForm(results),
                                false);
                        }
                    }

                    _loadedStatuses = results;
                    _statusLoadedForCampaignId = campaignId;
                }
            }
        }

        /// <summary>
        /// Updates the default state of the entity using the loaded status records to determine the appropriate state.
        /// </summary>
        /// <remarks>This method does not modify the default state if the entity is not new. The update
        /// depends on the status records loaded for the entity.</remarks>
        private void UpdateDefaultState()
        {
            // Uses the last list stored by UpdateLinkHandlers; before any load the list is null
            // and the status becomes null for new records.
            CampaignMemberStatusManager.UpdateDefaultState(Entity, _loadedStatuses);
        }
    }
}
