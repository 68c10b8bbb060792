namespace ValraVan.Infrastructure.Federation;

/// <summary>A dispatch the gateway could not place, for a reason the caller is expected to act on.</summary>
/// <remarks>
/// Previously defined twice — once file-private in <c>RelayGateway.cs</c> and once
/// inline in Host — so the infrastructure type was unreachable from outside the
/// assembly that threw it and the composition root fell back to string-matching the
/// message. One definition, and the catch now names it.
/// </remarks>
public sealed class FederationDeliveryException : Exception
{
    /// <summary>
    /// RelayGateway throws this with the relay client's refusal text, which holds only the HTTP
    /// status code.
    /// </summary>
    public FederationDeliveryException(string message) : base(message) { }
    public FederationDeliveryException(string message, Exception innerException)
        : base(message, innerException) { }
    public FederationDeliveryException() { }

}
