namespace Dispatch;

/// <summary>
/// Opts a handler class or method out of Dispatch registration.
/// Use when a handler is present in source code but should not be wired into
/// the mediator — for example, because it is not yet complete, is conditionally
/// compiled, or belongs to a different module strategy.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class MediatorSkipAttribute : Attribute;
