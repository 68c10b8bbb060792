using System.Collections.Frozen;
using Microsoft.Extensions.Configuration;

namespace ValraVan.Api.Extensions;

/// <summary>
/// Resolves the disabled-plugins set from configuration.
/// </summary>
public static class DisabledPlugins
{
    /// <summary>Configuration section holding the disabled plugin ids.</summary>
    public const string Section = "Plugins:Disabled";

    /// <summary>Plugin ids disabled via <c>Plugins:Disabled</c>, case-insensitive.</summary>
    public static FrozenSet<string> From(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        // A missing section gives an empty set, so every plugin is allowed.
        var ids = configuration.GetSection(Section).Get<string[]>() ?? [];
        return ids
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .ToFrozenSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>True when <paramref name="key"/> is NOT in the disabled set.</summary>
    public static bool Allows(this FrozenSet<string> disabled, string key)
    {
        ArgumentNullException.ThrowIfNull(disabled);
        // A null key is passed straight to Contains, which the frozen set may reject by throwing.
        return !disabled.Contains(key);
    }
}
