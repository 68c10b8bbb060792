using Dispatch;
using ValraVan.Application.Heartbeat.Models;

namespace ValraVan.Application.Heartbeat;

/// <summary>
/// Fires one <c>heartbeat.pulse</c> <see cref="SystemEvent"/> per tick for the triage pipeline. Its
/// <c>active</c> metadata says whether <see cref="IRecentActivityProbe"/> saw activity within the
/// window; without a probe the flag is left out.
/// </summary>
public sealed class HeartbeatPulsePublisher(IPublisher publisher, IRecentActivityProbe? activity = null) : IHeartbeatPulsePublisher
{
    public const string Source = "ValraVan.Heartbeat";
    public const string EventType = "heartbeat.pulse";

    public async Task PublishPulseAsync(TimeSpan activityWindow, CancellationToken ct = default)
    {
        var metadata = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["activityWindowSeconds"] = ((int)activityWindow.TotalSeconds).ToString(System.Globalization.CultureInfo.InvariantCulture)
        };
        if (activity is not null)
            metadata["active"] = (await activity.HasRecentActivityAsync(activityWindow, ct).ConfigureAwait(false)) ? "true" : "false";

        var now = DateTimeOffset.UtcNow;
        await publisher.Fire(new SystemEvent
        {
            Id = $"pulse-{Guid.NewGuid():N}",
            Source = Source,
            EventType = EventType,
            Timestamp = now,
            Summary = "Heartbeat pulse",
            Metadata = metadata,
            PriorityHint = EventPriorityHint.Low,
        }).ConfigureAwait(false);
    }
}
