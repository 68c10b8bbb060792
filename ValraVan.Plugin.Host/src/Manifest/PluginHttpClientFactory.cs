using System;
using System.Collections.Generic;
using System.Net.Http;
using ValraVan.Plugin.Abstractions.Manifest;

namespace ValraVan.Plugin.Host.Manifest;

/// <summary>
/// Plugin-scoped <see cref="IHttpClientFactory"/> that returns gated
/// <see cref="HttpClient"/> instances. Rather than delegating to the host-core
/// factory and attaching the handler after construction, this factory is
/// plugin-scoped at the source — each <see cref="CreateClient"/> call builds a
/// fresh <see cref="PluginHttpClientHandler"/> chained onto the same shared
/// <see cref="SocketsHttpHandler"/>.
/// </summary>
internal sealed class PluginHttpClientFactory : IHttpClientFactory, IDisposable
{
    private readonly string _pluginName;
    private readonly IReadOnlyList<string> _allowedHosts;
    private readonly IPluginAuditLog _auditLog;
    /// <summary>
    /// Connections are recycled every 5 minutes so DNS changes for allowed hosts are picked up on
    /// the long-lived shared handler.
    /// </summary>
    private readonly SocketsHttpHandler _sharedHandler = new()
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(5)
    };

    internal PluginHttpClientFactory(string pluginName, IReadOnlyList<string> allowedHosts, IPluginAuditLog auditLog)
    {
        _pluginName = pluginName ?? throw new ArgumentNullException(nameof(pluginName));
        _allowedHosts = allowedHosts ?? throw new ArgumentNullException(nameof(allowedHosts));
        _auditLog = auditLog ?? throw new ArgumentNullException(nameof(auditLog));
    }

    /// <inheritdoc />
    public HttpClient CreateClient(string name)
    {
        // A new gating handler per client keeps each HttpClient independent; the shared inner
        // handler holds the connection pool.
        var handler = new PluginHttpClientHandler(_pluginName, _allowedHosts, _auditLog)
        {
            InnerHandler = _sharedHandler
        };

        // disposeHandler: false — disposing the per-client handler would also dispose
        // the shared SocketsHttpHandler, which is owned by this factory and disposed via Dispose.
        return new HttpClient(handler, disposeHandler: false);
    }

    /// <summary>Releases the shared <see cref="SocketsHttpHandler"/> and its connection pool.</summary>
    public void Dispose() => _sharedHandler.Dispose();
}
