/*
 * Creates a signed token from a type, user, plugin, operation and correlation id.
 */
namespace ValraVan.Application.Abstractions.Services;

public interface IConsentTokenService
{
    string CreateSignedToken(string type, string userId, string pluginName, string operation, string correlationId);
}
