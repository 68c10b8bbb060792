/*
 * Runs driven focus cursors over ACP when no in-process provider can. Each pass walks the
 * configured tenant's visible foci and their cursors, and skips those that are claimed, inactive
 * or served in-process. It claims a cursor by writing it back with a fresh run id, prompts the
 * agent, and completes the cursor through the cursor-update handler. Claimed cursors run one after
 * another, so a long prompt delays the rest of the pass.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ValraVan.Acp;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Focus;
using ValraVan.Application.Abstractions.Handlers;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Plugin.Abstractions;
using ValraVan.SharedKernel;

namespace ValraVan.Workers;

/// <summary>Settings of <see cref="AgentRunnerWorker"/> (<c>Workers:AgentRunner</c>).</summary>
public sealed class AgentRunnerOptions
{
    /// <summary>The tenant whose foci are scanned; set from the workspace tenant.</summary>
    public string TenantId { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public int IntervalSeconds { get; set; } = 15;
}

/// <summary>
/// Runs the driven cursors no in-process provider took: each pass looks for Active, unclaimed cursors
/// whose provider is missing or unavailable here, claims one by stamping a run id, sends its
/// instruction as a prompt to the agent's ACP endpoint (from the agent registry) and completes the
/// cursor with the answer or the error.
/// </summary>
public sealed class AgentRunnerWorker(
    IServiceScopeFactory scopes, IOptions<AgentRunnerOptions> options, ILogger<AgentRunnerWorker> logger)
    : ScopedIntervalWorker(scopes, logger)
{
    private const string RunnerUser = "agent-runner";
    private readonly AgentRunnerOptions _options = options.Value;

    protected override bool Enabled => _options.Enabled;

    protected override TimeSpan Interval => TimeSpan.FromSeconds(Math.Max(1, _options.IntervalSeconds));

    protected internal override async Task RunOnceAsync(IServiceProvider services, CancellationToken ct)
    {
        // The tenant defaults to empty, so until it is set every pass returns without touching any
        // cursor.
        if (string.IsNullOrEmpty(_options.TenantId)) return;
        var foci = services.GetRequiredService<IFocusRegistry>();
        var cursors = services.GetRequiredService<IFocusCursorStore>();
        var agents = services.GetRequiredService<IAgentRegistry>();
        var providers = services.GetServices<IAgentProvider>().ToList();
        var scope = new ScopeContext { TenantId = _options.TenantId, UserId = RunnerUser };

        foreach (var focusKey in await foci.GetVisibleSlugs(scope, ct).ConfigureAwait(false))
        {
            foreach (var (agentId, json) in await cursors.GetAllCursorsAsync(focusKey, ct).ConfigureAwait(false))
            {
                var cursor = JsonSerializer.Deserialize<FocusCursorData>(json, SafeJson.CamelCase);
                // Skips cursors without a driver, cursors whose driver already holds a run id, and
                // cursors not in status Active. Also skips cursors driven by provider id "bridge"
                // in any casing, or whose provider is registered and reports itself available
                // here.
                if (cursor?.Driver is not { RunId: null } driver || cursor.Status != "Active"
                    || string.Equals(driver.ProviderId, "bridge", StringComparison.OrdinalIgnoreCase)
                    || await RunsInProcessAsync(providers, driver.ProviderId, ct).ConfigureAwait(false))
                {
                    continue;
                }

                var connection = (await agents.GetAsync(cursor.AgentId, ct).ConfigureAwait(false))?.Connection;
                // Only agents registered with both an ACP host and port are reached; the others
                // stay unclaimed and are checked again on the next pass.
                if (connection is not { AcpHost: { } host, AcpPort: { } port }) continue;

                driver.RunId = Guid.NewGuid().ToString("N");
                var claimed = await cursors.SetCursorJsonIfRunIdNullAsync(
                    focusKey, agentId, JsonSerializer.Serialize(cursor, SafeJson.CamelCase), ct).ConfigureAwait(false);
                // The new run id exists only in the local copy until the store accepts the write;
                // when the store returns false, the cursor is not run.
                if (claimed) await RunAsync(services, focusKey, cursor.AgentId, driver, host, port, ct).ConfigureAwait(false);
            }
        }
    }

    private static async Task<bool> RunsInProcessAsync(List<IAgentProvider> providers, string providerId, CancellationToken ct)
    {
        var provider = providers.FirstOrDefault(p => p.ProviderId == providerId);
        // A provider id with no registered provider means there is no in-process runner, so this
        // worker takes the cursor. An availability check that throws anything other than
        // cancellation counts as unavailable.
        if (provider is null) return false;
        try { return await provider.IsAvailableAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { return false; }
    }

    private async Task RunAsync(IServiceProvider services, string focusKey, string agentId, CursorDriverConfig driver,
        string host, int port, CancellationToken ct)
    {
        string? synthesis = null, error = null;
        int? toolCalls = null, tokens = null;
        // TimeoutMs bounds the whole exchange from connect to answer; the linked token also stops
        // it when the host shuts down.
        using var timeout = new CancellationTokenSource(driver.TimeoutMs);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token, ct);
        try
        {
            await using var client = new AcpClient(new TcpAcpTransport(host, port), Logger);
            await client.ConnectAsync(linked.Token).ConfigureAwait(false);
            await client.InitializeAsync(linked.Token).ConfigureAwait(false);
            var session = await client.NewSessionAsync(Environment.CurrentDirectory, [], linked.Token).ConfigureAwait(false);
            var result = await client.PromptAsync(session.SessionId, driver.Instruction, linked.Token).ConfigureAwait(false);
            (synthesis, error, toolCalls, tokens) = (result.Text, result.Error, result.ToolCallCount, result.InputTokens + result.OutputTokens);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Cancellation while the host token is still live came from the timeout, so it is
            // recorded as the error. A host shutdown instead propagates, and no completion is
            // sent.
            error = "Timed out";
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.LogWarning(ex, "ACP run of agent {AgentId} on focus {FocusKey} failed", agentId, focusKey);
            error = ex.Message;
        }

        // Reached after success, timeout or failure, using the host token rather than the expired
        // timeout token. The cursor is completed with the answer text, tool-call count and input
        // plus output tokens, or with the error.
        await services.GetRequiredService<ICursorUpdateCommandHandler>().HandleAsync(new CursorUpdateRequest(
            FocusKey: focusKey, Op: "complete_cursor", AgentId: agentId, Synthesis: synthesis,
            CompletionError: error, ToolCallCount: toolCalls, TokensUsed: tokens), ct).ConfigureAwait(false);
    }
}
