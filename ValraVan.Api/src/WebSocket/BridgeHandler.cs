using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dispatch;
using Dispatch.IO;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Bridge;
using ValraVan.Identity.Abstractions;
using Microsoft.Extensions.Primitives;
using ValraVan.SharedKernel;

namespace ValraVan.Api.WebSocket;

/// <summary>
/// Handles the <c>/ws/bridge</c> WebSocket endpoint — full-duplex bridge communication.
///
/// Manages:
///   • Bridge connection lifecycle (connect, disconnect, reconnect)
///   • Agent registration and offline marking (delegated to <see cref="BridgeAgentHandler"/>)
///   • Focus session forwarding and cleanup (delegated to <see cref="BridgeFocusHandler"/>)
///   • Broadcasting to all bridges for an authenticated user
///   • Targeted delivery to the correct bridge for a specific agent
///   • Inference event streaming (delegated to <see cref="BridgeInferenceHandler"/>)
///
/// Delegates WebSocket protocol concerns to dedicated sub-handlers to keep each
/// concern independently testable and under the 400-line C# guideline.
/// </summary>
public class BridgeHandler : IDisposable, IBridgeInspector, IBridgeAssignmentNotifier, IBridgeTrustAnchorNotifier, IBridgeEdgePluginRevoker
{
    private readonly ILogger<BridgeHandler> _logger;
    private readonly BridgeAgentHandler _agentHandler;
    private readonly BridgeFocusHandler _focusHandler;
    private readonly BridgeInferenceHandler _inferenceHandler;
    private readonly IInferenceEventBatcher _inferenceEventBatcher;

    // /topology diagram — read-only fleet snapshot for IBridgeInspector.
    public IReadOnlyList<BridgeSnapshot> Snapshot() =>
        _bridges.Values.Select(b => new BridgeSnapshot(
            b.Id, b.UserId, b.ConnectedAt,
            b.LastHeartbeat, (b.SigningKey?.Length ?? 0) > 0,
            b.RegisteredAgentIds.Keys.ToList(), b.BridgeId)).ToList();
    private readonly IServiceProvider _serviceProvider;
    private readonly BridgeProvisioner _provisioner;
    // Diag (2026-06-10): bumped 3→5 after a multi-distro WSL agent topology
    // exposed a concurrent-reconnect race where 4 distinct bridge installs
    // (different GUIDs) briefly fought each other for slots. With 4 steady
    // bridges + 1 transient slot the original 3-cap was hit during reconnect
    // overlap and the legit survivor was evicted. 5 leaves headroom for the
    // observed steady state while still capping a runaway/abusive client at a
    // small, bounded number (real limits, predictable fingerprint).
    private const int MaxBridgesPerUser = 5;

    // Stale bridge eviction: connections with no heartbeat for this long are force-closed.
    // Bridges send heartbeats at the same interval as SignalR (15s), so 90s = 6 missed beats.
    private const int StaleBridgeTimeoutSeconds = 90;
    private readonly Timer _staleBridgeTimer;
    private volatile bool _disposed;

    /// <summary>
    /// Keyed by the per-handshake id, so one stable bridge identity can briefly have several
    /// entries until the single-active fence removes the extras.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, BridgeConnection> _bridges = new();

    /// <summary>
    /// Correlation map for <c>bridge_plugin_op</c> request/response pairs — edge
    /// execution twin of the API gateway's <c>_pendingPluginOps</c>. A
    /// <c>bridge_plugin_result</c> frame carrying a matching <c>execId</c> resolves
    /// the awaiting <see cref="ExecutePluginOpOnBridgeAsync"/> caller with the
    /// EXACT serialized uniform envelope; no timer and no store involvement, so a
    /// timed-out exchange can never skew the idempotency ledger (D1).
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _pendingExecs = new();
    // Longest cloud-Store deadlock timeout is 15s; 60s covers that without hanging a UI op
    // if a bridge WS is up but wedged. A late result for a timed-out op is harmless — the
    // unknown-execId frame is ignored (see HandleBridgeExecResult).
    private static readonly TimeSpan BridgeExecTimeout = TimeSpan.FromSeconds(60);

