/*
 * Backs the authorized /versions page, which lists version ledgers keyed by work unit and line and
 * runs release actions on them through IUiVersionService. Each action sets _busy, clears _message,
 * calls the service, and then sets _ok and _message from the result or the exception. Most actions
 * that succeed call LoadAsync so the rows show the new ledger state. _expanded picks the single
 * row whose publish form is open, and opening a row resets the form fields and fetches its
 * changelog preview.
 */
using ValraVan.UI.Abstractions.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Logging;

namespace ValraVan.UI.Components.Pages;

[Authorize]
[Route("/versions")]
public partial class Versions : ComponentBase
{
    [Inject] private ILogger<Versions> Logger { get; set; } = default!;
    [Inject] private IUiVersionService VersionService { get; set; } = default!;

    private bool _loading = true;
    private IReadOnlyList<UiVersionLedger> _rows = Array.Empty<UiVersionLedger>();
    private bool _busy;
    private bool _ok;
    private string? _message;
    private string? _expanded;          // "workUnit|line" of the row with the publish form open
    private string _notes = "";
    private string? _changelogPreview;
    private string _stageTo = "";
    private string _spawnLine = "";
    private string _spawnBranch = "";

    // The line name a major bump opens: major/v{last released major + 1}.
    private static string NextMajorLine(UiVersionLedger r)
    {
        // Takes the text before any pre-release suffix, then its first dotted part. For example,
        // "2.4.1-beta.3" gives "2.4.1", then "2", so the result is "major/v3". Text that doesn't
        // parse as a number counts as major 0 and gives "major/v1".
        var core = r.LastRelease.Split('-')[0].Split('.')[0];
        var major = int.TryParse(core, out var m) ? m : 0;
        return $"major/v{major + 1}";
    }

    // Cut-major sub-form state (per-row, like publish notes).
    private string _majorReason = "";
    private string _majorStage = "alpha";
    /// <summary>
    /// Forward order of stages. NextStages offers only the entries after the current one.
    /// </summary>
    private static readonly string[] StageOrder = ["alpha", "beta", "rc", "release"];

    /// <summary>
    /// _loading starts true, so the first render shows the loading state until this first fetch
    /// finishes.
    /// </summary>
    protected override async Task OnInitializedAsync() => await LoadAsync();

    private async Task LoadAsync()
    {
        _loading = true;
        // If ListAsync throws, _rows keeps its previous value, so rows already shown stay on
        // screen beside the error message.
        try { _rows = await VersionService.ListAsync(); }
        catch (Exception ex)
        {
            _ok = false;
            _message = "Failed to load version ledgers: " + ex.Message;
            Logger.LogError(ex, "Versions list failed");
        }
        finally { _loading = false; }
    }

    /// <summary>
    /// Must build the same "workUnit|line" form as the key in ToggleExpandAsync, or no row will
    /// match _expanded and show as open.
    /// </summary>
    private static string RowKey(UiVersionLedger r) => r.WorkUnitId + "|" + r.Line;

    // The changelog window is per-line: the line's own previous release, else
    // the lineage seed point, else everything.
    private static string ChangelogWindowLabel(UiVersionLedger r) => r.LastReleaseAtUtc is { } at
        ? $"items resolved since last release ({at:yyyy-MM-dd HH:mm}Z)"
        : r.SpawnedFromLine is not null
            ? "all resolved items on this line so far"
            : "all resolved items — no release cut yet (this is the first release's changelog)";

    private async Task ToggleExpandAsync(string workUnitId, string line)
    {
        var key = workUnitId + "|" + line;
        // Clicking the open row again collapses it instead of reloading it.
        if (_expanded == key)
        {
            _expanded = null;
            _changelogPreview = null;
            return;
        }
        _expanded = key;
        // Clears the inputs and the old preview before the await, so a form opened on a new row
        // never shows another row's notes, stage or changelog.
        _notes = "";
        _stageTo = "";
        _changelogPreview = null;
        try { _changelogPreview = await VersionService.PreviewChangelogAsync(workUnitId, line); }
        catch (Exception ex)
        {
            // A preview failure goes into the preview text itself, and _ok and _message are left
            // alone, so the page-level status is not overwritten.
            _changelogPreview = "(changelog preview failed: " + ex.Message + ")";
            Logger.LogWarning(ex, "Changelog preview failed for {WorkUnit} {Line}", workUnitId, line);
        }
    }

    private async Task PublishAsync(string workUnitId, string line)
    {
        _busy = true;
        _message = null;
        try
        {
            // Blank or whitespace-only notes are sent as null, not as an empty string.
            var notes = string.IsNullOrWhiteSpace(_notes) ? null : _notes;
            var r = await VersionService.PublishAsync(workUnitId, line, notes);
            // Counts as success when the tag was pushed or no push was tried. Only a push that was
            // tried and failed shows as an error, even though the version was already published
            // locally.
            _ok = r.OutwardSucceeded || !r.OutwardAttempted;
            _message = r.OutwardSucceeded ? $"Published {r.WorkUnitId} [{line}] {r.Version} — tag created."
                : r.OutwardAttempted
                    ? $"Published {r.WorkUnitId} [{line}] {r.Version} locally, but the outward tag failed: {r.OutwardDetail}\n"
                      + "Use \"Re-push tag\" to retry it."
                    : $"Published {r.WorkUnitId} [{line}] {r.Version} — no outward tag: {r.OutwardDetail}";
            // Collapses the publish form. _notes is not cleared here, but ToggleExpandAsync clears
            // it the next time a row opens.
            _expanded = null;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _ok = false;
            _message = "Publish refused: " + ex.Message;
        }
        finally { _busy = false; }
    }

