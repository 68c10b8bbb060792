namespace ValraVan.UI.Abstractions.Models;

/// <summary>
/// Aggregate stats for the Inbox surface: totals and per-predicate counts (§7.6). A pure Rust
/// projection computed authoritatively by ui-core (R-UI-16) and pushed verbatim — the same
/// numbers the footer's "N pending" count uses, no client counting. Every host renders them the
/// same.
/// </summary>
public sealed class UiInboxStats
{
    /// <summary>The total active attention-card count across the whole inbox.</summary>
    public int TotalActive { get; init; }

    /// <summary>Count of pending cards (any cooldown).</summary>
    public int Pending { get; init; }

    /// <summary>Count of cooldown-free cards (severity Critical or Error).</summary>
    public int Critical { get; init; }

    /// <summary>Count of cooldown-free <c>topics.arbitrate</c> cards — W11B governed-Topic decisions named to the disposition tier (R-FL-8). Server-computed (R-UI-16).</summary>
    public int PendingApproval { get; init; }
}
