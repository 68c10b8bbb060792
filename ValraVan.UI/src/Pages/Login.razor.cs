/*
 * Renders the sign-in page and picks one of three layouts from the injected app configuration.
 * When an OIDC client id is set, an address field and a Continue button send the browser to the
 * server login endpoint with the typed address. Otherwise, when an authority is set, a button
 * opens the account page under that authority, and with neither only a warning is shown. The card
 * sits inside an ErrorBoundary whose reference is captured so that the Retry button in the error
 * content can call Recover.
 */
using System;
using ValraVan.UI.Abstractions;
using ValraVan.UI.Kit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ValraVan.UI.Components.Pages;

/// <summary>
/// AllowAnonymous takes precedence over Authorize in ASP.NET Core, so signed-out users can reach
/// this page.
/// </summary>
[Authorize]
[AllowAnonymous]
[Route("/login")]
public class Login : ComponentBase
{
    [Inject] private IAppConfiguration AppConfig { get; set; } = null!;
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;

    /// <summary>
    /// Holds the OIDC authority, which can still be null or empty when configuration has none; that
    /// is why both of its uses check IsNullOrEmpty first.
    /// </summary>
    private string _keycloakUrl = null!;
    /// <summary>
    /// True only when the client id is non-blank; it selects the sign-in form and takes precedence
    /// over the authority branch.
    /// </summary>
    private bool _oidcEnabled;
    /// <summary>
    /// Bound to the input through oninput, so it holds whatever the user last typed; null or
    /// whitespace means no address is sent.
    /// </summary>
    private string? _address;
    /// <summary>
    /// Set by the reference capture in BuildRenderTree and used only by the Retry button; it stays
    /// null until the boundary has rendered.
    /// </summary>
    private ErrorBoundary? _errorBoundary;

    protected override void OnInitialized()
    {
        _keycloakUrl = AppConfig.OidcAuthority;
        _oidcEnabled = !string.IsNullOrWhiteSpace(AppConfig.OidcClientId);
    }

