/*
 * Shows a coloured dot and short label for one connection's health, keyed by PluginKey. Each time
 * parameters are set, the cached verdict is loaded into _health, which drives the colour, label
 * and tooltip. After a render, a probe runs once per key; _probedKey records which key was probed,
 * and the result is applied only if PluginKey still matches. Failures of either call are logged at
 * debug level. A failed cache read hides the badge; a failed probe keeps whatever was shown.
 */
using ValraVan.UI.Abstractions.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Logging;

namespace ValraVan.UI.Components.Shared.Inbox;

/// <summary>
/// Small dot marking a connection's health: green "connected" / red "check connection", with a
/// tooltip carrying the verdict detail. Renders nothing while the connection has no health
/// sample or its status is unknown. The cached verdict is shown first; after rendering, the
/// health is probed once per <see cref="PluginKey"/> and the badge updates.
/// </summary>
[Authorize]
public class ConnectionHealthBadge : ComponentBase
{
    [Inject] private ILogger<ConnectionHealthBadge> Logger { get; set; } = default!;
    [Inject] private IUiConnectionHealthService ConnHealth { get; set; } = default!;

    /// <summary>The connection's plugin key — health is keyed by connection plugin key.</summary>
    [Parameter] public string? PluginKey { get; set; }

    private UiConnectionHealth? _health;
    /// <summary>
    /// Holds the last key a probe was started for. It is set before the await, so renders that
    /// happen while the probe runs do not start a second probe for the same key. When PluginKey
    /// changes, the values differ and a new probe runs.
    /// </summary>
    private string? _probedKey;

    /// <summary>
    /// A null sample and Unknown status both hide the badge, so the colour and label fallbacks for
    /// those states do not appear in the markup.
    /// </summary>
    private bool _render => _health is not null && _health.Status != UiConnectionHealthStatus.Unknown;

    private string _color => _health?.Status switch
    {
        UiConnectionHealthStatus.Healthy   => "var(--success)",
        UiConnectionHealthStatus.Unhealthy => "var(--danger)",
        _                                  => "var(--text-3)",
    };

    private string _label => _health?.Status switch
    {
        UiConnectionHealthStatus.Healthy   => "connected",
        UiConnectionHealthStatus.Unhealthy => "check connection",
        _                                  => "checking…",
    };

    /// <summary>
    /// A Detail from the service wins. Without one, a key of "mail" gives "mail connection".
    /// </summary>
    private string _title => _health?.Detail ?? (string.IsNullOrEmpty(PluginKey) ? "" : PluginKey + " connection");

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_render)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "conn-badge");
            builder.AddAttribute(2, "title", _title);
            builder.AddAttribute(3, "aria-label", _title);
            builder.OpenElement(4, "span");
            builder.AddAttribute(5, "class", "chip-dot");
            builder.AddAttribute(6, "style", "background:" + _color);
            builder.CloseElement();
            builder.AddMarkupContent(7, "\r\n        ");
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "conn-badge-txt");
            builder.AddContent(10, _label);
            builder.CloseElement();
            builder.CloseElement();
        }
        // The style block sits outside the if, so it is emitted even while the badge is hidden.
        builder.AddMarkupContent(11, "<style>\r\n    .conn-badge { display:inline-flex; align-items:center; gap:4px; font-size:10px; color:var(--text-3); }\r\n    .conn-badge .chip-dot { width:7px; height:7px; border-radius:50%; flex-shrink:0; }\r\n    .conn-badge-txt { line-height:1; }\r\n</style>");
    }

    /// <inheritdoc />
    protected override async Task OnParametersSetAsync()
    {
        // With no key there is nothing to look up, so the badge is cleared and hidden.
        if (string.IsNullOrEmpty(PluginKey))
        {
            _health = null;
            return;
        }
        try
        {
            _health = await ConnHealth.GetCachedAsync(PluginKey);
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "Conn-health cache read failed for {Plugin}", PluginKey);
            _health = null;
        }
    }

    /// <inheritdoc />
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        var key = PluginKey;
        // This runs after every render, including the one triggered by the StateHasChanged below.
        // The _probedKey check is what stops it from probing again in a loop.
        if (string.IsNullOrEmpty(key) || _probedKey == key)
        {
            return;
        }
        _probedKey = key;
        try
        {
            var fresh = await ConnHealth.GetOrProbeAsync(key);
            // PluginKey may have changed during the await. In that case the stale result is
            // dropped so the badge never shows another connection's verdict, and the next render
            // probes the new key.
            if (string.Equals(PluginKey, key, StringComparison.Ordinal))
            {
                _health = fresh;
                await InvokeAsync(StateHasChanged);
            }
        }
        catch (Exception ex)
        {
            // _probedKey stays set after a failure, so this key is not retried until PluginKey
            // changes.
            Logger.LogDebug(ex, "Conn-health probe failed for {Plugin}", key);
        }
    }
}
