using System.Collections.Generic;

namespace ValraVan.UI.Abstractions.Services;

/// <summary>
/// Operator-triggered heartbeat-intake request. The UI board's
/// "Ingest event" action builds one of these and ships it to
/// <c>/api/ui/heartbeat/simulate</c>; the server constructs a stamped
/// <c>HeartbeatEvent</c> before publishing to the bus.
///
/// Three classes of fields:
/// <list type="bullet">
/// <item>Required: <see cref="Source"/>, <see cref="EventType"/>, <see cref="Priority"/>,
/// <see cref="EntityKey"/>, <see cref="Summary"/>.</item>
/// <item>Optional: <see cref="EntityTitle"/>, <see cref="AllowOverwrite"/>, <see cref="Metadata"/>.</item>
/// <item>Reserved for future media/attachment support:
/// <see cref="AttachmentUrl"/>. The board renders the field but the simulate
/// endpoint ignores it on first release.</item>
/// </list>
///
/// The wire shape is intentionally close to <c>HeartbeatEvent</c>'s
/// constructor signature: <c>(source, eventType, priority, entityKey, summary, …)</c>
/// so the endpoint is a thin pass-through once auth + identity stamping land.
/// </summary>
public sealed class UiHeartbeatSimulateRequest
{
    /// <summary>
    /// Non-nullable but has no initializer, so a default-constructed request holds null here until
    /// a binder or caller sets it; the same holds for EventType, Priority and EntityKey.
    /// </summary>
    public string Source { get; set; }
    public string EventType { get; set; }
    public string Priority { get; set; }
    public string EntityKey { get; set; }
    public string? EntityTitle { get; set; }
    /// <summary>
    /// Defaults to the empty string, unlike the other required fields, so a request built in code
    /// without a summary carries "" rather than null.
    /// </summary>
    public string Summary { get; set; } = "";
    public bool AllowOverwrite { get; set; }
    /// <summary>
    /// Null and an empty dictionary are both possible; consumers must treat null as "no metadata"
    /// rather than assume an instance.
    /// </summary>
    public Dictionary<string, string>? Metadata { get; set; }

    /// <summary>
    /// Reserved — placeholder for the future Media Library / attachment
    /// reference. Endpoint ignores it on first release so the wire shape
    /// stays stable when the picker is wired up.
    /// </summary>
    public string? AttachmentUrl { get; set; }
}
