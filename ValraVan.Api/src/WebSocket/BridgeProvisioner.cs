using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using ValraVan.Api.Services;
using ValraVan.Application.Abstractions;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.Host.Signing;
using ValraVan.SharedKernel;

namespace ValraVan.Api.WebSocket;

/// <summary>
/// Provisions a connected bridge and writes frames to it: the signing-key handshake, the signed
/// assignment snapshot, the publisher trust anchor and the delivered-plugin catalog.
/// </summary>
internal sealed class BridgeProvisioner
{
    private readonly ILogger _logger;
    private readonly IServiceProvider _serviceProvider;

    public BridgeProvisioner(ILogger logger, IServiceProvider serviceProvider)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
    }

    /// <summary>Sends the server-assigned signing key; throws when the connection holds none or the send fails.</summary>
    public Task SendKeyAssignmentAsync(BridgeConnection connection, CancellationToken ct)
    {
        var key = connection.SigningKey ?? throw new InvalidOperationException("The connection has no signing key to assign.");
        return SendCoreAsync(connection, new { type = "key_assignment", key = Convert.ToBase64String(key), bridgeId = connection.BridgeId }, ct);
    }

    /// <summary>
    /// Sends the user's bridge assignment as an <c>assignment_snapshot</c>, signed with the
    /// connection's key (HMAC-SHA256 over the snapshot JSON) so the bridge can check it came from here.
    /// </summary>
    public async Task SendAssignmentAsync(BridgeConnection connection, string tenantId, string userId, CancellationToken ct)
    {
        using var scope = _serviceProvider.CreateScope();
        var provider = scope.ServiceProvider.GetService<IBridgeAssignmentProvider>();
        var assignment = provider is null
            ? BridgeAssignment.Empty(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
            : await provider.GetAssignmentAsync(ScopeContext.FromAuthenticated(userId, tenantId), connection.BridgeId, ct);

        var snapshot = JsonSerializer.Serialize(assignment, SafeJson.CamelCase);
        var signature = connection.SigningKey is { } key
            ? Convert.ToBase64String(HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(snapshot)))
            : null;
        await SendToBridgeAsync(connection, new { type = "assignment_snapshot", snapshot, signature });
    }

    /// <summary>Sends the publisher keys the tenant trusts: the configured keys less those revoked for the tenant.</summary>
    public async Task SendTrustAnchorAsync(BridgeConnection connection, string tenantId, IServiceProvider? services)
    {
        using var scope = (services ?? _serviceProvider).CreateScope();
        var configured = scope.ServiceProvider.GetService<IOptions<PluginSigningOptions>>()?.Value.TrustedKeys ?? [];
        var revocation = scope.ServiceProvider.GetService<IPublisherKeyRevocationStore>();
        var revoked = revocation is null ? new HashSet<string>() : await revocation.GetRevokedAsync(tenantId);
        var (required, effective) = TrustAnchorFilter.Apply(configured, revoked);

        await SendToBridgeAsync(connection, new
        {
            type = "trust_anchor",
            required,
            keys = effective.Select(k => new { keyId = k.KeyId, algorithm = k.Algorithm, publicKeyPem = k.PublicKeyPem }),
        });
    }

    /// <summary>Sends the delivered plugins the tenant has neither disabled nor revoked.</summary>
    public async Task SendDeliveredPluginsAsync(BridgeConnection connection, string tenantId, IServiceProvider? services)
    {
        using var scope = (services ?? _serviceProvider).CreateScope();
        var delivery = scope.ServiceProvider.GetService<IOptions<PluginDeliveryOptions>>()?.Value ?? new PluginDeliveryOptions();
        var enablement = scope.ServiceProvider.GetService<IEdgePluginEnablementStore>();
        var revocation = scope.ServiceProvider.GetService<IEdgePluginRevocationStore>();
        var disabled = enablement is null ? new HashSet<string>() : await enablement.GetDisabledAsync(tenantId);
        var revoked = revocation is null ? new HashSet<string>() : await revocation.GetRevokedAsync(tenantId);

        var plugins = delivery.Plugins
            .Where(p => !string.IsNullOrWhiteSpace(p.Name) && !disabled.Contains(p.Name) && !revoked.Contains(p.Name))
            .Select(p => new { plugin = p.Name, operations = p.Operations })
            .ToList();
        await SendToBridgeAsync(connection, new { type = "delivered_plugins", plugins });
    }

    /// <summary>
    /// Takes the machine name a <c>register_agents</c> frame carries (<c>workstationName</c>, else
    /// <c>hostname</c>) as the bridge's display name, on the connection and in the bridge registry.
    /// </summary>
    public async Task CaptureBridgeDisplayNameAsync(BridgeConnection connection, JsonElement root)
    {
        var hostname = Text(root, "workstationName") ?? Text(root, "hostname");
        if (string.IsNullOrWhiteSpace(hostname) || string.IsNullOrEmpty(connection.BridgeId)) return;
        connection.WorkstationName = hostname;

        using var scope = _serviceProvider.CreateScope();
        var registry = scope.ServiceProvider.GetService<IBridgeRegistry>();
        if (registry is null) return;
        var tenantId = connection.TenantId ?? string.Empty;
        var entry = await registry.GetAsync(tenantId, connection.UserId, connection.BridgeId);
        if (entry is null) return;
        await registry.UpsertAsync(entry with { DisplayName = hostname, LastSeenUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
    }

    private static string? Text(JsonElement root, string name)
        => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString()) ? v.GetString() : null;

    /// <summary>Writes <paramref name="message"/> as one JSON text frame; a bridge whose socket is no longer open is skipped.</summary>
    public async Task SendToBridgeAsync(BridgeConnection connection, object message)
    {
        if (connection.WebSocket.State != WebSocketState.Open)
        {
            _logger.LogDebug("Bridge {BridgeId} is not open; frame dropped", connection.Id);
            return;
        }

        await SendCoreAsync(connection, message, CancellationToken.None);
    }

    private static async Task SendCoreAsync(BridgeConnection connection, object message, CancellationToken ct)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, message.GetType(), SafeJson.CamelCase);
        // One send at a time per socket; frames from concurrent callers must not interleave.
        await connection.SendLock.WaitAsync(ct);
        try
        {
            await connection.WebSocket.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, ct);
        }
        finally
        {
            connection.SendLock.Release();
        }
    }
}
