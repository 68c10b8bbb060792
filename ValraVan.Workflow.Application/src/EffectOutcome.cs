using System.Text.Json;

namespace ValraVan.Workflow.Application;

/// <summary>Result of <see cref="WorkflowEffectExecutor.ExecuteAsync"/> for one effect.</summary>
/// <param name="Success">Whether the effect applied (or was legitimately skipped).</param>
/// <param name="Skipped">True when nothing ran: an idempotent replay or an orphan dropped by policy.</param>
/// <param name="ErrorCode">Stable failure code; null on success.</param>
/// <param name="ErrorMessage">Readable failure detail; null on success.</param>
/// <param name="ResultPayload">The plugin operation's result payload; null for every other effect.</param>
public sealed record EffectOutcome(
    bool Success,
    bool Skipped,
    string? ErrorCode = null,
    string? ErrorMessage = null,
    JsonDocument? ResultPayload = null);
