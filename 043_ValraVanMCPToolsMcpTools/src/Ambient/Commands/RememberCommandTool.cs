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
/// v2.0: Routes Focus creation through IExperienceContractService harness
/// — every write is a ⟨intent,result,goal,environment⟩ contract.
/// </summary>
public class RememberCommandTool : IRememberCommandHandler
{
    private readonly IFocusRepository _focusRepository;
    private readonly IFocusCoherenceStore _coherenceStore;
    private readonly IEmbeddingCacheService _embeddingCache;
    private readonly IExperienceCommands _experienceService; // v2.0: Contract harness
    private readonly IVectorStore? _vectorStore;
    private readonly ISender? _dispatchSender; // v2.0: Dispatch framework sender
    private readonly ILogger<RememberCommandTool> _logger;
    private readonly IDistributedLockManager? _lockManager; // For concurrent Focus serialization
    private readonly IFocusAuditStore? _focusAuditStore;
    private readonly IIdentityProvider _identityProvider; // v2.0: Zero Trust identity
    private readonly IHttpContextAccessor _httpContextAccessor; // v2.0: Zero Trust identity
    private const string FocusItemsCollection = "focus_items";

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
        var user = _httpContextAccessor.HttpContext?.User;
        if (user?.Identity?.IsAuthenticated == true)
        {
            var tenantId = _identityProvider.GetTenantId(user);
            if (string.IsNullOrEmpty(tenantId))
            {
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
        var stopwatch = Stopwatch.StartNew();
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
            var isAuthenticated = _identityProvider.IsAuthenticated(user);
            _logger.LogInformation("AuthN elaborated: Actor authenticated in {ElapsedMs}ms", (Stopwatch.GetTimestamp() - authStart) / (double)Stopwatch.Frequency * 1000);

            if (!isAuthenticated)
            {
                _logger.LogWarning("Remember rejected: anonymous or unauthenticated actor attempted to write Focus point.");
                return Result<RememberResponse>.Failure("Access denied: Remember writes require an authenticated actor (Zero Trust compliance).", ResultErrorCodes.Unauthorized);
            }

            tenantId = GetCurrentTenantId();

            // Handle FocusId as UUID (string) - v3.0 migration
            focusIdStr = request.FocusId;
            if (string.IsNullOrWhiteSpace(focusIdStr))
            {
                // Generate deterministic UUID from content key for idempotent writes
                var key = string.IsNullOrWhiteSpace(request.UserId)
                    ? $"focus-{DateTime.UtcNow:yyyyMMddHHmmss}-{request.Content[..Math.Min(32, request.Content.Length)]}"
                    : $"focus-{request.UserId}-{request.Content[..Math.Min(32, request.Content.Length)]}";
                focusIdStr = GenerateDeterministicUuid(key);
            }

            var focusId = ValraVan.Domain.ValueObjects.FocusId.From(focusIdStr);

            // Step 3 (Concurrency): Acquire distributed lock to prevent Focus timeline divergence
            var lockResourceKey = $"focus:{tenantId}:{focusId.Value}";
            var lockCheckStarted = Stopwatch.GetTimestamp();
            _logger.LogInformation("Acquiring Focus lock: {ResourceKey}", lockResourceKey);

            if (_lockManager != null)
            {
                var acquiredLock = await _lockManager.TryAcquireLockAsync(
                        resourceKey: lockResourceKey,
                        timeToLive: TimeSpan.FromSeconds(30),
                        retryStrategy: new RetryStrategy(MaxRetries: 10, RetryDelay: TimeSpan.FromMilliseconds(100)),
                        cancellationToken: cancellationToken)
                        .ConfigureAwait(false);
                @lock = acquiredLock;
                _logger.LogInformation(
                    "Focus lock acquired ({ElapsedMs}ms) - ResourceKey={ResourceKey}",
                    (Stopwatch.GetTimestamp() - lockCheckStarted) / (double)Stopwatch.Frequency * 1000,
                    lockResourceKey);
            }
            else
            {
                _logger.LogDebug("Focus lock: not configured - skipping lock for {ResourceKey}", lockResourceKey);
            }

            // v2.0 Contract Harness: Route Focus creation through IExperienceContractService
            // Each Focus write is a ⟨intent,result,goal,environment⟩ contract
            var metadata = request.Metadata != null
                ? request.Metadata.ToDictionary(kvp => kvp.Key, kvp => kvp.Value?.ToString() ?? string.Empty)
                : new Dictionary<string, string>();

            if (!string.IsNullOrWhiteSpace(request.ProjectId))
            {
                metadata["projectId"] = request.ProjectId;
            }

            // v2.0: Resolve adjustment factor from EMA coherence trajectory
            adjustmentFactor = await _coherenceStore.GetEmaCoherenceAsync(
                request.UserId,
                request.ProjectId,
                cancellationToken).ConfigureAwait(false);

            // Rate limiting is applied by the Dispatch pipeline; a failure is returned when the limit is exceeded.
            Result<ExperienceDto> contractResult;
            if (_dispatchSender != null)
            {
                // Route ALL writes through the Dispatch pipeline
                _logger.LogInformation("Routing Focus contract through Dispatch MediatR pipeline (ValraVanRateLimiter.ExecuteAsync).");

                // Create the domain command (implements IContractCommand)
                var command = new ValraVan.Application.Commands.AddFocusCommand(
                    ValraVan.Domain.ValueObjects.FocusId.From(focusIdStr),
                    new ValraVan.Domain.ValueObjects.FocusMetadata(
                        request.UserId,
                        request.ProjectId,
                        DateTime.UtcNow,
                        request.Source ?? "unknown",
                        request.Confidence ?? 0.5f),
                    request.Content,
                    adjustmentFactor);

                // Execute through Dispatch pipeline (triggers rate limiting middleware if configured)
                contractResult = await _dispatchSender
                    .SendAsync<ValraVan.Application.Commands.AddFocusCommand, Result<ExperienceDto>>(command, cancellationToken)
                    .ConfigureAwait(false);
            }
            else
            {
                // Fallback: Direct path without Dispatch pipeline (for environments without the pipeline).
                _logger.LogInformation("No Dispatch pipeline available. Routing Focus contract direct to ExperienceContractService via domain backbone.");

                contractResult = await _experienceService.ApplyExperienceContractAsync(
                        request.Content,
                        request.Content,
                        metadata: metadata,
                        ct: cancellationToken)
                    .ConfigureAwait(false);
            }

            _logger.LogInformation(
                "v2.0 Housekeeping Law: ⟨intent,result,goal,env⟩ Contract → Focus:{FocusId}",
                focusIdStr);

            // Audit action type and description
            actionType = ValraVan.Domain.Aggregates.Focus.ActionTypes.RememberCommand;
            actionDescription = request.Content[..Math.Min(50, request.Content.Length)] + (request.Content.Length > 50 ? "..." : "");

            // Vector Embedding & Storage
            ValraVan.Domain.Entities.Fact? factEntity = null;

            if (contractResult.IsSuccess)
            {
                var startVectorEmbedCache = Stopwatch.GetTimestamp();
                var fullContentText = request.Content;
                if (_vectorStore != null || _experienceService != null)
                {
                    var embeddingResult = await _embeddingCache.GetOrCreateEmbeddingAsync(fullContentText, cancellationToken).ConfigureAwait(false);
                    if (embeddingResult.IsSuccess)
                    {
                        embedding = embeddingResult.Value!;
                    }
                }
                _logger.LogInformation("Vector/Embedding: {ElapsedMs}ms", (Stopwatch.GetTimestamp() - startVectorEmbedCache) / (double)Stopwatch.Frequency * 1000);

                // Step 2: Create Focus contract with embedded anchor already created by ExperienceContractService.
                // RememberCommand's responsibility: create the Focus encoding (fact-level).
                var focusResult = ValraVan.Domain.Aggregates.Focus.Create(
                    focusIdStr,
                    contractResult.Value!.ExperienceAnchorId,            // ← ExperienceContract anchor (Experience entity)
                    request.Content,                                      // fact
                    ValraVan.Domain.ValueObjects.FocusMetadata.Create(
                        request.UserId,
                        request.ProjectId,
                        DateTime.UtcNow,
                        request.Source ?? "unknown",
                        request.Confidence ?? 0.5f),
                    vectorReference: null,
                    focusIdStr // encodedFocusId = itself (the Focus encodes the Anchor)
                );

                if (focusResult.IsFailure)
                {
                    _logger.LogError("Focus commitment failed: {Error}", focusResult.Error);
                    return Result<RememberResponse>.Failure($"Focus encoding failed: {focusResult.Error}", ResultErrorCodes.ProcessingFailed);
                }

                var focus = focusResult.Value!;
                _logger.LogInformation("Focus created: {FocusId}",
                    focusIdStr);

                // Associate Focus with Intent
                focus.AssociateIntent(request.Content);

                // Associate Focus with Goal and set the vector reference
                focus.AssociateGoal(request.UserId);
                if (!string.IsNullOrEmpty(request.ProjectId))
                {
                    focus.AssociateGoal(request.ProjectId);
                }
                focus.IntroduceVectorReference(contractResult.Value.ExperienceAnchorId);

                // Attach embedding vector if available
                if (embedding != null)
                {
                    focus.AttachEmbedding(embedding);
                }

                // Step 3: Persist to PostgreSQL
                await _focusRepository.AddAsync(focus, cancellationToken).ConfigureAwait(false);
                _logger.LogDebug("Focus persisted to PostgreSQL: {FocusId}", focusIdStr);

                // Step 4: Index in Qdrant for semantic search (VECTOR-INDEX contract)
                if (!string.IsNullOrEmpty(focus.VectorReference) && _vectorStore != null && embedding != null)
                {
                    var doc = new Document
                    {
                        Id = focusIdStr,
                        Text = request.Content,
                        Embedding = embedding,
                        Metadata = new Dictionary<string, object>
                        {
                            ["focus_id"] = focusIdStr,
                            ["experience_type"] = "memory",
                            ["user_id"] = request.UserId,
                            ["project_id"] = request.ProjectId ?? string.Empty,
                            ["tenant_id"] = tenantId,
                            ["result"] = request.Content,
                            ["contract_id"] = Guid.NewGuid().ToString(),
                        }
                    };

                    await _vectorStore.AddDocumentAsync(FocusItemsCollection, doc, cancellationToken).ConfigureAwait(false);
                    _logger.LogDebug("Focus indexed in Qdrant: {VectorId}, tenant={TenantId}", focus.VectorReference, tenantId);
                }

                // Step 5: Invalidate cached coherence
                await _coherenceStore.InvalidateAsync(request.UserId, request.ProjectId, cancellationToken).ConfigureAwait(false);
                _logger.LogDebug("Coherence cache invalidated for user {UserId}", request.UserId);

                // Step 6: Set the fact reference (Fact = "what was committed") via the Focus.
                focus.SetFactReference(contractResult.Value.ExperienceAnchorId);

                // Step 7: Create Fact entity for Time-Travel Querying
                factEntity = new ValraVan.Domain.Entities.Fact
                {
                    Id = string.Empty, // Set after persistence
                    Text = request.Content,
                    Session = "current",
                    Timestamp = DateTime.UtcNow,
                    Plane = "primary",
                    Tier = "working",
                    WorkerId = tenantId,
                    TenantId = tenantId,
                    ProjectId = request.ProjectId,
                    Owner = request.UserId,
                    Confidence = request.Confidence ?? 0.5f,
                    ExperienceId = contractResult.Value.ExperienceAnchorId,
                    AggregateId = focusIdStr,
                    DomainOwner = ValraVan.Domain.Entities.DomainOwner.Focus
                };

                await _experienceService.AddEpisodeScriptAsync("local", factEntity, cancellationToken).ConfigureAwait(false);
            }

            stopwatch.Stop();

            // Audit span
            using var auditActivity = ValidationTelemetry.Source.StartActivity("focus.audit", ActivityKind.Internal);
            auditActivity?.SetTag("focus.content", request.Content.Length > 50 ? request.Content[..50] : request.Content);

            // Emit both audit receipt and telemetry record
            var telemetryRecord = new FocusTelemetryRecord(
                DateTime.UtcNow,
                adjustmentFactor,
                auditSources.ToArray(),
                FocusTelemetryActionTypes.Remember,
                actionDescription);

            if (_focusAuditStore != null)
            {
                try
                {
                    var currentUserId = request.UserId;
                    var currentProjectId = request.ProjectId;
                    var receipt = new FocusAuditReceipt(
                        Guid.NewGuid(),
                        FocusTelemetryActionTypes.Remember,
                        "focus",
                        focusIdStr,
                        actionDescription,
                        currentUserId,
                        currentProjectId,
                        tenantId,
                        Math.Clamp(adjustmentFactor ?? 0.0, 0.0, 1.0),
                        null,
                        Guid.NewGuid(),
                        DateTime.UtcNow);
                    await _focusAuditStore.AddReceiptAsync(receipt, cancellationToken).ConfigureAwait(false);
                }
            catch (Exception ex)
                {
                    _logger.LogWarning(
                        ex,
                        "Failed to persist FocusAuditReceipt for FocusId {FocusId}",
                        focusIdStr);
                }
            }
        _logger.LogInformation(
                "Focus audit completed in {ElapsedMs:F2}ms — FocusId: {FocusId}, EMA: {AdjustmentFactor}, Sources: [{Sources}]",
                stopwatch.Elapsed.TotalMilliseconds,
                focusIdStr,
                adjustmentFactor,
                string.Join(", ", auditSources));
            auditActivity?.SetTag("focus.audit.ema_coherence", adjustmentFactor);

            var response = new RememberResponse
            {
                Success = contractResult.IsSuccess,
                FocusId = focusIdStr,
                Message = contractResult.IsSuccess
                    ? $"Focus committed via Contract: {request.Content[..Math.Min(30, request.Content.Length)]}..."
                    : $"Failed to commit Contract: {contractResult.Error}",
                Similar = new List<ValraVan.Application.Abstractions.Models.CoherenceMatch>(),
                Factors = new ValraVan.Application.Abstractions.Models.CoherenceFactors(
                    TimeDecay: 0.0f,
                    FocusRelevance: 0.0f,
                    VectorSimilarity: 0.0f),
                MetersLocalTotal = stopwatch.ElapsedMilliseconds,
                MetersTotal = stopwatch.ElapsedMilliseconds,
                Degraded = false,
                ContractExperienceId = contractResult.Value?.ExperienceAnchorId
            };

            _logger.LogInformation(
                "ValraVan remember completed: FocusId={FocusId}, ContractId={ExperienceId}, Success={Success}",
                focusIdStr,
                response.ContractExperienceId,
                response.Success);

            // Emit telemetry window for long-term trend analysis
            var emaCoherence = adjustmentFactor ?? contractResult?.Value?.FieldConfirmation ?? 0.5f;
            SessionTelemetryWindow.Global?.Record(
                contractResult?.Value?.ExperienceAnchorId.ToString() ?? "anon",
                actionType ?? ValraVan.Baseline.BaselineEvents.FocusAdded,
                false, // not degraded (fully processed)
                typeof(RememberCommandTool).Assembly.GetName().Name ?? "ValraVan.MCP.Tools",
                emaCoherence);

            // Return success result
            return Result<RememberResponse>.Success(response);

        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Remember command (v2.0) unexpected error: UserId={UserId}", request.UserId);
            return Result<RememberResponse>.Failure($"Unexpected error: {ex.Message}", ResultErrorCodes.ProcessingFailed);
        }
        finally
        {
            if (@lock != null)
            {
                await @lock.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Generates deterministic UUID from string key (for idempotent Focus writes).
    /// </summary>
    private static string GenerateDeterministicUuid(string key)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        bytes[6] = (byte)((bytes[6] & 0x0F) | 0x40); // Version 4
        bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80); // Variant 10
        return new Guid(bytes[..16]).ToString();
    }
}
