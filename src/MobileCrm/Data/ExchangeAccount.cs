using System.Collections.Generic;
using System.Xml.Serialization;

namespace MobileCrm.Data
{
	/// <summary>
	/// The Exchange (or Microsoft 365 mail) account the e-mails, appointments, contacts and tasks are synchronized with.
	/// </summary>
	public class ExchangeAccount : ServerAccount
	{
		public ExchangeAccountType ServerType { get; set; }

		/// <summary>
		/// E-mail conversations are tracked as threads.
		/// </summary>
		public bool TrackThreads { get; set; }

		/// <summary>
		/// The server's folders, once loaded.
		/// </summary>
		[XmlIgnore]
		public IList<Integration.Folder> Folders { get; set; }

		/// <summary>
		/// Identifies the account's folders in the local folder table: its e-mail address, else its user name.
		/// </summary>
		public string GetAccountId()
		{
			return string.IsNullOrEmpty(Email) ? UserName : Email;
		}
	}
}
