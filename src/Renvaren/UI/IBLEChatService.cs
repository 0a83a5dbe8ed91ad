using System;
using System.Linq;

namespace Renvaren.UI
{
    /// <summary>
    /// Start completes asynchronously; SendData before its callback reports true may fail.
    /// </summary>
    public interface IBLEChatService : IDisposable
    {
        void Start(Action<bool> callback);
        void Stop();

        /// <summary>
        /// Change value of outgoing characteristic
        /// </summary>
        /// <param name="dataId">Id of data (command) for interpretation by the client</param>
        /// <param name="data">Raw bytes to send</param>
        /// <param name="identifier">Identifier of dekvice this value will be sent to, or null for all connected devices</param>
        bool SendData(int dataId, byte[] data, string identifier);

        /// <summary>
        /// Peer changed device status to/from connected
        /// </summary>
        event EventHandler<BLEChatDeviceStateChangedEventArgs> DeviceStateChanged;

        /// <summary>
        /// Notify client that characteristic value was received from a peripheral
        /// </summary>
        event EventHandler<BLEChatDataReceivedEventArgs> DataReceived;

        /// <summary>
        /// Confirm to client that characteristic value was sent to a peripheral
        /// </summary>
        event EventHandler<BLEChatDataSentEventArgs> DataSent;
    }
}