    private async Task RetryOutwardAsync(string workUnitId, string line)
    {
        _busy = true;
        _message = null;
        try
        {
            // Unlike the other actions, a retry does not reload the list afterwards.
            var r = await VersionService.RetryOutwardAsync(workUnitId, line);
            _ok = r.OutwardSucceeded;
            _message = r.OutwardSucceeded
                ? $"Tag v{r.Version} pushed."
                : $"Tag v{r.Version} push failed again: {r.OutwardDetail}";
        }
        catch (Exception ex)
        {
            _ok = false;
            _message = "Retry refused: " + ex.Message;
        }
        finally { _busy = false; }
    }

    private async Task AdvanceStageAsync(string workUnitId, string line)
    {
        _busy = true;
        _message = null;
        try
        {
            // The page does not check _stageTo, so an empty choice is passed as it stands. Any
            // refusal comes back as an exception and becomes the message.
            await VersionService.AdvanceStageAsync(workUnitId, line, _stageTo);
            _ok = true;
            _message = $"Stage advanced to {_stageTo} on {workUnitId} [{line}].";
            // Cleared only on success. After a refusal the chosen stage stays so it can be
            // corrected.
            _stageTo = "";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _ok = false;
            _message = "Stage change refused: " + ex.Message;
        }
        finally { _busy = false; }
    }

    // Spawn a parallel staged line off this one, seeded from its current ledger.
    private async Task SpawnLineAsync(string workUnitId, string fromLine)
    {
        _busy = true;
        _message = null;
        try
        {
            // The new line name is trimmed but not checked for blank. The branch is optional and
            // goes as null when left empty.
            var newLine = _spawnLine.Trim();
            var branch = string.IsNullOrWhiteSpace(_spawnBranch) ? null : _spawnBranch.Trim();
            await VersionService.SpawnLineAsync(workUnitId, fromLine, newLine, branch);
            _ok = true;
            _message = $"Spawned line '{newLine}' off '{fromLine}' for {workUnitId}.";
            _spawnLine = "";
            _spawnBranch = "";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _ok = false;
            _message = "Spawn refused: " + ex.Message;
        }
        finally { _busy = false; }
    }

    // Open a major version: a NEW v{N+1} line seeded off fromLine at HEAD with its
    // own git branch; fromLine (and its release-walk stage + pending bumps) stays
    // open. Distinct from SpawnLineAsync — this opens a major rather than a
    // parallel/benched line.
    private async Task InitiateMajorBumpAsync(string workUnitId, string fromLine)
    {
        _busy = true;
        _message = null;
        try
        {
            var reason = string.IsNullOrWhiteSpace(_majorReason) ? null : _majorReason.Trim();
            // A blank stage falls back to "alpha", the same value the field is reset to after a
            // cut.
            var stage = string.IsNullOrWhiteSpace(_majorStage) ? "alpha" : _majorStage;
            var r = await VersionService.InitiateMajorBumpAsync(workUnitId, fromLine, reason, stage);
            // Same success rule as PublishAsync: only a branch creation that was tried and failed
            // counts as an error.
            _ok = r.OutwardSucceeded || !r.OutwardAttempted;
            _message = r.OutwardSucceeded ? $"Cut {r.NewLine} off {fromLine} for {r.WorkUnitId} — branch created at HEAD ({fromLine} untouched)."
                : r.OutwardAttempted
                    ? $"Cut {r.NewLine} off {fromLine} for {r.WorkUnitId} locally, but the git branch failed: {r.OutwardDetail}\nCreate the branch manually or retry."
                    : $"Cut {r.NewLine} off {fromLine} for {r.WorkUnitId} — no git branch: {r.OutwardDetail}";
            _majorReason = "";
            _majorStage = "alpha";
            _expanded = null;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _ok = false;
            _message = "Major bump refused: " + ex.Message;
        }
        finally { _busy = false; }
    }

    // Release → alpha: open a fresh pre-release walk on a finished line. Stages
    // are forward-only, so this is how a line at "release" produces its next round
    // of pre-releases.
    private async Task StartPreReleaseCycleAsync(string workUnitId, string line)
    {
        _busy = true;
        _message = null;
        try
        {
            await VersionService.StartPreReleaseCycleAsync(workUnitId, line);
            _ok = true;
            _message = $"Started a new pre-release cycle on {workUnitId} [{line}] — reset to alpha.";
            // Reloads so the row shows the line back at alpha and NextStages offers the full walk
            // again.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _ok = false;
            _message = "Reset refused: " + ex.Message;
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// The counts are shown only when the ledger reports pending bumps. Otherwise the summary is
    /// just "none".
    /// </summary>
    private static string PendingSummary(UiVersionLedger r) => !r.HasPendingBumps
        ? "none"
        : $"{r.PendingMajor} major · {r.PendingMinor} minor · {r.PendingPatch} patch";

    private static IEnumerable<string> NextStages(string current)
    {
        // For example, "beta" is at index 1, so the result is ["rc", "release"]. "release" gives
        // an empty list. An unknown stage gives index -1, so all four stages are offered.
        var i = Array.IndexOf(StageOrder, current);
        return i < 0 ? StageOrder : StageOrder.Skip(i + 1);
    }
}
