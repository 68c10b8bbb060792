/*
 * Drives the member admin page: initialization loads the member list from the injected members
 * service, and each change (invite, admin toggle, confirmed delete) raises a busy flag, stores the
 * service's result, and reloads the list only when that result reports success. Load exceptions
 * become an error message, while exceptions from the change calls are not caught here.
 */
using ValraVan.UI.Abstractions.Models;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Kit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace ValraVan.UI.Components.Pages
{
    /// <summary>
    /// The tenant member/role admin page — <b>admin+ only</b>: the class
    /// requires an authenticated user with the 'admin' or
    /// 'ValraVan-admin' role. Lists members; invite (email + temporary
    /// password + admin flag); toggle admin; delete. The server endpoints
    /// refuse self-delete and removing the last admin; the page's Delete
    /// button is also disabled on your own row.
    /// </summary>
    [Authorize]
    [Route("/admin/members")]
    [Authorize(Roles = "admin,ValraVan-admin")]
    public partial class Members
    {
        [Inject]
        private IUiMembersService MembersService { get; set; } = default!;

        /// <summary>
        /// Starts empty so the first render has a list to show; a failed reload leaves the previous
        /// list in place because the assignment never runs.
        /// </summary>
        private IReadOnlyList<UiMember> _members = [];
        private bool _loading = true;
        private bool _busy;
        private string? _error;
        /// <summary>
        /// Holds the outcome of the latest change; reloading the list does not clear it.
        /// </summary>
        private UiMemberActionResult? _result;

        // invite card
        private bool _showInvite;
        private string _inviteEmail = "";
        private string _invitePassword = "";
        private bool _inviteAdmin;

        private ConfirmDialog _confirm = default!;

        protected override Task OnInitializedAsync() => LoadAsync();

        private async Task LoadAsync()
        {
            _loading = true;
            _error = null;
            // Renders the loading state and the cleared error before the await, so the old error
            // is gone while the list loads.
            StateHasChanged();
            try
            {
                _members = await MembersService.ListAsync();
            }
            catch (Exception ex)
            {
                _error = ex.Message;
            }
            finally
            {
                _loading = false;
                StateHasChanged();
            }
        }

        private async Task InviteAsync()
        {
            _busy = true;
            try
            {
                _result = await MembersService.InviteAsync(
                    _inviteEmail, _invitePassword, _inviteAdmin);
                // The form fields are reset only on success, so a failed invite keeps the entered
                // values for another try.
                if (_result.Success)
                {
                    _showInvite = false;
                    _inviteEmail = ""; _invitePassword = ""; _inviteAdmin = false;
                    // Runs while _busy is still true; the finally block then clears it and renders
                    // again.
                    await LoadAsync();
                }
            }
            finally { _busy = false; StateHasChanged(); }
        }

        private async Task SetAdminAsync(UiMember m, bool admin)
        {
            _busy = true;
            try
            {
                _result = await MembersService.SetAdminAsync(m.Id, admin);
                if (_result.Success) await LoadAsync();
            }
            finally { _busy = false; StateHasChanged(); }
        }

        private void ConfirmDelete(UiMember m)
        {
            _confirm.Show(
                $"Delete member '{m.Username}'",
                "Removes the member's access immediately. Their audit history is retained.",
                "Delete",
                async _ =>
                {
                    _busy = true;
                    try
                    {
                        // Uses the member captured when the dialog was opened, not a fresh lookup
                        // of that row.
                        _result = await MembersService.DeleteAsync(m.Id);
                        if (_result.Success) await LoadAsync();
                    }
                    finally { _busy = false; StateHasChanged(); }
                },
                false);
        }
    }
}
