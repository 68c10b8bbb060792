/*
 * Routes a focus-commit tool request by its operation name to one of three paths: commit a focus,
 * fetch the committed snapshot for a focus key, or list committed snapshots. Each path checks the
 * fields it needs, calls the injected coordinator, and wraps the outcome in a Result with Status
 * "ok" or an Error code. Any exception thrown along the way is logged and returned as a
 * "commit_error" failure with a sanitized message, so callers get a Result instead of an
 * exception.
 */
using ValraVan.Application.Abstractions;
using ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure;
using ValraVan.SharedKernel;
using Microsoft.Extensions.Logging;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

public class FocusCommitCommandTool : IFocusCommitCommandHandler
{
    private readonly IFocusCommitCoordinator _coordinator;
    private readonly ILogger<FocusCommitCommandTool> _logger;

    public FocusCommitCommandTool(
        IFocusCommitCoordinator coordinator,
        ILogger<FocusCommitCommandTool> logger)
    {
        _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<Result<FocusCommitToolResponse>> HandleAsync(FocusCommitToolRequest request, CancellationToken ct = default)
    {
        try
        {
            // Matching ignores case, so "Commit" and "COMMIT" both reach the commit path. A null
            // Op becomes null through the ?. operator and falls to the default arm, whose message
            // then shows empty quotes.
            return request.Op?.ToLowerInvariant() switch
            {
                "commit" => await HandleCommitAsync(request, ct).ConfigureAwait(false),
                "snapshot" => await HandleSnapshotAsync(request, ct).ConfigureAwait(false),
                "list" => await HandleListAsync(request, ct).ConfigureAwait(false),
                _ => Result<FocusCommitToolResponse>.Failure(new Error("invalid_op",
                    $"Unknown operation '{request.Op}'. Use: commit, snapshot, list"))
            };
        }
        catch (Exception ex)
        {
            // This catch also takes an OperationCanceledException raised through ct, so a
            // cancelled call comes back as a "commit_error" failure rather than as a thrown
            // exception.
            _logger.LogError(ex, "focus_commit({Op}) failed", request.Op);
            return Result<FocusCommitToolResponse>.Failure(
                new Error("commit_error", ExceptionSanitizer.Sanitize(ex)));
        }
    }

    private async Task<Result<FocusCommitToolResponse>> HandleCommitAsync(
        FocusCommitToolRequest request, CancellationToken ct)
    {
        // Whitespace-only keys are rejected as well, before the coordinator is ever called.
        if (string.IsNullOrWhiteSpace(request.FocusKey))
        {
            return Result<FocusCommitToolResponse>.Failure(
                new Error("invalid_input", "FocusKey is required for commit"));
        }

        if (string.IsNullOrWhiteSpace(request.CommittedBy))
        {
            return Result<FocusCommitToolResponse>.Failure(
                new Error("invalid_input", "CommittedBy is required for commit"));
        }

        // Summary, LandExperiences and PurgeWorkingData are passed through unchecked; only the two
        // identifying fields are validated here.
        var commitRequest = new FocusCommitRequest(
            CommittedBy: request.CommittedBy,
            Summary: request.Summary,
            LandExperiences: request.LandExperiences,
            PurgeWorkingData: request.PurgeWorkingData);

        var result = await _coordinator.CommitAsync(request.FocusKey, commitRequest, ct).ConfigureAwait(false);

        // The coordinator reports failure through its own Success flag and Error text. A missing
        // Error text becomes "Unknown error" so the failure always has a message.
        if (!result.Success)
        {
            return Result<FocusCommitToolResponse>.Failure(
                new Error("commit_failed", result.Error ?? "Unknown error"));
        }

        // The whole coordinator result is returned in CommitResult, and its SnapshotId is repeated
        // in the human-readable message.
        return Result<FocusCommitToolResponse>.Success(new FocusCommitToolResponse(
            Status: "ok",
            Message: $"Focus committed as {result.SnapshotId}",
            CommitResult: result));
    }

    private async Task<Result<FocusCommitToolResponse>> HandleSnapshotAsync(
        FocusCommitToolRequest request, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.FocusKey))
        {
            return Result<FocusCommitToolResponse>.Failure(
                new Error("invalid_input", "FocusKey is required for snapshot"));
        }

        var snapshot = await _coordinator.GetSnapshotAsync(request.FocusKey, ct).ConfigureAwait(false);

        // A null snapshot means nothing has been committed for that key. It is reported as a
        // "not_found" failure instead of a success with no data.
        if (snapshot is null)
        {
            return Result<FocusCommitToolResponse>.Failure(
                new Error("not_found", $"No committed snapshot for '{request.FocusKey}'"));
        }

        return Result<FocusCommitToolResponse>.Success(new FocusCommitToolResponse(
            Status: "ok",
            Message: null,
            CommitResult: null,
            Snapshot: snapshot));
    }

    private async Task<Result<FocusCommitToolResponse>> HandleListAsync(
        FocusCommitToolRequest request, CancellationToken ct)
    {
        // Count is passed as given. Any default or upper bound on how many snapshots come back is
        // left to the coordinator, and an empty list is still a success.
        var snapshots = await _coordinator.ListCommittedAsync(request.Count, ct).ConfigureAwait(false);

        return Result<FocusCommitToolResponse>.Success(new FocusCommitToolResponse(
            Status: "ok",
            Message: null,
            CommitResult: null,
            Snapshot: null,
            Committed: snapshots));
    }

}
