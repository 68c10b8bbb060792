using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Application.DTOs;
using ValraVan.Application.Interfaces;
using ValraVan.Domain.Entities;
using ValraVan.SharedKernel;

namespace ValraVan.Api.WebSocket;

/// <summary>
/// Handles WebSocket connections for real-time sync from daemons.
/// <para>
/// <b>Multi-replica architecture:</b> This handler manages connections on a single server instance.
/// </para>
/// <para>
/// SF-A003: In-memory connection tracking works for single-replica deployments.
/// </para>
/// <para>
/// Protocol:
/// - Client connects to /api/ws/sync with Authorization header
/// - Server sends "ping" every 30s to detect dead connections
/// - Client sends "pong" in response
/// - Client sends "captures" array to upload captures
/// - Server sends "sync_ack" with synced capture IDs
/// - Server sends "focus_update" when a focus/goal is updated elsewhere
/// </para>
/// </summary>
public class SyncHandler
{
    private readonly ILogger<SyncHandler> _logger;
    private readonly IServiceScopeFactory _scopeFactory;

    /// <summary>
    /// Keyed by a fresh 32-hex-digit GUID per connection, so one user may hold several entries;
    /// per-user counts are always a scan of the values.
    /// </summary>
    private readonly ConcurrentDictionary<string, SyncConnection> _connections = new();

    // Cache session-to-thread mapping for efficiency
    // Key format: "{userId}\0{sessionId}" to scope by user (SF-A002)
    // Capacity limit prevents unbounded memory growth (SF-A001)
    // Value: (threadId, lastAccessTime) - allows LRU eviction (SF-A004)
    private readonly ConcurrentDictionary<string, (string ThreadId, DateTime LastAccess)>
        _sessionThreadCache = new();
    /// <summary>
    /// A user may hold at most this many open sockets; the eleventh connection is closed with
    /// PolicyViolation before it is registered.
    /// </summary>
    private const int MaxConnectionsPerUser = 10; // SF-D001: Per-user connection limit

    // SF-B004: Capacity limits
    private const int MaxSessionThreadCacheSize = 1000;    // Limit cache entries to prevent OOM
    private const int MaxFocusRedisSubscriptions = 500;    // Limit Redis channels (no longer used, Dispatch.IO SSE replaces)
    private const int MaxFocusSubscriptionsPerConnection = 100; // Prevent single connection monopolizing subscriptions

    // Focus sync: goal-{goalId}:{focusId} → set of connection IDs (RETAINED FOR COMPATIBILITY)
    private readonly ConcurrentDictionary<string, HashSet<string>> _focusSubscriptions = new();
    private readonly ConcurrentDictionary<string, bool> _activeRedisChannels = new();

    // Fleet dashboard: fleet:realtime:{userId} → track active subscriptions (RETAINED FOR COMPATIBILITY)
    private readonly ConcurrentDictionary<string, bool> _activeFleetChannels = new();
    private const string FleetChannelPrefix = "fleet:realtime:";

    // SF-B003: Message size limit to prevent DoS via memory exhaustion
    private const int MaxMessageSize = 1024 * 1024; // 1MB
    private const int MaxCapturesPerMessage = 200; // SF-B004: Validate array size

