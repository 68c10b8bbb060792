using System.Text.Json;

namespace ValraVan.UI.Abstractions.Services;

/// <summary>
/// A correlation rule: how transport messages bind into one aggregate (a process,
/// run, or device), optionally surfacing that aggregate as a catalogue row. A
/// declarative binding (<see cref="Sources"/> + <see cref="TitlePattern"/> +
/// <see cref="CorrelationTemplate"/>) is evaluated per transport message by ONE
/// generic engine — the rule is DATA, never recompiled code.
/// </summary>
public sealed record UiInboxRule
{
    public Guid Id { get; init; }
    /// <summary>
    /// Never null by default. An unnamed rule carries an empty string.
    /// </summary>
    public string Name { get; init; } = "";

    /// <summary>Transport sources this rule matches; empty = every source.</summary>
    public IReadOnlyList<string> Sources { get; init; } = [];

    // Binding ------------------------------------------------------
    /// <summary>ContentTypes this rule matches (exact); empty = every type.</summary>
    public IReadOnlyList<string> ContentTypes { get; init; } = [];

    /// <summary>
    /// Regex matched against the FULL transport tag (ContentType + subject +
    /// producer), which is where run-number and requestId actually live
    /// (<c>…sap.idoc.wpuped05.0000045756.200009.809</c>). Capture groups become
    /// <c>$1</c>, <c>$2</c>… inside <see cref="CorrelationTemplate"/>. Empty = no
    /// binding (the rule is catalogue-only).
    /// </summary>
    public string TitlePattern { get; init; } = "";

    /// <summary>Correlation key template: <c>{source}:{ContentType}:$1</c>. Same key
    /// as the native transporter writes → one aggregate, no hand registration.</summary>
    public string CorrelationTemplate { get; init; } = "";

    /// <summary>Aggregate kind produced: <c>Process</c>, <c>Run</c>, or <c>Device</c>.</summary>
    public string RuleType { get; init; } = "Process";

    /// <summary>
    /// Intended user/role audience for the aggregates this rule builds (e.g.
    /// <c>ApprovalRequest</c> for the InboxApproval rule). The portal record id &amp;
    /// manageability come from the LayoutSfHead-shaped MASTER substrate
    /// (<see cref="MasterMetadataContract"/>), not from here.
    /// </summary>
    public string Category { get; init; } = "Correlation";

    /// <summary>Number-range approver targets (class:deviceId).</summary>
    public IReadOnlyList<string> ApproverTargets { get; init; } = [];

    // Catalogue ----------------------------------------------------
    /// <summary>
    /// Declarative predicates the catalogue applies to the rule's aggregates —
    /// lifecycle, ContentType to include or exclude, source, and substring
    /// conditions — plus how to DISPLAY what matches (which child rows each row
    /// lists). One generic interpreter evaluates every rule; "hide the already
    /// reversed bookings" is a data change (e.g. <c>excludeContentTypes: ["Storno"]</c>),
    /// never a compiled-code change.
    /// </summary>
    public UiInboxViewFilter ViewFilter { get; init; } = new();

    /// <summary>Lower = earlier column when several rules associate one ContentType.</summary>
    public int Priority { get; init; } = 100;

    /// <summary>
    /// Defaults to true, so a rule created without setting it is active.
    /// </summary>
    public bool Enabled { get; init; } = true;

    /// <summary>
    /// No default is assigned, so an unset value is default(DateTime).
    /// </summary>
    public DateTime CreatedAt { get; init; }
    public DateTime? UpdatedAt { get; init; }
}

/// <summary>
/// Declarative view predicates for one rule — the <c>ViewFilter</c> of the row
/// schema. Optional facets combine with AND; multi-value facets (lifecycle,
/// ContentType, source) match when the aggregate's value is IN the list. An
/// empty/omitted filter matches every aggregate.
/// </summary>
public sealed record UiInboxViewFilter
{
    /// <summary>Lifecycle statuses included (Open, Completed…); a trailing <c>*</c>
    /// is a prefix wildcard (e.g. "Open*" matches OpenWait/OpenError/OpenApproval).
    /// Empty = any status — "also everything else".</summary>
    public string? Status { get; init; }

    /// <summary>Exact priority (Catalogue / Visible / Action / Error) — derived by
    /// the substrate from the aggregate's content, or declared back by an
    /// integration transporter. Empty = any.</summary>
    public string? Priority { get; init; }

