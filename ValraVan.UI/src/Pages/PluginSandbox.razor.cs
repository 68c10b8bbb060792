/*
 * Code-behind for an admin-only page that loads every plugin sandbox row from the sandbox service
 * and lets the operator override one plugin's per-minute rate limit at a time. Initialization and
 * every successful save or clear go through ReloadAsync, which sets the loading and error fields
 * and redraws around the fetch. BeginEdit opens the single edit slot, SaveLimitAsync checks the
 * typed value, and ClearLimitAsync sends null. Both save and clear then pass through MutateAsync,
 * which writes to the service and reloads the rows.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.UI.Components.Pages;

/// <summary>
/// Operator dashboard surfacing the plugin sandbox posture — operator-editable:
/// per-minute rate-limit override column. Service surface lives on
/// <see cref="IUiPluginSandboxService"/>.
/// </summary>
[Authorize]
[Authorize(Roles = "admin,ValraVan-admin")]
public partial class PluginSandbox
{
    [Inject] private ILogger<PluginSandbox> Logger { get; set; } = default!;
    [Inject] private IUiPluginSandboxService SandboxService { get; set; } = default!;

    /// <summary>
    /// Null until the first load succeeds; a failed reload leaves the previous rows in place.
    /// </summary>
    private IReadOnlyList<UiPluginSandboxRow>? _rows;
    private bool _loading = true;
    private string? _error;

    // Per-row rate-limit edit state. Single editing slot at a time so the
    // operator can't have two pending edits racing each other.
    private string? _editingKey;
    private string _editValue = string.Empty;
    private bool _saving;

    protected override async Task OnInitializedAsync()
    {
        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        _loading = true;
        _error = null;
        // Redraws before the await so the loading state shows while the fetch is pending.
        StateHasChanged();
        try
        {
            _rows = await SandboxService.GetAllAsync();
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to load plugin sandbox dashboard");
            // Only this fixed text reaches the page; the exception details go to the log.
            _error = "Failed to load sandbox posture — see api logs.";
        }
        finally
        {
            _loading = false;
            StateHasChanged();
        }
    }

    private void BeginEdit(string pluginKey, int currentLimit)
    {
        _editingKey = pluginKey;
        // Formats with the invariant culture, matching the parse in SaveLimitAsync so the value
        // round-trips.
        _editValue = currentLimit.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _error = null;
    }

    private void CancelEdit()
    {
        _editingKey = null;
        _editValue = string.Empty;
    }

    private async Task SaveLimitAsync(string pluginKey)
    {
        // NumberStyles.Integer allows surrounding spaces and a sign, so " 30 " gives 30, while
        // "0", "-5", "abc" and "" are rejected. On rejection the edit slot stays open with the
        // typed text.
        if (!int.TryParse(_editValue, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            || parsed < 1)
        {
            _error = "Rate limit must be a positive integer (≥ 1).";
            return;
        }
        await MutateAsync(pluginKey, parsed);
    }

    /// <summary>
    /// A null limit asks the service to remove the override rather than set a value.
    /// </summary>
    private async Task ClearLimitAsync(string pluginKey)
        => await MutateAsync(pluginKey, null);

    private async Task MutateAsync(string pluginKey, int? newLimit)
    {
        _saving = true;
        StateHasChanged();
        try
        {
            await SandboxService.SetRateLimitAsync(pluginKey, newLimit);
            // The edit slot closes only after the service call returns; on an exception it stays
            // open with the typed value.
            _editingKey = null;
            _editValue = string.Empty;
            // Re-pull so the rate-limit column reflects the host's effective
            // limit (post-validation) rather than echoing what we sent.
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            // Failure skips the reload, so the rows keep their last loaded values.
            Logger.LogWarning(ex, "Failed to set rate-limit override for {Plugin}", pluginKey);
            _error = $"Failed to save override for '{pluginKey}' — see api logs.";
        }
        finally
        {
            _saving = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Sequence numbers 0–10 are unique across both branches, as the render tree diff requires.
    /// </summary>
    private static RenderFragment RenderWired(bool wired, string title) => __builder =>
    {
        if (wired)
        {
            __builder.OpenElement(0, "span");
            __builder.AddAttribute(1, "class", "chip ok");
            __builder.AddAttribute(2, "title", title);
            __builder.OpenComponent<ValraVan.UI.Kit.GfIcon>(3);
            __builder.AddComponentParameter(4, "Name", "check");
            __builder.AddComponentParameter(5, "Size", 11);
            __builder.CloseComponent();
            __builder.AddContent(6, " wired");
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(7, "span");
            __builder.AddAttribute(8, "class", "chip muted");
            __builder.AddAttribute(9, "title", title);
            __builder.AddContent(10, "absent");
            __builder.CloseElement();
        }
    };

    /// <summary>
    /// Whole units are truncated by the int cast: 90 seconds gives TotalMinutes 1.5, so "1m ago";
    /// 25 hours gives "1d ago".
    /// </summary>
    private static string FormatRelative(DateTime utc)
    {
        var span = DateTime.UtcNow - utc;
        if (span.TotalSeconds < 60) return $"{(int)span.TotalSeconds}s ago";
        if (span.TotalMinutes < 60) return $"{(int)span.TotalMinutes}m ago";
        if (span.TotalHours < 24) return $"{(int)span.TotalHours}h ago";
        return $"{(int)span.TotalDays}d ago";
    }
}
