using System.Text.Json;

using ValraVan.Federation;

using ValraVan.Configuration.Abstractions;

using Microsoft.Extensions.Configuration;

namespace ValraVan.Infrastructure.Federation;

/// <summary>
/// A configuration source that reads the join record at build time.
/// </summary>
/// <remarks>
/// <b>Registration is fixed, not conditional on a secret existing.</b> Configuration is wired once, on the host, from
/// services it has not yet resolved; a source registered only when the value is already present would never be
/// registered for a host joining fresh.
/// </remarks>
public sealed class JoinedServerConfigurationSource : IConfigurationSource
{
    private readonly ISecretProvider _secrets;

    /// <summary>Initialises a new instance.</summary>
    public JoinedServerConfigurationSource(ISecretProvider secrets) => _secrets = secrets;

    /// <summary>
    /// The provider the build produced, once it has; null until the source has been built.
    /// </summary>
    public JoinedServerConfigurationProvider? Provider { get; private set; }

    /// <inheritdoc />
    public IConfigurationProvider Build(IConfigurationBuilder builder) => Provider ??= new JoinedServerConfigurationProvider(_secrets);
}

/// <summary>
/// Supplies the settings a join record carries, applying <b>only</b> the permitted subset — enforcing the join's
/// grant, which otherwise means nothing.
/// </summary>
/// <remarks>
/// <b>Only ever add.</b> A value found here replaces whatever the other layers hold, which is exactly what a join is
/// for; one that is absent must leave them untouched rather than blanking them.
/// </remarks>
public sealed class JoinedServerConfigurationProvider : ConfigurationProvider
{
    /// <summary>
    /// The provider deserialises with the record type's own options, so this layer reads the record
    /// with the same settings as the record type defines.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = JoinedServerRecord.Json;
    private readonly ISecretProvider _secrets;

    /// <summary>Initialises a new instance.</summary>
    public JoinedServerConfigurationProvider(ISecretProvider secrets) => _secrets = secrets;

    /// <inheritdoc />
    public override void Load()
    {
        // Keys are case-insensitive, so two grants that spell the same key differently overwrite
        // one another rather than sitting side by side; the later grant wins.
        var data = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        string? json;
        try
        {
            // Load is synchronous because the configuration API is synchronous, so the secret is
            // read by blocking on the async call.
            json = _secrets.GetSecretAsync<string>("federation/server").GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            // One source gone missing must not make the others unbuildable — and the only safe answer when the
            // record itself cannot be read is to grant nothing, which an empty layer is.
            Data = data;
            return;
        }

        // An empty or whitespace record leaves the layer empty, granting nothing.
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                // A null record, or one with no services, is read as having no grants rather than
                // as an error.
                IEnumerable<JoinedServiceGrant> grants = JsonSerializer.Deserialize<JoinedServerRecord>(json, Json)?.Services
                                                         ?? new List<JoinedServiceGrant>();
                foreach (JoinedServiceGrant grant in grants)
                {
                    foreach ((string key, string value) in grant.Settings ?? new Dictionary<string, string>())
                    {
                        // A host's grant is its consent, so it is enforced here, on the way in, rather than trusted
                        // to whoever wrote the record.
                        if (GrantedSettings.IsPermitted(key))
                        {
                            // Keys are stored exactly as the record spells them, once the permit
                            // check has passed.
                            Set(data, key, value);
                        }
                    }
                }
            }
            catch (JsonException)
            {
                // A malformed record adds nothing — and, by the rule above, leaves whatever else was configured
                // alone.
            }
        }

        // Data is replaced wholesale on every load, so a key dropped from the record, or no longer
        // permitted, disappears on the next reload.
        Data = data;
    }

    /// <summary>
    /// Re-reads the record and notifies subscribers — what a host asks for once it has adopted one, so that the
    /// relationship it is bound to can be rebuilt without restarting.
    /// </summary>
    /// <remarks>
    /// <b>Why this exists rather than polling.</b> A join can arrive after this source has already been read once,
    /// and nothing else tells this layer to look again. Reloading the provider notifies every consumer built on it,
    /// so that what a join applies reaches them all at once.
    /// </remarks>
    public void Reload()
    {
        // Load runs first so that subscribers notified by OnReload read the new data, not the old.
        Load();
        OnReload();
    }

    private static void Set(IDictionary<string, string?> data, string key, string? value)
    {
        // Blank is treated as absent — a record that carries an empty string means nothing, and recording it would
        // blank the setting rather than leave it alone.
        if (!string.IsNullOrWhiteSpace(value))
        {
            data[key] = value;
        }
    }
}
