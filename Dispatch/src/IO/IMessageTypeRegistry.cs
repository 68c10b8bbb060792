namespace Dispatch.IO;

/// <summary>
/// Maps message types to the stable discriminators written with them, and back.
/// </summary>
public interface IMessageTypeRegistry
{
    /// <summary>The discriminator of <typeparamref name="TMessage"/>; throws when it is not registered.</summary>
    string GetDiscriminator<TMessage>();

    /// <summary>The type registered under <paramref name="discriminator"/>, or <c>null</c>.</summary>
    Type? Resolve(string discriminator);
}
