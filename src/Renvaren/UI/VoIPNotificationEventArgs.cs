using System;

namespace Renvaren.UI
{
    /// <summary>
    /// An incoming remote-assistance call announced by a push notification.
    /// </summary>
    public class VoIPNotificationEventArgs : EventArgs
    {
        public string Arguments { get; set; }
        public string ChatChannel { get; set; }
        public Guid CallId { get; set; }
    }
}
