/*
 * Checks each given entity against the local database by its primary key and passes only those
 * with no local row to SendCollection as one batch, after setting their flags to new, dirty,
 * offline, untracked and not loaded.
 */
using Renvaren.Data;
using MobileCrm.Data;
using MobileCrm.Data.Online;
using MobileCrm.Data.WebService;
using System.Collections.Generic;
using System.Linq;

namespace MobileCrm.UI.Chat
{
	public class CacheEntityRequest : SaveRequest
	{
		public IEnumerable<DynamicEntity> Entities { get; set; }

		public override void Completed()
		{
		}

		public override void Execute(ICrmService service)
		{
			// ToList runs the filter exactly once, so every flag change and query happens before
			// the count check.
			var entities = this.Entities.Where((entity) =>
			{
				var sql = string.Format("SELECT 1 FROM [{0}] WHERE [{0}].[{1}]=?", entity.EntityName, entity.Meta.PrimaryKeyName);
				if (null == Database.Instance.ExecuteScalar(sql, entity.Id))
				{
					entity.IsOnline = false;
					entity.IsTracked = false;
					entity.IsDirty = true;
					entity.IsNew = true;
					entity.IsLoaded = false;
					return true;
				}
				return false;
			}).ToList();
			// When every entity already exists locally, nothing is sent.
			if (entities.Count > 0)
			{
				SendCollection(service, entities, null, true);
			}
		}
	}
}
