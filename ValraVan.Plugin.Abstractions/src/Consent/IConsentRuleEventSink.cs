/*
 * Contract for recording consent rule events asynchronously, with optional cancellation.
 */
namespace ValraVan.Plugin.Abstractions.Consent;

public interface IConsentRuleEventSink
{
    Task RecordAsync(ConsentRuleEvent evt, CancellationToken ct = default);
}
