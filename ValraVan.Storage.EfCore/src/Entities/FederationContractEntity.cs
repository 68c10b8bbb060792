namespace ValraVan.Storage.EfCore.Entities;

/// <summary>
/// A cross-instance federation contract between two parties, kept as its serialized document
/// plus the columns it is looked up by.
/// </summary>
public class FederationContractEntity
{
    public string Id { get; set; } = string.Empty;

    /// <summary>The serialized contract document.</summary>
    public string Document { get; set; } = string.Empty;
    public string PartyA { get; set; } = string.Empty;
    public string PartyB { get; set; } = string.Empty;
    public int Version { get; set; }
    public DateTime ValidFrom { get; set; }
    public DateTime ValidUntil { get; set; }

    /// <summary>True once both parties have signed.</summary>
    public bool FullySigned { get; set; }
    public DateTime RecordedAt { get; set; }
}
