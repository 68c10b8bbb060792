using System.Text.Json;

namespace ValraVan.Application.Abstractions.Plugins;

/// <summary>A persisted, operator-reviewable plugin manifest draft.</summary>
public sealed record PluginDraft
{
    /// <summary>
    /// Every required member must be set in the object initializer or the code won't compile;
    /// Status is not required and defaults to the enum's zero value.
    /// </summary>
    public required string DraftId { get; init; }
    public required string Key { get; init; }
    public required string TenantId { get; init; }
    public required string ScaffoldedBy { get; init; }
    public required string OutDir { get; init; }
    public required string Description { get; init; }
    public required IReadOnlyList<string> Capabilities { get; init; }
    public required string TrustLevel { get; init; }
    public required DateTime ScaffoldedAt { get; init; }

    /// <summary>Lifecycle status of the draft.</summary>
    public PluginDraftStatus Status { get; init; }

    /// <summary>Who approved or rejected the draft, and when.</summary>
    public string? ReviewedBy { get; init; }
    /// <summary>
    /// Not required, so a draft can exist with no review data.
    /// </summary>
    public DateTime? ReviewedAt { get; init; }

    /// <summary>The reviewer's note.</summary>
    public string? ReviewNote { get; init; }

    /// <summary>Hash of the draft's manifest.</summary>
    public string? ManifestHash { get; init; }
}
