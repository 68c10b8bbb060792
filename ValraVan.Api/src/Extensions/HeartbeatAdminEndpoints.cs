using System.Text.Json;
using System.Text.Json.Serialization;
using Dispatch;
using ValraVan.Application.Heartbeat.Models;
using ValraVan.Domain.Repositories;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using StackExchange.Redis;

namespace ValraVan.Api.Extensions;

/// <summary>
/// Admin-only diagnostic surface for the heartbeat substrate. All routes
/// sit in one group that requires an admin role.
///
/// Endpoints:
/// * <c>GET  /api/admin/heartbeat/memory</c>      — tail of the Redis memory ring
/// * <c>POST /api/admin/heartbeat/simulate</c>    — publish a synthetic event
/// </summary>
public static class HeartbeatAdminEndpoints
{
    // Redis list holding the heartbeat memory window.
    private const string MemoryKey = "heartbeat:memory:window";

    /// <summary>
    /// Maps the admin diagnostics routes. Both handlers run only after the group's admin role check
    /// passes.
    /// </summary>
    public static void MapHeartbeatAdmin(this IEndpointRouteBuilder app)
    {
        // Roles is a comma list, so a caller holding either "admin" or "ValraVan-admin" is
        // admitted.
        var group = app.MapGroup("/api/admin/heartbeat")
            .RequireAuthorization(new Microsoft.AspNetCore.Authorization.AuthorizeAttribute { Roles = "admin,ValraVan-admin" });

        group.MapGet("/memory", async (
            HttpContext ctx,
            [FromServices] IConnectionMultiplexer redis,
            [FromQuery] int? limit) =>
        {
            // A missing limit gives 25; 0 or less becomes 1 and anything above 200 becomes 200, so
            // one request never pulls an unbounded slice of the list.
            var take = Math.Clamp(limit ?? 25, 1, 200);
            var db = redis.GetDatabase();
            // ListRange stop is inclusive, so take - 1 returns exactly take items from the head; a
            // missing key yields an empty array and count 0.
            var raw = await db.ListRangeAsync(MemoryKey, 0, take - 1);

            var entries = new List<MemoryEntryDto>(raw.Length);
            foreach (var value in raw)
            {
                // Empty or null list values are skipped rather than failing the whole read.
                if (value.IsNullOrEmpty) continue;
                MemoryEntryWire? wire = null;
                // A value that is not valid JSON throws and is swallowed below, so a single bad
                // entry only drops itself from the output.
                try { wire = JsonSerializer.Deserialize<MemoryEntryWire>((string)value!); }
                catch { /* skip corrupted entry */ }
                // Entries without a summary are also dropped, so count can be lower than take.
                if (wire is null || string.IsNullOrEmpty(wire.S)) continue;
                entries.Add(new MemoryEntryDto(wire.S, wire.T, wire.At));
            }

            return Results.Json(new { count = entries.Count, entries });
        });

        group.MapPost("/simulate", async (
            [FromBody] SimulateRequest body,
            [FromServices] IServiceScopeFactory scopeFactory,
            [FromServices] ILoggerFactory loggerFactory,
            CancellationToken ct) =>
        {
            var logger = loggerFactory.CreateLogger("HeartbeatSimulate");
            // Summary is the only required field; whitespace-only counts as missing.
            if (string.IsNullOrWhiteSpace(body.Summary))
                return Results.BadRequest(new { error = "summary is required" });

            // Normalise inputs up-front so the conflict check and the published
            // event agree on what shape the simulation actually ran with.
            var entityKey   = body.EntityKey?.Trim();
            var entityTitle = body.EntityTitle?.Trim();
            // The length limit applies after trimming, so surrounding whitespace does not count
            // toward 512.
            if (entityKey is { Length: > 512 })
                return Results.BadRequest(new { error = "entityKey is longer than 512 characters" });

            var source = body.Source;
            // Source is checked untrimmed, unlike entityKey, and a whitespace-only source still
            // falls back to "simulate" below.
            if (source is { Length: > 64 })
                return Results.BadRequest(new { error = "source is longer than 64 characters" });

            // Overwrite guard.
            //
            // When the caller pins an entityKey, a note-tier simulation could
            // overwrite the content of an existing experience. Unless the
            // caller sets allowOverwrite, refuse with 409 Conflict when an
            // experience already exists for that key.
            if (!string.IsNullOrEmpty(entityKey) && body.AllowOverwrite != true)
            {
                // The lookup gets its own short scope, disposed before publishing, so the
                // repository is not shared with the publisher's scope.
                using (var lookupScope = scopeFactory.CreateScope())
                {
                    var lookupRepo = lookupScope.ServiceProvider.GetService<IExperienceRepository>();
                    // When no IExperienceRepository is registered, the guard is skipped and the
                    // event is published as if no conflict exists.
                    if (lookupRepo is not null
                        && await lookupRepo.FindByEntityKeyAsync(entityKey, ct) is not null)
                    {
                        return Results.Conflict(new
                        {
                            error = $"an experience already exists for entity key '{entityKey}'; " +
                                    "a note-tier simulation would overwrite its content. " +
                                    "Set allowOverwrite=true if that is intended.",
                        });
                    }
                }
            }

            // Build a single-attachment list when the caller asked for one;
            // null otherwise.
            List<EventAttachment>? attachments = null;
            // A whitespace-only URL produces no attachment, and Attachments stays null rather than
            // an empty list.
            if (!string.IsNullOrWhiteSpace(body.AttachmentUrl))
            {
                attachments = new List<EventAttachment>
                {
                    new EventAttachment
                    {
                        Kind    = "image",
                        Url     = body.AttachmentUrl.Trim(),
                        Caption = "simulated attachment",
                    },
                };
            }

            // The "sim-" prefix plus a dashless GUID gives each synthetic event a unique,
            // recognisable id.
            var evt = new SystemEvent
            {
                Id           = $"sim-{Guid.NewGuid():N}",
                Source       = string.IsNullOrWhiteSpace(body.Source) ? "simulate" : body.Source!,
                EventType    = string.IsNullOrWhiteSpace(body.EventType) ? "manual" : body.EventType!,
                Timestamp    = DateTimeOffset.UtcNow,
                Summary      = body.Summary,
                EntityKey    = string.IsNullOrEmpty(entityKey) ? null : entityKey,
                EntityTitle  = string.IsNullOrEmpty(entityTitle) ? null : entityTitle!,
                Metadata     = body.Metadata,
                Attachments  = attachments,
                PriorityHint = ParsePriority(body.Priority),
            };

            // Publish via IPublisher from a fresh scope.
            using var scope = scopeFactory.CreateScope();
            var publisher = scope.ServiceProvider.GetRequiredService<IPublisher>();
            // The 202 below is returned only after Fire completes; an exception from Fire
            // propagates instead of returning 202.
            await publisher.Fire(evt);
            logger.LogInformation(
                "Heartbeat simulate: published event {EventId} from {Source}/{EventType}: {Summary}",
                evt.Id, evt.Source, evt.EventType, evt.Summary);
            return Results.Accepted(value: new { eventId = evt.Id, published = true, note = "watch logs for triage classification + downstream action" });
        });
    }

