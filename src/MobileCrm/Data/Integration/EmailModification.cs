using System;
using System.Data;
using Renvaren.Data;

namespace MobileCrm.Data.Integration
{
	/// <summary>
	/// One locally changed e-mail to send to the server: its read flag change and/or its move to another folder.
	/// Read from a row of EmailModel.Query.SqlGetModifiedEmails.
	/// </summary>
	public class EmailModification
	{
		public EmailModification(IDataReader reader)
		{
			Id = reader.GetGuid(0);
			UniqueId = reader.GetString(1);
			IsModified = !reader.IsDBNull(2) && reader.GetBoolean(2);
			IsUnread = !reader.IsDBNull(3) && reader.GetBoolean(3);
			if (reader.FieldCount > 4)
				MoveFolderId = reader.GetSafeString(4);
		}

		/// <summary>
		/// The local e-mail row id.
		/// </summary>
		public Guid Id { get; private set; }

		/// <summary>
		/// The e-mail's id on the server.
		/// </summary>
		public string UniqueId { get; private set; }

		/// <summary>
		/// The read flag was changed locally.
		/// </summary>
		public bool IsModified { get; private set; }

		public bool IsUnread { get; private set; }

		/// <summary>
		/// The server id of the folder to move the e-mail to, or null.
		/// </summary>
		public string MoveFolderId { get; private set; }
	}
}
