namespace Dispatch;

/// <summary>
/// Code-based mediator configuration that is applied to a <see cref="MediatorBuilder"/>.
/// </summary>
public interface IMediatorConfiguration
{
    /// <summary>
    /// Applies this configuration to the specified builder.
    /// </summary>
    /// <param name="builder">The builder to configure.</param>
    void Configure(MediatorBuilder builder);
}
