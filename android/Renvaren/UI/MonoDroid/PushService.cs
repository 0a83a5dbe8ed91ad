/*
 * Handles Google Cloud Messaging push: registration, incoming messages and the notifications they
 * raise. Register saves the push categories to a file and starts PushRegistrationIntentService,
 * which fetches a token and hands it to the main activity through OnRegistered. A token refresh
 * starts the same service again. PushListenerService passes each message to ProcessGcmMessage,
 * which gives chat-group messages to a running activity or queues them in a notification file,
 * then posts a notification with action buttons read back from the categories file. Static fields
 * hold the rolling notification ID and the cached group summaries, shared by every call in the
 * process.
 */
using Android.App;
using Android.Content;
using Android.Gms.Common;
using Android.Support.V4.App;
using Android.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;


namespace Renvaren.UI.MonoDroid
{
    public static class PushService
    {
        /// <summary>
        /// Extra keys and values on intents to the main activity: GCM_TYPE names the kind of event
        /// and GCM_DATA carries its payload.
        /// </summary>
        public const string GCM_TYPE = "gcm";
        public const string GCM_REGISTERED = "reg";
        public const string GCM_UNREGISTERED = "unreg";
        public const string GCM_MESSAGE = "msg";
        public const string GCM_NOTIFICATIONCLICK = "notifclick";
        public const string GCM_DATA = "data";

        /// <summary>
        /// Both files live in the app's private files directory.
        /// </summary>
        private const string NOTIFICATION_FILE = "notification.gcm";
        private const string CATEGORIES_FILE = "PushCategories.cfg";
        public const string SENDER_ID = "YOUR_GCM_SENDER_ID";

        /// <summary>
        /// Cached group summaries: slot 0 for the entity group, slot 1 for the chat group.
        /// </summary>
        private static Notification[] _summaryNotifications = new Notification[2];
        /// <summary>
        /// Per-message IDs start here, far above the fixed summary IDs 1 and 3, so the two never
        /// collide.
        /// </summary>
        private static int _nextNotificationID = 65536;

        private const string EntityNotificationGroupId = "MobileCRM.ENTITY";
        private const string ChatNotificationGroupId   = "MobileCRM.CHAT";

        /// <summary>
        /// Looked up by assembly-qualified name on every read; Type.GetType returns null if that
        /// type cannot be loaded.
        /// </summary>
        private static Java.Lang.Class MainActivityClass { get { return Java.Lang.Class.FromType(Type.GetType("MobileCrm.MobileCRMActivity,MobileCrm")); } }

        /// <summary>
        /// When Play Services is unavailable nothing happens and no categories are saved. Otherwise
        /// the token is fetched in the background service while the categories are written right
        /// away.
        /// </summary>
        public static void Register(BaseActivity activity, IEnumerable<string> categories)
        {
            if (GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(activity) == ConnectionResult.Success)
            {
                var intent = new Intent(activity, typeof(PushRegistrationIntentService));
                activity.StartService(intent);
                SaveCategories(activity, categories.ToArray());
            }
        }
        public static void OnRegistered(string token, Context context)
        {
            SendIntent(GCM_REGISTERED, token, context);
        }

