/*
 * Changed and WaitAsync form a signal that a caller can await, with cancellation.
 */
namespace ValraVan.Application.Abstractions.Webhooks;

public interface IWebhookRegistrationSignal
{
    void Changed();
    Task WaitAsync(CancellationToken ct);
}
