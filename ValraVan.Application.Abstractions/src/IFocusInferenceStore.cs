/*
 * Inference events are kept per focus key and agent, either loose or grouped under a run id,
 * beside saved run summaries; reads default to 50 recent events, 200 events per run and 20 runs.
 */
using ValraVan.Application.Abstractions.Models;

namespace ValraVan.Application.Abstractions;

public interface IFocusInferenceStore
{
    Task AppendAsync(string focusKey, string agentId, InferenceEventEntry evt, CancellationToken ct = default);
    /// <summary>
    /// Takes a runId on top of the arguments AppendAsync takes.
    /// </summary>
    Task AppendToRunAsync(string focusKey, string agentId, string runId, InferenceEventEntry evt, CancellationToken ct = default);
    Task<IReadOnlyList<InferenceEventEntry>> GetRecentAsync(string focusKey, string agentId, int count = 50, CancellationToken ct = default);
    Task<IReadOnlyList<InferenceEventEntry>> GetRunEventsAsync(string focusKey, string agentId, string runId, int count = 200, CancellationToken ct = default);
    Task SaveRunAsync(string focusKey, string agentId, InferenceRunSummary run, CancellationToken ct = default);
    Task<IReadOnlyList<InferenceRunSummary>> GetRunsAsync(string focusKey, string agentId, int count = 20, CancellationToken ct = default);
}
