using System.Threading.Channels;

namespace Dispatch.Modules;

/// <summary>
/// Per-module options controlling worker placement and inbound mailbox behavior.
/// </summary>
public sealed class ModuleOptions
{
    /// <summary>NUMA node to prefer for the worker thread (-1 = no preference).</summary>
    public int PreferredNumaNode { get; set; } = -1;

    /// <summary>
    /// OS-level processor affinity mask applied to the worker thread.
    /// Bits indicate allowed logical processors; 0 = no affinity.
    /// </summary>
    public long ProcessorAffinityMask { get; set; }

    /// <summary>Capacity of the bounded mailbox.</summary>
    public int InboundChannelCapacity { get; set; }

    /// <summary>Behavior when the inbound mailbox is full.</summary>
    public BoundedChannelFullMode ChannelFullMode { get; set; }

    /// <summary>True to start the module automatically when the host starts.</summary>
    public bool AutoStart { get; set; } = true;

    /// <summary>Maximum time to wait for StartAsync to complete.</summary>
    public TimeSpan StartupTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>Maximum time to wait for StopAsync before force-cancelling.</summary>
    public TimeSpan ShutdownTimeout { get; set; } = TimeSpan.FromSeconds(15);
}
