namespace Dispatch;

/// <summary>
/// Marks an assembly as a test assembly, enabling the test-oriented registration
/// minimalism level. When present, the generator omits all internal observability,
/// behavior pipeline infrastructure, and handler interface entries from the service
/// provider — keeping only the direct handler registrations needed for testing.
/// <para/>
/// This attribute serves as a declarative indicator that can be inspected by
/// custom tooling or serve as documentation.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
public sealed class MediatorTestModeAttribute : Attribute;
