using MobileCrm.Data;
using MobileCrm.UI;

namespace MobileCrm.Controllers.Common
{
	public class EmailAttachmentList : DynamicEntityList
	{
		protected override void SetupCommand()
		{
			Command = null; // update and convert commands doesn't work without a real relation to the activity
			// Commands are rebuilt only when there is no related target or the target is editable;
			// otherwise the list stays without commands.
			if(Relationship?.Target != null)
			{
				if(!((DynamicEntity)Relationship.Target).IsEditable)
					return;
			}
			base.SetupCommand();
		}
	}
}