    /// <summary>
    /// Matching is case-insensitive; null, empty or unknown text maps to Normal rather than being
    /// rejected.
    /// </summary>
    private static EventPriorityHint ParsePriority(string? raw) => raw?.ToLowerInvariant() switch
    {
        "low"      => EventPriorityHint.Low,
        "high"     => EventPriorityHint.High,
        "critical" => EventPriorityHint.Critical,
        _          => EventPriorityHint.Normal,
    };

    /// <summary>
    /// Wire shape of one memory list value. When a field is missing from the JSON, T defaults to
    /// "silent" and At to DateTime.MinValue.
    /// </summary>
    private sealed class MemoryEntryWire
    {
        public string S { get; set; } = "";
        public string T { get; set; } = "silent";
        public DateTime At { get; set; }
    }

    /// <summary>
    /// Public names replace the short wire names, so S becomes "summary" and T becomes "tier".
    /// </summary>
    public sealed record MemoryEntryDto(
        [property: JsonPropertyName("summary")] string Summary,
        [property: JsonPropertyName("tier")]    string Tier,
        [property: JsonPropertyName("at")]      DateTime At);

    /// <summary>
    /// Body shape for the simulate endpoint. Mirrors the subset of
    /// <see cref="SystemEvent"/> an operator actually wants to drive —
    /// Priority as a free-form string rather than the enum type, because
    /// curl-from-shell is more naturally a JSON-string UX.
    /// </summary>
    public sealed class SimulateRequest
    {
        public string Summary { get; set; } = "";
        public string? Source { get; set; }
        public string? EventType { get; set; }
        public string? Priority { get; set; }
        public string? EntityKey { get; set; }
        public string? EntityTitle { get; set; }
        public bool? AllowOverwrite { get; set; }

        /// <summary>
        /// Free-form key/value pairs that flow into
        /// <see cref="SystemEvent.Metadata"/>.
        /// </summary>
        public Dictionary<string, string>? Metadata { get; set; }

        /// <summary>
        /// Optional image URL. The handler wraps the value into a single
        /// <see cref="EventAttachment"/> of kind "image".
        /// </summary>
        public string? AttachmentUrl { get; set; }
    }
}
