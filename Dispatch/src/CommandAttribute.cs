namespace Dispatch;

/// <summary>
/// Declares a class or struct as a dispatchable command. Carries the message kind
/// (<see cref="MessageKind.Command"/>) and optional metadata enrichers. Sugar over
/// <see cref="MessageCategoryAttribute"/>; identical behavior.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = true, AllowMultiple = false)]
public sealed class CommandAttribute : MessageCategoryAttribute
{
    /// <summary>
    /// Parameterless so the attribute can be applied bare; all behavior comes from the base
    /// category attribute.
    /// </summary>
    public CommandAttribute() { }
}
