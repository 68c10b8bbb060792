/*
 * Contract for listing, looking up by name, bulk replacing tool descriptors, plus a Changed event.
 */
namespace ValraVan.MCP.Tools.PluginToolBridge;

public interface IMcpToolRegistry
{
    IReadOnlyList<McpToolDescriptor> List();

    McpToolDescriptor? TryGet(string toolName);

    void Replace(IEnumerable<McpToolDescriptor> tools);

    event EventHandler? Changed;
}
