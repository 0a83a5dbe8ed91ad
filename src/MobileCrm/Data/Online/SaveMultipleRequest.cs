using System;
using System.Collections.Generic;
using MobileCrm.Data.WebService;

namespace MobileCrm.Data.Online
{
	/// <summary>
	/// Saves the dirty Entities (with their children) and deletes DeletedEntities, batched where the service can.
	/// </summary>
	public class SaveMultipleRequest : SaveRequest
	{
		public IList<DynamicEntity> Entities { get; set; }
		public IList<DynamicEntity> DeletedEntities { get; set; }

		public override void Execute(ICrmService service)
		{
			var list = Entities ?? new List<DynamicEntity>();
			var created = new List<DynamicEntity>();
			foreach (var e in list)
			{
				if (e.IsNew)
					created.Add(e);
			}
			SendCollection(service, (System.Collections.IList)list, (System.Collections.IList)DeletedEntities, true);
			foreach (var e in list)
				e.IsNew = false;
			foreach (var e in created)
				DynamicEntity.OnModified(e, EntityOperation.Created);
		}
	}
}
