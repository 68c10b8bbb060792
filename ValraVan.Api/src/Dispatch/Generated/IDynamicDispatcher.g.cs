using System.Threading.Tasks;

namespace Dispatch.Generated;

[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Dispatch.Generators", "1.0.0")]
internal static class DispatchExtensions
{
    /// <inheritdoc cref="global::Dispatch.IRequester.RequestAsync{TRequest,TResponse}"/>
    public static global::System.Threading.Tasks.Task<global::ValraVan.Domain.Inbox.RemoteSnapshot> RequestAsync(this global::Dispatch.IRequester requester, global::ValraVan.Plugin.Abstractions.Inbox.FetchAggregateCommand message, global::System.Threading.CancellationToken ct = default)
        => requester.RequestAsync<global::ValraVan.Plugin.Abstractions.Inbox.FetchAggregateCommand, global::ValraVan.Domain.Inbox.RemoteSnapshot>(message, ct);
}
