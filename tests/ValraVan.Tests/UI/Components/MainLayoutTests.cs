/*
 * Renders MainLayout with faked services and checks that the first render already calls
 * DispatchSse.connectWithData through JS interop, even though the viewer's language has not
 * resolved yet.
 */
using Bunit;
using Microsoft.Extensions.DependencyInjection;
using ValraVan.Tests.Api.Services;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Localization;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Components.Layout;
using ValraVan.UI.Services;

namespace ValraVan.Tests.UI.Components;

/// <summary>The layout every page renders in: it opens the UI's event stream (toasts, badges).</summary>
public sealed class MainLayoutTests
{
    [Fact]
    public void The_first_render_opens_the_event_stream_while_the_layout_still_loads()
    {
        using var ui = new BunitContext();
        // Loose mode lets unplanned JS calls through with default results, so the test can inspect
        // the invocation list afterwards.
        ui.JSInterop.Mode = JSRuntimeMode.Loose;
        ui.AddAuthorization().SetAuthorized("u1");
        // The viewer's language is still being resolved when the layout first renders.
        ui.Services.AddSingleton(Fake<ILanguageContext>.Create((_, _) => new TaskCompletionSource<LanguageSelection>().Task).Object);
        // The localizer, toast service and plugin UI catalog are the real types, resolved from
        // this container.
        ui.Services.AddSingleton<GfLocalizer>();
        ui.Services.AddSingleton<GfToastService>();
        ui.Services.AddSingleton<PluginUiAssemblyCatalog>();
        ui.Services.AddLogging();
        ui.Services.AddSingleton(Fake<IUiSettingsService>.Create().Object);
        ui.Services.AddSingleton(Fake<IUiLayoutService>.Create().Object);
        ui.Services.AddSingleton<IIdentityContext>(new TestIdentity("u1", "t1"));

        ui.Render<MainLayout>();

        // Only the invocation's identifier is checked, not its arguments or result.
        Assert.Contains(ui.JSInterop.Invocations, i => i.Identifier == "DispatchSse.connectWithData");
    }
}
