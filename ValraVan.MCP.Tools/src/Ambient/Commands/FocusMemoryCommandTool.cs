/*
 * Handles one focus memory command per call: it builds a ScopeContext from the authenticated HTTP
 * user's claims, chooses the focus key (the caller's or the user's default focus, created first),
 * and fills in the producer. It then sends the completed request to the add, list or remove
 * handler. Add and remove write to the memory store and then route a realtime event. Add also
 * registers a Focus aggregate in the focus repository the first time a key is written. Any
 * exception, including the authentication checks in scope resolution, comes back as a
 * "memory_error" failure instead of being thrown.
 */
using Dispatch.IO;
using ValraVan.Identity.Abstractions;
using ValraVan.Application.Abstractions;
using ValraVan.Application.Abstractions.Focus;
using ValraVan.Application.Abstractions.Models;
using ValraVan.Domain.Repositories;
using ValraVan.Plugin.Abstractions;
using ValraVan.SharedKernel;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

public class FocusMemoryCommandTool : IFocusMemoryCommandHandler
{
    private readonly IFocusMemoryStore _memoryStore;
    private readonly IFocusRepository _focusRepository;
    private readonly IGateway<FocusRealtimeEvent> _realtimeGateway;
    private readonly IIdentityProvider _identityProvider;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger<FocusMemoryCommandTool> _logger;
    private readonly IDefaultFocusProvider _defaultFocusProvider;

    /// <summary>
    /// All seven dependencies are required, and a null one throws ArgumentNullException when the
    /// object is built, not on first use.
    /// </summary>
    public FocusMemoryCommandTool(
        IFocusMemoryStore memoryStore,
        IFocusRepository focusRepository,
        IGateway<FocusRealtimeEvent> realtimeGateway,
        IIdentityProvider identityProvider,
        IHttpContextAccessor httpContextAccessor,
        ILogger<FocusMemoryCommandTool> logger,
        IDefaultFocusProvider defaultFocusProvider)
    {
        _memoryStore = memoryStore ?? throw new ArgumentNullException(nameof(memoryStore));
        _focusRepository = focusRepository ?? throw new ArgumentNullException(nameof(focusRepository));
        _realtimeGateway = realtimeGateway ?? throw new ArgumentNullException(nameof(realtimeGateway));
        _identityProvider = identityProvider ?? throw new ArgumentNullException(nameof(identityProvider));
        _httpContextAccessor = httpContextAccessor ?? throw new ArgumentNullException(nameof(httpContextAccessor));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _defaultFocusProvider = defaultFocusProvider ?? throw new ArgumentNullException(nameof(defaultFocusProvider));
    }

    /// <summary>
    /// Consolidated memory operations: add, list, remove
    /// </summary>
    public async Task<Result<FocusMemoryResponse>> HandleAsync(FocusMemoryRequest request, CancellationToken ct = default)
    {
        // The try starts before scope resolution, so the InvalidOperationExceptions thrown by
        // GetCurrentScopeContext for unauthenticated or malformed callers also reach the catch
        // below and come back as memory_error failures.
        try
        {
            // Resolve principal early — required for default-focus derivation
            // and for the producer fallback below.
            ScopeContext scope = GetCurrentScopeContext();

            // Resolve the focus key. When the caller omitted focusKey, route to the user's
            // default focus, materializing it before its storage slug is used.
            string effectiveFocusKey;
            // Only null or empty counts as omitted; a whitespace-only key such as " " takes the
            // else branch and is used exactly as given.
            if (string.IsNullOrEmpty(request.FocusKey))
            {
                // The default focus depends on the email claim, so a principal without one, such
                // as a client-only token, must name a focus explicitly.
                if (string.IsNullOrWhiteSpace(scope.Email))
                {
                    return Result<FocusMemoryResponse>.Failure(new Error(
                        "default_focus_unavailable",
                        "This principal has no default focus (no email-backed user identity). Specify an explicit focusKey."));
                }
                await _defaultFocusProvider.MaterializeAsync(scope, ct).ConfigureAwait(false);
                effectiveFocusKey = _defaultFocusProvider.GetStorageSlug(scope);
            }
            else
            {
                effectiveFocusKey = request.FocusKey;
            }

            // A whitespace-only ProducedBy counts as missing, the same as null, and is replaced by
            // the scope's effective actor.
            string effectiveProducer = string.IsNullOrWhiteSpace(request.ProducedBy)
                ? scope.EffectiveActor
                : request.ProducedBy;

            // The with-expression leaves every other field of the request unchanged, so the op
            // handlers always receive a resolved key and producer. The original request is still
            // what the catch block logs.
            FocusMemoryRequest effective = request with
            {
                FocusKey = effectiveFocusKey,
                ProducedBy = effectiveProducer,
            };

            // Op is matched after lower-casing, so "ADD" and "Add" both route to add. A null Op
            // yields a null switch value, falls to the default arm and prints an empty operation
            // name.
            return effective.Op?.ToLowerInvariant() switch
            {
                "add" => await HandleAddAsync(effective, ct).ConfigureAwait(false),
                "list" => await HandleListAsync(effective, ct).ConfigureAwait(false),
                "remove" => await HandleRemoveAsync(effective, ct).ConfigureAwait(false),
                _ => Result<FocusMemoryResponse>.Failure(new Error("invalid_op", $"Unknown operation '{effective.Op}'. Use: add, list, remove"))
            };
        }
        catch (Exception ex)
        {
            // This logs the request's own values, so an omitted focusKey shows here as empty, not
            // as the default focus slug.
            _logger.LogError(ex, "focus_memory({Op}) failed for {FocusKey}", request.Op, request.FocusKey);
            return Result<FocusMemoryResponse>.Failure(new Error("memory_error", ExceptionSanitizer.Sanitize(ex)));
        }
    }

