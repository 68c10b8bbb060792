namespace Dispatch.IO.Saga;

/// <summary>A saga started by <typeparamref name="TMessage"/>.</summary>
public interface IStartedBy<in TMessage> where TMessage : class
{
    /// <summary>Handles the starter message.</summary>
    Task HandleAsync(TMessage message, CancellationToken ct);
}

/// <summary>A running saga that reacts to <typeparamref name="TMessage"/>.</summary>
public interface ISagaHandles<in TMessage> where TMessage : class
{
    /// <summary>Handles the message for a live instance.</summary>
    Task HandleAsync(TMessage message, CancellationToken ct);
}
