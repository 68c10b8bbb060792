/*
 * Renders the Routes component at a given address to check the authorization redirect. An
 * authenticated user lacking the admin role stays on the page and sees the not-authorized message.
 * An anonymous user is sent to the login page with the full path and query escaped into returnUrl.
 */
using Bunit;
using Bunit.TestDoubles;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using ValraVan.Tests.Api.Services;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Abstractions.Localization;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Components;
using ValraVan.UI.Services;

namespace ValraVan.Tests.UI.Components;

/// <summary>The router as the host renders it: who is sent to login, and with what return address.</summary>
public sealed class RoutesTests
{
    [Fact]
    public void A_signed_in_user_without_the_admin_role_is_told_so_and_not_sent_to_login()
    {
        using var ui = new BunitContext();
        ui.AddAuthorization().SetAuthorized("u1");
        var nav = Host(ui, "/admin");

        var routes = ui.Render<Routes>();

        // The address is unchanged, so no redirect happened.
        Assert.Equal((true, "http://localhost/admin"),
            (routes.Markup.Contains("You are not authorized to view this page."), nav.Uri));
    }

    [Fact]
    public void A_signed_out_user_is_sent_to_login_with_the_whole_page_address_to_return_to()
    {
        using var ui = new BunitContext();
        // AddAuthorization without SetAuthorized leaves the user signed out.
        ui.AddAuthorization();
        var nav = Host(ui, "/admin?tab=rules&filter=a%20b");

        ui.Render<Routes>();

        // The whole relative address is escaped again: / becomes %2F, ? becomes %3F, = becomes
        // %3D, & becomes %26, and the already escaped %20 becomes %2520.
        Assert.Equal("http://localhost/auth/login?returnUrl=%2Fadmin%3Ftab%3Drules%26filter%3Da%2520b", nav.Uri);
    }

    /// <summary>
    /// Registers the services the layout needs, including a language task that never completes. It
    /// navigates before rendering so the router starts at that address.
    /// </summary>
    private static NavigationManager Host(BunitContext ui, string address)
    {
        ui.JSInterop.Mode = JSRuntimeMode.Loose;
        ui.Services.AddSingleton(Fake<ILanguageContext>.Create((_, _) => new TaskCompletionSource<LanguageSelection>().Task).Object);
        ui.Services.AddSingleton<GfLocalizer>();
        ui.Services.AddSingleton<GfToastService>();
        ui.Services.AddSingleton<PluginUiAssemblyCatalog>();
        ui.Services.AddLogging();
        ui.Services.AddSingleton(Fake<IUiSettingsService>.Create().Object);
        ui.Services.AddSingleton(Fake<IUiLayoutService>.Create().Object);
        ui.Services.AddSingleton<IIdentityContext>(new TestIdentity("u1", "t1"));
        var nav = ui.Services.GetRequiredService<NavigationManager>();
        nav.NavigateTo(address);
        return nav;
    }
}
