/*
 * Names used to read and write Android's calendar content provider: column names from its
 * calendars, events and reminders tables, the provider authority, the local account type, and
 * numeric codes for calendar access levels and reminder methods. The strings and numbers match
 * Android's CalendarContract constants, so changing any of them would break provider queries.
 */
namespace Renvaren.UI.MonoDroid
{
	static class Constants
	{
		public const string Id = "_id";
		public const string CalendarDisplayName = "calendar_displayName";
		public const string AccountName = "account_name";
		public const string AccountType = "account_type";
		public const string Title = "title";
		public const string Dtstart = "dtstart";
		public const string Dtend = "dtend";
		public const string AllDay = "allDay";
		public const string CalendarId = "calendar_id";
		public const string Description = "description";
		public const string EventTimezone = "eventTimezone";
		public const string Name = "name";
		public const string CalendarColor = "calendar_color";
		public const string CalendarAccessLevel = "calendar_access_level";
		public const string OwnerAccount = "ownerAccount";
		public const string Visible = "visible";
		public const string SyncEvents = "sync_events";
		/// <summary>
		/// Query parameter that, when set to true along with the account name and type, lets a
		/// caller write rows as a sync adapter; the provider requires this to create calendars.
		/// </summary>
		public const string CallerIsSyncadapter = "caller_is_syncadapter";
		public const string HasAlarm = "hasAlarm";
		public const string CustomAppPackage = "customAppPackage";
		public const string CustomAppUri = "customAppUri";
		public const string OriginalId = "original_sync_id";

		public const string Authority = "com.android.calendar";
		public const string AccountTypeLocal = "LOCAL";

		public class Reminders
		{
			public const string EventId = "event_id";
			public const string Method = "method";
			public const string Minutes = "minutes";
		}

		/// <summary>
		/// Values rise with privilege, from none at 0 to root at 800, so access levels can be
		/// compared numerically. The members are not listed in numeric order.
		/// </summary>
		public enum CalendarAccess
		{
			AccessContributor = 500,
			AccessEditor = 600,
			AccessFreebusy = 100,
			AccessNone = 0,
			AccessOverride = 400,
			AccessOwner = 700,
			AccessRead = 200,
			AccessRespond = 300,
			AccessRoot = 800,
		}

		public enum RemindersMethods
		{
			Default = 0, // Alarm pre 2.2		Alert and Notification 2.2 and after
			Alert = 1, // Alert pre 2.2		Should be used after 2.2 or newer
			Email = 2,
			Sms = 3,
			Alarm = 4, // Alarm 2.2 or newer
		}
	}
}
