namespace ValraVan.Plugin.Abstractions.Consent;

/// <summary>
/// Ambient holder for the raw, just-in-time consent JWT of the inbound
/// request being served, so a plugin calling an inbox MCP tool can forward
/// it without threading it through every plugin operation.
///
/// <para>AsyncLocal so a concurrent request can't see another
/// request's token. The token is opaque to plugins.</para>
/// </summary>
public static class ConsentTokenScope
{
    /// <summary>
    /// AsyncLocal flows the value down into awaited calls and child tasks; a value set inside a
    /// callee does not flow back up to the caller's context.
    /// </summary>
    private static readonly AsyncLocal<string?> _current = new();

    public static string? Current
    {
        get => _current.Value;
        set => _current.Value = value;
    }
}
