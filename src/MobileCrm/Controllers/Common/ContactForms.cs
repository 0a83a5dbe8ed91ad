/*
 * Contact detail and edit forms built on a generic person form. Each command check and execution
 * goes to a business card scanner first and falls back to the base form when the scanner declines
 * it.
 */
using System.Collections.Generic;
using MobileCrm.Data;
using MobileCrm.Model;
using MobileCrm.UI;
using MobileCrm.UI.AddressBook;

namespace MobileCrm.Controllers.Common
{
	public class ContactDetail : DynamicEntityDetailForm<Contact>
	{
	}

	public class ContactForm : AbstractPersonForm<Contact>
	{
		protected override void InitializeCommand(string configuration)
		{
			// With no command configuration given, this supplies a default one that includes the
			// scan command.
			if (configuration == null)
				configuration = "Scan||";
			base.InitializeCommand(configuration);
		}
	}

	public class AbstractPersonForm<T> : DynamicEntityForm<T> where T : DynamicEntity
	{
		BusinessCardScanner m_cardScanner;

		public AbstractPersonForm()
		{
			// The scanner gets this form so that it can act on it, such as updating the primary
			// command when the view changes.
			this.m_cardScanner = new BusinessCardScanner(this);
		}

		protected override void Load(Dictionary<string, object> options)
		{
			ExternalContactForm.InitializeEntityFromOptions(this.Entity, options);
			base.Load(options);

			InitProperty(options, "mobilephone");
			InitProperty(options, "telephone1");
		}

		protected override void OnSelectedViewChanged()
		{
			base.OnSelectedViewChanged();
			this.m_cardScanner.TryUpdatePrimaryCommand();
		}

		protected override bool CanExecuteCommand(FormCommand command)
		{
			// A null result means the scanner does not decide this command, so the base form's
			// answer is used.
			bool? result = this.m_cardScanner.CanExecuteCommand(command);
			return result.HasValue ? result.GetValueOrDefault() : base.CanExecuteCommand(command);
		}

		protected override void OnExecuteCommand(FormCommand command)
		{
			// A true return means the scanner handled the command, so the base handler is skipped.
			if (!this.m_cardScanner.OnExecuteCommand(command))
				base.OnExecuteCommand(command);
		}
	}
}
