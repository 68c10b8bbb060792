namespace Dispatch.Modules;

/// <summary>
/// Internal collection of module registrations consulted when building the module host.
/// </summary>
internal sealed class ModuleRegistry
{
    private readonly List<Registration> _registrations = new();

    /// <summary>
    /// Duplicates are allowed and registration order is kept.
    /// </summary>
    internal void Add(IModule module, ModuleOptions options) =>
        _registrations.Add(new Registration(module, options));

    /// <summary>
    /// Returns the live list, so later additions show through.
    /// </summary>
    internal IReadOnlyList<Registration> Registrations => _registrations;

    internal sealed record Registration(IModule Module, ModuleOptions Options);
}
