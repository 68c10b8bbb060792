using ValraVan.Domain.Inbox;
using ValraVan.Plugin.Abstractions.Dispatch;
using ValraVan.Plugin.Abstractions.Manifest;

namespace ValraVan.Plugin.Abstractions.Inbox;

/// <summary>
/// Ask an inbox plugin for the content behind one of its notifications —
/// '<c>Carrier:PKG30001</c>' fetches the package, so a delivery template can be built
/// from its current content rather than the alert alone. The SDK routes it by the
/// native prefix exactly like any other command, and the verdict is the normalized
/// <see cref="RemoteSnapshot"/>.
/// </summary>
public sealed record FetchAggregateCommand(string AggregateKey, ScopeContext Scope)
    : IPluginCommand<RemoteSnapshot>
{
    /// <summary>
    /// The plugin name is the text before the first colon, so "Carrier:PKG30001" routes to
    /// "Carrier". A key with no colon routes to a plugin named after the whole key.
    /// </summary>
    public string PluginName => AggregateKey.Split(':', 2)[0];
    public string OperationName => "aggregate.fetch";
}
