/*
 * A campaign member list that fills the "status" combo from the statuses of the record's campaign.
 * Statuses are loaded once per campaign id through a lazily created entity manager and then
 * cached. Clear empties that cache and disposes the manager, so both are rebuilt on the next load.
 * All other properties use the base list's combo options.
 */
using System;
using System.Collections.Generic;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Salesforce.Common.Controllers;
using MobileCrm.Salesforce.Common.Model;
using MobileCrm.Salesforce.Sales.Model;
using MobileCrm.UI;
using Renvaren.UI;

namespace MobileCrm.Salesforce.Marketing.Controllers
{
	public class CampaignMemberList : SalesforceEntityList<SalesforceEntity>, IEntityManagerSupport
	{
		/// <summary>
		/// Keyed by campaign id; records without a campaign all share the Guid.Empty key.
		/// </summary>
		private readonly Dictionary<Guid, IList<DynamicEntity>> _cachedStatuses = new Dictionary<Guid, IList<DynamicEntity>>();
		private readonly object _entityManagerLock = new object();
		private MobileCrm.Salesforce.Sales.Model.EntityManager _entityManager;
		/// <summary>
		/// Implements property accessor required by IEntityManagerSupport.
		/// </summary>
		bool IEntityManagerSupport.IsDirty
		{
			get { return IsDirty; }
			set { IsDirty = value; }
		}

		public MobileCrm.Salesforce.Sales.Model.EntityManager EntityManager
		{
			get
			{
				if (_entityManager == null)
				{
					lock (_entityManagerLock)
					{
						if (_entityManager == null)
						{
							// Double-checked locking creates one manager on first access;
							// DisposeEntityManager nulls it, so a later access builds a fresh one.
							_entityManager = new MobileCrm.Salesforce.Sales.Model.EntityManager(ListView.Form);
						}
					}
				}
				return _entityManager;
			}
		}

		private void DisposeEntityManager()
		{
			if (_entityManager != null)
			{
				lock (_entityManagerLock)
				{
					if (_entityManager != null)
					{
						_entityManager.Dispose();
						_entityManager = null;
					}
				}
			}
		}

		protected override void CreatePropertyComboItemsAsync(MetaProperty propMeta, SalesforceEntity record, Action<List<KeyValuePair<string, object>>> continueWith)
		{
			if (propMeta.Name == "status" && CampaignMemberStatusManager.CanLoadCampaignMemberStatuses(record))
				GetStatusesAsync(record, results =>
				{
					// Options are marshalled to the UI thread; on an empty result continueWith is
					// never called and a message is shown instead.
					if (results.Count > 0)
						ListView.Form.InvokeOnUIThread(_ => continueWith(CampaignMemberStatusManager.GetComboOptionsForList(results)), null, 0);
					else
					{
						var entityName = Localization.GetPlural("sf_campaignmemberstatus");
						// A missing campaignid attribute in the fetch view means no campaign could
						// be read, so that cause is reported specifically.
						if (record.Repository.Fetch.Entity.Attributes?.Find(a => a.Name == "campaignid") == null)
							SayErrorText("Failed to locate " + entityName + " because the field campaignid is missing in the view.");
						else
							ListView.Form.SayText(Localization.Format("Alert.SpecifiedEntityNotFound", entityName));
					}
				});
			else
				base.CreatePropertyComboItemsAsync(propMeta, record, continueWith);
		}

		private void GetStatusesAsync(DynamicEntity record, Action<IList<DynamicEntity>> continueWith)
		{
			var campaignId = CampaignMemberStatusManager.GetCampaignId(record)?.Id ?? Guid.Empty;
			// A cache hit calls back synchronously on the caller's thread.
			if (_cachedStatuses.TryGetValue(campaignId, out var statuses))
				continueWith(statuses);
			else
				CampaignMemberStatusManager.TryLoadCampaignMemberStatusesAsync(record, EntityManager, results =>
				{
					// Empty results are cached too, so the campaign is not queried again until
					// Clear.
					_cachedStatuses[campaignId] = results;
					continueWith(results);
				});
		}

		public override void Clear()
		{
			_cachedStatuses.Clear();
			DisposeEntityManager();
			base.Clear();
		}
	}
}
