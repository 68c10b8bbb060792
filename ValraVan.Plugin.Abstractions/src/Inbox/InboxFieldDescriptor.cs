namespace ValraVan.Plugin.Abstractions.Inbox;

/// <summary>
/// One predicate-friendly field an inbox plugin offers inside the INDIVIDUAL-message
/// predicate. The descriptor list IS the catalog — the domain owns the vocabulary, the
/// engine stays domain-agnostic — so the member surface below mirrors
/// <c>IWebhookPatch</c> field for field: the two catalogs speak one language.
/// </summary>
/// <param name="Path">Unprefixed; members join with <c>inbox.</c> per the selected source.</param>
/// <param name="Label">Human-facing group caption ("delivery status"), house language.</param>
/// <param name="Kind">Equality / EnumIn(Values) / Json punch-out / Custom selector.</param>
/// <param name="AppliesTo">
/// Content types whose notifications carry the field. Empty = the whole event stream.
/// Multiple types may share a path — gate them with distinct booleans, as Carrier does
/// with offersTransform / offersEpodTransform.
/// </param>
/// <param name="Values">Fixed value list — declared only when the sender guarantees closure.</param>
/// <param name="AggregatePath">
/// App-tier capability: the SAME datum read from the remote aggregate (the archived row
/// or a live pull) rather than the notification payload — so an INDIVIDUAL condition can
/// evaluate aggregate state at fire-time this notification did not carry. Null = not
/// available in that view (some facts live only on the notification). Paths are flat
/// remote-aggregate names, aliased TAB-free exactly like local columns.
/// </param>
public sealed record InboxFieldDescriptor(
    string Path,
    string Label,
    InboxFieldKind Kind,
    IReadOnlyList<string> AppliesTo,
    IReadOnlyList<string> Values,
    string AggregatePath = null);
