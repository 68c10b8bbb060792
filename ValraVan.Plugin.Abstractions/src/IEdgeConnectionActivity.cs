using ValraVan.Domain.ValueObjects;

namespace ValraVan.Plugin.Abstractions;

/// <summary>
/// Tracks whether each EDGE connection's inbox relay is currently active
/// (ticked on) per tenant + user, with the time activated and the selected
/// backup databases.
///
/// <para>All methods take the <see cref="ScopeContext"/> so an implementation
/// can stay tenant/user-owned; nothing here ever reaches for the ambient tenant
/// outside what the caller hands it.</para>
/// </summary>
public interface IEdgeConnectionActivity
{
    /// <summary>
    /// Mark the backup relay active for the given source connection, noting when
    /// and with which selected databases.
    /// </summary>
    void MarkActive(ScopeContext scope, string connection, DateTimeOffset since, IReadOnlyList<string> databases);

    /// <summary>Mark the connection inactive and drop the recorded timestamp + database selection.</summary>
    void MarkInactive(ScopeContext scope, string connection);

    /// <summary>True when the connection is currently flagged active (relay ticked on).</summary>
    bool IsActive(ScopeContext scope, string connection);

    /// <summary>
    /// The full activation record for an active connection, or null when the
    /// connection isn't active.
    /// </summary>
    EdgeActivation? GetActivation(ScopeContext scope, string connection);
}
