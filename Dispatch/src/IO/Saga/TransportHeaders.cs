namespace Dispatch.IO.Transport;

/// <summary>Names of the message headers the transports carry.</summary>
public static class TransportHeaders
{
    /// <summary>The header holding a message's durable correlation value.</summary>
    public const string CorrelationId = "CorrelationId";
}
