/*
 * Turns Windows push notifications into the app's notification events. Initialize creates the one
 * instance and hands it to Platform, and Register opens the push channel and attaches the receive
 * handler through that instance. Incoming toast and badge pushes become NotificationEventArgs,
 * raised as NotificationReceived on the UI thread. Toast launch strings and clicked-notification
 * strings are parsed into the same fields by GetPushDataArgs. Chat toasts can be cleared from the
 * notification history.
 */
using Renvaren.UI;
using System;
using System.Threading.Tasks;
using Windows.Data.Xml.Dom;
using Windows.Networking.PushNotifications;
using Windows.UI.Notifications;

namespace Renvaren.UI.WindowsRT
{
    public class NotificationCenter : INotificationCenter
    {
        public static NotificationCenter Instance { get; private set; }
        private PushNotificationChannel _channel;

        private NotificationCenter() { }

        public static void Initialize()
        {
            if (Instance == null)
            {
                Instance = new NotificationCenter();
                Platform.NotificationCenter = Instance;
            }
        }

        /// <summary>
        /// Only the call that creates the channel returns its URI; any later call, or a null
        /// channel, returns null because _channel is already set or nothing was created.
        /// </summary>
        public async Task<string> Register()
        {
            if (this._channel == null)
            {
                this._channel = await PushNotificationChannelManager.CreatePushNotificationChannelForApplicationAsync();

                if (this._channel != null)
                {
                    // The handler is reached through the static Instance, which Initialize sets;
                    // with the private constructor, that is the only instance there can be.
                    this._channel.PushNotificationReceived += NotificationCenter.Instance.channel_PushNotificationReceived;
                    return this._channel.Uri;
                }
            }

            return null;
        }


        public event System.EventHandler<NotificationEventArgs> NotificationReceived;
        public event System.EventHandler<NotificationEventArgs> NotificationClicked;
        public event System.EventHandler<VoIPNotificationEventArgs> VoIPNotificationReceived;

        /// <summary>
        /// Each line is read as key and value split at the first colon, so values may hold colons.
        /// For example "type:chat\nentity:a&amp;amp;b" sets Type to "chat" and Entity to "a&amp;b"
        /// after HTML decoding. Lines with no colon, or a colon first, are skipped, unknown keys
        /// are ignored, and a repeated key keeps its last value.
        /// </summary>
        private static void GetPushDataArgs(NotificationEventArgs args, string gcmData)
        {
            string[] split = gcmData.Split('\n');
            foreach (string s in split)
            {
                int idxcolon = s.IndexOf(':');
                if (idxcolon > 0)
                {
                    string value = System.Net.WebUtility.HtmlDecode(s.Substring(idxcolon + 1));
                    switch (s.Substring(0, idxcolon))
                    {
                        case "type":
                            args.Type = value;
                            break;
                        case "entity":
                            args.Entity = value;
                            break;
                        case "channel":
                            args.Channel = value;
                            break;
                        case "args":
                            args.Arguments = value;
                            break;
                        case "action":
                            args.ButtonAction = value;
                            break;
                    }
                }           
            }
        }

        public void channel_PushNotificationReceived(PushNotificationChannel sender, PushNotificationReceivedEventArgs args)
        { 
            NotificationEventArgs notifArgs;
            switch (args.NotificationType)
            {
                case PushNotificationType.Toast:
                    ToastNotification toastNotification = args.ToastNotification;
                    // The toast Tag is only a default Type; a "type" key in the launch string
                    // overwrites it.
                    string type = toastNotification.Tag;
                    notifArgs = new NotificationEventArgs() { Type = type };
                    // A toast without a launch attribute yields null here, and then only the Tag
                    // is reported.
                    string launch = ((IXmlNodeSerializer)toastNotification.Content.SelectSingleNode("toast/@launch"))?.InnerText;
                    if (launch != null)
                        GetPushDataArgs(notifArgs, launch);
                    break;
                case PushNotificationType.Badge:
                    notifArgs = new NotificationEventArgs() { Badge = 1 };
                    break;
                // Pushes other than toast and badge raise no event.
                default:
                    return;
            }

            // With no current window, no event is raised and args.Cancel stays unchanged.
            Microsoft.UI.Xaml.Window mainWindow = BaseApplication.GetCurrentWindow();
            if (mainWindow != null)
            {
                // The wait lets the handler's Handled value reach args.Cancel before this method
                // returns.
                BaseApplication.RunAndWaitOnUIThread(() =>
                {
                    var t = this.NotificationReceived;
                    if (t != null)
                    {
                        t.Invoke(this, notifArgs);
                        // Only a visible window can suppress the system toast; when hidden, the
                        // toast is shown even if a subscriber set Handled.
                        if (mainWindow.Visible && mainWindow.AppWindow.IsVisible)
                            args.Cancel = notifArgs.Handled;
                    }
                });
            }
        }

        public void OnNotificationClick(string args)
        {
            // Unlike the received path, this is queued without waiting, since nothing is returned
            // to the caller.
            BaseApplication.RunOnUIThread(() =>
            {
                var t = this.NotificationClicked;
                if (t != null)
                {
                    var notifArgs = new NotificationEventArgs(); GetPushDataArgs(notifArgs, args);
                    t.Invoke(this, notifArgs);
                }
            });
        }

        public void RemoveChatNotifications(Guid? channel)
        {
            try
            {
                // With a channel, only that channel's chat toast is removed; otherwise the
                // whole chat group is cleared. Errors from the history are swallowed.
                if (channel.HasValue)
                    ToastNotificationManager.History.Remove(channel.Value.ToString(), "chat");
                else
                    ToastNotificationManager.History.RemoveGroup("chat");
            }
            catch { }
        }

        public void RemoveLocalNotification(string id)
        {
        }

        public void ScheduleLocalNotification(string id, string title, string message, DateTime start, string context, System.Action<Exception> onScheduled)
        {
        }
    }
}
