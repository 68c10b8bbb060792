/*
 * Serves the heartbeat screens from three sources. GetMemoryAsync pulls up to 200 JSON entries
 * from one Redis list, and GetHistogramAsync counts tiers over that same window, so both reflect
 * only the newest entries. Simulation validates the request, can refuse an entity key that already
 * maps to an Experience, then builds a SystemEvent and publishes it from a fresh DI scope. The
 * silent summary is read through an optional port and comes back as an empty list when no port is
 * registered.
 */
using System.Text.Json;
using Dispatch;
using ValraVan.Application.Abstractions.Heartbeat;
using ValraVan.Application.Heartbeat.Models;
using ValraVan.Domain.Aggregates;
using ValraVan.Domain.Repositories;
using ValraVan.UI.Abstractions.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using StackExchange.Redis;

namespace ValraVan.Api.Services;

/// <summary>
/// Heartbeat read side, split by backing store: the memory window comes from a Redis list
/// (at most 200 entries, newest-first), the silent summary from the
/// <see cref="ISilentEventReadStore"/> read port, and Simulate publishes a <c>SystemEvent</c>
/// through IPublisher so it is triaged like any other incoming event.
/// </summary>
public sealed class ServerHeartbeatService : IUiHeartbeatService
{
    // Must match the key the heartbeat memory window is written under.
    private const string MemoryKey = "heartbeat:memory:window";

    private readonly IConnectionMultiplexer _redis;
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ISilentEventReadStore? _silentEvents;
    private readonly ILogger<ServerHeartbeatService> _logger;

    public ServerHeartbeatService(
        IConnectionMultiplexer redis,
        IServiceScopeFactory scopeFactory,
        ILogger<ServerHeartbeatService> logger,
        ISilentEventReadStore? silentEvents = null)
    {
        _redis = redis;
        _scopeFactory = scopeFactory;
        _silentEvents = silentEvents;
        _logger = logger;
    }

    public async Task<IReadOnlyList<UiHeartbeatMemoryEntry>> GetMemoryAsync(int limit, CancellationToken ct = default)
    {
        // A limit of 0 or below still returns one entry, and anything above 200 is capped, so 500
        // gives 200.
        var take = Math.Clamp(limit, 1, 200);
        var db = _redis.GetDatabase();
        // The Redis LRANGE end index is inclusive, hence take - 1. With take = 20 this reads
        // indexes 0..19, which is exactly 20 entries.
        var values = await db.ListRangeAsync(MemoryKey, 0, take - 1); // LPUSH → newest-first

        var entries = new List<UiHeartbeatMemoryEntry>(values.Length);
        foreach (var value in values)
        {
            // Empty list items are dropped, so the result can hold fewer than take entries.
            if (value.IsNullOrEmpty) continue;
            try
            {
                // Default System.Text.Json options match property names case-sensitively, so the
                // stored JSON must use the keys S, T and At.
                var wire = JsonSerializer.Deserialize<MemoryEntryWire>((string)value!);
                // Entries without text are dropped like unreadable ones. A JSON object with no T
                // key keeps the wire default tier.
                if (wire is null || string.IsNullOrEmpty(wire.S)) continue;
                entries.Add(new UiHeartbeatMemoryEntry(wire.S, wire.T, wire.At));
            }
            catch
            {
                // Skip an unreadable/legacy entry rather than failing the whole window.
            }
        }
        return entries;
    }

    // Served from the same memory window: it holds at most 200 newest entries, each with its
    // triage tier already recorded. Tiers outside silent/note/escalate are counted as other.
    public async Task<UiHeartbeatHistogram> GetHistogramAsync(CancellationToken ct = default)
    {
        // This always requests the full 200-entry maximum, so the counts cover the whole window
        // rather than a caller-chosen slice. The total is the number of entries that parsed.
        var window = await GetMemoryAsync(200, ct);
        var silent = 0; var note = 0; var escalate = 0; var other = 0;
        foreach (var entry in window)
        {
            // Matching ignores case, and a null tier falls through to other. For example, tiers
            // 'Silent', 'NOTE' and null count as one silent, one note and one other.
            switch (entry.Tier?.ToLowerInvariant())
            {
                case "silent": silent++; break;
                case "note": note++; break;
                case "escalate": escalate++; break;
                default: other++; break;
            }
        }
        return new UiHeartbeatHistogram(window.Count, silent, note, escalate, other);
    }