        /// <summary>
        /// Every key/value pair of the message is flattened into newline-separated key=value text,
        /// which is what the activity receives or the queue file stores.
        /// </summary>
        public static void ProcessGcmMessage(Context context, string from, Android.OS.Bundle data)
        {
            StringBuilder msg = new StringBuilder();
            foreach (var key in data.KeySet())
                msg.AppendLine(key + "=" + data.Get(key));

            string type = data.GetString("type");
            string msgText = data.GetString("message");
            string entity = data.GetString("entity");
            string action = msg.ToString();
            int notificationGroupIndex;
            string groupId;
            // A non-chat message with an entity goes to the entity group, with summary ID 3.
            // Everything else goes to the chat group, with ID 1, and is also handed to the app:
            // sent straight to a running activity, or appended to the file for GetNotifications to
            // read later.
            if (type != "chat" && !string.IsNullOrEmpty(entity))
            {
                notificationGroupIndex = 3;
                groupId = EntityNotificationGroupId;
            }
            else
            {
                notificationGroupIndex = 1;
                groupId = ChatNotificationGroupId;

                if (BaseActivity.IsActivityRunning)
                    SendIntent(GCM_MESSAGE, action, context);
                else
                    StoreNotification(context, action);

            }

            // A visible notification needs message text and either the chat type or an entity, so
            // a chat-group message without either reaches the app but shows nothing.
            if (!String.IsNullOrEmpty(msgText) && (type == "chat" || !string.IsNullOrEmpty(entity)))
            {
                string title = data.GetString("title");
              
                var notificationManager = NotificationManager.FromContext(context);

                // ensure notification has different id for next notification.
                int notificationID = _nextNotificationID++;
                // IDs cycle through 65536 to 66560 inclusive. The call that hands out 66560 resets
                // the counter, so the following call gets 65536 again.
                if (notificationID >= 66560)
                    _nextNotificationID = 65536;

                //no matter what If the user taps the notification, bring him back to our MainActivity
                var intent = new Intent(context, MainActivityClass);
                intent.PutExtra(GCM_TYPE, GCM_NOTIFICATIONCLICK);
                intent.PutExtra(GCM_DATA, action);
                intent.AddFlags(ActivityFlags.ClearTop);
                // The notification ID doubles as the request code, so each message keeps its own
                // pending intent instead of reusing an earlier one.
                PendingIntent pendingIntent = PendingIntent.GetActivity(context, notificationID, intent, PendingIntentFlags.OneShot);
                
                //if title is empty, use application name as title
                if (string.IsNullOrEmpty(title))
                    title = context.ApplicationInfo.LoadLabel(context.PackageManager);

                // Looks up a drawable named notification in the app's own package; GetIdentifier
                // returns 0 when there is none.
                int notificationIcon = context.Resources.GetIdentifier(context.PackageName + ":drawable/notification", null, null);

                Notification notification;
                using (var builder = new NotificationCompat.Builder(context, "Default_Notifications"))
                {
                    builder.SetSmallIcon(notificationIcon)
                            .SetTicker(msgText)
                            .SetContentTitle(title)
                            .SetContentText(msgText)
                            .SetAutoCancel(true)
                            .SetGroup(groupId)
                            .SetContentIntent(pendingIntent);

                    //Add actions
                    var category = data.GetString("category");
                    if (!string.IsNullOrEmpty(entity) && !string.IsNullOrEmpty(category))
                    {
                        foreach (var action_info in GetCategoryActions(context, category))
                        {
                            var actionIntent = new Intent(context, MainActivityClass);
                            actionIntent.SetDataAndType(Android.Net.Uri.Parse("mobilecrm://open?" + entity.Replace(',', ';') + "&requiresync"), "btnaction/" + action_info.Key);
                            actionIntent.AddFlags(ActivityFlags.ClearTop);
                            PendingIntent pendingActionIntent = PendingIntent.GetActivity(context, 0, actionIntent, PendingIntentFlags.OneShot);
                            builder.AddAction(0, action_info.Value, pendingActionIntent);
                        }
                    }

                    notification = builder.Build();
                    // Sound is added on top of whatever defaults the builder already set.
                    notification.Defaults |= NotificationDefaults.Sound;
                }

                notificationManager.Notify(notificationID, notification);

                var groupNotification = GetSummaryNotification(context, notificationGroupIndex == 3 ? 0 : 1, notificationIcon, groupId);
                if (groupNotification != null)
                    notificationManager.Notify(notificationGroupIndex, groupNotification);
            }
        }
        /// <summary>
        /// On first use for a slot, this builds and caches a summary and returns null. Later calls
        /// return the cached one, which the caller then posts.
        /// </summary>
        static Notification GetSummaryNotification(Context context, int index, int icon, string groupID)
        {
            var notification = _summaryNotifications[index];
            if (notification != null)
                return notification;

            using (var builder = new NotificationCompat.Builder(context, "Silent_Notifications"))
            {
                _summaryNotifications[index] = builder.SetSmallIcon(icon).SetGroup(groupID).SetGroupSummary(true).SetAutoCancel(true).Build();
            }
            return null;
        }

        /// <summary>
        /// Both callers pass service contexts, and starting an activity from outside an activity
        /// needs NewTask.
        /// </summary>
        static void SendIntent(string type, string data, Context context)
        {
            var intent = new Intent(context, MainActivityClass);
            intent.PutExtra(GCM_TYPE, type);
            intent.PutExtra(GCM_DATA, data);
            intent.SetFlags(ActivityFlags.NewTask);
            context.StartActivity(intent);
        }

        /// <summary>
        /// Splits the queued texts on the NUL that StoreNotification writes between entries; a
        /// missing file gives an empty array.
        /// </summary>
        public static string[] GetNotifications(Context context)
        {
            string filePath;
            using (var file = new Java.IO.File(context.FilesDir, NOTIFICATION_FILE))
            {
                if (!file.Exists())
                    return new string[0];
                filePath = file.Path;
            }

            using (StreamReader streamReader = File.OpenText(filePath))
                return streamReader.ReadToEnd().Split('\0');
        }

        /// <summary>
        /// Deletes the queue file. With removeActive it also cancels the chat summary, ID 1, and on
        /// API 23 or later it first cancels each active notification whose group key contains the
        /// chat group ID.
        /// </summary>
        public static void ClearNotifications(Context context, bool removeActive)
        {
            using (var file = new Java.IO.File(context.FilesDir, NOTIFICATION_FILE))
                file.Delete();

            if (removeActive)
            {
                var notificationManager = NotificationManager.FromContext(context);
                if (Android.OS.Build.VERSION.SdkInt >= Android.OS.BuildVersionCodes.M)
                {
                    foreach (var notification in notificationManager.GetActiveNotifications())
                    {
                        var groupKey = notification.GroupKey;
                        if (groupKey != null && groupKey.Contains(ChatNotificationGroupId))
                            notificationManager.Cancel(notification.Id);
                    }
                }
                notificationManager.Cancel(1);
            }
        }

