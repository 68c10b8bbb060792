/*
 * Fires one named transition of a lifecycle scheme on an entity, acting as the authenticated
 * caller. The handler checks, in order, authentication, the tenant and user claims, the required
 * request fields and the entity id and type. It then loads the scheme by explicit version or as
 * the latest and parses optional JSON form input into a string-keyed map. Scheme, entity
 * reference, actor and form map then go to the engine. Every rejection, including one reported by
 * the engine, comes back as a Result failure with an error code; only a null request throws.
 */
namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

using ValraVan.Identity.Abstractions;
using ValraVan.Entities.Abstractions;
using ValraVan.Lifecycle.Abstractions;
using ValraVan.SharedKernel;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Fires an ordinary workflow transition via lifecycle_fire through
/// <see cref="ILifecycleEnginePort.FireAsync"/>. Caller identity comes from the authenticated
/// ClaimsPrincipal — never from parameters.
/// </summary>
public sealed class LifecycleFireCommandTool : ILifecycleFireCommandHandler
{
    private readonly ILifecycleEnginePort _engine;
    private readonly ILifecycleSchemeStore _schemes;
    private readonly IIdentityProvider _identity;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger<LifecycleFireCommandTool> _logger;

    /// <summary>
    /// Applies to EntityId and EntityType only; SchemeId and Transition are checked just for being
    /// non-blank.
    /// </summary>
    private const int MaxIdLength = 256;
    /// <summary>
    /// The limit is 65,536 characters of string length, checked before any JSON parsing is
    /// attempted.
    /// </summary>
    private const int MaxFormInputLength = 64 * 1024;

    public LifecycleFireCommandTool(
        ILifecycleEnginePort engine,
        ILifecycleSchemeStore schemes,
        IIdentityProvider identity,
        IHttpContextAccessor httpContextAccessor,
        ILogger<LifecycleFireCommandTool> logger)
    {
        _engine = engine;
        _schemes = schemes;
        _identity = identity;
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
    }

