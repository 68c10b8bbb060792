/*
 * Declares a two-way mapping between CLR event types and string discriminators. The generic
 * overload is limited to IDomainEvent, and an assembly scan can be narrowed by an optional
 * predicate.
 */
using System.Reflection;
using ValraVan.SharedKernel;

namespace ValraVan.Storage.Abstractions;

public interface IEventTypeRegistry
{
    void RegisterEventType<T>(string? discriminator = null) where T : IDomainEvent;
    void RegisterEventType(Type eventType, string? discriminator = null);
    Type? GetEventType(string discriminator);
    string GetDiscriminator(Type eventType);
    IReadOnlyDictionary<string, Type> GetAllEventTypes();
    void RegisterEventsFromAssembly(Assembly assembly, Func<Type, bool>? predicate = null);
}
