/*
 * Checks how a source status, an escalation level and a reopen flag map to a local inbox status. A
 * terminal status, matched after trimming and regardless of case, wins over everything. A positive
 * escalation level comes next. A reopen reason turns pending into Reopened but leaves deferred as
 * Deferred, and null maps to Open.
 */
using ValraVan.Inbox.Contracts;

namespace ValraVan.Tests.Inbox;

public class InboxLocalStatusMappingTests
{
    [Theory]
    [InlineData(" Completed ", 2, true, InboxLocalStatus.Resolved)]
    [InlineData("declined", 0, false, InboxLocalStatus.Resolved)]
    [InlineData("reopened", 1, false, InboxLocalStatus.Escalated)]
    [InlineData("pending", 0, true, InboxLocalStatus.Reopened)]
    [InlineData("pending", 0, false, InboxLocalStatus.Open)]
    [InlineData("ACKNOWLEDGED", 0, false, InboxLocalStatus.Acked)]
    [InlineData("deferred", 0, true, InboxLocalStatus.Deferred)]
    [InlineData(null, 0, false, InboxLocalStatus.Open)]
    public void Source_status_projects_terminal_first_then_escalation_then_reopen(
        string? status, int escalationLevel, bool hasReopenReason, InboxLocalStatus expected)
    {
        // The null-forgiving operator lets the null case reach the mapping.
        Assert.Equal(expected, InboxLocalStatusMapping.From(status!, escalationLevel, hasReopenReason));
    }
}
