/*
 * Reads a focus timeline by key with an optional query; the enum names three timeline sources:
 * event, inference and snapshot.
 */
using ValraVan.Plugin.Abstractions;

namespace ValraVan.Application.Abstractions.Replay;

public enum FocusTimelineSource
{
    Event = 0,
    Inference = 1,
    Snapshot = 2,
}

public interface IFocusReplayReader
{
    Task<FocusTimeline> GetTimelineAsync(string focusKey, FocusTimelineQuery? query = null, CancellationToken ct = default);
}
