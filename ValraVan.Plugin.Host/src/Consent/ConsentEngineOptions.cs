namespace ValraVan.Plugin.Host.Consent;

/// <summary>Options of <see cref="ConsentEngine"/>, bound from <c>Plugins:Consent</c>.</summary>
public sealed class ConsentEngineOptions
{
    /// <summary>
    /// Secret for signing consent tokens. Empty: a random per-process key, so tokens are only
    /// honoured by the process that minted them.
    /// </summary>
    public string? TokenSigningKey { get; set; }

    /// <summary>How long a minted consent token stays valid.</summary>
    public TimeSpan TokenLifetime { get; set; } = TimeSpan.FromMinutes(15);
}
