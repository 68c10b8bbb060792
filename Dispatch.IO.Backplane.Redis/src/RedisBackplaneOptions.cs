using System.Threading.Channels;

namespace Dispatch.IO.Backplane.Redis;

/// <summary>
/// Configuration options for the Redis backplane.
/// </summary>
public sealed class RedisBackplaneOptions
{
	/// <summary>
	/// Gets or sets the Redis connection string.
	/// Required; must not be null, empty, or whitespace.
	/// </summary>
	public string ConnectionString { get; set; } = string.Empty;

	/// <summary>
	/// Gets or sets a prefix applied to all Redis channel names.
	/// Default is "dispatch:bp:".
	/// </summary>
	public string ChannelPrefix { get; set; } = "dispatch:bp:";

	/// <summary>
	/// Gets or sets the timeout for the <see cref="IBackplane.ProbeAsync"/> operation.
	/// Default is 5 seconds.
	/// </summary>
	public TimeSpan ProbeTimeout { get; set; } = TimeSpan.FromSeconds(5);

	/// <summary>
	/// Gets or sets the capacity of the per-subscriber buffer for inbound backplane
	/// messages. If this buffer is full, incoming messages are dropped with a warning log.
	/// Default is 1000.
	/// </summary>
	public int InboundCapacity { get; set; } = 1000;

	/// <summary>
	/// Gets or sets the capacity policy for the inbound message buffer.
	/// Default is <see cref="BoundedChannelFullMode.Wait"/>.
	/// This option is consulted when the inbound buffer reaches <see cref="InboundCapacity"/>.
	/// <list type="bullet">
	/// <item><b><see cref="BoundedChannelFullMode.Wait"/></b> — messages pass through a relay buffer and are forwarded with back-pressure; when the relay is full its oldest message is displaced and logged. No reader-thread deadlock occurs.</item>
	/// <item><b><see cref="BoundedChannelFullMode.DropOldest"/></b> — the oldest buffered message is evicted; logged.</item>
	/// <item><b><see cref="BoundedChannelFullMode.DropWrite"/></b> — the incoming message is dropped; logged.</item>
	/// </list>
	/// </summary>
	public BoundedChannelFullMode InboundFullMode { get; set; } = BoundedChannelFullMode.Wait;
}