    public SyncHandler(
        ILogger<SyncHandler> logger,
        IServiceScopeFactory scopeFactory)
    {
        _logger = logger;
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// Handle a WebSocket connection for sync.
    /// </summary>
    public async Task HandleAsync(HttpContext context, System.Net.WebSockets.WebSocket webSocket, string userId)
    {
        // SF-D001: Enforce per-user connection limit
        var existingConnections = _connections.Values.Count(c => c.UserId == userId);
        // The check and the insert below are not atomic, so two connects for the same user can
        // both pass here; the recount after insert catches that.
        if (existingConnections >= MaxConnectionsPerUser)
        {
            _logger.LogWarning(
                "User {UserId} exceeded max WebSocket connections ({Max}), rejecting",
                userId, MaxConnectionsPerUser);
            await webSocket.CloseAsync(
                WebSocketCloseStatus.PolicyViolation,
                "Maximum connections per user exceeded",
                CancellationToken.None);
            return;
        }

        var connectionId = Guid.NewGuid().ToString("N");
        var connection = new SyncConnection(connectionId, userId, webSocket);
        // Registering before the recount is what lets concurrent connects see each other; with 10
        // already open and two arriving at once, both recount 12 and both are rejected, never
        // admitting an eleventh.
        _connections[connectionId] = connection;

        // SF-A001: Double-check after insert to prevent race condition
        existingConnections = _connections.Values.Count(c => c.UserId == userId);
        // Strictly greater than, because this count already includes the connection just inserted;
        // 10 including this one is allowed.
        if (existingConnections > MaxConnectionsPerUser)
        {
            _connections.TryRemove(connectionId, out _);
            _logger.LogWarning(
                "User {UserId} concurrent connection race detected, rejecting",
                userId);
            await webSocket.CloseAsync(
                WebSocketCloseStatus.PolicyViolation,
                "Maximum connections per user exceeded",
                CancellationToken.None);
            return;
        }

        _logger.LogInformation("Sync connection {ConnectionId} established for user {UserId}",
            connectionId, userId);

        // Subscribe to fleet realtime updates
        await SubscribeFleetAsync(userId);

        try
        {
            // The inner catch blocks swallow every receive failure so that the finally block
            // always unregisters the connection and disposes its send lock.
            try
            {
                await ReceiveMessagesAsync(connection, context.RequestAborted);
            }
            catch (WebSocketException ex) when (ex.WebSocketErrorCode == WebSocketError.ConnectionClosedPrematurely)
            {
                _logger.LogDebug("Connection {ConnectionId} closed prematurely", connectionId);
            }
            catch (OperationCanceledException)
            {
                _logger.LogDebug("Connection {ConnectionId} cancelled", connectionId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling sync connection {ConnectionId}", connectionId);
            }
        }
        finally
        {
            // TryRemove may find nothing when PingAllAsync already removed and disposed this
            // connection as stale, so the null check avoids a second Dispose.
            _connections.TryRemove(connectionId, out var removedConnection);
            removedConnection?.Dispose();

            // Cleanup focus subscriptions for this connection
            await CleanupFocusSubscriptionsAsync(connectionId);

            _logger.LogInformation("Sync connection {ConnectionId} closed", connectionId);

            // Best-effort close - don't block or throw
            if (webSocket.State == WebSocketState.Open)
            {
                // The close handshake is capped at two seconds; if the peer never answers, the
                // socket is aborted rather than holding this request open.
                using var closeCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                try
                {
                    await webSocket.CloseAsync(
                        WebSocketCloseStatus.NormalClosure,
                        "Closing",
                        closeCts.Token);
                }
                catch (OperationCanceledException)
                {
                    // Timeout - just abort the connection
                    webSocket.Abort();
                }
                catch (WebSocketException)
                {
                    // Client already closed - this is fine
                    webSocket.Abort();
                }
            }
        }
    }

    /// <summary>
    /// Receive and process messages from the WebSocket.
    /// </summary>
    private async Task ReceiveMessagesAsync(SyncConnection connection, CancellationToken ct)
    {
        // Frames arrive in chunks of at most 8 KB and are appended to messageStream until
        // EndOfMessage, so one text message may span many reads.
        var buffer = new byte[8192];
        using var messageStream = new MemoryStream();

        while (connection.WebSocket.State == WebSocketState.Open && !ct.IsCancellationRequested)
        {
            var result = await connection.WebSocket.ReceiveAsync(
                new ArraySegment<byte>(buffer), ct);

            // A Close frame ends the loop without replying; the finally in HandleAsync then sends
            // the close while the state is still CloseReceived-aware, or skips it if not Open.
            if (result.MessageType == WebSocketMessageType.Close)
            {
                _logger.LogDebug("Client requested close for {ConnectionId}", connection.Id);
                return;
            }

            // Binary frames are read and dropped; they neither grow messageStream nor count toward
            // the size limit.
            if (result.MessageType == WebSocketMessageType.Text)
            {
                messageStream.Write(buffer, 0, result.Count);

                // SF-B003: Validate message size to prevent DoS
                if (messageStream.Length > MaxMessageSize)
                {
                    _logger.LogWarning("Message from {ConnectionId} exceeds {MaxSize} bytes, closing connection",
                        connection.Id, MaxMessageSize);
                    await connection.WebSocket.CloseAsync(
                        WebSocketCloseStatus.MessageTooBig,
                        "Message exceeds maximum size",
                        ct);
                    return;
                }

                if (result.EndOfMessage)
                {
                    // GetBuffer avoids copying the stream, but its array can be longer than the
                    // data, so only Length bytes are decoded.
                    var message = Encoding.UTF8.GetString(messageStream.GetBuffer(), 0, (int)messageStream.Length);
                    // Resetting the length reuses the same stream and its capacity for the next
                    // message.
                    messageStream.SetLength(0);

                    // Messages are handled one at a time on the receive loop, so a slow capture
                    // batch delays reading the next frame.
                    await HandleMessageAsync(connection, message);
                }
            }
        }
    }

    /// <summary>
    /// Handle a received message from a daemon.
    /// </summary>
    private async Task HandleMessageAsync(SyncConnection connection, string message)
    {
        try
        {
            using var doc = SafeJson.Parse(message);
            // GetProperty throws KeyNotFoundException when "type" is missing; that lands in the
            // general catch and is logged as an error, not as invalid JSON.
            var type = doc.RootElement.GetProperty("type").GetString();

            switch (type)
            {
                case "captures":
                    await HandleCapturesAsync(connection, doc.RootElement);
                    break;

                case "pong":
                    // Only a pong sets LastPong; a client that never pongs keeps it null and is
                    // never judged stale by PingAllAsync.
                    connection.LastPong = DateTime.UtcNow;
                    _logger.LogDebug("Received pong from {ConnectionId}", connection.Id);
                    break;

                case "subscribe_focus":
                    var subFocusKey = doc.RootElement.TryGetProperty("focusKey", out var fk) ? fk.GetString() : null;
                    if (FocusKeyValidator.IsValid(subFocusKey))
                    {
                        await SubscribeFocusAsync(connection.Id, subFocusKey!);
                    }
                    break;

                case "unsubscribe_focus":
                    var unsubFocusKey = doc.RootElement.TryGetProperty("focusKey", out var ufk) ? ufk.GetString() : null;
                    if (FocusKeyValidator.IsValid(unsubFocusKey))
                    {
                        await UnsubscribeFocusAsync(connection.Id, unsubFocusKey!);
                    }
                    break;

                default:
                    _logger.LogDebug("Unknown message type {Type} from {ConnectionId}", type, connection.Id);
                    break;
            }
        }
        catch (JsonException ex)
        {
            // SF-B004: Separate parse errors from persistence errors for easier debugging
            _logger.LogWarning(ex, "Invalid JSON from {ConnectionId} (length={Length})",
                connection.Id, message.Length);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling message from {ConnectionId}", connection.Id);
        }
    }

    /// <summary>
    /// Handle captures uploaded from daemon.
    /// </summary>
    private async Task HandleCapturesAsync(SyncConnection connection, JsonElement root)
    {
        // Validate captures array exists
        if (!root.TryGetProperty("captures", out var capturesArray))
        {
            _logger.LogWarning("Missing captures array from {ConnectionId}", connection.Id);
            return;
        }

        // SF-B004: Validate array size to prevent memory exhaustion from large batches
        if (capturesArray.GetArrayLength() > MaxCapturesPerMessage)
        {
            _logger.LogWarning(
                "Capture batch from {ConnectionId} exceeds limit ({Count} > {Max})",
                connection.Id, capturesArray.GetArrayLength(), MaxCapturesPerMessage);
            return;
        }

        // Every capture with a non-empty id is acknowledged, including those later skipped for no
        // session, thread failure, unmapped type or failed persistence.
        var ids = new List<string>();
        int processedCount = 0;

        // One DI scope covers the whole batch so all captures share the same scoped thread service
        // instance.
        using var scope = _scopeFactory.CreateScope();
        var threadService = scope.ServiceProvider.GetRequiredService<IAgentThreadService>();

        foreach (var capture in capturesArray.EnumerateArray())
        {
            try
            {
                var id = capture.TryGetProperty("id", out var idProp) ? idProp.GetString() : null;
                // Captures without an id are dropped silently and are not acknowledged.
                if (string.IsNullOrEmpty(id)) continue;

                ids.Add(id);

                // Extract capture fields
                var agentType = capture.TryGetProperty("agentType", out var at) ? at.GetString() ?? "claude-code" : "claude-code";
                var sessionId = capture.TryGetProperty("sessionId", out var si) ? si.GetString() ?? "" : "";
                // GetInt32 throws if "type" is not a number; the per-capture catch logs it, but
                // the id was already added and is still acknowledged.
                var captureType = capture.TryGetProperty("type", out var ct) ? ct.GetInt32() : 0;
                var toolName = capture.TryGetProperty("toolName", out var tn) ? tn.GetString() : null;
                var toolInput = capture.TryGetProperty("toolInput", out var ti) ? ti.GetRawText() : null;
                var promptText = capture.TryGetProperty("promptText", out var pt) ? pt.GetString() : null;
                var transcriptPath = capture.TryGetProperty("transcriptPath", out var tp) ? tp.GetString() : null;
                var responseText = capture.TryGetProperty("responseText", out var rt) ? rt.GetString() : null;

                if (string.IsNullOrEmpty(sessionId))
                {
                    _logger.LogDebug("Skipping capture {Id} - no session ID", id);
                    continue;
                }

                // Get or create thread for this session
                var threadId = await GetOrCreateThreadIdAsync(
                    threadService, agentType, sessionId, connection.UserId);

                // A null here means the thread lookup threw; the capture is skipped but its id
                // stays in the ack list.
                if (string.IsNullOrEmpty(threadId))
                {
                    _logger.LogWarning("Failed to get/create thread for session {SessionId}", sessionId);
                    continue;
                }

                // Map capture to thread change
                var changeRequest = MapCaptureToChange(
                    threadId, captureType, toolName, toolInput, promptText, responseText);

                if (changeRequest is not null)
                {
                    var result = await threadService.UpsertChangeAsync(changeRequest);
                    if (result.IsSuccess)
                    {
                        processedCount++;
                        _logger.LogDebug("Persisted capture {Id} (type={CaptureType}) to thread {ThreadId}",
                            id, captureType, threadId);
                    }
                    else
                    {
                        _logger.LogWarning("Failed to persist capture {Id}: {Error}",
                            id, result.Error.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to process capture from {ConnectionId}", connection.Id);
            }
        }

        // Send acknowledgment (always ack, even if some failed to process)
        if (ids.Count > 0)
        {
            await SendMessageAsync(connection, new { type = "sync_ack", capturedIds = ids });
            _logger.LogInformation("Acknowledged {Count} captures ({Processed} persisted) from {ConnectionId}",
                ids.Count, processedCount, connection.Id);
        }
    }

    /// <summary>
    /// Get or create thread ID for a session.
    /// Uses cached mapping (scoped by user) or creates/finds thread via service.
    /// </summary>
    private async Task<string?> GetOrCreateThreadIdAsync(
        IAgentThreadService threadService,
        string agentType,
        string sessionId,
        string userId)
    {
        // SF-A002: Scope cache key by user to prevent cross-tenant data leakage
        var cacheKey = $"{userId}\0{sessionId}";

        // Check cache first
        if (_sessionThreadCache.TryGetValue(cacheKey, out var cached))
        {
            // SF-A004: Update access time for LRU eviction
            _sessionThreadCache[cacheKey] = (cached.ThreadId, DateTime.UtcNow);
            return cached.ThreadId;
        }

        // Get or create thread for this session and user
        try
        {
            var thread = await threadService.GetOrCreateThreadAsync(new GetOrCreateThreadRequest
            {
                AgentType = agentType,
                AgentSessionId = sessionId,
                ProjectPath = "synced-via-proxy",
                UserId = userId
            });

            // SF-A001: Capacity guard - evict oldest entries if at limit
            if (_sessionThreadCache.Count >= MaxSessionThreadCacheSize)
            {
                // Remove oldest half of entries to make room for new ones
                var toRemove = _sessionThreadCache
                    .OrderBy(kvp => kvp.Value.LastAccess)
                    .Take(MaxSessionThreadCacheSize / 2)
                    .Select(kvp => kvp.Key)
                    .ToList();

                foreach (var key in toRemove)
                {
                    _sessionThreadCache.TryRemove(key, out _);
                }
            }

            // Cache for future lookups with LRU timestamp
            _sessionThreadCache[cacheKey] = (thread.Id, DateTime.UtcNow);
            _logger.LogDebug("Created/found thread {ThreadId} for session {SessionId}", thread.Id, sessionId);

            return thread.Id;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get/create thread for session {SessionId}", sessionId);
            return null;
        }
    }

    /// <summary>
    /// Map a WebSocket capture to an UpsertThreadChangeRequest.
    /// Returns null if the capture cannot be converted (e.g., a tool capture without a tool name).
    /// </summary>
    private static UpsertThreadChangeRequest? MapCaptureToChange(
        string threadId,
        int captureType,
        string? toolName,
        string? toolInput,
        string? promptText,
        string? responseText)
    {
        var request = new UpsertThreadChangeRequest
        {
            ThreadId = threadId
        };

        switch (captureType)
        {
            // Prompts are cut to 2000 characters plus "...", so stored content can be up to 2003
            // characters; a null prompt stays null.
            case 1: // UserPrompt (Question) - use ChangeType.Prompt not Insight
                request.Type = ChangeType.Prompt;
                request.Content = promptText?.Length > 2000
                    ? promptText[..2000] + "..."
                    : promptText;
                return request;

            // Replies are cut at 5000 characters plus "..." in the same way.
            case 2: // AssistantResponse (Message) - use ChangeType.Summary not Insight
                request.Type = ChangeType.Summary;
                request.Content = responseText?.Length > 5000
                    ? responseText[..5000] + "..."
                    : responseText;
                return request;

            case 0: // ToolCompleted
            // Any unknown capture type is treated as a completed tool call, so it is stored only
            // when a tool name is present.
            default:
                // Extract tool info
                if (string.IsNullOrEmpty(toolName))
                    return null;

                request.ToolName = toolName;

                switch (toolName)
                {
                    case "Write":
                    case "Edit":
                        request.Type = ChangeType.Code;
                        try
                        {
                            if (!string.IsNullOrEmpty(toolInput))
                            {
                                using var inputDoc = SafeJson.Parse(toolInput);
                                if (inputDoc.RootElement.TryGetProperty("file_path", out var fp))
                                    request.FilePath = fp.GetString();

                                if (inputDoc.RootElement.TryGetProperty("old_string", out var oldStr) &&
                                    inputDoc.RootElement.TryGetProperty("new_string", out var newStr))
                                {
                                    var oldContent = oldStr.GetString() ?? "";
                                    var newContent = newStr.GetString() ?? "";
                                    // Line counts come only from the difference in newline counts:
                                    // replacing 3 lines with 5 gives LinesAdded 2 and LinesRemoved
                                    // 0, and an equal-length edit counts 0 both ways.
                                    request.LinesAdded = Math.Max(0,
                                        newContent.Count(c => c == '\n') - oldContent.Count(c => c == '\n'));
                                    request.LinesRemoved = Math.Max(0,
                                        oldContent.Count(c => c == '\n') - newContent.Count(c => c == '\n'));
                                    // Each side of the diff keeps at most 200 characters and
                                    // always gets "..." appended, even when nothing was cut.
                                    request.Diff = $"-{oldContent[..Math.Min(200, oldContent.Length)]}...\n+{newContent[..Math.Min(200, newContent.Length)]}...";
                                }
                            }
                        }
                        catch (JsonException) { }
                        break;

                    case "Bash":
                        request.Type = ChangeType.Command;
                        try
                        {
                            if (!string.IsNullOrEmpty(toolInput))
                            {
                                using var inputDoc = SafeJson.Parse(toolInput);
                                if (inputDoc.RootElement.TryGetProperty("command", out var cmd))
                                {
                                    var cmdStr = cmd.GetString();
                                    request.Content = cmdStr?.Length > 500 ? cmdStr[..500] : cmdStr;
                                }
                            }
                        }
                        catch (JsonException)
                        {
                            // toolInput is non-empty here because the parse that threw ran only
                            // inside the non-empty check.
                            request.Content = toolInput!.Length > 500 ? toolInput[..500] : toolInput;
                        }
                        break;

                    case "Read":
                    case "Glob":
                    case "Grep":
                        // Read operations are typically not changes, but could be insights
                        request.Type = ChangeType.Command; // Track that we read files but don't store much
                        break;

                    default:
                        request.Type = ChangeType.Command;
                        if (!string.IsNullOrEmpty(toolInput))
                            request.Content = toolInput.Length > 500 ? toolInput[..500] : toolInput;
                        break;
                }
                break;
        }

        return request;
    }

    /// <summary>
    /// Subscribe a connection to focus/goal updates.
    /// </summary>
    private Task SubscribeFocusAsync(string connectionId, string focusKey)
    {
        // SF-B005: Focus sync now handled by Dispatch.IO SSE via OutboxPublisher + PostgreSQL LISTEN/NOTIFY
        // Connections subscribe to SSE events via /events/fleet endpoint, not via Redis channels
        _logger.LogDebug("Focus subscribe request from {ConnectionId} for {FocusKey} — now handled by Dispatch.IO SSE",
            connectionId, focusKey);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Unsubscribe a connection from focus/goal updates.
    /// </summary>
    private Task UnsubscribeFocusAsync(string connectionId, string focusKey)
    {
        // SF-B005: Focus sync now handled by Dispatch.IO SSE via OutboxPublisher + PostgreSQL LISTEN/NOTIFY
        // Connections subscribe to SSE events via /events/fleet endpoint, not via Redis channels
        _logger.LogDebug("Focus unsubscribe request from {ConnectionId} for {FocusKey} — now handled by Dispatch.IO SSE",
            connectionId, focusKey);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Clean up all focus subscriptions for a connection.
    /// </summary>
    private Task CleanupFocusSubscriptionsAsync(string connectionId)
    {
        // SF-A003, SF-B005: Clean up focus subscription tracking for this connection
        _focusSubscriptions.TryRemove(connectionId, out _);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Subscribe a connection to fleet-wide realtime updates.
    /// SF-A001: Each WebSocket connection's userId is the authenticated identity from JWT.
    /// Accepts no caller-supplied userId - userId is derived from the authenticated WebSocket connection.
    /// </summary>
    private Task SubscribeFleetAsync(string userId)
    {
        // SF-B005: Fleet realtime updates now handled by Dispatch.IO SSE via OutboxPublisher + PostgreSQL LISTEN/NOTIFY
        // Connections subscribe to SSE events via /events/fleet endpoint, not via Redis channels
        _logger.LogDebug("Fleet subscribe for user {UserId} — now handled by Dispatch.IO SSE", userId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Broadcast focus update to all subscribers.
    /// </summary>
    public async Task NotifyFocusUpdateAsync(string userId, string focusKey, long serverVersion)
    {
        // Focus updates go to every open connection of the user; the per-key subscriptions are not
        // consulted.
        var connections = _connections.Values
            .Where(c => c.UserId == userId)
            .ToList();

        foreach (var connection in connections)
        {
            try
            {
                // A failed send to one connection is logged and does not stop the rest.
                await SendMessageAsync(connection, new
                {
                    type = "focus_update",
                    focusKey = focusKey,
                    serverVersion = serverVersion
                });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to notify {ConnectionId} of focus update", connection.Id);
            }
        }
    }

    /// <summary>
    /// Send a JSON message to a client.
    /// </summary>
    private static async Task SendMessageAsync(SyncConnection connection, object message)
    {
        // This check is not under the lock, so the state can change before SendAsync; callers
        // catch the resulting exception.
        if (connection.WebSocket.State != WebSocketState.Open) return;

        var json = JsonSerializer.Serialize(message);
        var bytes = Encoding.UTF8.GetBytes(json);

        // WebSocket allows only one outstanding send at a time; the lock keeps acks, pings and
        // focus updates from overlapping on one socket.
        await connection.SendLock.WaitAsync();
        try
        {
            await connection.WebSocket.SendAsync(
                new ArraySegment<byte>(bytes),
                WebSocketMessageType.Text,
                endOfMessage: true,
                CancellationToken.None);
        }
        finally
        {
            connection.SendLock.Release();
        }
    }

    /// <summary>
    /// Send ping to all connections. Called by heartbeat timer.
    /// </summary>
    public async Task PingAllAsync()
    {
        var staleConnections = new List<string>();

        foreach (var (id, connection) in _connections)
        {
            // Check for stale connections (no pong for 60s)
            if (connection.LastPong.HasValue &&
                DateTime.UtcNow - connection.LastPong.Value > TimeSpan.FromSeconds(60))
            {
                staleConnections.Add(id);
                continue;
            }

            try
            {
                await SendMessageAsync(connection, new { type = "ping" });
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Ping failed for {ConnectionId}, marking stale", id);
                staleConnections.Add(id);
            }
        }

        // Clean up stale connections
        foreach (var id in staleConnections)
        {
            // TryRemove guards against HandleAsync having already removed this connection, so each
            // connection is disposed once.
            if (_connections.TryRemove(id, out var connection))
            {
                _logger.LogInformation("Removed stale connection {ConnectionId}", id);
                // The send lock is disposed before the close, so a send racing on this connection
                // can fail with ObjectDisposedException.
                connection.Dispose();

                // Best-effort close - ignore errors
                try
                {
                    await connection.WebSocket.CloseAsync(
                        WebSocketCloseStatus.NormalClosure,
                        "Stale",
                        CancellationToken.None);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Failed to close stale connection {ConnectionId}", id);
                }
            }
        }
    }

    /// <summary>
    /// Gets the current number of active connections.
    /// </summary>
    public int ConnectionCount => _connections.Count;
}

/// <summary>
/// Represents a single WebSocket sync connection.
/// </summary>
public class SyncConnection : IDisposable
{
    public string Id { get; }
    public string UserId { get; }
    public System.Net.WebSockets.WebSocket WebSocket { get; }
    public DateTime ConnectedAt { get; } = DateTime.UtcNow;
    public DateTime? LastPong { get; set; }
    /// <summary>
    /// Single-slot semaphore serialising all sends on this socket.
    /// </summary>
    public SemaphoreSlim SendLock { get; } = new(1, 1);

    public SyncConnection(string id, string userId, System.Net.WebSockets.WebSocket webSocket)
    {
        Id = id;
        UserId = userId;
        WebSocket = webSocket;
    }

    public void Dispose()
    {
        SendLock.Dispose();
        GC.SuppressFinalize(this);
    }
}
