using System;
using MobileCrm.Data.WebService;

namespace MobileCrm.Data.Online
{
	/// <summary>
	/// Links the existing record Entity to Relationship.Target on the online or offline request queue: through the
	/// n-n IntersectEntity, or else by setting the record's SourceProperty lookup to the target.
	/// </summary>
	public class SetRelationshipRequest : SaveRequest
	{
		public Relationship Relationship { get; set; }

		public override void Execute(ICrmService service)
		{
			if (!string.IsNullOrEmpty(Relationship.IntersectEntity))
			{
				new UpdateManyToManyReferenceRequest
				{
					IntersectEntity = Relationship.IntersectEntity,
					Entity = Entity,
					Added = new IReference[] { Relationship.Target }
				}.Execute(service);
				m_operation = EntityOperation.Associated;
				return;
			}
			// An update of the existing record that carries only its id and the lookup.
			var record = new DynamicEntity(Entity.EntityName) { Id = Entity.Id };
			DynamicEntity.SetReference(record, Relationship);
			SendEntity(service, record, false);
			m_operation = EntityOperation.Updated;
		}
	}
}
