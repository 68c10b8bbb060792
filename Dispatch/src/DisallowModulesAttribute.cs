namespace Dispatch;

/// <summary>
/// Test-only opt-out for source-generator modular aggregation. When present on
/// an assembly, the generator does not recurse into modular interface types
/// whose assembly differs from the consuming assembly. The consuming
/// assembly's own discovery and explicit <c>Include</c> entries are unaffected.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class DisallowModulesAttribute : Attribute { }
