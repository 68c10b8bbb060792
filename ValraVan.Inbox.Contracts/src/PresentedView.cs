namespace ValraVan.Inbox.Contracts;

/// The client-facing half of M9: the entire presentation contract. A view carries the value the
/// PRESENTER chose to show — never a credential, a row id or a tenant id (invariants §3.4/§\5);
/// the host picks only the presenter and relays the producer's requested filters, and when no
/// presenter matches it returns no view at all and the saved body is the exactly-M6 fallback.
public sealed record PresentedView
{
    /// <summary>
    /// Parameter names match the property names, so named call sites such as Empty's `Body: null`
    /// bind to them; renaming a parameter breaks those calls. BodyLength defaults to null for a
    /// body that travelled whole.
    /// </summary>
    public PresentedView(
        string Presenter,
        int Version,
        IReadOnlyList<PresentedChip> Chips,
        IReadOnlyList<PresentedField> Fields,
        string Body,
        int? BodyLength = null)
    {
        // Stored as passed: the chip and field lists are held by reference, not copied, so changes
        // the caller makes to them later show through this view.
        this.Presenter = Presenter;
        this.Version = Version;
        this.Chips = Chips;
        this.Fields = Fields;
        this.Body = Body;
        this.BodyLength = BodyLength;
    }

    /// The presenter that produced this view. Always one of this host's own bundle presenters.
    public string Presenter { get; init; }

    /// That presenter's reader contract version — the host matched on `contentType:vN`.
    public int Version { get; init; }

    /// At-a-glance markers (e.g. sentiment), most salient first.
    public IReadOnlyList<PresentedChip> Chips { get; init; }

    /// What happened and why, label/value.
    public IReadOnlyList<PresentedField> Fields { get; init; }

    /// Optional narrative shown below the fields; also what the list pane falls back to.
    public string Body { get; init; }

    /// Full length of a longer `text/plain` body that could not all travel (<see cref="InboxNotificationView.BodyLength"/>).
    public int? BodyLength { get; init; }

    /// A view carrying nothing — a presenter that could not establish a stance returns this and
    /// the client falls back to the saved body.
    public static PresentedView Empty(string presenter, int version)
        => new(presenter, version, Array.Empty<PresentedChip>(), Array.Empty<PresentedField>(), Body: null);

    /// Whether there is anything worth drawing.
    public bool HasContent => Chips.Count > 0 || Fields.Count > 0 || !string.IsNullOrWhiteSpace(Body);
}

/// One marker. `Tone` is a semantic token the client maps to a style — never a colour directly,
/// so every theme works without the contract knowing about any of them.
public sealed record PresentedChip(string Text, string Tone);

/// Semantic tone tokens. A tone the client does not know falls back to neutral.
public static class PresentedTones
{
    /// <summary>
    /// These strings are the wire tokens clients match on. A client that no longer recognises a
    /// renamed token shows it as neutral.
    /// </summary>
    public const string Neutral = "neutral";
    public const string Accent = "accent";
    public const string Positive = "positive";
    public const string Negative = "negative";
    public const string Info = "info";
    public const string Warning = "warning";

    /// <summary>
    /// A new tone constant belongs in this list too.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
        [Neutral, Accent, Positive, Negative, Info, Warning];
}

/// One label/value row. `Url` is optional sugar: a field with a URL renders as a link, which is
/// what a `PR #180` → `https://…/pull/180` mapping wants.
public sealed record PresentedField(string Label, string Value, string? Url = null);
