using System;

namespace Renvaren.UI
{
    /// <summary>
    /// Confirms that the data with DataId reached the device with Identifier.
    /// </summary>
    public class BLEChatDataSentEventArgs : EventArgs
    {
        public int DataId;
        public string Identifier;
    }
}
