/*
 * Shows a bar of count chips for a plugin page: it fetches the data source named by
 * Model.DataSource through the plugin data service, keeps the result as a list of JSON elements,
 * and counts how many items match each configured field/value pair. Fetched items are also stored
 * in the shared Context under the data source name, and Context refresh requests trigger a fresh
 * fetch and re-render. The handler is subscribed in OnInitializedAsync and removed in Dispose.
 * Only one state renders at a time: error, then data, then a loading skeleton.
 */
namespace ValraVan.UI.Components.PluginPages.Renderers;

using System.Text.Json;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

[Authorize]
public class StatsBarRenderer : ComponentBase, IDisposable
{
    [Inject] private IPluginPageDataService DataService { get; set; } = null!;
    [Parameter, EditorRequired] public string PluginName { get; set; } = "";

    /// <summary>
    /// Null until a fetch succeeds; it is reset to null only on a plugin failure, so a refetch that
    /// returns no document keeps the previous items.
    /// </summary>
    private List<JsonElement>? _items;
    private bool _loading;
    private string? _error;

    [Parameter, EditorRequired] public UiStatsBarComponent Model { get; set; } = null!;
    [Parameter, EditorRequired] public UiScopeContext Scope { get; set; } = null!;
    [Parameter, EditorRequired] public UiPluginDataContext Context { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_error is not null)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "card");
            builder.AddAttribute(2, "style", "padding:10px 12px;margin-bottom:16px");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "row");
            builder.AddAttribute(5, "style", "gap:6px;flex-wrap:wrap");
            builder.AddMarkupContent(6, "<span class=\"chip chip-danger\">Counts unavailable</span>\n            ");
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "muted");
            builder.AddContent(9, _error);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_items is not null)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "card");
            builder.AddAttribute(12, "style", "padding:10px 12px;margin-bottom:16px");
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "row");
            builder.AddAttribute(15, "style", "gap:6px;flex-wrap:wrap");

            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "chip");
            builder.AddContent(18, "Total: ");
            // The total counts every item, including non-object ones that no field count can
            // match.
            builder.AddContent(19, _items.Count);
            builder.CloseElement();

            foreach (var field in Model.Fields)
            {
                var count = CountMatches(field);
                var chip = ParseChip(field.Color);
                // Label falls back to the matched value, then to an empty string.
                var label = field.Label ?? field.Value ?? "";

                builder.OpenElement(20, "span");
                // An unknown or missing color gives an empty suffix, leaving the plain "chip"
                // class.
                builder.AddAttribute(21, "class", "chip " + chip);
                builder.AddContent(22, label);
                builder.AddContent(23, ": ");
                builder.AddContent(24, count);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }
        else if (_loading)
        {
            builder.AddMarkupContent(25, "<div class=\"loading-skeleton\" style=\"height:3px;margin-bottom:14px\"></div>");
        }
    }

    protected override async Task OnInitializedAsync()
    {
        Context.OnRefreshRequested += HandleRefreshRequested;
        await FetchDataAsync();
    }

    private async Task FetchDataAsync()
    {
        // With no data source nothing is fetched and the loading flag stays false, so the
        // component renders nothing.
        if (string.IsNullOrWhiteSpace(Model.DataSource))
            return;

        _loading = true;
        _error = null;

        try
        {
            var doc = await DataService.FetchAsync(
                PluginName, Model.DataSource, Scope);

            if (doc is not null)
            {
                _items = ExtractItems(doc);
                Context.Set(Model.DataSource, _items);
            }
        }
        catch (Services.PluginOperationFailedException ex)
        {
            _error = ex.Message;
            _items = null;
        }
        finally
        {
            // Cleared in finally so a failed fetch never leaves the component stuck in the loading
            // state.
            _loading = false;
        }
    }

    /// <summary>
    /// The refresh event does not come from a UI event, so the work is marshalled onto the
    /// renderer's context with InvokeAsync and StateHasChanged is called explicitly to re-render;
    /// the returned task is not awaited.
    /// </summary>
    private void HandleRefreshRequested()
        => InvokeAsync(async () => { await FetchDataAsync(); StateHasChanged(); });

    public void Dispose()
    {
        Context.OnRefreshRequested -= HandleRefreshRequested;
    }

    /// <summary>
    /// An array root yields one element per entry; any other root becomes a single-item list,
    /// cloned so it stays usable independently of the document.
    /// </summary>
    private static List<JsonElement> ExtractItems(JsonDocument doc)
    {
        var root = doc.RootElement;
        if (root.ValueKind == JsonValueKind.Array)
            return root.EnumerateArray().ToList();
        return [root.Clone()];
    }

    private int CountMatches(UiStatsField field)
    {
        if (_items is null) return 0;

        // An item counts only if it is an object with the field's property and that value equals
        // field.Value ignoring case. With Field "status" and Value "open", {"status":"OPEN"}
        // counts, while a number like {"status":3} is compared as its text "3".
        return _items.Count(item =>
        {
            if (item.ValueKind != JsonValueKind.Object) return false;
            if (!item.TryGetProperty(field.Field, out var val)) return false;

            var actual = val.ValueKind == JsonValueKind.String
                ? val.GetString()
                : val.ToString();

            return string.Equals(actual, field.Value, StringComparison.OrdinalIgnoreCase);
        });
    }

    /// <summary>
    /// Maps a color name, case-insensitively, onto a chip class suffix; for example "Warning"
    /// becomes "warn" and "error" becomes "danger".
    /// </summary>
    private static string ParseChip(string? colorName) => colorName?.ToLowerInvariant() switch
    {
        "success" => "success",
        "warning" => "warn",
        "error" => "danger",
        "info" => "info",
        "primary" => "accent",
        _ => "",
    };
}
