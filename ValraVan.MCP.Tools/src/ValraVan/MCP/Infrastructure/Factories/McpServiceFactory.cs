/*
 * Creates DI scopes that let tools only resolve services and dispose them. Outside operations run
 * through one static Polly pipeline that every instance shares. The timeout is added first, so it
 * is outermost, and its 30 seconds cover the first attempt, every retry and the waits between
 * them.
 */
using Microsoft.Extensions.DependencyInjection;
using Polly;
using Polly.Retry;

namespace ValraVan.MCP.Infrastructure.Factories;

/// <summary>
/// Default <see cref="IMcpServiceFactory"/>: scopes from the root provider, and a Polly pipeline of
/// three exponential retries (cancellation is never retried) inside a 30-second overall timeout.
/// </summary>
public sealed class McpServiceFactory(IServiceScopeFactory scopeFactory) : IMcpServiceFactory
{
    /// <summary>
    /// Any exception except OperationCanceledException is retried after 200, 400 and 800 ms, so a
    /// failing operation runs at most four times. When the timeout fires it cancels the operation's
    /// token, the resulting cancellation is not retried, and Polly raises TimeoutRejectedException.
    /// </summary>
    private static readonly ResiliencePipeline Pipeline = new ResiliencePipelineBuilder()
        .AddTimeout(TimeSpan.FromSeconds(30))
        .AddRetry(new RetryStrategyOptions
        {
            MaxRetryAttempts = 3,
            BackoffType = DelayBackoffType.Exponential,
            Delay = TimeSpan.FromMilliseconds(200),
            ShouldHandle = new PredicateBuilder().Handle<Exception>(ex => ex is not OperationCanceledException)
        })
        .Build();

    /// <inheritdoc />
    public IMcpServiceScope CreateScope() => new Scope(scopeFactory.CreateScope());

    /// <inheritdoc />
    public async Task<T> ExecuteWithResilienceAsync<T>(Func<CancellationToken, Task<T>> operation, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(operation);
        return await Pipeline.ExecuteAsync(async ct => await operation(ct).ConfigureAwait(false), cancellationToken)
            .ConfigureAwait(false);
    }

    private sealed class Scope(IServiceScope inner) : IMcpServiceScope
    {
        /// <summary>
        /// An unregistered type yields null instead of throwing.
        /// </summary>
        public T? GetService<T>() where T : class => inner.ServiceProvider.GetService<T>();

        public void Dispose() => inner.Dispose();
    }
}
