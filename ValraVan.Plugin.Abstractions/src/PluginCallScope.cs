namespace ValraVan.Plugin.Abstractions;

/// <summary>
/// Ambient holder for the plugin call being served: the plugin's name and the caller's scope, set
/// by the host for each dispatch, so a host service a plugin calls without a scope of its own (the
/// shared knowledge store) files what it is given under that caller.
/// </summary>
/// <remarks>AsyncLocal, like <see cref="Consent.ConsentTokenScope"/>: a concurrent call never sees another's.</remarks>
public static class PluginCallScope
{
    private static readonly AsyncLocal<(string Plugin, ScopeContext Context)?> _current = new();

    public static (string Plugin, ScopeContext Context)? Current
    {
        get => _current.Value;
        set => _current.Value = value;
    }
}