    private async Task<Result<FocusMemoryResponse>> HandleAddAsync(FocusMemoryRequest request, CancellationToken ct)
    {
        // The check runs before any repository or store access, so blank content causes no focus
        // registration and no writes.
        if (string.IsNullOrWhiteSpace(request.Content))
        {
            return Result<FocusMemoryResponse>.Failure(new Error("invalid_input", "Content is required for add operation"));
        }

        // Materialize the Focus aggregate the first time a memory is appended for this
        // focusKey, so the focus is also known to the focus repository.
        await EnsureFocusExistsAsync(request.FocusKey, request.ProducedBy, ct).ConfigureAwait(false);

        FocusMemoryEntry entry = new()
        {
            Content = request.Content,
            Category = request.Category,
            ProducedBy = request.ProducedBy ?? "user"
        };

        // The append comes before the event is routed. If it throws, no memory_added event is sent
        // and the outer catch returns memory_error.
        await _memoryStore.AppendAsync(request.FocusKey, entry, ct).ConfigureAwait(false);

        // Publish realtime event for the new memory
        await _realtimeGateway.RouteAsync(
            new FocusRealtimeEvent("memory_added", request.FocusKey, null),
            ct).ConfigureAwait(false);

        string memoryId = entry.Id;
        string message = $"Memory {memoryId} added";

        // The count is read after the append, so it comes from the store's state with the new
        // entry already stored.
        int count = await _memoryStore.GetCountAsync(request.FocusKey, ct).ConfigureAwait(false);

        FocusMemoryResponse response = new("ok", message, null, count);
        return Result<FocusMemoryResponse>.Success(response);
    }

    private async Task<Result<FocusMemoryResponse>> HandleListAsync(FocusMemoryRequest request, CancellationToken ct)
    {
        // Count is passed to the store unchecked; how a null, zero or negative value is treated is
        // up to GetRecentAsync.
        IReadOnlyList<FocusMemoryEntry> memories = await _memoryStore.GetRecentAsync(request.FocusKey, request.Count, ct).ConfigureAwait(false);

        int count = await _memoryStore.GetCountAsync(request.FocusKey, ct).ConfigureAwait(false);

        // The returned count is the total stored, which can exceed the number of entries listed,
        // for example 25 total with Count 10.
        FocusMemoryResponse response = new("ok", null, memories, count);
        return Result<FocusMemoryResponse>.Success(response);
    }

    private async Task<Result<FocusMemoryResponse>> HandleRemoveAsync(FocusMemoryRequest request, CancellationToken ct)
    {
        // The ID is not checked against the store here; RemoveAsync receives it as given.
        if (string.IsNullOrWhiteSpace(request.MemoryId))
        {
            return Result<FocusMemoryResponse>.Failure(new Error("invalid_input", "MemoryId is required for remove operation"));
        }

        await _memoryStore.RemoveAsync(request.FocusKey, request.MemoryId, ct).ConfigureAwait(false);

        await _realtimeGateway.RouteAsync(
            new FocusRealtimeEvent("memory_removed", request.FocusKey, null),
            ct).ConfigureAwait(false);

        // Unlike add, remove does not re-read the store, so the count field is null.
        FocusMemoryResponse response = new("ok", $"Memory {request.MemoryId} removed", null, null);
        return Result<FocusMemoryResponse>.Success(response);
    }

