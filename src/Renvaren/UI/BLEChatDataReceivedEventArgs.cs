using System;

namespace Renvaren.UI
{
    /// <summary>
    /// Data that a peer sent with IBLEChatService.SendData: the command id, the raw bytes and the
    /// sender's identifier.
    /// </summary>
    public class BLEChatDataReceivedEventArgs : EventArgs
    {
        public int DataId;
        public byte[] Data;
        public string Identifier;
    }
}
