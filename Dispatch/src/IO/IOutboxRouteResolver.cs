namespace Dispatch.IO;

/// <summary>
/// Tells the outbox dispatcher which gateway types deliver a stored message.
/// </summary>
public interface IOutboxRouteResolver
{
    /// <summary>The gateway types for a discriminator; empty when it has none.</summary>
    IReadOnlyList<Type> GetGatewayTypes(string messageDiscriminator);

    /// <summary>True when the discriminator has a route entry.</summary>
    bool IsMessageRegistered(string messageDiscriminator);
}
