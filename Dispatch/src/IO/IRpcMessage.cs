namespace Dispatch.IO;

/// <summary>
/// Marks a request that answers with a <typeparamref name="TResponse"/> when sent over a remote channel.
/// </summary>
public interface IRpcMessage<TResponse>
{
}
