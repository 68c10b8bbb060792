using System.Text.Json;

namespace ValraVan.Plugin.Abstractions.Inbox;

/// <summary>
/// App-tier resolver from a notification's NATIVE aggregate key to the domain-native
/// values behind it, resolved INSIDE the same <c>package</c> scope (admin experience —
/// the tenant owns their mappings; a shop with ~50k packages runs ~10 lookups, not
/// 50k). One resolver serves every automation tile bound to the source, and its keys
/// land on the archived row beside the raw key.
/// </summary>
public interface IAggregateKeyEnricher
{
    /// <summary>Matching key, normally the manifest service name ("Carrier") — case-insensitive.</summary>
    string Source { get; }

    /// <summary>
    /// Keys MUST be domain-native and stable — never rename after deployment even if
    /// the HOST's table columns change: <c>$bind</c> paths across every tile's template
    /// dereference them.
    /// </summary>
    IReadOnlyDictionary<string, object> Enrich(string aggregateKey);

    /// <summary>
    /// The resolver's unit-of-work interpretation. Checked FIRST, before the engine
    /// falls back to the App's <c>IUnitOfWorkResolver</c>: keyed notifications
    /// denormalize their doorstep the instant they are recorded, so a domain whose UoW
    /// is a person or a place (not a package) resolves HERE — at the source, where its
    /// catalogues and lookup conventions live — instead of standing up one
    /// inbox-keyed resolver per app.
    ///
    /// <c>title</c> is the notification's title: a resolver with a NATURAL key (a
    /// license plate IS a driver) derives from it, since title-borne derivation is
    /// server-side — the plugin's own mail handling runs while the server is
    /// partitioned. Null/empty leaves the decision to the engine's resolver.
    ///
    /// Null = keyless (the default), the resolver has no opinion, OR the destination's
    /// shape rejected the result (a bare pplNumber where a package uuid is
    /// required — broadcast the message rather than from a false thread).
    /// </summary>
    string TryDeriveUnitOfWork(string aggregateKey, string title) => null;
}
