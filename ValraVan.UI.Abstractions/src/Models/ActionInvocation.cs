using ValraVan.Lifecycle.Abstractions;

namespace ValraVan.UI.Abstractions.Models;

/// <summary>One catalog-declared action to invoke against a resource (the building block of triage playbooks).</summary>
public sealed class ActionInvocation
{
    public string ActionId { get; set; } = "";
    /// <summary>
    /// Parameter names are matched case-sensitively, so "Id" and "id" are distinct keys.
    /// </summary>
    public Dictionary<string, string> Params { get; set; } = new(StringComparer.Ordinal);
    public string? CompensationActionId { get; set; }
    public OrphanPolicy OrphanPolicy { get; set; }
}
