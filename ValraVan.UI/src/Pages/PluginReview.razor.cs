/*
 * Blazor page that lets admins review plugin drafts for their tenant and approve or reject them.
 * On start it reads tenant and user claims, then loads the draft list. Each action calls the
 * review service, sets a flash message and its style, and reloads the list.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.UI.Components.Pages;

[Authorize(Roles = "admin,ValraVan-admin")]
public partial class PluginReview : ComponentBase
{
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
    [Inject] private IUiPluginReviewService ReviewService { get; set; } = default!;

    private bool _loading;
    private IReadOnlyList<UiPluginDraft> _drafts = Array.Empty<UiPluginDraft>();
    private string? _tenantId;
    private string? _userId;
    private string? _flash;
    private string _flashKind = "success";

    protected override async Task OnInitializedAsync()
    {
        var auth = await AuthStateProvider.GetAuthenticationStateAsync();
        _tenantId = auth.User.FindFirst("tenant_id")?.Value;
        // The user id falls back from the sub claim to the identity name, then to "anonymous", so
        // it is never empty after init.
        _userId = auth.User.FindFirst("sub")?.Value ?? auth.User.Identity?.Name ?? "anonymous";
        await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        // Without a tenant_id claim, the list stays empty and the loading flag is never raised.
        if (string.IsNullOrEmpty(_tenantId)) return;
        _loading = true;
        try
        {
            _drafts = await ReviewService.ListAsync(_tenantId);
        }
        finally
        {
            // Runs even when ListAsync throws, so the page does not stay stuck in loading.
            _loading = false;
        }
    }

    private async Task ApproveAsync(string draftId)
    {
        if (string.IsNullOrEmpty(_tenantId) || string.IsNullOrEmpty(_userId)) return;
        try
        {
            await ReviewService.ApproveAsync(_tenantId, draftId, _userId);
            // Shows the first eight characters of the id, so ids must be at least eight long.
            _flash = "Approved + deployed " + draftId[..8];
            _flashKind = "success";
        }
        catch (InvalidOperationException ex)
        {
            _flash = "Deployment failed: " + ex.Message;
            _flashKind = "danger";
        }
        await ReloadAsync();
    }

    private async Task RejectAsync(string draftId)
    {
        if (string.IsNullOrEmpty(_tenantId) || string.IsNullOrEmpty(_userId)) return;
        await ReviewService.RejectAsync(_tenantId, draftId, _userId);
        _flash = "Rejected " + draftId[..8];
        _flashKind = "warn";
        await ReloadAsync();
    }

    /// <summary>
    /// Any status other than approved or rejected, such as pending, maps to "info".
    /// </summary>
    private static string StatusChip(string status) => status switch
    {
        "approved" => "success",
        "rejected" => "danger",
        _ => "info",
    };
}
