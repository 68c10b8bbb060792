using ValraVan.Application.Abstractions.Services;
using ValraVan.Plugin.Abstractions.Consent;
using ValraVan.UI.Abstractions.Services;

namespace ValraVan.Api.Services;

/// <summary>
/// Token signing service for the API server host. Delegates creation to
/// <see cref="IConsentEngine.CreateSignedToken"/> so tokens created here use
/// the same signing as the consent engine.
/// </summary>
public sealed class ServerConsentTokenService : IUiConsentTokenService, IConsentTokenService
{
    /// <summary>
    /// The single signer shared with the engine; tokens issued here must verify against the
    /// engine's own key and format.
    /// </summary>
    private readonly IConsentEngine _engine;

    /// <summary>
    /// Implements both the UI and application token interfaces, so one instance can serve either
    /// registration with identical signing.
    /// </summary>
    public ServerConsentTokenService(IConsentEngine engine)
    {
        _engine = engine;
    }

    /// <inheritdoc />
    /// <remarks>
    /// Routes through <see cref="IConsentEngine.CreateSignedToken"/> so that the
    /// token is signed the same way the consent engine verifies it. No duplication of
    /// token-building logic.
    /// </remarks>
    public string CreateSignedToken(
        string type,
        string userId,
        string pluginName,
        string operation,
        string correlationId)
        => _engine.CreateSignedToken(type, userId, pluginName, operation, correlationId);
}
