using System.Collections.Concurrent;
using ValraVan.Acp;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure.Providers.Acp;

/// <summary>
/// Manages a pool of ACP agent processes. Keeps one process per host and port.
/// </summary>
public class AcpConnectionPool : IAsyncDisposable
{
    private readonly ConcurrentDictionary<string, AcpPoolEntry> _pool = new();
    private readonly AcpProviderSettings _settings;
    private readonly ILogger<AcpConnectionPool> _logger;

    public AcpConnectionPool(
        IOptions<AgentProviderOptions> options,
        ILogger<AcpConnectionPool> logger)
    {
        _settings = options?.Value.Acp ?? new AcpProviderSettings();
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Gets or creates an ACP client for the given agent, starts the process, and initializes.
    /// </summary>
    public virtual async Task<AcpClient> GetOrCreateAsync(
        string host,
        int port,
        CancellationToken ct)
    {
        // Entries are keyed by "host:port"; the key only selects the slot, since every process is
        // started from the same configured binary and arguments.
        var key = $"{host}:{port}";

        // Check-then-create is not locked, so concurrent callers may each start a process; TryAdd
        // below keeps exactly one.
        if (_pool.TryGetValue(key, out var existing))
        {
            if (existing.Client.IsConnected)
                return existing.Client;

            // The pooled process has exited; drop it so a new one is started below.
            if (_pool.TryRemove(new KeyValuePair<string, AcpPoolEntry>(key, existing)))
            {
                try { await existing.Client.DisposeAsync().ConfigureAwait(false); } catch { /* ignore */ }
            }
        }

        // The process's stderr lines are forwarded to debug logging.
        var client = CreateClient();
        try
        {
            await client.ConnectAsync(ct).ConfigureAwait(false);

            var initResult = await client.InitializeAndIdentifyAsync(ct).ConfigureAwait(false);
            var entry = new AcpPoolEntry(client, initResult);
            // Only a fully started and initialized client enters the pool, so a failed start never
            // leaves a dead entry behind.
            if (_pool.TryAdd(key, entry))
                return client;
        }
        catch
        {
            // The half-started process is disposed before rethrowing so it is not left running.
            try { await client.DisposeAsync().ConfigureAwait(false); } catch { /* ignore */ }
            throw;
        }

        // Another caller connected first; use its client.
        try { await client.DisposeAsync().ConfigureAwait(false); } catch { /* ignore */ }
        // Reached only when TryAdd lost, so the winner's entry is present unless the pool has been
        // disposed in between.
        return _pool[key].Client;
    }

    /// <summary>
    /// Returns the session ID for the given agent, or null if no session exists.
    /// </summary>
    public virtual string? GetSessionId(string host, int port)
    {
        var key = $"{host}:{port}";
        return _pool.TryGetValue(key, out var entry) ? entry.SessionId : null;
    }

    /// <summary>
    /// Stores the session ID for the given agent.
    /// </summary>
    public virtual void SetSessionId(string host, int port, string sessionId)
    {
        var key = $"{host}:{port}";
        // Has no effect when no entry exists for the key.
        if (_pool.TryGetValue(key, out var entry))
            entry.SessionId = sessionId;
    }

    private void OnLogLine(string line)
    {
        _logger.LogDebug("ACP agent stderr: {Line}", line);
    }

    /// <summary>A client over a new stdio process of the configured command and arguments.</summary>
    private AcpClient CreateClient() => new(
        new StdioAcpTransport(_settings.Command ?? string.Empty, _settings.Args, _settings.WorkingDirectory, onStandardError: OnLogLine),
        _logger);

    /// <summary>
    /// Probes whether an ACP agent is reachable on the given host and port.
    /// </summary>
    public virtual async Task<bool> ProbeAsync(string host, int port, CancellationToken ct)
    {
        var key = $"{host}:{port}";
        var probeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The three-second limit covers the handshake with a freshly started process.
        probeCts.CancelAfter(TimeSpan.FromSeconds(3));

        // A pooled client counts as reachable while its process runs; it is never disposed here,
        // so a failed probe leaves the entry in the pool.
        if (_pool.TryGetValue(key, out var entry))
            return entry.Client.IsConnected;

        // No pooled connection: try to start the binary and get an initialize answer.
        var client = CreateClient();
        try
        {
            // A probe always starts its own throwaway process, which the finally block disposes
            // whether the handshake succeeds or fails.
            await client.ConnectAsync(probeCts.Token).ConfigureAwait(false);
            await client.InitializeAsync(probeCts.Token).ConfigureAwait(false);
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            try { await client.DisposeAsync().ConfigureAwait(false); } catch { /* ignore */ }
        }
    }

    /// <summary>
    /// Shuts down all pooled ACP agent processes.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Disposal failures are swallowed so one bad process does not stop the others from
        // shutting down.
        foreach (var entry in _pool.Values)
        {
            try { await entry.Client.DisposeAsync().ConfigureAwait(false); }
            catch { /* ignore */ }
        }
        _pool.Clear();
    }

    private sealed class AcpPoolEntry
    {
        public AcpClient Client { get; }
        public AcpAgentIdentity InitResult { get; }
        public string? SessionId { get; set; }

        public AcpPoolEntry(AcpClient client, AcpAgentIdentity initResult)
        {
            Client = client;
            InitResult = initResult;
        }
    }
}
