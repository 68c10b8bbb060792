using System.Net.Http.Json;
using System.Text.Json;
using ValraVan.Application.Abstractions.MultiTenant;
using ValraVan.Configuration.Abstractions;
using ValraVan.Federation;
using Microsoft.Extensions.Logging;

namespace ValraVan.Infrastructure.Federation;

/// <summary>
/// Joins this instance to a server with a join code: presents the instance's identity document at
/// <c>POST {server}/api/federation/join</c>, stores the <see cref="JoinedServerRecord"/> the server
/// grants under <c>federation/server</c>, and reloads what reads it (the granted configuration and
/// the workspace's joined account).
/// </summary>
public sealed class ServerJoinService(
    HttpClient http,
    ISecretProvider secrets,
    IFederationIdentityProvider identities,
    ILogger<ServerJoinService> logger,
    IWorkspaceTenantRefresh? refresh = null,
    JoinedServerConfigurationSource? source = null) : IServerJoinService
{
    /// <summary>Where the join record is kept.</summary>
    public const string RecordPath = "federation/server";

    /// <summary>The join request: the code and this instance's signed identity document, base64.</summary>
    public sealed record JoinRequest(string Code, string Document, string SelfSignature);

    /// <inheritdoc />
    public async Task<JoinOutcome> JoinAsync(string serverUrl, string joinCode, CancellationToken ct = default)
    {
        if (!Uri.TryCreate(serverUrl?.Trim(), UriKind.Absolute, out var server) || server.Scheme is not ("http" or "https"))
            return new JoinOutcome("That is not a server address (http or https).");
        if (string.IsNullOrWhiteSpace(joinCode))
            return new JoinOutcome("A join code is required.");

        var identity = (await identities.GetAsync(ct).ConfigureAwait(false)).Publish();
        HttpResponseMessage response;
        try
        {
            response = await http.PostAsJsonAsync(new Uri(server, "api/federation/join"),
                new JoinRequest(joinCode.Trim(), Convert.ToBase64String(identity.SignedBytes()), Convert.ToBase64String(identity.SelfSignature)),
                JoinedServerRecord.Json, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            logger.LogWarning(ex, "Could not reach {Server} to join", server);
            return new JoinOutcome("The server could not be reached.");
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
                return new JoinOutcome($"The server refused the join: {(int)response.StatusCode}.");

            JoinedServerRecord? record;
            try { record = await response.Content.ReadFromJsonAsync<JoinedServerRecord>(JoinedServerRecord.Json, ct).ConfigureAwait(false); }
            catch (JsonException) { record = null; }
            if (record is null || string.IsNullOrWhiteSpace(record.AccountId))
                return new JoinOutcome("The server's answer was not a join record.");

            record = record with { ServerUrl = record.ServerUrl ?? server.GetLeftPart(UriPartial.Authority) };
            await StoreAsync(secrets, record, ct).ConfigureAwait(false);
            source?.Provider?.Reload();
            refresh?.Refresh();

            logger.LogInformation("Joined {Server} as account {Account}", record.ServerName, record.AccountId);
            return new JoinOutcome(null, record.Fingerprint, record.ServerName, record.RelayBaseUrl, record.CredentialExpiresAt);
        }
    }

    /// <summary>Writes a join record where the workspace and the configuration read it.</summary>
    public static Task StoreAsync(ISecretProvider secrets, JoinedServerRecord record, CancellationToken ct)
        => secrets.SetSecretAsync(RecordPath, JsonSerializer.Serialize(record, JoinedServerRecord.Json), ct);
}
