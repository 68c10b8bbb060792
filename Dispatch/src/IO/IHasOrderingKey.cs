namespace Dispatch.IO;

/// <summary>
/// A message whose outbox entries are delivered in <see cref="Sequence"/> order within its
/// <see cref="OrderingKey"/>.
/// </summary>
public interface IHasOrderingKey
{
    /// <summary>The key that groups messages needing ordered delivery; <c>null</c> for none.</summary>
    string? OrderingKey { get; }

    /// <summary>Increasing position of the message within its key.</summary>
    long Sequence { get; }
}
