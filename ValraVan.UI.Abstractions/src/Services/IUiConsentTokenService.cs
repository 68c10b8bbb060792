namespace ValraVan.UI.Abstractions.Services;

/// <summary>
/// Mints signed consent tokens.
/// </summary>
public interface IUiConsentTokenService
{
    /// <summary>
    /// The correlation id ties the signed token to one consent request.
    /// </summary>
    string CreateSignedToken(string type, string userId, string pluginName, string operation,
        string correlationId);
}
