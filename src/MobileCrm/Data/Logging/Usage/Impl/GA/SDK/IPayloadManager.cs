/*
 * Disposable coordinator that registers payloads, sets the buffer size and period for dispatching,
 * dispatches on demand, optionally in the background, and creates and closes trackers.
 */
using System;

namespace MobileCrm.Data.Logging.Usage.Impl.GA.SDK;

public interface IPayloadManager : IDisposable
{
    void RegisterPayload(Payload payload);
    void SetDispatchSettings(int dispatchBufferSize, TimeSpan dispatchPeriod);
    void DispatchPayloads(bool runInBackground = true);
    Tracker CreateTracker(string trackingId, string applicationName, string applicationVersion, IPlatformInfoProvider platformInfoProvider);
    void CloseTracker(Tracker tracker);
}
