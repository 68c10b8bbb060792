/*
 * The drill for e1 is held open while the user clicks the second row, e2, whose drill answers at
 * once, and then e1's drill finishes late. The test checks that the popup detail keeps showing e2,
 * the newer selection.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using ValraVan.Tests.Api.Services;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Components.Shared;
using ValraVan.UI.Components.Shared.Inbox;

namespace ValraVan.Tests.UI.Components;

/// <summary>The inbox rail's related experiences as the inbox renders them for a selected item.</summary>
public sealed class RelatedExperiencesPanelTests
{
    [Fact]
    public async Task A_slower_earlier_drill_does_not_replace_the_newer_selection()
    {
        using var ui = new BunitContext();
        ui.JSInterop.Mode = JSRuntimeMode.Loose;
        var slow = new TaskCompletionSource<UiDrillResponse?>();
        // Two related experiences are listed; DrillAsync for e1 waits on the TaskCompletionSource,
        // and any other id returns a response carrying that id.
        var (search, _) = Fake<IUiSearchService>.Create((name, args) => name switch
        {
            "FindRelatedExperiencesAsync" => new[] { new UiRelatedExperience("e1", "First", "", 0.9, false), new UiRelatedExperience("e2", "Second", "", 0.8, false) },
            "DrillAsync" when (string)args[0]! == "e1" => slow.Task,
            "DrillAsync" => new UiDrillResponse { Id = (string)args[0]! },
            _ => null,
        });
        ui.Services.AddSingleton(search);
        ui.Services.AddSingleton(Fake<IUiInboxLifecycleService>.Create().Object);
        // The panel is rendered active for aggregate a1 so its rows load.
        var panel = ui.Render<RelatedExperiencesPanel>(p => p.Add(c => c.AggregateKey, "a1").Add(c => c.Title, "Item").Add(c => c.Active, true));

        // The second row, e2, is clicked while any drill for e1 is still pending.
        panel.FindAll(".rel-exp-row")[1].Click();
        await panel.InvokeAsync(() => slow.SetResult(new UiDrillResponse { Id = "e1" }));

        // The detail popup must show e2's response, not the late e1 response.
        Assert.Equal("e2", panel.FindComponent<DrillPopupDetail>().Instance.Response?.Id);
    }
}
