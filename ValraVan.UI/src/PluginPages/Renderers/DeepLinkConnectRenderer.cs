/*
 * Shows whether the session user is bound to a channel through a deep link, and lets them bind or
 * unbind. Each parameter set loads the binding from the model's status operation. Bind and Unbind
 * run their operations through one shared runner, which tracks busy and error state, applies the
 * returned data, reloads status and asks the shared page context to refresh. The fields these
 * calls set decide which text, link, code, buttons and error banner render.
 */
using System.Text.Json;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ValraVan.UI.Components.PluginPages.Renderers
{
    /// <summary>
    /// The deep-link binding strip of a channel plugin: shows whether the session user is bound,
    /// mints a bind link (the status, bind and unbind operations the model names), and unbinds.
    /// </summary>
    [Authorize]
    public class DeepLinkConnectRenderer : ComponentBase
    {
        [Parameter][EditorRequired] public UiDeepLinkConnectComponent Model { get; set; } = default!;
        [Parameter][EditorRequired] public UiScopeContext Scope { get; set; } = default!;
        [Parameter][EditorRequired] public UiPluginDataContext Context { get; set; } = default!;
        [Parameter][EditorRequired] public string PluginName { get; set; } = "";
        [Inject] private IPluginPageDataService DataService { get; set; } = default!;

        private bool _loaded;
        private bool _bound;
        private string? _boundAs;
        private string? _bindUrl;
        private string? _bindCode;
        private string? _error;
        private bool _busy;

        /// <summary>
        /// Status is fetched again whenever parameters are set, so a new Model, Scope or plugin
        /// reloads the binding.
        /// </summary>
        protected override Task OnParametersSetAsync() => LoadStatusAsync();

        private async Task LoadStatusAsync()
        {
            // The document is disposed when the method ends, so bound and username are copied into
            // fields before that.
            using var status = await DataService.FetchAsync(PluginName, Model.StatusOperation, Scope);
            var root = status?.RootElement;
            // Only a JSON true counts as bound; a null result, a non-object root or any other
            // value leaves it false.
            _bound = root is { } r && Read(r, "bound") is { ValueKind: JsonValueKind.True };
            _boundAs = root is { } u ? Read(u, "username")?.ToString() : null;
            _loaded = true;
        }

        private async Task BindAsync()
        {
            // The bind reply carries the link and code to show; they stay until a later bind
            // overwrites them or unbind clears them.
            await RunAsync(Model.BindOperation, "", data =>
            {
                _bindUrl = Read(data, "botUrl")?.GetString();
                _bindCode = Read(data, "bindCode")?.GetString();
            });
        }

        /// <summary>
        /// Clearing link and code hides the link block after a successful unbind.
        /// </summary>
        private Task UnbindAsync() => RunAsync(Model.UnbindOperation, "detach", _ =>
        {
            _bindUrl = null;
            _bindCode = null;
        });

        private async Task RunAsync(string operation, string payload, Action<JsonElement> onSuccess)
        {
            _busy = true;
            _error = null;
            try
            {
                // The payload goes under the single parameter key "p": bind sends an empty string,
                // unbind sends "detach".
                var result = await DataService.ExecuteAsync(PluginName, operation, Scope, new Dictionary<string, string> { ["p"] = payload });
                if (!result.Success)
                {
                    // On failure the earlier link is kept, status reload and refresh are skipped,
                    // and the error or a generic message is shown.
                    _error = string.IsNullOrEmpty(result.Error) ? "Operation failed" : result.Error;
                    return;
                }

                // onSuccess runs only when data came back. Reloading status then updates bound and
                // the button labels, and RequestRefresh lets the page's other components reload.
                if (result.Data is { } data) onSuccess(data.RootElement);
                await LoadStatusAsync();
                Context.RequestRefresh();
            }
            finally
            {
                // Runs on every exit, including a thrown exception, so the busy flag never sticks.
                _busy = false;
            }
        }

        /// <summary>A property by camelCase or PascalCase name.</summary>
        private static JsonElement? Read(JsonElement root, string camelName)
        {
            // Non-object roots, such as a plain string reply, yield null instead of throwing.
            if (root.ValueKind != JsonValueKind.Object) return null;
            if (root.TryGetProperty(camelName, out var v)) return v;
            // Falls back to the PascalCase name, e.g. "botUrl" becomes "BotUrl"; camelName must
            // not be empty.
            return root.TryGetProperty(char.ToUpperInvariant(camelName[0]) + camelName[1..], out var p) ? p : null;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card");
            builder.AddAttribute(2, "style", "padding:14px 16px;margin-bottom:16px");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "style", "font-size:13px;font-weight:600;margin-bottom:10px");
            builder.AddContent(5, $"{Model.ChannelLabel} binding");
            builder.CloseElement();

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "style", "margin-bottom:10px");
            // Three states: "Loading…" before the first status load, bound with the username when
            // one is present, otherwise the unbound hint naming the channel.
            builder.AddContent(8, !_loaded ? "Loading…"
                : _bound ? $"Bound{(string.IsNullOrEmpty(_boundAs) ? "" : $" (recipient {_boundAs})")}."
                : $"Not bound yet — open the {Model.ChannelLabel} bot and send /start.");
            builder.CloseElement();

            if (!string.IsNullOrEmpty(_bindUrl))
            {
                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "style", "margin-bottom:10px");
                builder.OpenElement(11, "a");
                builder.AddAttribute(12, "href", _bindUrl);
                builder.AddAttribute(13, "target", "_blank");
                builder.AddAttribute(14, "rel", "noopener");
                builder.AddContent(15, _bindUrl);
                builder.CloseElement();
                // The code line renders only inside the link block, so a code without a link is
                // not shown.
                if (!string.IsNullOrEmpty(_bindCode))
                {
                    builder.OpenElement(16, "div");
                    builder.AddAttribute(17, "class", "mono");
                    builder.AddContent(18, $"Code: {_bindCode}");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "row");
            builder.AddAttribute(21, "style", "gap:8px");
            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "class", "btn");
            // A false value makes Blazor omit the disabled attribute, so the buttons are disabled
            // only while an operation runs.
            builder.AddAttribute(24, "disabled", _busy);
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BindAsync));
            builder.AddContent(26, _bound ? "Re-bind" : "Bind");
            builder.CloseElement();
            if (_bound)
            {
                builder.OpenElement(27, "button");
                builder.AddAttribute(28, "class", "btn ghost");
                builder.AddAttribute(29, "disabled", _busy);
                builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, UnbindAsync));
                builder.AddContent(31, "Unbind");
                builder.CloseElement();
            }
            builder.CloseElement();

            if (!string.IsNullOrEmpty(_error))
            {
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "banner danger");
                builder.AddAttribute(34, "style", "margin-top:10px");
                builder.AddContent(35, _error);
                builder.CloseElement();
            }

            builder.CloseElement();
        }
    }
}