    public async Task<string> SimulateAsync(UiHeartbeatSimulateRequest request, CancellationToken ct = default)
    {
        // Invalid input throws instead of returning a status. Callers must therefore handle
        // ArgumentException here and the InvalidOperationException raised by the overwrite check.
        if (string.IsNullOrWhiteSpace(request.Summary))
            throw new ArgumentException("Summary is required", nameof(request));

        // The key is trimmed before both the length check and the existence lookup. Surrounding
        // spaces therefore neither count toward 512 nor cause a missed match.
        var entityKey = request.EntityKey?.Trim();
        if (entityKey is { Length: > 512 })
            throw new ArgumentException("Entity key is longer than 512 characters", nameof(request));

        if (request.Source is { Length: > 64 })
            throw new ArgumentException("Source is longer than 64 characters", nameof(request));

        // A concrete entity key must not resolve to an existing Experience unless the operator
        // explicitly allows overwriting it.
        if (!string.IsNullOrEmpty(entityKey) && !request.AllowOverwrite)
        {
            // The repository is resolved from a short-lived scope because this service holds only
            // the scope factory. GetService returns null when no repository is registered, and
            // that skips the existence check.
            using var lookupScope = _scopeFactory.CreateScope();
            var experiences = lookupScope.ServiceProvider.GetService<IExperienceRepository>();
            Experience? existing = null;
            if (experiences is not null)
                existing = await experiences.FindByEntityKeyAsync(entityKey, ct);
            if (existing is not null)
                throw new InvalidOperationException(
                    $"An experience already exists for entity key '{entityKey}'; a note-tier simulation would overwrite its content. Tick 'overwrite existing' if that is intended.");
        }

        // A URL becomes a single image attachment. Without one, Attachments stays null rather than
        // an empty list.
        List<EventAttachment>? attachments = null;
        if (!string.IsNullOrWhiteSpace(request.AttachmentUrl))
            attachments = [new EventAttachment { Kind = "image", Url = request.AttachmentUrl.Trim(), Caption = "simulated attachment" }];

        // The id is 'sim-' followed by a 32-hex-digit GUID with no dashes, and it is returned so
        // the caller can trace the event. Blank Source and EventType default to simulate and
        // manual, and a blank EntityTitle becomes null.
        var evt = new SystemEvent
        {
            Id = $"sim-{Guid.NewGuid():N}",
            Source = string.IsNullOrWhiteSpace(request.Source) ? "simulate" : request.Source!,
            EventType = string.IsNullOrWhiteSpace(request.EventType) ? "manual" : request.EventType!,
            Timestamp = DateTimeOffset.UtcNow,
            Summary = request.Summary!,
            EntityKey = string.IsNullOrEmpty(entityKey) ? null : entityKey,
            EntityTitle = string.IsNullOrWhiteSpace(request.EntityTitle) ? null : request.EntityTitle.Trim(),
            Metadata = request.Metadata,
            Attachments = attachments,
            PriorityHint = ParsePriority(request.Priority),
        };

        // The publisher comes from its own scope, which is disposed when the method returns.
        // Scoped services used for publishing are released with it.
        using var scope = _scopeFactory.CreateScope();
        var publisher = scope.ServiceProvider.GetRequiredService<IPublisher>();
        await publisher.Fire(evt);
        _logger.LogInformation("Heartbeat simulate (UI): published {EventId} from {Source}/{EventType}: {Summary}",
            evt.Id, evt.Source, evt.EventType, evt.Summary);
        return evt.Id;
    }

    public async Task<IReadOnlyList<UiSilentEventBucket>> GetSilentSummaryAsync(int hours, int top, CancellationToken ct = default)
    {
        // Hours are held to 1..720 and top to 1..100. For example, hours = 0 looks back one hour
        // and top = 500 asks for 100 buckets.
        var clampedHours = Math.Clamp(hours, 1, 720);
        var clampedTop = Math.Clamp(top, 1, 100);
        var since = DateTime.UtcNow.AddHours(-clampedHours);
        // Without a registered silent-event store, the summary is empty rather than an error.
        if (_silentEvents is null) return Array.Empty<UiSilentEventBucket>();
        var rows = await _silentEvents.GetSilentSummaryAsync(since, clampedTop, ct);
        return rows.Select(b => new UiSilentEventBucket(b.Source, b.Category, b.Count, b.LatestAt, b.SampleSummary)).ToList();
    }

    /// <summary>
    /// Unknown, empty or null priorities map to Normal. Matching ignores case, so 'HIGH' gives
    /// High.
    /// </summary>
    private static EventPriorityHint ParsePriority(string? raw) => raw?.ToLowerInvariant() switch
    {
        "low" => EventPriorityHint.Low,
        "high" => EventPriorityHint.High,
        "critical" => EventPriorityHint.Critical,
        _ => EventPriorityHint.Normal,
    };

    /// <summary>
    /// S, T and At are passed positionally to UiHeartbeatMemoryEntry, and T is read back as the
    /// Tier that the histogram counts.
    /// </summary>
    private sealed class MemoryEntryWire
    {
        public string S { get; set; } = "";
        public string T { get; set; } = "silent";
        public DateTime At { get; set; }
    }
}
