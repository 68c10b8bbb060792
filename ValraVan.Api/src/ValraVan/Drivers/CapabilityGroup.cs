namespace ValraVan.Drivers;

/// <summary>
/// A capability whose drivers each bring their own registrations: the drivers are named in
/// <c>configure</c>, one is selected like <see cref="CapabilitySelection"/>, and only its
/// registrations run.
/// </summary>
public sealed class CapabilityGroup
{
    private readonly Dictionary<string, Action<IServiceCollection>> _drivers = new(StringComparer.OrdinalIgnoreCase);

    private CapabilityGroup()
    {
    }

    /// <summary>Names a driver and the registrations it makes when selected.</summary>
    public CapabilityGroup Add(string driver, Action<IServiceCollection> register)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(driver);
        ArgumentNullException.ThrowIfNull(register);
        _drivers[driver] = register;
        return this;
    }

    /// <summary>Selects the group's driver from <paramref name="key"/> and runs its registrations.</summary>
    public static string AddCapabilityGroup(
        IServiceCollection services,
        IConfiguration configuration,
        string name,
        string key,
        string defaultSelection,
        Action<CapabilityGroup> configure,
        Func<string, string?>? unavailableReason = null)
    {
        ArgumentNullException.ThrowIfNull(configure);
        var group = new CapabilityGroup();
        configure(group);

        var chosen = CapabilitySelection.Select(
            services, configuration, name, key, defaultSelection, group._drivers.Keys.ToArray(), unavailableReason);
        group._drivers[chosen](services);
        return chosen;
    }
}
