using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ValraVan.Workers;

/// <summary>
/// A background job that runs one pass per interval in a fresh DI scope. A failed pass is logged and
/// the next one runs on schedule; a disabled worker returns at once.
/// </summary>
public abstract class ScopedIntervalWorker : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;

    protected ScopedIntervalWorker(IServiceScopeFactory scopes, ILogger logger)
    {
        _scopes = scopes;
        Logger = logger;
    }

    protected ILogger Logger { get; }

    protected abstract bool Enabled { get; }

    protected abstract TimeSpan Interval { get; }

    protected virtual TimeSpan InitialDelay => TimeSpan.FromSeconds(30);

    /// <summary>One pass of the job, with services from the pass's own scope.</summary>
    protected internal abstract Task RunOnceAsync(IServiceProvider services, CancellationToken ct);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!Enabled)
        {
            Logger.LogInformation("{Worker} disabled by configuration", GetType().Name);
            return;
        }

        try
        {
            await Task.Delay(InitialDelay, stoppingToken).ConfigureAwait(false);
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    using var scope = _scopes.CreateScope();
                    await RunOnceAsync(scope.ServiceProvider, stoppingToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
                {
                    Logger.LogWarning(ex, "{Worker} pass failed; retrying in {Interval}", GetType().Name, Interval);
                }

                await Task.Delay(Interval, stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
