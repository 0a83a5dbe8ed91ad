/*
 * Exposes the entity instance held by a form.
 */
namespace MobileCrm.UI
{
	public interface IEntityForm
	{
		MobileCrm.Data.DynamicEntity EntityInstance { get; }
	}
}
