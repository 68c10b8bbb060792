using Microsoft.AspNetCore.Http;

using System.Text.Json;

using ValraVan.Identity.Abstractions;

using ValraVan.Lifecycle.Abstractions;
using ValraVan.Lifecycle.Application;
using ValraVan.MCP.Infrastructure;
using ValraVan.SharedKernel;

using ModelContextProtocol.Server;

using System.Linq;


namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>
/// Side-effect-scoped command handler for the ambient <c>lifecycle/scheme/publish</c>
/// MCP tool.
/// </summary>
/// <value>
/// Field <c>authoring</c> is the injected <see cref="LifecycleSchemeAuthoringService"/>
/// that lints, versions, and registers the scheme.
/// Field <c>identity</c> resolves the caller's tenant id. Field <c>http</c> is
/// the inbound HTTP-context accessor — the caller's identity and roles come from
/// <c>HttpContext.User</c>, so the request body carries no actor.
/// Invariant: never evaluates or dispatches a scheme. Admin-gated.
/// </value>
public sealed class LifecycleSchemePublishCommandTool : ILifecycleSchemePublishCommandHandler
{
    private readonly LifecycleSchemeAuthoringService authoring;
    private readonly IIdentityProvider identity;
    private readonly IHttpContextAccessor http;
    /// <summary>
    /// The maximum accepted <see cref="LifecycleSchemePublishRequest.SchemeJson"/>
    /// length (256 KB).
    /// </summary>
    private const int MaxSchemeJsonLength = 262_144;

    /// <summary>
    /// Initializes a new instance of the <see cref="LifecycleSchemePublishCommandTool"/>
    /// class with its DI dependencies.
    /// </summary>
    /// <param name="authoring">The <see cref="LifecycleSchemeAuthoringService"/> that lints, versions, and registers the scheme.</param>
    /// <param name="identity">The <see cref="IIdentityProvider"/> that resolves the caller's tenant.</param>
    /// <param name="http">The inbound HTTP-context accessor carrying the caller's <see cref="System.Security.Claims.ClaimsPrincipal"/>.</param>
    public LifecycleSchemePublishCommandTool(LifecycleSchemeAuthoringService authoring, IIdentityProvider identity, IHttpContextAccessor http)
    {
        this.authoring = authoring;
        this.identity = identity;
        this.http = http;
    }

    /// <summary>
    /// Handles an ambient <c>lifecycle/scheme/publish</c> request — auth + the admin
    /// role check, then the lint → version → register pipeline of the
    /// <see cref="LifecycleSchemeAuthoringService"/>.
    /// </summary>
    /// <param name="request">The body of the ambient MCP tool invocation.</param>
    /// <param name="ct">The <see cref="CancellationToken"/> to observe.</param>
    /// <returns>A projected publish response, or a typed failure on input/auth/authorization error.</returns>
    public async Task<Result<LifecycleSchemePublishResponse>> HandleAsync(
        LifecycleSchemePublishRequest request, CancellationToken ct = default)
    {
        // A null request throws; all other rejections come back as Result failures in a fixed
        // order: auth, tenant, role, input.
        ArgumentNullException.ThrowIfNull(request);

        var principal = http.HttpContext?.User;
        if (principal is not { Identity.IsAuthenticated: true })
            return Result<LifecycleSchemePublishResponse>.Failure(new Error("auth_required", "Authentication required"));
        var tid = identity.GetTenantId(principal);
        if (string.IsNullOrEmpty(tid))
            return Result<LifecycleSchemePublishResponse>.Failure(new Error("no_tenant", "Authenticated user has no tenant claim"));

        // Registering a live scheme is an admin surface.
        if (!principal.IsInRole("admin") && !principal.IsInRole("ValraVan-admin"))
            return Result<LifecycleSchemePublishResponse>.Failure(new Error("forbidden", "Lifecycle scheme publish requires the admin role"));

        // The length check counts UTF-16 chars, not bytes, so the 262,144 limit equals 256 KB only
        // for single-byte content. It runs before parsing, so oversized text is never
        // deserialized.
        if (string.IsNullOrWhiteSpace(request.SchemeJson) || request.SchemeJson.Length > MaxSchemeJsonLength)
            return Result<LifecycleSchemePublishResponse>.Failure(
                new Error("invalid_input", "SchemeJson is required and must be under 256 KB"));

        // Any exception from deserialization, malformed JSON or a bad value alike, becomes
        // invalid_input with the parser's message passed back to the caller.
        LifecycleScheme? scheme;
        try
        {
            scheme = JsonSerializer.Deserialize<LifecycleScheme>(request.SchemeJson, ValraVan.SharedKernel.SafeJson.CamelCase);
        }
        catch (Exception ex)
        {
            return Result<LifecycleSchemePublishResponse>.Failure(
                new Error("invalid_input", $"Invalid scheme: {ex.Message}"));
        }
        // The JSON literal "null" parses without throwing and yields null, so it needs its own
        // check here.
        if (scheme is null)
            return Result<LifecycleSchemePublishResponse>.Failure(
                new Error("invalid_input", "SchemeJson did not parse to a scheme."));

        // Lint findings do not turn the call into a failure: the response reports Published and
        // Version alongside the findings, so a caller must read Published to know whether the
        // scheme registered.
        var result = await authoring.PublishAsync(scheme, ct).ConfigureAwait(false);
        // Each finding is flattened to "Code: Detail", for example "X1: missing initial state".
        return Result<LifecycleSchemePublishResponse>.Success(new LifecycleSchemePublishResponse(
            result.Published, result.Version,
            result.Findings.Select(f => $"{f.Code}: {f.Detail}").ToList()));
    }
}
