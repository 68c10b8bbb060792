namespace Dispatch.IO.SignalR;

/// <summary>
/// Thrown when the acknowledgement timeout elapses without any client confirming delivery.
/// </summary>
public sealed class DeliveryNotAcknowledgedException : Exception
{
    /// <summary>
    /// Chains to the message constructor so parameterless throws still carry a readable default
    /// message.
    /// </summary>
    public DeliveryNotAcknowledgedException() : this("The delivery was not acknowledged.")
    {
    }

    public DeliveryNotAcknowledgedException(string message) : base(message)
    {
    }

    public DeliveryNotAcknowledgedException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
