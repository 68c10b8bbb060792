/*
 * Loads the triage settings into a form model, saves edits and resets stored values for admin
 * users. Each action clears the saved and error flags first, sets a busy flag, and catches
 * exceptions into the error text so the page shows a message instead of failing. After a
 * successful save or reset, the model is fetched again so the form shows the effective values from
 * the service.
 */
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Kit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace ValraVan.UI.Components.Pages;

[Authorize]
[Authorize(Roles = "admin,ValraVan-admin")]
public partial class HeartbeatTriageSettings : ComponentBase
{
    [Inject] private IUiHeartbeatTriageSettingsService Settings { get; set; } = default!;

    /// <summary>
    /// Stays null until a load succeeds, so a failed first load leaves nothing to save.
    /// </summary>
    private UiTriageSettings? _model;
    private bool _loading = true;
    private bool _saving;
    private bool _saved;
    private string? _error;

    /// <inheritdoc />
    protected override async Task OnInitializedAsync() => await LoadAsync();

    /// <summary>Load the current triage settings into the form.</summary>
    private async Task LoadAsync()
    {
        _loading = true;
        _saved = false;
        _error = null;
        try
        {
            // On failure the previous model is kept, so an earlier form stays visible beside the
            // error.
            _model = await Settings.GetAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Drop the stored triage settings, reverting to the configuration files (including the
    /// VLM fallback) for the classifier and its endpoint.
    /// </summary>
    private async Task ResetAsync()
    {
        _saving = true;
        _saved = false;
        _error = null;
        try
        {
            var (ok, error) = await Settings.ResetAsync(CancellationToken.None);
            // A successful reset reloads through LoadAsync, which clears the saved flag, so no
            // saved confirmation follows a reset.
            if (ok) await LoadAsync();
            else _error = error;
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _saving = false;
        }
    }

    /// <summary>Persist the form and reload the effective values.</summary>
    private async Task SaveAsync()
    {
        // Guards against saving before a load has produced a model.
        if (_model is null) return;
        _saving = true;
        _saved = false;
        _error = null;
        try
        {
            var (ok, error) = await Settings.SaveAsync(_model, CancellationToken.None);
            if (ok)
            {
                _saved = true;
                _model = await Settings.GetAsync(CancellationToken.None);
                _saved = true;
            }
            else _error = error;
        }
        catch (Exception ex)
        {
            _error = ex.Message;
        }
        finally
        {
            _saving = false;
        }
    }
}
