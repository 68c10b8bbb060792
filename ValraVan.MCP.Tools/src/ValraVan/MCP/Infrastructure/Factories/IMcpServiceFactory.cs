namespace ValraVan.MCP.Infrastructure.Factories;

/// <summary>
/// Gives MCP tools per-call service scopes and runs outside calls through a resilience pipeline.
/// </summary>
public interface IMcpServiceFactory
{
    /// <summary>Creates a fresh DI scope; services missing from the container resolve to null.</summary>
    IMcpServiceScope CreateScope();

    /// <summary>Runs <paramref name="operation"/> with retries on transient failures and a timeout.</summary>
    Task<T> ExecuteWithResilienceAsync<T>(Func<CancellationToken, Task<T>> operation, CancellationToken cancellationToken);
}

/// <summary>A disposable DI scope handed to one tool call.</summary>
public interface IMcpServiceScope : IDisposable
{
    /// <summary>Resolves <typeparamref name="T"/>, or null when it is not registered.</summary>
    T? GetService<T>() where T : class;
}
