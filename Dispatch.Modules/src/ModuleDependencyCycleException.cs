namespace Dispatch.Modules;

/// <summary>
/// Thrown when the declared
/// <see cref="IModule.DependsOn"/> graph contains a cycle. Carries a
/// human-readable <see cref="CyclePath"/> (e.g. <c>A -&gt; B -&gt; C -&gt; A</c>)
/// so the offending modules can be located from the exception alone.
/// </summary>
public sealed class ModuleDependencyCycleException : Exception
{
    public ModuleDependencyCycleException()
        : base("Cycle detected in module dependency graph.")
    {
        // An empty path means the cycle was not described.
        CyclePath = string.Empty;
    }

    public ModuleDependencyCycleException(string cyclePath)
        : base($"Cycle detected in module dependency graph: {cyclePath}")
    {
        // A null argument becomes an empty path so the property is never null.
        CyclePath = cyclePath ?? string.Empty;
    }

    public ModuleDependencyCycleException(string message, Exception innerException)
        : base(message, innerException)
    {
        CyclePath = string.Empty;
    }

    public string CyclePath { get; }
}
