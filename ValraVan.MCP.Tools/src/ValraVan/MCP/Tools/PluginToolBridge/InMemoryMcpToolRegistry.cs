/*
 * Holds the current set of tool descriptors in memory and looks them up by name, ignoring case.
 * Replace sorts the incoming tools by name, keeps one per name, and then swaps in both the list
 * and the lookup map. It raises Changed after the swap.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValraVan.MCP.Tools.PluginToolBridge;

public sealed class InMemoryMcpToolRegistry : IMcpToolRegistry
{
    private IReadOnlyList<McpToolDescriptor> _tools = Array.Empty<McpToolDescriptor>();
    private Dictionary<string, McpToolDescriptor> _byName = new(StringComparer.OrdinalIgnoreCase);
    public event EventHandler? Changed;

    public IReadOnlyList<McpToolDescriptor> List() => _tools;

    public McpToolDescriptor? TryGet(string toolName)
    {
        // A null or empty name returns null without touching the map.
        if (!string.IsNullOrEmpty(toolName) && _byName.TryGetValue(toolName, out var t)) return t;
        return null;
    }

    public void Replace(IEnumerable<McpToolDescriptor> tools)
    {
        ArgumentNullException.ThrowIfNull(tools);
        // Deterministic order: by name, case-insensitive.
        // The map keeps the FIRST occurrence of every name (post-sort order wins).
        Dictionary<string, McpToolDescriptor> next = new(StringComparer.OrdinalIgnoreCase);
        // OrderBy is stable, so names that differ only in case, such as "Tool" and "tool", keep
        // their input order. TryAdd then keeps the earlier one.
        foreach (var t in tools.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase))
            next.TryAdd(t.Name, t);
        // The values are sorted again because a Dictionary does not guarantee the order in which
        // it enumerates them.
        var ordered = next.Values.OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();
        _tools = ordered;
        _byName = next;
        // Subscribers run after both fields already hold the new snapshot.
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
