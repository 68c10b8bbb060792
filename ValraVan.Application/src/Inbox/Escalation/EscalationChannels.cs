namespace ValraVan.Application.Inbox.Escalation;

/// <summary>
/// Vocabulary of "create item in other media" (ADR-0067-escalation-chain,
/// Inbox/Index.md steps 12–15). One sink plugin per medium; a page's HitlChannels
/// toggle selects which run. Ids match the WebUI ("Create item in Jira" / "in
/// GitHub") and the IssueLifesaver bridge slugs — the two must not drift.
/// </summary>
public static class EscalationChannels
{
    /// <summary>ValraVan's own human inbox — step 13, "in GF".</summary>
    public const string GfLocal = "gf";

    /// <summary>IssueLifesaver → WorkTracker (Jira) — step 14, "in Jira".</summary>
    public const string Jira = "jira";

    /// <summary>
    /// The cross-channel escalation replica of a telemetry issue, delivered into the
    /// OTHER team channel (ADR-0067-cross-channel-image-replica). Deliberately distinct
    /// from the explicit "create item in Jira/GitHub" action — loop prevention depends
    /// on an escalation replica never being re-dispatched as another escalation.
    /// </summary>
    public const string JiraCrossChannel = "jira-create";

    /// <summary>IssueLifesaver → GitHub projects — step 15, "in GitHub".</summary>
    public const string Github = "github";

    /// <summary>Cross-channel PullRequest replica target (see <see cref="JiraCrossChannel"/>).</summary>
    public const string GithubCrossChannel = "github-create";
}
