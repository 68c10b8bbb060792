using ValraVan.Application.Abstractions.Focus;

namespace ValraVan.Application.Focus;

/// <summary>
/// Text recognition for ValraVan's system-scoped default workspaces —
/// <c>_default</c> / <c>_default:{framework}:{userId}</c>. The single OSS source of truth,
/// injected wherever a slug is rejected on the assumption no one could mean the default workspace.
/// </summary>
public sealed class DefaultFocusPolicy : IDefaultFocusPolicy
{
    public bool IsDefault(string? focusKey)
    {
        // Null and empty keys are never the default workspace.
        if (string.IsNullOrEmpty(focusKey)) return false;
        if (focusKey.Equals("_default", StringComparison.Ordinal)) return true;
        // The check is an ordinal, case-sensitive prefix match, so "_Default" or "_defaultx" are
        // not default workspaces.
        return focusKey.StartsWith("_default:", StringComparison.Ordinal);
    }
}