        /// <summary>
        /// A single NUL is written before every entry except the first, so storing A and then B
        /// leaves "A\0B", with no separator at either end.
        /// </summary>
        static void StoreNotification(Context context, string data)
        {
            bool create = false;
            string filePath;
            using (var file = new Java.IO.File(context.FilesDir, NOTIFICATION_FILE))
            {
                if (!file.Exists())
                {
                    file.CreateNewFile();
                    create = true;
                }
                filePath = file.Path;
            }

            using (var stream = File.AppendText(filePath))
            {
                if (!create)
                    stream.Write('\0');
                stream.Write(data);
                stream.Flush();
            }
        }
        /// <summary>
        /// FileMode.Create truncates any earlier file, so the file holds exactly the new
        /// categories, one per line in UTF-8.
        /// </summary>
        static void SaveCategories(Context context, string[] categories)
        {
            using (var stream = File.Open(Path.Combine(context.FilesDir.AbsolutePath, CATEGORIES_FILE), FileMode.Create))
            {
                var bytes = Encoding.UTF8.GetBytes(string.Join("\n", categories));
                stream.Write(bytes, 0, bytes.Length);
                stream.SetLength(bytes.Length);
            }
        }

        /// <summary>
        /// Lazily scans for lines that start with the category and a dot. With category c, the line
        /// "c.k=Label" yields (k, Label). Lines with no '=' are skipped, and any text after a
        /// second '=' is dropped.
        /// </summary>
        static IEnumerable<KeyValuePair<string, string>> GetCategoryActions(Context context, string category)
        {
            var categoryPath = Path.Combine(context.FilesDir.AbsolutePath, CATEGORIES_FILE);
            if (File.Exists(categoryPath))
                using (StreamReader reader = File.OpenText(categoryPath))
                {
                    string prefix = category + ".";
                    while (!reader.EndOfStream)
                    {
                        var line = reader.ReadLine();
                        if (line.StartsWith(prefix, StringComparison.Ordinal))
                        {
                            var arr = line.Substring(prefix.Length).Split('=');
                            if (arr.Length >= 2)
                                yield return new KeyValuePair<string, string>(arr[0], arr[1]);
                        }
                    }
                }
        }

    }

    /// <summary>
    /// Receives each incoming message and processes it with this service as the context.
    /// </summary>
    [Service]
    [IntentFilter(new[] {"com.google.android.c2dm.intent.RECEIVE"})]
    public class PushListenerService : Android.Gms.Gcm.GcmListenerService
    {
        public override void OnMessageReceived(string from, Android.OS.Bundle data)
        {
            PushService.ProcessGcmMessage(this, from, data);
        }
    }

    [Service(Exported = false)] // <-- not exported, only available to our app.    
    public class PushRegistrationIntentService : IntentService
    {
        private const string TAG = "RegIntentService";
        public PushRegistrationIntentService() : base("RegIntentService") { }

        /// <summary>
        /// Locking on the constant TAG string lets only one token request in this process run at a
        /// time. Any failure, including in forwarding the token, is only logged.
        /// </summary>
        protected override void OnHandleIntent(Intent intent)
        {
            try
            {
                lock (TAG)
                {
                    var instanceID = Android.Gms.Iid.InstanceID.GetInstance(ApplicationContext);
                    var token = instanceID.GetToken(PushService.SENDER_ID,
                        Android.Gms.Gcm.GoogleCloudMessaging.InstanceIdScope, null);
                    Log.Info(TAG, "GCM Registration Token received");
                    PushService.OnRegistered(token, this);
                }
            }
            catch (Exception e)
            {
                Android.Util.Log.Debug(TAG, "Failed to complete token refresh", e);
            }
        }
    }

    [Service]
    [IntentFilter(new[] { "com.google.android.gms.iid.InstanceID" })]
    public class PushInstanceIDListenerService : Android.Gms.Iid.InstanceIDListenerService
    {
        private const string TAG = "MyInstanceIDLS";

        // If you need to handle the generation of a token, initially or
        // after a refresh this is where you should do that.
        public override void OnTokenRefresh()
        {
            // Runs registration again so the refreshed token reaches the activity. If StartService
            // throws IllegalStateException, the refresh is skipped silently.
            var intent = new Intent(this, typeof(PushRegistrationIntentService));
            try
            {
                this.StartService(intent);
            }
            catch (Java.Lang.IllegalStateException) { }
        }
    }
}
