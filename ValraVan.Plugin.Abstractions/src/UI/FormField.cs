/*
 * Describes one form input with a required key and label; when an initializer omits Type, it stays
 * "text".
 */
using System.Collections.Generic;

namespace ValraVan.Plugin.Abstractions.UI;

public record FormField
{
    public required string Key { get; init; }
    public required string Label { get; init; }
    public string Type { get; init; } = "text";
    public bool Required { get; init; }
    public List<string>? Options { get; init; }
    public string? OptionsSource { get; init; }
}
