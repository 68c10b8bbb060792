namespace ValraVan.Plugin.Host.Manifest;

/// <summary>
/// One manifest capability string split into its parts: <c>category[:detail[:host]]</c>,
/// for example <c>logging</c>, <c>credentials:plugin</c> or <c>http:outbound:api.github.com</c>.
/// </summary>
public sealed record PluginCapability(string Raw, string Category, string? Detail, string? Host)
{
    /// <summary>Parses a raw capability; throws <see cref="FormatException"/> for a blank one.</summary>
    public static PluginCapability Parse(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            throw new FormatException("A plugin capability must not be empty.");

        var trimmed = raw.Trim();
        var parts = trimmed.Split(':', 3);
        if (parts[0].Length == 0)
            throw new FormatException($"Plugin capability '{raw}' has no category.");

        return new PluginCapability(
            trimmed,
            parts[0],
            parts.Length > 1 && parts[1].Length > 0 ? parts[1] : null,
            parts.Length > 2 && parts[2].Length > 0 ? parts[2] : null);
    }

    /// <inheritdoc/>
    public override string ToString() => Raw;
}
