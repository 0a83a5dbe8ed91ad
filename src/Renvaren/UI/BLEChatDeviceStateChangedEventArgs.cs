using System;

namespace Renvaren.UI
{
    /// <summary>
    /// A peer device connected (IsConnected true) or disconnected.
    /// </summary>
    public class BLEChatDeviceStateChangedEventArgs : EventArgs
    {
        public string Identifier;
        public bool IsConnected;
    }
}
