/*
 * Routes focus-chain commands to a focus-chain store and wraps every outcome in a Result instead
 * of letting errors escape. HandleAsync first checks that FocusKey is present, then picks a
 * handler from the case-insensitive Op value. The link and import handlers each check their own
 * extra snapshot id before calling the store, and history reads the chain back. Any exception
 * raised during dispatch is logged and turned into a failure result.
 */
using ValraVan.Application.Abstractions;
using ValraVan.SharedKernel;
using Microsoft.Extensions.Logging;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

// ══════════════════════════════════════════════════════════════════════
// FOCUS CHAIN COMMAND TOOL — Ambient Substrate
// ══════════════════════════════════════════════════════════════════════

public class FocusChainCommandTool : IFocusChainCommandHandler
{
    private readonly IFocusChainStore _chainStore;
    private readonly ILogger<FocusChainCommandTool> _logger;

    public FocusChainCommandTool(
        IFocusChainStore chainStore,
        ILogger<FocusChainCommandTool> logger)
    {
        // Null dependencies are rejected at construction, so the handlers can use both fields
        // without checks.
        _chainStore = chainStore ?? throw new ArgumentNullException(nameof(chainStore));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<Result<FocusChainResponse>> HandleAsync(
        FocusChainRequest request, CancellationToken ct = default)
    {
        // FocusKey is checked once here, so none of the handlers below repeats the check.
        if (string.IsNullOrWhiteSpace(request.FocusKey))
        {
            return Result<FocusChainResponse>.Failure(
                new Error("invalid_input", "FocusKey is required"));
        }

        try
        {
            // Op is lower-cased before matching, so "Link" and "LINK" both reach HandleLinkAsync;
            // a null Op matches no case and yields invalid_op.
            return request.Op?.ToLowerInvariant() switch
            {
                "link"    => await HandleLinkAsync(request, ct).ConfigureAwait(false),
                "import"  => await HandleImportAsync(request, ct).ConfigureAwait(false),
                "history" => await HandleHistoryAsync(request, ct).ConfigureAwait(false),
                _ => Result<FocusChainResponse>.Failure(
                    new Error("invalid_op", $"Unknown operation '{request.Op}'. Use: link, import, history"))
            };
        }
        catch (Exception ex)
        {
            // Because this catches every exception, a cancelled token also ends here and comes
            // back as chain_error rather than being rethrown.
            _logger.LogError(ex, "focus_chain({Op}) failed for {FocusKey}", request.Op, request.FocusKey);
            return Result<FocusChainResponse>.Failure(
                new Error("chain_error", ExceptionSanitizer.Sanitize(ex, false)));
        }
    }

    private async Task<Result<FocusChainResponse>> HandleLinkAsync(
        FocusChainRequest request, CancellationToken ct)
    {
        // Only link needs a parent snapshot id; a missing one returns a failure before the store
        // is called.
        if (string.IsNullOrWhiteSpace(request.ParentSnapshotId))
        {
            return Result<FocusChainResponse>.Failure(
                new Error("invalid_input", "ParentSnapshotId is required for link"));
        }

        await _chainStore.LinkAsync(request.FocusKey, request.ParentSnapshotId, ct).ConfigureAwait(false);

        return Result<FocusChainResponse>.Success(
            new FocusChainResponse("ok",
                $"Focus '{request.FocusKey}' linked to parent {request.ParentSnapshotId}",
                null));
    }

    private async Task<Result<FocusChainResponse>> HandleImportAsync(
        FocusChainRequest request, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.SourceSnapshotId))
        {
            return Result<FocusChainResponse>.Failure(
                new Error("invalid_input", "SourceSnapshotId is required for import"));
        }

        // The three import flags are passed to the store unchanged, in this order.
        var opts = new FocusImportOptions(
            request.ImportMemories,
            request.HardLinkExperiences,
            request.ExperienceFilter);

        await _chainStore.ImportFromCommitAsync(
            request.FocusKey, request.SourceSnapshotId, opts, ct).ConfigureAwait(false);

        return Result<FocusChainResponse>.Success(
            new FocusChainResponse("ok",
                $"Imported from snapshot {request.SourceSnapshotId} into focus '{request.FocusKey}'",
                null));
    }

    private async Task<Result<FocusChainResponse>> HandleHistoryAsync(
        FocusChainRequest request, CancellationToken ct)
    {
        // History needs no field besides FocusKey; the returned summaries are both counted for the
        // message and returned as the payload, unlike link and import, which return null.
        var summaries = await _chainStore.GetChainAsync(request.FocusKey, ct).ConfigureAwait(false);

        return Result<FocusChainResponse>.Success(
            new FocusChainResponse("ok",
                $"{summaries.Count} committed focuses in chain",
                summaries));
    }
}
