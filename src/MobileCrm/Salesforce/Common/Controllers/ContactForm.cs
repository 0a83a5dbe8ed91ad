/*
 * Contact form built on the scanning person form, keeping its default command configuration.
 */
using System;
using MobileCrm.Data;
using MobileCrm.UI.AddressBook;
using FormCommand = MobileCrm.UI.FormCommand;
using MobileCrm.Controllers.Common;
using MobileCrm.Salesforce.Common.Model;
using MobileCrm.UI;

namespace MobileCrm.Salesforce.Common.Controllers
{
	public class ContactForm : AbstractPersonForm<Contact>
	{
		protected override void InitializeCommand(string configuration)
		{

			base.InitializeCommand(configuration ?? "Scan||");
		}

		protected override void Save(Action continueWith)
		{
			// Wraps the continuation so that a null one is skipped once the base save calls back.
			base.Save(() =>
			{
				if (continueWith != null) continueWith();
			});
		}
	}


}
