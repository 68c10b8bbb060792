#nullable enable
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace ValraVan.Application.Abstractions;

/// <summary>
/// Read-only counterpart of the in-process <see cref="BridgeSessionRegistry"/>.
/// Surfaces enough per-bridge state for the admin surface and selfcheck without
/// exposing the WebSocket handle.
/// </summary>
public sealed record BridgeSnapshot(
    string BridgeId,
    string UserId,
    DateTime ConnectedAt,
    DateTime? LastHeartbeat,
    bool HasSigningKey,
    IReadOnlyList<string> RegisteredAgentIds,
    /// <summary>
    /// Vestigial: the plugin binds independently and no longer has an
    /// install notion, so this is no longer populated.
    /// </summary>
    string? InstallId = null);
