using System;

namespace MobileCrm.Data.Logging.Usage;

/// <summary>
/// Represents a category of a usage event.
/// </summary>
[Flags]
public enum UsageEventCategory
{
    /// <summary>
    /// Category cannot be specified.
    /// </summary>
    None = 0,

    /// <summary>
    /// Method that switches between GUI screens.
    /// </summary>
    UiNavigation = 1,
    /// <summary>
    /// Trigger for a command that represents a feature.
    /// </summary>
    Features = 2,
    /// <summary>
    /// Synchronization.
    /// </summary>
    SyncDetails = 8,

    /// <summary>
    /// Native methods that process web service call.
    /// </summary>
    WebCalls = 16,
    /// <summary>
    /// Native method written specifically for online mode.
    /// </summary>
    OnlineRepository = 32,
    /// <summary>
    /// Native method that processes workflow script item.
    /// </summary>
    Workflow = 64,
    /// <summary>
    /// Native method that processes function calls.
    /// There is one-to-many mapping when calling that native method in scripts.
    /// </summary>
    JsBridge = 128,
    /// <summary>
    /// Native method that applies configuration of Security Manager module.
    /// </summary>
    SecurityMan = 256,
    /// <summary>
    /// Native method that applies configuration of Security Manager module.
    /// </summary>
    DeviceConfig = 256,
    /// <summary>
    /// Native method that prepares and shows a form.
    /// </summary>
    InitForm = 512,
    /// <summary>
    /// Modification of entity.
    /// </summary>
    EntityModification = 1024,
    /// <summary>
    /// Server requests.
    /// </summary>
    OnlineState = 2048,
    /// <summary>
    /// Trigger for a command associated with ui.
    /// </summary>
    UiCommand = 4096,
    /// <summary>
    /// All categories.
    /// </summary>
    /// <summary>
    /// Screen (form) loading.
    /// </summary>
    Screen = 8192,
    /// <summary>
    /// Environment of the app (online/offline mode).
    /// </summary>
    Environment = 16384,
    /// <summary>
    /// Security actions (notification, wipe, lock).
    /// </summary>
    Security = 32768,
    /// <summary>
    /// Actions of the companion app.
    /// </summary>
    CompanionApp = 65536,
    /// <summary>
    /// The app was started.
    /// </summary>
    App_Started = 131072,
    /// <summary>
    /// Dynamic entity operations.
    /// </summary>
    DynamicEntity = 262144,
    All = -1
}