    /// <summary>ContentType to INCLUDE (e.g. "ApprovalRequest"), exact, or
    /// <c>*</c>-suffixed as a prefix match (e.g. "MaterialDocument*" matches every
    /// posting of that family). Empty = any included type.</summary>
    public string? ContentType { get; init; }

    /// <summary>Transport source to INCLUDE ("services", "device"). Empty = any.</summary>
    public string? Source { get; init; }

    /// <summary>Aggregate kind to INCLUDE ("Process", "Run", "Device"). Empty = any.
    /// This is the rule-DESIGN filter (which kind of aggregate a rule builds).</summary>
    public string? Kind { get; init; }

    /// <summary>Canonical marker/tag name (e.g. "Approver", "Closed") that must be ON
    /// the aggregate — the normalized classification level, independent of which
    /// transporter or source produced it.</summary>
    public string? CanonicalTag { get; init; }

    /// <summary>Which rows come back: <c>"Actionable"</c> or
    /// <c>"Aggregates"</c> — the catalogue grid surfacing each aggregate of a rule
    /// as its own actionable "process" starting row.</summary>
    public string? Rows { get; init; }

    /// <summary>When set, only the MOST RECENT aggregate per thread is
    /// returned (default: every matching aggregate). Batch jobs may re-post the
    /// same correlation ids over and over; a rule lists each thread once — its latest
    /// state.</summary>
    public bool LatestPerThread { get; init; }

    /// <summary>ContentType prefixes to EXCLUDE — the display/snapshot/technical
    /// traffic this rule's row schema looks behind. A data fact on the row schema
    /// (not code): e.g. ["webui.view.snapshot", "DisplayApprovalList"].</summary>
    public IReadOnlyList<string>? ExcludeContentTypes { get; init; }

    /// <summary>Free C#-like expression for advanced filters, e.g.
    /// <c>Payload.cost_center == "4711" &amp;&amp; LastSeen > Yesterday</c>. The
    /// structured facets above cover the common IDoc-watching cases.</summary>
    public string? Expression { get; init; }

    /// <summary>Human-readable summary for the rule table / debug.</summary>
    public string Describe()
    {
        // Parts follow a fixed order (source, kind, status, priority, type, tag, rows, latest,
        // exclusions, expression), not the property order. The same filter always yields the same
        // text.
        List<string> parts = [];
        if (!string.IsNullOrEmpty(Source)) parts.Add($"source={Source}");
        if (!string.IsNullOrEmpty(Kind)) parts.Add($"kind={Kind}");
        if (!string.IsNullOrEmpty(Status)) parts.Add($"status={Status}");
        if (!string.IsNullOrEmpty(Priority)) parts.Add($"priority={Priority}");
        if (!string.IsNullOrEmpty(ContentType)) parts.Add($"type={ContentType}");
        if (!string.IsNullOrEmpty(CanonicalTag)) parts.Add($"tag={CanonicalTag}");
        // Rows "Aggregates" counts as the default, matched case-insensitively, so it is left out
        // of the summary. Any other value is shown lower-cased, e.g. "Actionable" becomes
        // "lists=actionable".
        if (!string.IsNullOrEmpty(Rows) && !string.Equals(Rows, "Aggregates", StringComparison.OrdinalIgnoreCase))
            parts.Add($"lists={Rows.ToLowerInvariant()}");
        if (LatestPerThread) parts.Add("latest per thread");
        // A null exclusion list and an empty one both add nothing. The prefixes are listed in
        // their stored order.
        if (ExcludeContentTypes is { Count: > 0 } ex)
            parts.Add($"except {string.Join(", ", ex)}");
        // Expression is skipped when blank or whitespace-only. The string facets above are skipped
        // only when null or empty. The expression is appended verbatim with no "key=" label.
        if (!string.IsNullOrWhiteSpace(Expression)) parts.Add(Expression!);
        // An empty filter matches every aggregate, so it reads "all". Otherwise the parts are
        // joined with " · ", e.g. Source "services", Status "Open*" and LatestPerThread give
        // "source=services · status=Open* · latest per thread".
        return parts.Count == 0 ? "all" : string.Join(" · ", parts);
    }
}

/// <summary>Result of running a rule against a transport envelope (the in-dialog
/// "test rule" feedback): did it match, and which correlation id would it bind?</summary>
public sealed record UiInboxRuleTestResult(bool Matched, string? CorrelationId, string? Error);
