/*
 * Gives Qdrant operation classes a shared client and one path for running remote calls. Both
 * ExecuteWithResilienceAsync overloads pass the operation and the caller's token to the resilience
 * policy when one is set. Otherwise they invoke the operation directly with the caller's token.
 */
using ValraVan.Storage.Abstractions;

namespace ValraVan.Storage.Qdrant;

internal abstract class QdrantOperationsBase
{
    protected readonly global::Qdrant.Client.QdrantClient Client;
    private readonly IResiliencePolicy _resiliencePolicy;

    protected QdrantOperationsBase(
        global::Qdrant.Client.QdrantClient client,
        IResiliencePolicy resiliencePolicy)
    {
        Client = client;
        _resiliencePolicy = resiliencePolicy;
    }

    protected async Task<T> ExecuteWithResilienceAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken)
    {
        // With no policy, the operation runs exactly once, with no added retry, timeout or
        // concurrency limit.
        if (_resiliencePolicy != null)
        {
            return await _resiliencePolicy.ExecuteAsync(operation, cancellationToken).ConfigureAwait(false);
        }
        return await operation(cancellationToken).ConfigureAwait(false);
    }

    protected async Task ExecuteWithResilienceAsync(
        Func<CancellationToken, Task> operation,
        CancellationToken cancellationToken)
    {
        if (_resiliencePolicy != null)
        {
            await _resiliencePolicy.ExecuteAsync(operation, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await operation(cancellationToken).ConfigureAwait(false);
        }
    }
}