    public async Task<Result<LifecycleFireResponse>> HandleAsync(LifecycleFireRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Identity comes from the authenticated principal — never from parameters.
        var principal = _httpContextAccessor.HttpContext?.User;
        // The comparison with true rejects a missing HttpContext, a missing identity and an
        // unauthenticated one alike.
        if (principal?.Identity?.IsAuthenticated != true)
        {
            return Result<LifecycleFireResponse>.Failure(new Error("auth_required", "Authentication required"));
        }

        var tenantId = _identity.GetTenantId(principal);
        if (string.IsNullOrEmpty(tenantId))
        {
            return Result<LifecycleFireResponse>.Failure(new Error("no_tenant", "Authenticated user has no tenant claim"));
        }

        var userId = _identity.GetUserId(principal);
        if (string.IsNullOrEmpty(userId))
        {
            return Result<LifecycleFireResponse>.Failure(new Error("auth_required", "Unable to determine caller identity"));
        }

        if (string.IsNullOrWhiteSpace(request.SchemeId))
        {
            return Result<LifecycleFireResponse>.Failure(new Error("invalid_input", "SchemeId is required"));
        }

        if (string.IsNullOrWhiteSpace(request.EntityId))
        {
            return Result<LifecycleFireResponse>.Failure(new Error("invalid_input", "EntityId is required"));
        }

        if (string.IsNullOrWhiteSpace(request.Transition))
        {
            return Result<LifecycleFireResponse>.Failure(new Error("invalid_input", "Transition is required"));
        }

        if (IsUnsafeId(request.EntityId) || IsUnsafeId(request.EntityType))
        {
            return Result<LifecycleFireResponse>.Failure(
                new Error("invalid_input", "EntityId/EntityType must contain no control characters and be at most 256 characters"));
        }

        // With SchemeVersion 3 the scheme is fetched as version 3 of SchemeId; with no version the
        // latest is used, and a null from either store call ends in lifecycle_scheme_not_found.
        var scheme = request.SchemeVersion is int version
            ? await _schemes.GetAsync(request.SchemeId, version, ct).ConfigureAwait(false)
            : await _schemes.GetLatestAsync(request.SchemeId, ct).ConfigureAwait(false);
        if (scheme is null)
        {
            return Result<LifecycleFireResponse>.Failure(
                new Error("lifecycle_scheme_not_found", $"No lifecycle scheme '{request.SchemeId}'{(request.SchemeVersion is int v ? $" v{v}" : "")}."));
        }

        // Stays null when FormInput is null, empty or whitespace, and that null is what the engine
        // receives as form input.
        IReadOnlyDictionary<string, object>? formContext = null;
        if (!string.IsNullOrWhiteSpace(request.FormInput))
        {
            if (request.FormInput.Length > MaxFormInputLength)
            {
                return Result<LifecycleFireResponse>.Failure(
                    new Error("invalid_input", "FormInput exceeds the maximum allowed size"));
            }

            if (!TryParseFormInput(request.FormInput, out formContext))
            {
                return Result<LifecycleFireResponse>.Failure(
                    new Error("invalid_input", "FormInput must be a flat JSON object of field values"));
            }
        }

        // Best-effort email claim — not all auth providers set it; never log it.
        var email = principal.FindFirst("email")?.Value
            ?? principal.FindFirst(ClaimTypes.Email)?.Value;
        var actor = new LifecycleActor(tenantId, userId, email);
        // When EntityType is omitted the scheme's AdapterKey doubles as the entity type; the
        // tenant comes from the caller's claims, not from the request.
        var entityRef = new EntityRef(
            scheme.AdapterKey,
            request.EntityType ?? scheme.AdapterKey,
            request.EntityId,
            tenantId);

        _logger.LogInformation(
            "lifecycle_fire scheme={Scheme} v{Version} entity={Entity} transition={Transition} actor={Actor}",
            scheme.SchemeId, scheme.Version, request.EntityId, request.Transition, userId);

        // Both context and eventContext are passed as null; beyond the transition name, only the
        // form map carries request data.
        var result = await _engine.FireAsync(
            scheme,
            entityRef,
            actor,
            request.Transition,
            context: null!,
            formInput: formContext!,
            eventContext: null,
            ct).ConfigureAwait(false);

        // When the engine rejects without a code or message, lifecycle_illegal_transition and a
        // generic message fill in.
        if (!result.Success)
        {
            return Result<LifecycleFireResponse>.Failure(
                new Error(
                    result.ErrorCode ?? "lifecycle_illegal_transition",
                    result.ErrorMessage ?? "Transition was rejected."));
        }

        // The version reported is the loaded scheme's, so a call without SchemeVersion learns
        // which version was actually used.
        return Result<LifecycleFireResponse>.Success(new LifecycleFireResponse(
            scheme.SchemeId,
            scheme.Version,
            request.EntityId,
            request.Transition,
            result.FromStateId,
            result.ToStateId));
    }

    /// <summary>
    /// Null counts as safe, which lets an omitted EntityType through; a 257-character value, or one
    /// holding a tab or newline, is unsafe.
    /// </summary>
    private static bool IsUnsafeId(string? value) =>
        value != null && (value.Length > MaxIdLength || value.Any(char.IsControl));

    // Flat JSON object -> form context. Strings and booleans are stored as strings, null as an
    // empty string; numbers, objects and arrays are stored as raw JSON text.
    private static bool TryParseFormInput(string json, out IReadOnlyDictionary<string, object> context)
    {
        // Assigned up front so the out parameter is set on every return path, including the
        // failing ones.
        context = null!;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Arrays and scalars such as [1,2] or 5 are valid JSON but rejected here, since only
            // an object's properties can become fields.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // Keys are matched case-sensitively, and because the indexer overwrites, a name
            // repeated in the JSON keeps its last value.
            var dict = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var property in doc.RootElement.EnumerateObject())
            {
                // For {"a":"x","b":true,"c":null,"d":1.50,"e":{"f":1}} the map holds a="x",
                // b="true", c="", d="1.50" and e="{"f":1}", with raw text keeping the JSON's own
                // formatting.
                dict[property.Name] = property.Value.ValueKind switch
                {
                    JsonValueKind.String => property.Value.GetString() ?? "",
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    JsonValueKind.Null => "",
                    _ => property.Value.GetRawText(),
                };
            }

            context = dict;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
