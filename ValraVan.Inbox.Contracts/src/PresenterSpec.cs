namespace ValraVan.Inbox.Contracts;

/// A small, safe, host-interpreted projection spec: the wire code a declarative bundle presenter
/// (`provider.json` `ui.presenters[]`) compiles to, and the SAME program the host's executable
/// presenters are expressed in. One interpreter, two sets of bytes to read it from — a bundle
/// presenter is data the host READS, never CODE it runs (invariants §3.4). The vocabulary is
/// deliberately tokens and dotted paths only: no expressions, no scripting, no credentials, no
/// ids, and no way to reach a tenant's identifiers, because nothing here can ask for them.
public sealed record PresenterSpec(
    string ContentType,
    int Version,
    IReadOnlyList<ChipSpec> Chips,
    IReadOnlyList<FieldSpec> Fields,
    string[][]? BodyPaths = null);

/// A marker: shown when its value path exists, with a tone chosen from the value (or gated by
/// ALL its `when` conditions — "shown only when A is true AND B is false" for acknowledge-style
/// promotions; when ANY chip is true the client stacks them and drops the standalone acknowledge
/// button, and when none is it stays and acknowledges in place, so exactly one affordance shows).
/// `group` names a tone overflow group (M10 item 5): chips sharing a group occupy ONE tone slot
/// per tone — the most important won its slot, the rest count upward in a `+N` badge.
/// `null` group = own slot (unchanged M9 behaviour).
public sealed record ChipSpec(
    string[] Path,
    string Tone = PresentedTones.Neutral,
    string? Prefix = null,
    IReadOnlyDictionary<string, string>? ToneWhen = null,
    string? Literal = null,
    string? TagPrefix = null,
    string? Template = null,
    IReadOnlyList<ConditionSpec>? When = null,
    string? Group = null);

/// True when the value read at `path` EQUALS `equalTo` — optionally negated. An empty value
/// equals nothing.
public sealed record ConditionSpec(string[] Path, string EqualTo, bool Negate = false);

/// A label/value row: shown when its value path exists; an optional render spec rewrites a bare
/// key-style value into the human form (a bare pull request number plus the org/repo pair becomes
/// `Repo#180` linking out) — the provider's presentation logic, since the host is blind to both.
public sealed partial record FieldSpec
{
    public string[] UrlFrom { get; init; } = null!;
    public string? LinkText { get; init; }
    public string? TemplateWithout { get; init; }
}
