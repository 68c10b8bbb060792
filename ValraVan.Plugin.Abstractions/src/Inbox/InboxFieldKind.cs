namespace ValraVan.Plugin.Abstractions.Inbox;

/// <summary>
/// How an inbox field is offered in the predicate UI — NEVER the catalog's
/// authoritative type, and no bundle of the wire's four. The inverse ratio the inbox
/// demands: few structurally meaningful fields (most webhook fields carry domain
/// facts) against an open coastline of domain-defined values.
/// </summary>
public enum InboxFieldKind
{
    /// <summary>anyOf / <c>not</c> over the usual ops, text box beside the sign.</summary>
    Equality,

    /// <summary>Closed domain-declared <c>Values</c>: anyOf / <c>not</c> checkboxes.</summary>
    EnumIn,

    /// <summary>Payload punch-out: nested property list seeded from the selected tile's
    /// observed values, the admin's signature mapping discipline inside the predicate.</summary>
    Json,

    /// <summary>
    /// App-supplied predicate grammar for fields only the plugin vocabulary understands,
    /// such as a receipt defaulting to the selected tile's archived sender.
    /// </summary>
    Custom,

    /// <summary>Declared value kinds of a field.</summary>
    Text,
    Number,
    Flag,
    Timestamp,

    /// <summary>A pick from suggested options (the inbox's own fields).</summary>
    Choice,

    /// <summary>A value list the plugin enumerates; <c>Values</c> may be empty (open list).</summary>
    Enumerable
}
