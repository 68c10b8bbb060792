/*
 * Read-only queries centred on one focus, mostly addressed by focus key: status, an exploration
 * list, related experiences, drill-down, graph traversal, run events, attachments and a timeline
 * that can be bounded in time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValraVan.UI.Abstractions.Models;

namespace ValraVan.UI.Abstractions.Services;

/// <summary>Read surface for a focus: status, exploration, related experiences, graph, runs and timeline.</summary>
public interface IUiFocusService
{
    Task<UiFocusStatusResponse> GetStatusAsync(string focusKey, CancellationToken ct = default);

    Task<UiFocusExploreData> GetExploreAsync(string focusKey, int limit = 50, CancellationToken ct = default);

    Task<IReadOnlyList<UiSimilarResult>> GetRelatedExperiencesAsync(string focusKey, int limit = 8,
        string? queryHint = null, CancellationToken ct = default);

    /// <summary>
    /// Drill takes a general id rather than a focus key, and an item key can narrow it further.
    /// </summary>
    Task<UiDrillResponse> DrillAsync(string id, string? itemKey = null, CancellationToken ct = default);

    /// <summary>
    /// Traversal starts from an experience id rather than a focus key; hops defaults to one and
    /// limit defaults to 200.
    /// </summary>
    Task<UiGraphTraverseResponse> TraverseGraphAsync(string experienceId, int hops = 1, int limit = 200,
        CancellationToken ct = default);

    /// <summary>
    /// A run is addressed by three values together: focus key, agent id and run id.
    /// </summary>
    Task<IReadOnlyList<UiInferenceEventEntry>> GetRunEventsAsync(string focusKey, string agentId, string runId,
        int count = 200, CancellationToken ct = default);

    Task<IReadOnlyList<UiAgentNameEntry>> ResolveAgentNamesAsync(IEnumerable<string> agentIds,
        CancellationToken ct = default);

    Task<IReadOnlyList<UiFocusAttachmentInfo>> ListAttachmentsAsync(string focusKey, CancellationToken ct = default);

    /// <summary>
    /// The timeline accepts optional from and until bounds, an agent id and excludeInference; limit
    /// defaults to 500.
    /// </summary>
    Task<UiFocusTimeline> GetTimelineAsync(string focusKey, DateTime? from = null, DateTime? until = null,
        int limit = 500, string? agentId = null, bool excludeInference = false, CancellationToken ct = default);
}
