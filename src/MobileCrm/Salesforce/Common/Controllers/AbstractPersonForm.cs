/*
 * Adds business-card scanning to a Salesforce person-entity form. For each command, the scanner,
 * built with this form, is asked first whether the command can run and whether it handled it. The
 * base form decides whatever the scanner leaves undecided or unhandled.
 */
using System.Collections.Generic;
using MobileCrm.Data;
using MobileCrm.Salesforce.Common.Model;
using MobileCrm.UI;
using MobileCrm.UI.AddressBook;

namespace MobileCrm.Salesforce.Common.Controllers
{
	public class AbstractPersonForm<TEntity> : SalesforceEntityForm<TEntity> where TEntity : SalesforceEntity
	{
		MobileCrm.Controllers.Common.BusinessCardScanner m_cardScanner;
		public AbstractPersonForm()
		{
			m_cardScanner = new MobileCrm.Controllers.Common.BusinessCardScanner(this);
		}

		protected override void InitializeCommand(string configuration)
		{
			base.InitializeCommand(configuration ?? "Scan||");
		}

		protected override void Load(Dictionary<string, object> options)
		{
			// Fills the entity from the load options before the base load runs.
			ExternalContactForm.InitializeEntityFromOptions(this.Entity, options);
			base.Load(options);
		}

		protected override void OnSelectedViewChanged()
		{
			base.OnSelectedViewChanged();
			m_cardScanner.TryUpdatePrimaryCommand();
		}

		protected override bool CanExecuteCommand(FormCommand command)
		{
			var res = m_cardScanner.CanExecuteCommand(command);
			// A null answer from the scanner leaves the decision to the base form.
			return res.HasValue ? res.Value : base.CanExecuteCommand(command);
		}

		protected override void OnExecuteCommand(FormCommand command)
		{
			if (!m_cardScanner.OnExecuteCommand(command))
				base.OnExecuteCommand(command);
		}
	}
}
