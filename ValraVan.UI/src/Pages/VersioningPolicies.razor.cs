/*
 * Admin page for editing versioning policies, where each row belongs to a work unit and a row with
 * a null work unit is the tenant-wide default. LoadAsync fetches the option vocabulary and the
 * rows, then reselects the current profile. SelectAsync and NewDraft copy a config into the form
 * fields through ApplyConfig. Edits set _dirty, and while it is set, switching profiles or
 * starting a draft is refused. SaveAsync and DeleteAsync call the service and then reload through
 * LoadAsync.
 */
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Kit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Authorization;

namespace ValraVan.UI.Components.Pages;

[Authorize]
[Authorize(Roles = "admin,ValraVan-admin")]
[Route("/admin/workflow/versioning-policies")]
public partial class VersioningPolicies
{
    [Inject] private IUiVersioningPolicyService PolicyService { get; set; } = default!;

    /// <summary>
    /// Empty, non-null placeholders that LoadAsync replaces.
    /// </summary>
    private IReadOnlyList<UiVersioningPolicyRow> _rows = Array.Empty<UiVersioningPolicyRow>();
    private UiVersioningPolicyVocabulary _vocab = new(
        Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(),
        Array.Empty<string>(), Array.Empty<string>());
    /// <summary>
    /// Set by component reference, so it can still be null during the first LoadAsync call from
    /// OnInitializedAsync; SelectAsync therefore uses ?. on it.
    /// </summary>
    private ListDetailLayout _ld = default!;
    private ConfirmDialog _confirm = default!;

    private string _workUnitId = "";
    /// <summary>
    /// The form's working copy of UiVersioningPolicyConfig; these starting values match the ones
    /// NewDraft applies.
    /// </summary>
    private string _bumpSignalMode = "inbox-event";
    private string _graduationTopology = "major-branch";
    private string _changelogSource = "inbox-resolved";
    private string _versionScheme = "semver";
    private string _maintenanceAccepts = "patch-only";
    private bool _defaultStageless = true;
    /// <summary>
    /// True when a row with a null WorkUnitId exists, meaning a tenant-wide default is stored.
    /// </summary>
    private bool _defaultStored;
    private string? _selectedWorkUnitId;
    private bool _isNew;
    private bool _loading;
    private bool _busy;
    private string? _message;
    private string? _error;
    private bool _dirty;

    private void MarkDirty() => _dirty = true;

    protected override async Task OnInitializedAsync() => await LoadAsync();

    /// <summary>
    /// Returns false for every row while a new draft is open; a null id matches a null selection,
    /// which is the default row.
    /// </summary>
    private bool IsSelected(string? workUnitId) =>
        !_isNew && string.Equals(_selectedWorkUnitId, workUnitId, StringComparison.Ordinal);

    private async Task LoadAsync()
    {
        _loading = true;
        _error = null;
        try
        {
            _vocab = PolicyService.Vocabulary();
            _rows = await PolicyService.ListAsync();
            _defaultStored = _rows.Any(r => r.WorkUnitId is null);
            // On first load _selectedWorkUnitId is null, so the default profile is shown. Because
            // SelectAsync returns early while _dirty is set, callers clear _dirty before
            // reloading.
            await SelectAsync(_selectedWorkUnitId);
        }
        catch (Exception ex) { _error = "Failed to load: " + ex.Message; }
        finally { _loading = false; }
    }

    private async Task SelectAsync(string? workUnitId)
    {
        if (_dirty)
        { _error = "You have an unsaved edit — save or discard it before switching profiles."; return; }
        _ld?.CloseNav();
        _isNew = false;
        _message = null;
        _error = null;
        _selectedWorkUnitId = workUnitId;
        var detail = await PolicyService.GetAsync(workUnitId);
        // The service's null result is shown as an authentication failure, and the form keeps its
        // previous values.
        if (detail is null)
        {
            _error = "Not authenticated.";
            return;
        }

        // A blank field stands for the default profile; SaveAsync maps blank back to null.
        _workUnitId = detail.WorkUnitId ?? "";
        ApplyConfig(detail.Config);
    }

