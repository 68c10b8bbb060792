/*
 * Routes agent-pool requests to one handler per op, matching the op string case-insensitively.
 * Each handler checks its required fields, calls the injected scheduler, and wraps the scheduler's
 * answer in a typed response inside a Result. The policy op is answered from the configured tier
 * options alone, without calling the scheduler. Any exception thrown while handling is logged and
 * turned into a "pool_error" failure, so callers always receive a Result rather than an exception.
 * The scheduler, options and logger are fixed at construction and are never reassigned.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Models;
using ValraVan.SharedKernel;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>
/// Command handler oriented to managing <b>compute agents</b> (the worker
/// infrastructure of this MCP fleet).
///
/// Acquire a worker agent only when you need to spawn parallel subtasks, then
/// return it. <see cref="AgentPoolRequest.Op"/> = "credits" returns remaining
/// capacity so the caller can fall back to solo execution.
///
/// Supported operations: lease / release / reclaim / credits / pool / policy,
/// over a per-user credit budget.
/// </summary>
public class AgentPoolCommandTool : IAgentPoolCommandHandler
{
    private readonly IAgentPoolScheduler _scheduler;
    private readonly AgentTierOptions _options;
    private readonly ILogger<AgentPoolCommandTool> _logger;

    public AgentPoolCommandTool(
        IAgentPoolScheduler scheduler,
        IOptions<AgentTierOptions> options,
        ILogger<AgentPoolCommandTool> logger)
    {
        _scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler));
        // A null options wrapper or a null Value falls back to a default AgentTierOptions, so the
        // policy op still answers.
        _options = options?.Value ?? new AgentTierOptions();
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<Result<object>> HandleAsync(AgentPoolRequest request, CancellationToken ct)
    {
        // A missing or blank op is rejected before the try block, so it is returned as invalid_op
        // and never logged as an error.
        if (string.IsNullOrWhiteSpace(request.Op))
        {
            return Result<object>.Failure(new Error(
                "invalid_op", "Op is required. Use: lease|release|reclaim|credits|pool|policy"));
        }

        try
        {
            // Lower-casing first lets "LEASE" and "Lease" match the same handler, and any other
            // value falls to the invalid_op failure that lists the accepted ops.
            return request.Op.ToLowerInvariant() switch
            {
                "lease"   => await HandleLeaseAsync(request, ct).ConfigureAwait(false),
                "release" => await HandleReleaseAsync(request, ct).ConfigureAwait(false),
                "reclaim" => await HandleReclaimAsync(request, ct).ConfigureAwait(false),
                "credits" => await HandleCreditsAsync(request, ct).ConfigureAwait(false),
                "pool"    => await HandlePoolAsync(ct).ConfigureAwait(false),
                "policy"  => HandlePolicy(),
                _ => Result<object>.Failure(new Error(
                    "invalid_op", $"Unknown op '{request.Op}'. Use: lease|release|reclaim|credits|pool|policy"))
            };
        }
        catch (Exception ex)
        {
            // Op and user are logged as given, so a failure in an op that needs no user (pool,
            // policy) logs a null UserId.
            _logger.LogError(ex, "Agent pool op '{Op}' failed for user {UserId}", request.Op, request.UserId);
            // The returned message is produced by ExceptionSanitizer.Sanitize rather than taken
            // straight from ex.Message.
            return Result<object>.Failure(new Error("pool_error", ExceptionSanitizer.Sanitize(ex)));
        }
    }

    private async Task<Result<object>> HandleLeaseAsync(AgentPoolRequest request, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.UserId))
        {
            return Result<object>.Failure(new Error(
                "invalid_input", "userId is required for lease"));
        }

        // A null MinRole defaults to "Executor", and a string that does not parse (for example
        // "boss") also falls back to Executor instead of failing the lease.
        var role = Enum.TryParse<CapabilityRole>(request.MinRole ?? "Executor", ignoreCase: true, out var parsed)
            ? parsed
            : CapabilityRole.Executor;

        // A null FocusKey is sent as an empty string, while PreferredKind and TaskDescription pass
        // through unchanged, even when null.
        var leaseReq = new LeaseRequest(
            UserId: request.UserId,
            FocusKey: request.FocusKey ?? "",
            MinRole: role,
            PreferredKind: request.PreferredKind,
            TaskDescription: request.TaskDescription);

        var result = await _scheduler.RequestLeaseAsync(leaseReq, ct).ConfigureAwait(false);

        // A scheduler refusal becomes lease_failed, carrying the scheduler's own message when it
        // gives one.
        if (!result.Success)
        {
            return Result<object>.Failure(new Error(
                "lease_failed", result.Error ?? "Lease request failed"));
        }

        // The null-forgiving operators rely on the scheduler filling LeaseId and AgentId whenever
        // Success is true.
        return Result<object>.Success(new AgentPoolLeaseResponse(
            Status: "ok",
            LeaseId: result.LeaseId!,
            AgentId: result.AgentId!,
            TierWeight: result.TierWeight,
            CreditsRemaining: result.CreditsRemaining));
    }

    private async Task<Result<object>> HandleReleaseAsync(AgentPoolRequest request, CancellationToken ct)
    {
        // LeaseId is checked before UserId, so a request missing both reports only the leaseId
        // error.
        if (string.IsNullOrWhiteSpace(request.LeaseId))
        {
            return Result<object>.Failure(new Error(
                "invalid_input", "leaseId is required for release"));
        }

        if (string.IsNullOrWhiteSpace(request.UserId))
        {
            return Result<object>.Failure(new Error(
                "invalid_input", "userId is required for release"));
        }

        // The scheduler returns nothing to inspect here, so release reports ok whenever this call
        // completes without throwing.
        await _scheduler.ReleaseLeaseAsync(request.LeaseId, request.UserId, ct).ConfigureAwait(false);

        return Result<object>.Success(new AgentPoolReleaseResponse(
            Status: "ok",
            Message: "Lease released"));
    }

    private async Task<Result<object>> HandleReclaimAsync(AgentPoolRequest request, CancellationToken ct)
    {
        // AgentId is checked before UserId, so a request missing both reports only the agentId
        // error.
        if (string.IsNullOrWhiteSpace(request.AgentId))
        {
            return Result<object>.Failure(new Error(
                "invalid_input", "agentId is required for reclaim"));
        }

        if (string.IsNullOrWhiteSpace(request.UserId))
        {
            return Result<object>.Failure(new Error(
                "invalid_input", "userId is required for reclaim"));
        }

        // Unlike release, reclaim receives a result from the scheduler and passes a refusal back
        // as reclaim_failed.
        var result = await _scheduler.ReclaimAgentAsync(request.AgentId, request.UserId, ct).ConfigureAwait(false);

        if (!result.Success)
        {
            return Result<object>.Failure(new Error(
                "reclaim_failed", result.Error ?? "Reclaim request failed"));
        }

        return Result<object>.Success(new AgentPoolReclaimResponse(
            Status: "ok",
            AgentId: result.AgentId!,
            Error: null));
    }

    private async Task<Result<object>> HandleCreditsAsync(AgentPoolRequest request, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.UserId))
        {
            return Result<object>.Failure(new Error(
                "invalid_input", "userId is required for credits"));
        }

        // The credit figures come back from the scheduler and are copied field by field into the
        // response without any adjustment.
        var status = await _scheduler.GetCreditsAsync(request.UserId, ct).ConfigureAwait(false);

        return Result<object>.Success(new AgentPoolCreditsResponse(
            Status: "ok",
            Used: status.Used,
            Remaining: status.Remaining,
            Budget: status.Budget,
            WindowExpiresAt: status.WindowExpiresAt,
            ActiveLeases: status.ActiveLeases));
    }

    /// <summary>
    /// Takes no user id because it reports fleet-wide availability, borrow counts and API pool
    /// usage.
    /// </summary>
    private async Task<Result<object>> HandlePoolAsync(CancellationToken ct)
    {
        var status = await _scheduler.GetPoolStatusAsync(ct).ConfigureAwait(false);

        return Result<object>.Success(new AgentPoolPoolResponse(
            Status: "ok",
            Available: status.Available,
            Borrowed: status.Borrowed,
            ApiActive: status.ApiActive,
            ApiPoolSize: status.ApiPoolSize,
            Agents: status.Agents));
    }

    /// <summary>
    /// Synchronous and read-only: it echoes the configured budget, window, concurrency limit, API
    /// pool size and tier mappings.
    /// </summary>
    private Result<object> HandlePolicy()
    {
        return Result<object>.Success(new AgentPoolPolicyResponse(
            Status: "ok",
            Budget: _options.DefaultBudget,
            WindowSeconds: _options.WindowSeconds,
            MaxConcurrentBorrows: _options.MaxConcurrentBorrows,
            ApiPoolSize: _options.ApiPoolSize,
            TierMappings: _options.Mappings));
    }
}
