/*
 * Android side of the notification center. Initialize installs one instance into
 * Platform.NotificationCenter and Destroy removes it, and static entry points raise that
 * instance's events. A push payload is newline-separated key=value text, parsed into
 * NotificationEventArgs; known keys fill fields and other keys are ignored. On receipt, a payload
 * with a remote-assist value first reports an incoming call, whose callback raises
 * VoIPNotificationReceived and answers it. NotificationReceived is then raised, and if a
 * subscriber marks a chat notification handled, its status-bar notifications are cancelled.
 */
using System;
using System.Linq;

using Android.Content;

namespace Renvaren.UI.MonoDroid
{
    public partial class NotificationCenter : INotificationCenter
    {
        /// <summary>
        /// Private, so the only instance is the one Initialize creates.
        /// </summary>
        NotificationCenter()
        {
        }

        public static void Initialize()
        {
            Platform.NotificationCenter = new NotificationCenter();
        }

        public static void Destroy()
        {
            Platform.NotificationCenter = null;
        }

        static NotificationEventArgs GetPushDataArgs(string gcmData)
        {
            var args = new NotificationEventArgs();
            
            foreach (var keyValue in gcmData.Split('\n'))
            {
                // Lines with no '=' or starting with '=' are skipped. The value is everything
                // after the first '=', so "args=a=b" gives Arguments "a=b". A repeated key keeps
                // its last value.
                var idx = keyValue.IndexOf('=');
                if (idx > 0)
                {
                    string value = keyValue.Substring(idx + 1);
                    switch (keyValue.Substring(0, idx))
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
                        case "btnaction":
                            args.ButtonAction = value;
                            break;
                        case "remoteassist":
                            args.Remoteassist = value;
                            break;
                    }
                }
            }
            return args;
        }

        public static bool OnNotificationReceived(string cmd)
        {
            bool result = false;
            // With no installed center or no NotificationReceived subscribers, the payload is not
            // parsed and no call is reported.
            var center = Platform.NotificationCenter as NotificationCenter;
            var notificationReceived= center?.NotificationReceived;
            if (notificationReceived != null)
            {
                // A null command produces args whose only set field is Badge = 1.
                var args = cmd != null ? GetPushDataArgs(cmd) : new NotificationEventArgs() { Badge = 1 };                
                if (!string.IsNullOrEmpty(args.Remoteassist))
                {
                    var callManager = Platform.GetService<IHoustonCallManager>();
                    // The callback runs with the reported call. It raises VoIPNotificationReceived
                    // with the remote-assist value, the chat channel and the call's Id, then
                    // answers that call by Id.
                    callManager?.ReportNewIncomingCall(call => {
                            center.VoIPNotificationReceived?.Invoke(center, new VoIPNotificationEventArgs() { Arguments = args.Remoteassist, ChatChannel = args.Channel, CallId = call.Id });
                            callManager.AnswerCall(call.Id.ToString());
                        }
                    );                    
                }

                notificationReceived(center, args);

                // Handled is set by subscribers during the event. Chat notifications are removed
                // only when the channel text parses as a Guid.
                if (args.Handled && args.Type == "chat" && Guid.TryParse(args.Channel, out Guid channel))
                    center.RemoveChatNotifications(channel);
            }
            return result;
        }

        public static void OnNotificationClicked(string cmd)
        {
            var center = Platform.NotificationCenter as NotificationCenter;
            var handler = center != null ? center.NotificationClicked : null;
            // Clicks without a payload are ignored, and so are clicks when no handler is attached.
            if (handler != null && cmd != null)
            {
                var args = GetPushDataArgs(cmd);
                handler(center, args);
            }           
        }
        
        public event EventHandler<NotificationEventArgs> NotificationReceived;

        public event EventHandler<NotificationEventArgs> NotificationClicked;

        public event EventHandler<VoIPNotificationEventArgs> VoIPNotificationReceived;

        public void RemoveChatNotifications(Guid? channel)
        {
            var context = BaseActivity.Instance;
            if (context != null)
            {
                var manager = Android.App.NotificationManager.FromContext(context);
                // GetActiveNotifications needs API 23. Below that only notification id 1 is
                // cancelled.
                if ((int)Android.OS.Build.VERSION.SdkInt >= 23)
                {
                    foreach (var n in manager.GetActiveNotifications())
                    {                        
                        var groupKey = n.GroupKey;
                        // Only notifications whose group key contains "MobileCRM.CHAT" are
                        // considered. With a channel given, those whose stored channel extra is
                        // missing, unparsable or different are kept. With a null channel, every
                        // one of them is cancelled.
                        if (groupKey != null && groupKey.Contains("MobileCRM.CHAT"))
                        {
                            string chat = n.Notification.Extras.GetString("renvaren.chat.channel");
                            if (channel != null) //if chat is specified remove only notifications related to current chat
                            {
                                 if (!Guid.TryParse(chat, out Guid g))
                                    continue;
                                if (!channel.Value.Equals(g))
                                    continue;
                            }
                            manager.Cancel(n.Id);
                        }
                    }
                }
                // Notification id 1 is cancelled in every case, after the per-chat pass.
                manager.Cancel(1);
            }
        }
    }
}
