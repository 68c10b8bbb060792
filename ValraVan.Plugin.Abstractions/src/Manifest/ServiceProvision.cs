using System.Text.Json.Serialization;

namespace ValraVan.Plugin.Abstractions.Manifest;

/// <summary>
/// A NAMED capability this plugin provides — not an assertion of "nothing but me".
/// Exclusivity is an optional tag: the platform stamps <see cref="IHostServices.Exclusive"/>
/// on the provider it instantiates, and only a consuming plugin decides what that
/// means FOR IT (as an admission guarantee). Competing providers are the norm, not a
/// fault: each registers, and <see cref="Priority"/> picks the effective one — a
/// logistics carrier list can host couriers, freight forwarders and drones side by
/// side. A plugin providing no services is a plain dependency.
/// </summary>
public sealed record ServiceProvision
{
    /// <summary>The dependency-graph vocabulary — mutual catalog discovery keys on these names.</summary>
    [JsonPropertyName("service")]
    public required string Service { get; init; }

    /// <summary>Higher wins when several plugins provide the same named service; the
    /// loser stays registered and is selected with <c>Exclusive(name, priorTo:)</c>.</summary>
    [JsonPropertyName("priority")]
    public int Priority { get; init; } = 100;

    /// <summary>
    /// When "fallback" is left out of the manifest, it deserializes as true, just as an omitted
    /// "priority" deserializes as 100, because System.Text.Json keeps the initializer value for
    /// absent properties.
    /// </summary>
    [JsonPropertyName("fallback")]
    public bool Fallback { get; init; } = true;
}
