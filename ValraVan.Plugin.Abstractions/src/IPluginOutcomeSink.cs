namespace ValraVan.Plugin.Abstractions;

/// <summary>
/// Registry-level hook the platform implements so plugin invocations can
/// self-report health.
/// </summary>
public interface IPluginOutcomeSink
{
    /// <summary>
    /// Records a plugin invocation outcome.
    /// </summary>
    void Record(PluginInvocationOutcome outcome);
}
