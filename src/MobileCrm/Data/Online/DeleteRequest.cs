using System;
using MobileCrm.Data.WebService;

namespace MobileCrm.Data.Online
{
	/// <summary>
	/// Deletes Entity on the online or offline request queue.
	/// </summary>
	public class DeleteRequest : SaveRequest
	{
		public override void Execute(ICrmService service)
		{
			var request = service.BuildDeleteRequest(Entity.EntityName, Entity.Id);
			var entity = Entity as DynamicEntity;
			if (entity != null)
				SetRequestExtendedStatus(service, entity, request);
			service.ExecuteRequest(request);
			m_operation = EntityOperation.Deleted;
		}
	}
}
