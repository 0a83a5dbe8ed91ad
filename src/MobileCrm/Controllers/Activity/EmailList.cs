using MobileCrm.Data;
using MobileCrm.UI;

namespace MobileCrm.Controllers.Activity
{
	/// <summary>
	/// Controller for entity list of entity email
	/// </summary>
	public class EmailList : DynamicEntityList
	{
		/// <summary>
		/// A read-state change is broadcast as an updated renvaren_email record: the list refreshes in place
		/// (keeping scroll and selection) and the event needs no further handling.
		/// </summary>
		public static bool OnReadStateUpdate(BaseEntityList list, EntityModifiedEventArgs args)
		{
			if (args.Operation != EntityOperation.Updated || args.Entity == null || args.Entity.EntityName != "renvaren_email")
				return false;
			list.Refresh();
			return true;
		}
	}
}
