/*
 * Exception whose message names an aggregate key found neither locally nor remotely.
 */
namespace ValraVan.Application.Abstractions.Inbox;

public sealed class AggregateNotFoundException : Exception
{
    public AggregateNotFoundException(string key)
        : base($"Aggregate '{key}' not found locally or remotely.") { }
}
