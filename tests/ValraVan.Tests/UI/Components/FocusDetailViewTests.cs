/*
 * These tests hold one service call open with a TaskCompletionSource, switch FocusKey from f1 to
 * f2, and only then let the old f1 call finish. The Render helper answers every focus-service call
 * at once, except the call its slow delegate returns a pending task for. Each result carries its
 * focus key in its markup, so the assertion can see whether stale f1 data overwrote f2's.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using ValraVan.Tests.Api.Services;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Components.Shared;

namespace ValraVan.Tests.UI.Components;

/// <summary>The focus detail as the landscape page renders it, switching from one focus to another.</summary>
public sealed class FocusDetailViewTests
{
    [Fact]
    public async Task Items_of_a_focus_left_while_they_load_do_not_replace_the_new_focus_items()
    {
        using var ui = new BunitContext();
        var slow = new TaskCompletionSource<UiFocusExploreData>();
        // Only GetExploreAsync for f1 is held open; f2's explore data and all other calls return
        // at once.
        var view = Render(ui, (name, key) => name == "GetExploreAsync" && key == "f1" ? slow.Task : null);
        // Re-rendering with FocusKey f2 starts f2's load while f1's call is still pending.
        view.Render(p => p.Add(c => c.FocusKey, "f2"));
        // Completing the task inside InvokeAsync runs the component's continuation on the
        // renderer's dispatcher, as a real late response would.
        await view.InvokeAsync(() => slow.SetResult(Explore("f1")));

        // The markup should show f2's item and no f1 item.
        Assert.Equal((true, false), (view.Markup.Contains("f2-item"), view.Markup.Contains("f1-item")));
    }

    [Fact]
    public async Task Related_experiences_of_a_focus_left_while_they_load_do_not_replace_the_new_focus_ones()
    {
        using var ui = new BunitContext();
        var slow = new TaskCompletionSource<IReadOnlyList<UiSimilarResult>>();
        var view = Render(ui, (name, key) => name == "GetRelatedExperiencesAsync" && key == "f1" ? slow.Task : null);
        view.Render(p => p.Add(c => c.FocusKey, "f2"));
        await view.InvokeAsync(() => slow.SetResult([Related("f1")]));

        Assert.Equal((true, false), (view.Markup.Contains("f2-related"), view.Markup.Contains("f1-related")));
    }

    private static IRenderedComponent<FocusDetailView> Render(BunitContext ui, Func<string, string, object?> slow)
    {
        // Loose mode lets JavaScript interop calls made by the component succeed without setup.
        ui.JSInterop.Mode = JSRuntimeMode.Loose;
        // The slow delegate gets the method name and the first argument as a string, or "" when it
        // is not one; a null from it falls through to the immediate answers below.
        var (focus, _) = Fake<IUiFocusService>.Create((name, args) => slow(name, args[0] as string ?? "") ?? name switch
        {
            "GetStatusAsync" => new UiFocusStatusResponse(),
            "GetExploreAsync" => Explore((string)args[0]!),
            "GetRelatedExperiencesAsync" => new[] { Related((string)args[0]!) },
            "ResolveAgentNamesAsync" => Array.Empty<UiAgentNameEntry>(),
            _ => null,
        });
        ui.Services.AddSingleton(focus);
        ui.Services.AddSingleton(Fake<IUiSearchService>.Create().Object);
        ui.Services.AddSingleton(Fake<IUiInboxLifecycleService>.Create().Object);
        return ui.Render<FocusDetailView>(p => p.Add(c => c.FocusKey, "f1"));
    }

    /// <summary>
    /// One item named "&lt;key&gt;-item" makes each focus's explore data recognisable in the
    /// markup.
    /// </summary>
    private static UiFocusExploreData Explore(string key) => new(key, [new UiFocusItemInfo(key + "-item", "note", "", "")], [], 0, []);

    /// <summary>
    /// Both the id and the title are "&lt;key&gt;-related", so the rendered text shows which focus
    /// the result came from.
    /// </summary>
    private static UiSimilarResult Related(string key) => new("memory", key + "-related", key + "-related", "", "", 0.9, "");
}
