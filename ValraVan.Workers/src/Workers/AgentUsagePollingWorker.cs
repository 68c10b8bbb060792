/*
 * Turns each agent's usage quota into its lending state once per pass. A borrowable agent whose
 * remaining calls reached zero or below is made unborrowable with AutoOptedOut set. Only that flag
 * lets a later pass, once ResetAt has passed, lend the agent again.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ValraVan.Application.Abstractions;
using ValraVan.Workers;

namespace ValraVan.Application.Pipeline.Workers;

/// <summary>Settings of <see cref="AgentUsagePollingWorker"/> (<c>AgentUsagePolling</c>).</summary>
public sealed class AgentUsagePollingOptions
{
    public bool Enabled { get; set; } = true;
    public int IntervalSeconds { get; set; } = 60;
}

/// <summary>
/// Applies each registered agent's usage quota to its lending: an agent whose remaining calls ran out
/// is opted out of borrowing, and one opted out that way is lent again once its quota resets.
/// </summary>
public sealed class AgentUsagePollingWorker(
    IServiceScopeFactory scopes, IOptions<AgentUsagePollingOptions> options, ILogger<AgentUsagePollingWorker> logger)
    : ScopedIntervalWorker(scopes, logger)
{
    private readonly AgentUsagePollingOptions _options = options.Value;

    protected override bool Enabled => _options.Enabled;

    protected override TimeSpan Interval => TimeSpan.FromSeconds(Math.Max(1, _options.IntervalSeconds));

    protected internal override async Task RunOnceAsync(IServiceProvider services, CancellationToken ct)
    {
        var registry = services.GetRequiredService<IAgentRegistry>();
        var now = DateTime.UtcNow;
        foreach (var agent in await registry.GetAllAsync(ct).ConfigureAwait(false))
        {
            var quota = agent.UsageQuota;
            // Agents without a quota are never touched.
            if (quota is null) continue;

            if (quota.AutoOptedOut && quota.ResetAt is { } reset && reset <= now)
            {
                // Lending resumes with a freshly constructed quota in place of the exhausted one.
                await registry.UpdateBorrowableAsync(agent.AgentId, true, new AgentUsageQuota(), ct).ConfigureAwait(false);
                Logger.LogInformation("Agent {AgentId} quota reset; lending resumed", agent.AgentId);
            }
            else if (!quota.AutoOptedOut && agent.Borrowable && quota.RemainingCalls is <= 0)
            {
                // ResetAt is carried over because the reset branch needs it; with a null ResetAt
                // the agent stays opted out.
                await registry.UpdateBorrowableAsync(agent.AgentId, false,
                    new AgentUsageQuota { RemainingCalls = quota.RemainingCalls, ResetAt = quota.ResetAt, AutoOptedOut = true }, ct).ConfigureAwait(false);
                Logger.LogInformation("Agent {AgentId} quota exhausted until {ResetAt}; opted out of lending", agent.AgentId, quota.ResetAt);
            }
        }
    }
}
