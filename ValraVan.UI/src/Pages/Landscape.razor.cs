using ValraVan.Application.Abstractions.Focus;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Components.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using ValraVan.UI.Kit;
using System.Linq;

namespace ValraVan.UI.Components.Pages;

public partial class Landscape
{
    [Parameter]
    public string? FocusKey { get; set; }

    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IUiLandscapeService LandscapeService { get; set; } = null!;

    private ErrorBoundary? _errorBoundary;
    private string? _error;
    private bool _loading = true;
    private UiLandscapeResponse? _landscape;
    private string _tab = "focus";
    private string _sortBy = "Recent";
    private IReadOnlyList<UiArchivedFocus>? _archive;
    private bool _archiveLoading;

    private string _searchQuery = string.Empty;

    protected override async Task OnInitializedAsync() => await LoadAsync();

    protected override async Task OnParametersSetAsync()
    {
        // Only reloads once a first load has stored data; the first parameter set comes right
        // after OnInitializedAsync, so skipping it avoids a second fetch. A failed first load
        // leaves _landscape null, so later route changes never retry.
        if (_landscape is not null)
        {
            await LoadAsync();
        }
    }

    // Cheap re-read, not a connectivity probe. Any failure just surfaces the
    // existing error alert below.
    private async Task ReloadAsync()
    {
        _loading = true;
        _error = null;
        _archive = null; // force re-fetch if the user switches to the Archive tab
        await LoadAsync();
        if (_tab == "archive")
        {
            await ShowArchiveAsync();
        }
    }

    private async Task LoadAsync()
    {
        try
        {
            var data = await LandscapeService.GetLandscapeAsync();
            _landscape = data;
            if (_landscape == null)
            {
                _error = "Failed to load landscape data";
            }
        }
        catch (Exception ex)
        {
            _error = $"Exception: {ex.Message}";
        }
        finally
        {
            _loading = false;
        }
    }

    // Loads the decided-focus archive on first entry to the Archive tab only,
    // so opening the page never pays for data the operator's main path (the
    // focus list) doesn't need.
    private async Task ShowArchiveAsync()
    {
        _tab = "archive";
        // A fetch already in flight or an archive already held returns early, so repeated tab
        // clicks never start a second request.
        if (_archive != null || _archiveLoading) return;
        _archiveLoading = true;
        try
        {
            _archive = await LandscapeService.GetArchiveAsync();
        }
        catch (Exception ex)
        {
            _error = $"Exception loading archive: {ex.Message}";
            // An empty archive after a failure makes the tab show its empty state and stops the
            // next visit from refetching until ReloadAsync clears it.
            _archive = Array.Empty<UiArchivedFocus>();
        }
        finally
        {
            _archiveLoading = false;
        }
    }

    private void SelectFocusAsync(string key)
    {
        // Clicking the row already selected does nothing, which avoids a navigation that would
        // trigger another load.
        if (FocusKey == key) return;
        // The key is escaped because it goes into a route segment; replace keeps row clicks out of
        // browser history.
        Nav.NavigateTo($"/landscape/{Uri.EscapeDataString(key)}", replace: true);
    }

    private void SelectDefaultWorkspace()
    {
        if (FocusKey is null) return;
        Nav.NavigateTo("/landscape", replace: true);
    }

    private string TabClass(string tab) => _tab == tab ? "tab active" : "tab";

    // The default-focus implicit workspace gets its own pinned entry above the
    // list (SelectDefaultWorkspace) rather than ranking mixed in alphabetically
    // with genuine focus rooms, so it never lands in the middle of the list.
    private IEnumerable<UiFocusSummary> GetFilteredFocuses()
    {
        var focuses = (_landscape?.Focuses ?? Array.Empty<UiFocusSummary>())
            .Where(f => !DefaultFocusDisplay.IsDefault(f.Key));

        if (!string.IsNullOrWhiteSpace(_searchQuery))
        {
            var query = _searchQuery.Trim();
            focuses = focuses.Where(f =>
                (f.Key?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false) ||
                (f.Title?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false));
        }

        // Any sort value other than "Items" or "Name" falls back to newest-first by LastUpdated,
        // which is also the order the page starts in.
        return _sortBy switch
        {
            "Items" => focuses.OrderByDescending(f => f.ItemCount),
            "Name" => focuses.OrderBy(f => f.Key),
            _ => focuses.OrderByDescending(f => f.LastUpdated),
        };
    }

    private static string FormatRelative(DateTime dt)
    {
        // Both sides are compared in UTC. A time under a minute old, or set in the future, reads
        // "just now"; for example, 90 minutes ago shows "1h ago", and 45 days ago shows the date
        // as month and day.
        var diff = DateTime.UtcNow - dt.ToUniversalTime();
        if (diff.TotalMinutes < 1) return "just now";
        if (diff.TotalHours < 1) return $"{(int)diff.TotalMinutes}m ago";
        if (diff.TotalDays < 1) return $"{(int)diff.TotalHours}h ago";
        if (diff.TotalDays < 30) return $"{(int)diff.TotalDays}d ago";
        return dt.ToString("MM/dd");
    }
}
