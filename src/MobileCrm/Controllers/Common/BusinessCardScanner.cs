// Stands in for the business card scanner of the person forms (a camera and card recognition
// service that this desktop platform does not have): the "Scan" command is never available here.
using MobileCrm.UI;

namespace MobileCrm.Controllers.Common
{
	/// <summary>
	/// The "Scan" command of a person form (contact, lead): fills the record from a scanned
	/// business card.
	/// </summary>
	public class BusinessCardScanner
	{
		public const string ScanCommand = "Scan";

		private readonly BaseEntityForm m_form;

		public BusinessCardScanner(BaseEntityForm form)
		{
			m_form = form;
		}

		/// <summary>
		/// The scan command stays where it is configured; no scanner makes it the primary command.
		/// </summary>
		public void TryUpdatePrimaryCommand()
		{
		}

		/// <summary>
		/// Null for commands other than "Scan"; "Scan" cannot run without a scanner.
		/// </summary>
		public bool? CanExecuteCommand(FormCommand command)
		{
			if (command == null || command.Name != ScanCommand)
				return null;
			return false;
		}

		/// <summary>
		/// True when the command was "Scan" (handled here); nothing is scanned without a scanner.
		/// </summary>
		public bool OnExecuteCommand(FormCommand command)
		{
			return command != null && command.Name == ScanCommand;
		}
	}
}
