using ValraVan.Inbox.Contracts;

namespace ValraVan.Infrastructure.Messaging;

/// <summary>
/// Single source of truth for inbox routing keys on RabbitMQ.
///
/// Namespace layout (topic exchange "domainevents"):
///   inbox.{source}.{content-type}                             — raw item arrived
///   inbox.{source}.{content-type}.{new-status}                — item reached a state
///   inbox.lifecycle.{source}                                  — aggregate lifecycle event
///
/// Segments are derived from enum/dictionary values so producers + consumers agree on
/// subscription patterns. Adding a new source or content type just works as long as
/// whoever adds it follows this convention.
///
/// A subscriber binding "inbox.image-generator.#" gets every image-gen item (any type, any
/// status). "inbox.image-generator.#.ready" gets only image-gen items that reached Ready.
/// "#" is RabbitMQ's multi-word wildcard; "*" is single-word wildcard.
/// </summary>
public static class InboxRoutingKeys
{
    /// <summary>Legacy coarse key — published alongside the structured keys during migration.</summary>
    public const string LegacyEmittedKey = "inbox-item-emitted";

    /// <summary>Routing key for <see cref="InboxItemEmitted"/>.</summary>
    public static string Build(InboxItemEmitted evt)
        => $"inbox.{Sanitize(evt.Source)}.{Sanitize(evt.ContentType)}";

    /// <summary>Routing key for <see cref="InboxItemStatusChanged"/>.</summary>
    public static string Build(InboxItemStatusChanged evt)
        => $"inbox.{Sanitize(evt.Source)}.{Sanitize(evt.ContentType)}.{Sanitize(evt.NewStatus)}";

    /// <summary>Routing key for aggregate-level inbox lifecycle events (future use).</summary>
    public static string BuildLifecycle(string source)
        => $"inbox.lifecycle.{Sanitize(source)}";

    /// <summary>Lower-cases a segment and replaces the characters that would split it or act as wildcards.</summary>
    public static string Sanitize(string? s)
    {
        // Null or empty becomes "unknown", so every key keeps the same number of non-empty
        // segments and positional "*" bindings still line up.
        if (string.IsNullOrEmpty(s)) return "unknown";
        // Lower-casing makes "Image-Generator" and "image-generator" the same segment. A '.' would
        // add an extra word, and '#' or '*' would act as wildcards, so e.g. "My.Src" becomes
        // "my_src". Other characters pass through unchanged.
        return s.ToLowerInvariant()
                .Replace('.', '_')
                .Replace(' ', '_')
                .Replace('#', '_')   // can't carry into routing key
                .Replace('*', '_');
    }
}
