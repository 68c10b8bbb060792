/*
 * Keeps a two-way mapping between message types and their discriminator strings in two concurrent
 * dictionaries, filled by Register and read by GetDiscriminator and Resolve.
 */
using System.Collections.Concurrent;

namespace Dispatch.IO;

/// <summary>
/// In-memory <see cref="IMessageTypeRegistry"/>, filled at startup with <see cref="Register{TMessage}"/>.
/// </summary>
public sealed class MessageTypeRegistry : IMessageTypeRegistry
{
    private readonly ConcurrentDictionary<string, Type> _byDiscriminator = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<Type, string> _byType = new();

    /// <summary>
    /// Registers <typeparamref name="TMessage"/> under <paramref name="discriminator"/>; throws when
    /// the discriminator already names another type.
    /// </summary>
    public MessageTypeRegistry Register<TMessage>(string discriminator)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(discriminator);

        var type = typeof(TMessage);
        // GetOrAdd makes registering the same type under the same discriminator again harmless. A
        // type registered under a second discriminator resolves from both, but GetDiscriminator
        // returns the latest one.
        var existing = _byDiscriminator.GetOrAdd(discriminator, type);
        if (existing != type)
            throw new InvalidOperationException(
                $"Discriminator '{discriminator}' is already registered for {existing.FullName}.");

        _byType[type] = discriminator;
        return this;
    }

    /// <inheritdoc />
    public string GetDiscriminator<TMessage>()
        => _byType.TryGetValue(typeof(TMessage), out var discriminator)
            ? discriminator
            : throw new InvalidOperationException(
                $"Message type {typeof(TMessage).FullName} has no registered discriminator.");

    /// <inheritdoc />
    public Type? Resolve(string discriminator)
        => discriminator is not null && _byDiscriminator.TryGetValue(discriminator, out var type) ? type : null;
}
