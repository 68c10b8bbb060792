namespace ValraVan.Plugin.Abstractions.OAuth;

/// <summary>Where to send the user to authorize, and the values the callback must match.</summary>
public sealed record OAuthAuthorizationResult
{
    public required string AuthorizationUrl { get; init; }
    public required string State { get; init; }

    /// <summary>PKCE verifier kept for the code exchange.</summary>
    public string? CodeVerifier { get; init; }

    /// <summary>Nonce the browser must present again at the callback.</summary>
    public string? CsrfNonce { get; init; }
}

/// <summary>An authorization started and waiting for its callback, keyed by <see cref="State"/>.</summary>
public sealed record OAuthPendingAuthorization
{
    public required string State { get; init; }
    public required string Provider { get; init; }
    public required string PluginName { get; init; }
    public required string CodeVerifier { get; init; }
    public required ScopeContext UserContext { get; init; }
    public DateTime CreatedAt { get; init; }
    public IReadOnlyList<string> RequestedScopes { get; init; } = [];
    public string? CsrfNonce { get; init; }
}

/// <summary>Token endpoint answer; <see cref="Success"/> false carries <see cref="Error"/>.</summary>
public sealed record OAuthTokenResult
{
    public bool Success { get; init; }
    public string? AccessToken { get; init; }
    public string? RefreshToken { get; init; }
    public DateTime? ExpiresAt { get; init; }
    public string? TokenType { get; init; }
    public IReadOnlyList<string>? Scopes { get; init; }

    /// <summary>Account e-mail read from the provider's user-info endpoint.</summary>
    public string? Email { get; init; }
    public string? Error { get; init; }
}

/// <summary>
/// Outcome of a callback code exchange. <see cref="PendingAuth"/> is null when the state matched
/// no pending authorization.
/// </summary>
public sealed record OAuthExchangeResult
{
    public OAuthPendingAuthorization? PendingAuth { get; init; }
    public required OAuthTokenResult Token { get; init; }
}
