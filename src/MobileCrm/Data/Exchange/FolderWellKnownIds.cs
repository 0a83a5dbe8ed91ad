/*
 * Holds one constant Guid per well-known mailbox folder, each parsed once when the class is first
 * used, for code that refers to these folders by a fixed local id.
 */
using System;

namespace MobileCrm.Data.Exchange
{
	/// <summary>
	/// Fixed local ids (renvaren_folder) of the mailbox's well-known folders, the same for every mailbox
	/// service (Exchange, Graph) and device.
	/// </summary>
	public static class FolderWellKnownIds
	{
		/// <summary>
		/// The values are literals that must stay unchanged: folder records saved under a value
		/// would stop matching it after an edit, and every mailbox service relies on getting the
		/// same value for the same folder.
		/// </summary>
		public static readonly Guid MsgFolderRootId = new Guid("aea51e0d-9bcb-5011-8595-a772f4919bd2");
		public static readonly Guid InboxId = new Guid("8023ed49-c779-5eab-a685-2f536b8b7e5a");
		public static readonly Guid SentItemsId = new Guid("df5b1324-1780-52c6-8877-ee4a434c50f6");
		public static readonly Guid DeletedItemsId = new Guid("3df105ff-4534-5566-9468-91ef394b6fd5");
		public static readonly Guid DraftsId = new Guid("1703e2ea-5b7f-5b24-974c-a6c41e46dd1e");
		public static readonly Guid OutboxId = new Guid("03c66ab3-a45b-5939-95b3-6c214e811fd7");
		public static readonly Guid JunkEmailId = new Guid("071a05f9-20f6-5809-9d2d-34ee4fb57f6d");
		public static readonly Guid CalendarId = new Guid("36dceb15-e8b7-5ba8-9c3a-95ab55942949");
		public static readonly Guid ContactsId = new Guid("272c0645-ddb5-52a5-8abe-e109f4f6506d");
		public static readonly Guid TasksId = new Guid("45749392-0613-5b55-b1d1-378790381232");
		public static readonly Guid NotesId = new Guid("9a869a7f-68db-5342-9870-7cb2048aa672");
		public static readonly Guid JournalId = new Guid("488db2ef-61d8-5c50-8922-0e97e2369d7e");
		public static readonly Guid ClutterId = new Guid("e51a81eb-f499-50cb-86e2-fefb7d971b37");
		public static readonly Guid ConflictsId = new Guid("f4070333-3259-50e9-b747-92a7a4d4da74");
		public static readonly Guid ConversationHistoryId = new Guid("c29b4ffd-8612-5f73-929a-185130fc8cde");
		public static readonly Guid LocalFailuresId = new Guid("a6d96d19-9c88-5893-b4e4-b15c069151de");
		public static readonly Guid ServerFailuresId = new Guid("ee0fe891-07c5-53a6-9991-8bb856bc8cdd");
		/// <summary>
		/// Each field is static readonly rather than const because a Guid cannot be a compile-time
		/// constant; callers compare against the values of these instances.
		/// </summary>
		public static readonly Guid SyncIssuesId = new Guid("f5e05c4b-4e38-56e7-8c44-657cc967f1a3");
	}
}
