namespace ValraVan.Application.Heartbeat;

/// <summary>
/// Publishes one heartbeat pulse; resolved per tick by <see cref="HeartbeatPulseService"/>.
/// </summary>
public interface IHeartbeatPulsePublisher
{
    /// <summary>
    /// Emits a pulse; <paramref name="activityWindow"/> is how far back recent activity counts
    /// as making the tick active.
    /// </summary>
    Task PublishPulseAsync(TimeSpan activityWindow, CancellationToken ct = default);
}
