namespace Dispatch.Modules;

/// <summary>
/// Lifecycle state of an internal Dispatch.IO module.
/// </summary>
public enum ModuleState
{
    /// <summary>
    /// Module is registered but not yet started.
    /// </summary>
    Registered,

    /// <summary>
    /// Module is initializing its dependencies and services.
    /// </summary>
    Starting,

    /// <summary>
    /// Module is fully initialized and ready to process events.
    /// </summary>
    Running,

    /// <summary>
    /// Module is shutting down gracefully.
    /// </summary>
    Stopping,

    /// <summary>
    /// Module has been stopped and is no longer active.
    /// </summary>
    Stopped,

    /// <summary>
    /// Module has faulted during lifecycle (Starting, Running, Stopping).
    /// </summary>
    Faulted
}

/// <summary>
/// Defines how a module communicates with the host: in-process or remote.
/// </summary>
public enum ModuleTopology
{
    /// <summary>
    /// Module runs within the same application process (default).
    /// </summary>
    InProcess,

    /// <summary>
    /// Module runs as a separate process.
    /// </summary>
    Remote,

    /// <summary>
    /// Module is disabled and will not start.
    /// </summary>
    Disabled
}
