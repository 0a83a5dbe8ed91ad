using System;
using System.Collections.Generic;
using MobileCrm.Data.WebService;

namespace MobileCrm.Data.Online
{
	/// <summary>
	/// Adds and removes the records of the n-n entity IntersectEntity that link Entity to the Added and Removed records.
	/// </summary>
	public class UpdateManyToManyReferenceRequest : SaveRequest
	{
		public string IntersectEntity { get; set; }

		/// <summary>
		/// The intersect property that points to the Added and Removed records (optional).
		/// </summary>
		public string IntersectProperty { get; set; }

		public IEnumerable<IReference> Added { get; set; }
		public IEnumerable<IReference> Removed { get; set; }

		public override void Execute(ICrmService service)
		{
			var meta = Metadata.Entities[IntersectEntity];
			if (Added != null)
				foreach (var r in Added)
					Send(service, meta, r, true);
			if (Removed != null)
				foreach (var r in Removed)
					Send(service, meta, r, false);
			m_operation = EntityOperation.Associated;
		}

		void Send(ICrmService service, MetaEntity meta, IReference other, bool create)
		{
			IReference ref1 = Entity, ref2 = other;
			// ref1 goes to the first intersect column: swapped when the other record belongs there.
			if (meta[0].Name == IntersectProperty || (IntersectProperty == null && !Array.Exists(meta[0].Targets, t => t == ref1.EntityName)))
			{
				ref1 = other;
				ref2 = Entity;
			}
			service.UpdateManyToManyReference(IntersectEntity, meta.RelationshipName, create,
				meta[0].Name, ref1.Id, ref1.EntityName, meta[1].Name, ref2.Id, ref2.EntityName);
		}
	}
}
