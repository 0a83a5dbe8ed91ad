/*
 * Contact list that gives the shared contact list base its entity name ("contact") and its
 * full-name attribute ("fullname").
 */
using Renvaren.Controls.OutlookControls;
using Renvaren.UI;
using MobileCrm.Data;
using MobileCrm.Data.FetchXml;
using MobileCrm.Model;
using MobileCrm.UI;

namespace MobileCrm.Controllers.Common
{
	public class ContactList : AbstractContactList<ContactListItem>
	{
		protected override string GetContactEntityName()
		{
			return "contact";
		}

		protected override string GetContactFullNameProperty()
		{
			return "fullname";
		}
	}
}
