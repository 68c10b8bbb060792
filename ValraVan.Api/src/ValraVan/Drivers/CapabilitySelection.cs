namespace ValraVan.Drivers;

/// <summary>
/// Picks the driver for one capability from configuration: the configured name (ignoring case
/// and surrounding blanks) or the default, which must be one of the known drivers and usable in
/// this configuration; otherwise startup stops with the reason.
/// </summary>
public static class CapabilitySelection
{
    /// <summary>Returns the chosen driver name, in lower case, and records it in the <see cref="DriverCatalog"/>.</summary>
    public static string Select(
        IServiceCollection services,
        IConfiguration configuration,
        string capability,
        string key,
        string defaultSelection,
        IReadOnlyCollection<string> drivers,
        Func<string, string?>? unavailableReason = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(configuration);

        var configured = configuration[key];
        var isDefault = string.IsNullOrWhiteSpace(configured);
        var chosen = (isDefault ? defaultSelection : configured!).Trim().ToLowerInvariant();

        if (!drivers.Contains(chosen, StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"{capability}: '{chosen}' is not a known driver ({key}). Choose one of: {string.Join(", ", drivers)}.");
        }

        if (unavailableReason?.Invoke(chosen) is { } reason)
        {
            throw new InvalidOperationException($"{capability}: driver '{chosen}' cannot run here: {reason}");
        }

        DriverCatalog.For(services).Record(capability, key, chosen, isDefault);
        return chosen;
    }
}
