/*
 * Renders StructuredEditorRenderer against a faked plugin data service that returns a fixed
 * edit_view descriptor. It checks that a bool field whose stored value is JSON true becomes a
 * checked checkbox.
 */
using System.Text.Json;
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using ValraVan.Tests.Api.Services;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Localization;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Kit;
using ValraVan.UI.Services;

namespace ValraVan.Tests.UI.Components;

/// <summary>The plugin page's structured editor as the host renders it from an edit_view descriptor.</summary>
public sealed class StructuredEditorRendererTests
{
    [Fact]
    public void A_bool_field_stored_as_true_shows_a_ticked_checkbox()
    {
        using var ui = new BunitContext();
        ui.JSInterop.Mode = JSRuntimeMode.Loose;
        // One editable field with editorKind bool and a raw JSON true value, not a string.
        const string descriptor = """
            {"entityId":"e1","baseVersion":"v1","tree":[],"groups":[],
             "fields":[{"code":"active","label":"Active","editorKind":"bool","editable":true,"value":true}]}
            """;
        // FetchAsync returns the parsed descriptor, and every other member of the fake returns
        // null.
        ui.Services.AddSingleton(Fake<IPluginPageDataService>.Create((name, _) => name == "FetchAsync" ? JsonDocument.Parse(descriptor) : null).Object);
        ui.Services.AddSingleton(Fake<ILanguageContext>.Create().Object);
        ui.Services.AddSingleton<GfLocalizer>();
        ui.Services.AddSingleton(Fake<IAppConfiguration>.Create().Object);
        ui.Services.AddSingleton(Fake<IUiConsentTokenService>.Create().Object);
        ui.Services.AddSingleton<IIdentityContext>(new TestIdentity("u1", "t1"));

        var editor = ui.Render<StructuredEditorRenderer>(p => p
            .Add(c => c.PluginName, "catalog")
            .Add(c => c.Component, new UiStructuredEditorComponent { DataSource = "catalog.edit_view" })
            .Add(c => c.Scope, new UiScopeContext { UserId = "u1", TenantId = "t1" })
            .Add(c => c.Context, new UiPluginDataContext()));

        // WaitForElement waits through re-renders until the checkbox appears, as the field is only
        // drawn once the descriptor is loaded.
        Assert.True(editor.WaitForElement("input[type=checkbox]").HasAttribute("checked"));
    }
}