    /// <summary>
    /// Enter adds no text, so _address already holds the value from earlier input events, and Enter
    /// submits exactly as the Continue button does.
    /// </summary>
    private void OnAddressKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
            HandleOidcLogin();
    }

    private void HandleOidcLogin()
    {
        var url = "/auth/login?returnUrl=/";
        if (!string.IsNullOrWhiteSpace(_address))
            url += "&address=" + Uri.EscapeDataString(_address.Trim());
        // forceLoad makes the browser issue a full request, so the server endpoint handles it
        // instead of the client-side router.
        NavigationManager.NavigateTo(url, forceLoad: true);
    }

    private void HandleKeycloakRedirect()
    {
        // Without an authority there is no account page to open, so the click does nothing; the
        // button is only rendered when this value is non-empty anyway.
        if (string.IsNullOrEmpty(_keycloakUrl))
            return;

        // Redirect to Keycloak's account management portal
        var accountUrl = _keycloakUrl.TrimEnd('/') + "/account";
        NavigationManager.NavigateTo(accountUrl, forceLoad: true);
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Login — ValraVan")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenComponent<ErrorBoundary>(4);
        builder.AddAttribute(5, "ChildContent", (RenderFragment)RenderLoginCard);
        // The lambda ignores the exception and converts RenderError to a fragment, so every
        // failure shows the same message. Sequence numbers 57 and 66 stay distinct from those used
        // inside RenderLoginCard and RenderError.
        builder.AddAttribute(57, "ErrorContent", (RenderFragment<Exception>)(ex => RenderError));
        builder.AddComponentReferenceCapture(66, value => _errorBoundary = (ErrorBoundary)value);
        builder.CloseComponent();
    }

    private void RenderLoginCard(RenderTreeBuilder card)
    {
        card.OpenElement(6, "div");
        card.AddAttribute(7, "class", "card");
        card.AddAttribute(8, "style", "width:380px;max-width:90%;margin:64px auto;padding:32px");
        card.AddMarkupContent(9,
            "<div style=\"text-align:center;margin-bottom:6px\"><div class=\"sb-logo\" style=\"width:40px;height:40px;font-size:17px;border-radius:9px;margin:0 auto 12px\">G/</div>\r\n" +
            "                <div style=\"font-size:22px;font-weight:600;letter-spacing:-0.01em\">ValraVan</div>\r\n" +
            "                <div style=\"font-size:12px;color:var(--text-2);margin-top:2px\">Enterprise Knowledge Management Platform</div></div>\r\n\r\n" +
            "            <hr class=\"hr\">");

        // Branch order matters: a client id wins even when an authority is also set, and the
        // warning appears only when both are missing.
        if (_oidcEnabled)
        {
            card.AddMarkupContent(10,
                "<label style=\"display:block;font-size:12px;color:var(--text-2);margin-bottom:4px\">\r\n" +
                "                    Email or username\r\n" +
                "                </label>\r\n                ");

            card.OpenElement(11, "input");
            card.AddAttribute(12, "class", "input");
            card.AddAttribute(13, "style", "width:100%;height:36px;margin-bottom:10px");
            card.AddAttribute(14, "placeholder", "you@yourdomain.com");
            card.AddAttribute(15, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnAddressKeyDown));
            // FormatValue turns a null _address into an empty value. SetUpdatesAttributeName below
            // tells the renderer that the oninput binder updates "value", so a re-render does not
            // overwrite what the user is typing.
            card.AddAttribute(16, "value", BindConverter.FormatValue(_address));
            card.AddAttribute(17, "oninput", EventCallback.Factory.CreateBinder(this, value => _address = value, _address));
            card.SetUpdatesAttributeName("value");
            card.CloseElement();
            card.AddMarkupContent(18, "\r\n                ");

            card.OpenElement(19, "button");
            card.AddAttribute(20, "class", "btn accent");
            card.AddAttribute(21, "style", "width:100%;height:38px;justify-content:center");
            card.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleOidcLogin));
            card.OpenComponent<GfIcon>(23);
            card.AddComponentParameter(24, "Name", "user");
            card.AddComponentParameter(25, "Size", 14);
            card.CloseComponent();
            card.AddMarkupContent(26, " Continue\r\n                ");
            card.CloseElement();
            card.AddMarkupContent(27, "\r\n                ");

            card.AddMarkupContent(28,
                "<div style=\"font-size:11px;color:var(--text-3);margin-top:8px;text-align:center\">\r\n" +
                "                    You can sign in with any of your organization's domains.\r\n" +
                "                </div>");
        }
        else if (!string.IsNullOrEmpty(_keycloakUrl))
        {
            card.OpenElement(29, "div");
            card.AddAttribute(30, "class", "banner mb-12");
            card.OpenElement(31, "span");
            card.AddAttribute(32, "class", "icon");
            card.OpenComponent<GfIcon>(33);
            card.AddComponentParameter(34, "Name", "bolt");
            card.AddComponentParameter(35, "Size", 13);
            card.CloseComponent();
            card.CloseElement();
            card.AddMarkupContent(36, "\r\n                    ");
            card.AddMarkupContent(37,
                "<div>API requests require a valid JWT Bearer token from Keycloak. Configure\r\n" +
                "                        <code>Keycloak:OidcClientId</code> to enable browser sign-in.</div>");
            card.CloseElement();
            card.AddMarkupContent(38, "\r\n                ");

            card.OpenElement(39, "button");
            card.AddAttribute(40, "class", "btn");
            card.AddAttribute(41, "style", "width:100%;height:38px;justify-content:center");
            card.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleKeycloakRedirect));
            card.OpenComponent<GfIcon>(43);
            card.AddComponentParameter(44, "Name", "external");
            card.AddComponentParameter(45, "Size", 14);
            card.CloseComponent();
            card.AddMarkupContent(46, " Open Keycloak Account\r\n                ");
            card.CloseElement();
        }
        else
        {
            card.OpenElement(47, "div");
            card.AddAttribute(48, "class", "banner warn");
            card.OpenElement(49, "span");
            card.AddAttribute(50, "class", "icon");
            card.OpenComponent<GfIcon>(51);
            card.AddComponentParameter(52, "Name", "alert");
            card.AddComponentParameter(53, "Size", 13);
            card.CloseComponent();
            card.CloseElement();
            card.AddMarkupContent(54, "\r\n                    ");
            card.AddMarkupContent(55,
                "<div>Keycloak is not configured. Set <code>Keycloak:Authority</code> in your application\r\n" +
                "                        settings to enable authentication.</div>");
            card.CloseElement();
        }

        // This is added after all three branches, so the footer appears in every layout.
        card.AddMarkupContent(56,
            "<div style=\"text-align:center;font-size:11px;color:var(--text-3);margin-top:18px\">\r\n" +
            "                © 2026 ValraVan. All rights reserved.\r\n" +
            "            </div>");
        card.CloseElement();
    }

    private void RenderError(RenderTreeBuilder error)
    {
        error.OpenElement(58, "div");
        error.AddAttribute(59, "class", "card");
        error.AddAttribute(60, "style", "padding:14px;margin:16px;color:var(--danger-text)");
        error.AddMarkupContent(61, "\r\n            An error occurred loading this page.\r\n            ");
        error.OpenElement(62, "button");
        error.AddAttribute(63, "class", "btn btn-sm");
        // Recover clears the boundary's error state and renders ChildContent again; the
        // null-conditional covers the case where the reference capture has not run yet.
        error.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _errorBoundary?.Recover()));
        error.AddContent(65, "Retry");
        error.CloseElement();
        error.CloseElement();
    }
}
