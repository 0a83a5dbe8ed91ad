// Stands in for the enums of the Exchange Web Services Managed API (Microsoft.Exchange.WebServices.Data), which no registry serves.
namespace Microsoft.Exchange.WebServices.Data
{
	/// <summary>
	/// Only a few error codes exist in this stub; the library's ServiceError has many more, so
	/// other codes cannot be named against it.
	/// </summary>
	public enum ExchangeVersion { Exchange2007_SP1, Exchange2010, Exchange2010_SP1, Exchange2010_SP2, Exchange2013, Exchange2013_SP1 }

	public enum WellKnownFolderName
	{
		Calendar, Contacts, DeletedItems, Drafts, Inbox, Journal, Notes, Outbox, SentItems, Tasks, MsgFolderRoot,
		SearchFolders, JunkEmail, SyncIssues, Conflicts, LocalFailures, ServerFailures, ConversationHistory, Clutter
	}

	public enum IconIndex
	{
		Default, PostItem, MailRead, MailUnread, MailReplied, MailForwarded, MailEncrypted, MailSmimeSigned, MailEncryptedReplied,
		MailSmimeSignedReplied, MailEncryptedForwarded, MailSmimeSignedForwarded, AppointmentItem, AppointmentRecur,
		AppointmentMeet, AppointmentMeetRecur, AppointmentMeetNY, AppointmentMeetYes, AppointmentMeetNo, AppointmentMeetMaybe
	}

	public enum ChangeType { Create, Update, Delete, ReadFlagChange }
	public enum SyncFolderItemsScope { NormalItems, NormalAndAssociatedItems }
	public enum BodyType { HTML, Text }
	public enum ConflictResolutionMode { NeverOverwrite, AutoResolve, AlwaysOverwrite }
	public enum DeleteMode { HardDelete, SoftDelete, MoveToDeletedItems }
	public enum ServiceResult { Success, Warning, Error }

	public enum ServiceError
	{
		NoError, ErrorItemNotFound, ErrorInvalidSyncStateData, ErrorTransientError, ErrorMailboxStoreUnavailable, ErrorFolderNotFound
	}

	[System.Flags]
	public enum TraceFlags : long { None = 0, EwsRequest = 1, EwsResponse = 2, EwsResponseHttpHeaders = 4, All = 0x7FFFFFFF }

	public enum PhoneNumberKey { BusinessFax, BusinessPhone, HomeFax, HomePhone, MobilePhone, OtherFax, PrimaryPhone }
	public enum PhysicalAddressKey { Business, Home, Other }
	public enum EmailAddressKey { EmailAddress1, EmailAddress2, EmailAddress3 }
}