    public BridgeHandler(
        ILogger<BridgeHandler> logger,
        IAgentRegistry agentRegistry,
        IServiceProvider serviceProvider,
        IGateway<FocusRealtimeEvent> realtimeGateway,
        IInferenceEventBatcher inferenceEventBatcher,
        IBridgeFocusMappingStore mappingStore,
        IAgentCreditLedger? creditLedger = null)
    {
        _logger = logger;
        _inferenceEventBatcher = inferenceEventBatcher;
        _serviceProvider = serviceProvider;

        _agentHandler = new BridgeAgentHandler(agentRegistry, creditLedger, logger);
        _focusHandler = new BridgeFocusHandler(serviceProvider, agentRegistry, mappingStore, logger);
        _inferenceHandler = new BridgeInferenceHandler(
            serviceProvider, realtimeGateway, inferenceEventBatcher, _focusHandler, _agentHandler, logger);
        _provisioner = new BridgeProvisioner(logger, serviceProvider);

        // Periodically evict bridges that have stopped sending heartbeats.
        // Runs every 30s — well below the 90s threshold to catch kills within ~2 minutes.
        _staleBridgeTimer = new Timer(EvictStaleBridges, null,
            dueTime: TimeSpan.FromSeconds(30),
            period: TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Handle a new bridge WebSocket connection from an authenticated user.
    /// Bridges stay connected indefinitely — they are the plugin infrastructure.
    /// </summary>
    public async Task HandleAsync(Microsoft.AspNetCore.Http.HttpContext context, System.Net.WebSockets.WebSocket webSocket, string userId)
    {
        // Capture OIDC clientId from the verified /ws/bridge handshake — see
        // BridgeConnection.ClientId. Null when the identity provider is not OIDC
        // (Standalone) or the caller carries no azp; ForgetAll then degrades to
        // user-scoped retention with a WARN rather than leaving rows unerasable.
        var bridgeId = Guid.NewGuid().ToString("N");
        // With no request services or no identity provider, clientId is null and tenantId is
        // empty. BridgeIdentity.Derive then receives the per-handshake GUID as its second input.
        var identityProvider = context.RequestServices?.GetService<IIdentityProvider>();

        var clientId = identityProvider?.GetClientId(context.User);
        var tenantId = identityProvider?.GetTenantId(context.User) ?? string.Empty;
        // Conversion dispatch fenced pin, bridge side: the GUID derived from the enrolled
        // client_id claim is the STABLE per-bridge identity. Agent mappings, focus, and
        // assignment resolution all key on this instead of the per-handshake bridgeId, so
        // a bridge restart rebinds every conversation rather than orphaning them.
        var derivedBridgeId = BridgeIdentity.Derive(clientId, bridgeId);

        // Enrollment epoch supersession (reliability R3 — symmetric with hub-1).
        // The bridge sends the `iat` of the bridge OAuth JWT it is dialing with; a
        // missing, unparsable or non-positive value counts as 0. Two cooperating rules
        // apply to an existing live connection of the same bridge identity:
        //   1. Refuse a connect whose epoch is OLDER than the identity's live connection
        //      (a stale process cannot evict a genuinely-newer one).
        //   2. Otherwise (equal or newer epoch) the newcomer takes over and the existing
        //      connection is evicted. If a restart is disconnect-detected first, the dead
        //      ex-socket is dropped here and the WS close cannot reach it (ghost, no close
        //      frame); rule 2 catches exactly that ghost.
        var proofEpoch = context.Request.Query["epoch"];
        // Values like "abc", "" or "-5" give 0 and "1700000000" stays as is, so a bridge that
        // sends no epoch competes at 0.
        var enrollmentEpoch = ParseEpoch(proofEpoch.ToString());

        // Fenced conversion dispatch keys on the STABLE
        // per-bridge identity, NOT the ephemeral per-handshake {bridgeId}. View IT as
        // "the same bridge" when its derived GUID matches.
        var existingSameBridge = _bridges.Values.FirstOrDefault(b =>
            b.UserId == userId
            && !string.IsNullOrEmpty(b.BridgeId)
            && string.Equals(b.BridgeId, derivedBridgeId, StringComparison.OrdinalIgnoreCase));

        // This holder has the same user and the same derived identity, so the newcomer is either
        // refused as stale or takes over. The cap count below then runs without the evicted
        // holder.
        if (existingSameBridge is not null)
        {
            if (ShouldRefuseStaleNewcomer(enrollmentEpoch, existingSameBridge.EnrollmentEpoch))
            {
                _logger.LogWarning(
                    "Refusing bridge connect for identity {Install} (user {UserId}): enrollment epoch {New} < live {Live} — a newer enrollment holds the socket.",
                    derivedBridgeId, userId, enrollmentEpoch, existingSameBridge.EnrollmentEpoch);
                await webSocket.CloseAsync(
                    WebSocketCloseStatus.PolicyViolation,
                    "A newer enrollment of this bridge identity is already connected",
                    CancellationToken.None);
                return;
            }

            _logger.LogWarning(
                "Bridge identity {Install} (user {UserId}) connected from a new socket (epoch {New} >= live {Live}) — taking over; evicting prior connection {Prior}.",
                derivedBridgeId, userId, enrollmentEpoch, existingSameBridge.EnrollmentEpoch, existingSameBridge.Id);
            // Drop the ghost from the connection set so its agents are not double-counted
            // and its registry row is superseded by the insert below; abort (not close —
            // the ghost's socket is dead) so its receive loop exits.
            _bridges.TryRemove(existingSameBridge.Id, out _);
            // The entry is removed before Abort, so the old receive loop's finally no longer sees
            // it among _bridges. Its agents are not counted as held elsewhere by that dead entry.
            existingSameBridge.WebSocket.Abort();
        }

        // Real per-user bridge cap. If the user has
        // already reached MaxBridgesPerUser connections, reject the handshake
        // with a v16 WebSocket PolicyViolation close — Bridge logs the
        // backoff message and exits cleanly (exit 64 → don't watchdog-restart).
        var existing = _bridges.Values.Count(b => b.UserId == userId);
        // This count already excludes any same-identity holder just evicted. A reconnect of an
        // existing bridge therefore does not count against the cap twice.
        if (existing >= MaxBridgesPerUser)
        {
            _logger.LogWarning("User {UserId} exceeded max bridge connections ({Max})", userId, MaxBridgesPerUser);
            await webSocket.CloseAsync(
                WebSocketCloseStatus.PolicyViolation,
                "Maximum bridge connections exceeded",
                CancellationToken.None);
            return;
        }

        // The entry is published before the cap is rechecked, so two handshakes racing through the
        // read-only count above cannot both stay in the map unseen. Whichever pushes the count
        // over MaxBridgesPerUser removes its own entry below.
        var connection = new BridgeConnection(bridgeId, userId, webSocket) { ClientId = clientId, TenantId = tenantId, BridgeId = derivedBridgeId, EnrollmentEpoch = enrollmentEpoch };
        _bridges[bridgeId] = connection;
        // Recheck after publishing the new entry — the sync TOCTOU between
        // READ and WRITE above is microseconds for 10 users, but real
        // concurrent distinct clients reconnecting after a restart can race
        // to overshoot the cap by arriving in the same scheduling window.
        // Post-publish check guarantees no more than MaxBridgesPerUser
        // survive; loser tears down its just-added entry.
        var afterPublish = _bridges.Values.Count(b => b.UserId == userId);
        if (afterPublish > MaxBridgesPerUser)
        {
            _bridges.TryRemove(bridgeId, out _);
            _logger.LogWarning("User {UserId} concurrent bridge race detected, rejecting", userId);
            await webSocket.CloseAsync(
                WebSocketCloseStatus.PolicyViolation,
                "Maximum bridge connections exceeded",
                CancellationToken.None);
            return;
        }

        // PROACTIVE single-active fence. The supersession
        // block above only looked at the first same-identity holder registered before this
        // connect. Two concurrent sockets for one stable identity that connect in the same
        // scheduling window can still both be registered, because the post-publish
        // MaxBridgesPerUser count above only caps at 5. Fail-closed: after this insert,
        // every connection sharing this stable identity, the one just added INCLUDED,
        // competes under an explicit total order — greatest epoch first, then ordinal
        // descending id. The winner is unique; every other contender is torn down, so AT
        // MOST ONE live socket serves a stable identity at any instant.
        // Identity binding is undisturbed: only sockets sharing this exact derived
        // identity are ever considered, and `userId` already matches across all of them.
        var sameIdentity = _bridges.Values
            .Where(b => b.UserId == userId
                && !string.IsNullOrEmpty(b.BridgeId)
                && string.Equals(b.BridgeId, derivedBridgeId, StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (sameIdentity.Count > 1)
        {
            // Highest enrollment epoch wins; ties go to the ordinally greatest per-handshake Id.
            // Ids are fresh GUIDs and dictionary keys, so exactly one winner exists. For example,
            // epochs 5 and 5 with ids "b…" and "a…" pick "b…".
            var currentWinner = sameIdentity
                .OrderByDescending(b => b.EnrollmentEpoch)
                .ThenByDescending(b => b.Id, StringComparer.Ordinal)
                .First();

            // Every racing handshake computes the same order over the same identity, so each one
            // either finds itself the winner or tears itself down. No one else's entry is removed
            // on the losing path.
            if (!ReferenceEquals(currentWinner, connection))
            {
                // The pre-insert supersession/ghost checks upstream of this block
                // evaluate only against the PREVIOUSLY registered sockets — a peer
                // registered after this connection's pre-insert check is caught here.
                _bridges.TryRemove(bridgeId, out _);
                _logger.LogWarning(
                    "Bridge identity {Install} (user {UserId}): lost the single-active race to {Winner} — closing this socket.",
                    derivedBridgeId, userId, currentWinner.Id);
                await webSocket.CloseAsync(
                    WebSocketCloseStatus.PolicyViolation,
                    "Another live socket of this bridge identity won the single-active fence",
                    CancellationToken.None);
                return;
            }

            // The new connection IS the winner — evict every loser the fence just found
            // (e.g. two simultaneous equal-epoch connects). Mirrors the supersession
            // eviction: drop from the set first so its agents are not double-counted, then
            // abort (not close — a loser's socket is about to be aborted) its receive loop.
            foreach (var loser in sameIdentity.Where(b => !ReferenceEquals(b, connection)))
            {
                _logger.LogWarning(
                    "Bridge identity {Install} (user {UserId}): evicting raced duplicate {Loser}.",
                    derivedBridgeId, userId, loser.Id);
                _bridges.TryRemove(loser.Id, out _);
                loser.WebSocket.Abort();
            }
        }

        // Bridge Registry: every mutation above — the
        // supersession evict, the MaxBridgesPerUser cap, and the single-active fence —
        // runs BEFORE this, so a SIBLING-winning connect returns early and never reaches
        // the Upsert below. Only the proven winner persists its presence, so the row's
        // ConnectedAt is exactly this socket's registration time.
        try
        {
        var registry = context.RequestServices?.GetService<IBridgeRegistry>();
        if (registry is not null)
        {
            var nowEpoch = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            await registry.UpsertAsync(new BridgeRegistryEntry(
                derivedBridgeId, tenantId, userId, clientId, DisplayName: null,
                EnrolledAtUnix: nowEpoch, LastSeenUnix: nowEpoch), context.RequestAborted);
        }

        _logger.LogInformation(
            "Bridge {BridgeId} connected for user {UserId} (install {Install}, enrollment epoch {EnrollmentEpoch})",
            bridgeId, userId, derivedBridgeId, enrollmentEpoch);

        // Before anything (including the assignment push) reaches this
        // bridge, perform the key-assignment handshake. The key is server-assigned
        // and SENT RAW over its own just-established TLS channel, and persisted
        // against the bridge identity. Old/unupgraded bridges simply never send
        // the response; their connection stays usable but its edges sign nothing
        // (fleet-wide user counsel: no flag day, no dual-acceptance window).
        connection.SigningKey = RandomNumberGenerator.GetBytes(32);
        try
        {
            await _provisioner.SendKeyAssignmentAsync(connection, context.RequestAborted);
        }
        catch (Exception kex)
        {
            // If we sent NO key the bridge would fail its key handshake and close 1008,
            // reconnect, and send NO key again — a permanent dead loop. Close the
            // connection now so the bridge's straight-failure path backs off.
            _logger.LogError(kex, "Bridge {BridgeId} key assignment failed; aborting connection", bridgeId);
            // The entry is removed first, so routing and Snapshot stop seeing a connection that
            // never received its key. The close is wrapped because the socket may already be
            // unusable.
            _bridges.TryRemove(bridgeId, out _);
            try { await webSocket.CloseAsync(WebSocketCloseStatus.InternalServerError, "Key assignment failed", CancellationToken.None); }
            catch { /* best-effort */ }
            return;
        }
        // Assignment, trust anchor and delivered plugins are pushed only after the key handshake
        // succeeds, in this fixed order, before any bridge frame is read.
        await _provisioner.SendAssignmentAsync(connection, tenantId, userId, context.RequestAborted);
        await _provisioner.SendTrustAnchorAsync(connection, tenantId, context.RequestServices);
        await _provisioner.SendDeliveredPluginsAsync(connection, tenantId, context.RequestServices);

            await ReceiveMessagesAsync(connection, context.RequestAborted);
        }
        catch (WebSocketException ex) when (ex.WebSocketErrorCode == WebSocketError.ConnectionClosedPrematurely)
        {
            _logger.LogDebug("Bridge {BridgeId} closed prematurely", bridgeId);
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("Bridge {BridgeId} cancelled", bridgeId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling bridge {BridgeId}", bridgeId);
        }
        finally
        {
            // The entry is removed before checking other holders, so the Any below only sees other
            // live connections.
            _bridges.TryRemove(bridgeId, out _);

            // Mark agents offline and cleanup focus sessions only if no other bridges hold these agents.
            foreach (var agentId in connection.RegisteredAgentIds.Keys)
            {
                // An agent that is also registered on another live bridge of any user stays
                // online. Only the last holder's disconnect marks it offline and cleans its focus
                // sessions.
                var otherHolds = _bridges.Values.Any(b => b != connection && b.RegisteredAgentIds.ContainsKey(agentId));
                if (!otherHolds)
                {
                    await _agentHandler.MarkOfflineAsync(agentId);
                    await _focusHandler.CleanupDisconnectedAgentAsync(agentId);
                }
            }

            connection.Dispose();
            _logger.LogInformation("Bridge {BridgeId} disconnected", bridgeId);

            // The receive loop may exit on error or cancellation with the socket still open. The
            // close below is bounded to two seconds, and Abort is the fallback if it stalls or
            // fails.
            if (webSocket.State == WebSocketState.Open)
            {
                // CloseAsync blocks indefinitely on
                // half-open TCP sockets, which is how the bridge handler thread
                // pool drained to zero (34 simultaneous sockets stuck in CLOSING
                // for 1h46m during an incident). Bound the close so
                // the finally block always releases its semaphore + dictionary
                // slot, and the handler never lingers past the timeout.
                using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                try { await webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", closeCts.Token); }
                catch (OperationCanceledException) { webSocket.Abort(); }
                catch (WebSocketException) { webSocket.Abort(); }
            }
        }
    }

    private async Task ReceiveMessagesAsync(BridgeConnection connection, CancellationToken ct)
    {
        // 8K receive buffer (was 4K). TLS-framed bridge→server
        // messages can carry 16-128 KB payloads (bulk source writes, receipt
        // bundles after the 7-field upgrade); 8 KB sits on both sides of
        // the per-read segment boundary in the typical case and cuts segment-
        // assembly churn by ~30%. Larger payloads still work via the MemoryStream
        // accumulator — this is throughput, not correctness.
        var buffer = new byte[8192];
        using var messageStream = new MemoryStream();

        // The loop ends when the socket leaves Open, the request is aborted, or a Close frame
        // arrives. A Close frame breaks out without echoing a close; the finally above handles
        // that.
        while (connection.WebSocket.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            var result = await connection.WebSocket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);

            if (result.MessageType == WebSocketMessageType.Close)
            {
                break;
            }

            if (result.MessageType == WebSocketMessageType.Text)
            {
                // Only Text frames are accumulated. Binary frames fall through this loop without
                // being read into the message.
                messageStream.Write(buffer, 0, result.Count);

                // Cap bridge-message frames at A2A total-task-bytes (1 MiB).
                // Outside the enforcer budget, so we hard-close with policy-violation
                // rather than reject silently. A bridge carrying large mobile-device
                // payloads must switch to the control-plane webhook bearer route.
                if (messageStream.Length > 1_048_576)
                {
                    await connection.WebSocket.CloseAsync(WebSocketCloseStatus.MessageTooBig, "Message too large", ct);
                    return;
                }

                if (result.EndOfMessage)
                {
                    // GetBuffer returns the whole backing array, which can be larger than the
                    // data. The explicit length decodes only the bytes of this message.
                    var message = Encoding.UTF8.GetString(messageStream.GetBuffer(), 0, (int)messageStream.Length);
                    // Resetting the length reuses the same stream and its capacity for the next
                    // message instead of allocating a new one.
                    messageStream.SetLength(0);

                    // Per-bridge token-bucket on
                    // receive. The SemaphoreSlim(1,1).WaitAsync() around
                    // WebSocket.SendAsync bounds the send-side fd consumer,
                    // but a malicious bridge can still pump message frames
                    // faster than the server can drain them — backlog fans
                    // out per-message work (logging, credit ledger, agent
                    // handler). Cheap token-bucket: 50 tokens capacity,
                    // 50/sec refill. Drain debits one; if none, close with
                    // PolicyViolation so the bridge backoff kicks in.
                    if (!connection.TryConsumeMessageToken())
                    {
                        _logger.LogWarning("Bridge {BridgeId} exceeded message rate limit — closing connection", connection.Id);
                        await connection.WebSocket.CloseAsync(
                            WebSocketCloseStatus.PolicyViolation,
                            "Rate limit exceeded — slow down to ≤50 msg/sec",
                            ct);
                        return;
                    }

                    // Fire-and-forget is not used here — messages must be processed sequentially
                    // to maintain ordering (e.g., register before heartbeat).
                    await HandleMessageAsync(connection, message);
                }
            }
        }
    }

    private async Task HandleMessageAsync(BridgeConnection connection, string message)
    {
        try
        {
            using var doc = SafeJson.Parse(message);
            // A missing "type" property, or a non-string value, throws. The general catch below
            // logs it, and the receive loop continues with the next message.
            var type = doc.RootElement.GetProperty("type").GetString();

            switch (type)
            {
                case "register_agents":
                    // Auto-provision local agents (no API key needed — user already authenticated).
                    await _agentHandler.HandleRegisterAgentsAsync(connection, doc.RootElement);
                    // Adopt the edge's HOSTNAME now that the registry row exists, so
                    // the Bridges page shows a recognisable machine name rather than a GUID.
                    await _provisioner.CaptureBridgeDisplayNameAsync(connection, doc.RootElement);
                    break;

                case "register_bridge_plugins":
                    // The bridge advertises its edge plugins + per-plugin ops so a
                    // direct MCP call to the plugin's server can run locally and so the host
                    // (bridge_plugin_op) knows which plugins live at the edge.
                    HandleRegisterBridgePlugins(connection, doc.RootElement);
                    break;

                case "bridge_plugin_result":
                    // Completion of a server-initiated bridge_plugin_op — resolve the
                    // pending caller by execId.
                    HandleBridgeExecResult(doc.RootElement);
                    break;

                case "register_signing_key":
                    // Legacy bridge-supplied signing key — ignored; the server-assigned key
                    // is authoritative.
                    HandleRegisterSigningKey(connection, doc.RootElement);
                    break;

                case "heartbeat":
                    await _agentHandler.HandleHeartbeatAsync(connection);
                    break;

                case "agent_status":
                    await _agentHandler.HandleAgentStatusAsync(connection, doc.RootElement);
                    break;

                case "focus_join":
                    await _focusHandler.HandleFocusJoinAsync(connection, doc.RootElement);
                    break;

                case "inference_event":
                    await _inferenceHandler.HandleInferenceEventAsync(connection, doc.RootElement);
                    break;

                case "mcp_inference_event":
                    await _inferenceHandler.HandleMcpInferenceEventAsync(connection, doc.RootElement);
                    break;

                case "prompt_result":
                case "task_result":
                    await _inferenceHandler.HandlePromptResultAsync(connection, doc.RootElement);
                    break;

                case "dispatch_audit":
                    await _inferenceHandler.HandleDispatchAuditAsync(connection, doc.RootElement);
                    break;

                case "event":
                    _logger.LogDebug("Bridge event from {BridgeId}: {Message}", connection.Id, message);
                    break;

                default:
                    _logger.LogDebug("Unknown bridge message type {Type} from {BridgeId}", type, connection.Id);
                    break;
            }
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "Invalid JSON from bridge {BridgeId}", connection.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling bridge message from {BridgeId}", connection.Id);
        }
    }

    /// <summary>
    /// Send a message to the specific bridge where an agent is registered.
    /// Falls back to broadcasting to all user bridges if agent is not registered on any bridge.
    /// </summary>
    public async Task SendToAgentBridgeAsync(string userId, string agentId, object message)
    {
        // If several of the user's bridges hold the agent, the first one found in the dictionary
        // is used. Enumeration order is not defined.
        var targetBridge = _bridges.Values.FirstOrDefault(b =>
            b.UserId == userId && b.RegisteredAgentIds.ContainsKey(agentId));

        if (targetBridge is not null)
        {
            await _provisioner.SendToBridgeAsync(targetBridge, message);
            return;
        }

        // Agent not registered on any bridge — broadcast to all user bridges
        _logger.LogDebug(
            "Agent {AgentId} not registered on any bridge, broadcasting to all bridges for user {UserId}",
            agentId, userId);
        await SendToUserBridgesAsync(userId, message);
    }

    /// <summary>
    /// Send a message to all of a user's bridge connections.
    /// Used when the target agent location is not yet known.
    /// </summary>
    public async Task SendToUserBridgesAsync(string userId, object message)
    {
        // The user's bridges are copied first, so connects and disconnects during the sends do not
        // change the target set. Sends run one after another.
        var userBridges = _bridges.Values.Where(b => b.UserId == userId).ToList();

        foreach (var bridge in userBridges)
        {
            await _provisioner.SendToBridgeAsync(bridge, message);
        }
    }

    /// <summary>
    /// Revocation push: re-emit the tenant's signed
    /// <c>assignment_snapshot</c> to EVERY live bridge streamed for
    /// <paramref name="userSub"/>. Called by the supersede handler AFTER persist, so every
    /// non-upgrading user re-evaluates against the truthful snapshot: old-bound bridges
    /// hit the revocation gate and exit, the new bridge matches and binds.
    /// </summary>
    public async Task NotifyAssignmentChangedAsync(string tenantId, string userSub, CancellationToken ct = default)
    {
        // Snapshot the matching set first: SendAssignmentAsync fans out over Task.WhenAll and
        // a concurrent disconnect could otherwise mutate _bridges mid-iteration.
        var targets = _bridges.Values.Where(b => b.UserId == userSub).ToList();
        // Sends are awaited in turn over the copied list. A failure on one bridge propagates and
        // skips the remaining bridges.
        foreach (var bridge in targets)
        {
            await _provisioner.SendAssignmentAsync(bridge, tenantId, userSub, ct);
        }
    }

    /// <summary>
    /// Eager tenant-wide trust-anchor delivery. Called after an
    /// imprint registers a NEW sealing bridge — every connection still holding the cached
    /// pre-imprint (empty) anchor re-pushes the now-populated anchor + kid-context over its
    /// own live downstream channel, instead of waiting for a reconnect. Idempotent on the
    /// worker side (<c>BridgeTrustAnchorClient.UpdateFromPushAsync</c>).
    /// </summary>
    public async Task NotifyTrustAnchorChangedAsync(string tenantId, CancellationToken ct = default)
    {
        // Every live connection of this tenant is targeted whatever its user. Each send failure is
        // logged and the loop moves on to the next bridge.
        foreach (var bridge in _bridges.Values.Where(b => b.TenantId == tenantId).ToList())
        {
            try { await _provisioner.SendTrustAnchorAsync(bridge, tenantId, _serviceProvider); }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Trust-anchor re-push failed for bridge {BridgeId}", bridge.Id);
            }
        }
    }

    // Credential-at-rest — re-emit revoke_plugin to every live bridge so the
    // worker evicts a newly-revoked plugin's signing key and delivered cert (validate()
    // no longer trusts it). Fire-and-forget; a missed push self-heals on the
    // next assignment_snapshot/trust_anchor push the bridge gets on reconnect.
    public async Task RevokePluginAsync(string tenantId, string plugin, CancellationToken ct = default)
    {
        // A blank plugin name sends nothing to any bridge.
        if (string.IsNullOrWhiteSpace(plugin)) return;
        foreach (var bridge in _bridges.Values.ToList())
        {
            try { await _provisioner.SendToBridgeAsync(bridge, new { type = "revoke_plugin", plugin }); }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "revoke_plugin send failed for bridge {BridgeId}", bridge.Id);
            }
        }
    }

    // Record the edge-plugin → local-ops map a bridge advertises on
    // register (root.plugins[] of { plugin, operations[] }). Last registration
    // wins so a bridge config reload re-syncs the set.
    private void HandleRegisterBridgePlugins(BridgeConnection connection, JsonElement root)
    {
        // Clearing first makes each registration replace the previous set. An absent or non-array
        // "plugins" leaves the bridge with no edge plugins.
        connection.RegisteredBridgePlugins.Clear();
        if (root.TryGetProperty("plugins", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in arr.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object) continue;
                var plugin = item.TryGetProperty("plugin", out var pName) ? pName.GetString() : null;
                if (string.IsNullOrWhiteSpace(plugin)) continue;
                var ops = new List<string>();
                if (item.TryGetProperty("operations", out var opsEl) && opsEl.ValueKind == JsonValueKind.Array)
                    foreach (var op in opsEl.EnumerateArray())
                        if (op.ValueKind == JsonValueKind.String) { var s = op.GetString(); if (s is not null) ops.Add(s); }
                // A repeated plugin name in one frame keeps the operations of its last occurrence.
                // Non-string operation entries are skipped.
                connection.RegisteredBridgePlugins[plugin] = ops;
            }
        }
        _logger.LogInformation(
            "Bridge {BridgeId} advertised {Count} edge plugin(s): {Plugins}",
            connection.Id, connection.RegisteredBridgePlugins.Count,
            string.Join(", ", connection.RegisteredBridgePlugins.Keys));
    }

    /// <summary>
    /// Route a server-initiated plugin op to this user's connected bridge and await
    /// its uniform-envelope result. Returns null when the user has no connected bridge or
    /// the correlated result does not arrive within <see cref="BridgeExecTimeout"/>; the
    /// raw envelope JSON otherwise (possibly an <c>ok:false</c> error envelope). No
    /// idempotency store and no ledger are touched (D1). Bridge selection shares the sole
    /// implementation in <see cref="BridgeSelection"/> with the executor's routing pick.
    /// </summary>
    public async Task<JsonElement?> ExecutePluginOpOnBridgeAsync(
        string userId, string plugin, string operation, string paramsJson,
        string? connectionRef, string? targetBridgeId, CancellationToken ct)
    {
        var userBridges = _bridges.Values.Where(b => b.UserId == userId).ToList();
        var bridge = BridgeSelection.Select(userBridges, b => b.BridgeId, targetBridgeId);

        // Diag (2026-06-10): the live bridge_plugin_op selector logs here so an operator
        // can see at device_connection_call time which bridge was picked vs the bound
        // BridgeId and the full set of online bridges.
        _logger.LogInformation(
            "bridge_plugin_op SELECT user={User} plugin={Plugin} op={Op} ref={Ref} targetBridgeId={Target} online={Online} selected={Selected}",
            userId, plugin, operation, connectionRef ?? "(none)", targetBridgeId ?? "(unbound)",
            string.Join(",", userBridges.Select(b => b.BridgeId)), bridge?.BridgeId ?? "(none)");

        // A null selection with no bound target returns null for the caller's own bridge-absent
        // error. With a bound target it returns a BRIDGE_OFFLINE envelope.
        if (bridge is null)
        {
            // No online bridge at all: distinguish a BRIDGE_UNAVAILABLE from a bound-but-OFFLINE
            // bridge. D1: neither path touches the ledger — a returned (uniform-envelope) error,
            // or fall back to the caller's bridge-absent error.
            if (string.IsNullOrWhiteSpace(targetBridgeId))
            {
                _logger.LogWarning(
                    "bridge_plugin_op NO BRIDGE user={User} plugin={Plugin} op={Op} — no connected bridge for this user (BRIDGE_UNAVAILABLE)",
                    userId, plugin, operation);
                return null;
            }
            _logger.LogWarning(
                "bridge_plugin_op ORPHANED user={User} plugin={Plugin} op={Op} ref={Ref} boundBridgeId={Bound} onlineBridges={Online} — bound bridge not connected; rebind required",
                userId, plugin, operation, connectionRef ?? "(none)", targetBridgeId,
                string.Join(",", userBridges.Select(b => b.BridgeId)));
            return BridgeOfflineResult(targetBridgeId, connectionRef, userId);
        }

        var execId = Guid.NewGuid().ToString("N");
        // RunContinuationsAsynchronously keeps the awaiting caller's continuation off the bridge
        // receive loop. That loop calls TrySetResult, and running the caller inline there would
        // stall later frames from this bridge.
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The pending entry is registered before the frame is sent, so a result that arrives
        // immediately still finds its execId.
        _pendingExecs[execId] = tcs;
        try
        {
            await _provisioner.SendToBridgeAsync(bridge, new
            {
                type = "bridge_plugin_op", execId, plugin, operation, paramsJson, connectionRef,
            });

            // A timeout surfaces as TimeoutException and becomes null below. Cancelling ct instead
            // throws OperationCanceledException to the caller. Either way the finally removes the
            // pending entry.
            return await tcs.Task.WaitAsync(BridgeExecTimeout, ct);
        }
        catch (TimeoutException)
        {
            _logger.LogWarning("bridge_plugin_op {ExecId} ({Plugin}/{Op}) to bridge {BridgeId} timed out",
                execId, plugin, operation, bridge.Id);
            return null;
        }
        finally
        {
            // This always removes the entry, so a late bridge_plugin_result for an abandoned
            // execId finds nothing and is dropped in HandleBridgeExecResult.
            _pendingExecs.TryRemove(execId, out _);
        }
    }

    /// <summary>
    /// Resolve the awaiting caller for a bridge_plugin_op by execId. The bridge
    /// serialises the result envelope object in place of the opaque resultJson; we clone
    /// the root and hand it to the caller for faithful pass-through.
    /// </summary>
    private void HandleBridgeExecResult(JsonElement root)
    {
        var execId = root.TryGetProperty("execId", out var e) ? e.GetString() : null;
        // A result frame with no execId, or an empty one, is ignored rather than matched.
        if (string.IsNullOrEmpty(execId)) return;
        // TryRemove lets only one frame resolve a given execId, even if duplicates arrive. Clone
        // is required because the JsonDocument behind root is disposed when HandleMessageAsync
        // returns.
        if (_pendingExecs.TryRemove(execId, out var tcs))
            tcs.TrySetResult(root.Clone());
    }

    /// <summary>
    /// The bound bridge is OFFLINE (not connected anywhere for this user). Build a
    /// BRIDGE_OFFLINE envelope naming the bound id and the user's other online bridges so the
    /// agent can self-heal with sql_explorer_db_rebind_connection. Never returns success.
    /// </summary>
    private JsonElement BridgeOfflineResult(string boundBridgeId, string? connectionRef, string userId)
    {
        // Lists the user's other online bridge identities, matched case-insensitively with
        // duplicates removed, so racing sockets of one identity are named once.
        var other = _bridges.Values
            .Where(b => b.UserId == userId && !string.IsNullOrWhiteSpace(b.BridgeId)
                        && !string.Equals(b.BridgeId, boundBridgeId, StringComparison.OrdinalIgnoreCase))
            .Select(b => b.BridgeId)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var msg = BuildOfflineRebindMessage(boundBridgeId, connectionRef, other);
        // The envelope is serialized straight to a JsonElement so the caller receives the same
        // shape as a bridge result.
        return JsonSerializer.SerializeToElement(new { status = "error", code = "BRIDGE_OFFLINE", message = msg });
    }

    /// <summary>
    /// Deterministic, actionable BRIDGE_OFFLINE message. It NAMES the ORPHANED bound
    /// bridge, tells the agent it MUST rebind, gives the EXACT rebind command, and
    /// lists the online bridges — so the agent SELF-HEALS instead of asking the user.
    /// The wording is load-bearing: agents read 'error.message' as a set of concrete
    /// instructions, and 'start that bridge' alone is not one of them.
    /// </summary>
    internal static string BuildOfflineRebindMessage(
        string boundBridgeId, string? connectionRef, IReadOnlyList<string> onlineBridgeIds)
    {
        // With no connection name, the text reads "This connection" and the rebind command shows
        // the placeholder "<name>".
        var name = string.IsNullOrWhiteSpace(connectionRef) ? "This connection" : $"Connection '{connectionRef}'";
        var refArg = string.IsNullOrWhiteSpace(connectionRef) ? "<name>" : connectionRef;
        if (onlineBridgeIds.Count > 0)
        {
            // The first online bridge is offered in the exact command, and every online id is
            // listed after it.
            return $"{name} is bound to bridge {boundBridgeId}, which is offline. " +
                   $"Rebind it to an online bridge — sql_explorer_db_rebind_connection(connection='{refArg}', bridge='{onlineBridgeIds[0]}') " +
                   $"(or omit 'bridge' to make it unbound, so it follows whichever of your bridges is online). " +
                   $"Online now: {string.Join(", ", onlineBridgeIds)}.";
        }
        return $"{name} is bound to bridge {boundBridgeId}, which is offline, and no other bridge of yours is online. " +
               $"Start that bridge, or once another is online rebind via sql_explorer_db_rebind_connection.";
    }

    // UC2 §29 — a bridge-supplied signing key is no longer accepted; the key assigned
    // by the server during the connect handshake is authoritative, so this is only logged.
    private void HandleRegisterSigningKey(BridgeConnection connection, JsonElement root)
    {
        _logger.LogDebug("Bridge {BridgeId} sent register_signing_key — ignoring; server-assigned key is authoritative", connection.Id);
    }

    /// <summary>
    /// Reconnect-supersedes-holder: a reconnect under the SAME derived
    /// stable identity (BridgeIdentity.Derive(clientId, bridgeId)) is a NEWER instance of the
    /// existing bridge and takes over. Returns true only when the newcomer is genuinely
    /// STALE — its enrollment epoch is strictly older than the live connection's; the
    /// caller then closes with POLICY_VIOLATION instead of evicting the holder.
    /// </summary>
    internal static bool ShouldRefuseStaleNewcomer(long newcomerEpoch, long liveEpoch)
        // A STALE newcomer must NOT evict the established holder (the kicker could be
        // the attacker). Equal epochs (including first-connect 0) take over.
        => newcomerEpoch < liveEpoch;

    internal static long ParseEpoch(string? raw)
    {
        if (!long.TryParse(raw, out var epoch) || epoch <= 0) return 0;
        return epoch;
    }

    private void EvictStaleBridges(object? state)
    {
        // A tick already queued when Dispose runs sees the flag and returns without touching
        // connections.
        if (_disposed) return;

        var now = DateTime.UtcNow;
        var timeout = TimeSpan.FromSeconds(StaleBridgeTimeoutSeconds);

        // Enumerating a ConcurrentDictionary while handshakes add or remove entries does not
        // throw. This sweep only aborts; removal and agent cleanup happen in each connection's own
        // finally when its receive loop fails.
        foreach (var (id, bridge) in _bridges)
        {
            // A bridge is stale if its last heartbeat (or connect time if no heartbeat
            // received yet) is older than the timeout.
            var lastActivity = bridge.LastHeartbeat ?? bridge.ConnectedAt;
            // For example, a last heartbeat 100s ago is over the 90s threshold and gets aborted;
            // one at exactly 90s is kept.
            if (now - lastActivity <= timeout) continue;

            _logger.LogWarning("Evicting stale bridge {BridgeId} — no heartbeat for {Elapsed}s (threshold={Threshold}s)",
                id, (int)(now - lastActivity).TotalSeconds, StaleBridgeTimeoutSeconds);

            try
            {
                // Abort is the only true mitigation for a stale bridge (UncloseableSslStream
                // means a graceful close will never complete on a dead TCP stream).
                bridge.WebSocket.Abort();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Error aborting stale bridge {BridgeId}", id);
            }
        }

        // Belt-and-braces:
        // clean up mapping + tracking rows for any agent that has no live bridge.
        var liveAgentIds = new HashSet<string>();
        foreach (var bridge in _bridges.Values)
        {
            foreach (var agentId in bridge.RegisteredAgentIds.Keys)
            {
                liveAgentIds.Add(agentId);
            }
        }
        // The sweep task is discarded because a timer callback cannot await. Its failures are not
        // observed here.
        _ = _focusHandler.SweepOrphanedMappingsAsync(liveAgentIds);
    }

    /// <summary>
    /// Number of active bridge connections.
    /// </summary>
    public int ConnectionCount => _bridges.Count;

    public void Dispose()
    {
        // The flag is set before the timer is disposed, so a callback already running or queued
        // exits early.
        _disposed = true;
        _staleBridgeTimer.Dispose();
        // Dispose the batcher's timer so it doesn't keep firing against
        // a disposed handler. Batcher was injected as a singleton but the
        // SHUTDOWN path needs to release the timer explicitly.
        _inferenceEventBatcher.Dispose();
        GC.SuppressFinalize(this);
    }
}
