/*
 * Schedules local reminder notifications. Add stores a reminder in shared preferences under its
 * name and sets a wake-up alarm at its start time that starts ReminderAndroidService; Remove
 * deletes the entry and cancels that alarm. When the alarm fires, the service reads the stored
 * reminder, posts a notification that opens a mobilecrm: URI carrying the reminder's context, and
 * deletes the entry. After boot, the receiver starts the same service with the reschedule type,
 * which sets alarms again for every stored reminder, so preferences are the one record both paths
 * read.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Database;
using Android.Database.Sqlite;
using Android.Net;
using Android.OS;
using Java.Util;
using Uri = Android.Net.Uri;

namespace Renvaren.UI.MonoDroid
{
	public class ReminderService : IReminderService
	{
		/// <summary>
		/// Query parameter keys and values carried in the data URI of the service intent, telling
		/// OnStartCommand what to do.
		/// </summary>
		private const string INTENT_TYPE = "type";
		private const string INTENT_TYPE_NOTIFY = "notify";
		private const string INTENT_TYPE_RESCHEDULE = "reschedule";
		private const string INTENT_NAME = "name";
		private const int ACTIVITY_REQUEST_CODE = 1;
		private const int SERVICE_REQUEST_CODE = -1;

		/// <summary>
		/// One shared instance; every ToJavaMilliseconds call overwrites its fields before reading
		/// the time.
		/// </summary>
		static Java.Util.Calendar _javaCalendar = Java.Util.Calendar.Instance;

		Context Context;
		AlarmManager AlarmManager;
		ReminderStorage _reminderStorage;

		public ReminderService(Context context)
		{
			Context = context;
			AlarmManager = context.GetSystemService(Context.AlarmService) as AlarmManager;

			_reminderStorage = new ReminderStorage(context); 
		}

		/// <summary>
		/// Storing under an existing name overwrites the saved entry, and because the pending
		/// intent for that name matches, the new alarm replaces the old one.
		/// </summary>
		public void Add(string name, string context, string title, string message, DateTime start, DateTime end)
		{
			long startJavaTime = ToJavaMilliseconds(start);
			long endJavaTime = ToJavaMilliseconds(end);

			ReminderItem item = new ReminderItem() { Name = name, Context = context, Title = title,
				Message = message, StartDate = startJavaTime, EndDate = endJavaTime };

			_reminderStorage.AddReminder(item);

			PendingIntent serviceIntent = GetServicePendingIntent(name);
			// RtcWakeup uses wall-clock time and wakes the device; only the start time drives the
			// alarm, while the end is just stored.
			AlarmManager.Set(AlarmType.RtcWakeup, startJavaTime, serviceIntent);
		}

		public void Remove(string name)
		{
			_reminderStorage.RemoveReminder(name);

			PendingIntent serviceIntent = GetServicePendingIntent(name);
			AlarmManager.Cancel(serviceIntent);
		}

		/// <summary>
		/// The name is encoded in the intent's data URI. Pending intents are matched on intent
		/// data, so each name gets its own pending intent despite the shared request code, and
		/// Remove rebuilds the same one in order to cancel it.
		/// </summary>
		private PendingIntent GetServicePendingIntent(string name)
		{
			Uri.Builder builder = new Uri.Builder();
			builder.AppendQueryParameter(INTENT_TYPE, INTENT_TYPE_NOTIFY).AppendQueryParameter(INTENT_NAME, name);
			Uri uri = builder.Build();

			Intent serviceIntent = new Intent(Context, typeof(ReminderAndroidService));
			serviceIntent.SetData(uri);
			return BaseActivity.GetServicePendingIntent(Context, SERVICE_REQUEST_CODE, serviceIntent, PendingIntentFlags.UpdateCurrent);
		}

		private void RegisterAll()
		{
			foreach (ReminderItem item in _reminderStorage.GetReminders())
			{
				PendingIntent serviceIntent = GetServicePendingIntent(item.Name);
				AlarmManager.Set(AlarmType.RtcWakeup, item.StartDate, serviceIntent);
			}
		}

		/// <summary>
		/// Java calendar months are zero-based, hence Month - 1: a March DateTime is passed as
		/// month 2. The fields are read in the Java calendar's default time zone, whatever the
		/// DateTime's Kind.
		/// </summary>
		private static long ToJavaMilliseconds(DateTime from)
		{
			_javaCalendar.Set(from.Year, from.Month - 1, from.Day, from.Hour, from.Minute, from.Second);
			return _javaCalendar.TimeInMillis;
		}

		class ReminderItem
		{
			public string Name { get; set; }
			public string Context { get; set; }
			public string Message { get; set; }
			public string Title { get; set; }
			public long StartDate { get; set; }
			public long EndDate { get; set; }
		}

		/// <summary>
		/// Each reminder is one string preference keyed by its name, holding a URI query that
		/// encodes the other fields.
		/// </summary>
		class ReminderStorage : IDisposable
		{
			private const string PREFS_NAME = "Reminders";

			private const string URI_CONTEXT = "CONTEXT";
			private const string URI_TITLE = "TITLE";
			private const string URI_MESSAGE = "MESSAGE";
			private const string URI_START = "START";
			private const string URI_END = "END";

			ISharedPreferences SharedPreferences;

			public ReminderStorage(Context context)
			{
				SharedPreferences = context.GetSharedPreferences(PREFS_NAME, FileCreationMode.Private);
			}

			~ReminderStorage()
			{
				Dispose(false);
			}

			public void Dispose()
			{
				Dispose(true);
			}

			protected virtual void Dispose(bool disposing)
			{
				if (disposing)
				{
					if (SharedPreferences != null)
					{
						SharedPreferences.Dispose();
						SharedPreferences = null;
					}
				}
			}

			/// <summary>
			/// Entries whose value is not a string or does not parse are skipped instead of failing
			/// the whole read.
			/// </summary>
			public List<ReminderItem> GetReminders()
			{
				List<ReminderItem> items = new List<ReminderItem>();

				var all = SharedPreferences.All;
				if (all != null)
				{
					foreach (var pair in all)
					{
						string value = pair.Value as string;
						if (value != null)
						{
							ReminderItem item = ParseItem(pair.Key, value);
							if (item != null)
								items.Add(item);
						}
					}
				}

				return items;
			}

			/// <summary>
			/// Null context, title or message are left out of the query, so they read back as null;
			/// start and end are written as decimal longs. Commit saves synchronously before
			/// returning.
			/// </summary>
			public void AddReminder(ReminderItem item)
			{
				var editor = SharedPreferences.Edit();

				Uri.Builder builder = new Uri.Builder();
				if (item.Context != null)
					builder.AppendQueryParameter(URI_CONTEXT, item.Context);
				if (item.Title != null)
					builder.AppendQueryParameter(URI_TITLE, item.Title);
				if (item.Message != null)
					builder.AppendQueryParameter(URI_MESSAGE, item.Message);
				builder.AppendQueryParameter(URI_START, item.StartDate.ToString());
				builder.AppendQueryParameter(URI_END, item.EndDate.ToString());

				Uri uri = builder.Build();
				editor.PutString(item.Name, uri.ToString());

				editor.Commit();
				editor.Dispose();
			}

			public ReminderItem GetReminder(string name)
			{
				string value = SharedPreferences.GetString(name, null);
				if (value != null)
					return ParseItem(name, value);

				return null;
			}

			public void RemoveReminder(string name)
			{
				var editor = SharedPreferences.Edit();
				editor.Remove(name);
				editor.Commit();
				editor.Dispose();
			}

			/// <summary>
			/// Any failure, such as a missing START making long.Parse throw, is swallowed and
			/// yields null.
			/// </summary>
			ReminderItem ParseItem(string name, string value)
			{
				try
				{
					Uri uri = Uri.Parse(value);
					if (uri != null)
					{
						string context = uri.GetQueryParameter(URI_CONTEXT);
						string title = uri.GetQueryParameter(URI_TITLE);
						string message = uri.GetQueryParameter(URI_MESSAGE);
						string startString = uri.GetQueryParameter(URI_START);
						string endString = uri.GetQueryParameter(URI_END);
						long start = long.Parse(startString);
						long end = long.Parse(endString);
						return new ReminderItem() { Name = name, Context = context, Title = title, Message = message, StartDate = start, EndDate = end };
					}
				}
				catch
				{
				}

				return null;
			}
		}

		[Service]
		public class ReminderAndroidService : Service
		{
			const int NOTIFICATION_ID = 1;

			/// <summary>
			/// Evaluated once per process, when the class is first used.
			/// </summary>
			static bool _oreo = (int)Android.OS.Build.VERSION.SdkInt >= (int)BuildVersionCodes.O;

			public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
			{
				// Workaround for Android 8 'Context.startForegroundService() did not then call Service.startForeground()' error
				if (_oreo)
				{
					var dummyIntent = CreatePendingIntent(string.Empty);
					var notification = Platform.CreateNotification(this, string.Empty, string.Empty, string.Empty, true, -1, true, dummyIntent);
					StartForeground(NOTIFICATION_ID, notification);
				}

				// A missing data URI or an unknown type falls through to stopping the service
				// without doing anything else.
				Uri uri = intent.Data;
				if (uri != null)
				{
					string type = uri.GetQueryParameter(INTENT_TYPE);
					if (type != null)
					{
						if (type.Equals(INTENT_TYPE_NOTIFY))
						{
							string name = uri.GetQueryParameter(INTENT_NAME);
							ShowNotification(name);
						}
						else if (type.Equals(INTENT_TYPE_RESCHEDULE))
						{
							// A fresh ReminderService reads the same preferences file, so it sees
							// every reminder saved by earlier instances.
							ReminderService reminderService = new ReminderService(this);
							reminderService.RegisterAll();
						}
					}
				}

				// StopSelf(startId) stops only if no newer start request is pending; NotSticky
				// keeps the system from restarting the service after it is killed.
				StopSelf(startId);
				return StartCommandResult.NotSticky;
			}

			public override Android.OS.IBinder OnBind(Intent intent)
			{
				return null;
			}

			/// <summary>
			/// Nothing is shown if the name is no longer stored, as after Remove. The notification
			/// tag is the reminder name with a fixed id 4, so a reminder replaces only an earlier
			/// one with the same name; the entry is deleted afterwards so it fires once.
			/// </summary>
			void ShowNotification(string name)
			{
				if (name != null)
				{
					using (ReminderStorage storage = new ReminderStorage(this))
					{
						ReminderItem item = storage.GetReminder(name);
						if (item != null)
						{
							var manager = this.GetSystemService(Context.NotificationService) as NotificationManager;

							using (var pendingIntent = CreatePendingIntent(item.Context))
							{
								using (var notification = Platform.CreateNotification(this, item.Title, item.Message,
									item.Title, true, -1, false, pendingIntent))
								{
									manager.Notify(name, 4, notification);
								}
							}

							storage.RemoveReminder(name);
						}
					}
				}
			}

			/// <summary>
			/// Builds a "mobilecrm" scheme URI whose query is the given context string, opened with
			/// ActionView when the notification is tapped.
			/// </summary>
			PendingIntent CreatePendingIntent(string context)
			{
				Uri.Builder uriAppBuilder = new Uri.Builder();
				uriAppBuilder.Scheme("mobilecrm").Query(context);
				Uri appUri = uriAppBuilder.Build();
				Intent onClickActivity = new Intent(Intent.ActionView, appUri);
				return BaseActivity.GetActivityPendingIntent(this, onClickActivity, ACTIVITY_REQUEST_CODE, PendingIntentFlags.UpdateCurrent);
			}
		}

		[BroadcastReceiver]
		[IntentFilter(new string[] { "android.intent.action.BOOT_COMPLETED" }, Categories = new string[] { "android.intent.category.DEFAULT" })]
		public class ReminderBroadcastReceiver : BroadcastReceiver
		{
			// Runs after boot. On Android 8 and later the service is started in the foreground,
			// which the service answers by calling StartForeground in OnStartCommand.
			public override void OnReceive(Context context, Intent intent)
			{
				Uri.Builder uriAppBuilder = new Uri.Builder();
				uriAppBuilder.AppendQueryParameter(INTENT_TYPE, INTENT_TYPE_RESCHEDULE);
				Uri uri = uriAppBuilder.Build();

				Intent serviceIntent = new Intent(context, typeof(ReminderAndroidService));
				serviceIntent.SetData(uri);

				if ((int)Android.OS.Build.VERSION.SdkInt >= (int)BuildVersionCodes.O)
				{
					context.ApplicationContext.StartForegroundService(serviceIntent);
				}
				else
				{
					context.ApplicationContext.StartService(serviceIntent);
				}
			}
		}
	}
}
