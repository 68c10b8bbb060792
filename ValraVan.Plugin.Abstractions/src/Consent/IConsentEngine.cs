/*
 * Consent engine contract: turns a context into a decision and issues signed tokens.
 */
namespace ValraVan.Plugin.Abstractions.Consent;
public interface IConsentEngine
{
    ConsentDecision Evaluate(ConsentContext context);
    string CreateSignedToken(string type, string userId, string pluginName, string operation, string correlationId);
}
