using System;
using System.Collections.Generic;

namespace Dispatch.IO.SignalR;

/// <summary>
/// Configuration options for per-message authorization on <see cref="DispatchHub"/>.
/// </summary>
public sealed class DispatchHubAuthorizationOptions
{
    /// <summary>
    /// Default authorization policy applied to all messages when no explicit mapping exists.
    /// If null, unmapped messages are allowed when <see cref="AllowUnmapped"/> is true.
    /// </summary>
    public string? DefaultPolicy { get; set; }

    /// <summary>
    /// Whether unmapped message types are allowed to proceed through the hub.
    /// When false, messages without an explicit policy mapping are rejected.
    /// Default: false.
    /// </summary>
    public bool AllowUnmapped { get; set; }

    /// <summary>
    /// Message type keys are case-insensitive, so "PlaceBet" and "placebet" share one policy entry.
    /// </summary>
    private readonly Dictionary<string, string> _policyMap = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Requires a specific named policy for the given message type.
    /// </summary>
    public DispatchHubAuthorizationOptions RequirePolicy(string messageType, string policyName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(messageType);
        ArgumentException.ThrowIfNullOrWhiteSpace(policyName);

        // A later RequirePolicy, RequireScope or RequireRole for the same type replaces the
        // earlier mapping.
        _policyMap[messageType] = policyName;
        return this;
    }

    /// <summary>
    /// Requires a specific scope claim to be present for the given message type.
    /// Shorthand for <c>RequirePolicy(messageType, $"dispatch:scope:{scopeName}")</c>;
    /// the policy is built by <see cref="DispatchHubPolicyProvider"/>.
    /// </summary>
    public DispatchHubAuthorizationOptions RequireScope(string messageType, string scopeName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(messageType);
        ArgumentException.ThrowIfNullOrWhiteSpace(scopeName);

        // For example, RequireScope("PlaceBet", "bets.write") stores the policy name
        // "dispatch:scope:bets.write".
        _policyMap[messageType] = $"dispatch:scope:{scopeName}";
        return this;
    }

    /// <summary>
    /// Requires a specific role for the given message type.
    /// Shorthand for <c>RequirePolicy(messageType, $"dispatch:role:{roleName}")</c>;
    /// the policy is built by <see cref="DispatchHubPolicyProvider"/>.
    /// </summary>
    public DispatchHubAuthorizationOptions RequireRole(string messageType, string roleName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(messageType);
        ArgumentException.ThrowIfNullOrWhiteSpace(roleName);

        _policyMap[messageType] = $"dispatch:role:{roleName}";
        return this;
    }

    /// <summary>
    /// Gets the effective policy name for a message type.
    /// Returns the mapped policy, or the default policy if no mapping exists.
    /// Returns null if no mapping and no default is configured.
    /// </summary>
    public string? GetPolicyForMessage(string messageType)
    {
        // An explicit mapping always takes precedence over DefaultPolicy.
        if (_policyMap.TryGetValue(messageType, out var policy))
            return policy;

        return DefaultPolicy;
    }

    /// <summary>
    /// Returns true if the given message type has an explicit policy mapping.
    /// </summary>
    public bool HasExplicitPolicy(string messageType)
        => _policyMap.ContainsKey(messageType);
}
