/*
 * Handles an authenticated "remember" write for a tenant. It takes the focus ID from the request
 * or derives a stable one from a hash, and can hold a distributed lock on that focus for the
 * length of the write. It records the content as an experience contract. Only if that contract
 * succeeds does it add the content as an item to a loaded or newly created Focus, save it and
 * index its embedding. The optional lock manager, vector store and audit store each turn their
 * step off when absent, and any unexpected exception becomes a ProcessingFailed result.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using ValraVan.Coordination;
using ValraVan.Identity.Abstractions;
using ValraVan.Storage.Abstractions;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Handlers;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Application.DTOs;
using ValraVan.Application.Interfaces;
using ValraVan.Domain.Aggregates;
using ValraVan.Domain.Repositories;
using ValraVan.Domain.ValueObjects;
using ValraVan.MCP.Tools.McpTools.Ambient.Infrastructure;
using ValraVan.SharedKernel;
using Dispatch;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>
/// MCP tool wrapper for RememberCommand (via RememberCommandHandler).
/// v2.0: every write is a ⟨intent,result,goal,environment⟩ contract — an experience created
/// through IExperienceCommands, encoded as an item of the Focus.
/// </summary>
public class RememberCommandTool : IRememberCommandHandler
{
    /// <summary>
    /// Loads an existing Focus by ID and saves it after the new item is added.
    /// </summary>
    private readonly IFocusRepository _focusRepository;
    private readonly IFocusCoherenceStore _coherenceStore;
    private readonly IEmbeddingCacheService _embeddingCache;
    private readonly IExperienceCommands _experienceService; // v2.0: Contract harness
    private readonly IVectorStore? _vectorStore;
    private readonly ISender? _dispatchSender; // v2.0: Dispatch framework sender
    private readonly ILogger<RememberCommandTool> _logger;
    /// <summary>
    /// When null, no lock is taken, so concurrent writes to the same focus are not serialized by
    /// this class.
    /// </summary>
    private readonly IDistributedLockManager? _lockManager; // For concurrent Focus serialization
    private readonly IFocusAuditStore? _focusAuditStore;
    private readonly IIdentityProvider _identityProvider; // v2.0: Zero Trust identity
    private readonly IHttpContextAccessor _httpContextAccessor; // v2.0: Zero Trust identity
    /// <summary>
    /// Name of the vector store collection that every focus record is upserted into.
    /// </summary>
    private const string FocusItemsCollection = "focus_items";

    /// <summary>
    /// The first seven dependencies are required and throw ArgumentNullException when null. The
    /// optional ones may be null, and each null one skips its step: locking, vector indexing or
    /// auditing.
    /// </summary>
    public RememberCommandTool(
        IFocusRepository focusRepository,
        IFocusCoherenceStore coherenceStore,
        IEmbeddingCacheService embeddingCache,
        IExperienceCommands experienceService, // v2.0: Required
        IIdentityProvider identityProvider, // v2.0: Zero Trust identity
        IHttpContextAccessor httpContextAccessor, // v2.0: Zero Trust identity
        ILogger<RememberCommandTool> logger,
        IVectorStore? vectorStore = null,
        ISender? dispatchSender = null, // v2.0: Dispatch framework
        IDistributedLockManager? lockManager = null,
        IFocusAuditStore? focusAuditStore = null)
    {
        _focusRepository = focusRepository ?? throw new ArgumentNullException(nameof(focusRepository));
        _coherenceStore = coherenceStore ?? throw new ArgumentNullException(nameof(coherenceStore));
        _embeddingCache = embeddingCache ?? throw new ArgumentNullException(nameof(embeddingCache));
        _experienceService = experienceService ?? throw new ArgumentNullException(nameof(experienceService)); // v2.0
        _identityProvider = identityProvider ?? throw new ArgumentNullException(nameof(identityProvider)); // v2.0
        _httpContextAccessor = httpContextAccessor ?? throw new ArgumentNullException(nameof(httpContextAccessor)); // v2.0
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _vectorStore = vectorStore;
        _dispatchSender = dispatchSender;
        _lockManager = lockManager;
        _focusAuditStore = focusAuditStore;
    }

    /// <summary>
    /// Retrieves the tenant ID from the current authenticated user context.
    /// In the MCP tool path, the client authenticates via ClaimsPrincipal which is available
    /// via IHttpContextAccessor.
    /// </summary>
    private string GetCurrentTenantId()
    {
        // With no HttpContext the user is null and the method falls through to the "anonymous"
        // value instead of throwing.
        var user = _httpContextAccessor.HttpContext?.User;
        if (user?.Identity?.IsAuthenticated == true)
        {
            var tenantId = _identityProvider.GetTenantId(user);
            if (string.IsNullOrEmpty(tenantId))
            {
                // In HandleAsync this exception is caught by the outer catch and comes back as a
                // ProcessingFailed result, not Unauthorized.
                throw new InvalidOperationException("Authenticated user has no tenant claim. Cannot proceed without tenant context.");
            }
            return tenantId;
        }

        // Fallback for unauthenticated contexts
        return "anonymous";
    }

    public async Task<Result<RememberResponse>> HandleAsync(
        RememberRequest request,
        CancellationToken cancellationToken = default)
    {
        // Drives DurationMs in the response. It is stopped before the audit append, so time spent
        // on auditing is not included.
        var stopwatch = Stopwatch.StartNew();
        // Held for the rest of the method so the finally block can release it on every exit after
        // it is acquired.
        IDistributedLock? @lock = null;
        string? focusIdStr = null;
        string? tenantId = null;
        float[]? embedding = null;
        float? adjustmentFactor = null;
        var auditSources = new List<string>();
        string? actionType = null;
        string? actionDescription = null;

        try
        {
            _logger.LogInformation(
                "Remember command (v2.0 Contract harness): UserId={UserId}, ProjectId={ProjectId}, FocusId={FocusId}",
                request.UserId,
                request.ProjectId,
                request.FocusId);

            // Step 1: Authenticate Actor (Zero Trust)
            var authStart = Stopwatch.GetTimestamp();
            var user = _httpContextAccessor.HttpContext?.User;
            var isAuthenticated = user?.Identity?.IsAuthenticated == true;
            _logger.LogInformation("AuthN elaborated: Actor authenticated in {ElapsedMs}ms", (Stopwatch.GetTimestamp() - authStart) / (double)Stopwatch.Frequency * 1000);

            // The check comes before any tenant, lock or storage work, so a rejected caller causes
            // no side effects.
            if (!isAuthenticated)
            {
                _logger.LogWarning("Remember rejected: anonymous or unauthenticated actor attempted to write Focus point.");
                return Result<RememberResponse>.Failure("Access denied: Remember writes require an authenticated actor (Zero Trust compliance).", ResultErrorCodes.Unauthorized);
            }

            tenantId = GetCurrentTenantId();

            // Handle FocusId as UUID (string) - v3.0 migration
            focusIdStr = request.FocusId;
            // A supplied FocusId is used as is. Only a null, empty or whitespace value is replaced
            // by a derived ID.
            if (string.IsNullOrWhiteSpace(focusIdStr))
            {
                // Generate deterministic UUID from content key for idempotent writes
                var key = string.IsNullOrWhiteSpace(request.UserId)
                    ? $"focus-{tenantId}-{DateTime.UtcNow:yyyyMMddHHmmss}-{request.Content}"
                    : $"focus-{tenantId}-{request.UserId}-{request.Content}";
                // With a UserId the key has no time part, so repeating the same tenant, user and
                // content always targets the same focus. Without a UserId the UTC time to the
                // second is part of the key, so identical content sent at two different seconds
                // yields two different focus IDs.
                focusIdStr = GenerateDeterministicUuid(key);
            }

            // Step 3 (Concurrency): Acquire distributed lock to prevent Focus timeline divergence
            var lockResourceKey = $"focus:{tenantId}:{focusIdStr}";
            // Including the tenant in the key keeps two tenants that use the same focus ID from
            // blocking each other.
            var lockCheckStarted = Stopwatch.GetTimestamp();
            _logger.LogInformation("Acquiring Focus lock: {ResourceKey}", lockResourceKey);

            if (_lockManager != null)
            {
                // The caller waits at most one second to get the lock. The thirty-second expiry
                // bounds how long a lock from a crashed writer can block others.
                var acquiredLock = await _lockManager.AcquireAsync(
                        lockResourceKey,
                        timeout: TimeSpan.FromSeconds(1),
                        expiry: TimeSpan.FromSeconds(30),
                        cancellationToken)
                        .ConfigureAwait(false);
                if (acquiredLock == null)
                {
                    _logger.LogWarning("Focus lock not acquired - ResourceKey={ResourceKey}", lockResourceKey);
                    // No experience or focus has been written yet at this point, so the caller can
                    // simply retry.
                    return Result<RememberResponse>.Failure($"Focus is busy, could not acquire lock for {focusIdStr}.", ResultErrorCodes.ProcessingFailed);
                }
                @lock = acquiredLock;
                _logger.LogInformation(
                    "Focus lock acquired ({ElapsedMs}ms) - ResourceKey={ResourceKey}",
                    (Stopwatch.GetTimestamp() - lockCheckStarted) / (double)Stopwatch.Frequency * 1000,
                    lockResourceKey);
            }
            else
            {
                // Tags below are split on commas with blank parts dropped and the rest trimmed, so
                // "a, ,b" becomes ["a","b"]. A null Tags value becomes an empty list. Category
                // falls back to Type when not given.
                _logger.LogDebug("Focus lock: not configured - skipping lock for {ResourceKey}", lockResourceKey);
            }

            // Each Focus write is a ⟨intent,result,goal,environment⟩ contract: the experience
            // carries the content as both its intent (problem) and its result (solution), under
            // the remember key as title.
            Result<ExperienceDto> contractResult = await _experienceService.CreateExperienceAsync(
                    new CreateExperienceRequest
                    {
                        Category = request.Category ?? request.Type,
                        Title = request.Key,
                        Description = request.Content,
                        Problem = request.Content,
                        Solution = request.Content,
                        Tags = request.Tags?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList() ?? [],
                        ProjectContext = request.ProjectId,
                        CreatedBy = request.UserId ?? tenantId,
                    },
                    cancellationToken)
                .ConfigureAwait(false);

            _logger.LogInformation(
                "v2.0 Housekeeping Law: ⟨intent,result,goal,env⟩ Contract → Focus:{FocusId}",
                focusIdStr);

            // Audit action type and description
            actionType = "remember";
            // Keeps the first 50 characters and adds "..." only when the content is longer. A
            // 60-character content gives 50 characters plus "...", while a 50-character one is
            // kept whole. A null Content throws here and ends up in the outer catch.
            actionDescription = request.Content[..Math.Min(50, request.Content.Length)] + (request.Content.Length > 50 ? "..." : "");

            // When the contract fails, the focus is not changed and nothing is indexed. The audit
            // entry is still appended, and the method still returns Success, with the failure
            // carried in the Status text.
            if (contractResult.IsSuccess)
            {
                var startVectorEmbedCache = Stopwatch.GetTimestamp();
                var fullContentText = request.Content;
                if (_vectorStore != null || _experienceService != null)
                {
                    // A failed embedding lookup is not an error: embedding stays null, and the
                    // vector attach and index steps below are skipped.
                    var embeddingResult = await _embeddingCache.GetOrComputeEmbeddingAsync(fullContentText, cancellationToken).ConfigureAwait(false);
                    if (embeddingResult.IsSuccess)
                    {
                        embedding = embeddingResult.Value!;
                    }
                }
                _logger.LogInformation("Vector/Embedding: {ElapsedMs}ms", (Stopwatch.GetTimestamp() - startVectorEmbedCache) / (double)Stopwatch.Frequency * 1000);

                // Step 2: the Focus encodes the experience anchor as one of its items; an existing
                // focus is written into, otherwise it is created with the content as its text.
                var focus = await _focusRepository.LoadAsync(focusIdStr, cancellationToken).ConfigureAwait(false)
                    ?? ValraVan.Domain.Aggregates.Focus.Create(focusIdStr, request.Content, request.UserId ?? tenantId, tenantId);
                // Type is parsed case-insensitively against FocusItemType. A null or unrecognized
                // value falls back to Memory. Parent IDs are split on commas the same way as tags.
                focus.AddItem(
                    request.Key,
                    Enum.TryParse<ValraVan.Domain.Events.FocusItemType>(request.Type, true, out var itemType) ? itemType : ValraVan.Domain.Events.FocusItemType.Memory,
                    request.Content,
                    request.Tags,
                    request.Category,
                    parentIds: request.ParentIds?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList());

                // Attach embedding vector if available
                if (embedding != null)
                {
                    // Attached before SaveAsync so the vector is persisted along with the new
                    // item.
                    focus.SetFocusVector(embedding);
                }

                // Step 3: Persist
                await _focusRepository.SaveAsync(focus, cancellationToken).ConfigureAwait(false);
                _logger.LogDebug("Focus persisted: {FocusId}", focusIdStr);

                // Step 4: Index in the vector store for semantic search (VECTOR-INDEX contract)
                if (_vectorStore != null && embedding != null)
                {
                    // The record ID is the focus ID, so later writes to the same focus replace
                    // this record instead of adding another. The metadata links it back to the
                    // tenant and to the experience contract ID.
                    var record = new VectorRecord
                    {
                        Id = focusIdStr,
                        Vector = embedding,
                        Metadata = new Dictionary<string, object>
                        {
                            ["focus_id"] = focusIdStr,
                            ["experience_type"] = "memory",
                            ["user_id"] = request.UserId ?? string.Empty,
                            ["project_id"] = request.ProjectId ?? string.Empty,
                            ["tenant_id"] = tenantId,
                            ["result"] = request.Content,
                            ["contract_id"] = contractResult.Value!.Id,
                        }
                    };

                    // Runs only when a vector store is configured and an embedding was obtained.
                    await _vectorStore.UpsertAsync(FocusItemsCollection, record, cancellationToken).ConfigureAwait(false);
                    _logger.LogDebug("Focus indexed: {VectorId}, tenant={TenantId}", focusIdStr, tenantId);
                }
            }

            stopwatch.Stop();

            if (_focusAuditStore != null)
            {
                // Audit failures are logged and swallowed, so they never change the outcome
                // returned to the caller.
                try
                {
                    await _focusAuditStore.AppendAsync(focusIdStr, new FocusAuditEntry
                    {
                        AgentId = request.UserId ?? tenantId,
                        Action = actionType,
                        Details = actionDescription
                    }, cancellationToken).ConfigureAwait(false);
                }
            catch (Exception ex)
                {
                    _logger.LogWarning(
                        ex,
                        "Failed to persist the focus audit entry for FocusId {FocusId}",
                        focusIdStr);
                }
            }
        _logger.LogInformation(
                "Focus audit completed in {ElapsedMs:F2}ms — FocusId: {FocusId}, EMA: {AdjustmentFactor}, Sources: [{Sources}]",
                stopwatch.Elapsed.TotalMilliseconds,
                focusIdStr,
                adjustmentFactor,
                string.Join(", ", auditSources));

            // DatabaseId is the experience ID on success and empty on failure. Status is
            // "committed", or "failed: " followed by the contract's error message.
            var response = new RememberResponse(
                Key: request.Key,
                Type: request.Type,
                Focus: focusIdStr,
                Status: contractResult.IsSuccess ? "committed" : $"failed: {contractResult.Error?.Message}",
                DatabaseId: contractResult.Value?.Id ?? string.Empty,
                DurationMs: stopwatch.ElapsedMilliseconds);

            _logger.LogInformation(
                "ValraVan remember completed: FocusId={FocusId}, ContractId={ExperienceId}, Success={Success}",
                focusIdStr,
                response.DatabaseId,
                contractResult.IsSuccess);

            // Return success result
            return Result<RememberResponse>.Success(response);

        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Remember command (v2.0) unexpected error: UserId={UserId}", request.UserId);
            // Any exception after the authentication check lands here, including a missing tenant
            // claim, lock errors and storage failures. The finally block below still releases a
            // held lock.
            return Result<RememberResponse>.Failure($"Unexpected error: {ex.Message}", ResultErrorCodes.ProcessingFailed);
        }
        finally
        {
            if (@lock != null)
            {
                // Runs on every exit, including the early returns and the catch path, so a lock
                // taken above is not held until it expires.
                await @lock.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Generates deterministic UUID from string key (for idempotent Focus writes).
    /// </summary>
    private static string GenerateDeterministicUuid(string key)
    {
        // SHA-256 always gives 32 bytes, and only the first 16 are used for the Guid. The same key
        // always produces the same string.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        // Keeps the low four bits of byte 6 and sets its high four bits to 0100.
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x40); // Version 4
        // Keeps the low six bits of byte 8 and sets its top two bits to 10.
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80); // Variant 10
        return new Guid(bytes[..16]).ToString();
    }
}
