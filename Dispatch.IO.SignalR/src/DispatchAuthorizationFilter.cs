/*
 * Checks, before a hub method runs, that the caller may send the named message type. For the
 * Dispatch and Request methods it takes the first argument as the message type, asks the options
 * for that type's policy name, resolves it through the policy provider and evaluates it against
 * the connection's user. A refusal throws a HubException before next is called, so the hub method
 * does not run; other hub methods pass straight to next.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;

namespace Dispatch.IO.SignalR;

/// <summary>
/// Per-message authorization filter for <see cref="DispatchHub"/>.
/// </summary>
public sealed class DispatchAuthorizationFilter : IHubFilter
{
    private readonly DispatchHubAuthorizationOptions _options;
    private readonly IAuthorizationService _authorizationService;
    private readonly IAuthorizationPolicyProvider _policyProvider;

    /// <summary>
    /// Only these two methods take a message type as their first argument; every other hub method,
    /// Ack included, is passed through without a check.
    /// </summary>
    private static readonly HashSet<string> DispatchMethods = new(StringComparer.OrdinalIgnoreCase)
    {
        "Dispatch",
        "Request"
    };

    public DispatchAuthorizationFilter(
        IOptions<DispatchHubAuthorizationOptions> options,
        IAuthorizationService authorizationService,
        IAuthorizationPolicyProvider policyProvider)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(authorizationService);
        ArgumentNullException.ThrowIfNull(policyProvider);

        _options = options.Value;
        _authorizationService = authorizationService;
        _policyProvider = policyProvider;
    }

    public async ValueTask<object?> InvokeMethodAsync(
        HubInvocationContext invocationContext,
        Func<HubInvocationContext, ValueTask<object?>> next)
    {
        ArgumentNullException.ThrowIfNull(invocationContext);
        ArgumentNullException.ThrowIfNull(next);

        if (DispatchMethods.Contains(invocationContext.HubMethodName)
            && invocationContext.HubMethodArguments.Count > 0
            && invocationContext.HubMethodArguments[0] is string messageType)
        {
            await AuthorizeMessageAsync(invocationContext, messageType).ConfigureAwait(false);
        }

        return await next(invocationContext).ConfigureAwait(false);
    }

    private async Task AuthorizeMessageAsync(HubInvocationContext context, string messageType)
    {
        var policyName = _options.GetPolicyForMessage(messageType);

        // Null means the type has no explicit mapping and DefaultPolicy is null; AllowUnmapped
        // then decides between letting the call through and rejecting it.
        if (policyName == null)
        {
            if (_options.AllowUnmapped)
                return;

            throw new HubException(
                $"Message type '{messageType}' is not mapped to an authorization policy and unmapped types are denied.");
        }

        var policy = await _policyProvider.GetPolicyAsync(policyName).ConfigureAwait(false);

        // A mapped name that neither the dispatch prefixes nor the fallback provider recognises
        // ends up here, e.g. RequirePolicy("PlaceOrder", "Admins") with no "Admins" policy
        // registered.
        if (policy is null)
        {
            throw new HubException(
                $"Authorization policy '{policyName}' for message type '{messageType}' was not found.");
        }

        // A connection without a user is checked as an empty, unauthenticated principal, so any
        // policy that requires an authenticated user fails.
        var user = context.Context.User ?? new ClaimsPrincipal();
        var authResult = await _authorizationService.AuthorizeAsync(user, policy).ConfigureAwait(false);

        if (!authResult.Succeeded)
        {
            throw new HubException(
                $"Authorization failed for message type '{messageType}' under policy '{policyName}'.");
        }
    }
}
