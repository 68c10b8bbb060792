/*
 * Declares the messaging contract between modules: broadcast publishing, sends and requests aimed
 * at a named module, and per-module subscriptions that return a disposable handle.
 */
namespace Dispatch.Modules;

/// <summary>
/// Provides intra-process pub/sub and request/response communication between modules.
/// </summary>
public interface IModuleBus
{
    Task PublishAsync<TMessage>(TMessage message, CancellationToken ct = default) where TMessage : class;
    Task SendAsync<TMessage>(string targetModule, TMessage message, CancellationToken ct = default) where TMessage : class;
    /// <summary>
    /// Only the request is constrained to a class, so responses may also be value types.
    /// </summary>
    Task<TResponse> RequestAsync<TRequest, TResponse>(string targetModule, TRequest request, CancellationToken ct = default)
        where TRequest : class;
    IDisposable Subscribe<TMessage>(string moduleName, Func<TMessage, CancellationToken, Task> handler)
        where TMessage : class;
}
