/*
 * Typed base form that exposes the untyped EntityInstance as TEntity and loads its repository for
 * EntityName with that entity type.
 */
using MobileCrm.Data;
using Renvaren.UI;

namespace MobileCrm.UI
{
	public abstract class BaseEntityForm<TEntity>: BaseEntityForm where TEntity : DynamicEntity
	{
		[JsonProperty("entity")]
		public TEntity Entity { get { return (TEntity)EntityInstance; } set { EntityInstance = value; } }

		protected override void InitializeRepository()
		{
			m_repository = DynamicRepository.GetInstance(EntityName, typeof(TEntity));
		}
	}
}
