/*
 * Code-behind for an authorized Blazor panel that loads the current server connection on start,
 * then lets the user join a server with a URL and code or disconnect. Each action sets _busy while
 * the injected join service runs and resets it in a finally block.
 */
using System;
using System.Threading.Tasks;
using ValraVan.UI.Abstractions.Services;
using ValraVan.UI.Kit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace ValraVan.UI.Components.Pages;

/// <summary>
///     Connect this instance to a server, or disconnect from one.
/// </summary>
[Authorize]
public partial class ConnectServerPanel : ComponentBase
{
    private string _serverUrl = "https://server.example";
    private string _code = "";
    private bool _busy;
    private string? _error;
    private UiServerConnection? _connection;

    [Inject]
    private IUiServerJoinService Join { get; set; } = null!;

    protected override async Task OnInitializedAsync() => await RefreshAsync();

    /// <summary>
    /// Whitespace-only input counts as empty, so both fields need visible text.
    /// </summary>
    private bool CanSubmit => !string.IsNullOrWhiteSpace(_serverUrl) && !string.IsNullOrWhiteSpace(_code);

    private async Task RefreshAsync()
    {
        _busy = true;
        try
        {
            _connection = await Join.GetConnectionAsync();
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task ConnectAsync()
    {
        _busy = true;
        _error = null;
        try
        {
            var result = await Join.JoinAsync(_serverUrl, _code);
            // On a refusal, the existing connection and the typed code stay as they were, and the
            // refusal text becomes the error.
            if (result.Refusal is not null)
            {
                _error = result.Refusal;
                return;
            }

            _connection = result.Connection;
            _code = "";
        }
        finally
        {
            _busy = false;
        }
    }

    private async Task DisconnectAsync()
    {
        _busy = true;
        try
        {
            await Join.DisconnectAsync();
            // This runs only after the service call returns, so if it throws, the old connection
            // is still shown.
            _connection = null;
        }
        finally
        {
            _busy = false;
        }
    }
}
