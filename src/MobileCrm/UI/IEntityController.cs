/*
 * Exposes the name of the entity a controller works with.
 */
namespace MobileCrm.UI
{
	public interface IEntityController
	{
		string EntityName { get; }
	}
}
