/*
 * Takes a slice of a payload list, given by start index and count, and returns a bool.
 */
using System.Collections.Generic;

namespace MobileCrm.Data.Logging.Usage.Impl.GA.SDK;

public interface IPayloadDispatcher
{
    bool DispatchPayloads(IList<Payload> payloadBuffer, int startIndex, int count);
}
