namespace Dispatch;

/// <summary>
/// Declares an assembly to scan for additional Dispatch message types and handlers.
/// Use this when your assembly doesn't reference Dispatch directly and thus
/// doesn't trigger the [MediatorModule] attribute from that assembly.
/// </summary>
/// <remarks>
/// Required when your project has zero Dispatch dependencies — the source generator
/// cannot see types from assemblies that are not referenced. For all other cases
/// (where the module assembly references Dispatch), [MediatorModule] is sufficient
/// and this attribute is unnecessary.
/// </remarks>
/// <example>
/// <code>
/// [assembly: MediatorScan("MyApp.Contracts")]
/// [assembly: MediatorScan("MyApp.PluginA", Priority = ScanPriority.First)]
/// </code>
/// </example>
[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
public sealed class MediatorScanAttribute(string assemblyName) : Attribute
{
    /// <summary>The simple name of the assembly to scan (e.g., "MyApp.Contracts").</summary>
    public string AssemblyName { get; } = assemblyName;

    /// <summary>Registration priority for types from this assembly.</summary>
    public ScanPriority Priority { get; set; }
}
