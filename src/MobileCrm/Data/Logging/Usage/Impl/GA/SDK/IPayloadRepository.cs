/*
 * Saves a payload collection, loads it back and clears stored payloads.
 */
using System.Collections.Generic;

namespace MobileCrm.Data.Logging.Usage.Impl.GA.SDK;

public interface IPayloadRepository
{
    void Save(ICollection<Payload> payloads);
    ICollection<Payload> Load();
    void Clear();
}
