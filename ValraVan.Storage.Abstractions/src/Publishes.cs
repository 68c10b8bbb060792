namespace ValraVan.Storage.Abstractions;

using ValraVan.SharedKernel;

/// <summary>
/// Factory for creating event publishing filters.
/// Provides pre-built predicates for common filtering scenarios.
/// </summary>
public static class Publishes
{
    /// <summary>
    /// Filter that always returns true.
    /// All events will be published.
    /// </summary>
    /// <returns>Always true.</returns>
    public static bool Everything(IDomainEvent domainEvent) => true;

    /// <summary>
    /// Filter that always returns false.
    /// No events will be published.
    /// </summary>
    /// <returns>Always false.</returns>
    public static bool Nothing(IDomainEvent domainEvent) => false;

    /// <summary>
    /// Creates a filter function that matches events by marker interface.
    /// Only events implementing the specified marker interface will be published.
    /// </summary>
    /// <typeparam name="TMarker">The marker interface type.</typeparam>
    /// <returns>A filter that publishes events matching the marker interface.</returns>
    public static Func<IDomainEvent, bool> Marked<TMarker>()
    {
        // The type test runs per event at publish time, so an event implementing TMarker through
        // any base type or interface matches. TMarker is unconstrained; passing a class type
        // instead of an interface still compiles and filters by inheritance.
        return (domainEvent) => domainEvent is TMarker;
    }
}
