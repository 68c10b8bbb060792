using System.Text.Json;

namespace ValraVan.Plugin.Abstractions.Inbox;

/// <summary>
/// The apply context InboxActionService hands a plugin's IInboxActionHandler (AP-7) —
/// the notification's own identity plus ITS ARCHIVED CONTENT, never a live re-fetch.
/// Why that is the spine: the archive IS the schema at the time the message was dealt
/// (a Carrier has never renamed awbNumber — newer payloads add fields, old ones stay
/// verbatim, so the captured shape stays valid). "Mark as read" at 10:00 followed by
/// 14:00 vs 20:00 delivered as three alerts would otherwise land inside three
/// DIFFERENT states; ten actions on one archived message all see the same one. A
/// live-state action remains available — fetch explicitly through IHostInbox when that
/// is what the button means.
/// </summary>
public sealed record InboxActionSubject(
    string Source,
    string ContentType,
    string AggregateKey,
    string Status,
    JsonElement? Content);