    /// <summary>
    /// Lazy-register a Focus aggregate for the focus key on first memory write.
    /// Idempotent: if the focus already exists, this is a no-op. Failures here do NOT
    /// block the memory append — they are only logged.
    /// </summary>
    private async Task EnsureFocusExistsAsync(string focusKey, string? producedBy, CancellationToken ct)
    {
        // Every exception in here, including a missing tenant from GetCurrentTenantId, is logged
        // and swallowed, so HandleAddAsync still appends the memory.
        try
        {
            Domain.Aggregates.Focus? existing = await _focusRepository.LoadAsync(focusKey, ct).ConfigureAwait(false);
            // An existing aggregate ends the method, so repeated adds to the same key load once
            // each but save only on the first.
            if (existing is not null) return;

            string agentId = !string.IsNullOrWhiteSpace(producedBy) ? producedBy : "system";
            string tenantId = GetCurrentTenantId();

            // The focus key doubles as the focus text because no separate description is available
            // on this path.
            Domain.Aggregates.Focus aggregate = Domain.Aggregates.Focus.Create(
                focusKey: focusKey,
                focusText: focusKey,
                agentId: agentId,
                tenantId: tenantId);

            await _focusRepository.SaveAsync(aggregate, ct).ConfigureAwait(false);
            _logger.LogInformation(
                "focus_memory lazy-registered focus {FocusKey} (producer={Producer})",
                focusKey, agentId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "focus_memory failed to lazy-register focus {FocusKey}; memory will be orphaned in the discovery index",
                focusKey);
        }
    }

    /// <summary>
    /// Get current scope context from authenticated user.
    /// </summary>
    private ScopeContext GetCurrentScopeContext()
    {
        System.Security.Claims.ClaimsPrincipal? user = _httpContextAccessor.HttpContext?.User;

        // Only an authenticated principal gets past this check; a missing HttpContext or an
        // anonymous user falls through to the throw at the end.
        if (user is not null && user.Identity?.IsAuthenticated == true)
        {
            string? userId = _identityProvider.GetUserId(user);
            if (userId is null)
            {
                throw new InvalidOperationException(
                    $"Authenticated user has no user ID claim (sub). Token is malformed.");
            }

            // A null tenant throws here, while an empty string passes; GetCurrentTenantId below
            // also rejects an empty one.
            string? tenantId = _identityProvider.GetTenantId(user)
                ?? throw new InvalidOperationException(
                    $"Authenticated user has no tenant claim. Cannot route to default focus without tenant context.");

            // Email claim is used for default-focus derivation; null when the claim is missing.
            string? email = user.FindFirst("email")?.Value
                ?? user.FindFirst(System.Security.Claims.ClaimTypes.Email)?.Value;

            // The actor is the client ID when the token carries one, otherwise the user ID, so
            // tool calls made by a client are attributed to it while still acting on the user's
            // behalf.
            string? clientId = _identityProvider.GetClientId(user);

            return ScopeContext.OnBehalfOf(
                subjectUserId: userId,
                subjectEmail: email,
                tenantId: tenantId,
                actorId: clientId ?? userId);
        }

        throw new InvalidOperationException(
            "MCP tool call requires authentication. Ensure the request carries a valid Bearer token.");
    }

    /// <summary>
    /// Resolves the tenant again from the current user. It throws when an authenticated user has a
    /// null or empty tenant and returns "anonymous" for an unauthenticated one. From HandleAsync
    /// that branch is not reached, because GetCurrentScopeContext has already thrown for such a
    /// caller.
    /// </summary>
    private string GetCurrentTenantId()
    {
        System.Security.Claims.ClaimsPrincipal? user = _httpContextAccessor.HttpContext?.User;

        if (user is not null && user.Identity?.IsAuthenticated == true)
        {
            string? tenantId = _identityProvider.GetTenantId(user);
            if (string.IsNullOrEmpty(tenantId))
            {
                throw new InvalidOperationException(
                    "Authenticated user has no tenant claim. Cannot register Focus aggregate without tenant context.");
            }
            return tenantId;
        }

        return "anonymous";
    }
}
