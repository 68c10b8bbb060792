using ValraVan.Domain.Aggregates;
using ValraVan.Domain.Inbox;

namespace ValraVan.Tests.Domain;

/// <summary>
/// Statuses with a second name are written as text (focus snapshots, audit properties, UI
/// counts), so each must keep printing its first name.
/// </summary>
public class EnumNameTests
{
    [Theory]
    [InlineData(FocusStatus.Committed, "Processed")]
    [InlineData(FocusTaskStatus.Open, "Pending")]
    [InlineData(FocusTaskStatus.Done, "Completed")]
    [InlineData(InboxResolution.Done, "Completed")]
    [InlineData(LocalStatus.Pending, "Open")]
    [InlineData(LocalStatus.Acknowledged, "Acked")]
    public void Aliased_members_print_their_first_name(Enum value, string expected)
        => Assert.Equal(expected, value.ToString());
}
