using System;
using MobileCrm.Data.WebService;

namespace MobileCrm.Data.Online;

/// <summary>
/// Base interface for all communication with server.
/// </summary>
public interface IOnlineRequest : IDisposable
{
    bool InProgress { get; set; }

    bool Cancel { get; }

    /// <summary>
    /// Exception is writable, so a failure can be recorded on the request itself.
    /// </summary>
    Exception Exception { get; set; }

    void Completed();

    void Execute(ICrmService service);

    String CallbackName { get; }

    bool SupportsParallelExecution { get; }
}
