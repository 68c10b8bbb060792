namespace ValraVan.Plugin.Abstractions.Dispatch;

/// <summary>
/// Server-side dispatcher. Routes to handlers by operation + optional entity context.
/// </summary>
public interface IPluginDispatcher
{
    /// <summary>
    /// Fire-and-forget: log event, save config, trigger background work.
    /// Throws if no handler found.
    /// </summary>
    Task SendAsync<TCommand>(TCommand command, CancellationToken ct = default)
        where TCommand : class, IPluginCommand;

    /// <summary>
    /// Generic overload for MCP tool dispatch where command type is unknown at compile time.
    /// Resolves handler by PluginName + OperationName.
    /// </summary>
    Task SendAsync(IPluginCommand command, CancellationToken ct = default);

    /// <summary>
    /// Query-response: fetch forecast, get capabilities, read config.
    /// Returns typed response. Throws if no handler found.
    /// </summary>
    Task<TResponse> RequestAsync<TCommand, TResponse>(TCommand command, CancellationToken ct = default)
        where TCommand : class, IPluginCommand<TResponse>;
}
