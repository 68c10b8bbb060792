/*
 * Declares a policy that runs asynchronous operations, each handed a cancellation token.
 */
namespace ValraVan.Application.Resilience;

public interface IApplicationResiliencePolicy
{
    Task<TResult> ExecuteAsync<TResult>(
        Func<CancellationToken, Task<TResult>> operation,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Overload for operations that return no result.
    /// </summary>
    Task ExecuteAsync(
        Func<CancellationToken, Task> operation,
        CancellationToken cancellationToken = default);
}
