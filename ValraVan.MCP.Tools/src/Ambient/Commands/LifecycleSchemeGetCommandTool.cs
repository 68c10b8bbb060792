using Microsoft.AspNetCore.Http;

using ValraVan.Identity.Abstractions;

using ValraVan.Lifecycle.Abstractions;
using ValraVan.MCP.Infrastructure;
using ValraVan.SharedKernel;

using ModelContextProtocol.Server;

using System.Linq;


namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

/// <summary>
/// Side-effect-free command handler for the ambient <c>lifecycle/scheme/get</c>
/// MCP tool — fetch a registered lifecycle scheme by id + version.
/// </summary>
/// <value>
/// Field <c>schemes</c> is the <see cref="ILifecycleSchemeStore"/> the scheme is
/// fetched from. Field <c>identity</c> resolves the caller's tenant
/// id. Field <c>http</c> is the inbound HTTP-context accessor (caller identity).
/// Invariant: never mutates a scheme. Note: the tool is <b>authenticated-only</b>, not
/// admin-gated.
/// </value>
public sealed class LifecycleSchemeGetCommandTool : ILifecycleSchemeGetCommandHandler
{
    private readonly ILifecycleSchemeStore schemes;
    private readonly IIdentityProvider identity;
    private readonly IHttpContextAccessor http;

    /// <summary>
    /// Initializes a new instance of the <see cref="LifecycleSchemeGetCommandTool"/>
    /// class with its DI dependencies.
    /// </summary>
    /// <param name="schemes">The <see cref="ILifecycleSchemeStore"/> the scheme is looked up in.</param>
    /// <param name="identity">The <see cref="IIdentityProvider"/> that resolves the caller's tenant.</param>
    /// <param name="http">The inbound HTTP-context accessor carrying the caller's <see cref="System.Security.Claims.ClaimsPrincipal"/>.</param>
    public LifecycleSchemeGetCommandTool(ILifecycleSchemeStore schemes, IIdentityProvider identity, IHttpContextAccessor http)
    {
        this.schemes = schemes;
        this.identity = identity;
        this.http = http;
    }

    /// <summary>
    /// Handles an ambient <c>lifecycle/scheme/get</c> request — look up a lifecycle
    /// scheme by id (+ optional version) and project it to a
    /// <see cref="LifecycleSchemeView"/>. Read-only.
    /// </summary>
    /// <param name="request">The body of the ambient MCP tool invocation.</param>
    /// <param name="ct">The <see cref="CancellationToken"/> to observe.</param>
    /// <returns>The scheme projection, or a typed failure on input/auth error or unknown scheme.</returns>
    public async Task<Result<LifecycleSchemeView>> HandleAsync(LifecycleSchemeGetRequest request, CancellationToken ct = default)
    {
        // A null request is a caller bug, so it throws; every other bad input comes back as a
        // typed failure.
        ArgumentNullException.ThrowIfNull(request);

        // HttpContext is null outside an HTTP request, and that case falls through to the
        // auth_required failure the same way an anonymous user does.
        var principal = http.HttpContext?.User;
        if (principal is not { Identity.IsAuthenticated: true })
            return Result<LifecycleSchemeView>.Failure(new Error("auth_required", "Authentication required"));
        // The tenant must resolve before any lookup, so a signed-in user without a tenant claim is
        // refused even though the scheme id is valid.
        var tid = identity.GetTenantId(principal);
        if (string.IsNullOrEmpty(tid))
            return Result<LifecycleSchemeView>.Failure(new Error("no_tenant", "Authenticated user has no tenant claim"));

        // Input is checked only after the auth checks, so an unauthenticated caller gets
        // auth_required and never learns whether the id was well formed.
        if (string.IsNullOrWhiteSpace(request.SchemeId))
            return Result<LifecycleSchemeView>.Failure(new Error("invalid_input", "SchemeId is required"));

        // A supplied version picks that exact version; a null Version reads the latest, so a
        // request of id "x" with no version returns whichever version is newest.
        var scheme = request.Version is int v
            ? await schemes.GetAsync(request.SchemeId, v, ct).ConfigureAwait(false)
            : await schemes.GetLatestAsync(request.SchemeId, ct).ConfigureAwait(false);

        // Both an unknown id and an unknown version of a known id produce this same failure, and
        // the message names only the id.
        if (scheme is null)
            return Result<LifecycleSchemeView>.Failure(new Error("lifecycle_scheme_not_found", $"No scheme '{request.SchemeId}'."));

        // Forms and effects are reduced to a has-form flag and an effect count, so the view never
        // carries their contents.
        return Result<LifecycleSchemeView>.Success(new LifecycleSchemeView(
            scheme.SchemeId,
            scheme.Version,
            scheme.AdapterKey,
            scheme.States.Select(s => new SchemeStateView(s.Id, s.Name, s.IsInitial, s.IsTerminal)).ToList(),
            scheme.Transitions.Select(t => new SchemeTransitionView(t.Id, t.Name, t.FromStateId, t.ToStateId, t.Form is not null, t.Effects.Count)).ToList()));
    }
}
