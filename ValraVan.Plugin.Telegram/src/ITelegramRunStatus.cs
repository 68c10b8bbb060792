using System.Threading;
using System.Threading.Tasks;

namespace ValraVan.Plugin.Telegram;

/// <summary>
/// Per-run state shared by the delivery-status banner (<see cref="TelegramBotStatus"/>)
/// and the progress bubble (<see cref="TelegramToolActivityWatcher"/>). Both run
/// concurrently within one run, so the state is Redis-backed (not exclusively
/// in-process) and shared across api replicas via <c>IConnectionMultiplexer</c>.
/// All members fail open to no-op/null when Redis is unavailable — delivery never
/// depends on it.
/// </summary>
public interface ITelegramRunStatus
{
    /// <summary>The run's bubble message id, or null if none has been pinned yet.</summary>
    Task<long?> GetMessageIdAsync(string runId, CancellationToken ct = default);

    /// <summary>Record the run's bubble message id (also refreshes the state TTL).</summary>
    Task SetMessageIdAsync(string runId, long messageId, CancellationToken ct = default);

    /// <summary>Atomically claim the ~3 s redraw window for <paramref name="runId"/>'s bubble.
    /// False while another call in this window already won, and always false when Redis is
    /// unavailable — callers must degrade to a plain send.</summary>
    Task<bool> TryTakeRedrawSlotAsync(string runId, CancellationToken ct = default);

    /// <summary>Atomically increment and return this run's tool counter. 0 when unavailable.</summary>
    Task<long> CountToolAsync(string runId, CancellationToken ct = default);

    /// <summary>Read this run's tool counter without incrementing. 0 when unavailable or unset.</summary>
    Task<long> GetToolCountAsync(string runId, CancellationToken ct = default);

    /// <summary>Delete the run's state (called best-effort on terminal completion). Fails open.</summary>
    Task ClearAsync(string runId, CancellationToken ct = default);
}
