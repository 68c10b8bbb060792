/*
 * Lets a signed-in user view and change their language preference. Initialization waits for the
 * localizer, then reads the current selection and turns a failure into an error message. Choosing
 * a language saves it, rereads the selection and forces a full reload.
 */
using ValraVan.UI.Abstractions.Localization;
using ValraVan.UI.Kit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace ValraVan.UI.Components.Pages;

[Authorize]
public partial class MyPreferences : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private GfLocalizer L { get; set; } = default!;
    [Inject] private ILanguageContext LanguageContext { get; set; } = default!;

    private bool _loading = true;
    private bool _saving;
    private string? _error;
    private LanguageSelection? _selection;

    /// <summary>
    /// A fixed UTC value rather than the current time, so it stays the same across renders.
    /// </summary>
    private readonly DateTime _sampleDate = new DateTime(2026, 7, 13, 0, 0, 0, DateTimeKind.Utc);

    protected override async Task OnInitializedAsync()
    {
        // Runs outside the try, so an exception here is not caught and the loading flag stays set.
        await L.EnsureResolvedAsync();
        try
        {
            _selection = await LanguageContext.GetAsync();
        }
        catch (Exception ex)
        {
            _error = "Could not load your preferences: " + ex.Message;
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Passes the tag to SetUserLanguageAsync unchanged, including null. _saving stays true for the
    /// whole call, and an earlier error is cleared first.
    /// </summary>
    private async Task ElectAsync(string? tag)
    {
        _saving = true;
        _error = null;
        try
        {
            await LanguageContext.SetUserLanguageAsync(tag);

            // Rereads the selection so the component holds the stored value before the reload
            // starts.
            _selection = await LanguageContext.GetAsync();
            // Hard reload so every already-rendered page re-reads its strings in the new
            // culture + language.
            Nav.NavigateTo(Nav.Uri, forceLoad: true);
        }
        catch (Exception ex)
        {
            // A failure in the save, the reread or the navigation is shown here, and no reload has
            // happened if the save itself failed.
            _error = "Could not save: " + ex.Message;
        }
        finally
        {
            _saving = false;
        }
    }
}
