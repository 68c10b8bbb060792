/*
 * Table tests for three inbox helpers: which lifecycle actions follow from an item's status,
 * escalation level and resolve permission; which source a saved view belongs under; and how an
 * actor id is shown to the current user.
 */
using ValraVan.Inbox.Contracts;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Components.Shared.Inbox;

namespace ValraVan.Tests.UI.Components;

public class InboxRulesTests
{
    /// <summary>
    /// Order matters, since the expected names are compared as a sequence. Without canResolve, the
    /// Acked row loses resolve and reject.
    /// </summary>
    [Theory]
    [InlineData(InboxLocalStatus.Resolved, 2, true, "reopen")]
    [InlineData(InboxLocalStatus.Open, 0, true, "ack defer resolve reject escalate")]
    [InlineData(InboxLocalStatus.Acked, 0, false, "defer escalate")]
    [InlineData(InboxLocalStatus.Escalated, 1, true, "ack defer resolve reject escalate deescalate")]
    public void Lifecycle_buttons_follow_the_aggregate_state(InboxLocalStatus status, int level, bool canResolve, string expected) =>
        Assert.Equal(expected.Split(' '), InboxActions.For(status, level, canResolve));

    /// <summary>
    /// An explicit Source wins. Otherwise a source equality inside an &amp;&amp; chain counts, but
    /// an || or a match inside a string literal gives no placement.
    /// </summary>
    [Theory]
    [InlineData("jira", null, "jira")]
    [InlineData(null, "priority == \"High\" && source == \"github\"", "github")]
    [InlineData(null, "source == \"github\" || source == \"jira\"", null)]
    [InlineData(null, "title.Contains(\"source == \\\"x\\\"\")", null)]
    public void Saved_view_is_placed_under_the_source_it_is_scoped_to(string? source, string? expression, string? expected) =>
        Assert.Equal(expected, InboxViewPlacement.SourceOf(new UiInboxViewFilter { Source = source, Expression = expression }));

    [Theory]
    [InlineData("u1", "Ada")]
    [InlineData("ADA@EXAMPLE.ORG", "Ada")]
    [InlineData("u2", "u2")]
    [InlineData(null, "unknown")]
    public void Actor_ids_of_the_current_user_show_their_name(string? actor, string expected) =>
        Assert.Equal(expected, InboxActors.Display(actor, "u1", "ada@example.org", "Ada"));
}
