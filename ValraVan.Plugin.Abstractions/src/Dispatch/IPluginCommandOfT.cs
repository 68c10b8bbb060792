namespace ValraVan.Plugin.Abstractions.Dispatch;

/// <summary>A command answered with a <typeparamref name="TResponse"/> (query-response).</summary>
public interface IPluginCommand<TResponse> : IPluginCommand
{
}
