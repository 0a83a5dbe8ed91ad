using System;

namespace Renvaren.UI
{
    /// <summary>
    /// A push notification as parsed by the platform. Text fields are null when the payload did
    /// not carry them; Badge is set for badge-only pushes. A handler sets Handled when it consumed
    /// the notification, so the platform can drop its own display of it.
    /// </summary>
    public class NotificationEventArgs : EventArgs
    {
        public string Type { get; set; }
        public string Entity { get; set; }
        public string Channel { get; set; }
        public string Arguments { get; set; }
        public string ButtonAction { get; set; }
        public string Remoteassist { get; set; }
        public int? Badge { get; set; }
        public bool Handled { get; set; }
    }
}
