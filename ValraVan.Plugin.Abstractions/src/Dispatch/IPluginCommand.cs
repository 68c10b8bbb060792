namespace ValraVan.Plugin.Abstractions.Dispatch;

/// <summary>
/// Fire-and-forget operation (log, "api.write", "save page"). No response beyond ack.
/// </summary>
public interface IPluginCommand
{
    /// <summary>
    /// PluginName and OperationName together let the dispatcher find the handler.
    /// </summary>
    string PluginName { get; }
    string OperationName { get; }
}
