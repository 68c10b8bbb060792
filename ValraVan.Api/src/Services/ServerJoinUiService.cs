/*
 * Exposes joining a remote server to the UI. The join itself is delegated to the join service; the
 * record it stores is then read back from the secret provider as the connection shown.
 * Disconnecting deletes that record and asks the configuration source and the tenant refresher,
 * when present, to reload. Without a join service, joins are refused, but reading and deleting the
 * record still work.
 */
using System.Text.Json;
using ValraVan.Application.Abstractions.MultiTenant;
using ValraVan.Configuration.Abstractions;
using ValraVan.Infrastructure.Federation;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Services;

/// <summary>
/// Server-side <see cref="IUiServerJoinService"/> over <see cref="IServerJoinService"/> and the
/// joined-server record it keeps under <see cref="ServerJoinService.RecordPath"/>.
/// </summary>
public sealed class ServerJoinUiService : IUiServerJoinService
{
    private readonly ISecretProvider _secrets;
    private readonly IServerJoinService? _join;
    private readonly JoinedServerConfigurationSource? _source;
    private readonly IWorkspaceTenantRefresh? _refresh;

    public ServerJoinUiService(
        ISecretProvider secrets,
        IServerJoinService? join = null,
        JoinedServerConfigurationSource? source = null,
        IWorkspaceTenantRefresh? refresh = null)
    {
        _secrets = secrets;
        _join = join;
        _source = source;
        _refresh = refresh;
    }

    /// <inheritdoc />
    public bool IsAvailable => _join is not null;

    /// <summary>Null (not connected) when no record is stored or the stored one does not read.</summary>
    public async Task<UiServerConnection?> GetConnectionAsync(CancellationToken ct = default)
    {
        // The record is a JSON string held in the secret provider; an empty or whitespace value
        // counts as no record.
        var json = await _secrets.GetSecretAsync<string>(ServerJoinService.RecordPath, ct).ConfigureAwait(false);
        JoinedServerRecord? record = null;
        if (!string.IsNullOrWhiteSpace(json))
        {
            // Malformed JSON is treated like an absent record rather than as an error; other
            // exception types are not caught here.
            try { record = JsonSerializer.Deserialize<JoinedServerRecord>(json, JoinedServerRecord.Json); }
            catch (JsonException) { record = null; }
        }
        if (record is null) return null;

        // LastConnected is always null here; the credential expiry offset is converted to a UTC
        // DateTime.
        return new UiServerConnection(
            IsConnected: true,
            ServerUrl: record.ServerUrl,
            LastConnected: null,
            ServerName: record.ServerName,
            Fingerprint: record.Fingerprint,
            RelayBaseUrl: record.RelayBaseUrl,
            CredentialExpiresAt: record.CredentialExpiresAt.UtcDateTime,
            AccountName: record.AccountName,
            AccountEmail: record.AccountEmail,
            AccountId: record.AccountId);
    }

    /// <inheritdoc />
    public async Task<UiJoinResult> JoinAsync(string serverUrl, string joinCode, CancellationToken ct = default)
    {
        if (_join is null) return new UiJoinResult(false, "This host cannot join a server.");
        var outcome = await _join.JoinAsync(serverUrl, joinCode, ct).ConfigureAwait(false);
        if (outcome.Refusal is not null) return new UiJoinResult(false, outcome.Refusal);
        // The connection is read back from the stored record after the join, so it is null if that
        // record is missing or does not deserialize.
        return new UiJoinResult(true, ServerName: outcome.ServerName)
        {
            Connection = await GetConnectionAsync(ct).ConfigureAwait(false),
        };
    }

    /// <summary>Removes the joined-server record and reloads what reads it.</summary>
    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        await _secrets.DeleteSecretAsync(ServerJoinService.RecordPath, ct).ConfigureAwait(false);
        // Reload and refresh run only after the delete, so what they read no longer holds the
        // record.
        _source?.Provider?.Reload();
        _refresh?.Refresh();
    }
}
