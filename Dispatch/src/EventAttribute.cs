namespace Dispatch;

/// <summary>
/// Declares a class or struct as a dispatchable event. Carries the message kind
/// (<see cref="MessageKind.Event"/>), optional metadata enrichers, and an optional
/// <see cref="DynamicSubscribers"/> flag that enables runtime subscription via
/// <see cref="IDynamicSubscriberRegistry"/>. Sugar over <see cref="MessageCategoryAttribute"/>;
/// identical behavior.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = true, AllowMultiple = false)]
public sealed class EventAttribute : MessageCategoryAttribute
{
    /// <summary>
    /// When <see langword="true"/>, the event's publisher checks for dynamically
    /// registered subscribers in addition to the compile-time subscriber list.
    /// Use <see cref="IDynamicSubscriberRegistry"/> to register dynamic subscribers.
    /// </summary>
    public bool DynamicSubscribers { get; set; }
}
