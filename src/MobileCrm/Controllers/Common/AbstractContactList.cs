using MobileCrm.UI;

namespace MobileCrm.Controllers.Common
{
	/// <summary>
	/// Contact list shared by the contact entities: a derived list names the contact entity and its full-name field.
	/// </summary>
	public abstract class AbstractContactList<TItem> : DynamicEntityList<TItem> where TItem : BaseContactListItem
	{
		protected abstract string GetContactEntityName();

		protected abstract string GetContactFullNameProperty();
	}
}
