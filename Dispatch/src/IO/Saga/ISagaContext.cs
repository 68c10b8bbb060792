namespace Dispatch.IO.Saga;

/// <summary>
/// What a saga handler may ask of the engine. Requests are recorded and carried out only after the
/// instance state has been saved.
/// </summary>
public interface ISagaContext
{
    /// <summary>The correlation id of the instance being handled.</summary>
    string CorrelationId { get; }

    /// <summary>Publishes an event once the state is saved.</summary>
    void Publish<TMessage>(TMessage message) where TMessage : class;

    /// <summary>Sends a command once the state is saved.</summary>
    void Send<TMessage>(TMessage message) where TMessage : class;

    /// <summary>Schedules <paramref name="message"/> back to this instance after <paramref name="delay"/>.</summary>
    void RequestTimeout<TMessage>(TimeSpan delay, TMessage message) where TMessage : class;
}
