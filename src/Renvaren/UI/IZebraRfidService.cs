/*
 * Declares a disposable RFID service that raises an event when scanning finishes and accepts
 * beeper volume and antenna power settings.
 */
using System;

namespace Renvaren.UI
{
    public interface IZebraRfidService : IDisposable
    {
        event EventHandler<ZebraRfidScanningFinishEventArgs> ZebraRfidScanningFinish;
        void SetBeeperVolume(int volume);
        void SetAntennaPower(short power);
    }
}
