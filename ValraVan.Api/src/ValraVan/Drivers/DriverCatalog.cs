namespace ValraVan.Drivers;

/// <summary>
/// The driver chosen for each capability while the host's services are composed, kept in the
/// service collection so the host can report every selection once composition is done.
/// </summary>
public sealed class DriverCatalog
{
    private readonly List<DriverSelection> _selections = [];

    /// <summary>Every selection recorded so far, in the order made.</summary>
    public IReadOnlyList<DriverSelection> Selections => _selections;

    /// <summary>The catalog held by <paramref name="services"/>, added on first use.</summary>
    public static DriverCatalog For(IServiceCollection services)
    {
        ArgumentNullException.ThrowIfNull(services);
        if (services.LastOrDefault(d => d.ServiceType == typeof(DriverCatalog))?.ImplementationInstance is DriverCatalog existing)
            return existing;
        var catalog = new DriverCatalog();
        services.AddSingleton(catalog);
        return catalog;
    }

    /// <summary>Records that <paramref name="capability"/> runs on <paramref name="driver"/>.</summary>
    public void Record(string capability, string key, string driver, bool isDefault)
        => _selections.Add(new DriverSelection(capability, key, driver, isDefault));

    /// <summary>One line per selection, e.g. <c>Vector store = sqlite (default; set Vectors:Driver to change)</c>.</summary>
    public IEnumerable<string> Describe()
        => _selections.Select(s => s.IsDefault
            ? $"{s.Capability} = {s.Driver} (default; set {s.Key} to change)"
            : $"{s.Capability} = {s.Driver} ({s.Key})");
}

/// <summary>A capability's chosen driver and whether it came from the default.</summary>
public sealed record DriverSelection(string Capability, string Key, string Driver, bool IsDefault);
