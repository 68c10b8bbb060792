namespace Dispatch;

/// <summary>
/// Marks an assembly as a Dispatch module, causing the mediator source generator
/// to automatically include handlers, registrations, and routing from this assembly
/// in the consuming project's generated mediator registration.
/// <para/>
/// When a new message type is added to a module assembly, the generator in the
/// consuming project detects it and regenerates automatically on next build.
/// No consumer-side code changes are ever required.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class MediatorModuleAttribute : Attribute
{
    /// <summary>
    /// Registration priority for this module.
    /// </summary>
    public ScanPriority Priority { get; set; }
}
