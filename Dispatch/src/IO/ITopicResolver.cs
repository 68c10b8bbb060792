namespace Dispatch.IO;

/// <summary>
/// Maps a message discriminator to the bus topic it is published on.
/// </summary>
public interface ITopicResolver
{
    /// <summary>Returns the topic for <paramref name="discriminator"/>, or <c>null</c> when it has none.</summary>
    string? GetTopic(string discriminator);
}
