namespace ValraVan.UI.Abstractions.Services;

/// <summary>
/// One row in the overview's <b>Event Log</b> panel — the operator-configured trigger-policy table
/// this plugin surfaces (Category 5 &quot;overview panels&quot;). Each row names a content type, the behaviour
/// the plugin applies by default, and an operator override (&quot;Edit&quot; in the Figma reference). The
/// <see cref="OccurrenceCount"/> column is the running count of envelopes the plugin has seen for
/// that content type — a lightweight signal that a row is being exercised (the &quot;duplicate rows after
/// a redeploy&quot; symptom the panel exists to expose).
/// </summary>
public sealed record UiEventType
{
    /// <summary>The content-type key as it appears on a <see cref="ValraVan.Application.Abstractions.Messaging.ContentEnvelope.ContentType"/>.</summary>
    public string ContentType { get; init; } = string.Empty;

    /// <summary>The operator-catalog label for the source, when catalogued; otherwise the content-type's first dotted segment.</summary>
    public string Source { get; init; } = string.Empty;

    /// <summary>The behaviour the plugin proposes for this content type (e.g. <c>Ignore</c>, <c>Stream</c>, <c>Load &amp; Stream</c>, <c>BackTest</c>, <c>Admin</c>).</summary>
    public string DefaultBehavior { get; init; } = "Ignore";

    /// <summary>The operator's replacement for the default, if any — or <see cref="EffectiveBehavior"/> resolution falls back to the default.</summary>
    public string? OverrideBehavior { get; init; }

    /// <summary>The behaviour actually applied — <see cref="OverrideBehavior"/> if set, otherwise <see cref="DefaultBehavior"/>.</summary>
    public string EffectiveBehavior => OverrideBehavior ?? DefaultBehavior;

    /// <summary>How many envelopes carrying this <see cref="ContentType"/> the plugin has observed since it started (a coarse activity marker).</summary>
    public int OccurrenceCount { get; init; }
}
