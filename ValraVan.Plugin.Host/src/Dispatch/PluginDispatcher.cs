/*
 * Enforces consent before a plugin command runs and routes commands into fresh DI scopes.
 * ConsentPipelineBehavior looks up the plugin's manifest, reads the caller's "sub" claim from the
 * current HTTP request, awaits the consent check and only then calls the next stage.
 * PluginDispatcher creates a new scope for each call, resolves ISender or IRequester from it and
 * forwards the command, so the scope and its scoped services are disposed once the awaited call
 * finishes. The non-generic SendAsync keys a static cache of compiled delegates by runtime command
 * type, and that cache is shared by all dispatcher instances.
 */
using ValraVan.Plugin.Abstractions.Dispatch;
using ValraVan.Plugin.Host.Consent;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Dispatch;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Linq.Expressions;

namespace ValraVan.Plugin.Host.Dispatch;

/// <summary>
/// Pipeline behavior that enforces consent on every plugin command.
/// Uses direct constructor injection.
/// </summary>
public sealed class ConsentPipelineBehavior
    : IPipelineBehavior<IPluginCommand>
{
    private readonly ConsentMiddleware _consent;
    private readonly IPluginLoader _loader;
    private readonly IHttpContextAccessor _httpContext;

    public ConsentPipelineBehavior(
        ConsentMiddleware consent,
        IPluginLoader loader,
        IHttpContextAccessor httpContext)
    {
        _consent = consent;
        _loader = loader;
        _httpContext = httpContext;
    }

    public async Task HandleAsync(IPluginCommand message, PipelineDelegate next, CancellationToken ct)
    {
        // A missing manifest throws here, before consent is evaluated or next is called, so the
        // command's handler never runs.
        var manifest = _loader.GetManifest(message.PluginName)
            ?? throw new InvalidOperationException(
                $"No manifest found for plugin '{message.PluginName}'. " +
                "Cannot evaluate consent without a manifest — denying by default.");

        // End-user sub (if present), passed to ConsentMiddleware to correlate consent with the user.
        var userSub = _httpContext.HttpContext?.User?.FindFirst("sub")?.Value;

        // Any exception from the consent check propagates out of this method and skips next(),
        // which stops the rest of the chain.
        await _consent.EnsureConsentAsync(
            message.PluginName,
            message.OperationName,
            manifest,
            ct,
            userSub).ConfigureAwait(false);

        // Runs only after consent has completed without throwing.
        await next().ConfigureAwait(false);
    }
}

/// <summary>
/// Host implementation of IPluginDispatcher.
///
/// All dispatch happens through a freshly created scope:
///   - ISender.SendAsync&lt;TCommand&gt;() for fire-and-forget
///   - IRequester.RequestAsync&lt;TCommand,TResponse&gt;() for typed responses
/// </summary>
internal sealed class PluginDispatcher : IPluginDispatcher
{
    // Compiled-delegate cache: avoids reflection on each non-generic SendAsync call
    // by pre-building the closed ISender.SendAsync<TCommand>() call.
    private static readonly ConcurrentDictionary<Type, Func<ISender, object, CancellationToken, Task>> s_senderCache = new();

    private readonly IServiceProvider _host;
    private readonly ILogger<PluginDispatcher> _logger;

    public PluginDispatcher(
        IServiceProvider host,
        ILogger<PluginDispatcher> logger)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    // ── IPluginDispatcher: fire-and-forget ────────────────────────────────────

    /// <inheritdoc/>
    public async Task SendAsync<TCommand>(TCommand command, CancellationToken ct = default)
        where TCommand : class, IPluginCommand
    {
        ArgumentNullException.ThrowIfNull(command);

        _logger.LogDebug(
            "Dispatching {CommandType} to plugin '{Plugin}'",
            typeof(TCommand).Name,
            command.PluginName);

        // With `using var`, the scope is disposed when this method's awaited send completes, so
        // scoped handler dependencies live exactly as long as one dispatch.
        using var scope = _host.CreateScope();
        var sender = scope.ServiceProvider.GetRequiredService<ISender>();
        await sender.SendAsync(command, ct).ConfigureAwait(false);
    }

    /// <inheritdoc/>
    public async Task SendAsync(IPluginCommand command, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(command);

        _logger.LogDebug(
            "Dispatching {CommandType} (non-generic) to plugin '{Plugin}'",
            command.GetType().Name,
            command.PluginName);

        using var scope = _host.CreateScope();
        // The sender comes from the per-call scope while the delegate is cached, so the cache
        // never holds a scope or a sender.
        var sender = scope.ServiceProvider.GetRequiredService<ISender>();
        // Use the cached compiled delegate to avoid reflection on repeated calls
        var invoker = s_senderCache.GetOrAdd(
            command.GetType(),
            commandType =>
            {
                // This factory runs only when the cache has no entry for a type. Under concurrent
                // misses, ConcurrentDictionary may run it more than once, but only one delegate is
                // stored and returned.
                var senderParam  = Expression.Parameter(typeof(ISender), "sender");
                var objParam     = Expression.Parameter(typeof(object), "cmd");
                var ctParam      = Expression.Parameter(typeof(CancellationToken), "ct");
                // Closes the generic method over the runtime type. For a command of type
                // PingCommand this yields SendAsync<PingCommand>, so the sender is called with the
                // concrete type rather than IPluginCommand.
                var sendAsyncMit = typeof(ISender).GetMethod("SendAsync")!
                    .MakeGenericMethod(commandType);
                // The cast cannot fail for the command that created the entry because the cache
                // key is that command's own GetType().
                var call = Expression.Call(
                    senderParam, sendAsyncMit,
                    Expression.Convert(objParam, commandType),
                    ctParam);
                return Expression.Lambda<Func<ISender, object, CancellationToken, Task>>(
                    call, senderParam, objParam, ctParam).Compile();
            });

        // The cached delegate takes the scoped sender as an argument, which keeps it reusable
        // across scopes.
        await invoker(sender, command, ct).ConfigureAwait(false);
    }

    // ── IPluginDispatcher: typed request/response ─────────────────────────────

    /// <inheritdoc/>
    public async Task<TResponse> RequestAsync<TCommand, TResponse>(
        TCommand command,
        CancellationToken ct = default)
        where TCommand : class, IPluginCommand<TResponse>
    {
        ArgumentNullException.ThrowIfNull(command);

        _logger.LogDebug(
            "Requesting {CommandType} from plugin '{Plugin}'",
            typeof(TCommand).Name,
            command.PluginName);

        using var scope = _host.CreateScope();
        var requester = scope.ServiceProvider.GetRequiredService<IRequester>();
        // The response is awaited inside the using scope, which keeps the requester's scope alive
        // until the response arrives.
        return await requester.RequestAsync<TCommand, TResponse>(command, ct)
            .ConfigureAwait(false);
    }
}
