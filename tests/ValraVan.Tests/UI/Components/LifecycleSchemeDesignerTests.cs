/*
 * These tests drive the designer page through bUnit clicks: select the only transition, switch
 * between the JSON and structured views, edit or remove parts, and publish. The publish service
 * always returns a failed result, so the page stays open, and the Render helper returns a function
 * that reads the JSON from the last PublishAsync call. A marker state inserted by hand in the JSON
 * text shows whether that edit survived the later clicks.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using ValraVan.Tests.Api.Services;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Components.Pages;

namespace ValraVan.Tests.UI.Components;

/// <summary>The scheme designer page: edits made in the JSON view and in the structured editor reach publish.</summary>
public sealed class LifecycleSchemeDesignerTests
{
    /// <summary>
    /// Two states, a (initial) and b (terminal), joined by one transition "go" with a single
    /// effect.
    /// </summary>
    private const string Scheme =
        """{"id":"s","states":[{"id":"a","name":"A","isInitial":true},{"id":"b","name":"B","isTerminal":true}],"transitions":[""" +
        """{"id":"go","name":"Go","fromStateId":"a","toStateId":"b","effects":[{"id":"e1","pluginName":"crm","operationName":"close","parameters":{}}]}]}""";

    /// <summary>
    /// Inserts a state "added_by_hand" just before state a, so its presence in the published JSON
    /// proves the text edit was kept.
    /// </summary>
    private static readonly string Edited = Scheme.Replace("""{"id":"a",""", """{"id":"added_by_hand","name":"H"},{"id":"a",""");

    [Fact]
    public void Clicking_a_transition_in_the_json_view_keeps_the_text_edited_there()
    {
        using var ui = new BunitContext();
        var (page, published) = Render(ui);
        // The first .lc-row button that is not an icon button selects the transition.
        page.Find(".lc-row > button:not(.btn-icon)").Click();
        page.FindAll("button").Single(b => b.TextContent == "JSON").Click();
        // Change raises the textarea's change event with the edited JSON, as typing and leaving
        // the field would.
        page.Find("textarea").Change(Edited);
        // Selecting the transition again while the JSON view holds the edited text must not reload
        // the text from the older scheme.
        page.Find(".lc-row > button:not(.btn-icon)").Click();
        Publish(page);

        Assert.Contains("added_by_hand", published());
    }

    [Fact]
    public void Removing_a_transition_in_the_json_view_keeps_the_text_edited_there()
    {
        using var ui = new BunitContext();
        var (page, published) = Render(ui);
        page.FindAll("button").Single(b => b.TextContent == "JSON").Click();
        page.Find("textarea").Change(Edited);
        // Removing the transition after the text edit must keep the edit and drop the transition.
        page.Find("button[title='Remove transition']").Click();
        Publish(page);

        // The published JSON must still contain the added state and no longer contain the "go"
        // transition id.
        Assert.Equal((true, false), (published().Contains("added_by_hand"), published().Contains("\"go\"")));
    }

    [Fact]
    public void Clicking_the_structured_button_already_shown_keeps_a_removed_effect_removed()
    {
        using var ui = new BunitContext();
        var (page, _) = Render(ui);
        page.Find(".lc-row > button:not(.btn-icon)").Click();
        // The effect is removed in the structured editor, which is already the view shown.
        page.Find("button[title='Remove effect']").Click();
        // Clicking the active view's button again must not bring the removed effect back.
        page.FindAll("button").Single(b => b.TextContent == "Structured").Click();

        Assert.Contains("No effects yet", page.Markup);
    }

    private static void Publish(IRenderedComponent<LifecycleSchemeDesigner> page)
        => page.FindAll("button").Single(b => b.TextContent.Contains("Publish new version")).Click();

    private static (IRenderedComponent<LifecycleSchemeDesigner>, Func<string>) Render(BunitContext ui)
    {
        ui.JSInterop.Mode = JSRuntimeMode.Loose;
        // GetAsync returns the scheme above; every other call, including PublishAsync, gets a
        // result that is not published.
        var (schemes, calls) = Fake<IUiLifecycleSchemeService>.Create((name, _) => name == "GetAsync"
            ? new UiSchemeDetail("s", 1, "k", [], [], Scheme)
            : new UiSchemePublishResult(false, 0, [], "not published"));
        ui.Services.AddSingleton(schemes);
        // The action catalog's Query returns an empty list, so the editor offers no actions.
        ui.Services.AddSingleton(Fake<IUiActionCatalogService>.Create((name, _) => name == "Query" ? Array.Empty<ValraVan.Application.Abstractions.Actions.ActionDescriptor>() : null).Object);
        var page = ui.Render<LifecycleSchemeDesigner>(p => p.Add(c => c.SchemeId, "s"));
        // The returned function reads the first argument of the latest PublishAsync call when
        // called, so it must run after Publish; with no such call, Last throws.
        return (page, () => (string)calls.Calls.Last(c => c.Name == "PublishAsync").Args[0]!);
    }
}