    /// <summary>
    /// Reloads the selected profile (or, for a new draft, resets to defaults) and clears
    /// the dirty flag — discarding the working copy.
    /// </summary>
    private async Task DiscardEditsAsync()
    {
        // Must be cleared first, because NewDraft and SelectAsync both refuse to run while _dirty
        // is set.
        _dirty = false;
        if (_isNew) { NewDraft(); return; }
        await SelectAsync(_selectedWorkUnitId);
    }

    /// <summary>Starts an unsaved draft for a not-yet-stored work-unit profile.</summary>
    private void NewDraft()
    {
        if (_dirty)
        { _error = "You have an unsaved edit — save or discard it before starting a new profile."; return; }
        _isNew = true;
        _selectedWorkUnitId = null;
        _message = null;
        _error = null;
        _workUnitId = "";
        ApplyConfig(new UiVersioningPolicyConfig(
            "inbox-event", "major-branch", "inbox-resolved", "semver", "patch-only", true));
    }

    private void ApplyConfig(UiVersioningPolicyConfig c)
    {
        _bumpSignalMode = c.BumpSignalMode;
        _graduationTopology = c.GraduationTopology;
        _changelogSource = c.ChangelogSource;
        _versionScheme = c.VersionScheme;
        _maintenanceAccepts = c.MaintenanceAccepts;
        _defaultStageless = c.DefaultStageless;
        // The form now matches a stored or default config, so it is no longer dirty.
        _dirty = false;
    }

    private async Task SaveAsync()
    {
        _busy = true;
        _message = null;
        _error = null;
        try
        {
            // Whitespace-only input targets the default row; for example "  api " becomes "api".
            var workUnit = string.IsNullOrWhiteSpace(_workUnitId) ? null : _workUnitId.Trim();
            var cfg = new UiVersioningPolicyConfig(
                _bumpSignalMode, _graduationTopology, _changelogSource,
                _versionScheme, _maintenanceAccepts, _defaultStageless);
            var result = await PolicyService.UpsertAsync(workUnit, cfg);
            if (result.Saved)
            {
                // Lets the following LoadAsync reselect the profile that was just saved, including
                // one created from a draft.
                _selectedWorkUnitId = workUnit;
                _dirty = false;
                await LoadAsync();
                // Set after LoadAsync, because SelectAsync clears _message.
                _message = "Saved.";
            }
            else _error = result.Error ?? "Save failed.";
        }
        catch (Exception ex) { _error = "Save failed: " + ex.Message; }
        finally { _busy = false; }
    }

    /// <summary>Deleting reverts the row to defaults; a confirm guards it.</summary>
    private void ConfirmDelete() =>
        _confirm.Show(
            _selectedWorkUnitId is null
                ? "Delete the tenant-wide default profile"
                : "Delete profile '" + _selectedWorkUnitId + "'",
            _selectedWorkUnitId is null
                ? "Every work unit without its own row falls back to the built-in defaults. No version numbers change."
                : "This work unit falls back to the tenant-wide default profile. No version numbers change.",
            "Delete",
            async _ => { await DeleteAsync(); StateHasChanged(); });

    private async Task DeleteAsync()
    {
        _busy = true;
        _message = null;
        _error = null;
        try
        {
            var result = await PolicyService.DeleteAsync(_selectedWorkUnitId);
            if (result.Saved)
            {
                // After a delete, the reload selects the default profile.
                _selectedWorkUnitId = null;
                _dirty = false;
                await LoadAsync();
                _message = "Deleted.";
            }
            else _error = result.Error ?? "Delete failed.";
        }
        catch (Exception ex) { _error = "Delete failed: " + ex.Message; }
        finally { _busy = false; }
    }
}
