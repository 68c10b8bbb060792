namespace ValraVan.Application.Inbox;

/// <summary>
/// The Application-side source of truth for the inbox-row field catalog — the single
/// definition of which fields a matcher may condition on, the rule action may set, and
/// a source may be offered. Deliberately a superset of the client Plugin.Abstractions
/// <c>InboxRowSchema</c> v1 (the `gf.inbox.item/1` ingestion wire), which a client plugin
/// still consumes unchanged. Seeds the Source/Match/Action/Feed widgets and the matcher.
/// </summary>
public interface IInboxFieldCatalog
{
    /// <summary>Every field, in a stable, dashboard-presentable order.</summary>
    IReadOnlyList<InboxCatalogField> All { get; }

    /// <summary>
    /// The fields a source may be offered — feeds the Feed Configuration widget. A field is
    /// offered to a source when its name and content-type are not explicitly excluded; an
    /// omitted/`*` field of the declared payloadKind applies (one definition, many sources).
    /// </summary>
    IReadOnlyList<InboxCatalogField> Offer(string source, string contentType);
}
