/*
 * Shows a "Connect account" card with one button per configured OAuth provider and runs a
 * popup-based connect flow. A click builds a start URL from the provider, the model's plugin name
 * and that provider's scopes. It then asks the browser-side valravanOAuth.openPopup function to
 * open it, passing a .NET object reference. The script reports the outcome through
 * OnOAuthCallback, which shows a success or error banner. On success it asks the shared plugin
 * data context to refresh, so subscribed components such as the grid renderer reload their data.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Kit;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace ValraVan.UI.Components.PluginPages.Renderers
{
    [Authorize]
    public class OAuthConnectRenderer : ComponentBase, IDisposable
    {
        [Parameter][EditorRequired] public UiOAuthConnectComponent Model { get; set; } = default!;
        [Parameter][EditorRequired] public UiScopeContext Scope { get; set; } = default!;
        [Parameter][EditorRequired] public UiPluginDataContext Context { get; set; } = default!;
        [Parameter][EditorRequired] public string PluginName { get; set; } = "";
        [Inject] private ILogger<OAuthConnectRenderer> Logger { get; set; } = default!;
        [Inject] private IJSRuntime JS { get; set; } = default!;
        [Inject] private IUiPluginOAuthService OAuthService { get; set; } = default!;

        /// <summary>
        /// True only from a click until the popup call returns; it disables every provider button
        /// and labels the clicked one "Connecting…".
        /// </summary>
        private bool _connecting;
        private string? _connectingProvider;
        private string? _error;
        private bool _success;
        /// <summary>
        /// Created in OnInitialized and disposed in Dispose; the script uses it to call
        /// OnOAuthCallback on this instance.
        /// </summary>
        private DotNetObjectReference<OAuthConnectRenderer>? _dotNetRef;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card");
            builder.AddAttribute(2, "style", "padding:14px 16px;margin-bottom:16px");
            builder.AddMarkupContent(3, "<div style=\"font-size:13px;font-weight:600;margin-bottom:10px\">Connect account</div>");
            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "row");
            builder.AddAttribute(6, "style", "gap:8px;flex-wrap:wrap");
            foreach (var provider in Model.Providers)
            {
                builder.OpenElement(7, "button");
                builder.AddAttribute(8, "class", "btn");
                builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartOAuthFlow(provider)));
                // Blazor omits the disabled attribute when the value is false, so buttons are
                // enabled outside a connect attempt.
                builder.AddAttribute(10, "disabled", _connecting);
                builder.OpenComponent<GfIcon>(11);
                builder.AddComponentParameter(12, "Name", "link");
                builder.AddComponentParameter(13, "Size", 13);
                builder.CloseComponent();
                if (_connecting && _connectingProvider == provider)
                {
                    builder.AddMarkupContent(14, "<span>Connecting…</span>");
                }
                else
                {
                    builder.OpenElement(15, "span");
                    builder.AddContent(16, "Connect ");
                    builder.AddContent(17, GetProviderDisplayName(provider));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();

            // An error banner is shown only for a non-empty message. Its dismiss button clears the
            // message, and the event callback re-renders the component.
            if (!string.IsNullOrEmpty(_error))
            {
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "banner danger");
                builder.AddAttribute(20, "style", "margin-top:10px");
                builder.OpenElement(21, "span");
                builder.AddAttribute(22, "class", "icon");
                builder.OpenComponent<GfIcon>(23);
                builder.AddComponentParameter(24, "Name", "alert");
                builder.AddComponentParameter(25, "Size", 13);
                builder.CloseComponent();
                builder.CloseElement();
                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "flex-1");
                builder.AddContent(29, _error);
                builder.CloseElement();
                builder.OpenElement(31, "button");
                builder.AddAttribute(32, "class", "btn btn-sm btn-icon ghost");
                builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _error = null; }));
                builder.OpenComponent<GfIcon>(34);
                builder.AddComponentParameter(35, "Name", "x");
                builder.AddComponentParameter(36, "Size", 11);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }

            if (_success)
            {
                builder.OpenElement(37, "div");
                builder.AddAttribute(38, "class", "banner success");
                builder.AddAttribute(39, "style", "margin-top:10px");
                builder.OpenElement(40, "span");
                builder.AddAttribute(41, "class", "icon");
                builder.OpenComponent<GfIcon>(42);
                builder.AddComponentParameter(43, "Name", "check");
                builder.AddComponentParameter(44, "Size", 13);
                builder.CloseComponent();
                builder.CloseElement();
                builder.AddMarkupContent(46, "<div class=\"flex-1\">Account connected successfully.</div>");
                builder.OpenElement(47, "button");
                builder.AddAttribute(48, "class", "btn btn-sm btn-icon ghost");
                builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _success = false; }));
                builder.OpenComponent<GfIcon>(50);
                builder.AddComponentParameter(51, "Name", "x");
                builder.AddComponentParameter(52, "Size", 11);
                builder.CloseComponent();
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        protected override void OnInitialized()
        {
            _dotNetRef = DotNetObjectReference.Create(this);
        }

        private async Task StartOAuthFlow(string provider)
        {
            _connecting = true;
            _connectingProvider = provider;
            _error = null;
            _success = false;
            // Rendering before the await makes the "Connecting…" state and cleared banners appear
            // at once.
            StateHasChanged();

            try
            {
                var scopes = new List<string>();
                // A missing scope map or an unlisted provider leaves the list empty, so no scope
                // parameters are added.
                if (Model.ProviderScopes?.TryGetValue(provider, out var providerScopes) == true)
                    scopes = providerScopes;

                var authUrl = $"/api/plugins/oauth/start?provider={Uri.EscapeDataString(provider)}&pluginName={Uri.EscapeDataString(Model.PluginName)}";
                // Each scope becomes its own escaped parameter, e.g. scopes "a" and "b" append
                // "&scope=a&scope=b".
                foreach (var scope in scopes ?? new List<string>())
                    authUrl += $"&scope={Uri.EscapeDataString(scope)}";

                // Open OAuth popup
                await JS.InvokeVoidAsync("valravanOAuth.openPopup", authUrl, _dotNetRef);
            }
            catch (Exception ex)
            {
                // Any failure, such as a JavaScript error while opening the popup, is logged and
                // shown in the error banner instead of propagating.
                Logger.LogError(ex, "OAuth flow failed for provider {Provider}", provider);
                _error = $"Connection failed: {ex.Message}";
            }
            finally
            {
                // The connecting state ends once the popup has been requested, not when the
                // provider answers; the result arrives later through OnOAuthCallback.
                _connecting = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        [JSInvokable]
        public Task OnOAuthCallback(string status, string? message)
        {
            return InvokeAsync(() =>
            {
                // Only the exact string "success" counts. Any other status is a failure, and a
                // failure with a null or empty message clears both banners and shows nothing.
                if (status == "success")
                {
                    _success = true;
                    _error = null;
                    // Lets components listening to the shared context reload now that the account
                    // is connected.
                    Context.RequestRefresh();
                }
                else
                {
                    _error = message;
                    _success = false;
                }

                StateHasChanged();
            });
        }

        /// <summary>
        /// Known providers get a friendly name regardless of case; anything else is shown as passed
        /// in.
        /// </summary>
        private static string GetProviderDisplayName(string provider) => provider.ToLowerInvariant() switch
        {
            "google" => "Google",
            "microsoft" => "Microsoft",
            "imap" => "IMAP Server",
            _ => provider,
        };

        public void Dispose()
        {
            _dotNetRef?.Dispose();
        }
    }
}
